using System.Net;

namespace GarlaTix.Shared;

/// <summary>IPv4 helpers: CIDR parsing, dotted text, the destination of an IP packet.</summary>
public static class IpUtil
{
    /// <summary>"a.b.c.d/n" (or a bare address as /32) → network and prefix; null when malformed.</summary>
    public static (uint net, int prefix)? ParseCidr(string cidr)
    {
        if (string.IsNullOrWhiteSpace(cidr)) return null;
        var parts = cidr.Trim().Split('/');
        if (parts.Length > 2 || parts[0].Split('.').Length != 4) return null;
        if (!IPAddress.TryParse(parts[0], out var ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return null;
        var prefix = 32;
        if (parts.Length == 2 && (!int.TryParse(parts[1], out prefix) || prefix < 0 || prefix > 32)) return null;
        var b = ip.GetAddressBytes();
        var value = ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        var mask = prefix == 0 ? 0u : 0xFFFFFFFFu << (32 - prefix);
        return (value & mask, prefix);
    }

    public static string ToIpString(uint ip) => $"{ip >> 24}.{(ip >> 16) & 0xFF}.{(ip >> 8) & 0xFF}.{ip & 0xFF}";

    /// <summary>Destination address of an IPv4 packet; null for anything else.</summary>
    public static IPAddress? GetDst(ReadOnlySpan<byte> packet)
    {
        if (packet.Length < 20 || packet[0] >> 4 != 4) return null;
        return new IPAddress(packet.Slice(16, 4).ToArray());
    }
}
