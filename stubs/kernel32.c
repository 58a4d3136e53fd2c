/*
 * Stand-in for the one kernel32.dll function that IxneMex calls (LaunchContext), which Mono does
 * not have. Built into libkernel32.so, to which a dllmap in IxneMex.exe.config points Mono.
 *
 * GetFinalPathNameByHandleW: under Mono the handle of a FileStream is its file descriptor, so the
 * final path is the target of /proc/self/fd/<fd>. It is written as UTF-16 with its terminator, and
 * the result is the length in characters without the terminator, as Windows returns it; 0 on
 * failure, and the size needed (terminator included) when the buffer is too small.
 */
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

uint32_t GetFinalPathNameByHandleW(intptr_t handle, uint16_t *buffer, uint32_t length, uint32_t flags)
{
    char link[64], path[PATH_MAX];
    uint16_t wide[PATH_MAX + 1];
    uint32_t count = 0;
    (void)flags;
    snprintf(link, sizeof link, "/proc/self/fd/%ld", (long)handle);
    ssize_t size = readlink(link, path, sizeof path - 1);
    if (size <= 0) return 0;
    /* UTF-8 to UTF-16, with surrogate pairs past the basic plane. */
    for (ssize_t i = 0; i < size; count++) {
        unsigned char c = (unsigned char)path[i];
        uint32_t code; int extra = c < 0x80 ? 0 : c < 0xE0 ? 1 : c < 0xF0 ? 2 : 3;
        code = extra == 0 ? c : c & (0x3F >> extra);
        if (i + extra >= size) return 0;
        for (int k = 1; k <= extra; k++) code = code << 6 | ((unsigned char)path[i + k] & 0x3F);
        i += extra + 1;
        if (code >= 0x10000) { code -= 0x10000; wide[count++] = (uint16_t)(0xD800 | code >> 10); wide[count] = (uint16_t)(0xDC00 | (code & 0x3FF)); }
        else wide[count] = (uint16_t)code;
    }
    if (count + 1 > length) return count + 1;
    for (uint32_t i = 0; i < count; i++) buffer[i] = wide[i];
    buffer[count] = 0;
    return count;
}
