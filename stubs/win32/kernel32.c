/* Stand-in for the kernel32.dll process functions the launcher calls, over /proc. A process
 * handle is the pid itself. GetCurrentPackageFamilyName is deliberately absent: without a package
 * identity the store check stays refused. Built by stubs/start.sh into libkernel32.so beside the
 * exe, where Mono looks for kernel32.dll. */
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>
#include <limits.h>
#include "utf16.h"

void *OpenProcess(uint32_t rights, int inherit, uint32_t pid) {
    char path[64];
    (void)rights; (void)inherit;
    snprintf(path, sizeof path, "/proc/%u", pid);
    return pid != 0 && access(path, F_OK) == 0 ? (void *)(uintptr_t)pid : NULL;
}

int CloseHandle(void *handle) { return handle != NULL; }

/* argv[0] of the process, made absolute against its working folder, in Windows form. */
int QueryFullProcessImageName(void *handle, uint32_t flags, uint16_t *name, uint32_t *size) {
    char path[64], argv0[PATH_MAX], full[2 * PATH_MAX + 2] = "";
    (void)flags;
    snprintf(path, sizeof path, "/proc/%u/cmdline", (unsigned)(uintptr_t)handle);
    FILE *f = fopen(path, "rb");
    if (!f) return 0;
    size_t n = fread(argv0, 1, sizeof argv0 - 1, f);
    fclose(f);
    argv0[n] = 0;
    if (n == 0 || argv0[0] == 0) return 0;
    if (argv0[0] != '/') {
        snprintf(path, sizeof path, "/proc/%u/cwd", (unsigned)(uintptr_t)handle);
        ssize_t len = readlink(path, full, PATH_MAX);
        if (len < 0) return 0;
        full[len] = '/';
        full[len + 1] = 0;
    }
    strncat(full, argv0, sizeof full - strlen(full) - 1);
    for (char *c = full; *c; c++) if (*c == '/') *c = '\\';
    size_t units = utf8_to_utf16(full, name, *size);
    if (units + 1 > *size) return 0;
    *size = (uint32_t)units;
    return 1;
}
