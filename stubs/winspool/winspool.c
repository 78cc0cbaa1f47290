/*
 * Stand-in for the Windows print spooler (winspool.drv), played by CUPS through libcups.
 * Built into libwinspool.drv.so, which Mono loads for DllImport("winspool.drv"). Only the six
 * functions that Transport calls: OpenPrinter, GetPrinter (level 6), StartDocPrinter (level 1,
 * raw), WritePrinter, EndDocPrinter and ClosePrinter. Strings arrive as UTF-16 and go to CUPS as
 * UTF-8; a failure sets errno, which Mono hands to Marshal.GetLastWin32Error.
 */
#include <cups/cups.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { char name[256]; } printer_t;
typedef struct { const uint16_t *name, *output, *type; } doc_info_1;

enum { PAUSED = 0x1, ERROR = 0x2, PAPER_JAM = 0x8, OUT_OF_PAPER = 0x10, OFFLINE = 0x80 };

static void to_utf8(const uint16_t *s, char *out, size_t size)
{
    size_t n = 0;
    for (; s && *s && n + 4 < size; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 0x3F)); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

static int fail(int error) { errno = error; return 0; }

/* A printer-state-reasons keyword, with or without its -error, -warning or -report suffix. */
static int reason(const char *word, size_t length, const char *keyword)
{
    size_t k = strlen(keyword);
    return length >= k && strncmp(word, keyword, k) == 0 && (length == k || word[k] == '-');
}

int OpenPrinter(const uint16_t *name, printer_t **handle, void *defaults)
{
    printer_t *p = calloc(1, sizeof *p);
    to_utf8(name, p->name, sizeof p->name);
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, p->name, NULL);
    if (!dest) { free(p); *handle = NULL; return fail(ENOENT); }
    cupsFreeDests(1, dest);
    *handle = p;
    return 1;
}

int GetPrinter(printer_t *p, int level, uint32_t *data, int size, int *needed)
{
    *needed = 4;
    if (level != 6) return fail(EINVAL);
    if (size < 4) return fail(ENOBUFS);
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, p->name, NULL);
    if (!dest) return fail(ENOENT);
    const char *state = cupsGetOption("printer-state", dest->num_options, dest->options);
    const char *reasons = cupsGetOption("printer-state-reasons", dest->num_options, dest->options);
    uint32_t status = state && atoi(state) == IPP_PSTATE_STOPPED ? PAUSED : 0;
    for (const char *w = reasons; w && *w; w += strcspn(w, ","), w += *w == ',') {
        size_t n = strcspn(w, ",");
        if (reason(w, n, "media-empty") || reason(w, n, "media-needed")) status |= OUT_OF_PAPER;
        else if (reason(w, n, "media-jam")) status |= PAPER_JAM;
        else if (reason(w, n, "offline")) status |= OFFLINE;
        else if (n > 6 && strncmp(w + n - 6, "-error", 6) == 0) status |= ERROR;
    }
    cupsFreeDests(1, dest);
    *data = status;
    return 1;
}

int StartDocPrinter(printer_t *p, int level, const doc_info_1 *doc)
{
    char title[512];
    if (level != 1) return fail(EINVAL);
    to_utf8(doc->name, title, sizeof title);
    int job = cupsCreateJob(CUPS_HTTP_DEFAULT, p->name, title, 0, NULL);
    if (job == 0) return fail(EIO);
    if (cupsStartDocument(CUPS_HTTP_DEFAULT, p->name, job, title, CUPS_FORMAT_RAW, 1) != HTTP_STATUS_CONTINUE) return fail(EIO);
    return job;
}

int WritePrinter(printer_t *p, const char *bytes, int length, int *written)
{
    *written = 0;
    if (cupsWriteRequestData(CUPS_HTTP_DEFAULT, bytes, (size_t)length) != HTTP_STATUS_CONTINUE) return fail(EIO);
    *written = length;
    return 1;
}

int EndDocPrinter(printer_t *p)
{
    return cupsFinishDocument(CUPS_HTTP_DEFAULT, p->name) == IPP_STATUS_OK ? 1 : fail(EIO);
}

int ClosePrinter(printer_t *p)
{
    free(p);
    return 1;
}
