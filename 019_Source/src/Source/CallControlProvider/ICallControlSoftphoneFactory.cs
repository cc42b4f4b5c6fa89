/*
 * Declares a factory whose Create returns an ICallControlSoftphoneAdapter.
 */
namespace CallControl.CallControlProvider;

public interface ICallControlSoftphoneFactory
{
    ICallControlSoftphoneAdapter Create();
}
