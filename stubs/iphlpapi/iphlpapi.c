/*
 * Stand-in for Windows' iphlpapi.dll on Linux, built by the Shared project as "iphlpapi.dll" beside the
 * programs. GetExtendedTcpTable answers an empty table; SendARP always fails.
 */
#include <stdint.h>

#define NO_ERROR 0
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_GEN_FAILURE 31

uint32_t GetExtendedTcpTable(void *table, int32_t *size, int order, int af, int tableClass, uint32_t reserved)
{
    (void)order; (void)af; (void)tableClass; (void)reserved;
    if (!table || *size < 4) { *size = 4; return ERROR_INSUFFICIENT_BUFFER; }
    *(uint32_t *)table = 0;
    return NO_ERROR;
}

int32_t SendARP(uint32_t dest, uint32_t src, void *mac, uint32_t *len)
{
    (void)dest; (void)src; (void)mac; (void)len;
    return ERROR_GEN_FAILURE;
}
