/*
 * Stand-in for kernel32.dll (not Windows): the three functions NortaNo's NativeLibrary imports,
 * over the dynamic loader. Built as libkernel32.so beside the program.
 */
#include <dlfcn.h>
#include "desktop.h"

void *LoadLibraryW(const uint16_t *path)
{
    char name[4096] = { 0 };
    FILE *file = fmemopen(name, sizeof name - 1, "w");
    if (!file) return NULL;
    write_utf8(file, path, utf16_length(path));
    fclose(file);
    return dlopen(name, RTLD_NOW);
}

void *GetProcAddress(void *handle, const char *name)
{
    return dlsym(handle, name);
}

int FreeLibrary(void *handle)
{
    return dlclose(handle) == 0;
}
