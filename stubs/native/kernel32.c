/* Stand-in for Windows' kernel32.dll: LoadLibrary, the one function LorreTo calls. A name such as
   "X.dll" loads libX.so from this library's own folder, where Mono finds the DllImports too. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include "utf16.h"

void *LoadLibrary(const uint16_t *name)
{
	char file[1024], path[4096];
	Dl_info self;
	size_t length;

	utf16_to_utf8(name, file, sizeof file);
	length = strlen(file);
	if (length > 4 && strcasecmp(file + length - 4, ".dll") == 0)
	{
		file[length - 4] = 0;
	}
	if (!dladdr((void *)LoadLibrary, &self) || strrchr(self.dli_fname, '/') == NULL)
	{
		return NULL;
	}
	snprintf(path, sizeof path, "%.*s/lib%s.so", (int)(strrchr(self.dli_fname, '/') - self.dli_fname), self.dli_fname, file);
	return dlopen(path, RTLD_NOW);
}
