using System.Security.Cryptography;

namespace LensControlService.Utilities;

/// <summary>
/// Short random identifiers that tie together the log lines of one operation.
/// </summary>
public static class Identifier
{
    private const string Characters = "abcdefghijklmnopqrstuvwxyz0123456789";

    public static string New(int length) => RandomNumberGenerator.GetString(Characters, length);
}
