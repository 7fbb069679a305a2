/*
 * Derives a per-machine identifier from four hardware samples: the disk and baseboard serial
 * numbers from WMI, a local adapter MAC, and the gateway MAC found by ARP. The samples are joined
 * with "|" and hashed with SHA-256. Each sampler catches its own errors and returns an empty
 * string, so a source that cannot be read changes the hash instead of failing. Compute caches its
 * result, while Describe samples the same sources again without hashing so they can be compared.
 */
using System.Security.Cryptography;
using System.Text;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace GarlaTix.Client;

/// <summary>
/// 客户端机器码：
///   机器码 = SHA-256( 硬盘序列号 + "|" + 主板序列号 + "|" + 默认网卡 MAC + "|" + 网关 MAC ) 的十六进制前 32 位（小写）。
/// 结果在进程内缓存。
/// </summary>
public static class MachineCode
{
    /// <summary>
    /// Set by Compute and reused on later calls until refresh is true.
    /// </summary>
    private static string? _cached;

    /// <summary>
    /// Win32 SendARP returns 0 on success and writes the hardware address into macAddr, updating
    /// phyAddrLen to the number of bytes written.
    /// </summary>
    [DllImport("iphlpapi.dll", EntryPoint = "SendARP", ExactSpelling = true)]
    private static extern int SendARP(uint destIp, uint srcIp, byte[] macAddr, ref uint phyAddrLen);

    /// <param name="refresh">为 true 时忽略缓存，重新计算。</param>
    public static string Compute(bool refresh = false)
    {
        if (!refresh && _cached != null) return _cached;
        var parts = new List<string>
        {
            Wmi("Win32_DiskDrive", "SerialNumber"),
            Wmi("Win32_BaseBoard", "SerialNumber"),
            DefaultAdapterMac(),
            GatewayMac()
        };
        // Null or padded samples are normalised, so four empty samples join to "|||" and still
        // hash.
        var str = string.Join("|", parts.Select(p => (p ?? "").Trim()));
        var raw = SHA256.HashData(Encoding.UTF8.GetBytes(str));
        // The 32-byte digest becomes 64 uppercase hex characters; the first 32 (the first 16
        // bytes) are kept and lowercased.
        _cached = Convert.ToHexString(raw)[..32].ToLowerInvariant();
        return _cached;
    }

    /// <summary>诊断输出：展示当前采样到的原料，便于排查"机器码不一致"。</summary>
    public static string Describe()
    {
        return string.Join(" | ", new[]
        {
            "disk=" + Wmi("Win32_DiskDrive", "SerialNumber"),
            "board=" + Wmi("Win32_BaseBoard", "SerialNumber"),
            "mac=" + DefaultAdapterMac(),
            "gwmac=" + GatewayMac()
        });
    }

    private static string Wmi(string cls, string prop)
    {
        try
        {
            using var s = new ManagementObjectSearcher($"SELECT {prop} FROM {cls}");
            // Only the first instance with a usable value counts, for example the first disk drive
            // listed; the listed placeholder text is skipped.
            foreach (ManagementBaseObject o in s.Get())
            {
                var v = o[prop]?.ToString()?.Trim();
                if (!string.IsNullOrWhiteSpace(v) && v != "To be filled by O.E.M.") return v;
            }
        }
        catch { }
        return "";
    }

    /// <summary>优先取已启用、有网关、非回环/隧道网卡的 MAC；否则取首个已启用的非回环网卡。</summary>
    private static string DefaultAdapterMac()
    {
        try
        {
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus != OperationalStatus.Up) continue;
                var t = n.NetworkInterfaceType;
                if (t == NetworkInterfaceType.Loopback || t == NetworkInterfaceType.Tunnel) continue;
                // Requiring a gateway favours the adapter that actually routes traffic over
                // virtual or idle ones.
                if (n.GetIPProperties().GatewayAddresses.Count == 0) continue;
                var mac = n.GetPhysicalAddress().ToString();
                if (!string.IsNullOrWhiteSpace(mac)) return mac;
            }
            // The fallback drops the tunnel and gateway filters and the empty-MAC check, and takes
            // the first adapter that is up and not loopback.
            return NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up &&
                                     n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                ?.GetPhysicalAddress().ToString() ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>通过 ARP 查询首个 IPv4 网关的物理地址，格式 XX-XX-XX-XX-XX-XX。</summary>
    private static string GatewayMac()
    {
        try
        {
            // Takes the first IPv4 gateway in adapter enumeration order, whatever the adapter's
            // state.
            var gw = NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().GatewayAddresses)
                .Select(g => g.Address)
                .FirstOrDefault(a => a != null && a.AddressFamily == AddressFamily.InterNetwork);
            if (gw == null) return "";

            var mac = new byte[6];
            uint len = (uint)mac.Length;
            // BitConverter reads the address bytes in host order, which on a little-endian machine
            // keeps them in network order as SendARP expects. A source of 0 lets the system choose
            // the interface, and a non-zero result or zero length yields "".
            if (SendARP(BitConverter.ToUInt32(gw.GetAddressBytes(), 0), 0, mac, ref len) != 0 || len == 0) return "";
            // Only the reported length is used, so bytes 0x0A, 0x1B become "0A-1B".
            return string.Join("-", mac.Take((int)len).Select(b => b.ToString("X2")));
        }
        catch
        {
            return "";
        }
    }
}
