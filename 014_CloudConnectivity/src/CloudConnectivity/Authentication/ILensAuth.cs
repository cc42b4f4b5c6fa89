namespace LensControlService.CloudConnectivity.Authentication;

/// <summary>
/// Signs in to the Lens cloud with client credentials and tells whether a JSON Web Token is still valid.
/// </summary>
public interface ILensAuth
{
    Task<bool> IsJWTValid(string? jwt);

    Task<string?> GetJWTForClientCredentialsAsync(string clientId, string clientSecret, CancellationToken cancellationToken);
}
