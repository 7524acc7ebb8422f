/* 代替 Windows 的 Shell32.dll：ExtractIconEx 用空白图标的句柄填满数组，返回个数。
   Mono 的 Icon.FromHandle 接受 libgdiplus 的位图指针，所有位置共用一张 32x32 的空白位图 */
#include <stdint.h>
int GdiplusStartup(void **token, const void *input, void *output);
int GdipCreateBitmapFromScan0(int w, int h, int stride, int format, void *scan0, void **bitmap);
static void *blank;
int ExtractIconEx(const char *file, int index, intptr_t *large, intptr_t *small, int n)
{
    struct { unsigned version; void *callback; int noThread, noCodecs; } input = { 1 };
    void *token;
    if (!blank && GdipCreateBitmapFromScan0(32, 32, 0, 0x26200A /* 32bppARGB */, 0, &blank)   /* GDI+ 未启动时先启动 */
        && (GdiplusStartup(&token, &input, 0) || GdipCreateBitmapFromScan0(32, 32, 0, 0x26200A, 0, &blank)))
        return 0;
    for (int i = 0; i < n; i++) {
        if (large) large[i] = (intptr_t)blank;
        if (small) small[i] = (intptr_t)blank;
    }
    return n;
}
