/* Stand-in for the three user32.dll functions that src/Win32.cs imports, built as libuser32.so
 * (Mono loads it for [DllImport("user32.dll")] from the program folder).
 * A try feeds it through the environment, read on every call:
 *   GFX_KEYS = comma-separated decimal virtual-key codes held down, e.g. "16,17".
 * LoadImage takes the file name as UTF-8 (Mono marshals CharSet.Auto strings as UTF-8 on Unix).
 * Mono's Windows Forms hands a cursor handle straight to X11, so when a display is reachable the
 * handle is a real, blank X cursor (the cursor files are blank placeholders); libX11 is opened at
 * run time, and without it (or a display) the handle is just a distinct non-zero number. */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

short GetAsyncKeyState(int vKey)
{
	const char *s = getenv("GFX_KEYS");
	char *end;
	while (s && *s) {
		long k = strtol(s, &end, 10);
		if (end == s) { s++; continue; }
		if (k == vKey) return (short)0x8000;
		s = end;
	}
	return 0;
}

typedef struct { unsigned long pixel; unsigned short red, green, blue; char flags, pad; } XColor;

static unsigned long blank_x_cursor(void)
{
	static void *dpy;
	static void *(*open)(const char *);
	static unsigned long (*root)(void *), (*bitmap)(void *, unsigned long, const char *, unsigned, unsigned);
	static unsigned long (*cursor)(void *, unsigned long, unsigned long, XColor *, XColor *, unsigned, unsigned);
	static int (*freepix)(void *, unsigned long), (*sync)(void *, int);
	XColor black = {0};
	unsigned long pix, cur;
	if (!dpy) {
		void *x = dlopen("libX11.so.6", RTLD_NOW);
		if (!x || !getenv("DISPLAY")) return 0;
		open = (void *(*)(const char *))dlsym(x, "XOpenDisplay");
		root = (unsigned long (*)(void *))dlsym(x, "XDefaultRootWindow");
		bitmap = (unsigned long (*)(void *, unsigned long, const char *, unsigned, unsigned))dlsym(x, "XCreateBitmapFromData");
		cursor = (unsigned long (*)(void *, unsigned long, unsigned long, XColor *, XColor *, unsigned, unsigned))dlsym(x, "XCreatePixmapCursor");
		freepix = (int (*)(void *, unsigned long))dlsym(x, "XFreePixmap");
		sync = (int (*)(void *, int))dlsym(x, "XSync");
		if (!open || !root || !bitmap || !cursor || !freepix || !sync || !(dpy = open(NULL))) return 0;
	}
	pix = bitmap(dpy, root(dpy), "\0", 1, 1);
	cur = cursor(dpy, pix, pix, &black, &black, 0, 0);
	freepix(dpy, pix);
	sync(dpy, 0); /* the server knows the cursor before Mono's own connection uses it */
	return cur;
}

/* A non-zero cursor handle when the file exists, else 0. */
void *LoadImage(void *hinst, const char *name, unsigned type, int cx, int cy, unsigned fuLoad)
{
	static uintptr_t next = 0x1000;
	unsigned long cur;
	(void)hinst; (void)type; (void)cx; (void)cy; (void)fuLoad;
	if (!name || access(name, R_OK) != 0) return 0;
	cur = blank_x_cursor();
	return (void *)(cur ? (uintptr_t)cur : (next += 0x10));
}

int IsWindowVisible(void *hWnd)
{
	return hWnd != 0;
}
