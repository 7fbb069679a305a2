/*
 * Shared test harness. Plane builds and starts the control-plane host inside the test process,
 * configured through environment variables with a fresh temp database, and hands out HttpClients
 * aimed at it. Cli runs a console entry point in-process with Console.Out captured. Both rely on
 * process-wide state (environment variables and Console.Out), so test parallelization is turned
 * off for the whole assembly.
 */
using System.Net;
using System.Net.Sockets;
using GarlaTix.ControlPlane;
using GarlaTix.Shared;
using Microsoft.AspNetCore.Builder;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GarlaTix.Tests;

/// <summary>The control plane started in-process on free loopback ports, with its own database.</summary>
public sealed class Plane : IAsyncDisposable
{
    public const string Secret = "test-secret-0123456789";
    public const string AdminPassword = "admin-pass-1";
    /// <summary>
    /// The admin and node keys derive from the same Secret under different labels, which lets tests
    /// check that one is not accepted in place of the other.
    /// </summary>
    public static string AdminKey => SharedKey.Derive(Secret, "admin-plane");
    public static string NodeKey => SharedKey.Derive(Secret, "node-plane");

    public required WebApplication App { get; init; }
    public required int TlsPort { get; init; }
    public required string Db { get; init; }
    /// <summary>
    /// Plain HTTP listens on the port just after TlsPort, which FreePortPair checked was free.
    /// </summary>
    public string Url => $"http://127.0.0.1:{TlsPort + 1}";

    public static async Task<Plane> StartAsync(string? db = null, Dictionary<string, string?>? env = null)
    {
        // A new database is used for every start unless the caller passes an existing file back in
        // to reopen it.
        db ??= Path.Combine(Path.GetTempPath(), "garlatix-test-" + Guid.NewGuid().ToString("N") + ".db");
        var port = FreePortPair();
        var vars = new Dictionary<string, string?>
        {
            ["GARLATIX_HTTP_PORT"] = port.ToString(), ["GARLATIX_DB"] = db, ["NETLINK_HMAC_SECRET"] = Secret,
            ["GARLATIX_ADMIN_PASSWORD"] = AdminPassword,
        };
        // Caller entries replace the defaults, and a null value leaves that variable unset for the
        // build.
        foreach (var kv in env ?? new()) vars[kv.Key] = kv.Value;
        foreach (var kv in vars) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
        WebApplication app;
        try { app = ControlPlaneHost.Build(["--Logging:LogLevel:Default=Warning"]); }
        finally { foreach (var kv in vars) Environment.SetEnvironmentVariable(kv.Key, null); }
        await app.StartAsync();
        return new Plane { App = app, TlsPort = port, Db = db };
    }

    public HttpClient Http(string? adminKey = null)
    {
        var http = new HttpClient { BaseAddress = new Uri(Url) };
        if (adminKey != null) http.DefaultRequestHeaders.Add("X-Admin-Key", adminKey);
        return http;
    }

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
    }

    public static int FreePort(SocketType type = SocketType.Stream)
    {
        // Binding to port 0 lets the operating system choose a port; the socket closes on return,
        // so the port is only likely, not certain, to remain free.
        using var s = new Socket(AddressFamily.InterNetwork, type, type == SocketType.Stream ? ProtocolType.Tcp : ProtocolType.Udp);
        s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)s.LocalEndPoint!).Port;
    }

    private static int FreePortPair()
    {
        for (var i = 0; i < 50; i++)
        {
            var p = FreePort();
            // Also requires p + 1 to be bindable on all interfaces, and tries up to 50 candidate
            // ports before giving up.
            try { using var l = new TcpListener(IPAddress.Any, p + 1); l.Start(); return p; } catch (SocketException) { }
        }
        throw new InvalidOperationException("no free port pair");
    }
}

public static class Cli
{
    /// <summary>Runs a program's own start with its console output captured.</summary>
    public static async Task<(int Code, string Output)> RunAsync(Func<string[], Task<int>> main, params string[] args)
    {
        var old = Console.Out;
        var sw = new StringWriter();
        Console.SetOut(sw);
        // Only Console.Out is captured, and the original writer is restored even if main throws.
        try { return (await main(args), sw.ToString()); }
        finally { Console.SetOut(old); }
    }

    /// <summary>
    /// Puts the plane's Url and the admin key in front, so tests pass only the command words.
    /// </summary>
    public static Task<(int Code, string Output)> Admin(Plane plane, params string[] args) =>
        RunAsync(GarlaTix.Admin.AdminCli.RunAsync, ["--server", plane.Url, "--key", Plane.AdminKey, .. args]);
}
