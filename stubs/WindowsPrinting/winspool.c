/* Stand-in for the Windows print spooler (winspool.drv) as the customer display helper calls it
   under Mono, built as libwinspool.drv.so beside the helper. EnumPrinters answers level 2 with the
   local queues listed in printers.txt of the folder named by OBLARO_DEVICE_STUBS, one queue a line:
   name, port, driver and pending job count, tab-separated. Queue changes (AddPrinter, OpenPrinter,
   SetPrinter) are refused, as for a user without printer administration rights. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wchar;

typedef struct {
    wchar *server, *name, *share, *port, *driver, *comment, *location;
    void *devmode;
    wchar *separator, *processor, *datatype, *parameters;
    void *security;
    uint32_t attributes, priority, default_priority, start, until, status, jobs, average_ppm;
} printer_info_2;

typedef struct { char name[256], port[64], driver[256]; uint32_t jobs; } queue;

static int read_queues(queue *queues, int capacity) {
    const char *folder = getenv("OBLARO_DEVICE_STUBS");
    char path[4096], line[1024];
    int count = 0;
    if (!folder) return 0;
    snprintf(path, sizeof path, "%s/printers.txt", folder);
    FILE *file = fopen(path, "r");
    if (!file) return 0;
    while (count < capacity && fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        char *name = strtok(line, "\t"), *port = strtok(NULL, "\t"), *driver = strtok(NULL, "\t"), *jobs = strtok(NULL, "\t");
        if (!name || !port || !driver) continue;
        snprintf(queues[count].name, sizeof queues[count].name, "%s", name);
        snprintf(queues[count].port, sizeof queues[count].port, "%s", port);
        snprintf(queues[count].driver, sizeof queues[count].driver, "%s", driver);
        queues[count].jobs = jobs ? (uint32_t)strtoul(jobs, NULL, 10) : 0;
        count++;
    }
    fclose(file);
    return count;
}

/* UTF-8 to UTF-16 (BMP), written at *cursor; returns where the string starts. */
static wchar *put(char **cursor, const char *text) {
    wchar *start = (wchar *)*cursor, *out = start;
    const unsigned char *in = (const unsigned char *)text;
    while (*in) {
        if (*in < 0x80) *out++ = *in++;
        else if ((*in & 0xE0) == 0xC0 && in[1]) { *out++ = (wchar)(((in[0] & 0x1F) << 6) | (in[1] & 0x3F)); in += 2; }
        else if ((*in & 0xF0) == 0xE0 && in[1] && in[2]) { *out++ = (wchar)(((in[0] & 0x0F) << 12) | ((in[1] & 0x3F) << 6) | (in[2] & 0x3F)); in += 3; }
        else { *out++ = '?'; in++; }
    }
    *out++ = 0;
    *cursor = (char *)out;
    return start;
}

static size_t units(const char *text) { return strlen(text) + 1; }

int EnumPrinters(uint32_t flags, const wchar *name, uint32_t level, void *buffer, uint32_t size, uint32_t *needed, uint32_t *returned) {
    static queue queues[64];
    int count = level == 2 && (flags & 0x02) ? read_queues(queues, 64) : 0;
    size_t total = count * sizeof(printer_info_2);
    for (int i = 0; i < count; i++)
        total += 2 * (units(queues[i].name) + units(queues[i].port) + units(queues[i].driver) + units("WinPrint") + units("RAW") + units(""));
    *needed = (uint32_t)total;
    *returned = 0;
    if (count == 0) return 1;
    if (!buffer || size < total) return 0;
    printer_info_2 *infos = (printer_info_2 *)buffer;
    char *cursor = (char *)buffer + count * sizeof(printer_info_2);
    memset(buffer, 0, count * sizeof(printer_info_2));
    for (int i = 0; i < count; i++) {
        infos[i].name = put(&cursor, queues[i].name);
        infos[i].port = put(&cursor, queues[i].port);
        infos[i].driver = put(&cursor, queues[i].driver);
        infos[i].processor = put(&cursor, "WinPrint");
        infos[i].datatype = put(&cursor, "RAW");
        infos[i].comment = put(&cursor, "");
        infos[i].attributes = 0x40;
        infos[i].jobs = queues[i].jobs;
    }
    *returned = (uint32_t)count;
    return 1;
}

int EnumPrinterDrivers(const wchar *server, const wchar *environment, uint32_t level, void *buffer, uint32_t size, uint32_t *needed, uint32_t *returned) {
    *needed = 0; *returned = 0;
    return 1;
}

void *AddPrinter(const wchar *server, uint32_t level, void *info) { return NULL; }
int OpenPrinter(const wchar *name, void **handle, void *defaults) { *handle = NULL; return 0; }
int GetPrinterW(void *handle, uint32_t level, void *buffer, uint32_t size, uint32_t *needed) { *needed = 0; return 0; }
int SetPrinter(void *handle, uint32_t level, void *info, uint32_t command) { return 0; }
int ClosePrinter(void *handle) { return 1; }
