/* Stand-in for the Windows user32 calls the launcher makes, over X11, for Mono on Linux:
 * global hotkeys delivered to the form as WM_HOTKEY, the foreground window and its pid, and
 * the BeginPaint/EndPaint pair that the WebView2 WinForms control calls on every WM_PAINT.
 * Built into libuser32.so beside Launcher.exe: gcc -shared -fPIC user32.c -lX11 -lpthread */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/keysym.h>
#include <pthread.h>
#include <unistd.h>

#define WM_HOTKEY 0x0312
#define MOD_ALT 1
#define MOD_CONTROL 2

typedef struct { Window hwnd; int id; KeyCode key; unsigned int mods; } Hotkey;
static Hotkey hotkeys[16];
static int count;
static Display *dpy;
static int refused;

static int on_error(Display *d, XErrorEvent *e) { refused = 1; return 0; }

/* The key watch: each grabbed key press is posted to its window the way Mono's X11 driver
 * turns a ClientMessage into a window message. */
static void *watch(void *unused)
{
    Atom post = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    for (;;) {
        while (XPending(dpy)) {
            XEvent ev;
            XNextEvent(dpy, &ev);
            if (ev.type != KeyPress) continue;
            for (int i = 0; i < count; i++) {
                if (hotkeys[i].key != ev.xkey.keycode || hotkeys[i].mods != (ev.xkey.state & (ControlMask | Mod1Mask))) continue;
                XEvent msg = { 0 };
                msg.xclient.type = ClientMessage;
                msg.xclient.window = hotkeys[i].hwnd;
                msg.xclient.message_type = post;
                msg.xclient.format = 32;
                msg.xclient.data.l[0] = hotkeys[i].hwnd;
                msg.xclient.data.l[1] = WM_HOTKEY;
                msg.xclient.data.l[2] = hotkeys[i].id;
                XSendEvent(dpy, hotkeys[i].hwnd, False, 0, &msg);
                XFlush(dpy);
            }
        }
        usleep(20000);
    }
    return NULL;
}

static Display *display(void)
{
    if (!dpy && (dpy = XOpenDisplay(NULL))) {
        pthread_t t;
        pthread_create(&t, NULL, watch, NULL);
    }
    return dpy;
}

int RegisterHotKey(Window hwnd, int id, int mods, int vk)
{
    if (!display() || count == 16) return 0;
    Hotkey h = { hwnd, id, XKeysymToKeycode(dpy, XK_a + (vk - 'A')),
                 (mods & MOD_ALT ? Mod1Mask : 0) | (mods & MOD_CONTROL ? ControlMask : 0) };
    XSync(dpy, False);
    refused = 0;
    int (*old)(Display *, XErrorEvent *) = XSetErrorHandler(on_error);
    XGrabKey(dpy, h.key, h.mods, DefaultRootWindow(dpy), False, GrabModeAsync, GrabModeAsync);
    XSync(dpy, False);
    XSetErrorHandler(old);
    if (refused) return 0;
    hotkeys[count++] = h;
    return 1;
}

int UnregisterHotKey(Window hwnd, int id)
{
    for (int i = 0; i < count; i++) {
        if (hotkeys[i].hwnd != hwnd || hotkeys[i].id != id) continue;
        XUngrabKey(dpy, hotkeys[i].key, hotkeys[i].mods, DefaultRootWindow(dpy));
        XFlush(dpy);
        hotkeys[i] = hotkeys[--count];
        return 1;
    }
    return 0;
}

/* The window with the input focus; with the focus on PointerRoot or none, the top-level
 * window under the pointer. */
Window GetForegroundWindow(void)
{
    Window focus, root;
    int revert, x, y;
    unsigned int mask;
    if (!display()) return 0;
    XGetInputFocus(dpy, &focus, &revert);
    if (focus == PointerRoot || focus == None) {
        XQueryPointer(dpy, DefaultRootWindow(dpy), &root, &focus, &x, &y, &x, &y, &mask);
    }
    return focus;
}

/* The pid in _NET_WM_PID of the window or its nearest ancestor that has it, else 0. X has no
 * thread ids, so the pid is also the return value. */
unsigned int GetWindowThreadProcessId(Window hwnd, unsigned int *pid)
{
    *pid = 0;
    if (!display()) return 0;
    Atom wm_pid = XInternAtom(dpy, "_NET_WM_PID", False);
    while (hwnd && !*pid) {
        Atom type;
        int format;
        unsigned long n, left;
        unsigned char *data = NULL;
        if (XGetWindowProperty(dpy, hwnd, wm_pid, 0, 1, False, XA_CARDINAL, &type, &format, &n, &left, &data) == Success && data) {
            if (n == 1) *pid = *(unsigned long *)data;
            XFree(data);
        }
        Window root, parent, *children = NULL;
        unsigned int nchildren;
        if (!XQueryTree(dpy, hwnd, &root, &parent, &children, &nchildren)) break;
        if (children) XFree(children);
        hwnd = parent == root ? 0 : parent;
    }
    return *pid;
}

/* The control paints nothing here: no device context, and the paint always ends well. */
void *BeginPaint(Window hwnd, void *paint) { return 0; }
int EndPaint(Window hwnd, const void *paint) { return 1; }
