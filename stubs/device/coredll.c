/*
 * Stand-in for the Pocket PC's coredll.dll (built as libcoredll.so, found by Mono beside the exe).
 * Registry calls keep every key as a folder and every value as a file of raw bytes under the store
 * named by $TORSALIO_REGISTRY (read at each call), default $HOME/.torsalio-registry, so all four
 * programs share it. The default value "" is stored in a file named ".default".
 * KernelIoControl(IOCTL_HAL_GET_DEVICEID) fills the DEVICE_ID layout from /etc/machine-id.
 * FindWindow, SetForegroundWindow, SipShowIM and LoadIcon are the plain shell stand-in: no desktop
 * or soft keyboard exists here, so they do nothing.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define MAX_HANDLES 1024
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234

static char *handles[MAX_HANDLES];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static const char *root_name(uint32_t key)
{
    switch (key) {
    case 0x80000000u: return "HKEY_CLASSES_ROOT";
    case 0x80000001u: return "HKEY_CURRENT_USER";
    case 0x80000002u: return "HKEY_LOCAL_MACHINE";
    case 0x80000003u: return "HKEY_USERS";
    }
    return NULL;
}

/* Folder of a key: the store, the root (or an open handle's folder), then the sub key with
 * backslashes as separators. Returns a malloc'd path or NULL. */
static char *key_path(uint32_t key, const char *sub)
{
    char base[4096];
    const char *root = root_name(key);
    if (root) {
        const char *store = getenv("TORSALIO_REGISTRY");
        if (store && *store)
            snprintf(base, sizeof base, "%s/%s", store, root);
        else
            snprintf(base, sizeof base, "%s/.torsalio-registry/%s", getenv("HOME") ? getenv("HOME") : "/tmp", root);
    } else {
        pthread_mutex_lock(&lock);
        const char *open = (key > 0 && key <= MAX_HANDLES) ? handles[key - 1] : NULL;
        if (open)
            snprintf(base, sizeof base, "%s", open);
        pthread_mutex_unlock(&lock);
        if (!open)
            return NULL;
    }
    size_t n = strlen(base), m = sub ? strlen(sub) : 0;
    char *path = malloc(n + m + 2);
    char *p = path + sprintf(path, "%s", base);
    for (size_t i = 0; i < m; i++) {
        char c = sub[i] == '\\' ? '/' : sub[i];
        if (c == '/' && p[-1] == '/')
            continue;
        if (c != '/' && p[-1] != '/' && (i == 0 || p == path + n))
            *p++ = '/';
        *p++ = c;
    }
    while (p > path + n && p[-1] == '/')
        p--;
    *p = 0;
    return path;
}

static int make_dirs(const char *path)
{
    char *tmp = strdup(path);
    for (char *p = tmp + 1; *p; p++) {
        if (*p == '/') {
            *p = 0;
            if (mkdir(tmp, 0700) != 0 && errno != EEXIST) { free(tmp); return -1; }
            *p = '/';
        }
    }
    int r = (mkdir(tmp, 0700) != 0 && errno != EEXIST) ? -1 : 0;
    free(tmp);
    return r;
}

static int new_handle(char *path, uint32_t *out)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_HANDLES; i++) {
        if (!handles[i]) {
            handles[i] = path;
            pthread_mutex_unlock(&lock);
            *out = (uint32_t)(i + 1);
            return 0;
        }
    }
    pthread_mutex_unlock(&lock);
    free(path);
    return ERROR_INVALID_HANDLE;
}

static char *value_file(uint32_t key, const char *name)
{
    char *dir = key_path(key, NULL);
    if (!dir)
        return NULL;
    const char *file = (name && *name) ? name : ".default";
    char *path = malloc(strlen(dir) + strlen(file) + 2);
    sprintf(path, "%s/%s", dir, file);
    for (char *p = path + strlen(dir) + 1; *p; p++)
        if (*p == '/' || *p == '\\') *p = '_';
    free(dir);
    return path;
}

int RegOpenKeyEx(uint32_t key, const char *sub, int options, int sam, uint32_t *result)
{
    struct stat st;
    char *path = key_path(key, sub);
    if (!path)
        return ERROR_INVALID_HANDLE;
    if (stat(path, &st) != 0 || !S_ISDIR(st.st_mode)) {
        free(path);
        return ERROR_FILE_NOT_FOUND;
    }
    return new_handle(path, result);
}

int RegCreateKeyEx(uint32_t key, const char *sub, int reserved, const char *cls, int options, int sam,
                   void *security, uint32_t *result, int *disposition)
{
    struct stat st;
    char *path = key_path(key, sub);
    if (!path)
        return ERROR_INVALID_HANDLE;
    int existed = stat(path, &st) == 0;
    if (make_dirs(path) != 0) {
        free(path);
        return ERROR_FILE_NOT_FOUND;
    }
    if (disposition)
        *disposition = existed ? 2 : 1;
    return new_handle(path, result);
}

int RegCloseKey(uint32_t key)
{
    pthread_mutex_lock(&lock);
    int r = ERROR_INVALID_HANDLE;
    if (key > 0 && key <= MAX_HANDLES && handles[key - 1]) {
        free(handles[key - 1]);
        handles[key - 1] = NULL;
        r = 0;
    }
    pthread_mutex_unlock(&lock);
    return r;
}

int RegQueryValueEx(uint32_t key, const char *name, int reserved, int *type, unsigned char *data, int *size)
{
    char *path = value_file(key, name);
    if (!path)
        return ERROR_INVALID_HANDLE;
    FILE *f = fopen(path, "rb");
    free(path);
    if (!f)
        return ERROR_FILE_NOT_FOUND;
    fseek(f, 0, SEEK_END);
    long len = ftell(f);
    fseek(f, 0, SEEK_SET);
    if (type)
        *type = 0;
    int r = 0;
    if (data) {
        if (*size < len)
            r = ERROR_MORE_DATA;
        else if (fread(data, 1, (size_t)len, f) != (size_t)len)
            r = ERROR_FILE_NOT_FOUND;
    }
    *size = (int)len;
    fclose(f);
    return r;
}

int RegSetValueEx(uint32_t key, const char *name, int reserved, int type, const unsigned char *data, int size)
{
    char *path = value_file(key, name);
    if (!path)
        return ERROR_INVALID_HANDLE;
    /* Written to a private file and renamed, so another program never reads half a value. */
    char *tmp = malloc(strlen(path) + 32);
    sprintf(tmp, "%s.%d.%lu.tmp", path, (int)getpid(), (unsigned long)pthread_self());
    FILE *f = fopen(tmp, "wb");
    int r = ERROR_FILE_NOT_FOUND;
    if (f) {
        if (size > 0)
            fwrite(data, 1, (size_t)size, f);
        fclose(f);
        r = rename(tmp, path) == 0 ? 0 : ERROR_FILE_NOT_FOUND;
    }
    free(tmp);
    free(path);
    return r;
}

#define IOCTL_HAL_GET_DEVICEID ((0x101 << 16) | (21 << 2))

/* DEVICE_ID: dwSize, dwPresetIDOffset, dwPresetIDBytes, dwPlatformIDOffset, dwPlatformIDBytes,
 * then the preset id (10 bytes) and the platform id (16 bytes), both taken from machine-id. */
int KernelIoControl(int code, void *in, int in_size, unsigned char *out, int out_size, int *returned)
{
    unsigned char id[16];
    char hex[33] = {0};
    if (code != IOCTL_HAL_GET_DEVICEID || !out || out_size < 46)
        return 0;
    FILE *f = fopen("/etc/machine-id", "r");
    if (!f)
        return 0;
    size_t got = fread(hex, 1, 32, f);
    fclose(f);
    if (got != 32)
        return 0;
    for (int i = 0; i < 16; i++) {
        unsigned int b;
        if (sscanf(hex + 2 * i, "%2x", &b) != 1)
            return 0;
        id[i] = (unsigned char)b;
    }
    int32_t header[5] = {46, 20, 10, 30, 16};
    memset(out, 0, (size_t)out_size);
    memcpy(out, header, sizeof header);
    memcpy(out + 20, id, 10);
    memcpy(out + 30, id, 16);
    if (returned)
        *returned = 46;
    return 1;
}

int FindWindow(const char *cls, const char *title) { return 0; }
int SetForegroundWindow(int hwnd) { return 0; }
int SipShowIM(int flag) { return 1; }
void *LoadIcon(void *instance, uint32_t icon) { return NULL; }
