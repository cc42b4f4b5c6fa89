namespace LensControlService.CloudConnectivity.GraphQl;

/// <summary>
/// The kinds of GraphQL errors that a retry cannot mend.
/// </summary>
public enum PermanentErrorType
{
    Authentication,
    NotFound,
    Validation,
}
