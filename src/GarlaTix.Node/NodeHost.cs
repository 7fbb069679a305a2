/*
 * Runs the node process from the command line: it parses flags, loads node.json or a built-in
 * default config and either runs a one-shot NAT setup or removal and exits, or starts the node. In
 * run mode it wires Ctrl+C to a cancellation token and creates NodeServer. When a relay URL is
 * set, it also builds a RelayClient whose assigned public port is posted to the control plane. It
 * then waits for the server to finish and disposes the relay.
 */
using System.Text.Json;
using System.Net.Http.Json;
using GarlaTix.Shared;

namespace GarlaTix.Node;

/// <summary>
/// 节点宿主：解析命令行、加载配置、配置/移除 NAT、启动节点服务与内网穿透。
/// </summary>
public static class NodeHost
{
    public static async Task<int> RunAsync(string[] args)
    {
        string mode = "run";
        string? cfgPath = null;
        bool noTun = false;
        string? relayUrl = null;
        string? relayKey = null;

        // Unknown arguments are ignored, and --config without a following value is skipped; a
        // later mode flag overrides an earlier one.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--config" when i + 1 < args.Length: cfgPath = args[++i]; break;
                case "--no-tun": noTun = true; break;
                case "--setup-nat": mode = "setup-nat"; break;
                case "--remove-nat": mode = "remove-nat"; break;
            }
        }
        cfgPath ??= Path.Combine(AppContext.BaseDirectory, "node.json");

        // The default config is used only when the file does not exist; a file that exists but
        // cannot be parsed lets the exception escape.
        var cfg = File.Exists(cfgPath)
            ? JsonSerializer.Deserialize<NodeConfig>(File.ReadAllText(cfgPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            : new NodeConfig(
                "node-1", "http://127.0.0.1:5080", 51820, "闪连节点服务端",
                "10.66.0.1", "255.255.255.0", Protocol.DefaultMtu, false, false);
        // The with-expressions build changed copies of the record instead of mutating the loaded
        // config.
        if (noTun) cfg = cfg with { NoTun = true };
        if (relayUrl is not null) cfg = cfg with { RelayUrl = relayUrl, RelayKey = relayKey ?? "" };

        if (mode == "setup-nat")
        {
            // The fixed prefix is kept unless TunIp has exactly four dot-separated parts; in that
            // case the prefix comes from TunIp and TunMask.
            var prefix = "10.66.0.0/24";
            if (!string.IsNullOrWhiteSpace(cfg.TunIp))
            {
                var parts = cfg.TunIp.Split('.');
                if (parts.Length == 4) prefix = NodeServer.CidrOfPublic(cfg.TunIp, cfg.TunMask);
            }
            var (code, log) = NatSetup.ApplyVerbose(prefix, cfg.TunName);
            Console.WriteLine(log);
            return code;
        }
        if (mode == "remove-nat") return NatSetup.Remove();

        Console.WriteLine("=== GarlaTix Node ===");
        Console.WriteLine("节点      : " + cfg.NodeId);
        Console.WriteLine("控制面    : " + cfg.ControlPlane);
        Console.WriteLine($"UDP 端口  : {cfg.ListenPort}");
        Console.WriteLine("TUN       : " + (cfg.NoTun ? "(disabled)" : cfg.TunName + " " + cfg.TunIp + "/24"));

        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Setting Cancel keeps the process alive so that the server can stop through the token
            // and the relay can be disposed.
            e.Cancel = true;
            Console.WriteLine("收到 Ctrl+C，准备退出…");
            cts.Cancel();
        };

        var server = new NodeServer(cfg);

        // 内网穿透：向中继注册，由中继分配公网端口
        RelayClient? relay = null;
        if (!string.IsNullOrWhiteSpace(cfg.RelayUrl))
        {
            // https becomes wss, http becomes ws, a scheme-less host gets ws, a trailing slash is
            // trimmed and /relay/node is appended unless it already appears anywhere in the URL.
            var url = cfg.RelayUrl.Trim();
            // HTTPS → WSS，HTTP → WS
            if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                url = "wss://" + url[8..];
            else if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                url = "ws://" + url[7..];
            else if (!url.StartsWith("ws://", StringComparison.OrdinalIgnoreCase) &&
                     !url.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
                url = "ws://" + url;

            url = url.TrimEnd('/');
            if (!url.Contains("/relay/node")) url = url.TrimEnd('/') + "/relay/node";

            // When no key can be found, an empty string is passed rather than null.
            relay = new RelayClient(url, cfg.NodeId, NodeAuth.Key(cfg) ?? "", Console.WriteLine);
            // 中继分配的公网端口回调到控制面
            relay.PortAssigned += async (port) =>
            {
                try
                {
                    // Each port assignment uses its own short-lived client with a 20-second
                    // timeout. A scheme-less control plane gets https, and all errors are logged
                    // instead of rethrown.
                    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                    NodeAuth.Apply(http, cfg);
                    var cp = cfg.ControlPlane.Trim().TrimEnd('/');
                    if (!cp.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                        !cp.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        cp = "https://" + cp;
                    var r = await http.PostAsJsonAsync(cp + "/api/node/relay", new { cfg.NodeId, port });
                    Console.WriteLine(r.IsSuccessStatusCode ? $"公网端口 {port} 已回写控制面" : $"回写失败: HTTP {(int)r.StatusCode}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("回写失败: " + ex.Message);
                }
            };
            // The relay is attached to the server and started before the server runs, so it is
            // already connecting when server.RunAsync begins.
            server.Relay = relay;
            relay.Start();
            Console.WriteLine("内网穿透  : " + url);
        }

        // Returns only after the server's run ends, normally after Ctrl+C cancels the token. The
        // process then returns 0 whatever the outcome.
        await server.RunAsync(cts.Token);
        if (relay != null) await relay.DisposeAsync();
        return 0;
    }
}
