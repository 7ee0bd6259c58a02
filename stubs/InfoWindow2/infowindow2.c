/*
 * Stand-in for the native information window library (InfoWindow2.dll), which can't be had here.
 * Mono loads it as libInfoWindow2.so for the wrapper's DllImports. It keeps what the swSet... calls
 * hand it and draws it in a plain Xlib window with a 5 second display timer.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef uint64_t (*InfoCallBack)(void *parent, void *cookie);
typedef uint64_t (*TimerCallBack)(void *cookie);

/* the texts, in the order they are drawn */
enum { NAME, PRODLINE, VERSION, ADDPROD, OPTIONS, HARDWARE, DESCRIPTION, ADDINFO, COMPANY, CUSTOMER, LEGALITY, COPYRIGHT, TEXTS };

typedef struct Window2 {
	Display *dpy;
	Window win, parent;
	GC gc;
	int width, height, buttonY, timerDone;
	volatile int closed, closeAtTimer, dirty;
	double deadline;
} Window2;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char *texts[TEXTS], *language;
static int infoButton = 1, registration = 1, logoW, logoH, logoId = -1;
static uint32_t *logo;
static InfoCallBack infoCallBack;
static TimerCallBack timerCallBack;
static void *infoCookie, *timerCookie;
static Window2 *current;

int GdipGetImageWidth(void *image, unsigned *width);
int GdipGetImageHeight(void *image, unsigned *height);
int GdipBitmapGetPixel(void *bitmap, int x, int y, uint32_t *argb);

static void keep(char **field, const char *s)
{
	pthread_mutex_lock(&lock);
	free(*field);
	*field = s ? strdup(s) : NULL;
	pthread_mutex_unlock(&lock);
}

#define SETTER(name, index) void name(const char *s) { keep(&texts[index], s); }
SETTER(swSetProductName, NAME)
SETTER(swSetProductLine, PRODLINE)
SETTER(swSetVersionLine, VERSION)
SETTER(swSetAdditionalProductLine, ADDPROD)
SETTER(swSetProductOptions, OPTIONS)
SETTER(swSetHardwareInformation, HARDWARE)
SETTER(swSetProductDescription, DESCRIPTION)
SETTER(swSetAdditionalInformation, ADDINFO)
SETTER(swSetCompanyName, COMPANY)
SETTER(swSetLegalityNotice, LEGALITY)
SETTER(swSetCopyright, COPYRIGHT)

void swSetLanguage(const char *code) { keep(&language, code); }

void swSetCustomerAndSerialLine(const char *customerCompany, const char *serialNumber)
{
	char line[1024];
	snprintf(line, sizeof line, "%s  %s", customerCompany ? customerCompany : "", serialNumber ? serialNumber : "");
	keep(&texts[CUSTOMER], line);
}

void swSetInfoButton(int on) { pthread_mutex_lock(&lock); infoButton = on; pthread_mutex_unlock(&lock); }
void swShowRegistration(int on) { pthread_mutex_lock(&lock); registration = on; pthread_mutex_unlock(&lock); }

void swSetInfoWindowCallBack(InfoCallBack callback, void *cookie)
{
	pthread_mutex_lock(&lock);
	infoCallBack = callback;
	infoCookie = cookie;
	pthread_mutex_unlock(&lock);
}

void swSetOnTimerCallBack(TimerCallBack callback, void *cookie)
{
	pthread_mutex_lock(&lock);
	timerCallBack = callback;
	timerCookie = cookie;
	pthread_mutex_unlock(&lock);
}

/* takes over pixels, 0xRRGGBB row by row from the top */
static void setLogo(uint32_t *pixels, int width, int height, int id)
{
	pthread_mutex_lock(&lock);
	free(logo);
	logo = pixels;
	logoW = width;
	logoH = height;
	logoId = id;
	pthread_mutex_unlock(&lock);
}

/* no built-in art here: a blank 300x70 frame, named with the id when drawn */
void swSelectDefaultBmpProdLogo(int logoId)
{
	uint32_t *pixels = malloc(300 * 70 * 4);
	for (int i = 0; i < 300 * 70; i++)
		pixels[i] = i < 300 || i >= 300 * 69 || i % 300 == 0 || i % 300 == 299 ? 0 : 0xFFFFFF;
	setLogo(pixels, 300, 70, logoId);
}

static uint32_t little(const unsigned char *p, int bytes)
{
	uint32_t v = 0;
	while (bytes--)
		v = v << 8 | p[bytes];
	return v;
}

/* an uncompressed BMP with an 8-bit palette */
void swSetProdBmpFileName(const char *bitmapName)
{
	unsigned char *b = NULL;
	long n = 0;
	FILE *f = bitmapName ? fopen(bitmapName, "rb") : NULL;
	if (f) {
		fseek(f, 0, SEEK_END);
		n = ftell(f);
		rewind(f);
		b = malloc(n > 0 ? n : 1);
		if (fread(b, 1, n, f) != (size_t)n)
			n = 0;
		fclose(f);
	}
	if (n < 54 || b[0] != 'B' || b[1] != 'M' || little(b + 28, 2) != 8 || little(b + 30, 4) != 0)
		goto fail;
	int width = (int32_t)little(b + 18, 4), height = (int32_t)little(b + 22, 4), rows = abs(height), stride = (width + 3) & ~3;
	long bits = little(b + 10, 4), palette = 14 + little(b + 14, 4), colours = little(b + 46, 4) ? little(b + 46, 4) : 256;
	if (width <= 0 || rows == 0 || bits + (long)stride * rows > n || palette + 4 * colours > bits)
		goto fail;
	uint32_t *pixels = malloc((size_t)width * rows * 4);
	for (int y = 0; y < rows; y++)
		for (int x = 0; x < width; x++) {
			int i = b[bits + (long)(height > 0 ? rows - 1 - y : y) * stride + x];
			pixels[y * width + x] = i < colours ? little(b + palette + 4 * i, 3) : 0;
		}
	setLogo(pixels, width, rows, -1);
	free(b);
	return;
fail:
	fprintf(stderr, "InfoWindow2: can't read %s as an uncompressed 8-bit BMP; the logo stays as it was\n", bitmapName ? bitmapName : "(null)");
	free(b);
}

/* under Mono the handle is a libgdiplus bitmap */
void swSetBmpProdHandle(void *bitmap)
{
	unsigned width = 0, height = 0;
	GdipGetImageWidth(bitmap, &width);
	GdipGetImageHeight(bitmap, &height);
	uint32_t *pixels = malloc((size_t)width * height * 4 + 4);
	for (unsigned i = 0; i < width * height; i++) {
		GdipBitmapGetPixel(bitmap, i % width, i / width, &pixels[i]);
		pixels[i] &= 0xFFFFFF;
	}
	setLogo(pixels, width, height, -1);
}

static const char *caption(void)
{
	static const char *captions[][2] = { { "DE", "Weitere Infos" }, { "FR", "Plus d'infos" }, { "JA", "Shousai" },
		{ "CZ", "Vice informaci" }, { "IT", "Altre info" }, { "PT", "Mais info" }, { "ES", "Mas info" } };
	for (int i = 0; i < 7; i++)
		if (language && !strcmp(language, captions[i][0]))
			return captions[i][1];
	return "More Info";
}

static void paint(Window2 *w)
{
	Display *d = w->dpy;
	pthread_mutex_lock(&lock);
	int y = 10, width = logoW + 20 > 400 ? logoW + 20 : 400;
	XStoreName(d, w->win, texts[NAME] ? texts[NAME] : "");
	XClearWindow(d, w->win);
	if (logo && logoW > 0 && logoH > 0) {
		XImage *image = XCreateImage(d, DefaultVisual(d, DefaultScreen(d)), DefaultDepth(d, DefaultScreen(d)), ZPixmap, 0,
			calloc((size_t)logoW * logoH, 4), logoW, logoH, 32, 0);
		for (int i = 0; i < logoW * logoH; i++)
			XPutPixel(image, i % logoW, i / logoW, logo[i]);
		XPutImage(d, w->win, w->gc, image, 0, 0, 10, y, logoW, logoH);
		XDestroyImage(image);
		char name[32];
		if (logoId >= 0)
			XDrawString(d, w->win, w->gc, 20, y + 20, name, snprintf(name, sizeof name, "Logo %d", logoId));
		y += logoH;
	}
	for (int i = 0; i < TEXTS; i++)
		if (texts[i] && *texts[i] && (i != CUSTOMER || registration))
			XDrawString(d, w->win, w->gc, 10, y += 15, texts[i], strlen(texts[i]));
	w->buttonY = infoButton ? y + 10 : -1;
	if (infoButton) {
		XDrawRectangle(d, w->win, w->gc, 10, y + 10, 120, 24);
		XDrawString(d, w->win, w->gc, 18, y + 27, caption(), strlen(caption()));
		y += 34;
	}
	pthread_mutex_unlock(&lock);
	if (y + 10 != w->height || width != w->width)
		XResizeWindow(d, w->win, w->width = width, w->height = y + 10);
}

static double now(void)
{
	struct timespec t;
	clock_gettime(CLOCK_MONOTONIC, &t);
	return t.tv_sec + t.tv_nsec / 1e9;
}

static void *run(void *arg)
{
	Window2 *w = arg;
	while (!w->closed) {
		while (XPending(w->dpy)) {
			XEvent e;
			XNextEvent(w->dpy, &e);
			if (e.type == Expose && !e.xexpose.count)
				paint(w);
			else if (e.type == ClientMessage)
				w->closed = 1;
			else if (w->buttonY >= 0 && (e.type == KeyPress ? XLookupKeysym(&e.xkey, 0) == XK_Return
					: e.type == ButtonPress && e.xbutton.x >= 10 && e.xbutton.x <= 130
						&& e.xbutton.y >= w->buttonY && e.xbutton.y <= w->buttonY + 24)) {
				pthread_mutex_lock(&lock);
				InfoCallBack callback = infoCallBack;
				void *cookie = infoCookie;
				pthread_mutex_unlock(&lock);
				if (callback)
					callback((void *)w->parent, cookie);
			}
		}
		if (w->dirty) {
			w->dirty = 0;
			paint(w);
		}
		if (!w->closed && !w->timerDone && now() >= w->deadline) {
			pthread_mutex_lock(&lock);
			TimerCallBack callback = timerCallBack;
			void *cookie = timerCookie;
			w->timerDone = 1;
			pthread_mutex_unlock(&lock);
			if (callback)
				callback(cookie);
			if (w->closeAtTimer)
				w->closed = 1;
		}
		struct pollfd p = { ConnectionNumber(w->dpy), POLLIN, 0 };
		XFlush(w->dpy);
		poll(&p, 1, 50);
	}
	pthread_mutex_lock(&lock);
	if (current == w)
		current = NULL;
	pthread_mutex_unlock(&lock);
	XCloseDisplay(w->dpy);
	free(w);
	return NULL;
}

/* one window is up at a time: a new show closes the one before */
void swShowInfoWindow(void *parent, int doModal)
{
	Display *d = XOpenDisplay(NULL);
	if (!d) {
		fprintf(stderr, "InfoWindow2: can't open display \"%s\"; the window is not shown\n", getenv("DISPLAY") ? getenv("DISPLAY") : "");
		return;
	}
	int s = DefaultScreen(d);
	Window2 *w = calloc(1, sizeof *w);
	w->dpy = d;
	w->parent = (Window)parent;
	w->buttonY = -1;
	w->deadline = now() + 5;
	/* over the parent where there is one, else in the upper middle of the screen */
	Window root, child;
	int x = 0, y = 0;
	unsigned width = DisplayWidth(d, s), height = DisplayHeight(d, s) / 2, border, depth;
	if (parent) {
		XGetGeometry(d, w->parent, &root, &x, &y, &width, &height, &border, &depth);
		XTranslateCoordinates(d, w->parent, RootWindow(d, s), 0, 0, &x, &y, &child);
	}
	w->win = XCreateSimpleWindow(d, RootWindow(d, s), x + ((int)width - 400) / 2, y + (int)height / 2 - 50, 400, 100, 1,
		BlackPixel(d, s), WhitePixel(d, s));
	w->gc = XCreateGC(d, w->win, 0, NULL);
	XSetForeground(d, w->gc, BlackPixel(d, s));
	Atom close = XInternAtom(d, "WM_DELETE_WINDOW", False);
	XSetWMProtocols(d, w->win, &close, 1);
	if (parent)
		XSetTransientForHint(d, w->win, w->parent);
	XSelectInput(d, w->win, ExposureMask | KeyPressMask | ButtonPressMask);
	pthread_mutex_lock(&lock);
	XStoreName(d, w->win, texts[NAME] ? texts[NAME] : "");
	if (current)
		current->closed = 1;
	current = w;
	pthread_mutex_unlock(&lock);
	XMapRaised(d, w->win);
	XFlush(d);
	pthread_t thread;
	if (doModal)
		run(w);
	else if (!pthread_create(&thread, NULL, run, w))
		pthread_detach(thread);
}

void swCloseInfoWindow(int waitForTimer)
{
	pthread_mutex_lock(&lock);
	if (current && waitForTimer && !current->timerDone)
		current->closeAtTimer = 1;
	else if (current)
		current->closed = 1;
	pthread_mutex_unlock(&lock);
}

void swUpdateSplash(void)
{
	pthread_mutex_lock(&lock);
	if (current)
		current->dirty = 1;
	pthread_mutex_unlock(&lock);
}

#define MAJOR 2
#define MINOR 0
#define FIX 1

char *swGetVersionString(void)
{
	char s[64];
	snprintf(s, sizeof s, "%d.%d.%d %s", MAJOR, MINOR, FIX, __DATE__);
	return strdup(s);
}

char *swGetVersionInfo(const char *subName)
{
	static const char *names[] = { "Major", "Minor", "Fix" };
	static const int numbers[] = { MAJOR, MINOR, FIX };
	char s[32] = "";
	for (int i = 0; i < 3; i++)
		if (subName && !strcmp(subName, names[i]))
			snprintf(s, sizeof s, "%d", numbers[i]);
	if (subName && !strcmp(subName, "Build"))
		strcpy(s, __DATE__);
	return strdup(s);
}
