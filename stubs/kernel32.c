/*
 * Stand-in for the two kernel32.dll functions that Hardware.Read calls, built into libkernel32.so
 * beside Scout.exe where the build does not run on Windows; Scout.exe.config maps kernel32.dll to
 * it. The figures are this machine's, from /proc/meminfo and /proc/stat. Both functions return
 * nonzero on success and 0 when the file can't be read.
 */
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

/* Laid out as Hardware.Memory. */
struct memory {
    uint32_t length, load;
    uint64_t total, free, page, available_page, virtual_size, available_virtual, extended;
};

int GlobalMemoryStatusEx(struct memory *data)
{
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return 0;
    char line[256];
    unsigned long long kb, total = 0, available = 0;
    while (fgets(line, sizeof line, f)) {
        if (sscanf(line, "MemTotal: %llu", &kb) == 1) total = kb;
        else if (sscanf(line, "MemAvailable: %llu", &kb) == 1) available = kb;
    }
    fclose(f);
    if (total == 0) return 0;
    data->total = total * 1024;
    data->free = available * 1024;
    data->load = (uint32_t)((total - available) * 100 / total);
    return 1;
}

/* In 100 ns units, with kernel time including idle time as on Windows. */
int GetSystemTimes(uint64_t *idle, uint64_t *kernel, uint64_t *user)
{
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    unsigned long long u, n, s, i, w, q, sq;
    int read = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu", &u, &n, &s, &i, &w, &q, &sq);
    fclose(f);
    if (read != 7) return 0;
    uint64_t ticks = sysconf(_SC_CLK_TCK);
    *idle = (i + w) * 10000000 / ticks;
    *kernel = (s + q + sq + i + w) * 10000000 / ticks;
    *user = (u + n) * 10000000 / ticks;
    return 1;
}
