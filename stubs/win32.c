/* Stand-in for the Windows API (user32.dll, gdi32.dll) that ネコペン calls, for Mono on X11.
 * The exe's config maps both DLLs to this library off Windows. Only the functions the program
 * calls are here, each doing its work on X11 through a connection of its own:
 * memory DCs and DIB sections, UpdateLayeredWindow, RegisterHotKey / UnregisterHotKey,
 * GetWindowLong / SetWindowLong (click-through) and SetForegroundWindow. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/shape.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>

/* ---- memory DCs and DIB sections ---- */
typedef struct { int32_t size, w, h; int16_t planes, bits; int32_t comp, img, xp, yp, used, imp; } BMI;
typedef struct { int w, h; unsigned char *bits; } Dib;
typedef struct { void *selected; } Dc;

void *CreateCompatibleDC(void *dc) { return calloc(1, sizeof(Dc)); }

void *CreateDIBSection(void *dc, const BMI *bmi, unsigned usage, void **bits, void *section, unsigned offset) {
  Dib *d = malloc(sizeof *d);
  d->w = bmi->w;
  d->h = abs(bmi->h);
  d->bits = calloc((size_t)d->w * d->h, 4);
  *bits = d->bits;
  return d;
}

void *SelectObject(void *dc, void *o) { Dc *c = dc; void *was = c->selected; c->selected = o; return was; }
int DeleteObject(void *o) { Dib *d = o; if (d) { free(d->bits); free(d); } return 1; }
int DeleteDC(void *dc) { free(dc); return 1; }

/* ---- the X connection: every use holds the lock; errors are noted, not fatal ---- */
static Display *dpy;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int refused;
static int (*monoHandler)(Display *, XErrorEvent *);
static int note(Display *d, XErrorEvent *e) { refused = 1; return 0; }
static void *watch(void *arg);

static void begin(void) {
  pthread_mutex_lock(&lock);
  if (!dpy) {
    pthread_t t;
    dpy = XOpenDisplay(NULL);
    XkbSetDetectableAutoRepeat(dpy, True, NULL);
    pthread_create(&t, NULL, watch, NULL);
  }
  refused = 0;
  monoHandler = XSetErrorHandler(note);
}

/* Waits for the server's answer; 0 when a request since the last one was refused. */
static int settle(void) {
  XSync(dpy, False);
  int ok = !refused;
  refused = 0;
  return ok;
}

/* Settles, gives Mono its error handler back and lets go of the lock. */
static int end(void) {
  int ok = settle();
  XSetErrorHandler(monoHandler);
  pthread_mutex_unlock(&lock);
  return ok;
}

/* ---- hotkeys: grabbed on the root window, posted to the window as WM_HOTKEY ---- */
#define MODS (ShiftMask | ControlMask | Mod1Mask | Mod4Mask)
typedef struct { Window h; int id; KeyCode code; unsigned mods; int norepeat, down; } Hot;
static Hot hots[16];
static int nhots;
static const unsigned locks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };   /* Caps and Num Lock */

static void grab(KeyCode code, unsigned mods, int on) {
  for (int i = 0; i < 4; i++)
    if (on) XGrabKey(dpy, code, mods | locks[i], DefaultRootWindow(dpy), False, GrabModeAsync, GrabModeAsync);
    else XUngrabKey(dpy, code, mods | locks[i], DefaultRootWindow(dpy));
}

static void post(Hot *k) {
  XEvent m = { 0 };
  m.xclient.type = ClientMessage;
  m.xclient.window = k->h;
  m.xclient.message_type = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
  m.xclient.format = 32;
  m.xclient.data.l[0] = (long)k->h;
  m.xclient.data.l[1] = 0x0312;   /* WM_HOTKEY */
  m.xclient.data.l[2] = k->id;
  XSendEvent(dpy, k->h, False, NoEventMask, &m);
}

static void *watch(void *arg) {
  struct pollfd p = { ConnectionNumber(dpy), POLLIN, 0 };
  for (;;) {
    poll(&p, 1, 100);
    begin();
    while (XPending(dpy)) {
      XEvent e;
      XNextEvent(dpy, &e);
      if (e.type != KeyPress && e.type != KeyRelease) continue;
      for (int i = 0; i < nhots; i++) {
        Hot *k = &hots[i];
        if (k->code != e.xkey.keycode) continue;
        if (e.type == KeyRelease) k->down = 0;
        else if (k->mods == (e.xkey.state & MODS) && !(k->down && k->norepeat)) { k->down = 1; post(k); }
      }
    }
    end();
  }
  return NULL;
}

int RegisterHotKey(void *h, int id, unsigned mods, unsigned vk) {
  KeySym s = vk >= 'A' && vk <= 'Z' ? XK_a + (vk - 'A')
           : vk >= '0' && vk <= '9' ? XK_0 + (vk - '0')
           : vk >= 0x70 && vk <= 0x87 ? XK_F1 + (vk - 0x70)
           : vk == 0x20 ? XK_space : NoSymbol;
  unsigned m = (mods & 1 ? Mod1Mask : 0) | (mods & 2 ? ControlMask : 0) | (mods & 4 ? ShiftMask : 0) | (mods & 8 ? Mod4Mask : 0);
  begin();
  KeyCode code = s == NoSymbol ? 0 : XKeysymToKeycode(dpy, s);
  if (code) grab(code, m, 1);
  int ok = settle() && code && nhots < 16;
  if (ok) hots[nhots++] = (Hot) { (Window)h, id, code, m, (mods & 0x4000) != 0, 0 };
  else if (code) grab(code, m, 0);   /* another client holds it: let go of what was taken */
  end();
  return ok;
}

int UnregisterHotKey(void *h, int id) {
  int found = 0;
  begin();
  for (int i = 0; i < nhots; i++)
    if (hots[i].h == (Window)h && hots[i].id == id) { grab(hots[i].code, hots[i].mods, 0); hots[i--] = hots[--nhots]; found = 1; }
  end();
  return found;
}

/* ---- layered window: a child window of the same size whose background holds the pixels ---- */
static Window layerOf, layer;
static Pixmap pixels;
static int layerW, layerH;

int UpdateLayeredWindow(void *h, void *dst, void *pd, void *ps, void *src, void *pp, int key, void *blend, int flags) {
  Dib *d = ((Dc *)src)->selected;
  if (!d) return 0;
  begin();
  int scr = DefaultScreen(dpy);
  if (layerOf != (Window)h || layerW != d->w || layerH != d->h) {
    if (layer) { XDestroyWindow(dpy, layer); XFreePixmap(dpy, pixels); }
    layerOf = (Window)h; layerW = d->w; layerH = d->h;
    layer = XCreateSimpleWindow(dpy, layerOf, 0, 0, d->w, d->h, 0, 0, 0);   /* no event mask: the mouse reaches h */
    pixels = XCreatePixmap(dpy, layerOf, d->w, d->h, DefaultDepth(dpy, scr));
    XMapWindow(dpy, layer);
  }
  XImage *img = XCreateImage(dpy, DefaultVisual(dpy, scr), DefaultDepth(dpy, scr), ZPixmap, 0, (char *)d->bits, d->w, d->h, 32, d->w * 4);
  XPutImage(dpy, pixels, DefaultGC(dpy, scr), img, 0, 0, 0, 0, d->w, d->h);
  img->data = NULL;   /* the pixels belong to the DIB */
  XDestroyImage(img);
  XSetWindowBackgroundPixmap(dpy, layer, pixels);
  XClearWindow(dpy, layer);
  return end();
}

/* ---- window styles: WS_EX_TRANSPARENT lets the mouse through the top-level window ---- */
static struct { Window h; int index, value; } styles[32];
static int nstyles;

static int style(void *h, int index) {   /* its place in the table; nstyles when it has none */
  int i = 0;
  while (i < nstyles && !(styles[i].h == (Window)h && styles[i].index == index)) i++;
  return i;
}

int GetWindowLong(void *h, int index) { int i = style(h, index); return i < nstyles ? styles[i].value : 0; }

int SetWindowLong(void *h, int index, int value) {
  int i = style(h, index), was = i < nstyles ? styles[i].value : 0;
  if (i == nstyles && nstyles < 32) nstyles++;
  if (i < nstyles) styles[i].h = (Window)h, styles[i].index = index, styles[i].value = value;
  if (index != -20) return was;
  begin();
  Window w = (Window)h, root, parent, *kids;
  unsigned n;
  while (XQueryTree(dpy, w, &root, &parent, &kids, &n)) {   /* up to the window on the root */
    if (kids) XFree(kids);
    if (parent == root) break;
    w = parent;
  }
  if (value & 0x20) XShapeCombineRectangles(dpy, w, ShapeInput, 0, 0, NULL, 0, ShapeSet, Unsorted);
  else XShapeCombineMask(dpy, w, ShapeInput, 0, 0, None, ShapeSet);
  end();
  return was;
}

int SetForegroundWindow(void *h) { return 1; }
