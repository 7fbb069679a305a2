/*
 * Sets up Internet Connection Sharing between the adapter that has a default gateway and the named
 * tunnel adapter, and tears it down again, by running generated PowerShell scripts against the
 * HNetCfg.HNetShare COM object. Apply first picks the public adapter from .NET interface data and
 * then runs one script that clears all existing sharing and enables the new pair. The result is
 * judged from the exit code and the printed text. Remove runs a second script that disables
 * sharing on every connection. Each public method returns a success flag and a log string instead
 * of throwing, and Run captures the combined stdout and stderr of each PowerShell call.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;

namespace GarlaTix.Node;

/// <summary>
/// 用系统网络共享（ICS）开启 NAT。当 WinNAT 因端口保留范围冲突而创建失败时使用。
/// </summary>
public static class IcsSetup
{
    /// <summary>一键：启服务 + 配置 ICS（内网网卡）。</summary>
    public static (bool ok, string log) Apply(string tunAlias)
    {
        var logs = new List<string>();
        try
        {
            // Apply stops here without running PowerShell when no adapter qualifies, so the tunnel
            // alias is never checked in that case.
            var publicName = FindDefaultRouteAdapter();
            if (publicName is null)
            {
                logs.Add(" 未找到带默认网关的物理网卡");
                return (false, string.Join("\r\n", logs));
            }

            logs.Add(" 公网网卡：" + publicName);
            logs.Add(" 内网网卡：" + tunAlias);

            // Before matching connections by name, the script disables sharing on every connection
            // where it is enabled. It enables the private side first and then the public side; if
            // either call throws, it tries the reverse order. The error text from both attempts
            // goes into one message. Exit codes 2 to 5 separate the failure points, and OK is
            // printed only after one order succeeds.
            var script = string.Join("; ", new[]
            {
                "$ErrorActionPreference='Continue'",
                "try { Set-Service SharedAccess -StartupType Automatic -ErrorAction SilentlyContinue } catch {}",
                "try { Start-Service SharedAccess -ErrorAction SilentlyContinue } catch {}",
                "Start-Sleep -Milliseconds 500",
                "try {",
                "  $mgr = New-Object -ComObject HNetCfg.HNetShare",
                "  $pub = '" + Escape(publicName!) + "'",
                "  $priv = '" + Escape(tunAlias) + "'",
                "  $pubConn = $null; $privConn = $null",
                "  $mgr.EnumEveryConnection | ForEach-Object {",
                "    try {",
                "      $p = $mgr.NetConnectionProps($_)",
                "      $cfg = $mgr.INetSharingConfigurationForINetConnection($_)",
                "      if ($cfg.SharingEnabled) { try { $cfg.DisableSharing() } catch {} }",
                "      if ($p.Name -eq $pub) { $script:pubConn = $_ }",
                "      if ($p.Name -eq $priv) { $script:privConn = $_ }",
                "    } catch {}",
                "  }",
                "  if (-not $pubConn) { Write-Output 'ERR 找不到公网网卡'; exit 2 }",
                "  if (-not $privConn) { Write-Output 'ERR 找不到内网网卡'; exit 3 }",
                "  $ok=$false",
                "  try {",
                "    $mgr.INetSharingConfigurationForINetConnection($privConn).EnableSharing(1)",
                "    Start-Sleep -Milliseconds 400",
                "    $mgr.INetSharingConfigurationForINetConnection($pubConn).EnableSharing(0)",
                "    $ok=$true",
                "  } catch { $e1 = $_.Exception.Message }",
                "  if (-not $ok) {",
                "    try {",
                "      $mgr.INetSharingConfigurationForINetConnection($pubConn).EnableSharing(0)",
                "      Start-Sleep -Milliseconds 400",
                "      $mgr.INetSharingConfigurationForINetConnection($privConn).EnableSharing(1)",
                "      $ok=$true",
                "    } catch { Write-Output ('ERR ' + $_.Exception.Message + ' / 先公网后内网: ' + $e1); exit 4 }",
                "  }",
                "  Write-Output 'OK'",
                "} catch { Write-Output ('ERR ' + $_.Exception.Message); exit 5 }"
            });
            var (code, outp) = Run("powershell", $"-NoProfile -ExecutionPolicy Bypass -Command \"{script}\"");
            // Success needs exit code 0 and the text OK somewhere in the merged output, so a zero
            // exit with only ERR lines still counts as failure.
            var okTunnel = code == 0 && (outp ?? "").Trim().Contains("OK");
            if (okTunnel)
            {
                logs.Add(" ICS 共享已开启（隧道网卡会被自动配置为 192.168.137.1）");
                return (true, string.Join("\r\n", logs));
            }
            // The script's trimmed output is logged, or "exit=N" when it printed nothing, so a
            // failure always gives the caller some reason.
            logs.Add(" ICS 设置失败：" + ((outp ?? "").Trim() is var m && string.IsNullOrWhiteSpace(m) ? $"exit={code}" : m));
            // The current adapter names are listed so the user can compare them against the tunnel
            // alias, which must match a connection name exactly.
            var names = AdapterNames();
            if (names.Count > 0) logs.Add(" 当前网卡：" + string.Join(" / ", names));
            logs.Add(" 提示：先点「启动」让隧道网卡出现，再点「配置 NAT」；网卡名要和上面列表一致");
            return (false, string.Join("\r\n", logs));
        }
        catch (Exception ex)
        {
            logs.Add(" ICS 配置异常：" + ex.Message);
            return (false, string.Join("\r\n", logs));
        }
    }

    /// <summary>移除所有 ICS 共享。</summary>
    public static (bool ok, string log) Remove()
    {
        var script = string.Join("; ", new[]
        {
            "$ErrorActionPreference='Stop'",
            "try {",
            "  $mgr = New-Object -ComObject HNetCfg.HNetShare",
            "  $n = 0",
            "  $mgr.EnumEveryConnection | ForEach-Object {",
            "    $cfg = $mgr.INetSharingConfigurationForINetConnection($_)",
            "    if ($cfg.SharingEnabled) { $cfg.DisableSharing(); $script:n++ }",
            "  }",
            "  Write-Output ('OK ' + $n)",
            "} catch { Write-Output ('ERR ' + $_.Exception.Message); exit 4 }"
        });
        var (code, outp) = Run("powershell", $"-NoProfile -ExecutionPolicy Bypass -Command \"{script}\"");
        // Success needs exit 0 and output starting with OK, followed by the number of connections
        // whose sharing was disabled. Because of ErrorActionPreference Stop, the first failure
        // ends the loop with exit 4.
        return (code == 0 && (outp ?? "").Trim().StartsWith("OK"), " " + ((outp ?? "").Trim() is var m && string.IsNullOrWhiteSpace(m) ? $"exit={code}" : m));
    }

    /// <summary>
    /// Doubles single quotes for PowerShell single-quoted literals, e.g. O'Net becomes O''Net.
    /// </summary>
    private static string Escape(string s) => s.Replace("'", "''");

    /// <summary>列出 Windows 中看到的所有网卡。</summary>
    public static List<string> AdapterNames()
    {
        var list = new List<string>();
        try
        {
            var (_, outp) = Run("powershell", "-NoProfile -Command \"Get-NetAdapter | Select-Object -ExpandProperty Name\"");
            // Splitting on '\n' and trimming also removes the '\r' of CRLF output. Blank lines and
            // lines starting with ERR are dropped, and any failure yields an empty or partial
            // list.
            foreach (var line in (outp ?? "").Split('\n'))
            {
                var n = line.Trim();
                if (n.Length > 0 && !n.StartsWith("ERR")) list.Add(n);
            }
        }
        catch { }
        return list;
    }

    /// <summary>
    /// Stdout is read to the end and then stderr, and both are joined into one trimmed string. A
    /// process that could not start returns -1 with an empty string, and an exception returns -1
    /// with its message.
    /// </summary>
    private static (int code, string stdout) Run(string file, string args)
    {
        try
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            using var p = Process.Start(psi);
            if (p is null) return (-1, "");
            var so = p.StandardOutput.ReadToEnd();
            var se = p.StandardError.ReadToEnd();
            // If the process has not exited after 30 seconds, reading ExitCode throws and the
            // catch turns that into -1.
            p.WaitForExit(30000);
            return (p.ExitCode, (so + "\r\n" + se).Trim());
        }
        catch (Exception ex) { return (-1, ex.Message); }
    }

    /// <summary>
    /// Returns the name of the first interface, in enumeration order, that is up, is not loopback,
    /// is not a GarlaTix adapter and has a usable gateway; otherwise it returns null.
    /// </summary>
    private static string? FindDefaultRouteAdapter()
    {
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            // Adapters whose name contains "GarlaTix" are skipped so the tunnel itself is never
            // chosen as the public side.
            if (ni.Name.Contains("GarlaTix", StringComparison.OrdinalIgnoreCase)) continue;
            if (ni.GetIPProperties().GatewayAddresses.Any(g => g.Address != null && !g.Address.Equals(System.Net.IPAddress.Any)))
                return ni.Name;
        }
        return null;
    }
}
