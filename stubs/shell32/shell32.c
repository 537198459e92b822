/* Stand-in for Windows' shell32.dll (libshell32.so on LD_LIBRARY_PATH): SHFileOperationW with
 * FO_DELETE and FOF_ALLOWUNDO moves each path of the list into the user's trash, as the
 * freedesktop.org trash does it ($XDG_DATA_HOME or ~/.local/share, Trash/files and
 * Trash/info/NAME.trashinfo). Like the shell, it refuses the whole list when a path does not exist
 * or is named like a DOS device (nul, con, aux, prn, com1-9, lpt1-9). */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef struct {
    void *hwnd;
    uint32_t wFunc;
    const uint16_t *pFrom;
    const uint16_t *pTo;
    uint16_t fFlags;
    int32_t fAnyOperationsAborted;
    void *hNameMappings;
    const uint16_t *lpszProgressTitle;
} SHFILEOPSTRUCTW;

#define FO_DELETE 3
#define FOF_ALLOWUNDO 0x40
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_NAME 0x7B
#define DE_ERROR_MAX 0xB7

/* UTF-16 to UTF-8, for one NUL-terminated path. */
static size_t utf8(const uint16_t *w, char *out, size_t cap)
{
    size_t n = 0;
    for (; *w && n + 4 < cap; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (w[1] - 0xDC00); w++; }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | ((c >> 12) & 0x3F)); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
    return n;
}

static int dos_device(const char *path)
{
    const char *name = strrchr(path, '/');
    name = name ? name + 1 : path;
    size_t len = strcspn(name, ".");
    static const char *fixed[] = { "nul", "con", "aux", "prn" };
    for (int i = 0; i < 4; i++)
        if (len == 3 && strncasecmp(name, fixed[i], 3) == 0) return 1;
    return len == 4 && (strncasecmp(name, "com", 3) == 0 || strncasecmp(name, "lpt", 3) == 0) && name[3] >= '1' && name[3] <= '9';
}

static void mkdirs(const char *dir)
{
    char tmp[4096];
    snprintf(tmp, sizeof tmp, "%s", dir);
    for (char *p = tmp + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(tmp, 0700); *p = '/'; }
    mkdir(tmp, 0700);
}

static int trash(const char *path)
{
    char base[4096], files[4200], info[4200], dest[4400], infofile[4500];
    const char *xdg = getenv("XDG_DATA_HOME");
    if (xdg && *xdg) snprintf(base, sizeof base, "%s/Trash", xdg);
    else snprintf(base, sizeof base, "%s/.local/share/Trash", getenv("HOME") ? getenv("HOME") : "/tmp");
    snprintf(files, sizeof files, "%s/files", base);
    snprintf(info, sizeof info, "%s/info", base);
    mkdirs(files);
    mkdirs(info);
    const char *name = strrchr(path, '/');
    name = name ? name + 1 : path;
    struct stat st;
    for (int i = 1; ; i++) {
        if (i == 1) snprintf(dest, sizeof dest, "%s/%s", files, name);
        else snprintf(dest, sizeof dest, "%s/%s.%d", files, name, i);
        snprintf(infofile, sizeof infofile, "%s/%s.trashinfo", info, strrchr(dest, '/') + 1);
        if (lstat(dest, &st) != 0 && lstat(infofile, &st) != 0) break;
    }
    FILE *f = fopen(infofile, "w");
    if (!f) return errno;
    char when[32];
    time_t now = time(NULL);
    strftime(when, sizeof when, "%Y-%m-%dT%H:%M:%S", localtime(&now));
    fprintf(f, "[Trash Info]\nPath=");
    for (const unsigned char *p = (const unsigned char *)path; *p; p++)
        if (*p == '/' || (*p >= 'a' && *p <= 'z') || (*p >= 'A' && *p <= 'Z') || (*p >= '0' && *p <= '9') || strchr("-._~", *p)) fputc(*p, f);
        else fprintf(f, "%%%02X", *p);
    fprintf(f, "\nDeletionDate=%s\n", when);
    fclose(f);
    if (rename(path, dest) != 0) { int e = errno; unlink(infofile); return e; }
    return 0;
}

int SHFileOperationW(SHFILEOPSTRUCTW *op)
{
    if (op->wFunc != FO_DELETE || !(op->fFlags & FOF_ALLOWUNDO) || !op->pFrom) return DE_ERROR_MAX;
    op->fAnyOperationsAborted = 0;
    char path[4096];
    struct stat st;
    /* The shell checks the whole list before it moves anything. */
    for (const uint16_t *w = op->pFrom; *w; ) {
        size_t len = 0;
        while (w[len]) len++;
        utf8(w, path, sizeof path);
        if (lstat(path, &st) != 0) return ERROR_FILE_NOT_FOUND;
        if (dos_device(path)) return ERROR_INVALID_NAME;
        w += len + 1;
    }
    for (const uint16_t *w = op->pFrom; *w; ) {
        size_t len = 0;
        while (w[len]) len++;
        utf8(w, path, sizeof path);
        int r = trash(path);
        if (r) return r;
        w += len + 1;
    }
    return 0;
}
