/*
 * Stands in for the two kernel32.dll calls the manager makes (GetNativeSystemInfo, GetSystemInfo),
 * which Mono cannot bind on Linux. Loaded with LD_PRELOAD; it fills only wProcessorArchitecture, the
 * first field of SYSTEM_INFO, from the machine's real architecture.
 */
#include <string.h>
#include <sys/utsname.h>

static void fill(unsigned short *info)
{
    struct utsname u;
    unsigned short arch = 0xFFFF;
    if (uname(&u) == 0) {
        if (strcmp(u.machine, "x86_64") == 0)
            arch = 9;
        else if (strcmp(u.machine, "ia64") == 0)
            arch = 6;
        else if (u.machine[0] == 'i' && strcmp(u.machine + 2, "86") == 0)
            arch = 0;
    }
    info[0] = arch;
}

void GetNativeSystemInfo(unsigned short *info) { fill(info); }

void GetSystemInfo(unsigned short *info) { fill(info); }
