namespace LensControlService.CloudConnectivity.GraphQl;

/// <summary>
/// Tells apart, from their messages, the cloud's errors that a retry cannot mend from those that it can.
/// </summary>
public static class GraphQlErrorMessages
{
    private static readonly (PermanentErrorType Type, string[] Phrases)[] PermanentErrors =
    [
        (PermanentErrorType.Authentication, ["unauthorized", "unauthenticated", "forbidden", "not authorized", "invalid token", "access denied"]),
        (PermanentErrorType.NotFound, ["not found", "does not exist"]),
        (PermanentErrorType.Validation, ["validation", "cannot query field", "syntax error", "unknown argument", "invalid value", "variable \"$"]),
    ];

    private static readonly string[] TransientPhrases =
        ["timeout", "timed out", "temporarily", "unavailable", "try again", "internal server error", "too many requests"];

    /// <summary>
    /// Gets whether an error message names an error that a retry cannot mend, and its kind.
    /// </summary>
    public static bool IsPermanentError(string? message, out PermanentErrorType? errorType)
    {
        errorType = string.IsNullOrEmpty(message)
            ? null
            : PermanentErrors.Where(error => error.Phrases.Any(phrase => message.Contains(phrase, StringComparison.OrdinalIgnoreCase)))
                .Select(error => (PermanentErrorType?)error.Type)
                .FirstOrDefault();
        return errorType is not null;
    }

    /// <summary>
    /// Gets whether a failed registration's error comes from the server or the network, so that registering again may succeed.
    /// </summary>
    public static bool IsTransientRegistrationError(string? error)
    {
        return !string.IsNullOrEmpty(error) && TransientPhrases.Any(phrase => error.Contains(phrase, StringComparison.OrdinalIgnoreCase));
    }
}
