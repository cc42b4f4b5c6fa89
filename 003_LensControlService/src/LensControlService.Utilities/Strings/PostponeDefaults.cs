namespace LensControlService.Utilities;

/// <summary>
/// Both defaults are -1, which their own docs define as unlimited postponing.
/// </summary>
public static class PostponeDefaults
{
    /// <summary>
    ///     If set to -1 the user is allowed to indefinitely postpone the update
    /// </summary>
    public const int AllowUpdatePostponeTimes = -1;

    /// <summary>
    ///     If set to -1 the user is allowed to indefinitely postpone the application services update
    /// </summary>
    public const int AllowPostponeTimesForApplication = -1;
}
