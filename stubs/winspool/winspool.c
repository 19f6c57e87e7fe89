/* Stand-in for the Windows print spooler (winspool.Drv) and the printer behind it, loaded by Mono
 * as libwinspool.Drv.so. Only the calls that RawPrinterHelper makes. A printer exists when the WMI
 * stand-in's repository (WMI_REPOSITORY) holds a Win32_Printer of that name; a RAW document's
 * bytes are appended to ports/<PortName> beside the repository. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct { char *pDocName; char *pOutputFile; char *pDataType; } DOC_INFO_1A;
typedef struct { char path[4096]; FILE *out; } Printer;

/* Copies the value of field "key=" of a tab-separated repository line into out. */
static int field(const char *line, const char *key, char *out, size_t size)
{
    size_t k = strlen(key);
    for (const char *p = strchr(line, '\t'); p; p = strchr(p + 1, '\t')) {
        if (strncmp(p + 1, key, k) == 0 && p[1 + k] == '=') {
            snprintf(out, size, "%.*s", (int)strcspn(p + 2 + k, "\t\r\n"), p + 2 + k);
            return 1;
        }
    }
    return 0;
}

int OpenPrinterA(const char *name, Printer **handle, void *defaults)
{
    const char *repo = getenv("WMI_REPOSITORY");
    FILE *f = repo ? fopen(repo, "r") : NULL;
    char line[8192], value[1024], port[1024];
    int found = 0;
    if (!f) return 0;
    while (!found && fgets(line, sizeof line, f))
        found = strncmp(line, "Win32_Printer\t", 14) == 0 && field(line, "Name", value, sizeof value)
            && strcmp(value, name) == 0 && field(line, "PortName", port, sizeof port);
    fclose(f);
    if (!found) return 0;
    *handle = calloc(1, sizeof(Printer));
    const char *slash = strrchr(repo, '/');
    int dir = slash ? (int)(slash - repo + 1) : 0;
    snprintf((*handle)->path, sizeof (*handle)->path, "%.*sports", dir, repo);
    mkdir((*handle)->path, 0777);
    snprintf((*handle)->path + strlen((*handle)->path), sizeof (*handle)->path - strlen((*handle)->path), "/%s", port);
    return 1;
}

int StartDocPrinterA(Printer *h, int level, DOC_INFO_1A *info)
{
    if (level != 1 || !info->pDataType || strcmp(info->pDataType, "RAW") != 0) return 0;
    h->out = fopen(h->path, "ab");
    return h->out != NULL;
}

int StartPagePrinter(Printer *h) { return h->out != NULL; }
int EndPagePrinter(Printer *h) { return h->out != NULL; }

int WritePrinter(Printer *h, const void *bytes, int count, int *written)
{
    *written = h->out ? (int)fwrite(bytes, 1, (size_t)count, h->out) : 0;
    return h->out != NULL && *written == count;
}

int EndDocPrinter(Printer *h)
{
    int ok = h->out && fclose(h->out) == 0;
    h->out = NULL;
    return ok;
}

int ClosePrinter(Printer *h)
{
    if (h && h->out) fclose(h->out);
    free(h);
    return 1;
}
