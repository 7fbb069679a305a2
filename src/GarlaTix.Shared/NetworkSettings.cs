using System.Security.Cryptography;
using System.Text;

namespace GarlaTix.Shared;

public static class NetworkSettings
{
    /// <summary>The TLS port; plain HTTP answers on the port above it (5080).</summary>
    public const int DefaultApiPort = 5079;

    /// <summary>Demo secret only: an operator sets secret.key or NETLINK_HMAC_SECRET.</summary>
    public const string DefaultHmacSecret = "garlatix-demo-hmac-secret-change-me";
}

public static class SharedKey
{
    /// <summary>Lowercase hex of HMAC-SHA256(key = secret, message = label).</summary>
    public static string Derive(string secret, string label)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        return string.Concat(hmac.ComputeHash(Encoding.UTF8.GetBytes(label)).Select(b => b.ToString("x2")));
    }
}
