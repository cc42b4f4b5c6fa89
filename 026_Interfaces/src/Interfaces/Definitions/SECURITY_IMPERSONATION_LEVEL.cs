/*
 * The members take the values 0 to 3 in the order they are declared, matching the Win32 numbering.
 */
namespace LensControlService.Interfaces;

/// <summary>
/// Win32 SECURITY_IMPERSONATION_LEVEL.
/// </summary>
public enum SECURITY_IMPERSONATION_LEVEL
{
    SecurityAnonymous,
    SecurityIdentification,
    SecurityImpersonation,
    SecurityDelegation
}
