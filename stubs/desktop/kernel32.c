/*
 * Stand-in for kernel32.dll on the stand-in desktop (not Windows): loading a library by path, done with dlopen/dlsym.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

void *LoadLibraryW(const uint16_t *path)
{
    char utf8[4096];
    size_t length = 0;
    for (; *path && length + 4 < sizeof utf8; path++) {
        uint16_t unit = *path;
        if (unit < 0x80) utf8[length++] = unit;
        else if (unit < 0x800) { utf8[length++] = 0xC0 | (unit >> 6); utf8[length++] = 0x80 | (unit & 0x3F); }
        else { utf8[length++] = 0xE0 | (unit >> 12); utf8[length++] = 0x80 | ((unit >> 6) & 0x3F); utf8[length++] = 0x80 | (unit & 0x3F); }
    }
    utf8[length] = 0;
    return dlopen(utf8, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
