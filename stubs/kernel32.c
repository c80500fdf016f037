/* Stand-in for the four kernel32.dll functions that the backup program calls, over Linux file descriptors and statvfs.
   Built with gcc -shared -fPIC into libkernel32.so and loaded by stubs/run with LD_PRELOAD. */
#include <fcntl.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/statvfs.h>
#include <unistd.h>

static size_t convert(const char *to, const char *from, char *in, size_t length, char *out, size_t room)
{
    iconv_t codec = iconv_open(to, from);
    char *start = out;
    size_t result = iconv(codec, &in, &length, &out, &room);
    iconv_close(codec);
    return result == (size_t)-1 ? (size_t)-1 : (size_t)(out - start);
}

static int narrow(const uint16_t *name, char *path, size_t room)
{
    size_t units = 0;
    while (name[units]) units++;
    size_t bytes = convert("UTF-8", "UTF-16LE", (char *)name, units * 2, path, room - 1);
    if (bytes == (size_t)-1) return 0;
    path[bytes] = 0;
    return 1;
}

void *CreateFileW(const uint16_t *name, unsigned access, unsigned share, void *security, unsigned mode, unsigned flags, void *template)
{
    char path[65536];
    if (!narrow(name, path, sizeof path)) return (void *)-1;
    int fd = open(path, O_RDONLY);
    return fd < 0 ? (void *)-1 : (void *)(intptr_t)fd;
}

unsigned GetFinalPathNameByHandleW(void *handle, uint16_t *buffer, unsigned length, unsigned flags)
{
    char link[64], path[4100] = "\\\\?\\", wide[16400];
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)(intptr_t)handle);
    ssize_t bytes = readlink(link, path + 4, sizeof path - 5);
    if (bytes < 0) return 0;
    size_t size = convert("UTF-16LE", "UTF-8", path, (size_t)bytes + 4, wide, sizeof wide);
    if (size == (size_t)-1) return 0;
    unsigned units = (unsigned)(size / 2);
    if (units >= length) return units + 1;
    memcpy(buffer, wide, size);
    buffer[units] = 0;
    return units;
}

int GetDiskFreeSpaceExW(const uint16_t *name, uint64_t *available, uint64_t *total, uint64_t *free)
{
    char path[65536];
    struct statvfs disk;
    if (!narrow(name, path, sizeof path) || statvfs(path, &disk) != 0) return 0;
    *available = (uint64_t)disk.f_bavail * disk.f_frsize;
    *total = (uint64_t)disk.f_blocks * disk.f_frsize;
    *free = (uint64_t)disk.f_bfree * disk.f_frsize;
    return 1;
}

int CloseHandle(void *handle) { return close((int)(intptr_t)handle) == 0; }
