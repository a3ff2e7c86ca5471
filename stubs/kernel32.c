/* Stands in for kernel32.dll, the functions the code declares: CloseHandle (OturumBaslatici),
   which succeeds for any handle (the handles of the other stand-ins are plain numbers), and the
   job objects of KaynakSiniri (CreateJobObject, SetInformationJobObject, OpenProcess,
   AssignProcessToJobObject).
   Mono's /etc/mono/config maps every kernel32 import to "__Internal" (the process's own
   symbols), so a run loads this file with LD_PRELOAD=<abs>/stubs/lib/libkernel32.so. */
int CloseHandle(void *tutamak) { return 1; }

/* Job objects as KaynakSiniri declares them: a job is a plain number; setting its limits and
   assigning a process are logged (see ortak.h) under session 0 and reported as done. */
#include "ortak.h"
#include <stdio.h>

typedef struct { uint32_t ControlFlags, CpuRate; } CPU_RATE;
typedef struct {
    int64_t PerProcessUserTimeLimit, PerJobUserTimeLimit;
    uint32_t LimitFlags;
    size_t MinimumWorkingSetSize, MaximumWorkingSetSize;
    uint32_t ActiveProcessLimit;
    size_t Affinity;
    uint32_t PriorityClass, SchedulingClass;
    uint64_t Io[6];
    size_t ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
} EXTENDED_LIMIT;

void *CreateJobObject(void *guvenlik, const uint16_t *ad)
{
    static long sira = 0x2000;
    return (void *)++sira;
}

int SetInformationJobObject(void *is, int sinif, void *bilgi, uint32_t uzunluk)
{
    char a[32], b[96];
    snprintf(a, sizeof a, "is %ld", (long)is);
    if (sinif == 15 && uzunluk >= sizeof(CPU_RATE))
        snprintf(b, sizeof b, "islemci bayrak %u oran %u", ((CPU_RATE *)bilgi)->ControlFlags,
                 ((CPU_RATE *)bilgi)->CpuRate);
    else if (sinif == 9 && uzunluk >= sizeof(EXTENDED_LIMIT))
        snprintf(b, sizeof b, "bellek bayrak %u sinir %zu", ((EXTENDED_LIMIT *)bilgi)->LimitFlags,
                 ((EXTENDED_LIMIT *)bilgi)->JobMemoryLimit);
    else return 0;
    gunluk("sinir", 0, a, b);
    return 1;
}

void *OpenProcess(uint32_t erisim, int devral, uint32_t surec) { return (void *)(long)(0x10000 + surec); }

int AssignProcessToJobObject(void *is, void *surec)
{
    char a[32], b[32];
    snprintf(a, sizeof a, "is %ld", (long)is);
    snprintf(b, sizeof b, "surec %ld", (long)surec - 0x10000);
    gunluk("ata", 0, a, b);
    return 1;
}
