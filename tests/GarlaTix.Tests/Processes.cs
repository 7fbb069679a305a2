/*
 * Helpers for tests that run the solution's programs and shell commands as separate Linux
 * processes. Proc starts a built program's dll through dotnet, optionally inside a network
 * namespace via ip netns exec. It collects stdout and stderr into one shared buffer that
 * WaitForAsync polls. Sh runs a command to completion and throws on failure. Both put stubs/bin
 * ahead of the inherited PATH, so stub tools take precedence, and NetNs builds a namespace and
 * veth pair through Sh and removes them on Dispose.
 */
namespace GarlaTix.Tests;

/// <summary>A program of the solution run as its users run it (dotnet X.dll …), stubs/bin first on PATH.</summary>
public sealed class Proc : IDisposable
{
    private readonly System.Diagnostics.Process _p;
    private readonly System.Text.StringBuilder _out = new();

    public static string Root { get; } = FindRoot();
    public static string StubBin => Path.Combine(Root, "stubs", "bin");

    private static string FindRoot()
    {
        // Walks up from the test binary folder until it finds a directory containing stubs/bin;
        // Root computes this once.
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (d != null && !Directory.Exists(Path.Combine(d.FullName, "stubs", "bin"))) d = d.Parent;
        return d?.FullName ?? throw new InvalidOperationException("stubs/bin not found");
    }

    /// <summary>
    /// The parts are joined with ':', which is the Unix PATH separator.
    /// </summary>
    public static string PathWithStubs => StubBin + ":" + Environment.GetEnvironmentVariable("PATH");

    public Proc(string program, IEnumerable<string> args, string? netns = null, Dictionary<string, string>? env = null)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(netns is null ? "dotnet" : "ip")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        // With a namespace, the command becomes ip netns exec <ns> dotnet <dll>, followed by the
        // same arguments.
        if (netns is not null) foreach (var a in new[] { "netns", "exec", netns, "dotnet" }) psi.ArgumentList.Add(a);
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["PATH"] = PathWithStubs;
        // Caller entries are applied last, so they can override anything set above, including
        // PATH.
        foreach (var kv in env ?? new()) psi.Environment[kv.Key] = kv.Value;
        _p = System.Diagnostics.Process.Start(psi)!;
        // Both streams append to the same builder under its lock because the handlers run on other
        // threads, so lines from the two streams are interleaved in the order they arrive.
        _p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_out) _out.AppendLine(e.Data); };
        _p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_out) _out.AppendLine(e.Data); };
        _p.BeginOutputReadLine();
        _p.BeginErrorReadLine();
    }

    public string Output { get { lock (_out) return _out.ToString(); } }

    public async Task WaitForAsync(string text, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        // Polls every 100 ms and throws once the deadline passes, including all output seen so far
        // in the message.
        while (!Output.Contains(text))
        {
            if (DateTime.UtcNow > until) throw new TimeoutException($"'{text}' not seen in:\n{Output}");
            await Task.Delay(100);
        }
    }

    /// <summary>Ctrl+C.</summary>
    public void Interrupt() => System.Diagnostics.Process.Start("kill", "-INT " + _p.Id)!.WaitForExit();

    public async Task<int> ExitAsync(int seconds = 20)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        // If the process has not exited within the given time, the token cancels the wait and an
        // OperationCanceledException propagates.
        await _p.WaitForExitAsync(cts.Token);
        // The parameterless WaitForExit also waits for the redirected-output handlers to finish,
        // so Output is complete once this returns.
        _p.WaitForExit();
        return _p.ExitCode;
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, including the dotnet child under ip netns exec,
        // and any failure during cleanup is ignored.
        try { if (!_p.HasExited) _p.Kill(true); _p.WaitForExit(5000); } catch { }
        _p.Dispose();
    }

    /// <summary>A stand-in game: the sleep program under a name of its own, running until killed.</summary>
    public static System.Diagnostics.Process Game(string name)
    {
        // A new folder named by a GUID lets the copy keep exactly the given file name, so the
        // running process appears under that name.
        var exe = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), name);
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        File.Copy(File.Exists("/usr/bin/sleep") ? "/usr/bin/sleep" : "/bin/sleep", exe);
        Sh("chmod", "+x", exe);
        // The argument 600 keeps it running for ten minutes unless it is killed, and the caller
        // owns the returned process.
        return System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, "600") { UseShellExecute = false })!;
    }

    /// <summary>Runs a command to its end and returns its output (throws on a non-zero exit).</summary>
    public static string Sh(params string[] args)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(args[0]) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in args.Skip(1)) psi.ArgumentList.Add(a);
        psi.Environment["PATH"] = PathWithStubs;
        using var p = System.Diagnostics.Process.Start(psi)!;
        // Standard output is read to the end before standard error, and the two are concatenated
        // rather than interleaved.
        var o = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{string.Join(' ', args)} → {p.ExitCode}: {o}");
        return o;
    }
}

/// <summary>A network namespace this run makes, joined to the host by a veth pair (host 10.231.N.1, namespace 10.231.N.2).</summary>
public sealed class NetNs : IDisposable
{
    private static int _next;
    public string Name { get; }
    public string HostIp { get; }
    public string NsIp { get; }

    public NetNs()
    {
        // The number comes from a process-wide counter plus the process id mod 200, so separate
        // test runs are less likely to collide; it becomes both the name suffix and the third
        // octet of the 10.231 addresses.
        var n = Interlocked.Increment(ref _next) + Environment.ProcessId % 200;
        Name = "gtx" + n;
        HostIp = $"10.231.{n}.1";
        NsIp = $"10.231.{n}.2";
        // A leftover namespace with the same name is removed first, and a failure there only means
        // there was none.
        try { Proc.Sh("ip", "netns", "del", Name); } catch { }
        Proc.Sh("ip", "netns", "add", Name);
        // The vh end stays on the host and the vn end moves into the namespace, with each side
        // taking one address of the /30.
        Proc.Sh("ip", "link", "add", "vh" + Name, "type", "veth", "peer", "name", "vn" + Name);
        Proc.Sh("ip", "link", "set", "vn" + Name, "netns", Name);
        Proc.Sh("ip", "addr", "add", HostIp + "/30", "dev", "vh" + Name);
        Proc.Sh("ip", "link", "set", "vh" + Name, "up");
        // These steps run through Exec because the vn end and the namespace's loopback exist only
        // inside the namespace.
        Exec("ip", "addr", "add", NsIp + "/30", "dev", "vn" + Name);
        Exec("ip", "link", "set", "vn" + Name, "up");
        Exec("ip", "link", "set", "lo", "up");
    }

    public string Exec(params string[] args) => Proc.Sh(["ip", "netns", "exec", Name, .. args]);

    public void Dispose()
    {
        // Deleting the namespace takes the vn end with it, the host end is deleted separately, and
        // both steps ignore errors.
        try { Proc.Sh("ip", "netns", "del", Name); } catch { }
        try { Proc.Sh("ip", "link", "del", "vh" + Name); } catch { }
    }
}
