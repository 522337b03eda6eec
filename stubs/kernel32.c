/* Stand-in for kernel32.dll on Linux: only the three calls that src/ELNEREX.AmdTuning.cs
   imports. Libraries are opened with dlopen, so LD_LIBRARY_PATH takes the place of the
   Windows search beside the program. It is not Windows' kernel32. */
#include <dlfcn.h>
#include <stdint.h>

void *LoadLibrary(const uint16_t *name)
{
    char narrow[260];
    size_t i;
    /* The program passes UTF-16; the library names it loads are ASCII, one byte a unit. */
    for (i = 0; name[i] != 0 && i < sizeof narrow - 1; i++)
    {
        narrow[i] = (char)name[i];
    }
    narrow[i] = 0;
    return dlopen(narrow, RTLD_NOW);
}

void *GetProcAddress(void *handle, const char *name)
{
    return dlsym(handle, name);
}

int FreeLibrary(void *handle)
{
    return dlclose(handle) == 0;
}
