/*
 * Contract for a component that holds a device identifier and can resolve it asynchronously.
 */
using System.Threading.Tasks;

public interface IDeviceIdResolver
{
    string DeviceId { get; set; }
    Task<string> ResolveDeviceIdAsync();
}
