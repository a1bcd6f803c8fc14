/*
 * Stand-in for the two kernel32.dll calls that DirectorConnect.IsDriverInstalled makes
 * (LoadLibrary, FreeLibrary), which Mono does not have. LoadLibrary dlopens the name as given,
 * then from this library's own folder, where the build puts an empty FTD2XX.DLL for the driver.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>

void *LoadLibrary(const char *name)
{
    Dl_info self;
    char path[4096];
    char *slash;
    void *h = dlopen(name, RTLD_NOW);

    if (h == NULL && dladdr((void *)LoadLibrary, &self) && self.dli_fname != NULL)
    {
        snprintf(path, sizeof(path), "%s", self.dli_fname);
        slash = strrchr(path, '/');
        if (slash != NULL)
        {
            snprintf(slash + 1, sizeof(path) - (slash + 1 - path), "%s", name);
            h = dlopen(path, RTLD_NOW);
        }
    }
    return h;
}

int FreeLibrary(void *h)
{
    return h != NULL && dlclose(h) == 0;
}
