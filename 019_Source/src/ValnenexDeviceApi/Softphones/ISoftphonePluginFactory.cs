/*
 * Lets a caller check whether a descriptor is supported before creating a plugin for it.
 */
namespace CallControl.Softphones;

public interface ISoftphonePluginFactory
{
    bool CanCreate(SoftphoneDescriptor descriptor);
    ISoftphonePlugin Create(SoftphoneDescriptor descriptor);
}
