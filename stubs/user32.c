/*
 * Stand-in for Windows' user32.dll, for running Maker Friends under Mono and X (Xvfb).
 * A window handle is an X window id. The desktop scan is answered from the X display:
 * EnumWindows walks the root's children from the top down, and visibility, geometry, title
 * length, class name, owner pid (X-Resource), pointer and input focus come from Xlib.
 * UpdateLayeredWindow sizes the pet's top-level X window to the whole screen once, draws the
 * selected bitmap (see gdi32.c) into it at the asked position and cuts its shape to the pixels
 * that aren't transparent. The window itself never moves again: Mono takes a move that it did
 * not make for the user dragging the window, and that closes any open menu. Everything else
 * succeeds and says "no".
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>
#include <X11/extensions/shape.h>
#include <X11/extensions/XRes.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
typedef int (*ENUMPROC)(void *hwnd, void *lparam);
typedef struct { int x, y; } POINT;
typedef struct { int cx, cy; } SIZE;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { unsigned char op, flags, alpha, format; } BLENDFUNCTION;

/* from gdi32.c: the 32-bit premultiplied ARGB pixels of the bitmap selected into a DC */
extern int gdi_dc_pixels(void *dc, int w, int h, uint32_t *out);

static Display *dpy;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int screen_dc;

static Display *display(void)
{
    if (!dpy) dpy = XOpenDisplay(NULL);
    return dpy;
}

static int ignore_errors(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

/* the child of the root that holds w */
static Window top_of(Window w)
{
    Window root, parent, *kids; unsigned n;
    while (XQueryTree(dpy, w, &root, &parent, &kids, &n)) {
        if (kids) XFree(kids);
        if (parent == root || parent == 0) return w;
        w = parent;
    }
    return w;
}

BOOL EnumWindows(ENUMPROC proc, void *lparam)
{
    Window root, parent, *kids = NULL; unsigned n = 0;
    pthread_mutex_lock(&lock);
    int ok = display() && XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &kids, &n);
    pthread_mutex_unlock(&lock);
    if (!ok) return 0;
    /* XQueryTree lists bottom to top; Windows enumerates top to bottom */
    for (unsigned i = n; i-- > 0;)
        if (!proc((void *)kids[i], lparam)) break;
    if (kids) XFree(kids);
    return 1;
}

BOOL IsWindowVisible(void *hwnd)
{
    XWindowAttributes a; int ok;
    pthread_mutex_lock(&lock);
    XSetErrorHandler(ignore_errors);
    ok = display() && XGetWindowAttributes(dpy, (Window)hwnd, &a) && a.map_state == IsViewable && a.class == InputOutput;
    pthread_mutex_unlock(&lock);
    return ok;
}

BOOL GetWindowRect(void *hwnd, RECT *r)
{
    XWindowAttributes a; Window child; int x, y, ok;
    pthread_mutex_lock(&lock);
    XSetErrorHandler(ignore_errors);
    ok = display() && XGetWindowAttributes(dpy, (Window)hwnd, &a)
        && XTranslateCoordinates(dpy, (Window)hwnd, a.root, 0, 0, &x, &y, &child);
    pthread_mutex_unlock(&lock);
    if (!ok) return 0;
    r->left = x; r->top = y; r->right = x + a.width; r->bottom = y + a.height;
    return 1;
}

static unsigned char *property(Window w, const char *name, Atom type, unsigned long *n)
{
    Atom got; int format; unsigned long after; unsigned char *data = NULL;
    *n = 0;
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, name, False), 0, 1024, False, type,
            &got, &format, n, &after, &data) != Success || !data) return NULL;
    if (got == None) { XFree(data); return NULL; }
    return data;
}

/* UTF-16 units of the window's title (_NET_WM_NAME, else WM_NAME) */
int GetWindowTextLengthW(void *hwnd)
{
    unsigned long n; int len = 0;
    pthread_mutex_lock(&lock);
    XSetErrorHandler(ignore_errors);
    if (display()) {
        unsigned char *s = property((Window)hwnd, "_NET_WM_NAME", AnyPropertyType, &n);
        if (!s) s = property((Window)hwnd, "WM_NAME", AnyPropertyType, &n);
        for (unsigned long i = 0; s && i < n; i++)
            if ((s[i] & 0xC0) != 0x80) len += (s[i] >= 0xF0) ? 2 : 1;
        if (s) XFree(s);
    }
    pthread_mutex_unlock(&lock);
    return len;
}

int GetClassNameW(void *hwnd, uint16_t *buf, int max)
{
    XClassHint h = { NULL, NULL }; int len = 0;
    if (max <= 0) return 0;
    pthread_mutex_lock(&lock);
    XSetErrorHandler(ignore_errors);
    if (display() && XGetClassHint(dpy, (Window)hwnd, &h) && h.res_class)
        for (; h.res_class[len] && len < max - 1; len++) buf[len] = (unsigned char)h.res_class[len];
    if (h.res_name) XFree(h.res_name);
    if (h.res_class) XFree(h.res_class);
    pthread_mutex_unlock(&lock);
    buf[len] = 0;
    return len;
}

unsigned GetWindowThreadProcessId(void *hwnd, unsigned *pid)
{
    unsigned long n; unsigned p = 0;
    pthread_mutex_lock(&lock);
    XSetErrorHandler(ignore_errors);
    if (display()) {
        unsigned char *d = property((Window)hwnd, "_NET_WM_PID", XA_CARDINAL, &n);
        if (d && n) p = (unsigned)*(unsigned long *)d;
        if (d) XFree(d);
        /* else the pid of the X client that created the window, from the X-Resource extension */
        XResClientIdSpec spec = { (XID)hwnd, XRES_CLIENT_ID_PID_MASK };
        XResClientIdValue *ids = NULL; long count = 0;
        if (!p && XResQueryClientIds(dpy, 1, &spec, &count, &ids) == Success) {
            for (long i = 0; i < count; i++) {
                pid_t v = XResGetClientPid(&ids[i]);
                if (v > 0) p = (unsigned)v;
            }
            XResClientIdsDestroy(count, ids);
        }
    }
    pthread_mutex_unlock(&lock);
    if (pid) *pid = p;
    return p ? 1 : 0;
}

BOOL GetCursorPos(POINT *p)
{
    Window root, child; int rx = 0, ry = 0, wx, wy; unsigned mask; int ok;
    pthread_mutex_lock(&lock);
    ok = display() && XQueryPointer(dpy, DefaultRootWindow(dpy), &root, &child, &rx, &ry, &wx, &wy, &mask);
    pthread_mutex_unlock(&lock);
    p->x = rx; p->y = ry;
    return ok;
}

void *GetForegroundWindow(void)
{
    Window w = 0; int revert;
    pthread_mutex_lock(&lock);
    XSetErrorHandler(ignore_errors);
    if (display()) {
        XGetInputFocus(dpy, &w, &revert);
        w = (w == None || w == PointerRoot) ? 0 : top_of(w);
    }
    pthread_mutex_unlock(&lock);
    return (void *)w;
}

/* only the z-order is kept: a window asked to be on top is raised */
BOOL SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, unsigned flags)
{
    (void)x; (void)y; (void)cx; (void)cy; (void)flags;
    pthread_mutex_lock(&lock);
    XSetErrorHandler(ignore_errors);
    if (display() && (intptr_t)after == -1) { XRaiseWindow(dpy, top_of((Window)hwnd)); XFlush(dpy); }
    pthread_mutex_unlock(&lock);
    return 1;
}

BOOL UpdateLayeredWindow(void *hwnd, void *dst, POINT *pos, SIZE *size, void *src, POINT *srcpos,
    int key, BLENDFUNCTION *blend, int flags)
{
    (void)dst; (void)srcpos; (void)key; (void)blend; (void)flags;
    int w = size->cx, h = size->cy;
    if (w <= 0 || h <= 0) return 0;
    uint32_t *px = malloc((size_t)w * h * 4);
    int have = px && gdi_dc_pixels(src, w, h, px);
    pthread_mutex_lock(&lock);
    XSetErrorHandler(ignore_errors);
    if (display()) {
        Window win = (Window)hwnd, top = top_of(win);
        XWindowAttributes a;
        int sw = DisplayWidth(dpy, DefaultScreen(dpy)), sh = DisplayHeight(dpy, DefaultScreen(dpy));
        if (XGetWindowAttributes(dpy, top, &a) && (a.x || a.y || a.width != sw || a.height != sh))
            XMoveResizeWindow(dpy, top, 0, 0, sw, sh);
        if (have) {
            /* premultiplied pixels over black; the shape keeps pixels with any alpha */
            int stride = (w + 7) / 8;
            char *mask = calloc((size_t)stride * h, 1);
            for (int i = 0; i < w * h; i++)
                if (px[i] >> 24) mask[(i / w) * stride + (i % w) / 8] |= 1 << (i % w % 8);
            Pixmap shape = XCreateBitmapFromData(dpy, top, mask, w, h);
            XShapeCombineMask(dpy, top, ShapeBounding, pos->x, pos->y, shape, ShapeSet);
            XFreePixmap(dpy, shape);
            free(mask);
            Visual *vis = DefaultVisual(dpy, DefaultScreen(dpy));
            XImage *img = XCreateImage(dpy, vis, 24, ZPixmap, 0, (char *)px, w, h, 32, w * 4);
            if (img && DefaultDepth(dpy, DefaultScreen(dpy)) == 24) {
                GC gc = XCreateGC(dpy, win, 0, NULL);
                XPutImage(dpy, win, gc, img, 0, 0, pos->x, pos->y, w, h);
                XFreeGC(dpy, gc);
            }
            if (img) { img->data = NULL; XDestroyImage(img); }
        }
        XFlush(dpy);
    }
    pthread_mutex_unlock(&lock);
    free(px);
    return 1;
}

/* the screen DC is a token; drawing goes through UpdateLayeredWindow */
void *GetDC(void *hwnd) { (void)hwnd; return &screen_dc; }
int ReleaseDC(void *hwnd, void *dc) { (void)hwnd; (void)dc; return 1; }

/* no window is minimized or maximized, and no extended style is reported */
BOOL IsIconic(void *hwnd) { (void)hwnd; return 0; }
BOOL IsZoomed(void *hwnd) { (void)hwnd; return 0; }
int GetWindowLongW(void *hwnd, int index) { (void)hwnd; (void)index; return 0; }
