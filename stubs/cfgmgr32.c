/*
 * A stand-in for Windows' cfgmgr32.dll, loaded as cfgmgr32.dll.so on Linux: the entry points the
 * Devices library calls, with Windows' signatures and result codes, over the device tree in the
 * file that CFGMGR32_DEVICES names (see devices.txt). Removal changes only this process's copy.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t WCHAR;
typedef uint32_t ULONG, DEVINST, CONFIGRET;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { GUID fmtid; ULONG pid; } DEVPROPKEY;

enum
{
    CR_SUCCESS = 0x00, CR_INVALID_DEVNODE = 0x05, CR_NO_SUCH_DEVNODE = 0x0D, CR_FAILURE = 0x13,
    CR_REMOVE_VETOED = 0x17, CR_BUFFER_SMALL = 0x1A, CR_NO_SUCH_VALUE = 0x25
};
enum { CM_GETIDLIST_FILTER_CLASS = 0x200 };
enum { TYPE_UINT32 = 0x07, TYPE_GUID = 0x0D, TYPE_BOOLEAN = 0x11, TYPE_STRING = 0x12, TYPE_STRING_LIST = 0x2012 };

#define MAX_DEVICES 64
#define MAX_PROPERTIES 24
#define MAX_INTERFACES 4
#define MAX_TEXT 256

struct property { DEVPROPKEY key; ULONG type, size; uint8_t value[2 * MAX_TEXT + 2]; };
struct interface { GUID class; char path[MAX_TEXT]; };
struct device
{
    char id[MAX_TEXT], veto_name[MAX_TEXT];
    int parent, removed, veto_type, property_count, interface_count;
    struct property properties[MAX_PROPERTIES];
    struct interface interfaces[MAX_INTERFACES];
};

static const DEVPROPKEY class_guid_key = { { 0xa45c254e, 0xdf1c, 0x4efd, { 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0 } }, 10 };

static struct device devices[MAX_DEVICES];
static int device_count = -1; /* -1 until the file is read; 0 when it could not be */

/* Reads a GUID, braces optional, case ignored. */
static int parse_guid(const char *text, GUID *guid)
{
    uint8_t *d = guid->Data4;
    return sscanf(text + (*text == '{'), "%8x-%4hx-%4hx-%2hhx%2hhx-%2hhx%2hhx%2hhx%2hhx%2hhx%2hhx", &guid->Data1,
                  &guid->Data2, &guid->Data3, &d[0], &d[1], &d[2], &d[3], &d[4], &d[5], &d[6], &d[7]) == 11;
}

/* Appends text and its null to a UTF-16 list, writing only what fits in length characters. */
static void append(const char *text, WCHAR *list, ULONG length, ULONG *used)
{
    do
    {
        if (list && *used < length)
        {
            list[*used] = (unsigned char)*text;
        }
        (*used)++;
    } while (*text++);
}

/* The index of the present device with that ID, case ignored, or -1. */
static int find(const char *id)
{
    for (int i = 0; i < device_count; i++)
    {
        if (!devices[i].removed && !strcasecmp(devices[i].id, id))
        {
            return i;
        }
    }
    return -1;
}

static void narrow(const WCHAR *text, char *out)
{
    int i = 0;
    for (; text && text[i] && i < MAX_TEXT - 1; i++)
    {
        out[i] = (char)text[i];
    }
    out[i] = 0;
}

static int add_property(struct device *device, const char *fmtid, ULONG pid, const char *type, const char *value)
{
    if (device->property_count == MAX_PROPERTIES || strlen(value) >= MAX_TEXT)
    {
        return 0;
    }
    struct property *property = &device->properties[device->property_count++];
    property->key.pid = pid;
    WCHAR *text = (WCHAR *)property->value;
    if (!strcmp(type, "string") || !strcmp(type, "list"))
    {
        property->type = strcmp(type, "list") ? TYPE_STRING : TYPE_STRING_LIST;
        append(value, text, MAX_TEXT, &property->size);
        if (property->type == TYPE_STRING_LIST)
        {
            /* A list's strings are separated by ';' in the file, and by nulls, two at its end, here. */
            for (ULONG i = 0; i < property->size; i++)
            {
                text[i] = text[i] == ';' ? 0 : text[i];
            }
            text[property->size++] = 0;
        }
        property->size *= sizeof(WCHAR);
    }
    else if (!strcmp(type, "guid"))
    {
        property->type = TYPE_GUID;
        property->size = sizeof(GUID);
        if (!parse_guid(value, (GUID *)property->value))
        {
            return 0;
        }
    }
    else if (!strcmp(type, "uint32"))
    {
        property->type = TYPE_UINT32;
        property->size = sizeof(ULONG);
        *(ULONG *)property->value = strtoul(value, NULL, 0);
    }
    else if (!strcmp(type, "boolean"))
    {
        property->type = TYPE_BOOLEAN;
        property->size = 1;
        property->value[0] = strcmp(value, "true") ? 0x00 : 0xFF;
    }
    else
    {
        return 0;
    }
    return parse_guid(fmtid, &property->key.fmtid);
}

/* Reads one line of the tree file into the devices; returns 0 when it is not understood. */
static int parse_line(const char *line)
{
    char word[16], first[MAX_TEXT], second[MAX_TEXT];
    unsigned int number;
    int rest = 0;
    struct device *device = &devices[device_count];
    if (sscanf(line, "%15s", word) != 1 || word[0] == '#')
    {
        return 1;
    }
    if (!strcmp(word, "device") && device_count < MAX_DEVICES)
    {
        /* A parent comes before its children; the root, first, has none. */
        int fields = sscanf(line, "device %255s %255s", device->id, second);
        device->parent = fields == 2 ? find(second) : -1;
        device->veto_type = -1;
        device_count++;
        return fields > 0 && add_property(device, "78c34fc8-104a-4aca-9ea4-524d52996e57", 256, "string", device->id);
    }
    if (device_count == 0)
    {
        return 0;
    }
    device--;
    if (!strcmp(word, "property") && sscanf(line, "property %63s %u %15s %n", first, &number, second, &rest) == 3 && rest)
    {
        return add_property(device, first, number, second, line + rest);
    }
    if (!strcmp(word, "interface") && sscanf(line, "interface %63s %255s", first, second) == 2 &&
        device->interface_count < MAX_INTERFACES)
    {
        strcpy(device->interfaces[device->interface_count].path, second);
        return parse_guid(first, &device->interfaces[device->interface_count++].class);
    }
    if (!strcmp(word, "veto") && sscanf(line, "veto %u %n", &number, &rest) == 1 && rest && strlen(line + rest) < MAX_TEXT)
    {
        device->veto_type = number;
        strcpy(device->veto_name, line + rest);
        return 1;
    }
    return 0;
}

/* Reads the tree once; a file that is missing or not understood serves no tree at all. */
static int load(void)
{
    if (device_count >= 0)
    {
        return device_count > 0;
    }
    device_count = 0;
    const char *path = getenv("CFGMGR32_DEVICES");
    FILE *file = path ? fopen(path, "r") : NULL;
    if (!file)
    {
        fprintf(stderr, "cfgmgr32 stand-in: CFGMGR32_DEVICES names no readable device tree file\n");
        return 0;
    }
    char line[4 * MAX_TEXT];
    for (int number = 1; fgets(line, sizeof line, file); number++)
    {
        line[strcspn(line, "\r\n")] = 0;
        if (!parse_line(line))
        {
            fprintf(stderr, "cfgmgr32 stand-in: %s, line %d: not understood\n", path, number);
            device_count = 0;
            break;
        }
    }
    fclose(file);
    return device_count > 0;
}

/* The device a handle names, or the CR that says why there is none. */
static CONFIGRET lookup(DEVINST devInst, struct device **device)
{
    if (!load())
    {
        return CR_FAILURE;
    }
    if (devInst < 1 || devInst > (DEVINST)device_count)
    {
        return CR_INVALID_DEVNODE;
    }
    *device = &devices[devInst - 1];
    return (*device)->removed ? CR_NO_SUCH_DEVNODE : CR_SUCCESS;
}

static struct property *find_property(struct device *device, const DEVPROPKEY *key)
{
    for (int i = 0; i < device->property_count; i++)
    {
        if (!memcmp(&device->properties[i].key, key, sizeof *key))
        {
            return &device->properties[i];
        }
    }
    return NULL;
}

/* Handles are indexes plus one, so that no device has the handle 0; no ID locates the root. */
CONFIGRET CM_Locate_DevNodeW(DEVINST *devInst, WCHAR *deviceID, ULONG flags)
{
    char id[MAX_TEXT];
    if (!load())
    {
        return CR_FAILURE;
    }
    narrow(deviceID, id);
    int index = id[0] ? find(id) : 0;
    if (index < 0)
    {
        return CR_NO_SUCH_DEVNODE;
    }
    *devInst = index + 1;
    return CR_SUCCESS;
}

/* Lists the present devices, with CLASS only those whose ClassGuid is the filter's; the length
   needed, in characters, goes to used. */
static CONFIGRET id_list(const WCHAR *filter, ULONG flags, WCHAR *list, ULONG length, ULONG *used)
{
    char text[MAX_TEXT];
    GUID class = { 0 };
    if (!load())
    {
        return CR_FAILURE;
    }
    *used = 0;
    narrow(filter, text);
    parse_guid(text, &class);
    for (int i = 0; i < device_count; i++)
    {
        struct property *property = find_property(&devices[i], &class_guid_key);
        if (devices[i].removed || ((flags & CM_GETIDLIST_FILTER_CLASS) &&
                                   (!property || memcmp(property->value, &class, sizeof class))))
        {
            continue;
        }
        append(devices[i].id, list, length, used);
    }
    append("", list, length, used);
    return CR_SUCCESS;
}

CONFIGRET CM_Get_Device_ID_List_SizeW(ULONG *length, const WCHAR *filter, ULONG flags)
{
    return id_list(filter, flags, NULL, 0, length);
}

CONFIGRET CM_Get_Device_ID_ListW(const WCHAR *filter, WCHAR *list, ULONG length, ULONG flags)
{
    ULONG used;
    CONFIGRET cr = id_list(filter, flags, list, length, &used);
    return cr == CR_SUCCESS && used > length ? CR_BUFFER_SMALL : cr;
}

CONFIGRET CM_Get_DevNode_PropertyW(DEVINST devInst, const DEVPROPKEY *key, ULONG *type, uint8_t *buffer, ULONG *size, ULONG flags)
{
    struct device *device;
    CONFIGRET cr = lookup(devInst, &device);
    if (cr != CR_SUCCESS)
    {
        return cr;
    }
    struct property *property = find_property(device, key);
    if (!property)
    {
        return CR_NO_SUCH_VALUE;
    }
    ULONG room = *size;
    *type = property->type;
    *size = property->size;
    if (!buffer || room < property->size)
    {
        return CR_BUFFER_SMALL;
    }
    memcpy(buffer, property->value, property->size);
    return CR_SUCCESS;
}

/* The first present device from index start on whose parent is that index, as a handle. */
static CONFIGRET next_child(DEVINST *found, int parent, int start)
{
    for (int i = start; i < device_count; i++)
    {
        if (!devices[i].removed && devices[i].parent == parent)
        {
            *found = i + 1;
            return CR_SUCCESS;
        }
    }
    return CR_NO_SUCH_DEVNODE;
}

CONFIGRET CM_Get_Child(DEVINST *child, DEVINST devInst, ULONG flags)
{
    struct device *device;
    CONFIGRET cr = lookup(devInst, &device);
    return cr != CR_SUCCESS ? cr : next_child(child, devInst - 1, 0);
}

CONFIGRET CM_Get_Sibling(DEVINST *sibling, DEVINST devInst, ULONG flags)
{
    struct device *device;
    CONFIGRET cr = lookup(devInst, &device);
    return cr != CR_SUCCESS ? cr : next_child(sibling, device->parent, devInst);
}

CONFIGRET CM_Get_Parent(DEVINST *parent, DEVINST devInst, ULONG flags)
{
    struct device *device;
    CONFIGRET cr = lookup(devInst, &device);
    if (cr != CR_SUCCESS)
    {
        return cr;
    }
    if (device->parent < 0)
    {
        return CR_NO_SUCH_DEVNODE;
    }
    *parent = device->parent + 1;
    return CR_SUCCESS;
}

static int in_subtree(int index, int top)
{
    for (; index >= 0; index = devices[index].parent)
    {
        if (index == top)
        {
            return 1;
        }
    }
    return 0;
}

/* Removes the subtree under devInst, unless a device in it carries a veto: then nothing leaves
   the tree and the first such veto is handed back. An eject does the same. */
CONFIGRET CM_Query_And_Remove_SubTreeW(DEVINST devInst, int *vetoType, WCHAR *vetoName, ULONG nameLength, ULONG flags)
{
    struct device *device;
    CONFIGRET cr = lookup(devInst, &device);
    if (cr != CR_SUCCESS)
    {
        return cr;
    }
    for (int i = 0; i < device_count; i++)
    {
        if (!devices[i].removed && devices[i].veto_type >= 0 && in_subtree(i, devInst - 1))
        {
            ULONG used = 0;
            *vetoType = devices[i].veto_type;
            append(devices[i].veto_name, vetoName, nameLength, &used);
            if (used > nameLength)
            {
                vetoName[nameLength - 1] = 0;
            }
            return CR_REMOVE_VETOED;
        }
    }
    for (int i = 0; i < device_count; i++)
    {
        devices[i].removed |= in_subtree(i, devInst - 1);
    }
    return CR_SUCCESS;
}

CONFIGRET CM_Request_Device_EjectW(DEVINST devInst, int *vetoType, WCHAR *vetoName, ULONG nameLength, ULONG flags)
{
    return CM_Query_And_Remove_SubTreeW(devInst, vetoType, vetoName, nameLength, flags);
}

/* Lists the paths of the device's interfaces of that class; the length needed, in characters,
   goes to used. */
static CONFIGRET interface_list(const GUID *class, const WCHAR *deviceID, WCHAR *list, ULONG length, ULONG *used)
{
    char id[MAX_TEXT];
    int index;
    if (!load())
    {
        return CR_FAILURE;
    }
    narrow(deviceID, id);
    if ((index = find(id)) < 0)
    {
        return CR_NO_SUCH_DEVNODE;
    }
    *used = 0;
    for (int k = 0; k < devices[index].interface_count; k++)
    {
        if (!memcmp(&devices[index].interfaces[k].class, class, sizeof *class))
        {
            append(devices[index].interfaces[k].path, list, length, used);
        }
    }
    append("", list, length, used);
    return CR_SUCCESS;
}

CONFIGRET CM_Get_Device_Interface_List_SizeW(ULONG *length, GUID *interfaceClass, WCHAR *deviceID, ULONG flags)
{
    return interface_list(interfaceClass, deviceID, NULL, 0, length);
}

CONFIGRET CM_Get_Device_Interface_ListW(GUID *interfaceClass, WCHAR *deviceID, WCHAR *list, ULONG length, ULONG flags)
{
    ULONG used;
    CONFIGRET cr = interface_list(interfaceClass, deviceID, list, length, &used);
    return cr == CR_SUCCESS && used > length ? CR_BUFFER_SMALL : cr;
}
