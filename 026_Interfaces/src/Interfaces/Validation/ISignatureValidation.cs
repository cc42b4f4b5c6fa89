namespace LensControlService.Interfaces.Validation;

/// <summary>
/// Checks the Authenticode signature of a program before the service starts it.
/// </summary>
public interface ISignatureValidation
{
    bool VerifyAuthenticodeSignature(string filePath, string manufacturer);
}
