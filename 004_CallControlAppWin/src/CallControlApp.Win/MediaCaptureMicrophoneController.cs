/*
 * Keeps one microphone captured through WinRT MediaCapture and can attach an idle audio frame
 * reader to it. Connect resolves the device by enumeration, reusing or replacing the current
 * capture. Open adds the reader on top of that capture, and Close removes it. Disconnect runs
 * Close before it disposes the capture. The three fields are the shared state, and each method
 * checks them to stay idempotent. Every WinRT async call is blocked on synchronously, so each
 * method runs to completion on the caller's thread.
 */
using CallControl.CallControlProvider;
using CallControl.Devices;

using Microsoft.Extensions.Logging;

using Windows.Devices.Enumeration;
using Windows.Media;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;

namespace CallControl.CallControlApp.Win;

// Maintains an open WinRT MediaCapture on a specific microphone device. While
// open, the OS considers that device actively in use, which appears to be the
// only mechanism (other than Exclusive Mode, which is not administrator
// settable) that prevents a misbehaving driver — notably a Bluetooth HID
// driver — from resetting the microphone mute state on its own.
internal class MediaCaptureMicrophoneController : IMicrophoneController
{
    // Holds a capture open on a specific microphone device. Disconnect() releases it.
    public void Connect(ISystemAudioDevice device)
    {
        // A null device or an empty id only logs, leaving any capture that is already open in
        // place.
        if (device is null)
        {
            logger.LogError("Connect() - device parameter is null.");
            return;
        }

        string deviceId = device.GetSystemAudioDeviceId();
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            logger.LogError("Connect() - device.GetSystemAudioDeviceId() returned empty id.");
            return;
        }

        // The delay runs only between attempts. Five attempts therefore mean four one-second
        // waits, blocking the caller for at least four seconds before it gives up.
        const int MaxRetries = 5;
        const int RetryDelayMs = 1000;

        DeviceInformation? deviceInfo = null;

        // Retry logic to handle timing issues with device capture APIs (e.g., multiple devices of the same model).
        for (int retry = 1; retry <= MaxRetries; retry++)
        {
            DeviceInformationCollection devices = DeviceInformation.FindAllAsync(DeviceClass.AudioCapture).GetAwaiter().GetResult();
            // The case-insensitive substring test lets the shorter system id match inside the
            // longer enumerated Id. The first match wins.
            deviceInfo = devices.FirstOrDefault(d => d.Id.Contains(deviceId, StringComparison.OrdinalIgnoreCase));
            if (deviceInfo is not null)
            {
                // From here on the full enumerated Id is used, both in the already-connected check
                // and as AudioDeviceId.
                deviceId = deviceInfo.Id;
                logger.LogInformation("Connect() - found matching device on attempt {Attempt} of {MaxRetries}.", retry, MaxRetries);
                break;
            }

            if (retry < MaxRetries)
            {
                logger.LogDebug("Connect() - device not found, retrying... (attempt {Attempt} of {MaxRetries})", retry, MaxRetries);
                Task.Delay(RetryDelayMs).Wait();
            }
        }

        // A failed lookup returns before Disconnect, so the previous capture stays open.
        if (deviceInfo is null)
        {
            logger.LogError("Connect() - deviceId: {DeviceId} not found among audio capture devices after {MaxRetries} attempts.", deviceId, MaxRetries);

            // Log all available devices for debugging
            DeviceInformationCollection allDevices = DeviceInformation.FindAllAsync(DeviceClass.AudioCapture).GetAwaiter().GetResult();
            logger.LogInformation("Discovered devices: {DeviceIds}.", string.Join(", ", allDevices.Select(d => d.Id).ToArray()));
            return;
        }

        // Asking for the device that is already captured is a no-op, so callers may call Connect
        // repeatedly.
        if (mediaCapture is not null && string.Equals(mediaCaptureDeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
        {
            logger.LogInformation("Connect() - already connected to deviceId: {DeviceId}.", deviceId);
            return;
        }

        // Release any prior capture before switching devices or reopening.
        Disconnect();

        try
        {
            logger.LogInformation("Connect() - initializing MediaCapture for deviceId: {DeviceId}.", deviceId);
            // Requests an audio-only stream in the communications category, with raw processing
            // that skips system audio effects.
            MediaCaptureInitializationSettings settings = new()
            {
                StreamingCaptureMode = StreamingCaptureMode.Audio,
                MediaCategory = MediaCategory.Communications,
                AudioProcessing = AudioProcessing.Raw,
                AudioDeviceId = deviceId
            };

            MediaCapture capture = new();
            capture.InitializeAsync(settings).GetAwaiter().GetResult();

            // The fields are set only after InitializeAsync succeeds. Disconnect has already
            // released the old capture, so a failed switch leaves nothing open.
            mediaCapture = capture;
            mediaCaptureDeviceId = deviceId;
            logger.LogInformation("Connect() - microphone initialized for deviceId: {DeviceId}.", deviceId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Connect() - failed to initialize microphone for deviceId: {DeviceId}.", deviceId);
            mediaCapture = null;
            mediaCaptureDeviceId = null;
        }
    }

    /// <summary>
    /// Runs Close first so the frame reader is stopped while its MediaCapture still exists.
    /// </summary>
    public void Disconnect()
    {
        // Ensure any audio frame reader is stopped before tearing down the MediaCapture.
        Close();

        if (mediaCapture is not null)
        {
            try
            {
                logger.LogInformation("Disconnect() - disposing MediaCapture for deviceId: {DeviceId}.", mediaCaptureDeviceId);
                mediaCapture.Dispose();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Disconnect() - exception disposing MediaCapture.");
            }
            finally
            {
                // The fields are cleared in finally even if Dispose throws, so a later Connect
                // starts from a clean state.
                mediaCapture = null;
                mediaCaptureDeviceId = null;
            }
        }
    }

    public void Open()
    {
        // Open needs a successful Connect first.
        if (mediaCapture is null)
        {
            logger.LogError("Open() - MediaCapture is not initialized; cannot open microphone.");
            return;
        }

        if (dummyAudioFrameReader is not null)
        {
            logger.LogInformation("Open() - dummy audio frame reader already started for deviceId: {DeviceId}.", mediaCaptureDeviceId);
            return;
        }

        try
        {
            // Uses the first source whose kind is Audio. If there is none, Open only logs.
            MediaFrameSource? frameSource = mediaCapture.FrameSources.Values
                .FirstOrDefault(s => s.Info.SourceKind == MediaFrameSourceKind.Audio);

            if (frameSource is not null)
            {
                MediaFrameReader frameReader = mediaCapture.CreateFrameReaderAsync(frameSource).AsTask().GetAwaiter().GetResult();
                // No FrameArrived handler is attached here. Realtime mode lets the reader drop
                // frames instead of buffering them.
                frameReader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
                MediaFrameReaderStartStatus status = frameReader.StartAsync().AsTask().GetAwaiter().GetResult();
                if (status == MediaFrameReaderStartStatus.Success)
                {
                    dummyAudioFrameReader = frameReader;
                    logger.LogInformation("Open() - dummy audio frame reader started for deviceId: {DeviceId}.", mediaCaptureDeviceId);
                }
                else
                {
                    // A reader that fails to start is disposed and the field stays null, so a
                    // later Open tries again.
                    frameReader.Dispose();
                    logger.LogWarning("Open() - failed to start dummy audio frame reader (status: {Status}).", status);
                }
            }
            else
            {
                logger.LogDebug("Open() - no audio frame source available to attach dummy reader.");
            }
        }
        catch (Exception ex)
        {
            // Reader failures are only warnings. The capture opened by Connect stays in place
            // either way.
            logger.LogWarning(ex, "Open() - exception creating dummy audio frame reader (optional step skipped).");
        }
    }

    public void Close()
    {
        if (dummyAudioFrameReader is not null)
        {
            try
            {
                logger.LogInformation("Close() - stopping dummy audio frame reader for deviceId: {DeviceId}.", mediaCaptureDeviceId);
                dummyAudioFrameReader.StopAsync().AsTask().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Close() - exception stopping dummy audio frame reader.");
            }
            finally
            {
                // The reader is disposed and cleared even when StopAsync throws.
                dummyAudioFrameReader.Dispose();
                dummyAudioFrameReader = null;
            }
        }
        else
        {
            // Having no reader is not an error, so Disconnect can call Close unconditionally.
            logger.LogInformation("Close() - no dummy audio frame reader to stop for deviceId: {DeviceId}.", mediaCaptureDeviceId);
        }
    }

    public void Dispose()
    {
        // Disconnect clears all state, so calling Dispose more than once is harmless.
        Disconnect();
    }

    private readonly ILogger<MediaCaptureMicrophoneController> logger;
    private MediaCapture? mediaCapture;
    private string? mediaCaptureDeviceId;
    private MediaFrameReader? dummyAudioFrameReader;

    public MediaCaptureMicrophoneController(ILogger<MediaCaptureMicrophoneController> logger)
    {
        this.logger = logger;
    }
}
