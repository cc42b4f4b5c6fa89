/*
 * Runs a device certificate signing request flow exposed as a setting. SetAsync validates the
 * compound request, strips FilePath entries and records the current CSR. It then writes the
 * remaining parameters to CSR Info Provision and polls CSR File Provision with doubling delays
 * until a different non-blank value appears. That value is published as a DeviceSettingValueRead
 * event. Reads return a setting that carries only the name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.Devices.Device;
using LensControlService.DeviceLibraries;
using LensControlService.Events;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings
{
    internal sealed class CreateDeviceCertificateSettingConfig : SettingConfigBase
    {
        private const string CSRInfoProvision = "CSR Info Provision";
        private const string CSRFileProvision = "CSR File Provision";
        /// <summary>
        /// Delays are in milliseconds, as passed to Task.Delay; the first wait is already double
        /// the initial value.
        /// </summary>
        private const int DefaultFileWaitDelayInitial = 15;
        private const int DefaultFileWaitDelayMax = 240;
        private const int DefaultCsrFileRetriesMax = 10;

        private readonly IDeviceOperations deviceOperations;
        private readonly ISubscription subscription;
        private readonly int fileWaitDelayInitial;
        private readonly int fileWaitDelayMax;
        private readonly int csrFileRetriesMax;

        internal CreateDeviceCertificateSettingConfig(
            string settingName,
            IDeviceOperations deviceOperations,
            ISubscription subscription,
            int fileWaitDelayInitialMs = DefaultFileWaitDelayInitial,
            int fileWaitDelayMaxMs = DefaultFileWaitDelayMax,
            int csrFileRetriesMax = DefaultCsrFileRetriesMax) : base(settingName)
        {
            this.deviceOperations = deviceOperations;
            this.subscription = subscription;
            this.fileWaitDelayInitial = fileWaitDelayInitialMs;
            this.fileWaitDelayMax = fileWaitDelayMaxMs;
            this.csrFileRetriesMax = csrFileRetriesMax;
        }

        public override Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
            => Task.FromResult<Setting?>(new Setting { Name = this.SettingName });

        public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
        {
            ValidateSetData(data);

            var csrParams = GetCSRParams(data);

            // Throws once the retry limit is reached, so no event is published and the exception
            // reaches the caller.
            var newCsr = await SetAndWaitForNewCSRAsync(csrParams, device, cancellationToken);

            // Publish the new CSR file setting to be checked by the cloud with no debounce.
            subscription.Publish(new DeviceSettingValueRead { DeviceId = device.DeviceId, Setting = new Setting() { Name = CSRFileProvision, Value = newCsr, ValueString = newCsr } });

            return true;
        }

        private async Task<string> SetAndWaitForNewCSRAsync(IEnumerable<BusListSettingsValueCompound> csrParams, IAttachedDevice device, CancellationToken cancellationToken)
        {
            // The CSR read before the write is the baseline a new file must differ from; if this
            // read fails it is empty, and any non-blank later value then counts as new.
            var csrInitial = await GetCSRFile(device, cancellationToken);
            // ValidateSetData rejects an empty list, but a request holding only FilePath entries
            // arrives here empty: nothing is written, and the current CSR is returned and
            // published.
            if (!csrParams.Any())
            {
                return csrInitial;
            }

            await SetCSRInfoProvision(csrParams, device, cancellationToken);
            var retryTime = fileWaitDelayInitial;
            for (var retryCount = 0; retryCount < csrFileRetriesMax; retryCount++)
            {
                var csrFilePath = await GetCSRFile(device, cancellationToken);

                // return once we get a new CSR
                if (!string.IsNullOrWhiteSpace(csrFilePath) && !string.Equals(csrFilePath, csrInitial))
                {
                    return csrFilePath;
                }

                // With the defaults the waits are 30, 60 and 120 ms, then 240 ms for the remaining
                // seven tries, 1890 ms in total; a delay also follows the last check before the
                // throw.
                retryTime = Math.Min(retryTime * 2, fileWaitDelayMax);
                // Cancellation during a wait throws TaskCanceledException, which propagates out of
                // SetAsync.
                await Task.Delay(retryTime, cancellationToken);
            }

            throw new Exception($"Failed to get new CSR after {csrFileRetriesMax} attempts.");
        }

        private static void ValidateSetData(DeviceSettingRequestData data)
        {
            // Checks run in order, so null data is reported before a null or empty compound list.
            if (data == null)
            {
                throw new ArgumentException("Setting data cannot be null");
            }

            if (data.SettingValueCompound == null)
            {
                throw new ArgumentException($"Setting compound data cannot be null");
            }

            if (!data.SettingValueCompound.Any())
            {
                throw new ArgumentException($"Setting compound data cannot be empty");
            }
        }

        /// <summary>
        /// The Where is deferred and is enumerated again by Any and by the write; FilePath entries
        /// are never sent to the device.
        /// </summary>
        private static IEnumerable<BusListSettingsValueCompound> GetCSRParams(DeviceSettingRequestData data) => data.SettingValueCompound!.Where(s => s.Name != "FilePath");

        private static async Task<string> GetCSRFile(IAttachedDevice device, CancellationToken cancellationToken)
        {
            try
            {
                // The CSR is read through the device object itself, whereas the write goes through
                // deviceOperations with the primary connection bus device id as its path.
                var csrResult = await device.GetSettingAsync(CSRFileProvision, cancellationToken);
                return csrResult?.ValueString ?? "";
            }
            catch (Exception)
            {
                // Ignore the exception in cases where we aren't using the correct way to get the CSR.
                return "";
            }
        }

        // Set parameter for CSR. This results in a new CSR file to be produced.
        private async Task SetCSRInfoProvision(IEnumerable<BusListSettingsValueCompound> csrParams, IAttachedDevice device, CancellationToken cancellationToken)
        {
            // The write targets the primary connection bus device id with AutoMode off, passing
            // the filtered parameters as they are.
            await deviceOperations.SetSettingAsync(new DeviceSettingRequestData
            {
                DeviceType = device.DeviceType,
                Path = device.PrimaryConnectionBusDeviceId,
                SettingName = CSRInfoProvision,
                SettingValueCompound = csrParams,
                AutoMode = false
            }, cancellationToken);
        }
    }
}
