/* Stand-in for DeviceStatus.dll (WxQueryStatus): the status of the TPM from the TPM stand-in's
   state in $SECURITY_STUBS_HOME/tpm.xml (present, enabled, owned, owned by the OS, locked out).
   Layout: uint32 nTotalSize, 4 version bytes, int32 nCount, nCount 16-byte entries (nIndex,
   nComponentID, bytes present/powerOn/enabled/owned/locked); owned bit 0 = owned, bit 1 = by the OS. */
#include <stdint.h>
#include <string.h>
#include "stubhome.h"

enum { WX_SUCCESS = 0, WX_BUFFER_INSUFFICIENT = 4 };
#define DEVICEID_TPM 0x2u

/* true/false of <Name> in the serialized state; dflt when the element is absent. */
static int xml_flag(const char *xml, const char *name, int dflt)
{
    char tag[64];
    snprintf(tag, sizeof tag, "<%s>", name);
    const char *p = xml ? strstr(xml, tag) : NULL;
    if (!p) return dflt;
    return strncmp(p + strlen(tag), "true", 4) == 0;
}

int WxQueryStatus(uint32_t components, unsigned char *buffer, uint32_t *size)
{
    char path[4096];
    stub_path(path, sizeof path, "tpm.xml");
    char *xml = read_file(path);
    int present = xml_flag(xml, "Present", 1);
    uint32_t count = (components & DEVICEID_TPM) && present ? 1 : 0;
    uint32_t need = 12 + 16 * count;
    if (!buffer || *size < need) { *size = need; free(xml); return WX_BUFFER_INSUFFICIENT; }
    memset(buffer, 0, need);
    memcpy(buffer, &need, 4);
    buffer[4] = 1;
    memcpy(buffer + 8, &count, 4);
    if (count) {
        unsigned char *e = buffer + 12;
        uint32_t id = DEVICEID_TPM;
        memcpy(e + 4, &id, 4);
        e[8] = 1;
        e[9] = 1;
        e[10] = xml_flag(xml, "Enabled", 1);
        e[11] = (xml_flag(xml, "Owned", 0) ? 1 : 0) | (xml_flag(xml, "Owned", 0) && xml_flag(xml, "OwnedByOs", 0) ? 2 : 0);
        e[12] = xml_flag(xml, "LockedOut", 0);
    }
    *size = need;
    free(xml);
    return WX_SUCCESS;
}
