/* Stand-in for the Win32 calls (user32, gdi32, dwmapi, kernel32) that GHView
   makes, implemented over the X server, for running the program under Mono.
   A window handle is an X window id. Under Mono a Form's Handle is its client
   window, the only child of the top-level window Mono names and moves, so each
   call acts on the handle's top-level window (the ancestor whose parent is the
   root). State Windows keeps per window and no X server has (extended style,
   layered attributes, region, DWM attributes) is kept here. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/keysym.h>
#include <X11/extensions/shape.h>
#include <X11/extensions/XRes.h>
#include <pthread.h>
#include <poll.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef void *HWND;
typedef int BOOL;
#define ERROR_INVALID_WINDOW_HANDLE 1400
#define ERROR_INVALID_INDEX 1413
#define GWL_EXSTYLE (-20)
#define WS_EX_TOPMOST 0x8
#define WS_EX_TRANSPARENT 0x20
#define WS_EX_LAYERED 0x80000
#define LWA_ALPHA 2
#define E_HANDLE ((int)0x80070006u)
#define E_INVALIDARG ((int)0x80070057u)
#define RGN_MAGIC 0x52474e31u
#define HOT_MODS (ShiftMask | ControlMask | Mod1Mask | Mod4Mask)

typedef struct { unsigned magic; int l, t, r, b; } Rgn; /* a rectangle region */
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int length, flags, show; int min[2], max[2]; RECT normal; } PLACEMENT;

typedef struct Win {            /* per top-level state */
    Window w;
    int style;
    int layered; unsigned key, flags; unsigned char alpha;
    Rgn *rgn;
    int nattr, attr[16][2];
    struct Win *next;
} Win;
typedef struct Hot { Window h; int id; KeyCode code; unsigned mods; struct Hot *next; } Hot;

static pthread_mutex_t mx = PTHREAD_MUTEX_INITIALIZER; /* guards both displays and the tables */
static Display *dpy, *hk;       /* the calls' display; the hotkey thread's display */
static Window root;
static Win *wins;
static Hot *hots;
static int failed, thread_started;
static XErrorHandler prev;

static void forget(Window t);

/* Errors on our displays mark the call failed; others go to the handler we displaced (Mono's). */
static int on_error(Display *d, XErrorEvent *e) {
    if (d == dpy || (hk && d == hk)) { failed = 1; return 0; }
    return prev ? prev(d, e) : 0;
}

/* Locks, opens the display once and installs our error handler. */
static int begin(void) {
    pthread_mutex_lock(&mx);
    if (!dpy) {
        XInitThreads();
        if ((dpy = XOpenDisplay(NULL))) root = DefaultRootWindow(dpy);
    }
    if (!dpy) { pthread_mutex_unlock(&mx); return 0; }
    failed = 0;
    prev = XSetErrorHandler(on_error);
    while (XPending(dpy)) {     /* a destroyed window's state goes with it, as X reuses ids */
        XEvent e;
        XNextEvent(dpy, &e);
        if (e.type == DestroyNotify) forget(e.xdestroywindow.window);
    }
    return 1;
}
static int synced(void) { XSync(dpy, False); return !failed; }
/* Waits for the requests, puts the previous handler back and unlocks; true when no error. */
static int end(void) {
    int ok = synced();
    XSetErrorHandler(prev);
    pthread_mutex_unlock(&mx);
    return ok;
}

static Window top(Window w) {
    Window r, p, *c;
    unsigned n;
    while (w) {
        if (!XQueryTree(dpy, w, &r, &p, &c, &n)) return 0;
        if (c) XFree(c);
        if (p == r) return w;
        w = p;
    }
    return 0;
}
/* begin() plus the handle's top-level; on failure it has already ended and returns 0. */
static Window enter(HWND h) {
    Window t;
    if (!begin()) return 0;
    if (!(t = top((Window)(uintptr_t)h)) || failed) { end(); return 0; }
    return t;
}
static int status(int ok) { errno = ok ? 0 : ERROR_INVALID_WINDOW_HANDLE; return ok; }

static Win *find(Window t) {
    Win *w;
    for (w = wins; w; w = w->next) if (w->w == t) return w;
    return NULL;
}
static Win *rec(Window t) {
    Win *w = find(t);
    if (w) return w;
    if (!(w = calloc(1, sizeof *w))) abort();
    w->w = t; w->next = wins; wins = w;
    XSelectInput(dpy, t, StructureNotifyMask);
    return w;
}
static void forget(Window t) {
    Win **p, *w;
    for (p = &wins; (w = *p); p = &w->next)
        if (w->w == t) {
            *p = w->next;
            if (w->rgn) { w->rgn->magic = 0; free(w->rgn); }
            free(w);
            return;
        }
}
static Atom atom(const char *name) { return XInternAtom(dpy, name, False); }

/* The outer rectangle, border included as Windows counts its frame, on the root. */
static int rect(Window t, int *x, int *y, int *w, int *h) {
    XWindowAttributes a;
    Window c;
    if (!XGetWindowAttributes(dpy, t, &a)
        || !XTranslateCoordinates(dpy, t, root, -a.border_width, -a.border_width, x, y, &c)) return 0;
    *w = a.width + 2 * a.border_width; *h = a.height + 2 * a.border_width;
    return 1;
}
static int border(Window t) {
    XWindowAttributes a;
    return XGetWindowAttributes(dpy, t, &a) ? a.border_width : 0;
}
/* Moves and/or sizes to an outer rectangle. */
static void place(Window t, int move, int x, int y, int size, int w, int h) {
    int b = border(t);
    w = w - 2 * b < 1 ? 1 : w - 2 * b;
    h = h - 2 * b < 1 ? 1 : h - 2 * b;
    if (move && size) XMoveResizeWindow(dpy, t, x, y, w, h);
    else if (move) XMoveWindow(dpy, t, x, y);
    else if (size) XResizeWindow(dpy, t, w, h);
}
static int viewable(Window t) {
    XWindowAttributes a;
    return XGetWindowAttributes(dpy, t, &a) && a.map_state == IsViewable;
}

/* ---- user32 ---- */

BOOL SetProcessDPIAware(void) { return 1; }
BOOL ReleaseCapture(void) { return 1; } /* Mono keeps its own pointer grab */

BOOL EnumWindows(int (*cb)(void *, void *), void *lp) {
    Window r, p, *c = NULL, *cc, *list = NULL;
    unsigned n = 0, cn, i, k = 0;
    if (!begin()) return 0;
    if (XQueryTree(dpy, root, &r, &p, &c, &n) && n && (list = malloc(n * sizeof *list)))
        for (i = n; i-- > 0;) {     /* XQueryTree lists bottom to top */
            if (!XQueryTree(dpy, c[i], &r, &p, &cc, &cn)) continue;
            list[k++] = cn ? cc[0] : c[i];
            if (cc) XFree(cc);
        }
    if (c) XFree(c);
    end();
    for (i = 0; i < k && cb((void *)(uintptr_t)list[i], lp); i++) {}
    free(list);
    return 1;
}

BOOL IsWindow(HWND h) { return enter(h) && end(); }

BOOL IsWindowVisible(HWND h) {
    Window t = enter(h);
    int v;
    if (!t) return 0;
    v = viewable(t);
    return end() && v;
}

/* UTF-8 (or Latin-1) to UTF-16 in n units including the terminator; returns the length. */
static int to_utf16(const unsigned char *s, unsigned long len, int latin1, uint16_t *out, int n) {
    unsigned long i = 0;
    int k = 0;
    while (i < len && s[i]) {
        unsigned c = s[i++];
        if (!latin1 && c >= 0xC0) {
            int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : 1;
            c &= 0x3F >> extra;
            while (extra-- && i < len && (s[i] & 0xC0) == 0x80) c = c << 6 | (s[i++] & 0x3F);
        }
        if (c >= 0x10000) {
            if (k + 2 > n - 1) break;
            out[k++] = 0xD800 | ((c - 0x10000) >> 10);
            out[k++] = 0xDC00 | (c & 0x3FF);
        } else {
            if (k + 1 > n - 1) break;
            out[k++] = c;
        }
    }
    out[k] = 0;
    return k;
}
/* The window's _NET_WM_NAME or WM_NAME into buf; -1 when it has neither. */
static int read_name(Window w, uint16_t *buf, int n) {
    Atom utf8 = atom("UTF8_STRING"), type;
    Atom names[2] = { atom("_NET_WM_NAME"), XA_WM_NAME };
    int i, f, len = -1;
    unsigned long cnt, after;
    unsigned char *d;
    for (i = 0; i < 2 && len < 0; i++) {
        d = NULL;
        if (XGetWindowProperty(dpy, w, names[i], 0, 65536, False, i ? AnyPropertyType : utf8,
                               &type, &f, &cnt, &after, &d) == Success && d && f == 8 && type != None)
            len = to_utf16(d, cnt, type != utf8, buf, n);
        if (d) XFree(d);
    }
    return len;
}
int GetWindowText(HWND h, uint16_t *buf, int n) {
    Window t;
    int len;
    if (!buf || n <= 0) return 0;
    buf[0] = 0;
    if (!(t = enter(h))) return 0;
    len = read_name((Window)(uintptr_t)h, buf, n);
    if (len < 0 && t != (Window)(uintptr_t)h) len = read_name(t, buf, n);
    if (!end() || len < 0) { buf[0] = 0; return 0; }
    return len;
}

unsigned GetWindowThreadProcessId(HWND h, unsigned *pid) {
    Window t = enter(h);
    XResClientIdSpec spec = { (XID)(uintptr_t)h, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *v = NULL;
    long nv = 0, i;
    int ev, er, f, ok;
    unsigned p = 0;
    Atom type;
    unsigned long cnt, after;
    unsigned char *d = NULL;
    if (pid) *pid = 0;
    if (!t) return 0;
    if (XResQueryExtension(dpy, &ev, &er) && XResQueryClientIds(dpy, 1, &spec, &nv, &v) == Success) {
        for (i = 0; i < nv; i++)
            if ((v[i].spec.mask & XRES_CLIENT_ID_PID_MASK) && XResGetClientPid(&v[i]) > 0) p = XResGetClientPid(&v[i]);
        XResClientIdsDestroy(nv, v);
    }
    if (!p && XGetWindowProperty(dpy, t, atom("_NET_WM_PID"), 0, 1, False, XA_CARDINAL,
                                 &type, &f, &cnt, &after, &d) == Success && d && cnt == 1)
        p = (unsigned)*(unsigned long *)d;
    if (d) XFree(d);
    ok = end();
    if (!ok) return 0;
    if (pid) *pid = p;
    return p ? p : 1;
}

BOOL GetWindowRect(HWND h, RECT *r) {
    Window t = enter(h);
    int x, y, w, hh, ok;
    if (!t) return 0;
    ok = rect(t, &x, &y, &w, &hh);
    if (!end() || !ok) return 0;
    r->left = x; r->top = y; r->right = x + w; r->bottom = y + hh;
    return 1;
}

int GetWindowLong(HWND h, int index) {
    Window t = enter(h);
    Win *w;
    int v;
    if (!t) return 0;
    v = index == GWL_EXSTYLE && (w = find(t)) ? w->style : 0;
    end();
    return v;
}

int SetWindowLong(HWND h, int index, int value) {
    Window t = enter(h);
    Win *w;
    int old;
    if (!t) return status(0);
    if (index != GWL_EXSTYLE) { end(); errno = ERROR_INVALID_INDEX; return 0; }
    w = rec(t);
    old = w->style;
    if ((old ^ value) & WS_EX_TRANSPARENT) {  /* click-through: empty input shape */
        if (value & WS_EX_TRANSPARENT) XShapeCombineRectangles(dpy, t, ShapeInput, 0, 0, NULL, 0, ShapeSet, Unsorted);
        else XShapeCombineMask(dpy, t, ShapeInput, 0, 0, None, ShapeSet);
    }
    if (old & WS_EX_LAYERED && !(value & WS_EX_LAYERED)) {
        XDeleteProperty(dpy, t, atom("_NET_WM_WINDOW_OPACITY"));
        w->layered = 0;
    }
    w->style = value;
    return status(end()) ? old : 0;
}

BOOL SetWindowPos(HWND h, HWND after, int x, int y, int cx, int cy, unsigned flags) {
    Window t = enter(h);
    intptr_t z = (intptr_t)after;
    if (!t) return status(0);
    place(t, !(flags & 2), x, y, !(flags & 1), cx, cy);   /* SWP_NOMOVE 2, SWP_NOSIZE 1 */
    if (z == -1) { XRaiseWindow(dpy, t); rec(t)->style |= WS_EX_TOPMOST; }
    else if (z == -2) rec(t)->style &= ~WS_EX_TOPMOST;
    return status(end());
}

/* The normal rectangle is the window's rectangle, shown normally (1). */
BOOL GetWindowPlacement(HWND h, PLACEMENT *p) {
    if (!GetWindowRect(h, &p->normal)) return 0;
    p->flags = 0; p->show = 1;
    p->min[0] = p->min[1] = p->max[0] = p->max[1] = -1;
    return 1;
}

BOOL SetWindowPlacement(HWND h, const PLACEMENT *p) {
    Window t = enter(h);
    RECT r = p->normal;
    if (!t) return 0;
    place(t, 1, r.left, r.top, 1, r.right - r.left, r.bottom - r.top);
    if (p->show == 0) XUnmapWindow(dpy, t);
    else XMapWindow(dpy, t);
    return end();
}

BOOL ShowWindow(HWND h, int cmd) {
    Window t = enter(h);
    int was;
    if (!t) return 0;
    was = viewable(t);
    if (cmd == 0) XUnmapWindow(dpy, t);
    else if (cmd == 1 || cmd == 4 || cmd == 5 || cmd == 9) XMapWindow(dpy, t);
    end();
    return was;
}

BOOL SetLayeredWindowAttributes(HWND h, unsigned key, unsigned char alpha, unsigned flags) {
    Window t = enter(h);
    Win *w;
    Atom op;
    if (!t) return status(0);
    w = rec(t);
    w->layered = 1; w->key = key; w->alpha = alpha; w->flags = flags;
    op = atom("_NET_WM_WINDOW_OPACITY");
    if (flags & LWA_ALPHA) {
        unsigned long v = (unsigned long)((uint64_t)alpha * 0xFFFFFFFFu / 255);
        XChangeProperty(dpy, t, op, XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&v, 1);
    } else
        XDeleteProperty(dpy, t, op);
    return status(end());
}

BOOL GetLayeredWindowAttributes(HWND h, unsigned *key, unsigned char *alpha, unsigned *flags) {
    Window t = enter(h);
    Win *w;
    int ok;
    if (!t) return 0;
    w = find(t);
    ok = w && w->layered && w->style & WS_EX_LAYERED;
    if (ok) { *key = w->key; *alpha = w->alpha; *flags = w->flags; }
    return end() && ok;
}

static int empty(const Rgn *r) { return r->l >= r->r || r->t >= r->b; }

int SetWindowRgn(HWND h, Rgn *r, BOOL redraw) {
    Window t = enter(h);
    int ok = 0;
    Win *w;
    (void)redraw;
    if (!t) return status(0);
    if (r) {                    /* window coordinates start at the outer corner */
        XRectangle x = { r->l, r->t, r->r - r->l, r->b - r->t };
        int b = border(t);
        XShapeCombineRectangles(dpy, t, ShapeBounding, -b, -b, &x, empty(r) ? 0 : 1, ShapeSet, Unsorted);
    } else
        XShapeCombineMask(dpy, t, ShapeBounding, 0, 0, None, ShapeSet);
    if (synced()) {             /* the region now belongs to the window */
        w = rec(t);
        if (w->rgn && w->rgn != r) { w->rgn->magic = 0; free(w->rgn); }
        w->rgn = r;
        ok = 1;
    }
    end();
    return status(ok);
}

int GetWindowRgn(HWND h, Rgn *dst) {
    Window t = enter(h);
    Win *w;
    int kind = 0;
    if (!t) return 0;
    if ((w = find(t)) && w->rgn && dst) {
        dst->l = w->rgn->l; dst->t = w->rgn->t; dst->r = w->rgn->r; dst->b = w->rgn->b;
        kind = empty(dst) ? 1 : 2;  /* NULLREGION, SIMPLEREGION */
    }
    return end() ? kind : 0;
}

BOOL SetForegroundWindow(HWND h) {
    Window t = enter(h);
    if (!t) return 0;
    XRaiseWindow(dpy, t);
    if (!viewable(t)) { end(); return 0; }
    XSetInputFocus(dpy, t, RevertToParent, CurrentTime);
    return end();
}

/* WM_NCLBUTTONDOWN on HTCAPTION: the caption drag loop, until the left button is up. */
intptr_t SendMessage(HWND h, int msg, intptr_t wp, intptr_t lp) {
    Window t, r, c;
    int x0, y0, w, hh, px0, py0, px, py, wx, wy, x, y, lx, ly;
    unsigned mask;
    (void)lp;
    if (msg != 0xA1 || wp != 2 || !(t = enter(h))) return 0;
    if (!rect(t, &x0, &y0, &w, &hh) || !XQueryPointer(dpy, root, &r, &c, &px0, &py0, &wx, &wy, &mask)) { end(); return 0; }
    lx = x0; ly = y0;
    while (mask & Button1Mask) {
        XQueryPointer(dpy, root, &r, &c, &px, &py, &wx, &wy, &mask);
        x = x0 + px - px0; y = y0 + py - py0;
        if (x != lx || y != ly) { XMoveWindow(dpy, t, x, y); lx = x; ly = y; }
        if (!end()) return 0;
        usleep(10000);
        if (!begin()) return 0;
    }
    end();
    return 0;
}

/* ---- hotkeys: grabs on the hotkey display, read by a thread that posts WM_HOTKEY ---- */

static const unsigned lock_variants[4] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };

static void grab(Hot *k, int on) {
    int i;
    for (i = 0; i < 4; i++)
        if (on) XGrabKey(hk, k->code, k->mods | lock_variants[i], DefaultRootWindow(hk), False, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(hk, k->code, k->mods | lock_variants[i], DefaultRootWindow(hk));
}

static void *hotkey_loop(void *arg) {
    struct pollfd pf = { ConnectionNumber(hk), POLLIN, 0 };
    Atom post;
    XEvent e, m;
    Hot *k;
    (void)arg;
    pthread_mutex_lock(&mx);
    post = XInternAtom(hk, "_SWF_PostMessageAtom", False); /* Mono's posted-message event */
    pthread_mutex_unlock(&mx);
    for (;;) {
        poll(&pf, 1, 50);       /* the timeout also catches events another XSync queued */
        pthread_mutex_lock(&mx);
        while (XPending(hk)) {
            XNextEvent(hk, &e);
            if (e.type != KeyPress) continue;
            for (k = hots; k; k = k->next) {
                if (k->code != e.xkey.keycode || k->mods != (e.xkey.state & HOT_MODS)) continue;
                memset(&m, 0, sizeof m);
                m.xclient.type = ClientMessage;
                m.xclient.window = k->h;
                m.xclient.message_type = post;
                m.xclient.format = 32;
                m.xclient.data.l[0] = (long)k->h;
                m.xclient.data.l[1] = 0x0312;   /* WM_HOTKEY, wParam = id */
                m.xclient.data.l[2] = k->id;
                prev = XSetErrorHandler(on_error);
                XSendEvent(hk, k->h, False, NoEventMask, &m);
                XSync(hk, False);
                XSetErrorHandler(prev);
            }
            /* End the grab the press started, so the key releases reach the focused window
               as they do on Windows instead of leaving its modifiers held down. */
            XUngrabKeyboard(hk, e.xkey.time);
        }
        pthread_mutex_unlock(&mx);
    }
    return NULL;
}

BOOL RegisterHotKey(HWND h, int id, unsigned mods, unsigned vk) {
    KeySym sym = vk >= 112 && vk <= 135 ? XK_F1 + (vk - 112) : NoSymbol;  /* VK_F1..VK_F24 */
    Hot *k, key = { (Window)(uintptr_t)h, id, 0, 0, NULL };
    pthread_t th;
    if (mods & 1) key.mods |= Mod1Mask;
    if (mods & 2) key.mods |= ControlMask;
    if (mods & 4) key.mods |= ShiftMask;
    if (mods & 8) key.mods |= Mod4Mask;
    if (!begin()) return 0;
    if (!hk) hk = XOpenDisplay(NULL);
    if (!hk || sym == NoSymbol || !(key.code = XKeysymToKeycode(hk, sym))) { end(); return 0; }
    for (k = hots; k; k = k->next)
        if ((k->h == key.h && k->id == id) || (k->code == key.code && k->mods == key.mods)) { end(); return 0; }
    grab(&key, 1);
    XSync(hk, False);
    if (failed || !(k = malloc(sizeof *k))) {   /* BadAccess: another client holds the key */
        failed = 0;
        grab(&key, 0);
        XSync(hk, False);
        end();
        return 0;
    }
    *k = key; k->next = hots; hots = k;
    if (!thread_started && pthread_create(&th, NULL, hotkey_loop, NULL) == 0) {
        pthread_detach(th);
        thread_started = 1;
    }
    end();
    return 1;
}

BOOL UnregisterHotKey(HWND h, int id) {
    Hot **p, *k;
    if (!begin()) return 0;
    for (p = &hots; (k = *p); p = &k->next)
        if (k->h == (Window)(uintptr_t)h && k->id == id) {
            grab(k, 0);
            XSync(hk, False);
            *p = k->next;
            free(k);
            end();
            return 1;
        }
    end();
    return 0;
}

/* ---- gdi32: a region is one rectangle ---- */

Rgn *CreateRectRgn(int l, int t, int r, int b) {
    Rgn *g = malloc(sizeof *g);
    if (!g) return NULL;
    g->magic = RGN_MAGIC;
    g->l = l < r ? l : r; g->r = l < r ? r : l;
    g->t = t < b ? t : b; g->b = t < b ? b : t;
    return g;
}

int CombineRgn(Rgn *dst, const Rgn *a, const Rgn *b, int mode) {
    (void)b;
    if (!dst || !a || mode != 5) return 0;     /* only RGN_COPY */
    dst->l = a->l; dst->t = a->t; dst->r = a->r; dst->b = a->b;
    return empty(dst) ? 1 : 2;
}

BOOL DeleteObject(Rgn *g) {
    if (!g || g->magic != RGN_MAGIC) return 0;
    g->magic = 0;
    free(g);
    return 1;
}

/* ---- dwmapi: attributes kept per window, as no compositor draws them here ---- */

int DwmSetWindowAttribute(HWND h, unsigned attr, const int *value, unsigned size) {
    Window t = enter(h);
    Win *w;
    int i;
    if (!t) return E_HANDLE;
    if (!value || size < sizeof(int)) { end(); return E_INVALIDARG; }
    w = rec(t);
    for (i = 0; i < w->nattr && w->attr[i][0] != (int)attr; i++) {}
    if (i == 16) { end(); return E_INVALIDARG; }
    if (i == w->nattr) w->nattr++;
    w->attr[i][0] = (int)attr; w->attr[i][1] = *value;
    return end() ? 0 : E_HANDLE;
}

int DwmGetWindowAttribute(HWND h, unsigned attr, int *out, unsigned size) {
    Window t = enter(h);
    Win *w;
    int i, hr = E_INVALIDARG;
    if (!t) return E_HANDLE;
    if ((w = find(t)) && out && size >= sizeof(int))
        for (i = 0; i < w->nattr; i++)
            if (w->attr[i][0] == (int)attr) { *out = w->attr[i][1]; hr = 0; }
    return end() ? hr : E_HANDLE;
}

/* ---- kernel32: Mono reads errno as the last Win32 error ---- */

void SetLastError(unsigned code) { errno = (int)code; }
