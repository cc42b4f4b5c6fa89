namespace LensControlService.Interfaces;

/// <summary>
/// Starts programs in the session of the user who is logged on, from the service.
/// </summary>
public interface IProcessServices
{
    /// <summary>
    /// Starts <see cref="StartProcessAsCurrentUserArgs.ProcessCommandLine"/> as the logged-on user and sets
    /// <see cref="StartProcessAsCurrentUserArgs.UserProcess"/>; false when it could not be started.
    /// </summary>
    bool StartProcessAsCurrentUser(ref StartProcessAsCurrentUserArgs args);
}
