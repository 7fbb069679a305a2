/*
 * Runs one connect and disconnect of the desktop client in tunnel mode against real processes. It
 * starts a control plane, registers node-1 at an endpoint on ns.NsIp, writes a config file for the
 * node process, starts that node under ns.Name, and starts a game process. It then drives MainForm
 * through Gui and checks four things: the button state, the games-and-routes heading, a kernel
 * route to the posted CIDR through the tunnel address, and that ping and the traffic counter work.
 * Disconnecting must restore the idle heading and remove the route.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using GarlaTix.ClientGui;
using GarlaTix.Shared;
using Xunit;

namespace GarlaTix.Tests;

public class ConnectTests
{
    [Fact]
    public async Task Connect_InTunMode_ShowsStatusTrafficGamesAndRoutes_ThenDisconnects()
    {
        // Declared first, so it is disposed last, after the game, the node process and the control
        // plane that use its addresses.
        using var ns = new NetNs();
        using var w = new World();
        // The same port is both the node's registered endpoint and its ListenPort in the config,
        // so the client is sent where the node listens.
        var udp = World.FreePort();
        (await w.Admin.PostAsJsonAsync("/admin/nodes", new { id = "node-1", endpoint = $"{ns.NsIp}:{udp}", region = "" })).EnsureSuccessStatusCode();
        w.User("gina");
        // This CIDR is the one later looked up with ip route show, both while connected and after
        // disconnect.
        await w.Admin.PostAsJsonAsync("/admin/cidr", new { cidrs = new[] { "203.0.113.0/24" } });
        // The rule's process name matches the game started below, which is why the heading later
        // expects a count of 1.
        await w.Admin.PostAsJsonAsync("/admin/games", new GameRulesResponse(0, new[] { new GameRule("测试游戏", new[] { "gtxgame2" }) }));
        var cfg = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(cfg, JsonSerializer.Serialize(new
        {
            NodeId = "node-1", ControlPlane = $"http://{ns.HostIp}:{new Uri(w.Url).Port}", ListenPort = udp, TunName = "gtxnode", TunIp = "10.66.0.1",
            TunMask = "255.255.255.0", Mtu = 1380, NoTun = false, SetupNat = false, NodeKey = World.NodeKey, LanSubnet = "127.0.0.0/24",
        }));
        // The node binary is taken from the Debug build output under Proc.Root, so it must be
        // built before this test runs.
        using var node = new Proc(Path.Combine(Proc.Root, "src", "GarlaTix.Node", "bin", "Debug", "net10.0", "GarlaTix.Node"), new[] { "--config", cfg }, ns.Name);
        // Waits for the node to print this text before logging in, so node-1 has reported to the
        // plane.
        await node.WaitForAsync("心跳上报");
        using var game = Proc.Game("gtxgame2");
        // The game is killed in finally, so an assertion failure does not leave it running.
        try
        {
            using var gui = Gui.Start();
            await gui.LogIn("gina", "secret1");
            gui.Click("_action");
            await Ui.Until(() => gui.Get<CircleAction>("_action").State == ActionButtonState.Connected, 30, "connected");
            Assert.Equal(Lang.T("btn.connected"), gui.Text("_statusText"));
            await Ui.Until(() => gui.Text("_gameHead") == Lang.T("main.gamesRoutes", 1), 20, "game and route");
            Assert.True(gui.Shows("测试游戏"));
            // The route must point at the config's TunIp, which shows the client installed it
            // through the node's tunnel.
            Assert.Contains("via 10.66.0.1", Proc.Sh("ip", "route", "show", "203.0.113.0/24"));

            Assert.Equal(IPStatus.Success, new Ping().Send(IPAddress.Parse("10.66.0.1"), 3000)!.Status);
            // The traffic label must stop showing a zero download count, so packets have really
            // flowed.
            await Ui.Until(() => !gui.Text("_traffic").Contains("↓ 0"), 10, "traffic");
            await gui.Shot("connected");

            gui.Click("_action");
            // The heading returns to the plain games text with no route count.
            await Ui.Until(() => gui.Get<CircleAction>("_action").State == ActionButtonState.Idle && gui.Text("_gameHead") == Lang.T("main.games"), 10, "disconnected");
            // Empty output from ip route means the route was removed.
            await Ui.Until(() => Proc.Sh("ip", "route", "show", "203.0.113.0/24").Trim().Length == 0, 10, "routes removed");
        }
        finally { game.Kill(); }
    }
}
