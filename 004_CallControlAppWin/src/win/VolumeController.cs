/*
 * Raises and lowers the volume of the current default multimedia render endpoint in 2 dB steps,
 * clamped to the endpoint's reported decibel range, and reports its scalar level. Every public
 * operation takes volumeLock and calls RefreshDefaultDevice to dispose the previous endpoint
 * object and fetch the current default. VolumeUp and VolumeDown then act only if that endpoint's
 * friendly name equals the name given at construction; otherwise they log and change nothing.
 * VolumeDown mutes the endpoint on reaching the minimum, and VolumeUp unmutes it whenever it
 * raises the level. Failures in these operations are logged and swallowed rather than thrown.
 */
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using System;

namespace CallControl.CallControlApp.Win
{
    /// <summary>
    /// Adjusts the volume of the default render device in fixed decibel steps.
    /// </summary>
    internal class VolumeController: IVolumeController, IDisposable
    {
        private readonly ILogger logger;
        /// <summary>
        /// Serializes each refresh-read-write sequence, because RefreshDefaultDevice disposes and
        /// replaces defaultDevice and a concurrent caller could otherwise use an endpoint object
        /// that has just been disposed.
        /// </summary>
        private readonly object volumeLock = new();

        // Volume controller owns its own device management
        private readonly MMDeviceEnumerator deviceEnumerator;
        /// <summary>
        /// Replaced on every public call and null when the last lookup failed; ConvertDBToPercent
        /// reads it without locking and is only called while volumeLock is held.
        /// </summary>
        private MMDevice? defaultDevice;
        private bool disposed;

        // Windows-specific constants
        private const float VOLUME_STEP_DB = 2.0f; // Volume decibels
        /// <summary>
        /// Tolerance for the float comparison that decides whether VolumeDown has reached the
        /// bottom of the range and should mute.
        /// </summary>
        private const float VolumeComparisonEpsilonDb = 0.001f;
        /// <summary>
        /// Friendly name the default endpoint must match before VolumeUp or VolumeDown change
        /// anything; C# string inequality compares it ordinally and case-sensitively.
        /// </summary>
        private string sdkAttachedDeviceName = string.Empty;

        public VolumeController(string deviceName, ILogger logger)
        {
            this.logger = logger;
            this.sdkAttachedDeviceName = deviceName;

            this.deviceEnumerator = new MMDeviceEnumerator();
            // An endpoint is fetched right away, and every public call fetches it again, so a
            // later change of the default output device is picked up.
            RefreshDefaultDevice();
        }

        /// <summary>
        /// Raise device volume by standard volume step
        /// </summary>
        public void VolumeUp()
        {
            lock (volumeLock)
            {
                try
                {
                    RefreshDefaultDevice();

                    if(defaultDevice == null)
                    {
                        logger.LogWarning("VolumeUp(): Default device is null");
                        return;
                    }

                    // Keeps the controller from changing another device's volume when the default
                    // render endpoint is not the one it was created for, e.g. after the user
                    // switches output.
                    if(this.sdkAttachedDeviceName != this.defaultDevice.DeviceFriendlyName)
                    {
                        logger.LogWarning("VolumeUp(): Device name mismatch. Expected: {ExpectedDeviceName}, Provided: {ProvidedDeviceName}",
                            this.defaultDevice.DeviceFriendlyName, this.sdkAttachedDeviceName);
                        return;
                    }

                    float currentDB = this.defaultDevice.AudioEndpointVolume.MasterVolumeLevel;
                    float maxDB = this.defaultDevice.AudioEndpointVolume.VolumeRange.MaxDecibels;
                    // Example with a range of -60 to 0 dB: current -1 dB gives min(1, 0) = 0, a 1
                    // dB rise; current 0 dB gives 0, so the branch below is skipped and both level
                    // and mute state stay unchanged.
                    float newDB = Math.Min(currentDB + VOLUME_STEP_DB, maxDB);

                    if (currentDB < newDB)
                    {
                        this.defaultDevice.AudioEndpointVolume.MasterVolumeLevel = newDB;
                        // These percentages are linear in dB over the device range and serve only
                        // the log message; they can differ from the scalar that GetCurrentVolume
                        // returns.
                        float currentPercent = ConvertDBToPercent(currentDB);
                        float newPercent = ConvertDBToPercent(newDB);

                        // Explicitly unmute device if it was muted
                        if (this.defaultDevice.AudioEndpointVolume.Mute)
                        {
                            this.defaultDevice.AudioEndpointVolume.Mute = false;
                        }

                        logger.LogInformation("VolumeUp(): Volume increased from {CurrentVolumeDb:F1} dB ({CurrentPercent:P0}) to {NewVolumeDb:F1} dB ({NewPercent:P0})",
                            currentDB, currentPercent, newDB, newPercent);
                    }
                    else
                    {
                        logger.LogDebug("VolumeUp(): Already at maximum volume ({CurrentVolumeDb:F1} dB)", currentDB);
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "VolumeUp() exception");
                }
            }
        }

        /// <summary>
        /// Lower device volume by standard volume step. Mutes the device when the minimum is reached.
        /// </summary>
        public void VolumeDown()
        {
            lock (volumeLock)
            {
                try
                {
                    RefreshDefaultDevice();

                    if (this.defaultDevice == null)
                    {
                        logger.LogWarning("VolumeDown(): Default device is null");
                        return;
                    }

                    if (this.sdkAttachedDeviceName != this.defaultDevice.DeviceFriendlyName)
                    {
                        logger.LogWarning("VolumeDown(): Device name mismatch. Expected: {ExpectedDeviceName}, Provided: {ProvidedDeviceName}",
                            this.defaultDevice.DeviceFriendlyName, this.sdkAttachedDeviceName);
                        return;
                    }

                    float currentDB = this.defaultDevice.AudioEndpointVolume.MasterVolumeLevel;
                    float minDB = this.defaultDevice.AudioEndpointVolume.VolumeRange.MinDecibels;
                    // Example with a range of -60 to 0 dB: current -59 gives max(-61, -60) = -60,
                    // so the level drops 1 dB and the check below mutes; current -60 gives -60,
                    // nothing changes, and only a debug message is logged.
                    float newDB = Math.Max(currentDB - VOLUME_STEP_DB, minDB);

                    if (currentDB > newDB)
                    {
                        this.defaultDevice.AudioEndpointVolume.MasterVolumeLevel = newDB;

                        // Mutes when the new level is at or within 0.001 dB of the minimum; any
                        // higher level clears an earlier mute, so stepping down from a muted state
                        // leaves audio audible.
                        if (newDB <= minDB + VolumeComparisonEpsilonDb)
                        {
                            this.defaultDevice.AudioEndpointVolume.Mute = true;
                        }
                        else if (this.defaultDevice.AudioEndpointVolume.Mute)
                        {
                            this.defaultDevice.AudioEndpointVolume.Mute = false;
                        }

                        float currentPercent = ConvertDBToPercent(currentDB);
                        float newPercent = ConvertDBToPercent(newDB);


                        logger.LogInformation("VolumeDown(): Volume decreased from {CurrentVolumeDb:F1} dB ({CurrentPercent:P0}) to {NewVolumeDb:F1} dB ({NewPercent:P0})",
                            currentDB, currentPercent, newDB, newPercent);
                    }
                    else
                    {
                        logger.LogDebug("VolumeDown(): Already at minimum volume ({CurrentVolumeDb:F1} dB)", currentDB);
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "VolumeDown() exception");
                }

            }
        }

        /// <summary>
        /// Get current volume for the endpoint as a percentage from 0.0 to 1.0
        /// </summary>
        public float GetCurrentVolume()
        {
            lock (volumeLock)
            {
                try
                {
                    RefreshDefaultDevice();
                    // Returns the endpoint's own scalar level from 0.0 to 1.0 rather than a
                    // dB-linear value, without checking the device name; 0.0 when no default
                    // endpoint could be fetched.
                    return this.defaultDevice?.AudioEndpointVolume.MasterVolumeLevelScalar ?? 0.0f;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "GetCurrentVolume() exception");
                    return 0.0f;
                }
            }
        }

        /// <summary>
        /// Convert device volume in decibels (dB) to percentage (0.0 - 1.0)
        /// </summary>
        private float ConvertDBToPercent(float volumeDB)
        {
            try
            {
                if (this.defaultDevice == null)
                    return 0.0f;

                float minDB = this.defaultDevice.AudioEndpointVolume.VolumeRange.MinDecibels;
                float maxDB = this.defaultDevice.AudioEndpointVolume.VolumeRange.MaxDecibels;

                // Clamp to valid range
                volumeDB = Math.Clamp(volumeDB, minDB, maxDB);

                // Convert dB to percentage
                float percent = (volumeDB - minDB) / (maxDB - minDB);
                return percent;
            }
            catch
            {
                // Any failure reading the range becomes 0.0 instead of an exception, since the
                // value is only used for logging.
                return 0.0f;
            }
        }

        /// <summary>
        /// Refresh the default device reference for volume and mute monitoring
        /// </summary>
        private void RefreshDefaultDevice()
        {
            try
            {
                // The previous endpoint object is disposed before being replaced, so each refresh
                // releases it.
                this.defaultDevice?.Dispose();
                // Uses the Multimedia role, so the controller follows the default render device
                // Windows picks for general playback, which can differ from the Communications
                // default.
                this.defaultDevice = this.deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "RefreshDefaultDevice() exception");
                // Clearing the field makes the public methods treat the failure as no device and
                // turn it into a warning or 0.0.
                this.defaultDevice = null;
            }
        }

        public void Dispose()
        {
            // Repeated calls return here, so the endpoint and enumerator are released once.
            if (this.disposed) return;

            this.defaultDevice?.Dispose();
            this.deviceEnumerator?.Dispose();

            this.disposed = true;
        }
    }
}
