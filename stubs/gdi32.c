/*
 * Stand-in for Windows' gdi32.dll, for running Maker Friends under Mono and X (Xvfb).
 * Under Mono, Bitmap.GetHbitmap hands out a libgdiplus bitmap as the HBITMAP. A memory DC here
 * only remembers the object selected into it; DeleteObject disposes such a bitmap, and user32.c
 * reads the selected bitmap's pixels through libgdiplus when a layered window is updated.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { void *selected; } DC;
static int stock_bitmap;   /* what a new DC holds before anything is selected */

static void *gdiplus(const char *name)
{
    static void *lib;
    if (!lib) lib = dlopen("libgdiplus.so.0", RTLD_NOW);
    return lib ? dlsym(lib, name) : NULL;
}

void *CreateCompatibleDC(void *dc) { (void)dc; DC *d = calloc(1, sizeof(DC)); if (d) d->selected = &stock_bitmap; return d; }
int DeleteDC(void *dc) { free(dc); return 1; }

void *SelectObject(void *dc, void *obj)
{
    if (!dc || !obj) return NULL;
    void *old = ((DC *)dc)->selected;
    ((DC *)dc)->selected = obj;
    return old;
}

int DeleteObject(void *obj)
{
    int (*dispose)(void *) = (int (*)(void *))gdiplus("GdipDisposeImage");
    if (!obj || obj == &stock_bitmap || !dispose) return 0;
    return dispose(obj) == 0;
}

/* Copies w x h premultiplied ARGB pixels of the bitmap selected into dc; 0 when there is none. */
int gdi_dc_pixels(void *dc, int w, int h, uint32_t *out)
{
    typedef int (*lockfn)(void *, const int *, unsigned, int, void *);
    typedef int (*unlockfn)(void *, void *);
    lockfn lock = (lockfn)gdiplus("GdipBitmapLockBits");
    unlockfn unlock = (unlockfn)gdiplus("GdipBitmapUnlockBits");
    if (!dc || !lock || !unlock || ((DC *)dc)->selected == &stock_bitmap) return 0;
    void *bmp = ((DC *)dc)->selected;
    int rect[4] = { 0, 0, w, h };
    /* width, height, stride, format, scan0, then room for libgdiplus's private fields */
    struct { unsigned width, height; int stride, format; unsigned char *scan0; char rest[256]; } data;
    memset(&data, 0, sizeof data);
    if (lock(bmp, rect, 1 /* read */, 0xE200B /* 32bpp PARGB */, &data) != 0) return 0;
    for (int y = 0; y < h; y++) memcpy(out + (size_t)y * w, data.scan0 + (size_t)y * data.stride, (size_t)w * 4);
    unlock(bmp, &data);
    return 1;
}
