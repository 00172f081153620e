/* Stand-in for the Windows kernel32.dll calls that the installer and the app make, for Linux
   under Mono (mapped with dllmap). Every value is read from /proc, sysconf and uname. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>
#include <sys/resource.h>
#include <sys/utsname.h>

typedef struct { uint32_t length, load; uint64_t total_phys, avail_phys, total_page_file, avail_page_file, total_virtual, avail_virtual, avail_extended; } memory_status;
typedef struct { uint32_t architecture, page_size; void *minimum, *maximum; uintptr_t mask; uint32_t count, type, granularity; uint16_t level, revision; } system_info;

/* Reads one "Name: value kB" line of a /proc status file, in bytes. */
static uint64_t proc_value(const char *file, const char *name)
{
    char line[256]; uint64_t value = 0; size_t length = strlen(name);
    FILE *f = fopen(file, "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
        if (strncmp(line, name, length) == 0 && line[length] == ':') { sscanf(line + length + 1, "%lu", &value); value *= 1024; break; }
    fclose(f);
    return value;
}

/* Windows counts in 100 ns units, and its kernel time includes the idle time. */
int GetSystemTimes(uint64_t *idle, uint64_t *kernel, uint64_t *user)
{
    unsigned long long u, n, s, i, w, q, sq, st;
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    int read = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu %llu", &u, &n, &s, &i, &w, &q, &sq, &st);
    fclose(f);
    if (read != 8) return 0;
    uint64_t unit = 10000000 / sysconf(_SC_CLK_TCK);
    *idle = (i + w) * unit;
    *kernel = (s + q + sq + st + i + w) * unit;
    *user = (u + n) * unit;
    return 1;
}

int GlobalMemoryStatusEx(memory_status *memory)
{
    struct rlimit limit;
    uint64_t total = proc_value("/proc/meminfo", "MemTotal"), avail = proc_value("/proc/meminfo", "MemAvailable");
    if (!memory || memory->length != sizeof *memory || total == 0) return 0;
    memory->total_phys = total;
    memory->avail_phys = avail;
    memory->load = (uint32_t)(100 - avail * 100 / total);
    memory->total_page_file = total + proc_value("/proc/meminfo", "SwapTotal");
    memory->avail_page_file = avail + proc_value("/proc/meminfo", "SwapFree");
    memory->total_virtual = getrlimit(RLIMIT_AS, &limit) == 0 ? (uint64_t)limit.rlim_cur : 0;
    memory->avail_virtual = memory->total_virtual - proc_value("/proc/self/status", "VmSize");
    memory->avail_extended = 0;
    return 1;
}

uint32_t GetActiveProcessorCount(uint16_t group)
{
    return (uint32_t)sysconf(_SC_NPROCESSORS_ONLN);
}

void GetNativeSystemInfo(system_info *info)
{
    struct utsname name;
    memset(info, 0, sizeof *info);
    uname(&name);
    /* PROCESSOR_ARCHITECTURE_AMD64 is 9 and ARM64 is 12; anything else stays unknown. */
    info->architecture = strcmp(name.machine, "x86_64") == 0 ? 9 : strcmp(name.machine, "aarch64") == 0 ? 12 : 0xffff;
    info->page_size = info->granularity = (uint32_t)sysconf(_SC_PAGESIZE);
    info->count = GetActiveProcessorCount(0xffff);
    info->mask = info->count >= sizeof(uintptr_t) * 8 ? (uintptr_t)-1 : ((uintptr_t)1 << info->count) - 1;
    info->minimum = (void *)(uintptr_t)info->page_size;
}
