/*
 * Tests the tunnel's rules at three levels. At the lowest level they cover pure helpers: token
 * signing and checking, CIDR parsing, and reading a packet's destination. They also cover the
 * control plane's answers to logins and heartbeats, namely node choice and bad tokens. Finally, a
 * TunnelClient's replay window is driven by a UDP socket that plays the node: the test performs
 * the node's half of the ECDH hello, derives the server-to-client key, and sends encrypted data
 * packets with chosen sequence numbers.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarlaTix.Shared;
using Xunit;

namespace GarlaTix.Tests;

public class TunnelRuleTests
{
    private static readonly byte[] Key = Encoding.UTF8.GetBytes("k");

    [Fact]
    public void Token_IsRefusedWhenTamperedOrSignedWithAnotherKey_AndAfterItsExpiryPlusSixtySeconds()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Tokens carry the expiry e in Unix seconds, and the two checks pin a grace period: 50
        // seconds past e still verifies, while 70 seconds past does not.
        string Token(long e) => Crypto.SignToken(JsonSerializer.Serialize(new { c = "K-1", m = "m", e }), Key);
        Assert.NotNull(Crypto.VerifyToken(Token(now - 50), Key));
        Assert.Null(Crypto.VerifyToken(Token(now - 70), Key));

        var good = Token(now + 600);
        var parts = good.Split('.');
        // The forged payload keeps the original signature, so changing the card id alone must fail
        // verification.
        var forged = Crypto.B64Url(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { c = "K-2", m = "m", e = now + 600 })));
        Assert.Null(Crypto.VerifyToken($"v1.{forged}.{parts[2]}", Key));
        Assert.Null(Crypto.VerifyToken(good, Encoding.UTF8.GetBytes("other")));
        // A token whose prefix is not v1 is refused even with the original payload and signature.
        Assert.Null(Crypto.VerifyToken("v2." + parts[1] + "." + parts[2], Key));
    }

    [Fact]
    public async Task Heartbeat_WithATamperedToken_Answers401LoginStateInvalid()
    {
        await using var p = await Plane.StartAsync();
        // The token is signed with a key other than the plane's secret, so the plane cannot verify
        // it.
        var token = Crypto.SignToken("{\"c\":\"K-1\",\"m\":\"m\"}", Encoding.UTF8.GetBytes("not-the-secret"));
        var resp = await p.Http().PostAsJsonAsync("/api/heartbeat", new HeartbeatRequest(token, 0));
        Assert.Equal(HttpStatusCode.Unauthorized, resp.StatusCode);
        var hb = await resp.Content.ReadFromJsonAsync<HeartbeatResponse>();
        Assert.False(hb!.Ok);
        Assert.Equal("登录状态已失效", hb.Reason);
    }

    [Theory]
    [InlineData("203.0.113.77/24", "203.0.113.0", 24)]
    [InlineData(" 198.51.100.9 ", "198.51.100.9", 32)]
    [InlineData("10.1.2.3/0", "0.0.0.0", 0)]
    [InlineData("1.2.3/24", null, 0)]
    [InlineData("1.2.3.4/33", null, 0)]
    [InlineData("1.2.3.4/-1", null, 0)]
    [InlineData("1.2.3.4/x", null, 0)]
    [InlineData("1.2.3.4/8/1", null, 0)]
    [InlineData("::1/128", null, 0)]
    [InlineData("", null, 0)]
    public void ParseCidr_MasksTheNetwork_AndRefusesWhatIsNotAnIpv4Cidr(string text, string? net, int prefix)
    {
        var c = IpUtil.ParseCidr(text);
        if (net is null) { Assert.Null(c); return; }
        Assert.Equal(net, IpUtil.ToIpString(c!.Value.net));
        Assert.Equal(prefix, c.Value.prefix);
    }

    [Fact]
    public void GetDst_ReadsTheDestinationOfAnIpv4Packet_AndNothingElse()
    {
        var packet = new byte[20];
        // 0x45 marks IPv4 with a 20-byte header, and the destination address occupies bytes
        // 16..19.
        packet[0] = 0x45;
        new byte[] { 10, 66, 0, 9 }.CopyTo(packet, 16);
        Assert.Equal("10.66.0.9", IpUtil.GetDst(packet)!.ToString());
        // 0x60 marks IPv6, and a 12-byte buffer is too short to hold a destination, so both give
        // null.
        packet[0] = 0x60;
        Assert.Null(IpUtil.GetDst(packet));
        Assert.Null(IpUtil.GetDst(new byte[12]));
    }

    [Fact]
    public async Task Login_PicksTheAccountsNode_ElseAnOnlineNodeThatIsNotFull_ElseNodeUnavailable()
    {
        await using var p = await Plane.StartAsync();
        using var admin = p.Http(Plane.AdminKey);
        using var nodeHttp = p.Http();
        nodeHttp.DefaultRequestHeaders.Add("X-Node-Key", Plane.NodeKey);
        async Task Beat(string id, int sessions, int lan = 0) =>
            (await nodeHttp.PostAsJsonAsync("/api/node/heartbeat", new NodeHeartbeatRequest(id, sessions, null, null, lan))).EnsureSuccessStatusCode();
        async Task<(HttpStatusCode, string)> Login(string card)
        {
            var r = await p.Http().PostAsJsonAsync("/api/login", new LoginRequest(card, "m-" + card, "1.0.0"));
            var body = await r.Content.ReadFromJsonAsync<JsonElement>();
            return (r.StatusCode, r.IsSuccessStatusCode ? body.GetProperty("node").GetProperty("id").GetString()! : body.GetProperty("error").GetString()!);
        }
        // All three nodes share an unreachable endpoint, so only heartbeats decide which ones
        // count as online.
        foreach (var id in new[] { "node-1", "node-2", "node-3" }) await Setup.AddNode(p, id, "127.0.0.1:1");
        await Beat("node-1", 0);
        await Beat("node-2", 0);   // node-3 never beats: offline

        Assert.Equal((HttpStatusCode.OK, "node-1"), await Login(await Setup.Card(p, node: "node-1")));
        // A card pinned to node-3, which is offline, falls back to an online node, here node-1.
        Assert.Equal((HttpStatusCode.OK, "node-1"), await Login(await Setup.Card(p, node: "node-3")));

        // node-1: 10 machines, 9 busy on its LAN, 1 session → full.
        await admin.PostAsync("/admin/nodes/node-1/limit?total=10&max=0", null);
        await Beat("node-1", 1, 9);
        var nodes = await Setup.AdminGet(p, "/admin/nodes");
        Assert.True(nodes[0].GetProperty("isFull").GetBoolean());
        Assert.Equal(1, nodes[0].GetProperty("capacity").GetInt32());
        // With node-1 full, a card pinned to node-1 is sent to node-2 instead.
        Assert.Equal((HttpStatusCode.OK, "node-2"), await Login(await Setup.Card(p, node: "node-1")));

        // node-2 is capped at max=2 sessions and now reports 2, so it is full too; with node-3
        // still offline, no node is left and login answers 503.
        await admin.PostAsync("/admin/nodes/node-2/limit?total=0&max=2", null);
        await Beat("node-2", 2);
        Assert.Equal((HttpStatusCode.ServiceUnavailable, "节点不可用"), await Login(await Setup.Card(p, node: "node-1")));
    }

    [Fact]
    public async Task ReplayWindow_AcceptsUnseenSequencesWithin64_AndDropsReplaysAndOlderOnes()
    {
        using var fake = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)fake.Client.LocalEndPoint!).Port;
        // The login response points the client at the fake socket's port, so every tunnel datagram
        // the client sends arrives at the test.
        var client = new TunnelClient(new ClientConfig("http://127.0.0.1:1", "", "m", "x", "10.66.0.1", true, 300)) { EchoToConsole = false };
        using var cts = new CancellationTokenSource();
        var run = client.RunAsync(cts.Token, new LoginResponse("tok", 0, "10.66.0.2", new NodeInfo("n", "127.0.0.1:" + port, ""), 0, 1380));

        // The node's side of the ECDH hello.
        UdpReceiveResult hello;
        // Other datagrams are skipped until the hello arrives; its bytes 2..17 are the client
        // nonce and bytes 18..82 its 65-byte public key.
        do hello = await fake.ReceiveAsync(); while (hello.Buffer[0] != Protocol.HelloEcdh);
        var nonceC = hello.Buffer[2..18];
        using var eph = new EcdhPair();
        var sid = Crypto.RandomBytes(8);
        var nonceS = Crypto.RandomBytes(16);
        // The ECDH shared secret and both nonces are hashed together, and Hkdf over that with the
        // session id and the s2c label yields the 32-byte key for packets sent toward the client.
        var okm = SHA256.HashData([.. eph.DeriveShared(hello.Buffer[18..83]), .. nonceC, .. nonceS]);
        var keyS2C = Crypto.Hkdf(okm, sid, "flashlink-s2c", 32);
        await fake.SendAsync(Protocol.BuildHelloOkEcdh(sid, nonceS, eph.PublicKey, 0x0A420002, 1380), hello.RemoteEndPoint);
        // Waits up to five seconds for the client to report that it is connected.
        for (var i = 0; i < 50 && !client.Connected; i++) await Task.Delay(100);

        // With a 64-wide window, 100 is new, the second 100 is a replay, 36 is 64 behind and
        // dropped, 37 is 63 behind and accepted, the second 37 is a replay and 101 is new, so
        // exactly 3 are received.
        foreach (uint seq in new uint[] { 100, 100, 36, 37, 37, 101 })
        {
            var iv = Crypto.RandomBytes(12);
            // The AAD joins the session id to the big-endian sequence number, so each ciphertext
            // is tied to one session and one sequence.
            byte[] aad = [.. sid, (byte)(seq >> 24), (byte)(seq >> 16), (byte)(seq >> 8), (byte)seq];
            var (ct, tag) = Crypto.AesGcmEncrypt(keyS2C, iv, new byte[20], aad);
            await fake.SendAsync(Protocol.BuildData(sid, seq, iv, ct, tag), hello.RemoteEndPoint);
        }
        // A fixed pause gives the client time to process all six datagrams before Rx is read.
        await Task.Delay(500);
        Assert.Equal(3, client.Rx);
        cts.Cancel();
        await run;
    }
}
