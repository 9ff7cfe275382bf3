/*
 * Stand-in for user32.dll, which only Windows has: the two calls DarkCombo makes on every paint,
 * GetWindowDC and ReleaseDC. Mono maps user32.dll here (dllmap in CybeVo.exe.config).
 * GetWindowDC hands back a libgdiplus graphics bound to the control's X window, which is what
 * Graphics.FromHdc takes as a device context under Mono; ReleaseDC frees it and flushes.
 * Built by the start script and .ci/run: cc -shared -fPIC -o libuser32.so user32.c -ldl
 */
#include <dlfcn.h>
#include <stddef.h>

static void *dpy;
static int (*create_from_drawable)(unsigned long, void *, void **);
static int (*delete_graphics)(void *);
static int (*x_flush)(void *);

static int ready(void)
{
    if (dpy) return 1;
    void *x11 = dlopen("libX11.so.6", RTLD_NOW | RTLD_GLOBAL);
    void *gdip = dlopen("libgdiplus.so.0", RTLD_NOW | RTLD_GLOBAL);
    if (!gdip) gdip = dlopen("libgdiplus.so", RTLD_NOW | RTLD_GLOBAL);
    if (!x11 || !gdip) return 0;
    void *(*open_display)(const char *) = (void *(*)(const char *))dlsym(x11, "XOpenDisplay");
    x_flush = (int (*)(void *))dlsym(x11, "XFlush");
    create_from_drawable = (int (*)(unsigned long, void *, void **))dlsym(gdip, "GdipCreateFromXDrawable_linux");
    delete_graphics = (int (*)(void *))dlsym(gdip, "GdipDeleteGraphics");
    if (!open_display || !x_flush || !create_from_drawable || !delete_graphics) return 0;
    dpy = open_display(NULL);
    return dpy != NULL;
}

void *GetWindowDC(void *hwnd)
{
    void *graphics = NULL;
    if (!hwnd || !ready() || create_from_drawable((unsigned long)hwnd, dpy, &graphics) != 0) return NULL;
    return graphics;
}

int ReleaseDC(void *hwnd, void *dc)
{
    (void)hwnd;
    if (dc) delete_graphics(dc);
    if (dpy) x_flush(dpy);
    return dc != NULL;
}
