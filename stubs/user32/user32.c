/* Stands in for user32.dll's PrintWindow (Windows, a host this machine lacks) under Mono on X11: copies a window's
 * pixels into the Graphics that the caller's HDC is. Under Mono a Form's Handle is its X window and Graphics.GetHdc()
 * hands back libgdiplus's Graphics itself.
 * Built by the program's build (src/QuameRo.csproj) off Windows, with gcc and Xlib. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <stdint.h>

/* libgdiplus's flat API, declared here: Debian ships no header for it. */
int GdipReleaseDC(void *graphics, void *hdc);
int GdipGetDC(void *graphics, void **hdc);
int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, uint8_t *scan0, void **bitmap);
int GdipDrawImageI(void *graphics, void *image, int x, int y);
int GdipDisposeImage(void *image);
#define PixelFormat32bppRGB 0x00022009

static int failed;
static int on_error(Display *d, XErrorEvent *e) { (void)d; (void)e; failed = 1; return 0; }

int PrintWindow(void *hwnd, void *hdc, unsigned flags)
{
    (void)flags;
    Display *d = XOpenDisplay(NULL);
    if (!d) return 0;
    /* A window that is gone or not viewable gives an X error: without a handler Xlib ends the process. */
    int (*old)(Display *, XErrorEvent *) = XSetErrorHandler(on_error);
    failed = 0;
    XWindowAttributes a;
    XImage *img = NULL;
    if (XGetWindowAttributes(d, (Window)(uintptr_t)hwnd, &a) && !failed)
        img = XGetImage(d, (Window)(uintptr_t)hwnd, 0, 0, a.width, a.height, AllPlanes, ZPixmap);
    XSync(d, False);
    XSetErrorHandler(old);
    int ok = 0;
    if (img && !failed && img->bits_per_pixel == 32) {
        /* At depth 24 the top byte is padding, not alpha, and libgdiplus honours it: make every pixel opaque. */
        for (int y = 0; y < img->height; y++) {
            uint32_t *row = (uint32_t *)(img->data + y * img->bytes_per_line);
            for (int x = 0; x < img->width; x++) row[x] |= 0xff000000u;
        }
        /* The Graphics is busy while its HDC is out: release it to draw, then take it again for the caller's ReleaseHdc. */
        void *bmp = NULL;
        GdipReleaseDC(hdc, hdc);
        if (GdipCreateBitmapFromScan0(img->width, img->height, img->bytes_per_line, PixelFormat32bppRGB, (uint8_t *)img->data, &bmp) == 0) {
            ok = GdipDrawImageI(hdc, bmp, 0, 0) == 0;
            GdipDisposeImage(bmp);
        }
        void *again = NULL;
        GdipGetDC(hdc, &again);
    }
    if (img) XDestroyImage(img);
    XCloseDisplay(d);
    return ok;
}
