/* Stand-in for the Windows DLL exports that taskbar-pin imports from combase, shell32 and user32; built as libcombase.so, libshell32.so and libuser32.so. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef struct Unknown Unknown;
typedef struct {
	int (*QueryInterface)(Unknown *self, const GUID *iid, void **out);
	uint32_t (*AddRef)(Unknown *self);
	uint32_t (*Release)(Unknown *self);
} UnknownVtbl;
struct Unknown { const UnknownVtbl *vtbl; };

static const char16_t TaskbarManager[] = u"Windows.UI.Shell.TaskbarManager";
static const GUID DesktopAppSupport = { 0xcdfefd63, 0xe879, 0x4134, { 0xb9, 0xa7, 0x82, 0x83, 0xf0, 0x5f, 0x94, 0x80 } };
static char16_t *appId;
static void *foreground;

static size_t Length(const char16_t *s) { size_t n = 0; while (s[n]) n++; return n; }
static int Same(const char16_t *a, const char16_t *b) { while (*a && *a == *b) a++, b++; return *a == *b; }
static char16_t *Copy(const char16_t *s, size_t n) {
	char16_t *c = calloc(n + 1, sizeof(char16_t));
	memcpy(c, s, n * sizeof(char16_t));
	return c;
}

static int QueryInterface(Unknown *self, const GUID *iid, void **out) {
	*out = memcmp(iid, &DesktopAppSupport, sizeof(GUID)) ? NULL : self;
	return *out ? 0 : (int)0x80004002;
}
static uint32_t AddRef(Unknown *self) { return 1; }
static uint32_t Release(Unknown *self) { return 1; }
static const UnknownVtbl FactoryVtbl = { QueryInterface, AddRef, Release };
static Unknown Factory = { &FactoryVtbl };

int RoInitialize(int initType) { return 0; }

int WindowsCreateString(const char16_t *s, uint32_t length, char16_t **hstring) {
	*hstring = Copy(s, length);
	return 0;
}

int WindowsDeleteString(char16_t *hstring) { free(hstring); return 0; }

int RoGetActivationFactory(const char16_t *classId, const GUID *iid, void **factory) {
	*factory = NULL;
	if (!classId || !Same(classId, TaskbarManager)) return (int)0x80040154;
	return QueryInterface(&Factory, iid, factory);
}

int SetCurrentProcessExplicitAppUserModelID(const char16_t *id) {
	size_t n = Length(id);
	if (n > 128) return (int)0x80070057;
	free(appId);
	appId = Copy(id, n);
	return 0;
}

int GetCurrentProcessExplicitAppUserModelID(char16_t **id) {
	*id = appId ? Copy(appId, Length(appId)) : NULL;
	return *id ? 0 : (int)0x80004005;
}

int SetForegroundWindow(void *hwnd) { foreground = hwnd; return 1; }
void *GetForegroundWindow(void) { return foreground; }
