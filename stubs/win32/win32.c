/*
 * Stand-in for the few gdi32, user32 and kernel32 entry points that JalsaRio.Student P/Invokes,
 * so its GDI presentation path runs under Mono. Under Mono, Graphics.GetHdc hands out the
 * libgdiplus graphics itself, so the blits and fills here draw through libgdiplus onto it.
 * Memory DCs and DIB sections are plain structs owned by this library.
 * Built by the README's build command: gcc -shared -fPIC -o libjalsawin32.so win32.c -lgdiplus
 */
#include <stdio.h>
#include <stdlib.h>

typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int size, width, height; short planes, bit_count; int compression, size_image, xppm, yppm, clr_used, clr_important; } BITMAPINFOHEADER;

enum { KIND_DC = 0x4443, KIND_DIB = 0x4249, KIND_BRUSH = 0x4252 };
typedef struct { int kind; } Object;
typedef struct { int kind, width, height, top_down; unsigned char *bits; } Dib;
typedef struct { int kind; Dib *selected; int stretch_mode; } MemoryDc;
typedef struct { int kind; unsigned int argb; } Brush;

/* libgdiplus, declared here because its headers are not installed. */
int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, unsigned char *scan0, void **bitmap);
int GdipDrawImageRectRectI(void *graphics, void *image, int dx, int dy, int dw, int dh, int sx, int sy, int sw, int sh, int unit, void *attributes, void *callback, void *data);
int GdipDisposeImage(void *image);
int GdipCreateSolidFill(unsigned int argb, void **brush);
int GdipFillRectangleI(void *graphics, void *brush, int x, int y, int width, int height);
int GdipDeleteBrush(void *brush);
int GdipGetDC(void *graphics, void **hdc);
int GdipReleaseDC(void *graphics, void *hdc);

/* libgdiplus keeps a graphics busy while its DC is out, so each call draws between a release
   and a new GetDC, leaving the graphics as the caller's GetHdc left it. */
#define ON_GRAPHICS(graphics, call) do { void *again; GdipReleaseDC(graphics, graphics); status = (call); GdipGetDC(graphics, &again); } while (0)

static Brush stock_brushes[] = { {KIND_BRUSH, 0xFFFFFFFF}, {KIND_BRUSH, 0xFFC0C0C0}, {KIND_BRUSH, 0xFF808080}, {KIND_BRUSH, 0xFF404040}, {KIND_BRUSH, 0xFF000000} };

void *CreateCompatibleDC(void *hdc)
{
    MemoryDc *dc = calloc(1, sizeof(MemoryDc));
    if (dc) dc->kind = KIND_DC;
    return dc;
}

void *CreateDIBSection(void *hdc, const BITMAPINFOHEADER *info, unsigned int usage, void **bits, void *section, unsigned int offset)
{
    if (!info || info->bit_count != 32 || info->width <= 0 || info->height == 0) { if (bits) *bits = NULL; return NULL; }
    Dib *dib = calloc(1, sizeof(Dib));
    if (!dib) return NULL;
    dib->kind = KIND_DIB;
    dib->width = info->width;
    dib->height = info->height < 0 ? -info->height : info->height;
    dib->top_down = info->height < 0;
    dib->bits = calloc((size_t)dib->width * dib->height, 4);
    if (!dib->bits) { free(dib); return NULL; }
    if (bits) *bits = dib->bits;
    return dib;
}

void *SelectObject(void *hdc, void *object)
{
    MemoryDc *dc = hdc;
    if (!dc || dc->kind != KIND_DC) return NULL;
    Dib *old = dc->selected;
    dc->selected = object && ((Object *)object)->kind == KIND_DIB ? object : NULL;
    return old;
}

int DeleteDC(void *hdc)
{
    if (!hdc || ((Object *)hdc)->kind != KIND_DC) return 0;
    free(hdc);
    return 1;
}

int DeleteObject(void *object)
{
    if (!object || ((Object *)object)->kind != KIND_DIB) return 0;
    free(((Dib *)object)->bits);
    free(object);
    return 1;
}

void *GetStockObject(int index)
{
    return index >= 0 && index < 5 ? &stock_brushes[index] : NULL;
}

int SetStretchBltMode(void *hdc, int mode)
{
    return 1; /* the previous mode; libgdiplus keeps its own interpolation */
}

int FillRect(void *hdc, const RECT *rect, void *brush)
{
    void *fill = NULL;
    unsigned int argb = brush && ((Object *)brush)->kind == KIND_BRUSH ? ((Brush *)brush)->argb : 0xFF000000;
    if (!hdc || !rect || rect->right <= rect->left || rect->bottom <= rect->top) return 0;
    if (GdipCreateSolidFill(argb, &fill) != 0) return 0;
    int status;
    ON_GRAPHICS(hdc, GdipFillRectangleI(hdc, fill, rect->left, rect->top, rect->right - rect->left, rect->bottom - rect->top));
    GdipDeleteBrush(fill);
    return status == 0;
}

int StretchBlt(void *dest, int x, int y, int w, int h, void *source, int sx, int sy, int sw, int sh, unsigned int rop)
{
    MemoryDc *dc = source;
    void *bitmap = NULL;
    if (!dest || !dc || dc->kind != KIND_DC || !dc->selected) return 0;
    Dib *dib = dc->selected;
    int stride = dib->width * 4;
    unsigned char *first = dib->top_down ? dib->bits : dib->bits + (size_t)stride * (dib->height - 1);
    if (GdipCreateBitmapFromScan0(dib->width, dib->height, dib->top_down ? stride : -stride, 0x00022009 /* 32bppRGB */, first, &bitmap) != 0) return 0;
    int status;
    ON_GRAPHICS(dest, GdipDrawImageRectRectI(dest, bitmap, x, y, w, h, sx, sy, sw, sh, 2 /* UnitPixel */, NULL, NULL, NULL));
    GdipDisposeImage(bitmap);
    return status == 0;
}

int BitBlt(void *dest, int x, int y, int w, int h, void *source, int sx, int sy, unsigned int rop)
{
    return StretchBlt(dest, x, y, w, h, source, sx, sy, w, h, rop);
}

int SetForegroundWindow(void *window)
{
    return window != NULL; /* Mono's X11 driver already raises the form it activates */
}

static unsigned int execution_state = 0x80000000; /* ES_CONTINUOUS */

unsigned int SetThreadExecutionState(unsigned int flags)
{
    unsigned int previous = execution_state;
    execution_state = flags;
    fprintf(stderr, "[win32 stand-in] SetThreadExecutionState(0x%08X)\n", flags);
    return previous;
}
