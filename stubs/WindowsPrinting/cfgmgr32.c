/* Stand-in for the Windows device manager (cfgmgr32.dll) as the customer display helper calls it
   under Mono, built as libcfgmgr32.so beside the helper. CM_Locate_DevNode finds a device when its
   instance id is listed (in any case) in usb.txt of the folder named by OBLARO_DEVICE_STUBS, one
   connected device a line; any other device is unplugged (CR_NO_SUCH_DEVNODE). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

uint32_t CM_Locate_DevNode(uint32_t *node, const uint16_t *id, uint32_t flags) {
    const char *folder = getenv("OBLARO_DEVICE_STUBS");
    char path[4096], wanted[512], line[512];
    size_t length = 0;
    *node = 0;
    while (id && id[length] && length < sizeof wanted - 1) { wanted[length] = id[length] < 0x80 ? (char)id[length] : '?'; length++; }
    wanted[length] = 0;
    if (!folder) return 0x0D;
    snprintf(path, sizeof path, "%s/usb.txt", folder);
    FILE *file = fopen(path, "r");
    if (!file) return 0x0D;
    uint32_t result = 0x0D, index = 0;
    while (fgets(line, sizeof line, file)) {
        index++;
        line[strcspn(line, "\r\n")] = 0;
        if (strcasecmp(line, wanted) == 0) { *node = index; result = 0; break; }
    }
    fclose(file);
    return result;
}
