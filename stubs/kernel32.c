/* Stand-in for the two Windows kernel32 functions the program calls (ReadProcessMemory,
 * IsWow64Process), for Linux under Mono. Built as libkernel32.so and loaded with LD_PRELOAD.
 * Mono's handle is not the pid, so ReadProcessMemory reads from the process whose name starts
 * with "wow" and whose memory maps hold the address. */
#include <dirent.h>
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

static int maps_address(const char *pid, unsigned long long addr)
{
    char path[300], line[512];
    unsigned long long from, to;
    int found = 0;
    snprintf(path, sizeof path, "/proc/%s/maps", pid);
    FILE *f = fopen(path, "r");
    if (!f)
        return 0;
    while (!found && fgets(line, sizeof line, f))
        found = sscanf(line, "%llx-%llx", &from, &to) == 2 && addr >= from && addr < to;
    fclose(f);
    return found;
}

int ReadProcessMemory(void *process, long long address, void *buffer, size_t size, size_t *done_size)
{
    char path[300], comm[32];
    struct dirent *e;
    ssize_t done = -1;
    DIR *d = opendir("/proc");
    (void)process;
    while (done < 0 && d && (e = readdir(d)))
    {
        snprintf(path, sizeof path, "/proc/%s/comm", e->d_name);
        int fd = open(path, O_RDONLY);
        if (fd < 0)
            continue;
        ssize_t n = read(fd, comm, sizeof comm - 1);
        close(fd);
        if (n < 3 || strncmp(comm, "wow", 3) != 0 || !maps_address(e->d_name, (unsigned long long)address))
            continue;
        snprintf(path, sizeof path, "/proc/%s/mem", e->d_name);
        fd = open(path, O_RDONLY);
        if (fd >= 0)
        {
            done = pread(fd, buffer, size, (off_t)address);
            close(fd);
        }
    }
    if (d)
        closedir(d);
    if (done_size)
        *done_size = done > 0 ? (size_t)done : 0;
    return done == (ssize_t)size;
}

int IsWow64Process(void *process, int *wow64)
{
    (void)process;
    *wow64 = 0;
    return 1;
}
