/* Stand-in for the Windows calls behind TwoDoTray's DesktopName (user32.dll, kernel32.dll), built as libuser32.so.
   The desktop a thread draws on is the X display in $DISPLAY. */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/syscall.h>

static int desktop;

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }

void *GetThreadDesktop(uint32_t id) { return &desktop; }

int GetUserObjectInformationW(void *handle, int type, uint16_t *value, int length, int *needed) {
    const char *name = getenv("DISPLAY");
    if (name == NULL || *name == 0) { *needed = 0; return 0; }
    size_t count = strlen(name) + 1;
    *needed = (int)(count * 2);
    if (length < *needed) return 0;
    for (size_t i = 0; i < count; i++) value[i] = (unsigned char)name[i];
    return 1;
}
