/* Stand-in for shell32's SHFileOperationW (Windows) on Linux: FolderShareServer deletes through it
 * into the Recycle Bin. It moves each named file or folder into the desktop trash under
 * $HOME/.local/share/Trash/files (a number is added when the name is taken) and answers 0, or
 * errno when a move fails. cli/belteza.csproj builds it as libshell32.so beside belteza.dll. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

/* SHFILEOPSTRUCTW as the program's ShFileOp lays it out (default packing). */
typedef struct {
    void *hwnd;
    uint32_t func;
    const uint16_t *from, *to;
    uint16_t flags;
    int32_t aborted;
    void *mappings;
    const uint16_t *title;
} ShFileOp;

/* One UTF-16 name into UTF-8; returns the position after its terminating null. */
static const uint16_t *utf8(const uint16_t *s, char *out, size_t max)
{
    size_t n = 0;
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (n + 4 >= max) break;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 63); out[n++] = 0x80 | (c & 63); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 63); out[n++] = 0x80 | (c >> 6 & 63); out[n++] = 0x80 | (c & 63); }
    }
    out[n] = 0;
    return s + 1;
}

int SHFileOperationW(ShFileOp *op)
{
    char trash[4096], path[4096], dest[8300];
    const char *home = getenv("HOME");
    if (op->func != 3 || !home) return EINVAL; /* only FO_DELETE is stood in for */
    snprintf(trash, sizeof trash, "%s/.local/share/Trash/files", home);
    /* Makes the trash folders one level at a time, as mkdir -p would. */
    for (char *p = trash + strlen(home) + 1; (p = strchr(p, '/')); *p++ = '/') { *p = 0; mkdir(trash, 0700); }
    mkdir(trash, 0700);
    for (const uint16_t *s = op->from; *s;) {
        s = utf8(s, path, sizeof path);
        const char *name = strrchr(path, '/') ? strrchr(path, '/') + 1 : path;
        snprintf(dest, sizeof dest, "%s/%s", trash, name);
        for (int i = 2; access(dest, F_OK) == 0; i++) snprintf(dest, sizeof dest, "%s/%s.%d", trash, name, i);
        if (rename(path, dest) != 0) return errno;
    }
    op->aborted = 0;
    return 0;
}
