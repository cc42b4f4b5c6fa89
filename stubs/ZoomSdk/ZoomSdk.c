/*
 * Stand-in for the Zoom SDK library "ZoomSDKChannel" that the Zoom plugin's binding (024, ZoomSdkDll) imports. It
 * exports only the functions that the binding calls and, as the vendor's library does, carries the plugin's audio
 * commands to the running Zoom client and the client's audio events back to the registered callback. The Zoom client
 * here is the Zoom softphone stand-in (stubs/Softphones, "zoom"), reached over a Unix socket (env ZOOM_SDK_CHANNEL,
 * else /tmp/zoom_sdk_channel) in lines of text:
 *   library -> client: "cmd <ZoomAudioCmdData>", "device <name>"
 *   client -> library: "version <major>.<minor>.<patch>.<build>", "event <ZoomAudioCmdData> [device name]"
 * Own code, written from the binding's calls, not from the vendor's library.
 */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

#define API __attribute__((visibility("default")))
#define NAME_LENGTH 256

enum { SUCCESS, FAILED };
enum { FEATURE_AUDIO = 1 };

typedef struct { int32_t audio_status; uint16_t device_name[NAME_LENGTH]; uint16_t device_guid[NAME_LENGTH]; } audio_response;
typedef void (*audio_callback)(audio_response *response);
typedef struct { uint32_t major, minor, patch, build; } client_version;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER; /* guards all below */
static int channel = -1;
static audio_callback callback;
static client_version version;
static int have_version;

static int send_line(const char *format, ...)
{
    char line[600];
    va_list args;
    va_start(args, format);
    int length = vsnprintf(line, sizeof line, format, args);
    va_end(args);
    pthread_mutex_lock(&lock);
    int ok = channel >= 0 && length > 0 && send(channel, line, (size_t)length, MSG_NOSIGNAL) == length;
    pthread_mutex_unlock(&lock);
    return ok;
}

static void event(char *arguments)
{
    audio_response response;
    memset(&response, 0, sizeof response);
    char *name = NULL;
    response.audio_status = (int32_t)strtol(arguments, &name, 10);
    while (name && *name == ' ')
        name++;
    for (int i = 0; name && name[i] && i < NAME_LENGTH - 1; i++)
        response.device_name[i] = (unsigned char)name[i];
    pthread_mutex_lock(&lock);
    audio_callback handler = callback;
    pthread_mutex_unlock(&lock);
    if (handler)
        handler(&response);
}

static void *read_channel(void *socket)
{
    FILE *input = fdopen((int)(intptr_t)socket, "r");
    char line[600];
    while (input && fgets(line, sizeof line, input)) {
        line[strcspn(line, "\r\n")] = 0;
        if (!strncmp(line, "event ", 6)) {
            event(line + 6);
        } else if (!strncmp(line, "version ", 8)) {
            pthread_mutex_lock(&lock);
            have_version = sscanf(line + 8, "%u.%u.%u.%u", &version.major, &version.minor, &version.patch, &version.build) == 4;
            pthread_mutex_unlock(&lock);
        }
    }
    pthread_mutex_lock(&lock); /* the client went away */
    if (channel == fileno(input))
        channel = -1;
    have_version = 0;
    pthread_mutex_unlock(&lock);
    if (input)
        fclose(input);
    return NULL;
}

API int32_t GetSDKAvailableFeatures(void)
{
    return FEATURE_AUDIO;
}

/* Opens the audio channel to the Zoom client; fails when the client is not running. */
API int32_t RegisterMsg(int32_t feature)
{
    const char *path = getenv("ZOOM_SDK_CHANNEL");
    struct sockaddr_un address = { .sun_family = AF_UNIX };
    snprintf(address.sun_path, sizeof address.sun_path, "%s", path && *path ? path : "/tmp/zoom_sdk_channel");
    int s = feature & FEATURE_AUDIO ? socket(AF_UNIX, SOCK_STREAM, 0) : -1;
    if (s < 0 || connect(s, (struct sockaddr *)&address, sizeof address)) {
        if (s >= 0)
            close(s);
        return 0;
    }
    pthread_mutex_lock(&lock);
    channel = s;
    pthread_mutex_unlock(&lock);
    pthread_t reader;
    pthread_create(&reader, NULL, read_channel, (void *)(intptr_t)s);
    pthread_detach(reader);
    return 1;
}

API int32_t SetAudioCallBack(audio_callback handler)
{
    pthread_mutex_lock(&lock);
    callback = handler;
    int result = channel >= 0 ? SUCCESS : FAILED;
    pthread_mutex_unlock(&lock);
    return result;
}

API int32_t SetAudioCmd(int32_t command)
{
    return send_line("cmd %d\n", command) ? SUCCESS : FAILED;
}

API int32_t SetAudioDeviceV2(const uint16_t *name, const uint16_t *guid, const uint16_t *speaker, const uint16_t *speaker_guid)
{
    (void)guid, (void)speaker, (void)speaker_guid;
    char text[NAME_LENGTH] = "";
    for (int i = 0; name && name[i] && i < NAME_LENGTH - 1; i++)
        text[i] = name[i] < 0x80 ? (char)name[i] : '?';
    return send_line("device %s\n", text);
}

API int32_t GetZoomClientVersion(client_version *client)
{
    pthread_mutex_lock(&lock);
    int result = have_version && client ? SUCCESS : FAILED;
    if (result == SUCCESS)
        *client = version;
    pthread_mutex_unlock(&lock);
    return result;
}

/* Closes the channel; the reader thread ends on its own, and no callback is made after this returns. */
API int32_t DestroySdkChannel(void)
{
    pthread_mutex_lock(&lock);
    int result = channel >= 0 ? SUCCESS : FAILED;
    if (channel >= 0)
        shutdown(channel, SHUT_RDWR);
    channel = -1;
    callback = NULL;
    pthread_mutex_unlock(&lock);
    return result;
}
