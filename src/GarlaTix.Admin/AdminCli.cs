/*
 * Command-line admin client that turns terminal arguments into JSON HTTP calls against a
 * control-plane server for users, cards, nodes and the CIDR whitelist. RunAsync takes --server and
 * --key from anywhere in the arguments, with environment variables as defaults, builds a client
 * that sends the key in a header, stores it in the shared static _http and dispatches on the first
 * remaining word. Each command handler then switches on its subcommand, reads options through Arg
 * and Str, and prints either the raw response body or a JSON array formatted as aligned columns.
 * Exit codes are 0 once a request has been sent whatever its HTTP status, 1 for usage errors, and
 * 2 when an HttpRequestException reaches RunAsync.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GarlaTix.Admin;

/// <summary>
/// 终端管理工具：用户、卡密、节点、白名单。
/// garlatix-admin [--server URL] [--key KEY] 命令…
/// </summary>
public static class AdminCli
{
    /// <summary>
    /// Shared client used by every command handler; handlers work only after RunAsync has replaced
    /// this default instance with one that carries the base address and admin key.
    /// </summary>
    private static HttpClient _http = new();

    public static async Task<int> RunAsync(string[] args)
    {
        var server = Environment.GetEnvironmentVariable("GARLATIX_SERVER") ?? "http://127.0.0.1:5080";
        var key = Environment.GetEnvironmentVariable("GARLATIX_ADMIN_KEY") ?? "CHANGE_ME_ADMIN_KEY";

        var rest = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            var a = args[i];
            // Matched option pairs are consumed and skipped, so --server and --key may appear
            // before or after the command words; a trailing --server with no value stays in rest
            // as an ordinary word.
            if (a == "--server" && i + 1 < args.Length) { server = args[++i]; continue; }
            if (a == "--key" && i + 1 < args.Length) { key = args[++i]; continue; }
            rest.Add(args[i]);
        }
        // Asking for help, or giving no command at all, prints usage and counts as success (exit
        // 0).
        if (rest.Count == 0 || rest[0] is "-h" or "--help") { PrintHelp(); return 0; }

        using var http = new HttpClient { BaseAddress = new Uri(server) };
        http.DefaultRequestHeaders.Add("X-Admin-Key", key);
        // Handlers read _http rather than taking the client as a parameter, so this assignment
        // must happen before the switch below.
        _http = http;

        try
        {
            // Each handler gets the arguments without the command word, so its a[0] is the
            // subcommand; only HttpRequestException is caught, so ArgumentException from a missing
            // required option and FormatException from int.Parse reach the caller.
            return rest[0] switch
            {
                "user" => await UserCommand(rest.Skip(1).ToArray()),
                "card" => await CardCommand(rest.Skip(1).ToArray()),
                "node" => await NodeCommand(rest.Skip(1).ToArray()),
                "cidr" => await CidrCommand(rest.Skip(1).ToArray()),
                _ => Unknown(rest[0]),
            };
        }
        catch (HttpRequestException e)
        {
            Console.WriteLine($"请求失败: {e.Message}");
            return 2;
        }
    }

    private static int Unknown(string cmd)
    {
        Console.WriteLine($"未知命令: {cmd}");
        PrintHelp();
        return 1;
    }

    // ---------------- 卡密 ----------------

    private static async Task<int> CardCommand(string[] a)
    {
        if (a.Length == 0) { PrintHelp(); return 1; }
        switch (a[0])
        {
            case "new":
            {
                // Arg falls back to the default when the option is absent or its value is not an
                // integer, e.g. --count abc gives 1.
                var count = Arg(a, "--count", 1);
                var days = Arg(a, "--days", 30);
                var node = Str(a, "--node", "node-1")!;
                var tunStart = Str(a, "--tun-start", "10.66.0.2")!;
                var note = Str(a, "--note", null);
                // The default prefix is "K-" plus the two-digit year and two-digit month of the
                // local clock.
                var prefix = Str(a, "--prefix", "K-" + DateTime.Now.ToString("yyMM"))!;

                // --tun-start must have at least four dot-separated parts with a numeric fourth
                // part, or Split indexing or int.Parse throws before any card is created.
                var parts = tunStart.Split('.');
                var baseLast = int.Parse(parts[3]);
                // Expiry is computed once, so every card in the batch shares the same Unix
                // timestamp.
                var expire = DateTimeOffset.UtcNow.AddDays(days).ToUnixTimeSeconds();
                for (var i = 0; i < count; i++)
                {
                    // RandomNumberGenerator.GetInt32 excludes its upper bound, so each numeric
                    // group is in 1000..9998, giving ids shaped prefix-NNNN-NNNN.
                    var cardId = $"{prefix}-{RandomNumberGenerator.GetInt32(1000, 9999)}-{RandomNumberGenerator.GetInt32(1000, 9999)}";
                    // Only the last octet advances: with a start ending in .2 and --count 3 the
                    // cards get .2, .3 and .4, the first three parts being copied as text.
                    var tunIp = $"{parts[0]}.{parts[1]}.{parts[2]}.{baseLast + i}";
                    var resp = await _http.PostAsJsonAsync("/admin/cards", new { card = cardId, expire, days = 1, nodeId = node, tunIp, note });
                    var text = await resp.Content.ReadAsStringAsync();
                    // A failed response prints the body and the loop continues with the next card;
                    // the command still returns 0.
                    Console.WriteLine(resp.IsSuccessStatusCode ? $"{cardId}\t{tunIp}\t{DateTimeOffset.FromUnixTimeSeconds(expire).ToLocalTime():yyyy-MM-dd HH:mm}" : $"失败: {text}");
                }
                return 0;
            }
            case "list":
            {
                // GetFromJsonAsync throws HttpRequestException on a non-success status, which
                // RunAsync turns into exit 2; a missing property in any element throws from
                // GetProperty.
                var list = await _http.GetFromJsonAsync<JsonElement>("/admin/cards");
                // Negative alignment widths left-align each header so data rows below use the same
                // column widths.
                Console.WriteLine($"{"卡密",-28} {"到期",-18} {"节点",-10} {"隧道IP",-12} 启用  备注");
                foreach (var c in list.EnumerateArray())
                {
                    Console.WriteLine($"{c.GetProperty("card").GetString(),-28} {c.GetProperty("expireText").GetString(),-18} {c.GetProperty("nodeId").GetString(),-10} {c.GetProperty("tunIp").GetString(),-12} {c.GetProperty("enabled").GetBoolean(),-5} {c.GetProperty("note").GetString()}");
                }
                return 0;
            }
            case "del":
            {
                if (a.Length < 2) { Console.WriteLine("用法: card del <卡密>"); return 1; }
                // EscapeDataString keeps the card id as a single path segment even if it contains
                // '/' or spaces.
                var r = await _http.DeleteAsync("/admin/cards/" + Uri.EscapeDataString(a[1]));
                Console.WriteLine(await r.Content.ReadAsStringAsync());
                return 0;
            }
            default: PrintHelp(); return 1;
        }
    }

    // ---------------- 用户 ----------------

    private static async Task<int> UserCommand(string[] a)
    {
        if (a.Length == 0) { PrintHelp(); return 1; }
        switch (a[0])
        {
            case "add":
            {
                // Required options throw instead of printing usage, and RunAsync does not catch
                // ArgumentException.
                var name = Str(a, "--name", null) ?? throw new ArgumentException("--name 必填");
                var pass = Str(a, "--pass", null) ?? throw new ArgumentException("--pass 必填");
                var days = Arg(a, "--days", 30);
                var node = Str(a, "--node", "node-1")!;
                var tun = Str(a, "--tun", "10.66.0.2")!;
                var note = Str(a, "--note", null);
                // expireAt is sent as an explicit null alongside days, so the request carries a
                // day count rather than an absolute expiry.
                var r = await _http.PostAsJsonAsync("/admin/users", new { username = name, password = pass, expireAt = (long?)null, days, nodeId = node, tunIp = tun, note });
                Console.WriteLine(await r.Content.ReadAsStringAsync());
                return 0;
            }
            case "list":
            {
                var list = await _http.GetFromJsonAsync<JsonElement>("/admin/users");
                Console.WriteLine($"{"账号",-16} {"到期",-18} {"节点",-8} {"隧道IP",-12} {"机器码",-18} 启用");
                foreach (var u in list.EnumerateArray())
                {
                    Console.WriteLine($"{u.GetProperty("username").GetString(),-16} {u.GetProperty("expireText").GetString(),-18} {u.GetProperty("nodeId").GetString(),-8} {u.GetProperty("tunIp").GetString(),-12} {u.GetProperty("machineId").GetString(),-18} {u.GetProperty("enabled").GetBoolean()}");
                }
                return 0;
            }
            case "days":
            {
                if (a.Length < 3) { Console.WriteLine("用法: user days <账号> <天数>"); return 1; }
                // The day count is parsed with int.Parse, so a non-numeric value throws
                // FormatException; negative numbers are passed through unchanged.
                var r = await _http.PostAsJsonAsync("/admin/users/" + Uri.EscapeDataString(a[1]) + "/days", new { days = int.Parse(a[2]) });
                Console.WriteLine(await r.Content.ReadAsStringAsync());
                return 0;
            }
            case "unbind":
            {
                if (a.Length < 2) { Console.WriteLine("用法: user unbind <账号>"); return 1; }
                // Unbind sends an empty JSON object as the body; the action is selected by the
                // path alone.
                var r = await _http.PostAsJsonAsync("/admin/users/" + Uri.EscapeDataString(a[1]) + "/unbind", new { });
                Console.WriteLine(await r.Content.ReadAsStringAsync());
                return 0;
            }
            case "del":
            {
                if (a.Length < 2) { Console.WriteLine("用法: user del <账号>"); return 1; }
                var r = await _http.DeleteAsync("/admin/users/" + Uri.EscapeDataString(a[1]));
                Console.WriteLine(await r.Content.ReadAsStringAsync());
                return 0;
            }
            default: PrintHelp(); return 1;
        }
    }

    // ---------------- 节点 ----------------

    private static async Task<int> NodeCommand(string[] a)
    {
        if (a.Length == 0) { PrintHelp(); return 1; }
        switch (a[0])
        {
            case "add":
            {
                var id = Str(a, "--id", null) ?? throw new ArgumentException("--id 必填");
                var endpoint = Str(a, "--endpoint", null) ?? throw new ArgumentException("--endpoint 必填，例如 1.2.3.4:51820");
                var region = Str(a, "--region", "");
                // Nodes are registered with an empty public key; region defaults to an empty
                // string when --region is absent.
                var r = await _http.PostAsJsonAsync("/admin/nodes", new { id, endpoint, publicKey = "", region });
                Console.WriteLine(await r.Content.ReadAsStringAsync());
                return 0;
            }
            case "list":
            {
                var list = await _http.GetFromJsonAsync<JsonElement>("/admin/nodes");
                Console.WriteLine($"{"节点",-10} {"地址",-24} {"区域",-8} {"在线",-6} {"会话",-6} 心跳");
                foreach (var n in list.EnumerateArray())
                {
                    Console.WriteLine($"{n.GetProperty("id").GetString(),-10} {n.GetProperty("endpoint").GetString(),-24} {n.GetProperty("region").GetString(),-8} {n.GetProperty("online").GetBoolean(),-6} {n.GetProperty("sessions").GetInt32(),-6} {n.GetProperty("lastSeen").GetString()}");
                }
                return 0;
            }
            default: PrintHelp(); return 1;
        }
    }

    // ---------------- 白名单 ----------------

    private static async Task<int> CidrCommand(string[] a)
    {
        if (a.Length == 0) { PrintHelp(); return 1; }
        switch (a[0])
        {
            case "show":
            {
                // This read goes to /api/cidr rather than /admin, but the client still sends the
                // admin key header on it.
                var v = await _http.GetFromJsonAsync<JsonElement>("/api/cidr");
                Console.WriteLine($"v{v.GetProperty("ver").GetInt32()}  md5={v.GetProperty("md5").GetString()}");
                foreach (var c in v.GetProperty("cidrs").EnumerateArray())
                    Console.WriteLine("  " + c.GetString());
                return 0;
            }
            case "publish":
            {
                string[] cidrs;
                var file = Str(a, "--file", null);
                // --file takes precedence; --cidr is read only when no file is given.
                if (file != null)
                {
                    // Lines are trimmed, then blank lines and lines starting with '#' are dropped,
                    // e.g. "  a/24 ", "#x", "" yields just "a/24".
                    cidrs = File.ReadAllLines(file)
                        .Select(l => l.Trim())
                        .Where(l => l.Length > 0 && !l.StartsWith('#'))
                        .ToArray();
                }
                else
                {
                    // RemoveEmptyEntries drops the gaps in "a,,b" but does not trim spaces around
                    // entries.
                    cidrs = (Str(a, "--cidr", "") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
                }
                // An empty list is rejected locally with exit 1, before any request is sent.
                if (cidrs.Length == 0) { Console.WriteLine("没有可发布的网段"); return 1; }

                var r = await _http.PostAsJsonAsync("/admin/cidr", new { cidrs });
                Console.WriteLine(await r.Content.ReadAsStringAsync());
                return 0;
            }
            default: PrintHelp(); return 1;
        }
    }

    // ---------------- 辅助 ----------------

    private static int Arg(string[] a, string name, int def)
    {
        // Only the first occurrence of the option name is used, and it must match exactly.
        var i = Array.IndexOf(a, name);
        return (i >= 0 && i + 1 < a.Length && int.TryParse(a[i + 1], out var v)) ? v : def;
    }

    private static string? Str(string[] a, string name, string? def)
    {
        var i = Array.IndexOf(a, name);
        // The following word is returned even if it is another option: "--note --days" yields note
        // "--days".
        return (i >= 0 && i + 1 < a.Length) ? a[i + 1] : def;
    }

    private static void PrintHelp()
    {
        // The help text is built in one StringBuilder and written to standard output with a single
        // Write call.
        Console.Write(new StringBuilder()
            .AppendLine("GarlaTix 管理工具")
            .AppendLine()
            .AppendLine("  --server <url>   控制面地址（默认 http://127.0.0.1:5080）")
            .AppendLine("  --key <key>      管理密钥（默认取 GARLATIX_ADMIN_KEY）")
            .AppendLine()
            .AppendLine("  user add  --name test --pass 123456 --days 30 --node node-1")
            .AppendLine("  user list / user days <账号> <天数> / user unbind <账号> / user del <账号>")
            .AppendLine("  card new  --count 10 --days 30 --node node-1 [--tun-start 10.66.0.2] [--prefix K-2611]")
            .AppendLine("  card list")
            .AppendLine("  card del  <卡密>")
            .AppendLine("  node add  --id node-1 --endpoint 1.2.3.4:51820 [--region 武汉]")
            .AppendLine("  node list")
            .AppendLine("  cidr show")
            .AppendLine("  cidr publish --cidr 203.0.113.0/24,198.51.100.0/24")
            .AppendLine("  cidr publish --file cidrs.txt"));
    }
}
