namespace LensControlService.CallControl.Softphone.Registry;

/// <summary>
/// The softphones that the call-control clients have registered.
/// </summary>
public interface ISoftphoneRegistry
{
    /// <summary>
    /// The ids of the registered softphones that are the same softphone as the given one (itself included), so that
    /// a control message for one reaches each client's copy of it.
    /// </summary>
    IEnumerable<string> GetSiblingIds(string softphoneId);
}
