/*
 * Stand-in for winspool.drv under Mono: the seven spooler calls that raw mode makes, handing the
 * job on to the CUPS queue of the same name through libcups, so the bytes reach it unchanged.
 * Strings arrive as UTF-16; each call returns a Win32 BOOL that is true only when CUPS accepted.
 */
#include <cups/cups.h>
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>

typedef struct { char *name; int job; } Printer;
typedef struct { const uint16_t *pDocName, *pOutputFile, *pDataType; } DOC_INFO_1;

static char *utf8(const uint16_t *s) {
    size_t n = 0;
    while (s[n]) n++;
    size_t inLeft = n * 2, outLeft = n * 3 + 1;
    char *in = (char *)s, *out = calloc(outLeft, 1), *p = out;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &in, &inLeft, &p, &outLeft);
    iconv_close(cd);
    return out;
}

int OpenPrinter(const uint16_t *pPrinterName, Printer **phPrinter, void *pDefault) {
    char *name = utf8(pPrinterName);
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, name, NULL);
    if (!dest) { free(name); return 0; }
    cupsFreeDests(1, dest);
    *phPrinter = calloc(1, sizeof(Printer));
    (*phPrinter)->name = name;
    return 1;
}

int StartDocPrinter(Printer *h, int Level, DOC_INFO_1 *pDocInfo) {
    char *title = utf8(pDocInfo->pDocName);
    h->job = cupsCreateJob(CUPS_HTTP_DEFAULT, h->name, title, 0, NULL);
    free(title);
    return h->job;
}

int StartPagePrinter(Printer *h) {
    return cupsStartDocument(CUPS_HTTP_DEFAULT, h->name, h->job, NULL, CUPS_FORMAT_RAW, 1) == HTTP_STATUS_CONTINUE;
}

int WritePrinter(Printer *h, const void *pBytes, int dwCount, int *dwWritten) {
    int ok = cupsWriteRequestData(CUPS_HTTP_DEFAULT, pBytes, dwCount) == HTTP_STATUS_CONTINUE;
    *dwWritten = ok ? dwCount : 0;
    return ok;
}

int EndPagePrinter(Printer *h) { return 1; }

int EndDocPrinter(Printer *h) {
    return cupsFinishDocument(CUPS_HTTP_DEFAULT, h->name) == IPP_STATUS_OK;
}

int ClosePrinter(Printer *h) {
    free(h->name);
    free(h);
    return 1;
}
