/* Stand-in for Gdi32.dll: CreateRoundRectRgn and DeleteObject only. It returns a libgdiplus
 * region (GpRegion *) of the rounded rectangle, the handle that Mono's Region.FromHrgn copies;
 * DeleteObject frees such a region. GDI+ must be started first; any use of System.Drawing does
 * that. */
#include <stddef.h>

typedef struct GpPath GpPath;
typedef struct GpRegion GpRegion;

extern int GdipCreatePath(int brushMode, GpPath **path);
extern int GdipAddPathArc(GpPath *path, float x, float y, float width, float height,
                          float startAngle, float sweepAngle);
extern int GdipClosePathFigure(GpPath *path);
extern int GdipCreateRegionPath(GpPath *path, GpRegion **region);
extern int GdipDeletePath(GpPath *path);
extern int GdipDeleteRegion(GpRegion *region);

/* As in GDI, the region runs from (x1, y1) up to, but not taking in, (x2, y2); w and h are the
 * width and height of the ellipse that rounds the corners. */
void *CreateRoundRectRgn(int x1, int y1, int x2, int y2, int w, int h)
{
    GpPath *path = NULL;
    GpRegion *region = NULL;
    float left = (float)x1, top = (float)y1, right = (float)x2, bottom = (float)y2;
    float ew = (float)(w < x2 - x1 ? w : x2 - x1), eh = (float)(h < y2 - y1 ? h : y2 - y1);

    if (GdipCreatePath(0, &path) != 0)
        return NULL;
    GdipAddPathArc(path, left, top, ew, eh, 180.0f, 90.0f);
    GdipAddPathArc(path, right - ew, top, ew, eh, 270.0f, 90.0f);
    GdipAddPathArc(path, right - ew, bottom - eh, ew, eh, 0.0f, 90.0f);
    GdipAddPathArc(path, left, bottom - eh, ew, eh, 90.0f, 90.0f);
    GdipClosePathFigure(path);
    if (GdipCreateRegionPath(path, &region) != 0)
        region = NULL;
    GdipDeletePath(path);
    return region;
}

/* The only objects this stand-in makes are regions. Nonzero on success, as in GDI. */
int DeleteObject(void *object)
{
    return object != NULL && GdipDeleteRegion((GpRegion *)object) == 0;
}
