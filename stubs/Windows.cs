// Stand-in for the Windows shell's WinRT types that taskbar-pin calls (Windows.Foundation, Windows.UI.Shell); not WinRT itself.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Windows.Foundation {
	public enum AsyncStatus { Started, Completed, Canceled, Error }

	public interface IAsyncOperation<TResult> {
		AsyncStatus Status { get; }
		TResult GetResults();
	}
}

namespace Windows.UI.Shell {
	using Windows.Foundation;

	public sealed class TaskbarManager {
		[DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int GetCurrentProcessExplicitAppUserModelID(out string appId);

		static readonly string Dir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
		static readonly string Pins = Path.Combine(Dir, "taskbar-pins");

		public static TaskbarManager GetDefault() { return new TaskbarManager(); }

		/// <summary>
		/// Always true in this stub, whereas the real TaskbarManager reports false where the shell
		/// does not support pinning.
		/// </summary>
		public bool IsSupported { get { return true; } }

		public bool IsPinningAllowed {
			get {
				using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Policies\Microsoft\Windows\Explorer")) {
					object v = k == null ? null : k.GetValue("NoPinningToTaskbar");
					return !(v is int && (int)v != 0);
				}
			}
		}

		public IAsyncOperation<bool> IsCurrentAppPinnedAsync() {
			string id = CurrentApp();
			return new Op(Task.Run(() => File.Exists(Pins) && Array.IndexOf(File.ReadAllLines(Pins), id) >= 0));
		}

		public IAsyncOperation<bool> RequestPinCurrentAppAsync() {
			string id = CurrentApp();
			// Asks on the console and appends to a file, instead of the shell's own pin prompt.
			return new Op(Task.Run(() => {
				Console.Error.Write("Pin " + id + " to the taskbar? [y/N] ");
				string a = (Console.In.ReadLine() ?? "").Trim().ToLowerInvariant();
				if (a != "y" && a != "yes") return false;
				Directory.CreateDirectory(Dir);
				File.AppendAllText(Pins, id + "\n");
				return true;
			}));
		}

		static string CurrentApp() {
			string id;
			Marshal.ThrowExceptionForHR(GetCurrentProcessExplicitAppUserModelID(out id));
			return id;
		}

		sealed class Op : IAsyncOperation<bool> {
			readonly Task<bool> task;
			public Op(Task<bool> t) { task = t; }
			public AsyncStatus Status {
				get { return !task.IsCompleted ? AsyncStatus.Started : task.IsCanceled ? AsyncStatus.Canceled : task.IsFaulted ? AsyncStatus.Error : AsyncStatus.Completed; }
			}
			public bool GetResults() { return task.Result; }
		}
	}
}
