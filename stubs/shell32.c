/* Stand-in for Windows Explorer (shell32.dll) on Linux: built into libshell32.so beside FileConvert.exe,
 * where Mono finds it for "shell32.dll". It resolves paths to item lists and, instead of opening an
 * Explorer window, prints the folder it would show and the names it would select, one line a call. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

/* An item list is a run of items, each a 16-bit size (itself included) and a UTF-8 path element,
 * ended by a size of 0. */
static int utf8(const uint16_t *s, char *out, size_t size) {
    size_t n = 0;
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (n + 5 > size) return -1;
        if (c < 0x80) out[n++] = c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
    return 0;
}

int SHParseDisplayName(const uint16_t *name, void *bind, unsigned char **pidl, uint32_t attributes, uint32_t *result) {
    char path[4096];
    struct stat info;
    *pidl = NULL;
    if (result) *result = 0;
    if (utf8(name, path, sizeof path) != 0 || path[0] != '/' || stat(path, &info) != 0) return 0x80070002; /* file not found */
    unsigned char *list = malloc(strlen(path) * 3 + 2), *at = list;
    for (char *part = strtok(path, "/"); part; part = strtok(NULL, "/")) {
        uint16_t size = 2 + strlen(part);
        memcpy(at, &size, 2);
        memcpy(at + 2, part, size - 2);
        at += size;
    }
    memset(at, 0, 2);
    *pidl = list;
    return 0;
}

static uint16_t size_of(const unsigned char *item) { uint16_t size; memcpy(&size, item, 2); return size; }

unsigned char *ILFindLastID(unsigned char *pidl) {
    unsigned char *last = pidl;
    for (unsigned char *at = pidl; size_of(at); at += size_of(at)) last = at;
    return last;
}

static void print_name(const char *before, const unsigned char *item) { printf("%s%.*s", before, size_of(item) - 2, item + 2); }

/* Prints "Explorer: FOLDER -> NAME, NAME". With no items, the folder is the list's parent and the
 * name its last element. */
int SHOpenFolderAndSelectItems(unsigned char *folder, uint32_t count, unsigned char **items, uint32_t flags) {
    unsigned char *last = count == 0 ? ILFindLastID(folder) : NULL;
    char path[4096] = "/";
    size_t n = 0;
    for (unsigned char *at = folder; size_of(at) && at != last; at += size_of(at))
        n += snprintf(path + n, sizeof path - n, "/%.*s", size_of(at) - 2, at + 2);
    printf("Explorer: %s ->", path);
    for (uint32_t i = 0; i < count; i++) print_name(i ? ", " : " ", items[i]);
    if (last && size_of(last)) print_name(" ", last);
    printf("\n");
    fflush(stdout);
    return 0;
}
