namespace LensControlService.Interfaces;

/// <summary>
/// Win32 TOKEN_TYPE.
/// </summary>
public enum TOKEN_TYPE
{
    TokenPrimary = 1,
    TokenImpersonation
}
