/*
 * Checks the compound request for a file path. When a password is present, it reads the file,
 * passes it to the certificates utilities with the password and writes the returned bytes to a
 * temporary file. Then it hands the adjusted request to the device operations. A finally block
 * removes the temporary file whether or not the device call succeeds.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.Devices.Device;
using LensControlService.Devices.Device.Certificates;
using LensControlService.DeviceLibraries;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings
{
    /// <summary>
    /// Installs a certificate file on the device. The request's compound value holds the certificate's "FilePath" and,
    /// for a PKCS#12 file, its "Password"; such a file is re-exported in a form the device can read before it is handed
    /// to the device. The installed certificate has no value to read back, so the request is not verified.
    /// </summary>
    internal sealed class InstallDeviceCertificateSettingConfig : SettingConfigBase
    {
        private const string FilePathProperty = "FilePath";
        private const string PasswordProperty = "Password";

        private readonly IDeviceOperations deviceOperations;
        private readonly ICertificatesUtilities certificatesUtilities;

        internal InstallDeviceCertificateSettingConfig(string settingName, IDeviceOperations deviceOperations, ICertificatesUtilities certificatesUtilities) : base(settingName)
        {
            this.deviceOperations = deviceOperations;
            this.certificatesUtilities = certificatesUtilities;
        }

        public override Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
            => Task.FromResult<Setting?>(new Setting { Name = this.SettingName });

        public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
        {
            // A null compound becomes an empty list, so a missing value fails the FilePath check
            // below with an ArgumentException rather than a null reference.
            var properties = data.SettingValueCompound?.ToList() ?? [];
            var filePath = properties.FirstOrDefault(p => p.Name == FilePathProperty)?.Value?.ToString();
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentException($"Setting compound data must hold the certificate {FilePathProperty}", nameof(data));
            }

            // Any non-null Password value, whatever its content, selects the re-export path. Only
            // a missing property or a null value sends the original file as it is.
            var password = properties.FirstOrDefault(p => p.Name == PasswordProperty)?.Value?.ToString();
            string? reExportedFilePath = null;
            try
            {
                if (password is not null)
                {
                    var certBody = await File.ReadAllBytesAsync(filePath, cancellationToken);
                    // A failed re-export throws before any temporary file exists, so the finally
                    // block has nothing to delete.
                    if (!certificatesUtilities.TryDecodeAndReexportPFX(certBody, password, out var reExportedBody))
                    {
                        throw new ArgumentException("Cannot decode the certificate with the given password", nameof(data));
                    }

                    // GetTempFileName creates the file on disk. The path is stored before writing,
                    // so the finally block deletes the file even if the write fails or is
                    // cancelled.
                    reExportedFilePath = Path.GetTempFileName();
                    await File.WriteAllBytesAsync(reExportedFilePath, reExportedBody, cancellationToken);
                    // Only the FilePath property is replaced, using a record copy. Every other
                    // property, including Password, is passed to the device as given.
                    properties = [.. properties.Select(p => p.Name == FilePathProperty ? p with { Value = reExportedFilePath } : p)];
                }

                await deviceOperations.SetSettingAsync(data with { SettingValueCompound = properties, SkipVerification = true }, cancellationToken);
            }
            finally
            {
                // Only the temporary copy is deleted, never the caller's certificate file.
                if (reExportedFilePath is not null)
                {
                    File.Delete(reExportedFilePath);
                }
            }

            // Failures surface as exceptions, never as a false result.
            return true;
        }
    }
}
