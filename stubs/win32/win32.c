/*
 * Stand-in for the Windows APIs that RealTimeServer calls through DllImport (advapi32, mpr, netapi32,
 * kernel32). Windows itself (its logon, its network shares and NTFS streams) is a host this machine
 * lacks; Mono's dllmap (RealTimeServer.dll.config) points those DLL names at this library.
 * - LogonUser succeeds and hands back the current uid as the token (Mono's WindowsIdentity takes it).
 * - A share \\server\share is the folder /server/share (where MONO_IOMAP maps it); the shares of a
 *   server are the folders directly under /server. No one holds a session or an open file here.
 * - A stream "file:name" is the plain file "file:name" beside the file.
 */
#include <dirent.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t WCHAR;

#define NERR_Success 0
#define ERROR_BAD_NETPATH 53
#define ERROR_BAD_NET_NAME 67

/* A UTF-16 Windows path as a UTF-8 path of this machine: \ becomes /, a leading \\ one /. */
static char *to_local_path(const WCHAR *path)
{
    size_t n = 0, i, o = 0;
    while (path[n])
        n++;
    char *out = malloc(n * 3 + 2);
    for (i = 0; i < n; i++) {
        uint32_t c = path[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) {
            c = 0x10000 + ((c - 0xD800) << 10) + (path[++i] - 0xDC00);
        }
        if (c == '\\')
            c = '/';
        if (c == '/' && o > 0 && out[o - 1] == '/')
            continue;
        if (c < 0x80) {
            out[o++] = (char)c;
        } else if (c < 0x800) {
            out[o++] = (char)(0xC0 | (c >> 6));
            out[o++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[o++] = (char)(0xE0 | (c >> 12));
            out[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[o++] = (char)(0xF0 | (c >> 18));
            out[o++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[o] = 0;
    return out;
}

static size_t wide_length(const char *s)
{
    return strlen(s) + 1;
}

static WCHAR *put_wide(WCHAR *dst, const char *s)
{
    while (*s)
        *dst++ = (unsigned char)*s++;
    *dst++ = 0;
    return dst;
}

static int is_folder(const char *path)
{
    struct stat st;
    return stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

/* advapi32 */
int LogonUser(const char *user, const char *domain, const char *password, int type, int provider, intptr_t *token)
{
    *token = (intptr_t)getuid();
    return 1;
}

/* mpr */
typedef struct {
    int dwScope, dwType, dwDisplayType, dwUsage;
    WCHAR *LocalName, *RemoteName, *Comment, *Provider;
} NETRESOURCE;

int WNetAddConnection2(NETRESOURCE *resource, const WCHAR *password, const WCHAR *user, int flags)
{
    char *path = to_local_path(resource->RemoteName);
    int result = is_folder(path) ? NERR_Success : ERROR_BAD_NET_NAME;
    free(path);
    return result;
}

int WNetAddConnection3(void *owner, NETRESOURCE *resource, const WCHAR *password, const WCHAR *user, int flags)
{
    return WNetAddConnection2(resource, password, user, flags);
}

int WNetCancelConnection2(const WCHAR *name, unsigned int flags, int force)
{
    return NERR_Success;
}

/* netapi32 */
typedef struct {
    WCHAR *netname;
    int type;
    WCHAR *remark;
    int permissions, max_uses, current_uses;
    WCHAR *path;
    WCHAR *passwd;
} SHARE_INFO_2;

int NetShareEnum(const WCHAR *server, int level, void **buffer, int maxlen, int *read, int *total, int *resume)
{
    *buffer = NULL;
    *read = *total = 0;
    char *root = to_local_path(server);
    char folder[4096];
    snprintf(folder, sizeof folder, "%s%s", root[0] == '/' ? "" : "/", root);
    free(root);
    DIR *dir = opendir(folder);
    if (!dir)
        return ERROR_BAD_NETPATH;
    struct dirent *entry;
    int count = 0;
    size_t chars = 0;
    while ((entry = readdir(dir))) {
        char child[8192];
        snprintf(child, sizeof child, "%s/%s", folder, entry->d_name);
        if (entry->d_name[0] == '.' || !is_folder(child))
            continue;
        count++;
        chars += wide_length(entry->d_name) + wide_length(child) + 2;
    }
    SHARE_INFO_2 *shares = calloc(1, count * sizeof(SHARE_INFO_2) + chars * sizeof(WCHAR));
    WCHAR *text = (WCHAR *)(shares + count);
    rewinddir(dir);
    int i = 0;
    while ((entry = readdir(dir)) && i < count) {
        char child[8192];
        snprintf(child, sizeof child, "%s/%s", folder, entry->d_name);
        if (entry->d_name[0] == '.' || !is_folder(child))
            continue;
        shares[i].netname = text;
        text = put_wide(text, entry->d_name);
        shares[i].remark = text;
        text = put_wide(text, "");
        shares[i].path = text;
        text = put_wide(text, child);
        shares[i].passwd = text;
        text = put_wide(text, "");
        shares[i].max_uses = -1;
        i++;
    }
    closedir(dir);
    *buffer = shares;
    *read = *total = i;
    return NERR_Success;
}

int NetSessionEnum(const WCHAR *server, const WCHAR *client, const WCHAR *user, int level, void **buffer, int maxlen, int *read, int *total, int *resume)
{
    *buffer = NULL;
    *read = *total = 0;
    return NERR_Success;
}

int NetFileEnum(const WCHAR *server, const WCHAR *basepath, const WCHAR *user, int level, void **buffer, int maxlen, int *read, int *total, void *resume)
{
    *buffer = NULL;
    *read = *total = 0;
    return NERR_Success;
}

int NetFileClose(const WCHAR *server, int id)
{
    return NERR_Success;
}

int NetApiBufferFree(void *buffer)
{
    free(buffer);
    return NERR_Success;
}

/* kernel32: no 8.3 names here */
int GetShortPathName(const char *path, char *out, int length)
{
    int n = (int)strlen(path);
    if (n >= length)
        return n + 1;
    memcpy(out, path, n + 1);
    return n;
}

int GetLongPathName(const char *path, char *out, int length)
{
    return GetShortPathName(path, out, length);
}

#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define CREATE_ALWAYS 2

intptr_t CreateFileW(const WCHAR *name, unsigned int access, unsigned int share, void *security, unsigned int creation, unsigned int flags, void *template_file)
{
    char *path = to_local_path(name);
    int mode = (access & GENERIC_WRITE) ? ((access & GENERIC_READ) ? O_RDWR : O_WRONLY) : O_RDONLY;
    if (creation == CREATE_ALWAYS)
        mode |= O_CREAT | O_TRUNC;
    int fd = open(path, mode, 0644);
    free(path);
    return fd;
}

int ReadFile(intptr_t handle, void *buffer, unsigned int count, unsigned int *read_count, void *overlapped)
{
    ssize_t n = read((int)handle, buffer, count);
    *read_count = n > 0 ? (unsigned int)n : 0;
    return n >= 0;
}

int WriteFile(intptr_t handle, const void *buffer, unsigned int count, unsigned int *written, void *overlapped)
{
    ssize_t n = write((int)handle, buffer, count);
    *written = n > 0 ? (unsigned int)n : 0;
    return n == (ssize_t)count;
}

int CloseHandle(intptr_t handle)
{
    return close((int)handle) == 0;
}

int DeleteFileW(const WCHAR *name)
{
    char *path = to_local_path(name);
    int result = unlink(path) == 0;
    free(path);
    return result;
}
