/*
 * Shared by the native stand-ins for Windows and NVDA (not Windows): the stand-in desktop's files,
 * in the folder named by NORTANO_DESKTOP, and UTF-16 text written out as UTF-8.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

static void desktop_path(char *path, size_t size, const char *name)
{
    const char *desktop = getenv("NORTANO_DESKTOP");
    snprintf(path, size, "%s/%s", desktop ? desktop : ".", name);
}

static void write_utf8(FILE *file, const uint16_t *units, size_t count)
{
    for (size_t i = 0; i < count; i++) {
        uint32_t point = units[i];
        if (point >= 0xD800 && point < 0xDC00 && i + 1 < count)
            point = 0x10000 + ((point - 0xD800) << 10) + (units[++i] - 0xDC00);
        if (point < 0x80) fputc(point, file);
        else if (point < 0x800) { fputc(0xC0 | (point >> 6), file); fputc(0x80 | (point & 0x3F), file); }
        else if (point < 0x10000) { fputc(0xE0 | (point >> 12), file); fputc(0x80 | ((point >> 6) & 0x3F), file); fputc(0x80 | (point & 0x3F), file); }
        else { fputc(0xF0 | (point >> 18), file); fputc(0x80 | ((point >> 12) & 0x3F), file); fputc(0x80 | ((point >> 6) & 0x3F), file); fputc(0x80 | (point & 0x3F), file); }
    }
}

/* A zero-terminated UTF-16 string, as Windows' wide strings are (wchar_t is 4 bytes here). */
static size_t utf16_length(const uint16_t *units)
{
    size_t count = 0;
    while (units[count]) count++;
    return count;
}
