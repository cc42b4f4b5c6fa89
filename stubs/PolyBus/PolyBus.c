/*
 * Stand-in for the vendor device library PolyBus.dll ("ValnenexBus") that the Lens Control Service loads as
 * clockwork/PolyBus.dll through PolyBusDll (018). It exports only the eight functions PolyBusDll imports and
 * plays the devices described in a JSON file (env POLYBUS_DEVICES, else devices.json beside this library):
 * it lists the attached ones, keeps their settings in memory, answers each request from that state and reports
 * attach, detach, updates and setting changes through the registered callback, from a thread of its own.
 * Own code, written from the callers' requests and wire format, not from the vendor's library.
 * POST /simulator/attach and /simulator/detach plug the file's devices in and out, and so does changing a
 * device's "attached" flag in the file while it runs: the file is read again when it changes (that flag only, and
 * the firmware version below). A rebooted device detaches and attaches again a few seconds later. A device's firmware
 * version changed in the file (by the firmware updater stand-in, stubs/Updater) is taken over with its firmware
 * components' versions: the device reboots, as one released from its firmware-update mode does. A dock's "Dock
 * Time" (Unix seconds) runs on as a clock does: it is read back as the value last stored plus the whole seconds since.
 * A setting's value has the field of its meta type ("valueEnum", ...); a compound's fields each have theirs, and a
 * struct array (meta type "structArray": entries, each an array of fields) is given as "valueStructArray" and "value".
 */
#define _GNU_SOURCE
#include <cjson/cJSON.h>
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>

#define API __attribute__((visibility("default")))
#define get cJSON_GetObjectItemCaseSensitive

/* PolyBusDllResult, in the C# enum's order */
enum { OK, FAILURE, BUFFER_TOO_SMALL, ILLEGAL_ARGUMENT, NOT_FOUND, NOT_SUPPORTED, NOT_IMPLEMENTED = 9 };

typedef void (*callback)(const char *json);
typedef struct note { struct note *next; char *json; } note;

typedef struct {
    pthread_mutex_t lock; /* guards all below */
    pthread_cond_t wake;
    pthread_t thread;
    cJSON *file, *devices; /* the device file, changed in place by requests */
    char *primary, *path;
    struct timespec changed; /* the device file's modification time when last read */
    callback cb;
    note *head, *tail;
    int delivering, stop;
} bus;

static const char *str(const cJSON *o, const char *key)
{
    const cJSON *v = get(o, key);
    return cJSON_IsString(v) ? v->valuestring : NULL;
}

static cJSON *find(const cJSON *array, const char *key, const char *value)
{
    cJSON *it;
    cJSON_ArrayForEach(it, array) {
        const char *s = str(it, key);
        if (s && value && !strcmp(s, value))
            return it;
    }
    return NULL;
}

static void put(cJSON *o, const char *key, cJSON *v)
{
    if (!get(o, key) || !cJSON_ReplaceItemInObjectCaseSensitive(o, key, v))
        cJSON_AddItemToObject(o, key, v);
}

static int is(const char *a, const char *b) { return a && !strcmp(a, b); }

/* ---- notifications: queued under the lock, delivered in order by pump() ---- */

static void post(bus *b, cJSON *msg)
{
    note *n = calloc(1, sizeof *n);
    if (n && (n->json = cJSON_PrintUnformatted(msg))) {
        if (b->tail)
            b->tail->next = n;
        else
            b->head = n;
        b->tail = n;
        pthread_cond_broadcast(&b->wake);
    } else
        free(n);
    cJSON_Delete(msg);
}

static void replug_from_file(bus *b);

static void restart_rebooted(bus *b);

/* The device leaves, and pump() brings it back when it has restarted. */
static void reboot(bus *b, cJSON *d);

static void *pump(void *arg)
{
    bus *b = arg;
    pthread_mutex_lock(&b->lock);
    while (!b->stop) {
        note *n = b->head;
        if (!n) {
            struct timespec until;
            clock_gettime(CLOCK_REALTIME, &until);
            until.tv_nsec += 500000000L;
            until.tv_sec += until.tv_nsec / 1000000000L;
            until.tv_nsec %= 1000000000L;
            if (pthread_cond_timedwait(&b->wake, &b->lock, &until)) {
                replug_from_file(b);
                restart_rebooted(b);
            }
            continue;
        }
        if (!(b->head = n->next))
            b->tail = NULL;
        callback cb = b->cb;
        if (cb) {
            b->delivering = 1;
            pthread_mutex_unlock(&b->lock);
            cb(n->json);
            pthread_mutex_lock(&b->lock);
            b->delivering = 0;
            pthread_cond_broadcast(&b->wake);
        }
        free(n->json);
        free(n);
    }
    pthread_mutex_unlock(&b->lock);
    return NULL;
}

/* The device object (as get_devices lists it), or a notification about it when event is given. */
static cJSON *device_json(const cJSON *d, const char *event)
{
    static const char *const fields[] = {"device_id", "device_handle", "parent_device_id", "handled_by", "data"};
    cJSON *o = cJSON_CreateObject();
    if (event)
        cJSON_AddStringToObject(o, "event", event);
    for (size_t i = 0; i < sizeof fields / sizeof *fields; i++)
        if (get(d, fields[i]))
            cJSON_AddItemToObject(o, fields[i], cJSON_Duplicate(get(d, fields[i]), 1));
    return o;
}

/* ---- settings ---- */

static const char *const value_fields[] = {"value", "valueString", "valueBool", "valueInt", "valueLong", "valueEnum",
                                           "valueCompound", "valueStructArray"};

static const char *type_of(const cJSON *s)
{
    const char *t = str(get(s, "meta"), "type");
    return t ? t : "string";
}

static cJSON *setting_json(const cJSON *s, int values)
{
    cJSON *o = cJSON_Duplicate(s, 1);
    cJSON_DeleteItemFromObjectCaseSensitive(o, "clock_at");
    for (size_t i = 0; !values && i < sizeof value_fields / sizeof *value_fields; i++)
        cJSON_DeleteItemFromObjectCaseSensitive(o, value_fields[i]);
    return o;
}

/* Gives each field of a compound value the typed field ("valueEnum", ...) of the type that meta.compound names. */
static void type_fields(const cJSON *s, cJSON *fields)
{
    static const char *const types[] = {"string", "bool", "int", "enum"},
                             *const typed[] = {"valueString", "valueBool", "valueInt", "valueEnum"};
    cJSON *f;
    cJSON_ArrayForEach(f, fields) {
        const char *type = str(find(get(get(s, "meta"), "compound"), "name", str(f, "name")), "type");
        for (size_t i = 0; i < sizeof types / sizeof *types; i++) {
            cJSON_DeleteItemFromObjectCaseSensitive(f, typed[i]);
            if (is(type, types[i]) && get(f, "value"))
                cJSON_AddItemToObject(f, typed[i], cJSON_Duplicate(get(f, "value"), 1));
        }
    }
}

static double now_seconds(void)
{
    struct timespec t;
    clock_gettime(CLOCK_REALTIME, &t);
    return (double)t.tv_sec + t.tv_nsec / 1e9;
}

/* Stores v (owned) as the setting's value: "value" plus the one typed field, or "valueCompound", or a struct array
   as both "valueStructArray" and "value". */
static void store(cJSON *s, cJSON *v)
{
    static const char *const types[] = {"string", "bool", "int", "long", "enum"};
    const char *type = type_of(s);
    if (is(str(s, "name"), "Dock Time")) /* the clock runs from now */
        put(s, "clock_at", cJSON_CreateNumber(now_seconds()));
    for (size_t i = 0; i < sizeof value_fields / sizeof *value_fields; i++)
        cJSON_DeleteItemFromObjectCaseSensitive(s, value_fields[i]);
    if (is(type, "compound")) {
        type_fields(s, v);
        cJSON_AddItemToObject(s, "valueCompound", v);
        return;
    }
    if (is(type, "structArray"))
        cJSON_AddItemToObject(s, "valueStructArray", cJSON_Duplicate(v, 1));
    for (size_t i = 0; i < sizeof types / sizeof *types; i++)
        if (is(type, types[i]))
            cJSON_AddItemToObject(s, value_fields[i + 1], cJSON_Duplicate(v, 1));
    cJSON_AddItemToObject(s, "value", v);
}

/* v converted to the type that meta gives, or NULL where a device would refuse it. */
static cJSON *convert(const cJSON *meta, const cJSON *v)
{
    const char *type = str(meta, "type"), *s;
    char text[32];
    if (is(type, "bool")) {
        if (cJSON_IsBool(v))
            return cJSON_CreateBool(cJSON_IsTrue(v));
        if (cJSON_IsString(v) && (!strcasecmp(v->valuestring, "true") || !strcasecmp(v->valuestring, "false")))
            return cJSON_CreateBool(!strcasecmp(v->valuestring, "true"));
        return NULL;
    }
    if (is(type, "int") || is(type, "long")) {
        double n;
        char *end;
        const cJSON *lo = get(meta, "minRange"), *hi = get(meta, "maxRange");
        if (cJSON_IsNumber(v))
            n = v->valuedouble;
        else if (cJSON_IsString(v) && *v->valuestring) {
            n = strtod(v->valuestring, &end);
            if (*end)
                return NULL;
        } else
            return NULL;
        if (!(n >= -9e18 && n <= 9e18) || n != (double)(long long)n || (cJSON_IsNumber(lo) && n < lo->valuedouble) ||
            (cJSON_IsNumber(hi) && n > hi->valuedouble))
            return NULL;
        return cJSON_CreateNumber(n);
    }
    if (cJSON_IsString(v))
        s = v->valuestring;
    else if (cJSON_IsNumber(v))
        snprintf(text, sizeof text, "%.15g", v->valuedouble), s = text;
    else if (cJSON_IsBool(v))
        s = cJSON_IsTrue(v) ? "true" : "false";
    else
        return NULL;
    const cJSON *pv = get(meta, "possibleValues"), *it;
    if (cJSON_GetArraySize(pv) == 0 && !is(type, "enum"))
        return cJSON_CreateString(s);
    cJSON_ArrayForEach(it, pv) {
        if (cJSON_IsString(it) && !strcasecmp(it->valuestring, s))
            return cJSON_CreateString(it->valuestring);
    }
    return NULL;
}

/* The compound value with the given fields changed, each checked against meta.compound; NULL if refused. */
static cJSON *convert_compound(const cJSON *s, const cJSON *fields)
{
    const cJSON *metas = get(get(s, "meta"), "compound"), *f;
    cJSON *out = cJSON_IsArray(get(s, "valueCompound")) ? cJSON_Duplicate(get(s, "valueCompound"), 1)
                                                         : cJSON_CreateArray();
    if (!cJSON_IsArray(fields) || !cJSON_GetArraySize(fields))
        goto refuse;
    cJSON_ArrayForEach(f, fields) {
        cJSON *cur = find(out, "name", str(f, "name")), *meta = find(metas, "name", str(f, "name"));
        cJSON *v = meta ? convert(meta, get(f, "value")) : cJSON_Duplicate(get(f, "value"), 1);
        if (!cur || !v) {
            cJSON_Delete(v);
            goto refuse;
        }
        put(cur, "value", v);
    }
    return out;
refuse:
    cJSON_Delete(out);
    return NULL;
}

/* A copy of v when it is a struct array (an array of entries, each an array of field objects), else NULL. */
static cJSON *convert_struct_array(const cJSON *v)
{
    const cJSON *entry, *field;
    if (!cJSON_IsArray(v))
        return NULL;
    cJSON_ArrayForEach(entry, v) {
        if (!cJSON_IsArray(entry))
            return NULL;
        cJSON_ArrayForEach(field, entry) {
            if (!cJSON_IsObject(field))
                return NULL;
        }
    }
    return cJSON_Duplicate(v, 1);
}

/* A clock setting's value moves on by the whole seconds since it was last stored or moved on. */
static void run_clock(cJSON *s)
{
    const cJSON *at = get(s, "clock_at"), *v = get(s, "value");
    if (!cJSON_IsNumber(at) || !cJSON_IsNumber(v))
        return;
    double from = at->valuedouble, seconds = (double)(long long)(now_seconds() - from);
    store(s, cJSON_CreateNumber(v->valuedouble + seconds));
    put(s, "clock_at", cJSON_CreateNumber(from + seconds));
}

/* Back to meta.defaultValue. */
static void reset(cJSON *s)
{
    const cJSON *meta = get(s, "meta"), *def = get(meta, "defaultValue");
    cJSON *v = !def                         ? NULL
               : is(type_of(s), "compound") ? (cJSON_IsArray(def) ? cJSON_Duplicate(def, 1) : NULL)
               : is(type_of(s), "structArray") ? convert_struct_array(def)
                                            : convert(meta, def);
    if (v)
        store(s, v);
    put(s, "autoMode", cJSON_CreateFalse());
}

static void setting_changed(bus *b, const cJSON *d, const cJSON *s)
{
    cJSON *msg = cJSON_CreateObject();
    cJSON_AddStringToObject(msg, "event", "DEVICE_SETTING_CHANGED");
    cJSON_AddStringToObject(msg, "device_id", str(d, "device_id"));
    cJSON_AddItemToObject(cJSON_AddObjectToObject(msg, "notification"), "setting", setting_json(s, 1));
    post(b, msg);
}

/* ---- requests ---- */

#define FAIL(code, text) return (*error = (text), (code))

static int device_request(bus *b, cJSON *d, const char *method, const char *res, const cJSON *p, cJSON **data,
                          const char **error)
{
    cJSON *settings = get(d, "settings"), *props = get(d, "properties"), *s;
    if (!props)
        props = cJSON_AddObjectToObject(d, "properties");
    if (is(res, "/device/settings") && is(method, "LIST")) {
        *data = cJSON_CreateArray();
        cJSON_ArrayForEach(s, settings) {
            run_clock(s);
            cJSON_AddItemToArray(*data, setting_json(s, cJSON_IsTrue(get(p, "get_values"))));
        }
        return OK;
    }
    if (is(res, "/device/settings") && (is(method, "GET") || is(method, "SET"))) {
        if (!str(p, "name"))
            FAIL(ILLEGAL_ARGUMENT, "params.name is missing");
        if (!(s = find(settings, "name", str(p, "name"))))
            FAIL(NOT_SUPPORTED, "the device has no such setting");
        if (is(method, "SET")) {
            const cJSON *meta = get(s, "meta");
            if (cJSON_IsTrue(get(meta, "readOnly")))
                FAIL(ILLEGAL_ARGUMENT, "the setting is read-only");
            if (cJSON_IsTrue(get(p, "auto_mode")))
                put(s, "autoMode", cJSON_CreateTrue());
            else {
                cJSON *v = is(type_of(s), "compound")      ? convert_compound(s, get(p, "value_compound"))
                           : is(type_of(s), "structArray") ? convert_struct_array(get(p, "value"))
                                                           : convert(meta, get(p, "value"));
                if (!v)
                    FAIL(ILLEGAL_ARGUMENT, "the value is not one the setting allows");
                store(s, v);
                put(s, "autoMode", cJSON_CreateFalse());
            }
            setting_changed(b, d, s);
        }
        run_clock(s);
        *data = setting_json(s, 1);
        return OK;
    }
    if (is(res, "/device/generic") && is(method, "LIST")) {
        static const char *const keys[] = {"Name", "SerialNumber", "FirmwareVersion", "FirmwareComponents",
                                           "ProductFunction", "Vendor", "VersionNumber", "BladerunnerAddress",
                                           "TattooSerialNumber", "BuildCode"};
        *data = cJSON_CreateObject();
        for (size_t i = 0; i < sizeof keys / sizeof *keys; i++) {
            const cJSON *v = get(props, keys[i]);
            char *text = !v || cJSON_IsNull(v) ? NULL : cJSON_IsString(v) ? strdup(v->valuestring)
                                                                          : cJSON_PrintUnformatted(v);
            cJSON_AddStringToObject(*data, keys[i], text ? text : "");
            free(text);
        }
        return OK;
    }
    if (is(res, "/device/firmware") && is(method, "GET")) {
        const char *available = str(d, "available_firmware"), *current = str(props, "FirmwareVersion");
        if (!available || !*available)
            available = NULL;
        if (is(str(p, "name"), "check_update")) {
            *data = cJSON_CreateString(available && !is(current, available) ? available : "");
            return OK;
        }
        if (!is(str(p, "name"), "execute_update"))
            FAIL(NOT_SUPPORTED, "params.name must be check_update or execute_update");
        if (!available)
            FAIL(NOT_SUPPORTED, "no firmware update is available for the device");
        put(props, "FirmwareVersion", cJSON_CreateString(available));
        post(b, device_json(d, "DEVICE_UPDATED"));
        *data = cJSON_CreateTrue();
        return OK;
    }
    if (!is(method, "POST"))
        FAIL(NOT_IMPLEMENTED, "unknown request");
    if (is(res, "/device/reboot")) {
        reboot(b, d);
        return OK;
    }
    if (is(res, "/device/reset")) {
        cJSON_ArrayForEach(s, settings) {
            cJSON *before = cJSON_Duplicate(s, 1);
            reset(s);
            if (!cJSON_Compare(before, s, 1))
                setting_changed(b, d, s);
            cJSON_Delete(before);
        }
        return OK;
    }
    if (is(res, "/device/dfu/prepare") || is(res, "/device/dfu/release")) {
        cJSON *info = get(d, "data");
        if (!cJSON_IsObject(info))
            FAIL(FAILURE, "the device file gives no data for the device");
        put(info, "device_state", cJSON_CreateString(is(res, "/device/dfu/prepare") ? "DfuMode" : "Online"));
        if (is(res, "/device/dfu/prepare"))
            post(b, device_json(d, "DEVICE_UPDATED"));
        else if (!get(d, "rebooted_at"))
            reboot(b, d);
        return OK;
    }
    FAIL(NOT_IMPLEMENTED, "unknown request");
}

static int request(bus *b, const cJSON *req, cJSON **data, const char **error)
{
    const char *method = str(req, "method"), *res = str(req, "resource_id"), *id = str(req, "device_id");
    const cJSON *p = get(req, "params");
    cJSON *d = find(b->devices, "device_id", id);
    if (!method || !res)
        FAIL(ILLEGAL_ARGUMENT, "the request needs method and resource_id");
    if (!strncmp(res, "/device/", 8)) {
        if (!d || !cJSON_IsTrue(get(d, "attached")))
            FAIL(NOT_FOUND, "no such device is attached");
        return device_request(b, d, method, res, p, data, error);
    }
    if (is(method, "LIST") && is(res, "/libraries")) {
        cJSON *lib = cJSON_CreateObject();
        const char *version = str(b->file, "library_version");
        cJSON_AddStringToObject(lib, "library_name", "ValnenexBus");
        cJSON_AddStringToObject(lib, "library_version", version ? version : "");
        cJSON_AddItemToArray(*data = cJSON_CreateArray(), lib);
        return OK;
    }
    if (!is(method, "POST"))
        FAIL(NOT_IMPLEMENTED, "unknown request");
    if (is(res, "/simulator/attach") || is(res, "/simulator/detach")) {
        int attach = is(res, "/simulator/attach");
        if (!d)
            FAIL(NOT_FOUND, "the device file has no such device");
        if (cJSON_IsTrue(get(d, "attached")) != attach) {
            put(d, "attached", cJSON_CreateBool(attach));
            post(b, device_json(d, attach ? "DEVICE_ATTACHED" : "DEVICE_DETACHED"));
        }
        return OK;
    }
    if (is(res, "/extension/legacyhost/callcontrol/SetPrimaryDevice")) {
        if (!str(p, "device_id"))
            FAIL(ILLEGAL_ARGUMENT, "params.device_id is missing");
        free(b->primary);
        b->primary = strdup(str(p, "device_id"));
    }
    if (is(res, "/extension/legacyhost/callcontrol/SetPrimaryDevice") ||
        is(res, "/extension/legacyhost/callcontrol/GetPrimaryDevice")) { /* both are answered with the primary */
        cJSON *msg = cJSON_CreateObject(), *inner = cJSON_CreateObject();
        const char *primary = b->primary ? b->primary : "";
        cJSON_AddStringToObject(cJSON_AddObjectToObject(inner, "Data"), "Id", primary);
        char *text = cJSON_PrintUnformatted(inner);
        cJSON_AddStringToObject(msg, "event", "CALL_CONTROL_EVENT");
        cJSON_AddStringToObject(msg, "device_id", primary);
        cJSON_AddStringToObject(msg, "method", "BusCallControlPrimaryDeviceUpdated");
        cJSON_AddStringToObject(msg, "notification", text ? text : "");
        post(b, msg);
        free(text);
        cJSON_Delete(inner);
        return OK;
    }
    if (is(res, "/extension/legacyhost/callcontrol/SetAERSSettings"))
        return OK;
    FAIL(NOT_IMPLEMENTED, "unknown request");
}

/* ---- exports ---- */

static const char anchor; /* an address inside this library, for dladdr */

/* The device file's path (env POLYBUS_DEVICES, else devices.json beside this library), or NULL. */
static char *devices_path(void)
{
    const char *path = getenv("POLYBUS_DEVICES");
    char here[4096];
    Dl_info info;
    if (!path || !*path) {
        if (!dladdr(&anchor, &info) || !info.dli_fname)
            return NULL;
        const char *slash = strrchr(info.dli_fname, '/');
        snprintf(here, sizeof here, "%.*sdevices.json", slash ? (int)(slash - info.dli_fname + 1) : 0,
                 info.dli_fname);
        path = here;
    }
    return strdup(path);
}

static cJSON *load_devices(const char *path, struct timespec *changed)
{
    struct stat st;
    if (!path || stat(path, &st))
        return NULL;
    *changed = st.st_mtim;
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    rewind(f);
    char *text = size >= 0 ? malloc(size + 1) : NULL;
    cJSON *doc = NULL;
    if (text) {
        text[fread(text, 1, size, f)] = 0;
        doc = cJSON_Parse(text);
    }
    free(text);
    fclose(f);
    return doc;
}

static void reboot(bus *b, cJSON *d)
{
    put(d, "attached", cJSON_CreateFalse());
    put(d, "rebooted_at", cJSON_CreateNumber((double)time(NULL)));
    post(b, device_json(d, "DEVICE_DETACHED"));
}

/* Under the lock: attaches again each device whose reboot began REBOOT_SECONDS ago. */
#define REBOOT_SECONDS 3
static void restart_rebooted(bus *b)
{
    cJSON *d;
    cJSON_ArrayForEach(d, b->devices) {
        const cJSON *at = get(d, "rebooted_at");
        if (cJSON_IsNumber(at) && time(NULL) - (time_t)at->valuedouble >= REBOOT_SECONDS) {
            cJSON_DeleteItemFromObjectCaseSensitive(d, "rebooted_at");
            put(d, "attached", cJSON_CreateTrue());
            post(b, device_json(d, "DEVICE_ATTACHED"));
        }
    }
}

/* Under the lock: when the device file has changed, plugs each device in or out as its "attached" flag says (one
   that is restarting only by its restart), and takes over a new firmware version and its components' versions, with
   which the device reboots. */
static void replug_from_file(bus *b)
{
    struct stat st;
    struct timespec changed;
    if (!b->path || stat(b->path, &st) ||
        (st.st_mtim.tv_sec == b->changed.tv_sec && st.st_mtim.tv_nsec == b->changed.tv_nsec))
        return;
    cJSON *file = load_devices(b->path, &changed), *d;
    if (!file)
        return; /* half written: read it again when it next changes */
    b->changed = changed;
    cJSON_ArrayForEach(d, get(file, "devices")) {
        cJSON *mine = find(b->devices, "device_id", str(d, "device_id"));
        int attach = cJSON_IsTrue(get(d, "attached"));
        if (mine && !get(mine, "rebooted_at") && cJSON_IsBool(get(d, "attached")) &&
            cJSON_IsTrue(get(mine, "attached")) != attach) {
            put(mine, "attached", cJSON_CreateBool(attach));
            post(b, device_json(mine, attach ? "DEVICE_ATTACHED" : "DEVICE_DETACHED"));
        }
        cJSON *props = get(mine, "properties");
        const char *firmware = str(get(d, "properties"), "FirmwareVersion");
        if (props && firmware && !is(firmware, str(props, "FirmwareVersion"))) {
            put(props, "FirmwareVersion", cJSON_CreateString(firmware));
            const char *components = str(get(d, "properties"), "FirmwareComponents");
            if (components)
                put(props, "FirmwareComponents", cJSON_CreateString(components));
            if (cJSON_IsTrue(get(mine, "attached")))
                reboot(b, mine);
        }
    }
    cJSON_Delete(file);
}

API int poly_initialize_context_ex2(void **ctx, uint32_t flags, const char *filterData)
{
    (void)flags, (void)filterData;
    if (!ctx)
        return ILLEGAL_ARGUMENT;
    struct timespec changed;
    char *path = devices_path();
    cJSON *file = load_devices(path, &changed), *devices = get(file, "devices"), *d, *s;
    bus *b = cJSON_IsArray(devices) ? calloc(1, sizeof *b) : NULL;
    if (!b) {
        cJSON_Delete(file);
        free(path);
        return FAILURE;
    }
    b->path = path;
    b->changed = changed;
    cJSON_ArrayForEach(d, devices) {
        cJSON_ArrayForEach(s, get(d, "settings")) { /* the file gives "value": add its typed field */
            const cJSON *v = get(s, "value");
            if (is(type_of(s), "compound"))
                type_fields(s, get(s, "valueCompound"));
            else if (v && is(type_of(s), "structArray"))
                store(s, cJSON_Duplicate(v, 1));
            else if (v) {
                cJSON *typed = convert(get(s, "meta"), v);
                store(s, typed ? typed : cJSON_Duplicate(v, 1));
            }
            if (!get(s, "autoMode"))
                cJSON_AddFalseToObject(s, "autoMode");
        }
    }
    b->file = file;
    b->devices = devices;
    pthread_mutex_init(&b->lock, NULL);
    pthread_cond_init(&b->wake, NULL);
    if (pthread_create(&b->thread, NULL, pump, b)) {
        cJSON_Delete(file);
        free(path);
        free(b);
        return FAILURE;
    }
    *ctx = b;
    return OK;
}

API int poly_cleanup_context(void *ctx)
{
    bus *b = ctx;
    if (!b)
        return ILLEGAL_ARGUMENT;
    if (pthread_equal(pthread_self(), b->thread))
        return FAILURE; /* not from inside a notification */
    pthread_mutex_lock(&b->lock);
    b->stop = 1;
    pthread_cond_broadcast(&b->wake);
    pthread_mutex_unlock(&b->lock);
    pthread_join(b->thread, NULL);
    for (note *n = b->head, *next; n; n = next) {
        next = n->next;
        free(n->json);
        free(n);
    }
    cJSON_Delete(b->file);
    free(b->primary);
    free(b->path);
    pthread_mutex_destroy(&b->lock);
    pthread_cond_destroy(&b->wake);
    free(b);
    return OK;
}

API int poly_bus_get_devices(void *ctx, char *buffer, uint32_t bufferSize, uint32_t *returned, int flags)
{
    bus *b = ctx;
    (void)flags;
    if (!b || !returned)
        return ILLEGAL_ARGUMENT;
    cJSON *list = cJSON_CreateArray(), *d;
    pthread_mutex_lock(&b->lock);
    cJSON_ArrayForEach(d, b->devices) {
        if (cJSON_IsTrue(get(d, "attached")))
            cJSON_AddItemToArray(list, device_json(d, NULL));
    }
    pthread_mutex_unlock(&b->lock);
    char *text = cJSON_PrintUnformatted(list);
    cJSON_Delete(list);
    if (!text)
        return FAILURE;
    uint32_t need = (uint32_t)strlen(text) + 1;
    int code = !buffer || need > bufferSize ? BUFFER_TOO_SMALL : OK;
    if (code == OK)
        memcpy(buffer, text, need);
    *returned = need;
    free(text);
    return code;
}

API int poly_bus_register_notification_callback(void *ctx, callback cb)
{
    bus *b = ctx;
    if (!b || !cb)
        return ILLEGAL_ARGUMENT;
    pthread_mutex_lock(&b->lock);
    b->cb = cb;
    pthread_mutex_unlock(&b->lock);
    return OK;
}

/* Once this returns, the callback is not running and will not be called again (unless it calls this itself). */
API int poly_bus_unregister_notification_callback(void *ctx, callback cb)
{
    bus *b = ctx;
    if (!b || !cb)
        return ILLEGAL_ARGUMENT;
    pthread_mutex_lock(&b->lock);
    int code = b->cb == cb ? OK : NOT_FOUND;
    if (code == OK)
        b->cb = NULL;
    while (b->delivering && !pthread_equal(pthread_self(), b->thread))
        pthread_cond_wait(&b->wake, &b->lock);
    pthread_mutex_unlock(&b->lock);
    return code;
}

API int poly_bus_request(void *ctx, const char *requestJson, void **response)
{
    bus *b = ctx;
    if (!b || !response)
        return ILLEGAL_ARGUMENT;
    cJSON *req = requestJson ? cJSON_Parse(requestJson) : NULL, *data = NULL, *out = cJSON_CreateObject();
    const cJSON *id = get(req, "request_id");
    const char *error = "malformed JSON";
    int code = ILLEGAL_ARGUMENT;
    if (cJSON_IsObject(req)) {
        pthread_mutex_lock(&b->lock);
        code = request(b, req, &data, &error);
        pthread_mutex_unlock(&b->lock);
    }
    cJSON_AddItemToObject(out, "request_id", id ? cJSON_Duplicate(id, 1) : cJSON_CreateNumber(0));
    cJSON_AddNumberToObject(out, "result", code);
    if (code != OK)
        cJSON_AddStringToObject(out, "error", error);
    cJSON_AddItemToObject(out, "data", data ? data : cJSON_CreateNull());
    *response = cJSON_PrintUnformatted(out);
    cJSON_Delete(out);
    cJSON_Delete(req);
    return *response ? code : FAILURE;
}

API const char *poly_bus_get_utf8(void *ctx, void *response)
{
    (void)ctx;
    return response;
}

API int poly_bus_free(void *ctx, void *response)
{
    (void)ctx;
    if (!response)
        return ILLEGAL_ARGUMENT;
    free(response);
    return OK;
}
