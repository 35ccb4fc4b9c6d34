/* Stand-in for kernel32's process snapshot on Linux (README), built to libkernel32.so: lists the
 * processes from /proc. A process's module path is the exe it runs; for a Mono process, the .exe it
 * was started with (under mono-service, the service's .exe). Handles are small positive numbers. */
#include <ctype.h>
#include <dirent.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define TH32CS_SNAPPROCESS 0x00000002
#define TH32CS_SNAPMODULE 0x00000008
#define MAX_PATH 260
#define SNAPSHOTS 64

typedef struct {
    uint32_t dwSize, cntUsage, th32ProcessID;
    uintptr_t th32DefaultHeapID;
    uint32_t th32ModuleID, cntThreads, th32ParentProcessID;
    int32_t pcPriClassBase;
    uint32_t dwFlags;
    char szExeFile[MAX_PATH];
} PROCESSENTRY32;

typedef struct {
    uint32_t dwSize, th32ModuleID, th32ProcessID, GlblcntUsage, ProccntUsage;
    void *modBaseAddr;
    uint32_t modBaseSize;
    void *hModule;
    char szModule[256];
    char szExePath[MAX_PATH];
} MODULEENTRY32;

typedef struct {
    int used, next, count;
    uint32_t *pids;
} Snapshot;

static Snapshot snapshots[SNAPSHOTS];

/* the exe that process pid runs: for mono, its first assembly argument past mono-service.exe */
static int module_path(uint32_t pid, char *path)
{
    char file[64], exe[PATH_MAX], args[8192], cwd[PATH_MAX];
    snprintf(file, sizeof file, "/proc/%u/exe", pid);
    ssize_t n = readlink(file, exe, sizeof exe - 1);
    if (n < 0)
        return 0;
    exe[n] = 0;
    snprintf(path, MAX_PATH, "%s", exe);
    if (!strstr(strrchr(exe, '/'), "mono"))
        return 1;
    snprintf(file, sizeof file, "/proc/%u/cmdline", pid);
    FILE *f = fopen(file, "r");
    if (!f)
        return 1;
    n = fread(args, 1, sizeof args - 1, f);
    fclose(f);
    args[n < 0 ? 0 : n] = 0;
    for (char *arg = args + strlen(args) + 1; arg < args + n; arg += strlen(arg) + 1) {
        const char *name = strrchr(arg, '/') ? strrchr(arg, '/') + 1 : arg;
        if (arg[0] == '-' || strcasecmp(name, "mono-service.exe") == 0)
            continue;
        snprintf(file, sizeof file, "/proc/%u/cwd", pid);
        ssize_t length = arg[0] == '/' ? 0 : readlink(file, cwd, sizeof cwd - 1);
        cwd[length < 0 ? 0 : length] = 0;
        snprintf(path, MAX_PATH, "%s%s%s", cwd, length > 0 ? "/" : "", arg);
        break;
    }
    return 1;
}

static Snapshot *snapshot(intptr_t handle)
{
    return handle > 0 && handle <= SNAPSHOTS && snapshots[handle - 1].used ? &snapshots[handle - 1] : NULL;
}

intptr_t CreateToolhelp32Snapshot(uint32_t flags, uint32_t pid)
{
    int i = 0;
    while (i < SNAPSHOTS && snapshots[i].used)
        i++;
    if (i == SNAPSHOTS)
        return -1;
    Snapshot *s = &snapshots[i];
    memset(s, 0, sizeof *s);
    if (flags & TH32CS_SNAPMODULE) {
        char file[64];
        snprintf(file, sizeof file, "/proc/%u", pid);
        if (access(file, F_OK) != 0)
            return -1;
        s->pids = malloc(sizeof *s->pids);
        s->pids[s->count++] = pid;
    } else {
        DIR *proc = opendir("/proc");
        if (!proc)
            return -1;
        int size = 0;
        for (struct dirent *e; (e = readdir(proc));) {
            if (!isdigit((unsigned char)e->d_name[0]))
                continue;
            if (s->count == size)
                s->pids = realloc(s->pids, (size = size * 2 + 256) * sizeof *s->pids);
            s->pids[s->count++] = (uint32_t)atoi(e->d_name);
        }
        closedir(proc);
    }
    s->used = 1;
    return i + 1;
}

static int process_entry(intptr_t handle, PROCESSENTRY32 *pe, int first)
{
    Snapshot *s = snapshot(handle);
    if (!s)
        return 0;
    if (first)
        s->next = 0;
    while (s->next < s->count) {
        uint32_t pid = s->pids[s->next++];
        char path[MAX_PATH];
        if (!module_path(pid, path))
            continue;
        pe->th32ProcessID = pid;
        snprintf(pe->szExeFile, MAX_PATH, "%s", strrchr(path, '/') ? strrchr(path, '/') + 1 : path);
        return 1;
    }
    return 0;
}

int Process32First(intptr_t handle, PROCESSENTRY32 *pe) { return process_entry(handle, pe, 1); }

int Process32Next(intptr_t handle, PROCESSENTRY32 *pe) { return process_entry(handle, pe, 0); }

int Module32First(intptr_t handle, MODULEENTRY32 *me)
{
    Snapshot *s = snapshot(handle);
    if (!s || s->count == 0 || !module_path(s->pids[0], me->szExePath))
        return 0;
    me->th32ProcessID = s->pids[0];
    snprintf(me->szModule, sizeof me->szModule, "%s", strrchr(me->szExePath, '/') ? strrchr(me->szExePath, '/') + 1 : me->szExePath);
    return 1;
}

int CloseHandle(intptr_t handle)
{
    Snapshot *s = snapshot(handle);
    if (!s)
        return 0;
    free(s->pids);
    s->used = 0;
    return 1;
}
