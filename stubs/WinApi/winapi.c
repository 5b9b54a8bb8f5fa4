/*
 * Stand-in for the few Windows user32/kernel32 functions that the add-in's WinAPI class imports.
 * Windows' DLLs are not on these machines: this file is built by gcc into libuser32.so (without
 * -DKERNEL32) and libkernel32.so (with it), which Mono finds beside the assemblies. Names are
 * Windows' own export names (GetBinaryTypeW for the Unicode import).
 */
#include <stdint.h>
#include <stdlib.h>

#ifdef KERNEL32
int GetBinaryTypeW(const void *name, uint32_t *type)
{
	*type = 0;
	return 0; /* FALSE: no Windows executables here */
}
#else
#include <string.h>

struct slot { intptr_t hwnd; int index; intptr_t value; };
static struct slot slots[256];
static int count;

intptr_t SetWindowLong(intptr_t hwnd, int index, intptr_t value)
{
	int i;
	intptr_t old;
	for (i = 0; i < count; i++)
		if (slots[i].hwnd == hwnd && slots[i].index == index)
			break;
	if (i == count) {
		if (count == 256)
			return 0;
		slots[count].hwnd = hwnd;
		slots[count].index = index;
		slots[count++].value = 0;
	}
	old = slots[i].value;
	slots[i].value = value;
	return old;
}

int GetWindowRect(intptr_t hwnd, int *rect)
{
	memset(rect, 0, 4 * sizeof(int));
	return 0; /* FALSE: windows are not known here */
}

int LockWindowUpdate(intptr_t hwnd) { return 1; }

int SetForegroundWindow(intptr_t hwnd) { return 1; }

/* Type 2 (MAPVK_VK_TO_CHAR): letters and digits map to their characters, US layout. */
int MapVirtualKey(int code, int type)
{
	if (type == 2 && ((code >= 'A' && code <= 'Z') || (code >= '0' && code <= '9')))
		return code;
	return 0;
}
#endif
