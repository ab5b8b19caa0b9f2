/*
 * Stand-in for the Windows APIs that RealTimeServer calls through DllImport (advapi32, mpr, netapi32,
 * kernel32). Windows itself (its logon, its network shares and NTFS streams) is a host this machine
 * lacks; Mono's dllmap (RealTimeServer.dll.config) points those DLL names at this library.
 * - LogonUser succeeds and hands back the current uid as the token (Mono's WindowsIdentity takes it).
 * - A share \\server\share is the folder /server/share (where MONO_IOMAP maps it); the shares of a
 *   server are the folders directly under /server (a NULL server is this machine's host name). Its open
 *   files are the files under /server that a process of this machine holds open (/proc/<pid>/fd), and
 *   its sessions are the owners of those processes, each from the client \\127.0.0.1.
 * - A stream "file:name" is the plain file "file:name" beside the file.
 */
#include <dirent.h>
#include <fcntl.h>
#include <pwd.h>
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

/* The folder /server of a server; a NULL server is this machine, named by its host name. */
static void server_folder(const WCHAR *server, char *folder, size_t size)
{
    char host[256] = "";
    char *root = server ? to_local_path(server) : NULL;
    if (!root)
        gethostname(host, sizeof host);
    snprintf(folder, size, "%s%s", root && root[0] == '/' ? "" : "/", root ? root : host);
    free(root);
}

int NetShareEnum(const WCHAR *server, int level, void **buffer, int maxlen, int *read, int *total, int *resume)
{
    *buffer = NULL;
    *read = *total = 0;
    char folder[4096];
    server_folder(server, folder, sizeof folder);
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

typedef struct {
    int permission;
    char *path, *user;
} OPEN_FILE;

/* The regular files under the folder of a server that the processes of this machine hold open. */
static int open_files(const WCHAR *server, OPEN_FILE **files)
{
    char folder[4096];
    server_folder(server, folder, sizeof folder);
    size_t prefix = strlen(folder);
    int count = 0;
    *files = NULL;
    DIR *procs = opendir("/proc");
    struct dirent *proc;
    while (procs && (proc = readdir(procs))) {
        char fds_path[300];
        struct stat owner;
        snprintf(fds_path, sizeof fds_path, "/proc/%s/fd", proc->d_name);
        DIR *fds = proc->d_name[0] >= '1' && proc->d_name[0] <= '9' ? opendir(fds_path) : NULL;
        struct dirent *fd;
        while (fds && (fd = readdir(fds))) {
            char link[600], target[4096], info[600], line[256];
            struct stat st;
            snprintf(link, sizeof link, "%s/%s", fds_path, fd->d_name);
            ssize_t n = readlink(link, target, sizeof target - 1);
            if (n <= (ssize_t)prefix || (target[n] = 0, strncmp(target, folder, prefix) != 0) || target[prefix] != '/'
                || stat(target, &st) != 0 || !S_ISREG(st.st_mode) || stat(fds_path, &owner) != 0)
                continue;
            int flags = 0;
            snprintf(info, sizeof info, "/proc/%s/fdinfo/%s", proc->d_name, fd->d_name);
            FILE *fdinfo = fopen(info, "r");
            while (fdinfo && fgets(line, sizeof line, fdinfo))
                sscanf(line, "flags: %o", &flags);
            if (fdinfo)
                fclose(fdinfo);
            struct passwd *account = getpwuid(owner.st_uid);
            char uid[16];
            snprintf(uid, sizeof uid, "%u", (unsigned)owner.st_uid);
            *files = realloc(*files, (count + 1) * sizeof(OPEN_FILE));
            (*files)[count].permission = (flags & O_ACCMODE) == O_RDWR ? 3 : (flags & O_ACCMODE) == O_WRONLY ? 2 : 1;
            (*files)[count].path = strdup(target);
            (*files)[count++].user = strdup(account ? account->pw_name : uid);
        }
        if (fds)
            closedir(fds);
    }
    if (procs)
        closedir(procs);
    return count;
}

static void free_open_files(OPEN_FILE *files, int count)
{
    for (int i = 0; i < count; i++) {
        free(files[i].path);
        free(files[i].user);
    }
    free(files);
}

typedef struct {
    WCHAR *cname, *username;
    unsigned int num_opens, time, idle_time, user_flags;
    WCHAR *cltype_name, *transport;
} SESSION_INFO_502;

#define SESSION_CLIENT "\\\\127.0.0.1"

int NetSessionEnum(const WCHAR *server, const WCHAR *client, const WCHAR *user, int level, void **buffer, int maxlen, int *read, int *total, int *resume)
{
    OPEN_FILE *files;
    int count = open_files(server, &files), users = 0, i, j;
    const char **names = malloc((count + 1) * sizeof(char *));
    unsigned int *opens = calloc(count + 1, sizeof(unsigned int));
    size_t chars = 0;
    for (i = 0; i < count; i++) {
        for (j = 0; j < users && strcmp(names[j], files[i].user) != 0; j++)
            ;
        if (j == users) {
            names[users++] = files[i].user;
            chars += wide_length(SESSION_CLIENT) + wide_length(files[i].user) + 2;
        }
        opens[j]++;
    }
    SESSION_INFO_502 *sessions = calloc(1, users * sizeof(SESSION_INFO_502) + chars * sizeof(WCHAR));
    WCHAR *text = (WCHAR *)(sessions + users);
    for (i = 0; i < users; i++) {
        sessions[i].cname = text;
        text = put_wide(text, SESSION_CLIENT);
        sessions[i].username = text;
        text = put_wide(text, names[i]);
        sessions[i].cltype_name = text;
        text = put_wide(text, "");
        sessions[i].transport = text;
        text = put_wide(text, "");
        sessions[i].num_opens = opens[i];
    }
    free(names);
    free(opens);
    free_open_files(files, count);
    *buffer = sessions;
    *read = *total = users;
    return NERR_Success;
}

typedef struct {
    int id, permission, num_locks;
    WCHAR *pathname, *username;
} FILE_INFO_3;

int NetFileEnum(const WCHAR *server, const WCHAR *basepath, const WCHAR *user, int level, void **buffer, int maxlen, int *read, int *total, void *resume)
{
    OPEN_FILE *files;
    int count = open_files(server, &files), i;
    size_t chars = 0;
    for (i = 0; i < count; i++)
        chars += wide_length(files[i].path) + wide_length(files[i].user);
    FILE_INFO_3 *infos = calloc(1, count * sizeof(FILE_INFO_3) + chars * sizeof(WCHAR));
    WCHAR *text = (WCHAR *)(infos + count);
    for (i = 0; i < count; i++) {
        infos[i].id = i + 1;
        infos[i].permission = files[i].permission;
        infos[i].pathname = text;
        text = put_wide(text, files[i].path);
        infos[i].username = text;
        text = put_wide(text, files[i].user);
    }
    free_open_files(files, count);
    *buffer = infos;
    *read = *total = count;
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
