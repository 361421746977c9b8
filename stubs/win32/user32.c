/* Stand-in for the user32.dll window functions the launcher calls, over Xlib on $DISPLAY.
 * A window handle is the X window id; top-level windows are the children of the root window.
 * Built by stubs/start.sh into libuser32.so beside the exe, where Mono looks for user32.dll. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <stdlib.h>
#include "utf16.h"

typedef int (*EnumWindowsProc)(void *hwnd, void *lparam);

static int ignore_error(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

/* One connection for the life of the process; X errors (a window gone meanwhile) are ignored. */
static Display *display(void) {
    static Display *d = NULL;
    if (!d && (d = XOpenDisplay(NULL)) != NULL) XSetErrorHandler(ignore_error);
    return d;
}

int EnumWindows(EnumWindowsProc proc, void *lparam) {
    Display *d = display();
    Window root, parent, *children = NULL;
    unsigned int count = 0;
    if (!d || !XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &count)) return 0;
    for (unsigned int i = 0; i < count; i++)
        if (!proc((void *)children[i], lparam)) break;
    if (children) XFree(children);
    return 1;
}

/* The property's bytes, NUL-terminated, or NULL; free with XFree. */
static unsigned char *property(Display *d, Window w, const char *name, Atom type) {
    Atom actual;
    int format;
    unsigned long items, after;
    unsigned char *data = NULL;
    if (XGetWindowProperty(d, w, XInternAtom(d, name, False), 0, 4096, False, type, &actual, &format,
                           &items, &after, &data) != Success || actual == None) {
        if (data) XFree(data);
        return NULL;
    }
    return data;
}

int GetWindowText(void *hwnd, uint16_t *text, int count) {
    Display *d = display();
    if (!d || count <= 0) return 0;
    unsigned char *name = property(d, (Window)hwnd, "_NET_WM_NAME", XInternAtom(d, "UTF8_STRING", False));
    if (!name) name = property(d, (Window)hwnd, "WM_NAME", AnyPropertyType);
    if (!name) { text[0] = 0; return 0; }
    size_t n = utf8_to_utf16((const char *)name, text, (size_t)count);
    XFree(name);
    return (int)(n < (size_t)count ? n : (size_t)count - 1);
}

int IsWindowVisible(void *hwnd) {
    Display *d = display();
    XWindowAttributes a;
    return d && XGetWindowAttributes(d, (Window)hwnd, &a) && a.map_state == IsViewable;
}

uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid) {
    Display *d = display();
    unsigned char *data = d ? property(d, (Window)hwnd, "_NET_WM_PID", XA_CARDINAL) : NULL;
    uint32_t value = data ? (uint32_t)*(unsigned long *)data : 0;
    if (data) XFree(data);
    if (pid) *pid = value;
    return value;
}

int ShowWindow(void *hwnd, int cmd) {
    Display *d = display();
    (void)cmd;
    if (!d) return 0;
    XMapRaised(d, (Window)hwnd);
    XSync(d, False);
    return 1;
}

int SetForegroundWindow(void *hwnd) {
    Display *d = display();
    if (!d) return 0;
    XRaiseWindow(d, (Window)hwnd);
    XSetInputFocus(d, (Window)hwnd, RevertToParent, CurrentTime);
    XSync(d, False);
    return 1;
}
