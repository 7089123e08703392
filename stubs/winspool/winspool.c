/* Stand-in for the Windows spooler (winspool.drv): the raw-printing calls PrintServer makes, in
 * their Windows signatures, handed to CUPS through libcups. Mono loads it as libwinspool.drv.so. */
#include <cups/cups.h>
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
    uint16_t *pDocName;
    uint16_t *pOutputFile;
    uint16_t *pDatatype;
} DOC_INFO_1W;

typedef struct
{
    char name[256];
    char document[256];
    int job;
} printer_t;

/* UTF-16 names from .NET to the UTF-8 names CUPS uses. */
static void to_utf8(const uint16_t *text, char *out, size_t size)
{
    size_t length = 0;
    out[0] = '\0';
    if (text == NULL)
        return;
    while (text[length] != 0)
        length++;

    iconv_t converter = iconv_open("UTF-8", "UTF-16LE");
    char *in = (char *)text;
    size_t in_left = length * 2, out_left = size - 1;
    char *cursor = out;
    iconv(converter, &in, &in_left, &cursor, &out_left);
    iconv_close(converter);
    *cursor = '\0';
}

int OpenPrinterW(const uint16_t *printer_name, void **printer, void *defaults)
{
    (void)defaults;
    printer_t *handle = calloc(1, sizeof(printer_t));
    to_utf8(printer_name, handle->name, sizeof(handle->name));
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, handle->name, NULL);
    if (dest == NULL)
    {
        free(handle);
        *printer = NULL;
        return 0;
    }

    cupsFreeDests(1, dest);
    *printer = handle;
    return 1;
}

int StartDocPrinterW(printer_t *printer, int level, const DOC_INFO_1W *info)
{
    (void)level;
    to_utf8(info->pDocName, printer->document, sizeof(printer->document));
    printer->job = cupsCreateJob(CUPS_HTTP_DEFAULT, printer->name, printer->document, 0, NULL);
    return printer->job;
}

int StartPagePrinter(printer_t *printer)
{
    return cupsStartDocument(CUPS_HTTP_DEFAULT, printer->name, printer->job, printer->document, CUPS_FORMAT_RAW, 1)
        == HTTP_STATUS_CONTINUE;
}

int WritePrinter(printer_t *printer, const void *bytes, int count, int *written)
{
    (void)printer;
    int ok = cupsWriteRequestData(CUPS_HTTP_DEFAULT, bytes, (size_t)count) == HTTP_STATUS_CONTINUE;
    *written = ok ? count : 0;
    return ok;
}

int EndPagePrinter(printer_t *printer)
{
    (void)printer;
    return 1;
}

int EndDocPrinter(printer_t *printer)
{
    return cupsFinishDocument(CUPS_HTTP_DEFAULT, printer->name) == IPP_STATUS_OK;
}

int ClosePrinter(printer_t *printer)
{
    free(printer);
    return 1;
}
