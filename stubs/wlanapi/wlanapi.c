/*
 * Stand-in for the Windows WLAN service and adapter (wlanapi.dll), which Linux lacks.
 * Exports only the four functions WifiLibNet calls, with Windows' structure layouts, and answers
 * from the text file named by the environment variable WLANAPI_STANDIN_FILE. One line per item,
 * fields separated by tabs; networks belong to the interface line above them:
 *   interface <GUID> <state 0-7> <description>
 *   network <SSID> <signal 0-100> <auth algorithm> <cipher algorithm> <security 0/1>
 * With no such variable or file there is no WLAN service: WlanOpenHandle fails.
 * Built to libwlanapi.so, which Mono loads for the import name "wlanapi.dll".
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_SERVICE_NOT_ACTIVE 1062
#define ERROR_NOT_FOUND 1168
#define MAX_ITEMS 64

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { GUID InterfaceGuid; uint16_t strInterfaceDescription[256]; int32_t isState; } WLAN_INTERFACE_INFO;
typedef struct { uint32_t dwNumberOfItems, dwIndex; WLAN_INTERFACE_INFO InterfaceInfo[MAX_ITEMS]; } WLAN_INTERFACE_INFO_LIST;
typedef struct { uint32_t uSSIDLength; uint8_t ucSSID[32]; } DOT11_SSID;
typedef struct {
    uint16_t strProfileName[256]; DOT11_SSID dot11Ssid; int32_t dot11BssType; uint32_t uNumberOfBssids;
    int32_t bNetworkConnectable; uint32_t wlanNotConnectableReason; uint32_t uNumberOfPhyTypes; int32_t dot11PhyTypes[8];
    int32_t bMorePhyTypes; uint32_t wlanSignalQuality; int32_t bSecurityEnabled; int32_t dot11DefaultAuthAlgorithm;
    int32_t dot11DefaultCipherAlgorithm; uint32_t dwFlags; uint32_t dwReserved;
} WLAN_AVAILABLE_NETWORK;
typedef struct { uint32_t dwNumberOfItems, dwIndex; WLAN_AVAILABLE_NETWORK Network[MAX_ITEMS]; } WLAN_AVAILABLE_NETWORK_LIST;

_Static_assert(sizeof(WLAN_INTERFACE_INFO) == 532, "WLAN_INTERFACE_INFO");
_Static_assert(sizeof(WLAN_AVAILABLE_NETWORK) == 628, "WLAN_AVAILABLE_NETWORK");

typedef struct { WLAN_INTERFACE_INFO info; WLAN_AVAILABLE_NETWORK_LIST networks; } ADAPTER;
typedef struct { int adapters; ADAPTER adapter[MAX_ITEMS]; WLAN_INTERFACE_INFO_LIST interfaces; } CLIENT;

static void to_utf16(uint16_t *target, const char *text, size_t capacity)
{
    size_t i;
    for (i = 0; i + 1 < capacity && text[i]; i++)
        target[i] = (uint8_t)text[i];
    target[i] = 0;
}

static int parse_guid(const char *text, GUID *guid)
{
    unsigned int d1, d2, d3, b[8], i;
    if (sscanf(text, "%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x", &d1, &d2, &d3,
               &b[0], &b[1], &b[2], &b[3], &b[4], &b[5], &b[6], &b[7]) != 11)
        return 0;
    guid->Data1 = d1; guid->Data2 = (uint16_t)d2; guid->Data3 = (uint16_t)d3;
    for (i = 0; i < 8; i++)
        guid->Data4[i] = (uint8_t)b[i];
    return 1;
}

static void read_line(CLIENT *client, char *line)
{
    char *fields[6] = { 0 };
    int count = 0;
    char *cursor = strtok(line, "\t\r\n");
    while (cursor && count < 6) {
        fields[count++] = cursor;
        cursor = strtok(NULL, "\t\r\n");
    }
    if (count == 4 && strcmp(fields[0], "interface") == 0 && client->adapters < MAX_ITEMS) {
        ADAPTER *adapter = &client->adapter[client->adapters];
        if (!parse_guid(fields[1], &adapter->info.InterfaceGuid))
            return;
        adapter->info.isState = atoi(fields[2]);
        to_utf16(adapter->info.strInterfaceDescription, fields[3], 256);
        client->interfaces.InterfaceInfo[client->adapters] = adapter->info;
        client->adapters++;
    } else if (count == 6 && strcmp(fields[0], "network") == 0 && client->adapters > 0) {
        WLAN_AVAILABLE_NETWORK_LIST *list = &client->adapter[client->adapters - 1].networks;
        WLAN_AVAILABLE_NETWORK *network;
        size_t length = strlen(fields[1]);
        if (list->dwNumberOfItems >= MAX_ITEMS)
            return;
        network = &list->Network[list->dwNumberOfItems++];
        if (length > 32)
            length = 32;
        network->dot11Ssid.uSSIDLength = (uint32_t)length;
        memcpy(network->dot11Ssid.ucSSID, fields[1], length);
        network->dot11BssType = 1;
        network->uNumberOfBssids = 1;
        network->bNetworkConnectable = 1;
        network->wlanSignalQuality = (uint32_t)atoi(fields[2]);
        network->dot11DefaultAuthAlgorithm = atoi(fields[3]);
        network->dot11DefaultCipherAlgorithm = atoi(fields[4]);
        network->bSecurityEnabled = atoi(fields[5]);
    }
}

uint32_t WlanOpenHandle(uint32_t dwClientVersion, void *pReserved, uint32_t *pdwNegotiatedVersion, void **phClientHandle)
{
    const char *path = getenv("WLANAPI_STANDIN_FILE");
    char line[1024];
    CLIENT *client;
    FILE *file;
    if (!phClientHandle || pReserved)
        return ERROR_INVALID_PARAMETER;
    if (!path || !(file = fopen(path, "r")))
        return ERROR_SERVICE_NOT_ACTIVE;
    client = calloc(1, sizeof(CLIENT));
    if (!client) {
        fclose(file);
        return ERROR_NOT_ENOUGH_MEMORY;
    }
    while (fgets(line, sizeof line, file))
        read_line(client, line);
    fclose(file);
    client->interfaces.dwNumberOfItems = (uint32_t)client->adapters;
    if (pdwNegotiatedVersion)
        *pdwNegotiatedVersion = dwClientVersion;
    *phClientHandle = client;
    return ERROR_SUCCESS;
}

/* The lists live in the client; the caller never frees them. */
uint32_t WlanEnumInterfaces(void *hClientHandle, void *pReserved, WLAN_INTERFACE_INFO_LIST **ppInterfaceList)
{
    if (!hClientHandle || pReserved || !ppInterfaceList)
        return ERROR_INVALID_PARAMETER;
    *ppInterfaceList = &((CLIENT *)hClientHandle)->interfaces;
    return ERROR_SUCCESS;
}

uint32_t WlanGetAvailableNetworkList(void *hClientHandle, const GUID *pInterfaceGuid, uint32_t dwFlags, void *pReserved,
                                     WLAN_AVAILABLE_NETWORK_LIST **ppAvailableNetworkList)
{
    CLIENT *client = hClientHandle;
    int i;
    (void)dwFlags;
    if (!client || !pInterfaceGuid || pReserved || !ppAvailableNetworkList)
        return ERROR_INVALID_PARAMETER;
    for (i = 0; i < client->adapters; i++) {
        if (memcmp(&client->adapter[i].info.InterfaceGuid, pInterfaceGuid, sizeof(GUID)) == 0) {
            *ppAvailableNetworkList = &client->adapter[i].networks;
            return ERROR_SUCCESS;
        }
    }
    return ERROR_NOT_FOUND;
}

/* WifiLibNet reads every list before it closes the handle. */
uint32_t WlanCloseHandle(void *hClientHandle, void *pReserved)
{
    if (!hClientHandle || pReserved)
        return ERROR_INVALID_PARAMETER;
    free(hClientHandle);
    return ERROR_SUCCESS;
}
