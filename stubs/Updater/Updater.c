/*
 * Stand-in for the vendor firmware updater ("DFU executor") that the Lens Control Service's DfuExecutor (009) starts
 * from {Constants:NugetRootPath}/eDfu. Own code, written from the service's calls, not from the vendor's programs.
 *
 *   LensControlDfu --supported-devices    the devices of the PolyBus stand-in's device file, as JSON
 *   LensControlDfu --version
 *   LensControlDfu -v VID [-p PID] [-l LANGUAGE] -f FIRMWARE (--serial SN | --address ADDR) [--force] ...
 *
 * FIRMWARE is a zip archive holding, stored uncompressed, manifest.json: {"version": "1.5.2", "languages": ["en"],
 * "replug": false, "seconds": 2, "components": {"usb": "1.5.2"}}. The update prints "DFU Complete: N %" lines over
 * "seconds" (and "state: Replug Device" halfway when "replug" is true) and exits 0 when done, 42 when the device
 * already runs that version, 49 when LANGUAGE is not among "languages", 1 when the archive cannot be read, 2 when
 * the device is not in the device file. The device file is the one that the PolyBus stand-in reads (env
 * POLYBUS_DEVICES, else ../clockwork/devices.json beside this program); the new version, and the components'
 * versions when the package gives them, are recorded there, and the stand-in reports the device updated.
 */
#define _GNU_SOURCE
#include <cjson/cJSON.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define get cJSON_GetObjectItemCaseSensitive

static char *read_file(const char *path, long *size)
{
    FILE *f = fopen(path, "rb");
    char *data = NULL;
    if (f && !fseek(f, 0, SEEK_END) && (*size = ftell(f)) >= 0 && (data = malloc(*size + 1))) {
        rewind(f);
        data[fread(data, 1, *size, f)] = 0;
    }
    if (f)
        fclose(f);
    return data;
}

static unsigned u16(const unsigned char *p) { return p[0] | p[1] << 8; }
static uint32_t u32(const unsigned char *p) { return u16(p) | (uint32_t)u16(p + 2) << 16; }

/* The manifest.json entry of a zip archive, when stored uncompressed; found through the central directory. */
static cJSON *read_manifest(const char *path)
{
    long size = 0;
    unsigned char *zip = (unsigned char *)read_file(path, &size), *end = NULL;
    cJSON *manifest = NULL;
    for (long i = size - 22; zip && i >= 0 && !end; i--)
        if (u32(zip + i) == 0x06054b50)
            end = zip + i;
    for (uint32_t n = 0, at = end ? u32(end + 16) : 0; end && n < u16(end + 10) && at + 46 <= (uint32_t)size; n++) {
        unsigned char *c = zip + at, *local = zip + u32(c + 42);
        if (u32(c) != 0x02014b50)
            break;
        if (u16(c + 28) == 13 && !memcmp(c + 46, "manifest.json", 13) && u16(c + 10) == 0 &&
            local + 30 <= zip + size && u32(local) == 0x04034b50) {
            unsigned char *data = local + 30 + u16(local + 26) + u16(local + 28);
            if (data + u32(c + 20) <= zip + size)
                manifest = cJSON_ParseWithLength((const char *)data, u32(c + 20));
        }
        at += 46 + u16(c + 28) + u16(c + 30) + u16(c + 32);
    }
    free(zip);
    return manifest;
}

static void devices_path(char *out, size_t size, const char *self)
{
    const char *env = getenv("POLYBUS_DEVICES");
    char exe[4096];
    ssize_t n = readlink("/proc/self/exe", exe, sizeof exe - 1);
    exe[n > 0 ? n : 0] = 0;
    if (n <= 0)
        snprintf(exe, sizeof exe, "%s", self);
    char *slash = strrchr(exe, '/');
    if (env && *env)
        snprintf(out, size, "%s", env);
    else
        snprintf(out, size, "%.*s../clockwork/devices.json", slash ? (int)(slash - exe + 1) : 0, exe);
}

static int hex(const char *s) { return s ? (int)strtol(s, NULL, 16) : -1; }

static int supported_devices(const cJSON *file, const char *self)
{
    cJSON *out = cJSON_CreateObject(), *list = cJSON_AddArrayToObject(out, "supportedDevices"), *d;
    const char *name = strrchr(self, '/');
    cJSON_AddStringToObject(out, "fileName", name ? name + 1 : self);
    cJSON_AddStringToObject(out, "bladerunnerDfuProtocolType", "");
    cJSON_AddItemToObject(out, "connectionTypes", cJSON_CreateStringArray((const char *[]){"USB"}, 1));
    cJSON_ArrayForEach(d, get(file, "devices")) {
        cJSON *data = get(d, "data"), *entry = cJSON_CreateObject(), *usb = cJSON_AddObjectToObject(entry, "usbId");
        cJSON_AddNumberToObject(usb, "vid", hex(cJSON_GetStringValue(get(data, "device_vendor_id"))));
        cJSON_AddNumberToObject(usb, "pid", hex(cJSON_GetStringValue(get(data, "device_product_id"))));
        cJSON_AddItemToArray(list, entry);
    }
    char *text = cJSON_PrintUnformatted(out);
    puts(text);
    free(text);
    cJSON_Delete(out);
    return 0;
}

static cJSON *find_device(const cJSON *file, const char *serial, const char *address)
{
    cJSON *d;
    cJSON_ArrayForEach(d, get(file, "devices")) {
        const char *s = cJSON_GetStringValue(get(get(d, "data"), "serial_number"));
        const char *a = cJSON_GetStringValue(get(get(d, "data"), "device_address"));
        if ((serial && s && !strcmp(serial, s)) || (address && a && !strcmp(address, a)))
            return d;
    }
    return NULL;
}

int main(int argc, char **argv)
{
    const char *firmware = NULL, *language = NULL, *serial = NULL, *address = NULL;
    char path[4096];
    long size = 0;
    devices_path(path, sizeof path, argv[0]);
    char *text = read_file(path, &size);
    cJSON *file = text ? cJSON_Parse(text) : NULL;
    free(text);
    for (int i = 1; i < argc; i++) {
        const char *next = i + 1 < argc ? argv[i + 1] : NULL;
        if (!strcmp(argv[i], "--supported-devices"))
            return supported_devices(file, argv[0]);
        if (!strcmp(argv[i], "--version"))
            return puts("1.0.0") < 0;
        if (!strcmp(argv[i], "-f"))
            firmware = next;
        else if (!strcmp(argv[i], "-l"))
            language = next;
        else if (!strcmp(argv[i], "--serial"))
            serial = next;
        else if (!strcmp(argv[i], "--address"))
            address = next;
    }
    cJSON *manifest = firmware ? read_manifest(firmware) : NULL;
    const char *version = cJSON_GetStringValue(get(manifest, "version"));
    if (!version) {
        fprintf(stderr, "cannot read the firmware package %s\n", firmware ? firmware : "(none given)");
        return 1;
    }
    cJSON *device = find_device(file, serial, address), *properties = get(device, "properties"), *l;
    if (file && !device) {
        fprintf(stderr, "no device %s in %s\n", serial ? serial : address ? address : "(none given)", path);
        return 2;
    }
    int has_language = !language;
    cJSON_ArrayForEach(l, get(manifest, "languages")) has_language |= language && !strcmp(language, cJSON_GetStringValue(l));
    if (!has_language)
        return 49;
    const char *current = cJSON_GetStringValue(get(properties, "FirmwareVersion"));
    if (!language && current && !strcmp(current, version))
        return 42;
    double seconds = cJSON_IsNumber(get(manifest, "seconds")) ? get(manifest, "seconds")->valuedouble : 2;
    for (int percent = 0; percent <= 100; percent += 10) {
        printf("DFU Complete: %d %%\n", percent);
        if (percent == 50 && cJSON_IsTrue(get(manifest, "replug")))
            puts("state: Replug Device");
        fflush(stdout);
        usleep((useconds_t)(seconds * 100000));
    }
    if (properties) {
        cJSON_ReplaceItemInObjectCaseSensitive(properties, "FirmwareVersion", cJSON_CreateString(version));
        if (cJSON_IsObject(get(manifest, "components"))) {
            char *components = cJSON_PrintUnformatted(get(manifest, "components"));
            cJSON_ReplaceItemInObjectCaseSensitive(properties, "FirmwareComponents", cJSON_CreateString(components));
            free(components);
        }
        char *updated = cJSON_Print(file);
        FILE *out = updated ? fopen(path, "w") : NULL;
        if (out) {
            fputs(updated, out);
            fclose(out);
        }
        free(updated);
    }
    cJSON_Delete(manifest);
    cJSON_Delete(file);
    return 0;
}
