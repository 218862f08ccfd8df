/* Stand-in for the three kernel32.dll functions the launcher's Steam Workshop mode calls
 * (SteamWorkshopNative.cs: LoadLibraryExW, GetProcAddress, FreeLibrary), over dlopen/dlsym/dlclose.
 * Mono resolves kernel32 against its own process, so this library is preloaded (LD_PRELOAD) by
 * stubs/start.sh. Windows paths (backslashes) are turned into Linux ones. */
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>

void *LoadLibraryExW(const uint16_t *path, void *file, uint32_t flags)
{
    char name[4096];
    size_t n = 0;
    (void)file; (void)flags;
    for (; path[n] && n < sizeof name - 1; n++) name[n] = path[n] == '\\' ? '/' : (char)path[n];
    name[n] = 0;
    void *module = dlopen(name, RTLD_NOW | RTLD_LOCAL);
    if (!module) errno = 126; /* ERROR_MOD_NOT_FOUND, as GetLastWin32Error reads it */
    return module;
}

void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
