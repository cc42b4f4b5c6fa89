// Stand-in for the Azure IoT SDKs' shared access signatures: "SharedAccessSignature sr=<resource>&sig=<signature>&se=<expiry>",
// the signature being the HMAC-SHA256, with the base64 key, of the URL-encoded resource and the expiry (Unix seconds).
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.Azure.Devices.Shared;

public static class SharedAccessSignature
{
    public static string Create(string base64Key, string resource, TimeSpan validity)
    {
        string encodedResource = WebUtility.UrlEncode(resource);
        long expiry = DateTimeOffset.UtcNow.Add(validity).ToUnixTimeSeconds();
        return $"SharedAccessSignature sr={encodedResource}&sig={WebUtility.UrlEncode(Sign(base64Key, encodedResource, expiry))}&se={expiry}";
    }

    private static string Sign(string base64Key, string encodedResource, long expiry)
    {
        using var hmac = new HMACSHA256(Convert.FromBase64String(base64Key));
        return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes($"{encodedResource}\n{expiry}")));
    }
}
