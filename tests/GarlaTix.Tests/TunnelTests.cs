/*
 * These are end-to-end tests that run the GarlaTix client and node programs against a control
 * plane started per test and check their behaviour through process output, exit codes and the
 * admin API. Setup registers nodes and cards over HTTP and writes JSON config files for the
 * programs. UdpLink sits between client and node on loopback to lose or repeat chosen datagrams,
 * so handshake retries and duplicate-frame handling can be tested. Several tests also work on real
 * network state, such as TUN devices, routes, iptables rules or a NetNs namespace, and compare it
 * before and after.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using GarlaTix.Shared;
using Xunit;

namespace GarlaTix.Tests;

/// <summary>Setting up accounts and nodes on a running control plane, and writing the programs' configs.</summary>
public static class Setup
{
    /// <summary>
    /// Registers a node through the admin API using the admin key. The region is always sent empty,
    /// and endpoint is the address that logins will hand to clients.
    /// </summary>
    public static async Task AddNode(Plane p, string id, string endpoint)
    {
        using var http = p.Http(Plane.AdminKey);
        (await http.PostAsJsonAsync("/admin/nodes", new { id, endpoint, region = "" })).EnsureSuccessStatusCode();
    }

    /// <summary>A node that has sent its heartbeat, so logins can pick it.</summary>
    public static async Task OnlineNode(Plane p, string id = "node-1")
    {
        // The endpoint is never dialled here, so a fixed loopback port is enough; only the
        // heartbeat below makes the node selectable.
        await AddNode(p, id, "127.0.0.1:1");
        using var http = p.Http();
        http.DefaultRequestHeaders.Add("X-Node-Key", Plane.NodeKey);
        (await http.PostAsJsonAsync("/api/node/heartbeat", new NodeHeartbeatRequest(id, 0))).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Logs in with user name and password, leaving the LoginRequest's first field empty, and
    /// returns the raw response so callers can check refusals as well as successes.
    /// </summary>
    public static async Task<HttpResponseMessage> Login(Plane p, string user, string pass, string machine = "machine-A") =>
        await p.Http().PostAsJsonAsync("/api/login", new LoginRequest("", machine, "1.0.0", user, pass));

    /// <summary>
    /// Creates a card, or overwrites one when card names an existing id, which the heartbeat test
    /// relies on. It defaults to three days of validity in Unix seconds and a random id such as
    /// "T-" followed by 12 hex digits of a GUID, and returns the id.
    /// </summary>
    public static async Task<string> Card(Plane p, long? expire = null, bool enabled = true, string node = "node-1", string? card = null)
    {
        card ??= "T-" + Guid.NewGuid().ToString("N")[..12];
        using var http = p.Http(Plane.AdminKey);
        (await http.PostAsJsonAsync("/admin/cards", new
        {
            card, expire = expire ?? DateTimeOffset.UtcNow.AddDays(3).ToUnixTimeSeconds(), nodeId = node, tunIp = "", note = "", enabled,
        })).EnsureSuccessStatusCode();
        return card;
    }

    /// <summary>
    /// Each call makes its own temporary directory, so configs written by one test never overwrite
    /// another's.
    /// </summary>
    public static string Json(object value)
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "cfg.json");
        File.WriteAllText(file, JsonSerializer.Serialize(value));
        return file;
    }

    /// <summary>
    /// Node config with TUN off by default and NAT setup off. The node key matches Plane.NodeKey so
    /// its heartbeats are accepted.
    /// </summary>
    public static string NodeConfig(string controlPlane, int port, bool noTun = true, string tunName = "gtxnode", string? relayUrl = null) => Json(new
    {
        NodeId = "node-1", ControlPlane = controlPlane, ListenPort = port, TunName = tunName, TunIp = "10.66.0.1",
        TunMask = "255.255.255.0", Mtu = 1380, NoTun = noTun, SetupNat = false, RelayUrl = relayUrl,
        NodeKey = Plane.NodeKey, LanSubnet = "127.0.0.0/24",
    });

    /// <summary>
    /// The client reaches the plane at p.Url. The 5 and extraGames are passed straight into
    /// ClientConfig.
    /// </summary>
    public static string ClientConfig(Plane p, string card, string machine = "", bool noTun = true, string tunName = "gtxclient", string[]? extraGames = null) =>
        Json(new ClientConfig(p.Url, card, machine, tunName, "10.66.0.1", noTun, 5, extraGames));

    /// <summary>A node program on loopback, registered (at its port, or behind the link given) and past its first heartbeat.</summary>
    public static async Task<Proc> LocalNode(Plane p, UdpLink? link = null)
    {
        // With a link, the node listens on the link's NodePort but is registered at the link's
        // front endpoint, so clients are steered through the link. Without one, it gets a free UDP
        // port and is registered at that port directly.
        var port = link?.NodePort ?? Plane.FreePort(SocketType.Dgram);
        await AddNode(p, "node-1", link?.Endpoint ?? "127.0.0.1:" + port);
        var node = new Proc("GarlaTix.Node", ["--config", NodeConfig(p.Url, port), "--no-tun"]);
        // Returns only after the node logs its heartbeat text, so logins made afterwards can be
        // assigned to this node.
        await node.WaitForAsync("心跳上报");
        return node;
    }

    public static async Task<JsonElement> AdminGet(Plane p, string path) =>
        await p.Http(Plane.AdminKey).GetFromJsonAsync<JsonElement>(path);
}

/// <summary>A UDP link in front of a node on loopback that loses or repeats the client's datagrams as a test says.</summary>
public sealed class UdpLink : IDisposable
{
    /// <summary>
    /// _front faces the client and _back faces the node. Both bind to ephemeral loopback ports.
    /// </summary>
    private readonly UdpClient _front = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly UdpClient _back = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly CancellationTokenSource _cts = new();
    public string Endpoint => _front.Client.LocalEndPoint!.ToString()!;
    /// <summary>
    /// Picked when the link is built. LocalNode starts the node on this port, so nothing listens on
    /// it before then.
    /// </summary>
    public int NodePort { get; } = Plane.FreePort(SocketType.Dgram);

    /// <param name="copies">how often the client's n-th datagram (from 1) goes on to the node: 0 loses it.</param>
    public UdpLink(Func<int, byte[], int> copies)
    {
        IPEndPoint? client = null;
        // Client-to-node pump. n counts every datagram from 1 in arrival order, and copies decides
        // how many times each is forwarded: for example (n, _) => n == 1 ? 0 : 1 loses only the
        // first. client records the latest sender so replies can find their way back.
        _ = Task.Run(async () =>
        {
            for (var n = 1; ; n++)
            {
                var r = await _front.ReceiveAsync(_cts.Token);
                client = r.RemoteEndPoint;
                for (var i = copies(n, r.Buffer); i > 0; i--) await _back.SendAsync(r.Buffer, new IPEndPoint(IPAddress.Loopback, NodePort));
            }
        });
        // Node-to-client pump. Replies that arrive before any client datagram are dropped, because
        // client is still null.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var r = await _back.ReceiveAsync(_cts.Token);
                if (client != null) await _front.SendAsync(r.Buffer, client);
            }
        });
    }

    public void Dispose()
    {
        // Cancelling first ends both pending receives. The pump tasks are discarded, so their
        // ending is never awaited.
        _cts.Cancel();
        _front.Dispose();
        _back.Dispose();
    }
}

public class TunnelTests
{
    [Fact]
    public async Task NoTun_ClientAndNodeMeetWithTheEcdhHandshake_AndCtrlCExitsCleanly()
    {
        await using var p = await Plane.StartAsync();
        using var node = await Setup.LocalNode(p);
        var card = await Setup.Card(p);
        using var client = new Proc("GarlaTix.Client", ["--config", Setup.ClientConfig(p, card), "--no-tun"]);
        await client.WaitForAsync("隧道已建立");
        await node.WaitForAsync("会话建立(ECDH) card=" + card);
        Assert.DoesNotContain("回退兼容模式", client.Output);

        // The client's heartbeat is recorded as a live session; its keep-alives keep the node's session.
        for (var i = 0; i < 50 && (await Setup.AdminGet(p, "/admin/sessions")).GetArrayLength() == 0; i++) await Task.Delay(100);
        Assert.Equal(card, (await Setup.AdminGet(p, "/admin/sessions"))[0].GetProperty("account").GetString());

        // Interrupt followed by exit code 0 and a counters line checks that the programs shut down
        // in order rather than being killed.
        client.Interrupt();
        Assert.Equal(0, await client.ExitAsync());
        Assert.Matches(@"退出：rx=\d+ tx=\d+", client.Output);
        node.Interrupt();
        Assert.Equal(0, await node.ExitAsync());
        Assert.Matches(@"退出：rx=\d+ tx=\d+ drop=\d+", node.Output);
    }

    [Fact]
    public async Task EcdhHello_LostOnce_IsSentAgain_AndTheTunnelStillUsesEcdhKeys()
    {
        await using var p = await Plane.StartAsync();
        // Loses only the client's first datagram, so the ECDH hello has to be resent. The longer
        // 30 s wait allows time for the retry.
        using var link = new UdpLink((n, _) => n == 1 ? 0 : 1);
        using var node = await Setup.LocalNode(p, link);
        using var client = new Proc("GarlaTix.Client", ["--config", Setup.ClientConfig(p, await Setup.Card(p)), "--no-tun"]);
        await client.WaitForAsync("隧道已建立", 30);
        Assert.Contains("加密握手完成（ECDH-P256）", client.Output);
    }

    [Fact]
    public async Task EcdhHello_NeverAnswered_FailsWithoutFallingBack_AndTheNodeRefusesTheOneStageHello()
    {
        await using var p = await Plane.StartAsync();
        // Drops every ECDH hello while letting other datagrams through. The client must give up
        // with exit code 3 rather than try the one-stage hello.
        using var link = new UdpLink((_, d) => d[0] == Protocol.HelloEcdh ? 0 : 1);
        using var node = await Setup.LocalNode(p, link);
        var card = await Setup.Card(p);
        using (var client = new Proc("GarlaTix.Client", ["--config", Setup.ClientConfig(p, card, "machine-L"), "--no-tun"]))
        {
            Assert.Equal(3, await client.ExitAsync(40));
            Assert.Contains("与节点握手失败", client.Output);
        }

        // The one-stage hello, whose keys come only from what it sends in clear, gets an error back.
        var login = await (await p.Http().PostAsJsonAsync("/api/login", new LoginRequest(card, "machine-L", "1.0.0")))
            .Content.ReadFromJsonAsync<LoginResponse>();
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Sent straight to the node's port rather than through the link. The reply's first byte
        // must be Protocol.Error.
        await udp.SendAsync(Protocol.BuildHello(Crypto.RandomBytes(16), login!.Token), new IPEndPoint(IPAddress.Loopback, link.NodePort));
        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        Assert.Equal(Protocol.Error, (await udp.ReceiveAsync(wait.Token)).Buffer[0]);
    }

    [Fact]
    public async Task DataFrames_ArrivingTwice_AreTakenOnceAndTheRepeatsDropped()
    {
        await using var p = await Plane.StartAsync();
        // Every Data datagram is forwarded twice and all other datagrams once.
        using var link = new UdpLink((_, d) => d[0] == Protocol.Data ? 2 : 1);
        using var node = await Setup.LocalNode(p, link);
        using var client = new Proc("GarlaTix.Client", ["--config", Setup.ClientConfig(p, await Setup.Card(p), noTun: false, tunName: "gtxtwice")]);
        await client.WaitForAsync("隧道已建立");
        using var ping = new Ping();
        for (var i = 0; i < 3; i++) await ping.SendPingAsync(IPAddress.Parse("10.66.0.1"), 300);

        client.Interrupt();
        await client.ExitAsync();
        // A short pause after the client exits, so repeats still in flight are counted before the
        // node prints its totals.
        await Task.Delay(300);
        node.Interrupt();
        await node.ExitAsync();
        // If the client sent tx data frames, the node saw 2·tx of them. It must accept exactly tx
        // and drop exactly tx: for example tx=3 gives rx=3 and drop=3.
        var tx = long.Parse(System.Text.RegularExpressions.Regex.Match(client.Output, @"退出：rx=\d+ tx=(\d+)").Groups[1].Value);
        var rxDrop = System.Text.RegularExpressions.Regex.Match(node.Output, @"退出：rx=(\d+) tx=\d+ drop=(\d+)");
        Assert.True(tx >= 3, client.Output);
        Assert.Equal(tx, long.Parse(rxDrop.Groups[1].Value));
        Assert.Equal(tx, long.Parse(rxDrop.Groups[2].Value));
    }

    [Fact]
    public async Task Hello_ThatCannotBeSent_StillTakesTheTunDeviceDown()
    {
        // The client is run in-process with Proc.PathWithStubs on PATH, and the node address in
        // the session below points at port 0. The test expects the hello send to throw
        // SocketException.
        Environment.SetEnvironmentVariable("PATH", Proc.PathWithStubs);
        var client = new TunnelClient(new ClientConfig("http://127.0.0.1:1", "", "m", "gtxnosend", "10.66.0.1", false, 5)) { EchoToConsole = false };
        var session = new LoginResponse("v1.a.b", 0, "10.66.0.2", new NodeInfo("node-1", "127.0.0.1:0", ""), 0, 1380);
        await Assert.ThrowsAsync<SocketException>(() => client.RunAsync(CancellationToken.None, session));
        // After the failure the TUN device must be gone. The test expects Proc.Sh to throw
        // InvalidOperationException when `ip link show` cannot find it.
        Assert.Throws<InvalidOperationException>(() => Proc.Sh("ip", "link", "show", "gtxnosend"));
    }

    [Theory]
    [InlineData("wrong", "卡密不存在")]
    [InlineData("expired", "卡密已过期")]
    [InlineData("disabled", "卡密已禁用")]
    [InlineData("second machine", "已绑定其他机器")]
    public async Task Login_Refused_PrintsTheServersReasonAndExitsNonZero(string kind, string reason)
    {
        await using var p = await Plane.StartAsync();
        using var node = await Setup.LocalNode(p);
        // Chooses a card that fails login in the way named by kind. "second machine" uses a valid
        // card that is bound next.
        var card = kind switch
        {
            "wrong" => "NO-SUCH-CARD",
            "expired" => await Setup.Card(p, expire: DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeSeconds()),
            "disabled" => await Setup.Card(p, enabled: false),
            _ => await Setup.Card(p),
        };
        // Binds the card to machine-A first, so the client's login as machine-B is refused.
        if (kind == "second machine")
            (await p.Http().PostAsJsonAsync("/api/login", new LoginRequest(card, "machine-A", "1.0.0"))).EnsureSuccessStatusCode();

        // Every case logs in as machine-B. Only the "second machine" case has a prior binding to a
        // different machine.
        using var client = new Proc("GarlaTix.Client", ["--config", Setup.ClientConfig(p, card, "machine-B")]);
        Assert.NotEqual(0, await client.ExitAsync());
        Assert.Contains("登录失败", client.Output);
        Assert.Contains(reason, client.Output);
    }

    [Theory]
    [InlineData("disabled", "卡密已禁用")]
    [InlineData("expired", "卡密已过期")]
    public async Task Heartbeat_ForcesTheClientOff_WhenTheAccountChangesWhileConnected(string change, string reason)
    {
        await using var p = await Plane.StartAsync();
        using var node = await Setup.LocalNode(p);
        var card = await Setup.Card(p);
        using var client = new Proc("GarlaTix.Client", ["--config", Setup.ClientConfig(p, card)]);
        await client.WaitForAsync("隧道已建立");

        // Re-posts the same card id while the client is connected. It is either disabled or given
        // an expiry one minute in the past, and the next heartbeat must force the client off with
        // exit code 0.
        await Setup.Card(p, card: card, enabled: change != "disabled",
            expire: change == "expired" ? DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds() : null);
        await client.WaitForAsync("被服务端强制下线 —— " + reason, 15);
        Assert.Equal(0, await client.ExitAsync());
    }

    [Fact]
    public async Task TunMode_APingFromTheClientsTunnelAddressReachesTheNodesTunAndComesBack()
    {
        // The node runs inside the NetNs namespace and reaches the control plane through the
        // host-side address ns.HostIp. The client runs on the host, so the ping really crosses
        // both TUN devices.
        using var ns = new NetNs();
        await using var p = await Plane.StartAsync();
        var port = Plane.FreePort(SocketType.Dgram);
        await Setup.AddNode(p, "node-1", $"{ns.NsIp}:{port}");
        var card = await Setup.Card(p);
        using var node = new Proc("GarlaTix.Node", ["--config", Setup.NodeConfig($"http://{ns.HostIp}:{p.TlsPort + 1}", port, noTun: false)], ns.Name);
        await node.WaitForAsync("心跳上报");
        Assert.Contains("TUN 就绪 gtxnode 10.66.0.1/24", node.Output);
        using var client = new Proc("GarlaTix.Client", ["--config", Setup.ClientConfig(p, card, noTun: false, tunName: "gtxclient")]);
        await client.WaitForAsync("隧道已建立");
        Assert.Contains("虚拟网卡 gtxclient = 10.66.0.2/24", client.Output);

        using var ping = new Ping();
        var reply = await ping.SendPingAsync(IPAddress.Parse("10.66.0.1"), 3000);
        Assert.Equal(IPStatus.Success, reply.Status);
        // Reads the node's TUN address from inside the namespace, where the node created its
        // device.
        Assert.Contains("inet 10.66.0.1/24", ns.Exec("ip", "addr", "show", "gtxnode"));
        client.Interrupt();
        await client.ExitAsync();
        // Both counters must be non-zero, showing that traffic actually went through the tunnel.
        Assert.Matches(@"退出：rx=[1-9]\d* tx=[1-9]\d*", client.Output);
    }

    [Fact]
    public async Task Relay_TheNodeGetsAPortFromTheRelayHost_AndAClientHandshakesThroughIt()
    {
        await using var p = await Plane.StartAsync();
        // Sets the relay host before the node starts, so the node is offered a relay port on
        // loopback.
        using (var http = p.Http(Plane.AdminKey))
            await http.PostAsJsonAsync("/admin/settings", new { relayHost = "127.0.0.1" });
        var port = Plane.FreePort(SocketType.Dgram);
        // The registered endpoint uses the .invalid domain, which never resolves, so the client
        // can only connect if the node writes the relay address back.
        await Setup.AddNode(p, "node-1", "unreachable.invalid:1");
        var card = await Setup.Card(p);
        using var node = new Proc("GarlaTix.Node", ["--config", Setup.NodeConfig(p.Url, port, relayUrl: p.Url)]);
        await node.WaitForAsync("已回写控制面");
        var relayPort = (await Setup.AdminGet(p, "/admin/relay"))[0].GetProperty("port").GetInt32();
        Assert.Equal("127.0.0.1:" + relayPort, (await Setup.AdminGet(p, "/admin/nodes"))[0].GetProperty("endpoint").GetString());

        using var client = new Proc("GarlaTix.Client", ["--config", Setup.ClientConfig(p, card)]);
        await client.WaitForAsync("隧道已建立");
        Assert.Contains("127.0.0.1:" + relayPort, client.Output);
        await node.WaitForAsync("会话建立(ECDH) card=" + card);
        Assert.Equal(1, (await Setup.AdminGet(p, "/admin/relay"))[0].GetProperty("conns").GetInt32());
    }

    [Fact]
    public async Task AdminStop_TheNodesNextHeartbeatWritesNodePausedAndExits_AndStartClearsIt()
    {
        await using var p = await Plane.StartAsync();
        var port = Plane.FreePort(SocketType.Dgram);
        await Setup.AddNode(p, "node-1", "127.0.0.1:" + port);
        // The node.paused file sits in the test's base directory. Deleting it first means an
        // earlier run cannot make the later assertions pass by accident.
        var paused = Path.Combine(AppContext.BaseDirectory, "node.paused");
        File.Delete(paused);
        var cfg = Setup.NodeConfig(p.Url, port);
        using var admin = p.Http(Plane.AdminKey);
        using (var node = new Proc("GarlaTix.Node", ["--config", cfg]))
        {
            await node.WaitForAsync("心跳上报");
            // The stop command takes effect on the node's next heartbeat, not at once.
            await admin.PostAsync("/admin/nodes/node-1/command?action=stop", null);
            // A client's handshake makes the node push its next heartbeat.
            using var client = new Proc("GarlaTix.Client", ["--config", Setup.ClientConfig(p, await Setup.Card(p))]);
            Assert.Equal(0, await node.ExitAsync());
            Assert.Contains("收到服务端指令：停止节点服务", node.Output);
        }
        // The marker is checked after the node has exited, to show it persists across runs.
        Assert.True(File.Exists(paused));

        await admin.PostAsync("/admin/nodes/node-1/command?action=start", null);
        // A new process with the same config must pick up the start command and remove the marker
        // itself.
        using (var node = new Proc("GarlaTix.Node", ["--config", cfg]))
        {
            await node.WaitForAsync("收到服务端指令：恢复节点服务");
            Assert.False(File.Exists(paused));
        }
    }

    [Fact]
    public async Task SetupNatAndRemoveNat_RunToTheirEndThroughTheStandIns()
    {
        // Runs in its own namespace, so the iptables and ip_forward changes never touch the host.
        using var ns = new NetNs();
        var cfg = Setup.NodeConfig("http://127.0.0.1:1", 1);
        using (var setup = new Proc("GarlaTix.Node", ["--config", cfg, "--setup-nat"], ns.Name))
        {
            Assert.Equal(0, await setup.ExitAsync());
            Assert.Contains("NAT 已创建：10.66.0.0/24 → gtxnode", setup.Output);
        }
        // Checks the namespace's POSTROUTING chain for the tunnel subnet and that forwarding was
        // turned on. The removal run below must clear that rule again.
        Assert.Contains("-s 10.66.0.0/24", ns.Exec("iptables", "-t", "nat", "-S", "POSTROUTING"));
        Assert.Equal("1", ns.Exec("cat", "/proc/sys/net/ipv4/ip_forward").Trim());
        using (var remove = new Proc("GarlaTix.Node", ["--config", cfg, "--remove-nat"], ns.Name))
        {
            Assert.Equal(0, await remove.ExitAsync());
            Assert.Contains("[NAT] 已移除（如果存在）", remove.Output);
        }
        Assert.DoesNotContain("10.66.0.0/24", ns.Exec("iptables", "-t", "nat", "-S", "POSTROUTING"));
    }

    [Fact]
    public async Task GameWatcher_RoutesThePublishedListThroughTheGatewayWhileAnExtraGameRuns()
    {
        Environment.SetEnvironmentVariable("PATH", Proc.PathWithStubs);
        using var tun = TunDevice.Create("gtxgame");
        tun.SetAddress("10.77.0.2");
        var games = new List<string>();
        // "gtxgame1" is passed as an extra game name, which the watcher is expected to recognise
        // once a process with that name runs.
        using (var watcher = new GameWatcher("10.77.0.1", _ => { }, ["gtxgame1"]))
        {
            // Takes a lock because GamesChanged may be raised on another thread while the test
            // reads the list.
            watcher.GamesChanged += g => { lock (games) { games.Clear(); games.AddRange(g); } };
            // The list includes "not-a-cidr" to show that a bad entry does not stop the valid CIDR
            // from being routed.
            watcher.Start(["203.0.113.0/24", "not-a-cidr"]);
            using var game = Proc.Game("gtxgame1");
            await Until(() => Proc.Sh("ip", "route", "show", "203.0.113.0/24").Contains("via 10.77.0.1"));
            lock (games) Assert.Contains("gtxgame1", games);
            // CurrentRoutes holds routes in address/mask form rather than prefix form.
            Assert.Contains("203.0.113.0/255.255.255.0", watcher.CurrentRoutes);
            game.Kill();
            // Killing the game must withdraw the route and empty CurrentRoutes.
            await Until(() => Proc.Sh("ip", "route", "show", "203.0.113.0/24").Trim().Length == 0);
            Assert.Empty(watcher.CurrentRoutes);
        }
    }

    /// <summary>
    /// Polls done every 100 ms, up to seconds × 10 times (100 checks for the default of 10), then
    /// asserts one last call so a timeout fails the test.
    /// </summary>
    private static async Task Until(Func<bool> done, int seconds = 10)
    {
        for (var i = 0; i < seconds * 10 && !done(); i++) await Task.Delay(100);
        Assert.True(done());
    }
}
