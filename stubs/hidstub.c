/*
 * Stand-in for Windows' HID stack (setupapi.dll, hid.dll, kernel32.dll) and a Razer
 * DeathAdder Chroma, for running DeathAdderDPI.exe under Mono where neither exists.
 * It exports the entry points that src/Native.cs declares, as Mono looks them up on
 * Linux, and answers them as Windows would. Failures put the Win32 error code in errno,
 * where Mono's Marshal.GetLastWin32Error reads it.
 *
 * What is plugged in comes from the text file named by DEATHADDER_MOUSE (see
 * stubs/mouse.txt); unset, or with no interface in it, no mouse is plugged in:
 *   interface <path> <vid hex> <pid hex> <feature report bytes> [noaccess]
 *   firmware <major>.<minor>
 *   serial <up to 22 characters>
 *   dpi <x> <y>
 * The file is read again on every call, so editing it plugs and unplugs the mouse.
 * A DPI set with storage 0x01 is written back into it; storage 0x00 sets a slot that
 * lives as long as the process.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_INVALID_FUNCTION 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_DEVICE_NOT_CONNECTED 1167
#define ERROR_INVALID_USER_BUFFER 1784

#define HIDP_STATUS_SUCCESS 0x00110000
#define HIDP_STATUS_INVALID_PREPARSED_DATA 0xC0110001u

#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)
#define MAX_INTERFACES 16
#define MAX_PATH_CHARS 256
#define PACKET 90

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

typedef struct {
    uint32_t cbSize;
    GUID InterfaceClassGuid;
    uint32_t Flags;
    uintptr_t Reserved;
} SP_DEVICE_INTERFACE_DATA;

typedef struct {
    uint32_t Size;
    uint16_t VendorID, ProductID, VersionNumber;
} HIDD_ATTRIBUTES;

struct iface {
    char path[MAX_PATH_CHARS];
    unsigned vid, pid, feature;
    int noaccess;
};

struct mouse {
    struct iface ifaces[MAX_INTERFACES];
    int count;
    unsigned major, minor;
    char serial[23];
    int dpi_x, dpi_y;
};

static const GUID hid_guid = { 0x4D1E55B2, 0xF16F, 0x11CF, { 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };

/* Handles that CreateFile gave out, far above any descriptor of Mono's own. Mono closes them
 * without telling us, so the last 256 are kept. */
#define HANDLE_BASE 0x10000
static struct { intptr_t handle; char path[MAX_PATH_CHARS]; int readwrite; } handles[256];
static intptr_t handle_count;

static unsigned char reply[PACKET];
static int volatile_x = -1, volatile_y = -1;

static int fail(int code)
{
    errno = code;
    return 0;
}

static void load(struct mouse *m)
{
    memset(m, 0, sizeof *m);
    const char *name = getenv("DEATHADDER_MOUSE");
    FILE *file = name ? fopen(name, "r") : NULL;
    if (!file) return;
    char line[512];
    while (fgets(line, sizeof line, file)) {
        struct iface *i = &m->ifaces[m->count];
        char access[16] = "";
        if (m->count < MAX_INTERFACES &&
            sscanf(line, "interface %255s %x %x %u %15s", i->path, &i->vid, &i->pid, &i->feature, access) >= 4) {
            i->noaccess = strcmp(access, "noaccess") == 0;
            m->count++;
        }
        sscanf(line, "firmware %u.%u", &m->major, &m->minor);
        sscanf(line, "serial %22s", m->serial);
        sscanf(line, "dpi %d %d", &m->dpi_x, &m->dpi_y);
    }
    fclose(file);
}

static void store_dpi(int x, int y)
{
    const char *name = getenv("DEATHADDER_MOUSE");
    FILE *file = fopen(name, "r");
    if (!file) return;
    char *text = NULL;
    size_t size = 0;
    FILE *copy = open_memstream(&text, &size);
    char line[512];
    while (fgets(line, sizeof line, file))
        if (strncmp(line, "dpi ", 4) != 0) fputs(line, copy);
    fclose(file);
    fprintf(copy, "dpi %d %d\n", x, y);
    fclose(copy);
    file = fopen(name, "w");
    if (file) {
        fputs(text, file);
        fclose(file);
    }
    free(text);
}

static struct iface *find(struct mouse *m, const char *path)
{
    for (int i = 0; i < m->count; i++)
        if (strcasecmp(m->ifaces[i].path, path) == 0) return &m->ifaces[i];
    return NULL;
}

/* The interface behind a handle, if the handle is one of ours and the mouse is still there. */
static struct iface *opened(void *handle, struct mouse *m, int *readwrite)
{
    intptr_t slot = ((intptr_t)handle - HANDLE_BASE) % 256;
    if (slot < 0 || handles[slot].handle != (intptr_t)handle) return fail(ERROR_INVALID_HANDLE), NULL;
    load(m);
    struct iface *i = find(m, handles[slot].path);
    if (!i) return fail(ERROR_DEVICE_NOT_CONNECTED), NULL;
    if (readwrite) *readwrite = handles[slot].readwrite;
    return i;
}

/* ---- kernel32.dll ---------------------------------------------------- */

int AttachConsole(int process_id)
{
    (void)process_id;
    return fail(ERROR_INVALID_HANDLE); /* no parent console */
}

void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security,
                  uint32_t disposition, uint32_t flags, void *template_file)
{
    (void)share; (void)security; (void)disposition; (void)flags; (void)template_file;
    char path[MAX_PATH_CHARS];
    size_t n = 0;
    for (; name[n] && n < sizeof path - 1; n++) path[n] = name[n] < 128 ? (char)name[n] : '?';
    path[n] = 0;

    struct mouse m;
    load(&m);
    struct iface *i = find(&m, path);
    if (!i) return fail(ERROR_FILE_NOT_FOUND), INVALID_HANDLE_VALUE;
    if (access != 0 && i->noaccess) return fail(ERROR_ACCESS_DENIED), INVALID_HANDLE_VALUE;
    intptr_t slot = handle_count % 256;
    handles[slot].handle = HANDLE_BASE + handle_count++;
    strcpy(handles[slot].path, i->path);
    handles[slot].readwrite = access != 0;
    return (void *)handles[slot].handle;
}

/* ---- setupapi.dll ---------------------------------------------------- */

/* A device information set: the paths plugged in when it was made. */
struct devinfo { int count; char paths[MAX_INTERFACES][MAX_PATH_CHARS]; };

void *SetupDiGetClassDevsW(const GUID *class_guid, void *enumerator, void *parent, uint32_t flags)
{
    (void)class_guid; (void)enumerator; (void)parent; (void)flags;
    struct mouse m;
    load(&m);
    struct devinfo *set = calloc(1, sizeof *set);
    for (; set->count < m.count; set->count++) strcpy(set->paths[set->count], m.ifaces[set->count].path);
    return set;
}

int SetupDiEnumDeviceInterfaces(void *set, void *device, const GUID *guid, uint32_t index,
                                SP_DEVICE_INTERFACE_DATA *data)
{
    (void)device;
    struct devinfo *info = set;
    if (data->cbSize != sizeof *data) return fail(ERROR_INVALID_USER_BUFFER);
    if (index >= (uint32_t)info->count) return fail(ERROR_NO_MORE_ITEMS);
    data->InterfaceClassGuid = *guid;
    data->Flags = 1; /* SPINT_ACTIVE */
    data->Reserved = index + 1;
    return 1;
}

int SetupDiGetDeviceInterfaceDetailW(void *set, SP_DEVICE_INTERFACE_DATA *data, void *detail,
                                     uint32_t size, uint32_t *required, void *device)
{
    (void)device;
    struct devinfo *info = set;
    if (data->Reserved < 1 || data->Reserved > (uintptr_t)info->count) return fail(ERROR_INVALID_PARAMETER);
    const char *path = info->paths[data->Reserved - 1];
    uint32_t needed = 4 + 2 * (uint32_t)(strlen(path) + 1);
    if (required) *required = needed;
    if (!detail) return fail(size ? ERROR_INVALID_USER_BUFFER : ERROR_INSUFFICIENT_BUFFER);
    /* cbSize is that of SP_DEVICE_INTERFACE_DETAIL_DATA_W: 8 on x64, 6 on x86 */
    if (*(uint32_t *)detail != (sizeof(void *) == 8 ? 8 : 6)) return fail(ERROR_INVALID_USER_BUFFER);
    if (size < needed) return fail(ERROR_INSUFFICIENT_BUFFER);
    uint16_t *out = (uint16_t *)((char *)detail + 4);
    for (size_t n = 0; n <= strlen(path); n++) out[n] = (unsigned char)path[n];
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
    free(set);
    return 1;
}

/* ---- hid.dll --------------------------------------------------------- */

void HidD_GetHidGuid(GUID *guid)
{
    *guid = hid_guid;
}

unsigned char HidD_GetAttributes(void *handle, HIDD_ATTRIBUTES *attributes)
{
    struct mouse m;
    struct iface *i = opened(handle, &m, NULL);
    if (!i) return 0;
    attributes->VendorID = (uint16_t)i->vid;
    attributes->ProductID = (uint16_t)i->pid;
    attributes->VersionNumber = 0x0200;
    return 1;
}

struct preparsed { uint32_t magic; uint16_t feature; };

unsigned char HidD_GetPreparsedData(void *handle, struct preparsed **data)
{
    struct mouse m;
    struct iface *i = opened(handle, &m, NULL);
    if (!i) return 0;
    *data = malloc(sizeof **data);
    (*data)->magic = 0x50444948; /* "HIDP" */
    (*data)->feature = (uint16_t)i->feature;
    return 1;
}

unsigned char HidD_FreePreparsedData(struct preparsed *data)
{
    if (!data || data->magic != 0x50444948) return fail(ERROR_INVALID_PARAMETER);
    data->magic = 0;
    free(data);
    return 1;
}

uint32_t HidP_GetCaps(const struct preparsed *data, unsigned char caps[64])
{
    if (!data || data->magic != 0x50444948) return HIDP_STATUS_INVALID_PREPARSED_DATA;
    memset(caps, 0, 64);
    caps[8] = (unsigned char)(data->feature & 0xFF); /* FeatureReportByteLength */
    caps[9] = (unsigned char)(data->feature >> 8);
    return HIDP_STATUS_SUCCESS;
}

/* Checks a feature report as Windows would before it reaches the mouse. */
static struct iface *feature_target(void *handle, struct mouse *m, const unsigned char *buffer, int length)
{
    int readwrite;
    struct iface *i = opened(handle, m, &readwrite);
    if (!i) return NULL;
    if (!readwrite) return fail(ERROR_ACCESS_DENIED), NULL;
    if (i->feature == 0) return fail(ERROR_INVALID_FUNCTION), NULL;
    /* the mouse speaks only through the 91-byte report: report id 0 and the 90-byte packet */
    if (length != (int)i->feature || length != 1 + PACKET || buffer[0] != 0) return fail(ERROR_INVALID_PARAMETER), NULL;
    return i;
}

static unsigned char checksum(const unsigned char *packet)
{
    unsigned char crc = 0;
    for (int i = 2; i < 88; i++) crc ^= packet[i];
    return crc;
}

/* The mouse's side: status, transaction id, data size, class, id, arguments from byte 8. */
static void answer(const unsigned char *request, struct mouse *m)
{
    memcpy(reply, request, PACKET);
    unsigned char command_class = request[6], id = request[7];
    if (volatile_x < 0) { volatile_x = m->dpi_x; volatile_y = m->dpi_y; }

    reply[0] = 0x02;
    if (checksum(request) != request[88]) {
        reply[0] = 0x03;
    } else if (command_class == 0x00 && id == 0x81) {
        reply[8] = (unsigned char)m->major;
        reply[9] = (unsigned char)m->minor;
    } else if (command_class == 0x00 && id == 0x82) {
        memset(reply + 8, 0, 22);
        memcpy(reply + 8, m->serial, strlen(m->serial));
    } else if (command_class == 0x04 && id == 0x85) {
        int x = request[8] == 0x01 ? m->dpi_x : volatile_x, y = request[8] == 0x01 ? m->dpi_y : volatile_y;
        reply[9] = (unsigned char)(x >> 8); reply[10] = (unsigned char)x;
        reply[11] = (unsigned char)(y >> 8); reply[12] = (unsigned char)y;
    } else if (command_class == 0x04 && id == 0x05) {
        volatile_x = (request[9] << 8) | request[10];
        volatile_y = (request[11] << 8) | request[12];
        if (request[8] == 0x01) store_dpi(volatile_x, volatile_y);
    } else {
        reply[0] = 0x05;
    }
    reply[88] = checksum(reply);
}

unsigned char HidD_SetFeature(void *handle, const unsigned char *buffer, int length)
{
    struct mouse m;
    if (!feature_target(handle, &m, buffer, length)) return 0;
    answer(buffer + 1, &m);
    return 1;
}

unsigned char HidD_GetFeature(void *handle, unsigned char *buffer, int length)
{
    struct mouse m;
    if (!feature_target(handle, &m, buffer, length)) return 0;
    memcpy(buffer + 1, reply, PACKET);
    return 1;
}
