/* Stand-in for user32.dll on Linux, under Mono: the window list OpenWindows asks for, read off the
 * X11 display: the top-level windows with their titles, classes, owning process ids, visibility,
 * minimised state and owner; WM_CLOSE is posted as the window manager's polite close request
 * (WM_DELETE_WINDOW); minimise and bring to the front. The user32 calls Mono's own libMonoSupportW
 * answers with 0 (SendMessage, HideCaret, RegisterHotKey) answer 0 here too, so a global hotkey
 * stays refused. Written from the program's own declarations in src/OpenWindows.cs and src/Words.cs. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int (*Each)(intptr_t window, intptr_t l);

static Display *shown;
static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static int failed;

static int quiet(Display *d, XErrorEvent *e) { (void)d; (void)e; failed = 1; return 0; }

/* The display, opened once; every call runs under the lock with errors caught, so a window that
 * has gone is answered as gone instead of ending the process. */
static XErrorHandler was;

static Display *begin(void) {
    pthread_mutex_lock(&gate);
    if (!shown) shown = XOpenDisplay(NULL);
    if (!shown) { pthread_mutex_unlock(&gate); return NULL; }
    failed = 0;
    was = XSetErrorHandler(quiet);
    return shown;
}

/* Ends the call; true when no X error came of it. */
static int end(void) {
    XSync(shown, False);
    int ok = !failed;
    XSetErrorHandler(was);
    pthread_mutex_unlock(&gate);
    return ok;
}

static unsigned char *property(Display *d, Window w, const char *name, Atom type, unsigned long *count) {
    Atom got; int format; unsigned long n = 0, after; unsigned char *data = NULL;
    if (XGetWindowProperty(d, w, XInternAtom(d, name, False), 0, 1024, False, type, &got, &format, &n, &after, &data) != Success || !data) return NULL;
    if (count) *count = n;
    return data;
}

static long wm_state(Display *d, Window w) {
    unsigned long n = 0;
    unsigned char *p = property(d, w, "WM_STATE", AnyPropertyType, &n);
    long state = p && n > 0 ? ((long *)p)[0] : -1;
    if (p) XFree(p);
    return state;
}

int EnumWindows(Each each, intptr_t l) {
    Display *d = begin();
    if (!d) return 0;
    Window root, parent, *kids = NULL; unsigned int n = 0;
    XQueryTree(d, DefaultRootWindow(d), &root, &parent, &kids, &n);
    /* Topmost first, as Windows lists them; the list is taken before anyone is called back. */
    Window *list = calloc(n ? n : 1, sizeof(Window));
    for (unsigned int i = 0; i < n; i++) list[i] = kids[n - 1 - i];
    if (kids) XFree(kids);
    end();
    for (unsigned int i = 0; i < n; i++) if (!each((intptr_t)list[i], l)) break;
    free(list);
    return 1;
}

int IsWindow(intptr_t h) {
    Display *d = begin();
    if (!d) return 0;
    XWindowAttributes a;
    int ok = XGetWindowAttributes(d, (Window)h, &a);
    return end() && ok;
}

/* Shown on the desk: mapped, or minimised, which Windows still counts as visible. */
int IsWindowVisible(intptr_t h) {
    Display *d = begin();
    if (!d) return 0;
    XWindowAttributes a;
    int visible = XGetWindowAttributes(d, (Window)h, &a) && (a.map_state == IsViewable || wm_state(d, (Window)h) == IconicState);
    return end() && visible;
}

int IsIconic(intptr_t h) {
    Display *d = begin();
    if (!d) return 0;
    int iconic = wm_state(d, (Window)h) == IconicState;
    return end() && iconic;
}

/* GW_OWNER (4) is the window this one is transient for. */
intptr_t GetWindow(intptr_t h, uint32_t cmd) {
    if (cmd != 4) return 0;
    Display *d = begin();
    if (!d) return 0;
    Window owner = 0;
    if (!XGetTransientForHint(d, (Window)h, &owner)) owner = 0;
    return end() ? (intptr_t)owner : 0;
}

/* GWL_EXSTYLE (-20): WS_EX_TOOLWINDOW (0x80) for popups and palettes. */
int GetWindowLong(intptr_t h, int index) {
    if (index != -20) return 0;
    Display *d = begin();
    if (!d) return 0;
    XWindowAttributes a;
    int tool = 0;
    if (XGetWindowAttributes(d, (Window)h, &a)) {
        tool = a.override_redirect;
        unsigned long n = 0;
        Atom *types = (Atom *)property(d, (Window)h, "_NET_WM_WINDOW_TYPE", XA_ATOM, &n);
        for (unsigned long i = 0; types && i < n; i++) {
            char *name = XGetAtomName(d, types[i]);
            if (name && strcmp(name, "_NET_WM_WINDOW_TYPE_NORMAL") && strcmp(name, "_NET_WM_WINDOW_TYPE_DIALOG")) tool = 1;
            if (name) XFree(name);
        }
        if (types) XFree(types);
    }
    return end() && tool ? 0x80 : 0;
}

/* UTF-8 into the caller's UTF-16 buffer of n units; returns the units written. */
static int widen(const char *s, uint16_t *out, int n) {
    int k = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p && k < n - 1) {
        uint32_t c = *p++;
        if (c >= 0xF0 && p[0] && p[1] && p[2]) { c = ((c & 7) << 18) | ((p[0] & 63) << 12) | ((p[1] & 63) << 6) | (p[2] & 63); p += 3; }
        else if (c >= 0xE0 && p[0] && p[1]) { c = ((c & 15) << 12) | ((p[0] & 63) << 6) | (p[1] & 63); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = ((c & 31) << 6) | (p[0] & 63); p += 1; }
        if (c > 0xFFFF) {
            if (k + 2 >= n) break;
            c -= 0x10000; out[k++] = 0xD800 | (c >> 10); out[k++] = 0xDC00 | (c & 0x3FF);
        } else out[k++] = (uint16_t)c;
    }
    if (n > 0) out[k] = 0;
    return k;
}

int GetWindowTextW(intptr_t h, uint16_t *s, int n) {
    Display *d = begin();
    if (!d) return 0;
    int k = 0;
    char *title = (char *)property(d, (Window)h, "_NET_WM_NAME", XInternAtom(d, "UTF8_STRING", False), NULL);
    if (title) { k = widen(title, s, n); XFree(title); }
    else {
        char *name = NULL;
        if (XFetchName(d, (Window)h, &name) && name) { k = widen(name, s, n); XFree(name); }
        else if (n > 0) s[0] = 0;
    }
    return end() ? k : 0;
}

int GetClassNameW(intptr_t h, uint16_t *s, int n) {
    Display *d = begin();
    if (!d) return 0;
    int k = 0;
    XClassHint hint = { 0 };
    if (XGetClassHint(d, (Window)h, &hint)) {
        k = widen(hint.res_class ? hint.res_class : "", s, n);
        if (hint.res_name) XFree(hint.res_name);
        if (hint.res_class) XFree(hint.res_class);
    } else if (n > 0) s[0] = 0;
    return end() ? k : 0;
}

/* The owning process, from _NET_WM_PID; the thread id answered is the process's. */
uint32_t GetWindowThreadProcessId(intptr_t h, uint32_t *pid) {
    uint32_t found = 0;
    Display *d = begin();
    if (d) {
        unsigned long n = 0;
        unsigned char *p = property(d, (Window)h, "_NET_WM_PID", XA_CARDINAL, &n);
        if (p && n > 0) found = (uint32_t)((unsigned long *)p)[0];
        if (p) XFree(p);
        if (!end()) found = 0;
    }
    if (pid) *pid = found;
    return found;
}

static void client_message(Display *d, Window w, const char *type, long a0, long a1) {
    XEvent e = { 0 };
    e.xclient.type = ClientMessage;
    e.xclient.window = w;
    e.xclient.message_type = XInternAtom(d, type, False);
    e.xclient.format = 32;
    e.xclient.data.l[0] = a0;
    e.xclient.data.l[1] = a1;
    XSendEvent(d, w, False, NoEventMask, &e);
}

/* Only WM_CLOSE (0x10) means anything here: the polite request a window manager sends. */
int PostMessage(intptr_t h, uint32_t message, intptr_t w, intptr_t l) {
    (void)w; (void)l;
    if (message != 0x10) return 1;
    Display *d = begin();
    if (!d) return 0;
    client_message(d, (Window)h, "WM_PROTOCOLS", (long)XInternAtom(d, "WM_DELETE_WINDOW", False), CurrentTime);
    return end();
}

static void set_state(Display *d, Window w, long state) {
    long data[2] = { state, None };
    Atom a = XInternAtom(d, "WM_STATE", False);
    XChangeProperty(d, w, a, a, 32, PropModeReplace, (unsigned char *)data, 2);
}

/* SW_MINIMIZE (6) puts the window away; SW_RESTORE (9) and the others bring it back. With no
 * window manager to ask, the state is kept on the window itself, as one would keep it. */
int ShowWindowAsync(intptr_t h, int how) {
    Display *d = begin();
    if (!d) return 0;
    int before = wm_state(d, (Window)h) != IconicState;
    if (how == 6 || how == 2 || how == 7 || how == 11) {
        XIconifyWindow(d, (Window)h, DefaultScreen(d));
        XUnmapWindow(d, (Window)h);
        set_state(d, (Window)h, IconicState);
    } else if (how != 0) {
        XMapRaised(d, (Window)h);
        set_state(d, (Window)h, NormalState);
    }
    end();
    return before;
}

int SetForegroundWindow(intptr_t h) {
    Display *d = begin();
    if (!d) return 0;
    XRaiseWindow(d, (Window)h);
    XSetInputFocus(d, (Window)h, RevertToParent, CurrentTime);
    client_message(d, (Window)h, "_NET_ACTIVE_WINDOW", 1, CurrentTime);
    return end();
}

/* What Mono answers on its own, answered the same. */
intptr_t SendMessage(intptr_t h, int m, intptr_t w, intptr_t l) { (void)h; (void)m; (void)w; (void)l; return 0; }
intptr_t SendMessageW(intptr_t h, int m, intptr_t w, intptr_t l) { (void)h; (void)m; (void)w; (void)l; return 0; }
int HideCaret(intptr_t h) { (void)h; return 0; }
int RegisterHotKey(intptr_t h, int id, uint32_t mods, uint32_t vk) { (void)h; (void)id; (void)mods; (void)vk; return 0; }
int UnregisterHotKey(intptr_t h, int id) { (void)h; (void)id; return 0; }
