/* Shared by the user32 and kernel32 stand-ins: UTF-8 to the UTF-16 that Mono passes for
 * CharSet.Unicode strings. */
#include <stdint.h>
#include <string.h>

/* Decodes s into out (room for cap units, NUL included) and returns the number of units the
 * whole string needs without the NUL; out holds at most cap-1 of them, NUL-terminated. */
static size_t utf8_to_utf16(const char *s, uint16_t *out, size_t cap) {
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more && (*p & 0xC0) == 0x80; more--) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 < cap) { out[n] = 0xD800 | ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 | (c & 0x3FF); }
            n += 2;
        } else {
            if (n + 1 < cap) out[n] = (uint16_t)c;
            n++;
        }
    }
    if (cap > 0) out[n < cap ? n : cap - 1] = 0;
    return n;
}
