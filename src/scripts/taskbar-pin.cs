/*
 * Checks or requests pinning of an app to the Windows taskbar and prints one JSON object on
 * standard output. Main checks the mode ("check" or "request") and a dotted app ID, and sets that
 * ID as the process's explicit AppUserModelID. It then runs a chain of gates: activation-factory
 * support, IsSupported, an already-pinned query and a registry flag. The first gate that fails
 * decides the status. Only "request" reaches Request, which shows an invisible window to own the
 * pin prompt. The exit code is 2 only for bad arguments; every other outcome returns 0, with the
 * status in the JSON.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Windows.Foundation;
using Windows.UI.Shell;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Drawing;

internal static class TaskbarPin {
	const string LafKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\AppModel\LimitedAccessFeatures\com.microsoft.windows.taskbar.pin";
	const string LafSeed = "4096B239A7295B635C090E647E867B5707DA6AB6CB78340B01FE4E0C8F4953D4";
	static readonly Guid DesktopAppSupport = new Guid("cdfefd63-e879-4134-b9a7-8283f05f9480");
	/// <summary>
	/// Needs at least two alphanumeric segments joined by dots: "Acme.Tool" matches, while "Tool"
	/// and "Acme..Tool" do not.
	/// </summary>
	static readonly Regex AppId = new Regex(@"^[A-Za-z0-9]+(\.[A-Za-z0-9]+)+$");

	[DllImport("combase.dll")] static extern int RoInitialize(int initType);
	[DllImport("combase.dll", CharSet = CharSet.Unicode)]
	static extern int WindowsCreateString(string s, int length, out IntPtr hstring);
	[DllImport("combase.dll")] static extern int WindowsDeleteString(IntPtr hstring);
	[DllImport("combase.dll")] static extern int RoGetActivationFactory(IntPtr classId, ref Guid iid, out IntPtr factory);
	[DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
	[DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hwnd);
	[DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();

	/// <summary>
	/// JSON is built by concatenation, so extra must be null or start with a comma; Say("pinned",
	/// null) prints {"status":"pinned"}.
	/// </summary>
	static void Say(string status, string extra) {
		Console.Out.WriteLine("{\"status\":\"" + status + "\"" + (extra ?? "") + "}");
		Console.Out.Flush();
	}
	static string Js(bool b) { return b ? "true" : "false"; }
	static string Hr(Exception e) { return "0x" + Marshal.GetHRForException(e).ToString("X8"); }

	[STAThread]
	static int Main(string[] args) {
		if (args.Length < 2 || (args[0] != "check" && args[0] != "request") || !AppId.IsMatch(args[1])) {
			Say("error", ",\"why\":\"usage\"");
			return 2;
		}
		try {
			// The result is ignored; 0 asks for a single-threaded apartment.
			RoInitialize(0);
			// The TaskbarManager calls below act on the current app, so its ID is set before any
			// of them.
			if (SetCurrentProcessExplicitAppUserModelID(args[1]) != 0) {
				Say("error", ",\"why\":\"appid\"");
				return 0;
			}
			if (!HasDesktopSupport()) {
				Say("unsupported", ",\"why\":\"desktop\"");
				return 0;
			}
			TaskbarManager tm = TaskbarManager.GetDefault();
			if (!tm.IsSupported) { Say("unsupported", ",\"why\":\"taskbar\""); return 0; }
			bool already = false;
			// A failed or timed-out query counts as not pinned, and the checks go on.
			try { already = Wait(tm.IsCurrentAppPinnedAsync()); } catch (Exception) { }
			if (already) { Say("pinned", null); return 0; }
			// Only a nonzero int or long stored under the seed name gives "needs-token"; a missing
			// key or value does not.
			if (LafTokenRequired()) {
				Say("needs-token", null);
				return 0;
			}
			if (args[0] == "check") {
				Say("available", ",\"allowed\":" + Js(tm.IsPinningAllowed));
				return 0;
			}
			return Request(tm, args);
		} catch (Exception e) {
			Say("error", ",\"why\":\"" + Hr(e) + "\"");
			return 0;
		}
	}

	static bool HasDesktopSupport() {
		IntPtr s;
		// Asks for the TaskbarManager activation factory through the DesktopAppSupport interface
		// ID; a failing HRESULT or a null pointer means unsupported. The factory is released at
		// once because only its presence matters.
		if (WindowsCreateString("Windows.UI.Shell.TaskbarManager", "Windows.UI.Shell.TaskbarManager".Length, out s) != 0) return false;
		try {
			Guid iid = DesktopAppSupport;
			IntPtr f;
			if (RoGetActivationFactory(s, ref iid, out f) != 0 || f == IntPtr.Zero) return false;
			Marshal.Release(f);
			return true;
		} finally {
			WindowsDeleteString(s);
		}
	}

	static bool LafTokenRequired() {
		using (RegistryKey k = Registry.LocalMachine.OpenSubKey(LafKey)) {
			if (k == null) return false;
			object v = k.GetValue(LafSeed);
			return (v is int && (int)v != 0) || (v is long && (long)v != 0);
		}
	}

	/// <summary>
	/// Polls every 20 ms for up to 10 seconds; a timeout, cancellation or error throws, and Main's
	/// catch turns that into an "error" status.
	/// </summary>
	static bool Wait(IAsyncOperation<bool> op) {
		DateTime dl = DateTime.UtcNow.AddSeconds(10);
		while (op.Status == AsyncStatus.Started) {
			if (DateTime.UtcNow > dl) throw new TimeoutException();
			Thread.Sleep(20);
		}
		if (op.Status != AsyncStatus.Completed) throw new InvalidOperationException("async " + op.Status);
		return op.GetResults();
	}

	static int Request(TaskbarManager tm, string[] args) {
		string status = "error";
		string extra = null;
		// A 1×1, fully transparent, topmost window, hidden from the taskbar; it is placed at
		// args[2], args[3] only when both parse as integers.
		Form anchor = new Form();
		anchor.FormBorderStyle = FormBorderStyle.None;
		anchor.ShowInTaskbar = false;
		anchor.StartPosition = FormStartPosition.Manual;
		anchor.Size = new Size(1, 1);
		anchor.Opacity = 0;
		anchor.TopMost = true;
		int px, py;
		if (args.Length >= 4 && int.TryParse(args[2], out px) && int.TryParse(args[3], out py)) {
			anchor.Location = new Point(px, py);
		}
		// Runs once the window exists; it tries to take the foreground and records whether that
		// worked.
		anchor.Shown += delegate(object sender, EventArgs ev) {
			anchor.Activate();
			SetForegroundWindow(anchor.Handle);
			bool foreground = GetForegroundWindow() == anchor.Handle;
			bool allowed = tm.IsPinningAllowed;
			extra = ",\"foreground\":" + Js(foreground) + ",\"allowed\":" + Js(allowed);
			if (!allowed) {
				status = "not-allowed";
				anchor.Close();
				return;
			}
			IAsyncOperation<bool> op;
			try {
				op = tm.RequestPinCurrentAppAsync();
			} catch (Exception e) {
				extra = extra + ",\"why\":\"" + Hr(e) + "\"";
				anchor.Close();
				return;
			}
			// A Forms timer polls on the UI thread, so the message loop keeps running while the
			// prompt is up; there is no timeout here.
			System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer();
			poll.Interval = 100;
			poll.Tick += delegate {
				if (op.Status == AsyncStatus.Started) return;
				poll.Stop();
				if (op.Status == AsyncStatus.Completed) {
					// A false result counts as "declined" only when the window held the
					// foreground; otherwise it is reported as "not-allowed".
					status = op.GetResults() ? "pinned" : (foreground ? "declined" : "not-allowed");
				} else {
					extra = extra + ",\"why\":\"async-" + op.Status + "\"";
				}
				anchor.Close();
			};
			poll.Start();
		};
		// Blocks until the anchor closes; status starts as "error", so a throwing request call is
		// reported as "error" with its HRESULT.
		Application.Run(anchor);
		Say(status, extra);
		return 0;
	}
}
