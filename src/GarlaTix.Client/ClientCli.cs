/*
 * Parses command-line flags, builds the client configuration from a JSON file or built-in
 * defaults, and overlays flag values and a computed machine code on it. It then prints a summary
 * and runs a TunnelClient until Ctrl+C cancels it. The exit code comes from the tunnel client, or
 * is 1 if it throws.
 */
using System.Text.Json;
using GarlaTix.Shared;

namespace GarlaTix.Client;

public static class ClientCli
{
    public static async Task<int> RunAsync(string[] args)
    {
        bool noTun = false;
        string? cfgPath = null, card = null, server = null;
        // Unknown arguments are ignored, and a value flag that is the last argument has no value
        // after it, so that setting stays null.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--config": if (i + 1 < args.Length) cfgPath = args[++i]; break;
                case "--card": if (i + 1 < args.Length) card = args[++i]; break;
                case "--server": if (i + 1 < args.Length) server = args[++i]; break;
                case "--no-tun": noTun = true; break;
            }
        }

        // Without --config, client.json is looked for next to the executable.
        cfgPath ??= Path.Combine(AppContext.BaseDirectory, "client.json");
        ClientConfig cfg;
        if (File.Exists(cfgPath))
        {
            cfg = JsonSerializer.Deserialize<ClientConfig>(File.ReadAllText(cfgPath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        }
        else
        {
            // These defaults apply only when no file exists; the empty machine id makes the step
            // below compute one.
            cfg = new ClientConfig("http://127.0.0.1:5080", "K-2026-0001", "", Lang.T("tun.name"), "10.66.0.1", false, 30, null);
        }

        // Flags win over file values, and each override makes a new copy of the record through
        // with.
        if (card != null) cfg = cfg with { Card = card };
        if (server != null) cfg = cfg with { ControlPlane = server };
        if (noTun) cfg = cfg with { NoTun = true };
        // A configured non-blank machine id is kept as is, so the hardware is sampled only when
        // none is given.
        if (string.IsNullOrWhiteSpace(cfg.MachineId)) cfg = cfg with { MachineId = MachineId() };

        Console.WriteLine("=== GarlaTix Client ===");
        Console.WriteLine($"控制面   : {cfg.ControlPlane}");
        Console.WriteLine($"卡密     : {cfg.Card}");
        Console.WriteLine($"机器码   : {cfg.MachineId}");
        Console.WriteLine($"模式     : {(cfg.NoTun ? "no-tun（仅协议自检）" : "WinTun " + cfg.TunName)}");
        Console.WriteLine("按 Ctrl+C 断开\n");

        using var cts = new CancellationTokenSource();
        // Setting e.Cancel stops Ctrl+C from killing the process, so cancelling the token lets the
        // client disconnect on its own.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; Console.WriteLine("正在断开…"); cts.Cancel(); };

        var client = new TunnelClient(cfg);
        try
        {
            return await client.RunAsync(cts.Token, null);
        }
        catch (Exception ex)
        {
            // Only the message is printed; any exception becomes exit code 1.
            Console.WriteLine($"错误: {ex.Message}");
            return 1;
        }
    }

    public static string MachineId() => MachineCode.Compute();
}
