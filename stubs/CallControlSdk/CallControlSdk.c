/*
 * Stand-in for the native Call Control SDK library "call_control_internal_sdk" that the Call Control App's SDK
 * binding (023, CallControlSDK.CallControl) imports. It exports only the functions of the multi-instance API that the
 * binding calls, and plays the headsets that the app connects to by serial number (USB) or Bluetooth address/name:
 * each handle keeps its headset's call state, mute state and protocol as the app sets them, and the SDK events go to
 * the registered handlers from a thread of its own, as the vendor's library raises them from its device threads.
 * The headsets' buttons are a control input: a FIFO (env CALL_CONTROL_SDK_INPUT, else /tmp/call_control_sdk_input)
 * that takes lines "<button> [serial]" (the serial picks one headset, else every connected one):
 *   hook    the call button: answers an incoming call, ends an active, outgoing or held one
 *   mute    the mute button: toggles the headset's mute and reports Mute or Unmute (the call state Idle unmutes it)
 *   answer terminate reject hold resume redial flash disconnect: that SDK event as it stands
 *   teams <hookoff|hookon|ringon|ringoff|holdon|holdoff|muteon|muteoff>: Microsoft Teams' call state, which the
 *           headset mirrors to the app as an internal event (the Teams stand-in writes these lines)
 * The Teams commands that the app sends through the headset (hook off, hook on, flash, reject) go to Teams over the
 * headset's HID link; here Teams' answer is played too: the headset mirrors the state Teams then takes. Each command
 * also goes as a datagram to the Unix socket "<control input>.teams", where the Teams stand-in follows it.
 * The headsets that env CALL_CONTROL_SDK_REPLICANT names (a comma-separated list of the ids that the app connects them
 * by: serial numbers, Bluetooth addresses or names) run the Replicant protocol, supported and current while they are
 * not in exclusive mode; the others Standard.
 * Own code, written from the binding's calls and comments, not from the vendor's library.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <unistd.h>

#define API __attribute__((visibility("default")))
#define MAX_HANDLES 64

/* The binding's enums, in their order (023). */
enum sdk_event { ANSWER, TERMINATE, REJECT, HOLD, RESUME, REDIAL, FLASH, MUTE, UNMUTE, DISCONNECT, CONNECT_SUCCESS, CONNECT_FAILED };
enum internal_event { EXCLUSIVE_ENABLED, EXCLUSIVE_DISABLED, MIRROR_HOOK_OFF, MIRROR_HOOK_ON, MIRROR_RING_ON, MIRROR_RING_OFF,
                      MIRROR_HOLD_ON, MIRROR_HOLD_OFF, MIRROR_MUTE_ON, MIRROR_MUTE_OFF };
enum internal_command { EXCLUSIVE_INC, EXCLUSIVE_DEC, EXCLUSIVE_CLEAR, MOC_HOOK_OFF, MOC_HOOK_ON, MOC_FLASH, HID2_REJECT,
                        HID2_LINK_UP, HID2_LINK_DOWN };
enum protocol { STANDARD = 1, EXCLUSIVE = 2, REPLICANT = 4 };
enum call_state { IDLE, INCOMING, OUTGOING, ACTIVE, ACTIVE_AND_INCOMING, ACTIVE_AND_HELD, HELD };
enum log_level { LOG_DEBUG, LOG_INFO, LOG_WARNING, LOG_ERROR };
static const char *const event_names[] = { "answer", "terminate", "reject", "hold", "resume", "redial", "flash",
                                            "mute", "unmute", "disconnect", "connectsuccess", "connectfailed" };
static const char *const mirror_names[] = { "hookoff", "hookon", "ringon", "ringoff", "holdon", "holdoff", "muteon", "muteoff" };
static const char *const state_names[] = { "Idle", "Incoming", "Outgoing", "Active", "ActiveAndIncoming", "ActiveAndHeld", "Held" };

typedef void (*event_handler)(int event, uint32_t handle);
typedef void (*logging_handler)(const char *message);

typedef struct {
    int used, connected, muted, exclusive, teams_held, replicant;
    int32_t call_state;
    char device_id[128];
    event_handler events;
    event_handler internal_events;
} softphone;

typedef struct pending { struct pending *next; uint32_t handle; int event, internal; } pending;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER; /* guards all below */
static pthread_cond_t wake = PTHREAD_COND_INITIALIZER;
static softphone phones[MAX_HANDLES + 1]; /* handle 0 means failure */
static logging_handler log_handler;
static pending *head, *tail;
static int started;
static char input[512];

static void say(const char *format, ...)
{
    char message[512];
    va_list args;
    va_start(args, format);
    vsnprintf(message, sizeof message, format, args);
    va_end(args);
    pthread_mutex_lock(&lock);
    logging_handler handler = log_handler;
    pthread_mutex_unlock(&lock);
    if (handler)
        handler(message);
    else
        fprintf(stderr, "call_control_internal_sdk: %s\n", message);
}

/* Queues an event for the delivery thread; the caller holds the lock. */
static void raise_locked(uint32_t handle, int event, int internal)
{
    pending *p = calloc(1, sizeof *p);
    if (!p)
        return;
    p->handle = handle;
    p->event = event;
    p->internal = internal;
    if (tail)
        tail->next = p;
    else
        head = p;
    tail = p;
    pthread_cond_signal(&wake);
}

static void *deliver(void *unused)
{
    (void)unused;
    pthread_mutex_lock(&lock);
    for (;;) {
        while (!head)
            pthread_cond_wait(&wake, &lock);
        pending *p = head;
        head = p->next;
        if (!head)
            tail = NULL;
        softphone *s = &phones[p->handle];
        event_handler handler = !s->used ? NULL : p->internal ? s->internal_events : s->events;
        pthread_mutex_unlock(&lock);
        if (handler)
            handler(p->event, p->handle);
        free(p);
        pthread_mutex_lock(&lock);
    }
    return NULL;
}

/* What the call button means in the headset's call state. */
static int hook_event(int32_t state)
{
    switch (state) {
    case INCOMING:
    case ACTIVE_AND_INCOMING:
        return ANSWER;
    case OUTGOING:
    case ACTIVE:
    case ACTIVE_AND_HELD:
    case HELD:
        return TERMINATE;
    default:
        return -1;
    }
}

static void press(const char *button, const char *serial)
{
    int found = 0;
    pthread_mutex_lock(&lock);
    for (uint32_t h = 1; h <= MAX_HANDLES; h++) {
        softphone *s = &phones[h];
        if (!s->used || !s->connected || (serial && strcasecmp(serial, s->device_id)))
            continue;
        found = 1;
        int event = -1;
        if (!strcasecmp(button, "hook")) {
            event = hook_event(s->call_state);
        } else if (!strcasecmp(button, "mute")) {
            s->muted = !s->muted;
            event = s->muted ? MUTE : UNMUTE;
        } else {
            for (int e = ANSWER; e <= DISCONNECT; e++)
                if (!strcasecmp(button, event_names[e]))
                    event = e;
        }
        if (event < 0) {
            pthread_mutex_unlock(&lock);
            say("%s: button '%s' does nothing in call state %s", s->device_id, button, state_names[s->call_state]);
            pthread_mutex_lock(&lock);
            continue;
        }
        if (event == DISCONNECT)
            s->connected = 0;
        raise_locked(h, event, 0);
        pthread_mutex_unlock(&lock);
        say("%s: button '%s' -> %s", s->device_id, button, event_names[event]);
        pthread_mutex_lock(&lock);
    }
    pthread_mutex_unlock(&lock);
    if (!found)
        say("no connected headset %s for button '%s'", serial ? serial : "", button);
}

/* Teams' call state, mirrored by the headsets to the app. */
static void mirror(const char *name, const char *serial)
{
    int event = -1;
    for (int m = 0; name && m < 8; m++)
        if (!strcasecmp(name, mirror_names[m]))
            event = MIRROR_HOOK_OFF + m;
    if (event < 0) {
        say("unknown Teams state '%s'", name ? name : "");
        return;
    }
    pthread_mutex_lock(&lock);
    for (uint32_t h = 1; h <= MAX_HANDLES; h++) {
        softphone *s = &phones[h];
        if (!s->used || !s->connected || !s->internal_events || (serial && strcasecmp(serial, s->device_id)))
            continue;
        if (event == MIRROR_HOLD_ON || event == MIRROR_HOLD_OFF || event == MIRROR_HOOK_ON)
            s->teams_held = event == MIRROR_HOLD_ON;
        raise_locked(h, event, 1);
    }
    pthread_mutex_unlock(&lock);
    say("Teams: %s", name);
}

static void *read_input(void *path)
{
    char line[256];
    /* Opened for reading and writing, so that the FIFO never lacks a writer: the reader never meets its end and
       never closes it under a writer that has just opened it. */
    FILE *f = fopen(path, "r+");
    if (!f)
        return NULL;
    while (fgets(line, sizeof line, f)) {
        char *save, *button = strtok_r(line, " \t\r\n", &save);
        char *argument = button ? strtok_r(NULL, " \t\r\n", &save) : NULL;
        if (button && !strcasecmp(button, "teams"))
            mirror(argument, strtok_r(NULL, " \t\r\n", &save));
        else if (button)
            press(button, argument);
    }
    fclose(f);
    return NULL;
}

/* Starts the delivery thread and the control input once; the caller holds the lock. */
static void start_locked(void)
{
    if (started)
        return;
    started = 1;
    pthread_t thread;
    pthread_create(&thread, NULL, deliver, NULL);
    pthread_detach(thread);
    const char *path = getenv("CALL_CONTROL_SDK_INPUT");
    snprintf(input, sizeof input, "%s", path && *path ? path : "/tmp/call_control_sdk_input");
    if (mkfifo(input, 0600) && errno != EEXIST) {
        fprintf(stderr, "call_control_internal_sdk: no control input %s: %s\n", input, strerror(errno));
        return;
    }
    pthread_create(&thread, NULL, read_input, input);
    pthread_detach(thread);
}

static softphone *lookup(uint32_t handle)
{
    return handle >= 1 && handle <= MAX_HANDLES && phones[handle].used ? &phones[handle] : NULL;
}

API uint32_t ccsdk_internal_create_softphone_handle(event_handler events)
{
    pthread_mutex_lock(&lock);
    start_locked();
    uint32_t handle = 0;
    for (uint32_t h = 1; h <= MAX_HANDLES && !handle; h++)
        if (!phones[h].used)
            handle = h;
    if (handle)
        phones[handle] = (softphone){ .used = 1, .events = events };
    pthread_mutex_unlock(&lock);
    return handle;
}

/* Whether env CALL_CONTROL_SDK_REPLICANT names the headset. */
static int is_replicant(const char *device_id)
{
    const char *p = getenv("CALL_CONTROL_SDK_REPLICANT");
    size_t n = strlen(device_id);
    while (p && *p) {
        const char *end = strchr(p, ',');
        size_t length = end ? (size_t)(end - p) : strlen(p);
        if (length == n && !strncasecmp(p, device_id, n))
            return 1;
        p = end ? end + 1 : NULL;
    }
    return 0;
}

static uint8_t connect_headset(uint32_t handle, const char *device_id, event_handler internal_events)
{
    pthread_mutex_lock(&lock);
    softphone *s = lookup(handle);
    int ok = s && device_id && *device_id, replicant = ok && is_replicant(device_id);
    if (ok) {
        snprintf(s->device_id, sizeof s->device_id, "%s", device_id);
        s->internal_events = internal_events;
        s->connected = 1;
        s->muted = 0;
        s->exclusive = 0;
        s->replicant = replicant;
        s->call_state = IDLE;
        raise_locked(handle, CONNECT_SUCCESS, 0);
    }
    pthread_mutex_unlock(&lock);
    if (ok)
        say("%s: headset connected on handle %u%s", device_id, handle, replicant ? ", Replicant" : "");
    return ok;
}

API uint8_t ccsdk_internal_connect_softphone(uint32_t handle, const char *serial_number, event_handler internal_events)
{
    return connect_headset(handle, serial_number, internal_events);
}

API uint8_t ccsdk_internal_connect_ble_softphone(uint32_t handle, const char *ble_address)
{
    return connect_headset(handle, ble_address, NULL);
}

API uint8_t ccsdk_internal_connect_ble_softphone_by_name(uint32_t handle, const char *ble_name)
{
    return connect_headset(handle, ble_name, NULL);
}

API uint8_t ccsdk_internal_disconnect_softphone(uint32_t handle)
{
    pthread_mutex_lock(&lock);
    softphone *s = lookup(handle);
    int ok = s && s->connected;
    if (ok)
        s->connected = 0;
    pthread_mutex_unlock(&lock);
    return ok;
}

API uint8_t ccsdk_internal_destroy_softphone_handle(uint32_t handle)
{
    pthread_mutex_lock(&lock);
    softphone *s = lookup(handle);
    if (s)
        *s = (softphone){ 0 };
    pthread_mutex_unlock(&lock);
    return s != NULL;
}

API uint8_t ccsdk_internal_set_call_state(uint32_t handle, int32_t call_state)
{
    pthread_mutex_lock(&lock);
    softphone *s = lookup(handle);
    int ok = s && s->connected && call_state >= IDLE && call_state <= HELD;
    if (ok) {
        s->call_state = call_state;
        if (call_state == IDLE) /* a headset drops its mute when its call ends */
            s->muted = 0;
    }
    pthread_mutex_unlock(&lock);
    if (ok)
        say("%s: call state %s", s->device_id, state_names[call_state]);
    return ok;
}

API uint8_t ccsdk_internal_set_mute_state(uint32_t handle, int32_t mute)
{
    pthread_mutex_lock(&lock);
    softphone *s = lookup(handle);
    int ok = s && s->connected;
    if (ok)
        s->muted = mute != 0;
    pthread_mutex_unlock(&lock);
    if (ok)
        say("%s: %s", s->device_id, mute ? "muted" : "unmuted");
    return ok;
}

API uint8_t ccsdk_internal_hid2_host_vol_control(uint32_t handle, int32_t enable)
{
    (void)enable;
    pthread_mutex_lock(&lock);
    softphone *s = lookup(handle);
    int ok = s && s->connected && (s->exclusive || s->replicant);
    pthread_mutex_unlock(&lock);
    return ok;
}

API int32_t ccsdk_internal_get_current_protocol(uint32_t handle)
{
    pthread_mutex_lock(&lock);
    softphone *s = lookup(handle);
    int32_t protocol = !s || !s->connected ? 0 : s->exclusive ? EXCLUSIVE : s->replicant ? REPLICANT : STANDARD;
    pthread_mutex_unlock(&lock);
    return protocol;
}

API int32_t ccsdk_internal_get_supported_protocols(uint32_t handle)
{
    pthread_mutex_lock(&lock);
    softphone *s = lookup(handle);
    int32_t protocols = s && s->connected ? STANDARD | EXCLUSIVE | (s->replicant ? REPLICANT : 0) : 0;
    pthread_mutex_unlock(&lock);
    return protocols;
}

API const char *ccsdk_internal_get_device_id(uint32_t handle)
{
    pthread_mutex_lock(&lock);
    softphone *s = lookup(handle);
    const char *id = s && s->connected ? s->device_id : NULL;
    pthread_mutex_unlock(&lock);
    return id;
}

/* Tells the Teams stand-in, when one listens, a command that the app sent Teams through a headset. */
static void tell_teams(const char *command)
{
    struct sockaddr_un address = { .sun_family = AF_UNIX };
    if (snprintf(address.sun_path, sizeof address.sun_path, "%s.teams", input) >= (int)sizeof address.sun_path)
        return;
    int fd = socket(AF_UNIX, SOCK_DGRAM, 0);
    if (fd < 0)
        return;
    sendto(fd, command, strlen(command), 0, (struct sockaddr *)&address, sizeof address);
    close(fd);
}

/* Exclusive mode: the headset takes it on an increment and leaves it on a decrement or clear, then says so.
 * Teams commands: Teams follows them, and the headset mirrors the state it takes. The radio link just goes up or down. */
API uint8_t ccsdk_internal_send_command(uint32_t handle, int32_t command)
{
    static const char *const teams_commands[] = { "hook off", "hook on", "flash", "reject" };
    pthread_mutex_lock(&lock);
    softphone *s = lookup(handle);
    int ok = s && s->connected && command >= EXCLUSIVE_INC && command <= HID2_LINK_DOWN;
    if (ok && command >= HID2_LINK_UP) {
        pthread_mutex_unlock(&lock);
        say("%s: radio link %s", s->device_id, command == HID2_LINK_UP ? "up" : "down");
        return ok;
    }
    if (ok && command <= EXCLUSIVE_CLEAR) {
        s->exclusive = command == EXCLUSIVE_INC;
        if (s->internal_events)
            raise_locked(handle, s->exclusive ? EXCLUSIVE_ENABLED : EXCLUSIVE_DISABLED, 1);
    } else if (ok && s->internal_events) {
        int event = command == MOC_HOOK_OFF ? MIRROR_HOOK_OFF : command == MOC_HOOK_ON ? MIRROR_HOOK_ON
                  : command == HID2_REJECT ? MIRROR_RING_OFF : s->teams_held ? MIRROR_HOLD_OFF : MIRROR_HOLD_ON;
        if (command == MOC_FLASH || command == MOC_HOOK_ON)
            s->teams_held = command == MOC_FLASH && !s->teams_held;
        raise_locked(handle, event, 1);
        pthread_mutex_unlock(&lock);
        tell_teams(teams_commands[command - MOC_HOOK_OFF]);
        say("%s: to Teams: %s; Teams: %s", s->device_id, teams_commands[command - MOC_HOOK_OFF], mirror_names[event - MIRROR_HOOK_OFF]);
        return ok;
    }
    pthread_mutex_unlock(&lock);
    if (s && !ok)
        say("%s: command %d not supported", s->device_id, command);
    return ok;
}

API void ccsdk_internal_set_logging_handler(logging_handler handler)
{
    pthread_mutex_lock(&lock);
    log_handler = handler;
    pthread_mutex_unlock(&lock);
}

API void ccsdk_internal_log_msg(int32_t level, const char *message, uint16_t length)
{
    static const char *const levels[] = { "debug", "info", "warning", "error" };
    say("[%s] %.*s", level >= LOG_DEBUG && level <= LOG_ERROR ? levels[level] : "?", (int)length, message);
}
