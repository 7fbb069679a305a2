/*
 * Configures address translation for the tunnel subnet, first through WinNAT under one fixed NAT
 * name and then, in the verbose path, through IcsSetup when WinNAT cannot be created. Apply writes
 * its progress to the console and returns the New-NetNat exit code. ApplyVerbose collects a log
 * instead: it checks admin rights, notes existing NATs, enables IPv4 forwarding, replaces the old
 * NAT, retries after starting the WinNat service and finally falls back to ICS. Remove clears ICS
 * sharing and deletes the named NAT. Helpers run PowerShell and differ only in what they return:
 * exit code, stdout or stderr.
 */
using System.Diagnostics;
using System.Security.Principal;
using Microsoft.Win32;

namespace GarlaTix.Node;

/// <summary>
/// Windows NAT 辅助：用 WinNAT 把流量转到 GarlaTix 虚拟网段，失败时回退到 ICS。
/// 一键在节点上运行 --setup-nat（管理员），命令失败时回显真实原因。
/// </summary>
public static class NatSetup
{
    /// <summary>
    /// Both creation and removal use this name, so each setup replaces the NAT this code created
    /// last and leaves NATs with other names alone.
    /// </summary>
    private const string NatName = "GarlaTixNat";

    /// <summary>开启 IP 转发并创建 WinNAT（输出写终端）。</summary>
    public static int Apply(string internalPrefix, string tunAlias)
    {
        Console.WriteLine($"[NAT] 内部网段 {internalPrefix}，隧道网卡 {tunAlias}");
        // Forwarding is enabled and any old GarlaTixNat removed before New-NetNat, because creating
        // a NAT under an existing name fails.
        EnableForwarding();
        // Remove also turns off all ICS sharing on every connection, not only the GarlaTix one.
        Remove();
        // Unlike ApplyVerbose, this path has no service retry and no ICS fallback; a nonzero code
        // is returned as is.
        var rc = Run("powershell", $"-NoProfile -ExecutionPolicy Bypass -Command \"New-NetNat -Name '{NatName}' -InternalIPInterfaceAddressPrefix '{Quote(internalPrefix)}'\"");
        if (rc != 0)
        {
            Console.WriteLine("[NAT] New-NetNat 失败。常见原因：已存在其他 NAT（Docker/WSL/ICS）。");
            Console.WriteLine("[NAT] 可先执行: Get-NetNat | Remove-NetNat  然后重试；或改用 RRAS/ICS 手动配置。");
            return rc;
        }
        Console.WriteLine("[NAT] 已创建。验证: Get-NetNat | Format-List");
        return 0;
    }

    /// <summary>
    ///一键配置 NAT。返回（退出码, 完整日志）。退出码 0 成功。
    /// </summary>
    public static (int code, string log) ApplyVerbose(string internalPrefix, string tunAlias)
    {
        var logs = new List<string>();

        // 1) 权限
        try
        {
            // If the identity query itself throws, the empty catch lets setup continue without
            // knowing whether it is elevated.
            using var id = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(id);
            var admin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            logs.Add(admin ? " 权限：管理员" : " 权限：非管理员（New-NetNat 需要管理员）");
            // Returns 740 at once without running any PowerShell, and the log holds only the
            // rights line.
            if (!admin)
                return (740, string.Join("\r\n", logs));
        }
        catch { }

        // 2) 已有 NAT
        var existing = RunCapture("powershell", "-NoProfile -ExecutionPolicy Bypass -Command \"Get-NetNat | Select-Object -ExpandProperty Name\"");
        if (!string.IsNullOrWhiteSpace(existing))
            logs.Add(" 已存在的 NAT：" + existing.Replace("\r\n", ",").Trim());

        // 3) 开启转发（忽略返回值；部分系统无输出）
        if (!string.IsNullOrWhiteSpace(RunCapture("powershell",
            "-NoProfile -ExecutionPolicy Bypass -Command \"Get-NetIPInterface -AddressFamily IPv4 | Where-Object {$_.ConnectionState -eq 'Connected'} | Set-NetIPInterface -Forwarding Enabled; 'ok'\"")))
            logs.Add(" 转发已开启");

        // 4) 移除旧 + 创建
        RunCapture("powershell", $"-NoProfile -ExecutionPolicy Bypass -Command \"if (Get-NetNat -Name '{NatName}' -ErrorAction SilentlyContinue) {{ Remove-NetNat -Name '{NatName}' -Confirm:$false }}\"");
        // Only stderr from New-NetNat is kept, because that is where the WinNAT error text
        // appears.
        string err = "";
        var code = RunWithError("powershell",
            $"-NoProfile -ExecutionPolicy Bypass -Command \"New-NetNat -Name '{NatName}' -InternalIPInterfaceAddressPrefix '{Quote(internalPrefix)}'\"", out err);
        // On failure the WinNat service is started and set to automatic, err is reset and
        // New-NetNat runs once more, so only the second attempt's error is logged.
        if (code != 0)
        {
            // 尝试启动 NAT 服务后再创建
            logs.Add(" 尝试启动 WinNAT 服务…");
            RunCapture("powershell", "-NoProfile -ExecutionPolicy Bypass -Command \"Start-Service -Name WinNat -ErrorAction SilentlyContinue; Set-Service -Name WinNat -StartupType Automatic -ErrorAction SilentlyContinue; 'ok'\"");
            err = "";
            code = RunWithError("powershell",
                $"-NoProfile -ExecutionPolicy Bypass -Command \"New-NetNat -Name '{NatName}' -InternalIPInterfaceAddressPrefix '{Quote(internalPrefix)}'\"", out err);
        }
        // A success on either WinNAT attempt returns 0 here and never touches ICS.
        if (code == 0) { logs.Add(" NAT 已创建：" + internalPrefix + " → " + tunAlias); return (0, string.Join("\r\n", logs)); }
        if (!string.IsNullOrWhiteSpace(err)) logs.Add(" WinNAT 失败原因：" + err.Trim());

        // 5) 回退到 ICS（Internet Connection Sharing）——在 WinNAT 因端口范围被占用时仍可建立地址转换。
        logs.Add(" WinNAT 不可用，改用系统 ICS 共享…");
        // The ICS log is added as one block, and an ICS success also returns 0, so callers cannot
        // tell from the code which method worked.
        var (icsOk, icsLog) = IcsSetup.Apply(tunAlias);
        logs.Add(icsLog);
        if (icsOk)
            return (0, string.Join("\r\n", logs));

        logs.Add(" 两种方式都失败，请手动设置：");
        logs.Add("   · Win+R → ncpa.cpl → 右键能上网的网卡 → 属性 → 共享");
        logs.Add("   · 勾选允许其他网络用户连接 → 家庭网络选 闪连节点服务端");
        // When both methods fail, the returned code is the exit code of the last New-NetNat
        // attempt, not a code from ICS.
        return (code, string.Join("\r\n", logs));
    }

    /// <summary>移除 NAT，并关闭 ICS 共享。</summary>
    public static int Remove()
    {
        // The ICS result is discarded and its exceptions are swallowed, so the NAT removal below
        // always runs.
        try { IcsSetup.Remove(); } catch { }
        var rc = Run("powershell", $"-NoProfile -ExecutionPolicy Bypass -Command \"if (Get-NetNat -Name '{NatName}' -ErrorAction SilentlyContinue) {{ Remove-NetNat -Name '{NatName}' -Confirm:$false }}\"");
        Console.WriteLine(rc == 0 ? "[NAT] 已移除（如果存在）" : "[NAT] 移除失败");
        return rc;
    }

    private static void EnableForwarding()
    {
        Run("powershell", "-NoProfile -ExecutionPolicy Bypass -Command \"Get-NetIPInterface -AddressFamily IPv4 | Where-Object {$_.ConnectionState -eq 'Connected'} | Set-NetIPInterface -Forwarding Enabled\"");
    }

    /// <summary>
    /// Strips double quotes because the whole command sits inside a double-quoted -Command
    /// argument, and doubles single quotes for the inner literal; null becomes empty.
    /// </summary>
    private static string Quote(string s) => (s ?? "").Replace("'", "''").Replace("\"", "");

    /// <summary>执行命令并返回 stdout（失败时返回空串）。</summary>
    private static string RunCapture(string file, string args)
    {
        // Stderr is read and discarded so the child process cannot block on a full pipe. Any
        // exception returns an empty string, as does a process that could not start.
        try
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            using var p = Process.Start(psi);
            if (p is null) return "";
            var so = p.StandardOutput.ReadToEnd();
            _ = p.StandardError.ReadToEnd();
            p.WaitForExit(20000);
            return so.Trim();
        }
        catch { return ""; }
    }

    /// <summary>执行并返回 stderr（用于捕获 WinNAT 冲突）。</summary>
    private static int RunWithError(string file, string args, out string stderr)
    {
        stderr = "";
        try
        {
            // Returns the exit code with stderr in the out parameter. When starting the process
            // fails, it returns -1 with the exception message in stderr.
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            using var p = Process.Start(psi);
            if (p is null) return -1;
            _ = p.StandardOutput.ReadToEnd();
            stderr = p.StandardError.ReadToEnd();
            p.WaitForExit(30000);
            return p.ExitCode;
        }
        catch (Exception ex)
        {
            stderr = ex.Message;
            return -1;
        }
    }

    /// <summary>
    /// Echoes trimmed stdout and then stderr to the console. There is no try/catch, so exceptions
    /// from starting the process or reading ExitCode reach the caller.
    /// </summary>
    private static int Run(string file, string args)
    {
        var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        using var p = Process.Start(psi);
        if (p is null) return -1;
        var stdout = p.StandardOutput.ReadToEnd();
        var stderr = p.StandardError.ReadToEnd();
        p.WaitForExit(30000);
        if (!string.IsNullOrWhiteSpace(stdout)) Console.WriteLine(stdout.Trim());
        if (!string.IsNullOrWhiteSpace(stderr)) Console.WriteLine(stderr.Trim());
        return p.ExitCode;
    }
}
