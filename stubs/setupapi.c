/*
 * Stand-in for Windows' setupapi.dll and newdev.dll, which these machines lack: it is not Windows'
 * code, only the fourteen functions LoopbackDevice imports, doing their documented work on a plain
 * device list. Built into libsetupapi.so and libnewdev.so, which Mono loads for the two DLL names.
 * Strings cross the boundary as UTF-16 units; a failure returns 0 with the Win32 error in errno,
 * where Marshal.GetLastWin32Error reads it. The device list is DEVICES in the current directory,
 * whose top lines (HEADER) say its format.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define DEVICES "devices.txt"
#define HEADER "# Device list of the setupapi stand-in, one device a line, fields separated by tabs:\n" \
    "# instance id, class GUID, hardware ids (comma-separated, empty for none),\n" \
    "# friendly name (empty for none), driver installed (1 or 0).\n"

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_DATA 13
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INVALID_USER_BUFFER 1784
#define ERROR_DEVINST_ALREADY_EXISTS ((int)0xE0000207)
#define ERROR_NO_SUCH_DEVINST ((int)0xE000020B)
#define SPDRP_HARDWAREID 1
#define SPDRP_FRIENDLYNAME 12
#define REG_SZ 1
#define REG_MULTI_SZ 7
#define DICD_GENERATE_ID 1
#define DIF_REMOVE 5
#define DIF_REGISTERDEVICE 25
#define DI_REMOVEDEVICE_CONFIGSPECIFIC 2

typedef uint16_t unit;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { uint32_t cbSize; GUID ClassGuid; uint32_t DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct { uint32_t cbSize, InstallFunction; } SP_CLASSINSTALL_HEADER;
typedef struct { SP_CLASSINSTALL_HEADER ClassInstallHeader; uint32_t Scope, HwProfile; } SP_REMOVEDEVICE_PARAMS;
typedef struct {
    uint32_t cbSize, Flags, FlagsEx;
    void *hwndParent, *InstallMsgHandler, *InstallMsgHandlerContext, *FileQueue;
    uintptr_t ClassInstallReserved;
    uint32_t Reserved;
    unit DriverPath[260];
} SP_DEVINSTALL_PARAMS_W;

/* A device as the list stores it, plus what only its element in a set knows: whether it is
 * stored (registered) yet, and the removal scope handed to SetupDiSetClassInstallParamsW. */
typedef struct {
    char id[256], hardware[1024], name[512];
    GUID cls;
    int installed, stored, scope;
} device;
typedef struct { GUID cls; int count; device *items; } device_set;

static int fail(int code)
{
    errno = code;
    return 0;
}

static void to_utf8(const unit *s, size_t n, char *out, size_t cap)
{
    size_t o = 0;
    for (size_t i = 0; i < n && s[i] && o + 5 < cap; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = 0xC0 | c >> 6; out[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[o++] = 0xE0 | c >> 12; out[o++] = 0x80 | (c >> 6 & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
        else { out[o++] = 0xF0 | c >> 18; out[o++] = 0x80 | (c >> 12 & 0x3F); out[o++] = 0x80 | (c >> 6 & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
    }
    out[o] = 0;
}

/* Writes s with its terminating null and returns the units written, null included. */
static size_t to_utf16(const char *s, unit *out)
{
    size_t o = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        while (more-- && *p) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; out[o++] = 0xD800 + (c >> 10); c = 0xDC00 + (c & 0x3FF); }
        out[o++] = (unit)c;
    }
    out[o++] = 0;
    return o;
}

static void format_guid(const GUID *g, char *out)
{
    sprintf(out, "{%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x}", g->Data1, g->Data2, g->Data3,
        g->Data4[0], g->Data4[1], g->Data4[2], g->Data4[3], g->Data4[4], g->Data4[5], g->Data4[6], g->Data4[7]);
}

static int parse_guid(const char *s, GUID *g)
{
    unsigned int d[11];
    if (sscanf(s, "{%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x}", &d[0], &d[1], &d[2], &d[3], &d[4], &d[5],
            &d[6], &d[7], &d[8], &d[9], &d[10]) != 11) return 0;
    g->Data1 = d[0]; g->Data2 = (uint16_t)d[1]; g->Data3 = (uint16_t)d[2];
    for (int i = 0; i < 8; i++) g->Data4[i] = (uint8_t)d[3 + i];
    return 1;
}

/* Reads every stored device; a missing list is an empty one. */
static device *load(int *count)
{
    device *all = NULL;
    char line[2048];
    *count = 0;
    FILE *f = fopen(DEVICES, "r");
    if (!f) return NULL;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (line[0] == '#' || line[0] == 0) continue;
        char *field[5] = { line, "", "", "", "0" };
        for (int i = 1; i < 5; i++) {
            char *tab = strchr(field[i - 1], '\t');
            if (!tab) break;
            *tab = 0;
            field[i] = tab + 1;
        }
        all = realloc(all, (*count + 1) * sizeof *all);
        device *d = &all[(*count)++];
        memset(d, 0, sizeof *d);
        snprintf(d->id, sizeof d->id, "%s", field[0]);
        parse_guid(field[1], &d->cls);
        snprintf(d->hardware, sizeof d->hardware, "%s", field[2]);
        snprintf(d->name, sizeof d->name, "%s", field[3]);
        d->installed = atoi(field[4]);
        d->stored = 1;
    }
    fclose(f);
    return all;
}

static device *find(device *all, int count, const char *id)
{
    for (int i = 0; i < count; i++)
        if (strcasecmp(all[i].id, id) == 0) return &all[i];
    return NULL;
}

static void write_line(FILE *f, const device *d)
{
    char cls[40];
    format_guid(&d->cls, cls);
    fprintf(f, "%s\t%s\t%s\t%s\t%d\n", d->id, cls, d->hardware, d->name, d->installed);
}

/* Writes d over its stored line, or appends it; with drop, deletes that line instead. */
static void store(const device *d, int drop)
{
    int count;
    device *all = load(&count);
    device *old = find(all, count, d->id);
    FILE *f = fopen(DEVICES, "w");
    if (f) {
        fputs(HEADER, f);
        for (int i = 0; i < count; i++)
            if (&all[i] != old) write_line(f, &all[i]);
            else if (!drop) write_line(f, d);
        if (!old && !drop) write_line(f, d);
        fclose(f);
    }
    free(all);
}

static device_set *new_set(const GUID *cls)
{
    device_set *set = calloc(1, sizeof *set);
    if (cls) set->cls = *cls;
    return set;
}

/* Fills info for the element at index in set. */
static void describe(const device_set *set, uint32_t index, SP_DEVINFO_DATA *info)
{
    info->ClassGuid = set->items[index].cls;
    info->DevInst = index;
    info->Reserved = 0;
}

static void add(device_set *set, const device *d, SP_DEVINFO_DATA *info)
{
    set->items = realloc(set->items, (set->count + 1) * sizeof *set->items);
    set->items[set->count] = *d;
    describe(set, (uint32_t)set->count++, info);
}

/* Whether set is a list and info an element record of the right size; else 0 with the error set. */
static int usable(device_set *set, SP_DEVINFO_DATA *info)
{
    return set && info && info->cbSize == sizeof *info ? 1 : fail(ERROR_INVALID_PARAMETER);
}

/* The element that info names in set, or NULL with the error set. */
static device *element(device_set *set, SP_DEVINFO_DATA *info)
{
    if (!usable(set, info)) return NULL;
    if (info->DevInst >= (uint32_t)set->count) {
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    return &set->items[info->DevInst];
}

/* Copies text, with its null, into a buffer of size units; required gets the units it needs. */
static int give_text(const char *text, unit *buffer, uint32_t size, uint32_t *required)
{
    unit wide[2048];
    size_t n = to_utf16(text, wide);
    if (required) *required = (uint32_t)n;
    if (!buffer || size < n) return fail(ERROR_INSUFFICIENT_BUFFER);
    memcpy(buffer, wide, n * sizeof *wide);
    return 1;
}

device_set *SetupDiGetClassDevsW(const GUID *cls, const unit *enumerator, void *parent, uint32_t flags)
{
    int count;
    device *all = load(&count);
    device_set *set = new_set(cls);
    SP_DEVINFO_DATA info = { sizeof info };
    for (int i = 0; i < count; i++)
        if (!cls || memcmp(&all[i].cls, cls, sizeof *cls) == 0) add(set, &all[i], &info);
    free(all);
    return set;
}

int SetupDiEnumDeviceInfo(device_set *set, uint32_t index, SP_DEVINFO_DATA *info)
{
    if (!usable(set, info)) return 0;
    if (index >= (uint32_t)set->count) return fail(ERROR_NO_MORE_ITEMS);
    describe(set, index, info);
    return 1;
}

int SetupDiGetDeviceInstanceIdW(device_set *set, SP_DEVINFO_DATA *info, unit *id, uint32_t size, uint32_t *required)
{
    device *d = element(set, info);
    return d ? give_text(d->id, id, size, required) : 0;
}

int SetupDiGetDeviceRegistryPropertyW(device_set *set, SP_DEVINFO_DATA *info, uint32_t property, uint32_t *kind,
    uint8_t *data, uint32_t size, uint32_t *required)
{
    unit wide[2048];
    size_t n;
    device *d = element(set, info);
    if (!d) return 0;
    if (property == SPDRP_FRIENDLYNAME) {
        if (!d->name[0]) return fail(ERROR_INVALID_DATA);
        n = to_utf16(d->name, wide);
        if (kind) *kind = REG_SZ;
    } else if (property == SPDRP_HARDWAREID) {
        if (!d->hardware[0]) return fail(ERROR_INVALID_DATA);
        n = to_utf16(d->hardware, wide);
        for (size_t i = 0; i < n; i++)
            if (wide[i] == ',') wide[i] = 0;
        wide[n++] = 0;
        if (kind) *kind = REG_MULTI_SZ;
    } else {
        return fail(ERROR_INVALID_DATA);
    }
    if (required) *required = (uint32_t)(n * sizeof *wide);
    if (!data || size < n * sizeof *wide) return fail(ERROR_INSUFFICIENT_BUFFER);
    memcpy(data, wide, n * sizeof *wide);
    return 1;
}

int SetupDiSetDeviceRegistryPropertyW(device_set *set, SP_DEVINFO_DATA *info, uint32_t property, const uint8_t *data, uint32_t size)
{
    unit wide[2048] = { 0 };
    device *d = element(set, info);
    if (!d) return 0;
    size_t n = size / sizeof *wide < 2047 ? size / sizeof *wide : 2047;
    if (data) memcpy(wide, data, n * sizeof *wide);
    if (property == SPDRP_FRIENDLYNAME) {
        to_utf8(wide, n, d->name, sizeof d->name);
    } else if (property == SPDRP_HARDWAREID) {
        /* The multi-string's entries are joined with commas, up to the empty entry that ends it. */
        size_t used = 0;
        d->hardware[0] = 0;
        for (size_t i = 0; i < n && wide[i]; ) {
            size_t len = 0;
            while (i + len < n && wide[i + len]) len++;
            if (used) d->hardware[used++] = ',';
            to_utf8(wide + i, len, d->hardware + used, sizeof d->hardware - used);
            used = strlen(d->hardware);
            i += len + 1;
        }
    } else {
        return fail(ERROR_INVALID_PARAMETER);
    }
    if (d->stored) store(d, 0);
    return 1;
}

int SetupDiDestroyDeviceInfoList(device_set *set)
{
    if (!set) return fail(ERROR_INVALID_PARAMETER);
    free(set->items);
    free(set);
    return 1;
}

/* Reads Class and ClassGUID from the INF's [Version] section; a GUID it lacks stays all zeros. */
int SetupDiGetINFClassW(const unit *path, GUID *cls, unit *name, uint32_t size, uint32_t *required)
{
    char file[1024], line[1024], class_name[256] = "";
    int version = 0;
    to_utf8(path, 1024, file, sizeof file);
    FILE *f = fopen(file, "r");
    if (!f) return fail(ERROR_FILE_NOT_FOUND);
    memset(cls, 0, sizeof *cls);
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, ";\r\n")] = 0;
        char *key = line + strspn(line, " \t");
        if (*key == '[') {
            version = strncasecmp(key, "[Version]", 9) == 0;
            continue;
        }
        char *value = strchr(key, '=');
        if (!version || !value) continue;
        for (char *end = value; end > key && (end[-1] == ' ' || end[-1] == '\t'); ) *--end = 0;
        *value++ = 0;
        value += strspn(value, " \t");
        value[strcspn(value, " \t")] = 0;
        if (strcasecmp(key, "Class") == 0) snprintf(class_name, sizeof class_name, "%s", value);
        else if (strcasecmp(key, "ClassGUID") == 0) parse_guid(value, cls);
    }
    fclose(f);
    return give_text(class_name, name, size, required);
}

device_set *SetupDiCreateDeviceInfoList(const GUID *cls, void *parent)
{
    return new_set(cls);
}

/* With DICD_GENERATE_ID, name is an enumerator name and the id is ROOT\name\NNNN with the lowest
 * free number; otherwise name is the whole id. The element is stored only by DIF_REGISTERDEVICE. */
int SetupDiCreateDeviceInfoW(device_set *set, const unit *name, const GUID *cls, const unit *description,
    void *parent, uint32_t flags, SP_DEVINFO_DATA *info)
{
    char text[256];
    int count, taken = 1;
    device d = { .cls = *cls };
    if (!usable(set, info)) return 0;
    to_utf8(name, 256, text, sizeof text);
    device *all = load(&count);
    if (flags & DICD_GENERATE_ID) {
        for (int n = 0; n < 10000 && taken; n++) {
            snprintf(d.id, sizeof d.id, "ROOT\\%s\\%04d", text, n);
            taken = find(all, count, d.id) != NULL;
        }
    } else {
        snprintf(d.id, sizeof d.id, "%s", text);
        taken = find(all, count, d.id) != NULL;
    }
    free(all);
    if (taken) return fail(ERROR_DEVINST_ALREADY_EXISTS);
    add(set, &d, info);
    return 1;
}

int SetupDiOpenDeviceInfoW(device_set *set, const unit *id, void *parent, uint32_t flags, SP_DEVINFO_DATA *info)
{
    char text[256];
    int count;
    if (!usable(set, info)) return 0;
    to_utf8(id, 256, text, sizeof text);
    device *all = load(&count);
    device *d = find(all, count, text);
    if (d) add(set, d, info);
    free(all);
    return d ? 1 : fail(ERROR_NO_SUCH_DEVINST);
}

int SetupDiSetClassInstallParamsW(device_set *set, SP_DEVINFO_DATA *info, const SP_REMOVEDEVICE_PARAMS *params, uint32_t size)
{
    device *d = element(set, info);
    if (!d) return 0;
    if (!params || params->ClassInstallHeader.cbSize != sizeof(SP_CLASSINSTALL_HEADER) || size < sizeof *params)
        return fail(ERROR_INVALID_USER_BUFFER);
    d->scope = (int)params->Scope;
    return 1;
}

/* DIF_REGISTERDEVICE stores the element; DIF_REMOVE deletes the device, unless its removal
 * parameters ask only for one hardware profile, which the stand-in does not have. */
int SetupDiCallClassInstaller(uint32_t function, device_set *set, SP_DEVINFO_DATA *info)
{
    int count;
    device *d = element(set, info);
    if (!d) return 0;
    device *all = load(&count);
    int exists = find(all, count, d->id) != NULL;
    free(all);
    if (function == DIF_REGISTERDEVICE) {
        if (exists) return fail(ERROR_DEVINST_ALREADY_EXISTS);
        d->stored = 1;
        store(d, 0);
        return 1;
    }
    if (function == DIF_REMOVE) {
        if (!exists) return fail(ERROR_NO_SUCH_DEVINST);
        if (d->scope != DI_REMOVEDEVICE_CONFIGSPECIFIC) {
            d->stored = 0;
            store(d, 1);
        }
        return 1;
    }
    return fail(ERROR_INVALID_PARAMETER);
}

int SetupDiGetDeviceInstallParamsW(device_set *set, SP_DEVINFO_DATA *info, SP_DEVINSTALL_PARAMS_W *params)
{
    if (!element(set, info)) return 0;
    if (!params || params->cbSize != sizeof *params) return fail(ERROR_INVALID_USER_BUFFER);
    params->Flags = 0;
    params->FlagsEx = 0;
    return 1;
}

/* newdev.dll: installs the driver on a registered device; nothing here ever needs a reboot. */
int DiInstallDevice(void *parent, device_set *set, SP_DEVINFO_DATA *info, void *driver, uint32_t flags, int *reboot)
{
    device *d = element(set, info);
    if (!d) return 0;
    if (!d->stored) return fail(ERROR_NO_SUCH_DEVINST);
    d->installed = 1;
    store(d, 0);
    if (reboot) *reboot = 0;
    return 1;
}
