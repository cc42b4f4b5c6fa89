namespace CallControl.CallControlProvider;

/// <summary>
/// Factory for creating CallControlSDK softphone adapters.
/// </summary>
internal sealed class CallControlSoftphoneFactory : ICallControlSoftphoneFactory
{
    /// <inheritdoc/>
    public ICallControlSoftphoneAdapter Create() => new CallControlSoftphoneAdapter();
}
