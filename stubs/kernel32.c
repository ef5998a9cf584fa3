/*
 * Stand-in for the three Windows kernel32 functions that ZNoteHost declares, for running it under
 * Mono on Linux. Build it as a shared library and load it with LD_PRELOAD: Mono then finds these
 * symbols in its own process. SetThreadExecutionState keeps each thread's flags, returns the
 * previous ones and prints every change to standard error. CreateFile opens a path without
 * following a final symbolic link, and GetFileInformationByHandleEx (class 9, attribute and tag
 * information) gives a symbolic link the name-surrogate reparse tag that Windows gives a junction.
 */
#define _GNU_SOURCE
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <sys/stat.h>
#include <unistd.h>

static __thread uint32_t state = 0x80000000u;

uint32_t SetThreadExecutionState(uint32_t flags)
{
    uint32_t previous = state;
    state = flags;
    if (flags != previous) fprintf(stderr, "kernel32 stand-in: SetThreadExecutionState 0x%08x -> 0x%08x\n", previous, flags);
    return previous;
}

/* The name arrives as UTF-16; it is turned into UTF-8 for open. Returns -1, the invalid handle
 * value, when the path cannot be opened. */
intptr_t CreateFile(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t mode, uint32_t flags, void *template)
{
    char path[4096];
    size_t length = 0;
    for (; *name && length + 4 < sizeof path; name++) {
        uint32_t c = *name;
        if (c >= 0xd800 && c < 0xdc00 && name[1] >= 0xdc00 && name[1] < 0xe000) c = 0x10000 + ((c - 0xd800) << 10) + (*++name - 0xdc00);
        if (c < 0x80) path[length++] = c;
        else if (c < 0x800) { path[length++] = 0xc0 | c >> 6; path[length++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { path[length++] = 0xe0 | c >> 12; path[length++] = 0x80 | (c >> 6 & 63); path[length++] = 0x80 | (c & 63); }
        else { path[length++] = 0xf0 | c >> 18; path[length++] = 0x80 | (c >> 12 & 63); path[length++] = 0x80 | (c >> 6 & 63); path[length++] = 0x80 | (c & 63); }
    }
    path[length] = 0;
    return open(path, O_PATH | O_NOFOLLOW | O_CLOEXEC);
}

struct AttributeTag { uint32_t attributes, tag; };

int GetFileInformationByHandleEx(intptr_t file, int type, struct AttributeTag *info, uint32_t size)
{
    struct stat status;
    if (type != 9 || size < sizeof *info || fstat((int)file, &status) != 0) return 0;
    info->attributes = S_ISDIR(status.st_mode) ? 0x10 : 0x80;
    info->tag = 0;
    if (S_ISLNK(status.st_mode)) { info->attributes |= 0x400; info->tag = 0xa000000cu; }
    return 1;
}
