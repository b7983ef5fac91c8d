/*
 * Stand-in for the Windows functions that the core P/Invokes (TorneTor/src/Common/Native/
 * NativeMethods.cs) and that Mono does not supply on Linux: kernel32 MoveFileEx and
 * GetDiskFreeSpaceEx, shell32 SHChangeNotify. Mono loads this library through the dllmap in
 * TorneTor/TorneTor.dll.config.
 *
 * Build: gcc -shared -fPIC -O2 -o libwin32.so stubs/win32/win32.c
 *
 * Marshaling, as the declarations ask for it:
 * - MoveFileEx is CharSet.Unicode: its strings arrive as UTF-16 and are turned into UTF-8 here.
 * - GetDiskFreeSpaceEx is CharSet.Auto, which Mono passes as UTF-8 off Windows.
 * - SetLastError = true: Mono keeps errno as the last Win32 error, so errno is set to the
 *   Win32 error code that Windows would report.
 * - A Win32 BOOL is a 4-byte int.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/statvfs.h>
#include <unistd.h>

#define MOVEFILE_REPLACE_EXISTING 0x1

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_NOT_SAME_DEVICE 17
#define ERROR_SHARING_VIOLATION 32
#define ERROR_DISK_FULL 112
#define ERROR_INVALID_NAME 123
#define ERROR_ALREADY_EXISTS 183
#define ERROR_INVALID_FUNCTION 1

static int win32_error(int e)
{
    switch (e) {
    case ENOENT: return ERROR_FILE_NOT_FOUND;
    case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case EACCES: case EPERM: case EROFS: return ERROR_ACCESS_DENIED;
    case ENOMEM: return ERROR_NOT_ENOUGH_MEMORY;
    case EXDEV: return ERROR_NOT_SAME_DEVICE;
    case EBUSY: return ERROR_SHARING_VIOLATION;
    case ENOSPC: return ERROR_DISK_FULL;
    case ENAMETOOLONG: case EINVAL: return ERROR_INVALID_NAME;
    case EEXIST: case ENOTEMPTY: case EISDIR: return ERROR_ALREADY_EXISTS;
    default: return ERROR_INVALID_FUNCTION;
    }
}

/* UTF-16 (with surrogate pairs) to a newly allocated UTF-8 string; NULL when out of memory. */
static char *utf16_to_utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1);
    if (!out) return NULL;
    char *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[i + 1] - 0xDC00);
            i++;
        }
        if (c < 0x80) {
            *p++ = (char)c;
        } else if (c < 0x800) {
            *p++ = (char)(0xC0 | (c >> 6));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *p++ = (char)(0xE0 | (c >> 12));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else {
            *p++ = (char)(0xF0 | (c >> 18));
            *p++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return out;
}

/* Renames with rename(2). Only MOVEFILE_REPLACE_EXISTING is looked at, the one flag the core
 * passes: without it an existing target makes the call fail, as on Windows. */
int MoveFileEx(const uint16_t *existingFileName, const uint16_t *newFileName, uint32_t flags)
{
    char *src = utf16_to_utf8(existingFileName);
    char *dst = utf16_to_utf8(newFileName);
    int ok = 0;
    int err = ENOMEM;
    if (src && dst) {
        if (!(flags & MOVEFILE_REPLACE_EXISTING) && access(dst, F_OK) == 0) {
            err = EEXIST;
        } else if (rename(src, dst) == 0) {
            ok = 1;
        } else {
            err = errno;
        }
    }
    free(src);
    free(dst);
    if (!ok) errno = win32_error(err);
    return ok;
}

/* Free and total bytes of the file system holding the directory, from statvfs(3). Windows takes
 * both separators, so backslashes (the core appends one to the root) become slashes. Each out
 * pointer may be NULL, as on Windows. */
int GetDiskFreeSpaceEx(const char *directoryName, uint64_t *freeBytesAvailable,
                       uint64_t *totalNumberOfBytes, uint64_t *totalNumberOfFreeBytes)
{
    char *dir = strdup(directoryName ? directoryName : ".");
    if (!dir) {
        errno = ERROR_NOT_ENOUGH_MEMORY;
        return 0;
    }
    for (char *p = dir; *p; p++) {
        if (*p == '\\') *p = '/';
    }
    struct statvfs st;
    int rc = statvfs(*dir ? dir : ".", &st);
    int err = errno;
    free(dir);
    if (rc != 0) {
        errno = win32_error(err);
        return 0;
    }
    if (freeBytesAvailable) *freeBytesAvailable = (uint64_t)st.f_bavail * st.f_frsize;
    if (totalNumberOfBytes) *totalNumberOfBytes = (uint64_t)st.f_blocks * st.f_frsize;
    if (totalNumberOfFreeBytes) *totalNumberOfFreeBytes = (uint64_t)st.f_bfree * st.f_frsize;
    return 1;
}

/* Tells Windows Explorer that items changed so it redraws them. There is no Explorer here and
 * nothing else listens, so the call does nothing. */
void SHChangeNotify(int32_t eventId, uint32_t flags, const void *item1, const void *item2)
{
    (void)eventId;
    (void)flags;
    (void)item1;
    (void)item2;
}
