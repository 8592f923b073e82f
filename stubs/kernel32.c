/* Stand-in for Windows' kernel32 on Linux: the local memory and module functions that the
   library (through DllImport "kernel32") and the stand-in plug-ins call.
   Local memory is fixed here, so a handle is the address of its block. */
#include <dlfcn.h>
#include <iconv.h>
#include <stdlib.h>
#include <string.h>

#define LMEM_ZEROINIT 0x40

void *LocalAlloc(unsigned flags, size_t bytes)
{
	return flags & LMEM_ZEROINIT ? calloc(1, bytes ? bytes : 1) : malloc(bytes ? bytes : 1);
}

void *LocalLock(void *mem) { return mem; }

int LocalUnlock(void *mem) { return 0; }

void *LocalFree(void *mem)
{
	free(mem);
	return NULL;
}

/* The UTF-16 path becomes UTF-8 for dlopen. */
void *LoadLibraryW(const unsigned short *path)
{
	char name[4096] = {0}, *in = (char *)path, *out = name;
	size_t inLeft = 0, outLeft = sizeof name - 1;
	while (path[inLeft / 2]) inLeft += 2;
	iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
	iconv(cd, &in, &inLeft, &out, &outLeft);
	iconv_close(cd);
	return dlopen(name, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *name) { return module ? dlsym(module, name) : NULL; }

int FreeLibrary(void *module) { return dlclose(module) == 0; }
