/* Stand-in for the printer maker's status monitor library (SiiRpd1Api.dll) that the drawer
   monitor calls, built as libSiiRpd1Api.so beside the helper, which Mono loads for it. The drawer
   sensor is read from drawer.txt in the folder named by OBLARO_DEVICE_STUBS: "HIGH" sets status bit
   0x8000, "LOW" clears it; a missing file or any other text is a printer that gives no reading. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static int opened;

int RpOpenMonPrinterW(int type, const uint16_t *name) {
    if (!getenv("OBLARO_DEVICE_STUBS") || !name || !name[0]) return -1;
    opened = 1;
    return 1;
}

int RpGetStatus(int handle, uint32_t *status) {
    const char *folder = getenv("OBLARO_DEVICE_STUBS");
    char path[4096], text[16] = "";
    *status = 0x80000000u;
    if (handle != 1 || !opened || !folder) return 1;
    snprintf(path, sizeof path, "%s/drawer.txt", folder);
    FILE *file = fopen(path, "r");
    if (!file) return 2;
    if (!fgets(text, sizeof text, file)) text[0] = 0;
    fclose(file);
    text[strcspn(text, "\r\n")] = 0;
    if (strcmp(text, "HIGH") == 0) *status = 0x8000;
    else if (strcmp(text, "LOW") == 0) *status = 0;
    else return 3;
    return 0;
}

int RpCloseMonPrinter(int handle) {
    opened = 0;
    return 0;
}
