/*
 * Stand-ins for the Win32 functions that InstallService calls and this machine lacks: SetServiceStatus
 * (advapi32), GetCurrentThreadId, GetCurrentProcess, GetCurrentProcessId (kernel32) and
 * MiniDumpWriteDump (dbghelp). The build compiles this file once under each library's name.
 */
#define _GNU_SOURCE
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

#pragma pack(push, 4)
typedef struct
{
    uint32_t ThreadId;
    void *ExceptionPointers;
    int32_t ClientPointers;
} MiniDumpExceptionInformation;
#pragma pack(pop)

/* No service manager takes the status here: it is accepted as it is. */
int SetServiceStatus(void *handle, const void *serviceStatus)
{
    (void)handle;
    (void)serviceStatus;
    return 1;
}

uint32_t GetCurrentThreadId(void)
{
    return (uint32_t)gettid();
}

/* Like Windows, a pseudo handle that stands for the calling process. */
void *GetCurrentProcess(void)
{
    return (void *)(intptr_t)-1;
}

uint32_t GetCurrentProcessId(void)
{
    return (uint32_t)getpid();
}

/* Writes a small text dump into the file descriptor hFile: process, thread, dump type, memory map. */
int MiniDumpWriteDump(void *process, uint32_t processId, void *hFile, uint32_t dumpType,
                      const MiniDumpExceptionInformation *exceptionParam, void *userStream, void *callback)
{
    (void)process;
    (void)userStream;
    (void)callback;
    int fd = (int)(intptr_t)hFile;
    dprintf(fd, "MiniDump process %u thread %u type 0x%x\n", processId,
            exceptionParam != NULL ? exceptionParam->ThreadId : 0u, dumpType);

    int maps = open("/proc/self/maps", O_RDONLY);
    if (maps < 0)
        return 0;
    char buffer[4096];
    ssize_t count;
    int ok = 1;
    while (ok && (count = read(maps, buffer, sizeof buffer)) > 0)
        ok = write(fd, buffer, (size_t)count) == count;
    close(maps);
    return ok && count == 0;
}
