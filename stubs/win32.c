/* Stand-in for the Win32 API (user32.dll, dwmapi.dll, kernel32.dll) under Mono on Linux.
   Shot.exe.config, placed beside Shot.exe off Windows only, maps Shot's DllImports to this
   library. Each function the code imports does its work against the X server named by DISPLAY. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>
#include <X11/keysym.h>
#include <X11/extensions/XRes.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef BOOL (*EnumProc)(void *hwnd, intptr_t l);

/* libgdiplus: under Mono an HDC from Graphics.GetHdc is the GpGraphics pointer */
extern int GdipReleaseDC(void *graphics, void *hdc);
extern int GdipGetDC(void *graphics, void **hdc);
extern int GdipCreateBitmapFromScan0(int w, int h, int stride, int format, void *scan0, void **bitmap);
extern int GdipDrawImageI(void *graphics, void *image, int x, int y);
extern int GdipDisposeImage(void *image);

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;    /* calls from managed code */
static Display *hk;     /* hotkey grabs; read by hotkey_loop */
static int x_error;
static int (*prev_handler)(Display *, XErrorEvent *);

static int on_error(Display *d, XErrorEvent *e)
{
    if (d == dpy || d == hk) { x_error = e->error_code; return 0; }
    return prev_handler ? prev_handler(d, e) : 0;
}

/* Errors of this library's own requests are caught here instead of ending the process;
   other displays' errors go on to the handler that was there (Mono's). Call with lock held. */
static void trap(void) { x_error = 0; prev_handler = XSetErrorHandler(on_error); }
static int untrap(Display *d) { XSync(d, False); XSetErrorHandler(prev_handler); return x_error; }

static Display *D(void)
{
    if (!dpy) dpy = XOpenDisplay(NULL);
    return dpy;
}

static int attrs(void *hwnd, XWindowAttributes *a)
{
    int ok = 0;
    pthread_mutex_lock(&lock);
    if (D()) { trap(); ok = XGetWindowAttributes(dpy, (Window)hwnd, a); if (untrap(dpy)) ok = 0; }
    pthread_mutex_unlock(&lock);
    return ok;
}

int GetSystemMetrics(int i)
{
    int v = 0;
    pthread_mutex_lock(&lock);
    if (D() && i == 78) v = DisplayWidth(dpy, DefaultScreen(dpy));
    if (D() && i == 79) v = DisplayHeight(dpy, DefaultScreen(dpy));
    pthread_mutex_unlock(&lock);
    return v;   /* 76, 77: the root window's origin is 0,0 */
}

BOOL SetProcessDPIAware(void) { return 1; }
BOOL SetProcessDpiAwarenessContext(void *ctx) { return 1; }
BOOL AttachConsole(int pid) { return 1; }
uint32_t GetCurrentProcessId(void) { return (uint32_t)getpid(); }
int DwmGetWindowAttribute(void *hwnd, int attr, void *val, int size) { return (int)0x80004005; }

/* ---------- hotkeys ---------- */
#define MAX_KEYS 32
static struct { Window hwnd; int id; KeyCode code; unsigned xmods, mod, vk; } keys[MAX_KEYS];
static int nkeys;
static const unsigned lock_masks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };

static KeySym vk_keysym(unsigned vk)
{
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    switch (vk)
    {
    case 0x08: return XK_BackSpace;  case 0x09: return XK_Tab;    case 0x0D: return XK_Return;
    case 0x13: return XK_Pause;      case 0x1B: return XK_Escape; case 0x20: return XK_space;
    case 0x21: return XK_Prior;      case 0x22: return XK_Next;   case 0x23: return XK_End;
    case 0x24: return XK_Home;       case 0x25: return XK_Left;   case 0x26: return XK_Up;
    case 0x27: return XK_Right;      case 0x28: return XK_Down;   case 0x2C: return XK_Print;
    case 0x2D: return XK_Insert;     case 0x2E: return XK_Delete;
    }
    return NoSymbol;
}

static void grab(int on, KeyCode code, unsigned xmods)
{
    for (int i = 0; i < 4; i++)
        if (on) XGrabKey(hk, code, xmods | lock_masks[i], DefaultRootWindow(hk), False, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(hk, code, xmods | lock_masks[i], DefaultRootWindow(hk));
}

/* Delivers WM_HOTKEY the way Mono's X11 driver posts messages to a window. */
static void post_hotkey(int k)
{
    XEvent e;
    memset(&e, 0, sizeof e);
    e.xclient.type = ClientMessage;
    e.xclient.window = keys[k].hwnd;
    e.xclient.message_type = XInternAtom(hk, "_SWF_PostMessageAtom", False);
    e.xclient.format = 32;
    e.xclient.data.l[0] = (long)keys[k].hwnd;
    e.xclient.data.l[1] = 0x0312;
    e.xclient.data.l[2] = keys[k].id;
    e.xclient.data.l[3] = (long)(keys[k].vk << 16 | keys[k].mod);
    trap();
    XSendEvent(hk, keys[k].hwnd, False, 0, &e);
    untrap(hk);
}

static void *hotkey_loop(void *unused)
{
    struct pollfd p = { ConnectionNumber(hk), POLLIN, 0 };
    for (;;)
    {
        poll(&p, 1, 100);
        pthread_mutex_lock(&lock);
        while (XPending(hk))
        {
            XEvent ev;
            XNextEvent(hk, &ev);
            if (ev.type != KeyPress) continue;
            unsigned m = ev.xkey.state & (ShiftMask | ControlMask | Mod1Mask);
            for (int k = 0; k < nkeys; k++)
                if (keys[k].code == ev.xkey.keycode && keys[k].xmods == m) post_hotkey(k);
        }
        pthread_mutex_unlock(&lock);
    }
    return NULL;
}

BOOL RegisterHotKey(void *hwnd, int id, unsigned mod, unsigned vk)
{
    BOOL ok = 0;
    KeySym sym = vk_keysym(vk);
    unsigned xmods = (mod & 1 ? Mod1Mask : 0) | (mod & 2 ? ControlMask : 0) | (mod & 4 ? ShiftMask : 0);
    pthread_mutex_lock(&lock);
    if (!hk && (hk = XOpenDisplay(NULL)))
    {
        pthread_t t;
        pthread_create(&t, NULL, hotkey_loop, NULL);
    }
    KeyCode code = hk && sym != NoSymbol ? XKeysymToKeycode(hk, sym) : 0;
    ok = code && nkeys < MAX_KEYS;
    for (int k = 0; k < nkeys; k++)   /* already taken in this process */
        if (keys[k].code == code && keys[k].xmods == xmods) ok = 0;
    if (ok)
    {
        trap();
        grab(1, code, xmods);
        if (untrap(hk))   /* BadAccess: another client holds the key */
        {
            trap(); grab(0, code, xmods); untrap(hk);
            ok = 0;
        }
    }
    if (ok)
    {
        keys[nkeys].hwnd = (Window)hwnd; keys[nkeys].id = id; keys[nkeys].code = code;
        keys[nkeys].xmods = xmods; keys[nkeys].mod = mod; keys[nkeys].vk = vk;
        nkeys++;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

BOOL UnregisterHotKey(void *hwnd, int id)
{
    BOOL found = 0;
    pthread_mutex_lock(&lock);
    for (int k = 0; k < nkeys; k++)
        if (keys[k].hwnd == (Window)hwnd && keys[k].id == id)
        {
            trap(); grab(0, keys[k].code, keys[k].xmods); untrap(hk);
            keys[k] = keys[--nkeys];
            found = 1;
            break;
        }
    pthread_mutex_unlock(&lock);
    return found;
}

/* ---------- windows ---------- */
BOOL EnumWindows(EnumProc cb, intptr_t l)
{
    Window root, parent, *kids = NULL, *list = NULL;
    unsigned n = 0;
    pthread_mutex_lock(&lock);
    if (D())
    {
        trap();
        if (!XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &kids, &n)) n = 0;
        untrap(dpy);
    }
    if (n) { list = malloc(n * sizeof(Window)); memcpy(list, kids, n * sizeof(Window)); }
    if (kids) XFree(kids);
    pthread_mutex_unlock(&lock);
    /* XQueryTree lists bottom to top; Win32 enumerates topmost first */
    for (unsigned i = n; i-- > 0;)
        if (!cb((void *)list[i], l)) break;
    free(list);
    return 1;
}

BOOL IsWindowVisible(void *hwnd)
{
    XWindowAttributes a;
    return attrs(hwnd, &a) && a.map_state == IsViewable;
}

static int root_origin(Window w, int *x, int *y)
{
    Window child;
    int ok;
    pthread_mutex_lock(&lock);
    trap();
    ok = XTranslateCoordinates(dpy, w, DefaultRootWindow(dpy), 0, 0, x, y, &child);
    if (untrap(dpy)) ok = 0;
    pthread_mutex_unlock(&lock);
    return ok;
}

BOOL GetWindowRect(void *hwnd, RECT *r)
{
    XWindowAttributes a;
    int x, y;
    if (!attrs(hwnd, &a) || !root_origin((Window)hwnd, &x, &y)) return 0;
    r->left = x; r->top = y; r->right = x + a.width; r->bottom = y + a.height;
    return 1;
}

uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid)
{
    XResClientIdSpec spec = { (XID)hwnd, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids = NULL;
    long n = 0;
    *pid = 0;
    pthread_mutex_lock(&lock);
    if (D())
    {
        trap();
        if (XResQueryClientIds(dpy, 1, &spec, &n, &ids) != Success) n = 0;
        untrap(dpy);
        for (long i = 0; i < n; i++)
            if (XResGetClientPid(&ids[i]) > 0) *pid = (uint32_t)XResGetClientPid(&ids[i]);
        if (ids) XResClientIdsDestroy(n, ids);
    }
    pthread_mutex_unlock(&lock);
    return *pid;
}

/* UTF-8 into a NUL-terminated UTF-16 buffer of n units; returns the units written */
static int to_utf16(const unsigned char *s, WCHAR *out, int n)
{
    int len = 0;
    while (s && *s && len < n - 1)
    {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*s & 0xC0) == 0x80) c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000)
        {
            if (len + 2 > n - 1) break;
            c -= 0x10000;
            out[len++] = (WCHAR)(0xD800 | c >> 10);
            c = 0xDC00 | (c & 0x3FF);
        }
        out[len++] = (WCHAR)c;
    }
    if (n > 0) out[len] = 0;
    return len;
}

int GetClassNameW(void *hwnd, WCHAR *buf, int n)
{
    XClassHint hint = { NULL, NULL };
    int len = 0;
    pthread_mutex_lock(&lock);
    if (D())
    {
        trap();
        if (XGetClassHint(dpy, (Window)hwnd, &hint)) len = to_utf16((unsigned char *)hint.res_class, buf, n);
        untrap(dpy);
    }
    pthread_mutex_unlock(&lock);
    if (hint.res_name) XFree(hint.res_name);
    if (hint.res_class) XFree(hint.res_class);
    if (!len && n > 0) buf[0] = 0;
    return len;
}

int GetWindowTextW(void *hwnd, WCHAR *buf, int n)
{
    XTextProperty p = { NULL };
    char **list = NULL;
    int count = 0, len = 0;
    pthread_mutex_lock(&lock);
    if (D())
    {
        trap();
        if (XGetWMName(dpy, (Window)hwnd, &p) && p.value)
            Xutf8TextPropertyToTextList(dpy, &p, &list, &count);
        untrap(dpy);
    }
    pthread_mutex_unlock(&lock);
    if (count > 0) len = to_utf16((unsigned char *)list[0], buf, n);
    if (list) XFreeStringList(list);
    if (p.value) XFree(p.value);
    if (!len && n > 0) buf[0] = 0;
    return len;
}

int GetWindowLong(void *hwnd, int idx)
{
    XWindowAttributes a;
    /* GWL_EXSTYLE: windows outside the window manager's care count as tool windows */
    return idx == -20 && attrs(hwnd, &a) && a.override_redirect ? 0x80 : 0;
}

BOOL PrintWindow(void *hwnd, void *hdc, unsigned flags)
{
    XWindowAttributes a;
    XImage *img = NULL;
    int x, y;
    if (!attrs(hwnd, &a) || a.map_state != IsViewable || !root_origin((Window)hwnd, &x, &y)) return 0;
    /* only the part on the screen can be read */
    int x0 = x < 0 ? -x : 0, y0 = y < 0 ? -y : 0;
    int x1 = a.width, y1 = a.height;
    if (x + x1 > WidthOfScreen(a.screen)) x1 = WidthOfScreen(a.screen) - x;
    if (y + y1 > HeightOfScreen(a.screen)) y1 = HeightOfScreen(a.screen) - y;
    if (x1 <= x0 || y1 <= y0) return 0;
    pthread_mutex_lock(&lock);
    trap();
    img = XGetImage(dpy, (Window)hwnd, x0, y0, x1 - x0, y1 - y0, AllPlanes, ZPixmap);
    if (untrap(dpy) && img) { XDestroyImage(img); img = NULL; }
    pthread_mutex_unlock(&lock);
    if (!img) return 0;
    int ok = img->bits_per_pixel == 32;
    if (ok)
    {
        for (int row = 0; row < img->height; row++)   /* opaque: the X server leaves the pad byte 0 */
            for (int col = 0; col < img->width; col++)
                ((uint32_t *)(img->data + row * img->bytes_per_line))[col] |= 0xFF000000u;
        void *bmp = NULL, *dc = NULL;
        GdipReleaseDC(hdc, hdc);
        ok = GdipCreateBitmapFromScan0(img->width, img->height, img->bytes_per_line, 0x22009 /* 32bppRGB */,
                                       img->data, &bmp) == 0;
        if (ok) { GdipDrawImageI(hdc, bmp, x0, y0); GdipDisposeImage(bmp); }
        GdipGetDC(hdc, &dc);
    }
    XDestroyImage(img);
    return ok;
}
