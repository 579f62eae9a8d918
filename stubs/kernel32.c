/*
 * Stand-in for the two Windows kernel32 calls of PathHelper (FindFirstFileEx, FindClose), so that
 * the library runs under Mono on Linux. It is not Windows: it lstat()s the path and fills only
 * the fields PathHelper reads, dwFileAttributes and, for a symbolic link, the reparse tag in
 * dwReserved0. Built by kernel32.targets into libkernel32.so; Logging.dll.config maps kernel32.dll to it.
 */
#include <stdint.h>
#include <stdlib.h>
#include <sys/stat.h>

#define FILE_ATTRIBUTE_DIRECTORY 0x10
#define FILE_ATTRIBUTE_NORMAL 0x80
#define FILE_ATTRIBUTE_REPARSE_POINT 0x400
#define IO_REPARSE_TAG_SYMLINK 0xA000000C
#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

/* The leading fields of WIN32_FIND_DATA; the name buffers after them are left alone. */
typedef struct
{
    uint32_t dwFileAttributes;
    uint32_t ftCreationTime[2];
    uint32_t ftLastAccessTime[2];
    uint32_t ftLastWriteTime[2];
    uint32_t nFileSizeHigh;
    uint32_t nFileSizeLow;
    uint32_t dwReserved0;
    uint32_t dwReserved1;
} FIND_DATA_HEAD;

/* UTF-16 to UTF-8, with Windows' '\' separators turned into '/'. */
static char *to_utf8(const uint16_t *src)
{
    size_t n = 0;
    while (src[n])
    {
        n++;
    }
    char *out = malloc(n * 3 + 1);
    char *p = out;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = src[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && src[i + 1] >= 0xDC00 && src[i + 1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (src[++i] - 0xDC00);
        }
        if (c == '\\')
        {
            *p++ = '/';
        }
        else if (c < 0x80)
        {
            *p++ = (char)c;
        }
        else if (c < 0x800)
        {
            *p++ = (char)(0xC0 | (c >> 6));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            *p++ = (char)(0xE0 | (c >> 12));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            *p++ = (char)(0xF0 | (c >> 18));
            *p++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = '\0';
    return out;
}

void *FindFirstFileEx(const uint16_t *lpFileName, int fInfoLevelId, FIND_DATA_HEAD *lpFindFileData,
                      int fSearchOp, void *lpSearchFilter, int dwAdditionalFlags)
{
    struct stat st;
    char *path = to_utf8(lpFileName);
    int failed = lstat(path, &st);
    free(path);
    if (failed)
    {
        return INVALID_HANDLE_VALUE;
    }
    lpFindFileData->dwFileAttributes = S_ISDIR(st.st_mode) ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;
    lpFindFileData->dwReserved0 = 0;
    if (S_ISLNK(st.st_mode))
    {
        lpFindFileData->dwFileAttributes |= FILE_ATTRIBUTE_REPARSE_POINT;
        lpFindFileData->dwReserved0 = IO_REPARSE_TAG_SYMLINK;
    }
    return (void *)(intptr_t)1;
}

int FindClose(void *hFindFile)
{
    return 1;
}
