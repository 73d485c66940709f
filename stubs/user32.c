/* Stand-in for the user32.dll calls the saver makes, over X11 (see the README). Mono loads
   libuser32.so for "user32.dll"; its window handles are X11 window ids. */
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>
#include <pthread.h>
#include <stdint.h>
#include <time.h>

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { uint32_t size, time; } LASTINPUTINFO;

static Display *display;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* One connection, taken in turn: the input monitors poll from timer threads. */
static Display *begin(void)
{
    pthread_mutex_lock(&lock);
    if (!display)
        display = XOpenDisplay(NULL);
    return display;
}

static long end(long result)
{
    if (display)
        XSync(display, False);
    pthread_mutex_unlock(&lock);
    return result;
}

int GetClientRect(Window window, RECT *rect)
{
    Display *d = begin();
    XWindowAttributes attributes;
    if (!d || !XGetWindowAttributes(d, window, &attributes))
        return end(0);
    *rect = (RECT){0, 0, attributes.width, attributes.height};
    return end(1);
}

static Window parent_of(Display *d, Window window)
{
    Window root, parent = 0, *children = NULL;
    unsigned count;
    XQueryTree(d, window, &root, &parent, &children, &count);
    if (children)
        XFree(children);
    return parent;
}

/* Mono's handle is a form's client window; its frame (the parent) is what moves. */
Window SetParent(Window child, Window parent)
{
    Display *d = begin();
    Window frame = d ? parent_of(d, child) : 0, old = frame ? parent_of(d, frame) : 0;
    if (old)
        XReparentWindow(d, frame, parent, 0, 0);
    return end(old);
}

/* X has no window longs: each window's style (the one index used) is kept here. */
static struct { Window window; int value; } longs[64];

static int *window_long(Window window)
{
    int i = 0;
    while (i < 63 && longs[i].window && longs[i].window != window)
        i++;
    longs[i].window = window;
    return &longs[i].value;
}

int GetWindowLong(Window window, int index) { return *window_long(window); }

int SetWindowLong(Window window, int index, int value)
{
    int *kept = window_long(window), old = *kept;
    *kept = value;
    return old;
}

/* The time of the last input, in milliseconds. The idle time only drops when input comes, so the
   time is moved only then and stays the same between polls while nothing happens. */
int GetLastInputInfo(LASTINPUTINFO *info)
{
    static XScreenSaverInfo saver;
    static unsigned long last_idle;
    static uint32_t last_input;
    Display *d = begin();
    struct timespec now;
    if (!d || !XScreenSaverQueryInfo(d, DefaultRootWindow(d), &saver))
        return end(0);
    clock_gettime(CLOCK_MONOTONIC, &now);
    if (!last_input || saver.idle < last_idle)
        last_input = (uint32_t)(now.tv_sec * 1000 + now.tv_nsec / 1000000 - saver.idle);
    last_idle = saver.idle;
    info->time = last_input;
    return end(1);
}
