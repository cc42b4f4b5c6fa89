/*
 * Lists the known softphone descriptors and finds one by process name, plugin Guid or process
 * type. Each lookup returns a Result typed with the descriptor and a string instead of a nullable
 * descriptor.
 */
using CallControl.Utilities;

namespace CallControl.Softphones;

public interface ISoftphonesRegistry
{
    IReadOnlyList<SoftphoneDescriptor> GetSoftphonesDescriptors();

    Result<SoftphoneDescriptor, string> FindSoftphoneDescriptor(string softphoneProcessName);
    Result<SoftphoneDescriptor, string> FindSoftphoneDescriptor(Guid softphonePluginGuid);
    Result<SoftphoneDescriptor, string> FindSoftphoneDescriptor(SoftphoneProcessType softphoneProcessType);
}
