/* Stand-in for PatBlt of gdi32.dll (Windows GDI), which Mono does not have: GraphicsHelper.FillReversibleRectangle
 * inverts a rectangle with PatBlt(DSTINVERT) on Graphics.GetHdc(). Under Mono that "HDC" is libgdiplus's GpGraphics,
 * whose first fields are its back-end id and its cairo context; the rectangle is filled white with cairo's
 * DIFFERENCE operator, which inverts it as DSTINVERT does (so a second call restores it). Other raster operations
 * are not stood in for. Built by Satmon.csproj into libgdi32.so; Satmon.exe.config maps PatBlt to it. */
#include <dlfcn.h>

typedef struct { int backend; void *ct; } GraphicsHead;
typedef void (*CairoFn)(void *);
typedef void (*CairoOperatorFn)(void *, int);
typedef void (*CairoRgbFn)(void *, double, double, double);
typedef void (*CairoRectangleFn)(void *, double, double, double, double);

#define CAIRO_OPERATOR_DIFFERENCE 23

int PatBlt(void *hdc, int x, int y, int width, int height, unsigned rop)
{
    void *cairo = dlopen("libcairo.so.2", RTLD_NOW | RTLD_GLOBAL);
    void *ct = ((GraphicsHead *)hdc)->ct;
    if (cairo == 0 || ct == 0)
        return 0;
    ((CairoFn)dlsym(cairo, "cairo_save"))(ct);
    ((CairoOperatorFn)dlsym(cairo, "cairo_set_operator"))(ct, CAIRO_OPERATOR_DIFFERENCE);
    ((CairoRgbFn)dlsym(cairo, "cairo_set_source_rgb"))(ct, 1, 1, 1);
    ((CairoRectangleFn)dlsym(cairo, "cairo_rectangle"))(ct, x, y, width, height);
    ((CairoFn)dlsym(cairo, "cairo_fill"))(ct);
    ((CairoFn)dlsym(cairo, "cairo_restore"))(ct);
    return 1;
}
