/* Stand-in for the Windows spooler (winspool.drv), for running under Mono on Linux.
   Only the seven calls that RawPrinter makes; each document goes to CUPS as a raw job.
   Build: gcc -shared -fPIC -o stubs/libwinspool.drv.so stubs/winspool.c -lcups
   Mono finds it through LD_LIBRARY_PATH. */
#include <cups/cups.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

typedef struct { uint16_t *pDocName, *pOutputFile, *pDatatype; } DOC_INFO_1;
typedef struct { char name[256]; int job; } PRINTER;

/* UTF-16 (as Mono passes LPWStr) to UTF-8 */
static void utf8(const uint16_t *s, char *out, size_t size)
{
    size_t n = 0;
    for (; s && *s && n + 4 < size; s++)
    {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00); }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | (c >> 18); out[n++] = 0x80 | ((c >> 12) & 0x3F); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

int OpenPrinterW(const uint16_t *name, void **handle, void *defaults)
{
    PRINTER *p = calloc(1, sizeof(PRINTER));
    utf8(name, p->name, sizeof(p->name));
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, p->name, NULL);
    if (!dest) { free(p); *handle = NULL; return 0; }
    cupsFreeDests(1, dest);
    *handle = p;
    return 1;
}

int StartDocPrinterW(void *handle, int level, DOC_INFO_1 *info)
{
    PRINTER *p = handle;
    char title[256];
    utf8(info->pDocName, title, sizeof(title));
    p->job = cupsCreateJob(CUPS_HTTP_DEFAULT, p->name, title, 0, NULL);
    if (p->job == 0) return 0;
    if (cupsStartDocument(CUPS_HTTP_DEFAULT, p->name, p->job, title, CUPS_FORMAT_RAW, 1) != HTTP_STATUS_CONTINUE) return 0;
    return p->job;
}

int StartPagePrinter(void *handle) { return 1; }

int WritePrinter(void *handle, const void *bytes, int count, int *written)
{
    *written = 0;
    if (cupsWriteRequestData(CUPS_HTTP_DEFAULT, bytes, (size_t)count) != HTTP_STATUS_CONTINUE) return 0;
    *written = count;
    return 1;
}

int EndPagePrinter(void *handle) { return 1; }

int EndDocPrinter(void *handle)
{
    return cupsFinishDocument(CUPS_HTTP_DEFAULT, ((PRINTER *)handle)->name) == IPP_STATUS_OK;
}

int ClosePrinter(void *handle)
{
    free(handle);
    return 1;
}
