/* 代替 Windows 的 shlwapi.dll：StrCmpLogicalW，按资源管理器的方式比较 UTF-16 文件名，
   连续数字按数值比较（"dir2" 在 "dir10" 之前），字母不分大小写 */
#include <stdint.h>
typedef uint16_t wc;
static int isd(wc c) { return c >= '0' && c <= '9'; }
static wc low(wc c) { return c >= 'A' && c <= 'Z' ? c + 32 : c; }
int StrCmpLogicalW(const wc *a, const wc *b)
{
    while (*a && *b) {
        if (isd(*a) && isd(*b)) {
            while (*a == '0') a++;
            while (*b == '0') b++;
            const wc *x = a, *y = b;
            while (isd(*x)) x++;
            while (isd(*y)) y++;
            if (x - a != y - b) return x - a < y - b ? -1 : 1;   /* 位数多的数值大 */
            for (; a < x; a++, b++) if (*a != *b) return *a < *b ? -1 : 1;
        } else {
            wc c = low(*a++), d = low(*b++);
            if (c != d) return c < d ? -1 : 1;
        }
    }
    return *a ? 1 : *b ? -1 : 0;
}
