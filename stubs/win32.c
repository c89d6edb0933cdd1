/*
 * Stand-in for the kernel32, user32 and winmm functions that src/MP3Player.cs imports, which
 * Linux does not have. Built into one library that answers as libkernel32.so, libuser32.so and
 * libwinmm.so, so that module and function handles given out by one are known to the others.
 * Handles are small numbers (a table index plus one), since the caller keeps them in an int.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>

#define SLOTS 64

static void *modules[SLOTS];
static void *functions[SLOTS];

static int store(void **table, void *pointer)
{
	int i;
	for (i = 0; i < SLOTS; i++)
	{
		if (table[i] == pointer || table[i] == NULL)
		{
			table[i] = pointer;
			return i + 1;
		}
	}
	return 0;
}

static void *lookup(void **table, int handle)
{
	return handle > 0 && handle <= SLOTS ? table[handle - 1] : NULL;
}

int LoadLibraryA(const char *name)
{
	void *module = dlopen(name, RTLD_NOW);
	return module ? store(modules, module) : 0;
}

int GetProcAddress(int module, const char *name)
{
	void *handle = lookup(modules, module);
	void *function = handle ? dlsym(handle, name) : NULL;
	return function ? store(functions, function) : 0;
}

int FreeLibrary(int module)
{
	void *handle = lookup(modules, module);
	if (handle == NULL || dlclose(handle) != 0)
	{
		return 0;
	}
	modules[module - 1] = NULL;
	return 1;
}

typedef int (*windowproc)(intptr_t, intptr_t, intptr_t, intptr_t);

int CallWindowProc(int function, intptr_t hwnd, intptr_t msg, intptr_t wparam, intptr_t lparam)
{
	windowproc call = (windowproc)lookup(functions, function);
	return call ? call(hwnd, msg, wparam, lparam) : 0;
}

int MessageBox(intptr_t hwnd, const char *text, const char *caption, int type)
{
	fprintf(stderr, "[%s] %s\n", caption, text);
	return 1;
}

/* One device: the file writer of the decoder stand-in, stubs/rspmp3player.c. */
unsigned int waveOutGetNumDevs(void)
{
	return 1;
}
