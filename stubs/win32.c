/* Stand-in for the Win32 calls OsHelper makes (user32, kernel32, advapi32, dwmapi),
   served from the X display: a window is an X window, a process a Linux process,
   a process handle its pid. Built as libuser32.so; the other three names link to it. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>
#include <X11/extensions/XRes.h>
#include <X11/extensions/Xinerama.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int x, y; } POINT;
typedef struct { uint32_t type; struct { int dx, dy; uint32_t data, flags, time; uintptr_t extra; } mi; } INPUT;
typedef int (*EnumProc)(Window, intptr_t);

static Display *dpy;

static int ignore(Display *d, XErrorEvent *e) { return 0; }

/* One connection, opened on first use; none where no display opens. */
static Display *D(void)
{
    static int tried;
    if (!tried) { tried = 1; XSetErrorHandler(ignore); dpy = XOpenDisplay(NULL); }
    return dpy;
}

/* A property's data, or NULL; XFree it. */
static unsigned char *get(Window w, const char *name, Atom *type, int *format, unsigned long *n)
{
    unsigned long after;
    unsigned char *data = NULL;
    *n = 0;
    if (!D() || !w) return NULL;
    XGetWindowProperty(dpy, w, XInternAtom(dpy, name, False), 0, 4096, False, AnyPropertyType,
                       type, format, n, &after, &data);
    return data;
}

/* A property of 32-bit items, or NULL; XFree it. */
static unsigned long *prop(Window w, const char *name, unsigned long *n)
{
    Atom type;
    int format;
    unsigned char *data = get(w, name, &type, &format, n);
    if (data && (format != 32 || !*n)) { XFree(data); data = NULL; *n = 0; }
    return (unsigned long *)data;
}

static int has_state(Window w, const char *state)
{
    unsigned long n, i, *s = prop(w, "_NET_WM_STATE", &n);
    Atom want = dpy ? XInternAtom(dpy, state, False) : 0;
    int found = 0;
    for (i = 0; i < n; i++) found |= s[i] == want;
    if (s) XFree(s);
    return found;
}

int IsIconic(Window w)
{
    unsigned long n, *s = prop(w, "WM_STATE", &n);
    int r = s && s[0] == IconicState;
    if (s) XFree(s);
    return r;
}

/* Children bottom-up, as XQueryTree gives them; XFree the list. */
static Window *children(Window w, unsigned int *n, Window *parent)
{
    Window root, p = 0, *kids = NULL;
    *n = 0;
    if (D() && w) XQueryTree(dpy, w, &root, &p, &kids, n);
    if (parent) *parent = p;
    return kids;
}

/* Latin-1 or UTF-8 text into UTF-16; returns the units it needs. */
static int utf16(const unsigned char *s, int utf8, uint16_t *out, int max)
{
    int n = 0;
    while (s && *s) {
        unsigned c = *s++;
        if (utf8 && c >= 0xC0) {
            int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : 1;
            c &= 0x3F >> more;
            while (more-- && (*s & 0xC0) == 0x80) c = c << 6 | (*s++ & 0x3F);
        }
        if (c >= 0x10000) {
            if (n + 1 < max) out[n] = 0xD7C0 + (c >> 10);
            n++; c = 0xDC00 | (c & 0x3FF);
        }
        if (n < max) out[n] = c;
        n++;
    }
    return n;
}

static int copy_out(const unsigned char *s, int utf8, uint16_t *buf, int max)
{
    int n;
    if (!buf || max <= 0) return 0;
    n = utf16(s, utf8, buf, max - 1);
    if (n > max - 1) n = max - 1;
    buf[n] = 0;
    return n;
}

static int title(Window w, uint16_t *buf, int max)
{
    Atom type;
    int format, n, utf8;
    unsigned long items;
    unsigned char *data = get(w, "_NET_WM_NAME", &type, &format, &items);
    if (!data) data = get(w, "WM_NAME", &type, &format, &items);
    if (!data) return 0;
    utf8 = type == XInternAtom(dpy, "UTF8_STRING", False);
    n = buf ? copy_out(data, utf8, buf, max) : utf16(data, utf8, NULL, 0);
    XFree(data);
    return n;
}

int GetWindowTextLengthW(Window w) { return title(w, NULL, 0); }
int GetWindowTextW(Window w, uint16_t *buf, int max) { return title(w, buf, max); }

int GetClassNameW(Window w, uint16_t *buf, int max)
{
    XClassHint h = { 0 };
    int n = 0;
    if (D() && w && XGetClassHint(dpy, w, &h)) {
        n = copy_out((unsigned char *)h.res_class, 0, buf, max);
        XFree(h.res_name); XFree(h.res_class);
    }
    return n;
}

int EnumWindows(EnumProc cb, intptr_t arg)
{
    unsigned int n;
    Window *kids = children(D() ? DefaultRootWindow(dpy) : 0, &n, NULL);
    int i;
    for (i = (int)n - 1; i >= 0 && cb(kids[i], arg); i--) ;
    if (kids) XFree(kids);
    return 1;
}

static int each_child(Window w, EnumProc cb, intptr_t arg)
{
    unsigned int n, i;
    Window *kids = children(w, &n, NULL);
    int go = 1;
    for (i = 0; i < n && go; i++) go = cb(kids[i], arg) && each_child(kids[i], cb, arg);
    if (kids) XFree(kids);
    return go;
}

int EnumChildWindows(Window w, EnumProc cb, intptr_t arg) { each_child(w, cb, arg); return 1; }

Window GetWindow(Window w, unsigned cmd)
{
    Window found = 0, parent, *kids;
    unsigned int n, i;
    if (cmd == 4) { if (D() && w) XGetTransientForHint(dpy, w, &found); return found; } /* GW_OWNER */
    if (cmd == 5) { kids = children(w, &n, NULL); if (n) found = kids[n - 1]; } /* GW_CHILD */
    else if (cmd == 2) { /* GW_HWNDNEXT */
        if ((kids = children(w, &n, &parent))) XFree(kids);
        kids = children(parent, &n, NULL);
        for (i = 1; i < n; i++) if (kids[i] == w) found = kids[i - 1];
    } else return 0;
    if (kids) XFree(kids);
    return found;
}

Window GetAncestor(Window w, unsigned flags)
{
    Window parent;
    unsigned int n;
    if (flags != 2 || !D() || !w || w == DefaultRootWindow(dpy)) return 0; /* GA_ROOT */
    for (;;) {
        Window *kids = children(w, &n, &parent);
        if (kids) XFree(kids);
        if (!parent) return 0;
        if (parent == DefaultRootWindow(dpy)) return w;
        w = parent;
    }
}

unsigned GetWindowThreadProcessId(Window w, unsigned *pid)
{
    XResClientIdSpec spec = { w, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids = NULL;
    long n = 0, p = -1, i;
    if (D() && w && XResQueryClientIds(dpy, 1, &spec, &n, &ids) == Success) {
        for (i = 0; i < n && p < 0; i++) p = XResGetClientPid(&ids[i]);
        XResClientIdsDestroy(n, ids);
    }
    if (p < 0) p = 0;
    if (pid) *pid = p;
    return p;
}

int GetWindowRect(Window w, RECT *r)
{
    XWindowAttributes a;
    Window child;
    int x, y;
    if (!D() || !w || !XGetWindowAttributes(dpy, w, &a)
        || !XTranslateCoordinates(dpy, w, a.root, 0, 0, &x, &y, &child)) return 0;
    r->left = x; r->top = y; r->right = x + a.width; r->bottom = y + a.height;
    return 1;
}

/* A minimised window is unmapped in X, yet visible in Windows' sense. */
int IsWindowVisible(Window w)
{
    XWindowAttributes a;
    return D() && w && XGetWindowAttributes(dpy, w, &a) && (a.map_state == IsViewable || IsIconic(w));
}

static unsigned long *opacity(Window w)
{
    unsigned long n;
    return prop(w, "_NET_WM_WINDOW_OPACITY", &n);
}

int GetWindowLongW(Window w, int index)
{
    XWindowAttributes a;
    unsigned long *o;
    int style = 0;
    if (index == -16) return IsIconic(w) ? 0x20000000 : 0; /* WS_MINIMIZE */
    if (index != -20 || !D() || !w) return 0;
    if (XGetWindowAttributes(dpy, w, &a) && a.override_redirect) style |= 0x80; /* WS_EX_TOOLWINDOW */
    if (has_state(w, "_NET_WM_STATE_ABOVE")) style |= 0x8; /* WS_EX_TOPMOST */
    if ((o = opacity(w))) { style |= 0x80000; XFree(o); } /* WS_EX_LAYERED */
    return style;
}

int GetLayeredWindowAttributes(Window w, unsigned *key, unsigned char *alpha, unsigned *flags)
{
    unsigned long *o = opacity(w);
    if (!o) return 0;
    *key = 0; *alpha = (o[0] >> 24) & 0xFF; *flags = 2; /* LWA_ALPHA */
    XFree(o);
    return 1;
}

int DwmGetWindowAttribute(Window w, unsigned attr, void *out, unsigned size)
{
    if (attr == 9) return GetWindowRect(w, out) ? 0 : 0x80004005;
    if (attr == 14) { *(int *)out = has_state(w, "_NET_WM_STATE_HIDDEN"); return 0; }
    return 0x80070057; /* E_INVALIDARG */
}

Window GetForegroundWindow(void)
{
    Window w = 0;
    int revert;
    if (D()) XGetInputFocus(dpy, &w, &revert);
    return w == PointerRoot ? 0 : w;
}

int BringWindowToTop(Window w)
{
    if (!D() || !w) return 0;
    XRaiseWindow(dpy, w);
    XSync(dpy, False);
    return 1;
}

int SetForegroundWindow(Window w)
{
    if (!D() || !w) return 0;
    XSetInputFocus(dpy, w, RevertToPointerRoot, CurrentTime);
    return BringWindowToTop(w);
}

int ShowWindow(Window w, int cmd)
{
    int was = IsWindowVisible(w);
    if (!D() || !w) return 0;
    if (cmd == 9) { /* SW_RESTORE */
        Atom state = XInternAtom(dpy, "WM_STATE", False);
        long normal[2] = { NormalState, None };
        XChangeProperty(dpy, w, state, state, 32, PropModeReplace, (unsigned char *)normal, 2);
    }
    if (cmd == 9 || cmd == 5) XMapWindow(dpy, w); /* SW_SHOW */
    XSync(dpy, False);
    return was;
}

int AttachThreadInput(unsigned a, unsigned b, int on) { return 1; }

Window WindowFromPoint(POINT p)
{
    Window root, w, child;
    int x, y;
    if (!D()) return 0;
    root = w = DefaultRootWindow(dpy);
    while (XTranslateCoordinates(dpy, root, w, p.x, p.y, &x, &y, &child) && child) w = child;
    return w == root ? 0 : w;
}

/* 0, 1: the primary monitor, Xinerama's first screen; 76-79: the root. */
int GetSystemMetrics(int index)
{
    int n;
    XineramaScreenInfo *s;
    if (!D()) return 0;
    if (index < 2 && (s = XineramaQueryScreens(dpy, &n))) { n = index ? s->height : s->width; XFree(s); return n; }
    return index % 78 == 0 ? DisplayWidth(dpy, DefaultScreen(dpy)) : index % 78 == 1 ? DisplayHeight(dpy, DefaultScreen(dpy)) : 0;
}

unsigned SendInput(unsigned n, INPUT *in, int size)
{
    unsigned i;
    if (!D()) return 0;
    for (i = 0; i < n; i++)
        if (in[i].type == 0 && (in[i].mi.flags & 1)) XWarpPointer(dpy, None, None, 0, 0, 0, 0, in[i].mi.dx, in[i].mi.dy);
    XSync(dpy, False);
    return n;
}

intptr_t OpenProcess(unsigned access, int inherit, unsigned pid)
{
    return kill(pid, 0) == 0 ? pid : 0;
}

int QueryFullProcessImageNameW(intptr_t h, unsigned flags, uint16_t *buf, unsigned *size)
{
    char link[64], path[4096];
    ssize_t n;
    snprintf(link, sizeof link, "/proc/%ld/exe", (long)h);
    if ((n = readlink(link, path, sizeof path - 1)) < 0) return 0;
    path[n] = 0;
    *size = copy_out((unsigned char *)path, 1, buf, *size);
    return 1;
}

int CloseHandle(intptr_t h) { return 1; }
intptr_t GetCurrentProcess(void) { return getpid(); }
unsigned GetCurrentThreadId(void) { return getpid(); }
int OpenProcessToken(intptr_t h, unsigned access, intptr_t *token) { *token = h; return 1; }

int GetTokenInformation(intptr_t token, int cls, void *info, unsigned size, unsigned *returned)
{
    char path[64], line[256];
    unsigned real, effective;
    int found = 0;
    FILE *f;
    if (cls != 20) return 0; /* TokenElevation */
    snprintf(path, sizeof path, "/proc/%ld/status", (long)token);
    if (!(f = fopen(path, "r"))) return 0;
    while (!found && fgets(line, sizeof line, f)) found = sscanf(line, "Uid: %u %u", &real, &effective) == 2;
    fclose(f);
    if (!found) return 0;
    *(int *)info = effective == 0;
    *returned = sizeof(int);
    return 1;
}
