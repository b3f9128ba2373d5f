/*
 * Stand-in for Windows' setupapi.dll and user32.dll under Mono, built as libsetupapi.so and
 * libuser32.so into the test output folder. It serves the devices listed in the text file named by the
 * environment variable SETUPAPI_DEVICES, a device a line, tab-separated: interface class GUID,
 * device path, service, device description, friendly name, bus-reported description, location
 * information, hardware IDs separated by ';'. An empty field is a property the device lacks.
 * Strings are UTF-8, Mono's CharSet.Auto on Linux, and errno is the last error that Mono reads.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_DATA 13
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_NOT_FOUND 1168

#define REG_SZ 1
#define REG_MULTI_SZ 7
#define DEVPROP_TYPE_STRING 0x12
#define SPINT_ACTIVE 1
#define DBT_DEVTYP_DEVICEINTERFACE 5

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { uint32_t cbSize; GUID InterfaceClassGuid; uint32_t Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { uint32_t cbSize; GUID ClassGuid; uint32_t DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct { GUID fmtid; uint32_t pid; } DEVPROPKEY;

enum { FIELD_GUID, FIELD_PATH, FIELD_SERVICE, FIELD_DESC, FIELD_FRIENDLY, FIELD_BUSDESC, FIELD_LOCATION, FIELD_HARDWAREIDS, FIELD_COUNT };

typedef struct { char *fields[FIELD_COUNT]; } DEVICE;
typedef struct { GUID guid; size_t count; DEVICE *devices; } DEVICE_SET;

static const DEVPROPKEY DEVPKEY_Device_BusReportedDeviceDesc =
    { { 0x540b947e, 0x8b40, 0x45bc, { 0xa8, 0xa2, 0x6a, 0x0b, 0x89, 0x4c, 0xbd, 0xa2 } }, 4 };

static uintptr_t *notifications;
static size_t notification_count;
static uintptr_t last_notification;

static int parse_guid(const char *text, GUID *guid)
{
    unsigned int d[11];
    if (*text == '{')
        text++;
    if (sscanf(text, "%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x", &d[0], &d[1], &d[2], &d[3], &d[4],
               &d[5], &d[6], &d[7], &d[8], &d[9], &d[10]) != 11)
        return 0;
    guid->Data1 = d[0];
    guid->Data2 = (uint16_t)d[1];
    guid->Data3 = (uint16_t)d[2];
    for (int i = 0; i < 8; i++)
        guid->Data4[i] = (uint8_t)d[3 + i];
    return 1;
}

/* The devices of the file whose interface class is guid; no file gives an empty set. */
void *SetupDiGetClassDevs(const GUID *guid, const char *enumerator, void *parent, uint32_t flags)
{
    DEVICE_SET *set = calloc(1, sizeof *set);
    const char *name = getenv("SETUPAPI_DEVICES");
    FILE *file = name ? fopen(name, "r") : NULL;
    char line[4096];

    set->guid = *guid;
    while (file && fgets(line, sizeof line, file))
    {
        DEVICE device = { { 0 } };
        GUID device_guid;
        line[strcspn(line, "\r\n")] = '\0';
        char *field = line;

        for (int i = 0; i < FIELD_COUNT && field; i++)
        {
            char *tab = strchr(field, '\t');
            if (tab)
                *tab = '\0';
            device.fields[i] = *field ? strdup(field) : NULL;
            field = tab ? tab + 1 : NULL;
        }
        if (device.fields[FIELD_GUID] && parse_guid(device.fields[FIELD_GUID], &device_guid) &&
            memcmp(&device_guid, guid, sizeof device_guid) == 0 && device.fields[FIELD_PATH])
        {
            set->devices = realloc(set->devices, (set->count + 1) * sizeof device);
            set->devices[set->count++] = device;
        }
        else
        {
            for (int i = 0; i < FIELD_COUNT; i++)
                free(device.fields[i]);
        }
    }
    if (file)
        fclose(file);
    return set;
}

int SetupDiEnumDeviceInterfaces(DEVICE_SET *set, void *info, const GUID *guid, uint32_t index, SP_DEVICE_INTERFACE_DATA *data)
{
    if (index >= set->count)
    {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    data->InterfaceClassGuid = set->guid;
    data->Flags = SPINT_ACTIVE;
    data->Reserved = index + 1;
    return 1;
}

/* Devices are numbered from 1 in the interface data's Reserved and the device data's DevInst. */
static DEVICE *find_device(DEVICE_SET *set, uintptr_t number)
{
    if (number == 0 || number > set->count)
    {
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    return &set->devices[number - 1];
}

int SetupDiGetDeviceInterfaceDetail(DEVICE_SET *set, SP_DEVICE_INTERFACE_DATA *data, uint8_t *detail,
                                    uint32_t size, uint32_t *required, SP_DEVINFO_DATA *info)
{
    DEVICE *device = find_device(set, data->Reserved);
    if (!device)
        return 0;
    uint32_t need = 4 + (uint32_t)strlen(device->fields[FIELD_PATH]) + 1;
    if (required)
        *required = need;
    if (!detail || size < need)
    {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    strcpy((char *)detail + 4, device->fields[FIELD_PATH]);
    if (info)
    {
        memset(&info->ClassGuid, 0, sizeof info->ClassGuid);
        info->DevInst = (uint32_t)data->Reserved;
        info->Reserved = data->Reserved;
    }
    return 1;
}

/* Copies value, or for REG_MULTI_SZ its ';'-separated list ending in two NULs, into buffer. */
static int copy_value(const char *value, uint32_t type, uint8_t *buffer, uint32_t size, uint32_t *required)
{
    uint32_t need = (uint32_t)strlen(value) + (type == REG_MULTI_SZ ? 2 : 1);
    if (required)
        *required = need;
    if (!buffer || size < need)
    {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memcpy(buffer, value, need - 1);
    buffer[need - 1] = '\0';
    for (uint32_t i = 0; type == REG_MULTI_SZ && i < need; i++)
        if (buffer[i] == ';')
            buffer[i] = '\0';
    return 1;
}

int SetupDiGetDeviceRegistryProperty(DEVICE_SET *set, SP_DEVINFO_DATA *info, uint32_t property,
                                     uint32_t *type, uint8_t *buffer, uint32_t size, uint32_t *required)
{
    static const int fields[] = { FIELD_DESC, FIELD_HARDWAREIDS, -1, -1, FIELD_SERVICE, -1, -1, -1,
                                  -1, -1, -1, -1, FIELD_FRIENDLY, FIELD_LOCATION };
    DEVICE *device = find_device(set, info->DevInst);
    if (!device)
        return 0;
    if (property >= sizeof fields / sizeof fields[0] || fields[property] < 0 || !device->fields[fields[property]])
    {
        errno = ERROR_INVALID_DATA;
        return 0;
    }
    if (type)
        *type = property == 1 ? REG_MULTI_SZ : REG_SZ;
    return copy_value(device->fields[fields[property]], property == 1 ? REG_MULTI_SZ : REG_SZ, buffer, size, required);
}

int SetupDiGetDeviceProperty(DEVICE_SET *set, SP_DEVINFO_DATA *info, DEVPROPKEY key, uint32_t *type,
                             uint8_t *buffer, int32_t size, int32_t *required, uint32_t flags)
{
    DEVICE *device = find_device(set, info->DevInst);
    if (!device)
        return 0;
    if (memcmp(&key, &DEVPKEY_Device_BusReportedDeviceDesc, sizeof key) != 0 || !device->fields[FIELD_BUSDESC])
    {
        errno = ERROR_NOT_FOUND;
        return 0;
    }
    *type = DEVPROP_TYPE_STRING;
    return copy_value(device->fields[FIELD_BUSDESC], REG_SZ, buffer, size < 0 ? 0 : (uint32_t)size, (uint32_t *)required);
}

int SetupDiDestroyDeviceInfoList(DEVICE_SET *set)
{
    for (size_t d = 0; d < set->count; d++)
        for (int i = 0; i < FIELD_COUNT; i++)
            free(set->devices[d].fields[i]);
    free(set->devices);
    free(set);
    return 1;
}

/* A new handle for a device-interface filter, else NULL with ERROR_INVALID_DATA. */
void *RegisterDeviceNotification(void *recipient, const uint32_t *filter, uint32_t flags)
{
    if (!filter || filter[1] != DBT_DEVTYP_DEVICEINTERFACE)
    {
        errno = ERROR_INVALID_DATA;
        return NULL;
    }
    uintptr_t *grown = realloc(notifications, (notification_count + 1) * sizeof *notifications);
    if (!grown)
    {
        errno = ERROR_NOT_ENOUGH_MEMORY;
        return NULL;
    }
    notifications = grown;
    notifications[notification_count++] = ++last_notification;
    return (void *)last_notification;
}

int UnregisterDeviceNotification(void *handle)
{
    for (size_t i = 0; i < notification_count; i++)
    {
        if (notifications[i] == (uintptr_t)handle)
        {
            notifications[i] = notifications[--notification_count];
            return 1;
        }
    }
    errno = ERROR_INVALID_HANDLE;
    return 0;
}
