/*
 * Stand-in for the Pocket PC shell's aygshell.dll (built as libaygshell.so). The notification
 * bubble has no screen here, so SHNotificationAdd/Update/Remove write it to stderr. sync.exe.config
 * maps the ordinals #155, #157 and #158 to these names.
 */
#include <stdint.h>
#include <stdio.h>

typedef struct {
    uint32_t cbStruct, dwID, npPriority, csDuration;
    void *hicon;
    uint32_t grfFlags;
    unsigned char clsid[16];
    void *hwndSink;
    const uint16_t *pszHTML, *pszTitle;
    uint32_t lParam;
} SHNOTIFICATIONDATA;

/* Prints UTF-16 text as UTF-8. */
static void put16(const uint16_t *s)
{
    for (; s && *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) fputc((int)c, stderr);
        else if (c < 0x800) fprintf(stderr, "%c%c", 0xC0 | (c >> 6), 0x80 | (c & 0x3F));
        else if (c < 0x10000) fprintf(stderr, "%c%c%c", 0xE0 | (c >> 12), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
        else fprintf(stderr, "%c%c%c%c", 0xF0 | (c >> 18), 0x80 | ((c >> 12) & 0x3F), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
    }
}

static int show(const char *what, const SHNOTIFICATIONDATA *n)
{
    fprintf(stderr, "[notification %s id=%u %us] ", what, n->dwID, n->csDuration);
    put16(n->pszTitle);
    fputs(": ", stderr);
    put16(n->pszHTML);
    fputc('\n', stderr);
    fflush(stderr);
    return 0;
}

int SHNotificationAdd(SHNOTIFICATIONDATA *n) { return show("add", n); }
int SHNotificationUpdate(uint32_t mask, SHNOTIFICATIONDATA *n) { return show("update", n); }

int SHNotificationRemove(const unsigned char *clsid, uint32_t id)
{
    fprintf(stderr, "[notification remove id=%u]\n", id);
    fflush(stderr);
    return 0;
}
