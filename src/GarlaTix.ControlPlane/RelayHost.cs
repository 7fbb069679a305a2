/*
 * Relays UDP between the public internet and nodes that dial in over WebSocket. A node connects to
 * /relay/node, sends a hello frame with its id and key, and gets back a ready frame naming a UDP
 * port from 52000 to 52999 reserved for it. Two loops then run per node: UdpPumpAsync forwards
 * each datagram arriving on that port to the node as an "in" frame tagged with its source, and
 * ReceiveLoopAsync sends the node's "out" frames back to the source they name. _nodes holds one
 * relay per node id; a reconnect replaces the older entry, and each connection removes only its
 * own entry when it ends.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using GarlaTix.Shared;

namespace GarlaTix.ControlPlane;

// 穿透（WebSocket-UDP 隧道/中继）：节点主动连过来做控制，服务端为它分配一个公网 UDP 端口；
// 公网玩家打来的流量打到这个端口，服务端把它送进 WebSocket，由节点转发；
// 节点发回的数据再由该端口发给对应的公网来源。
public sealed class RelayHost
{
    /// <summary>
    /// The range is inclusive, 1000 ports; a node is refused once every port is held by a relay or
    /// cannot be bound.
    /// </summary>
    private const int BasePort = 52000;
    private const int MaxPort = 52999;

    /// <summary>
    /// Per-connection state. Clients maps each sender's endpoint text to its endpoint and limits
    /// where replies may go; SendLock keeps the pump's frames from overlapping on the socket.
    /// </summary>
    sealed class NodeRelay
    {
        public required string NodeId;
        public required WebSocket Socket;
        public required UdpClient Udp;
        public required int Port;
        public readonly ConcurrentDictionary<string, IPEndPoint> Clients = new();
        public readonly SemaphoreSlim SendLock = new(1, 1);
    }

    /// <summary>
    /// Case-insensitive, so node ids that differ only in case share one slot.
    /// </summary>
    readonly ConcurrentDictionary<string, NodeRelay> _nodes = new(StringComparer.OrdinalIgnoreCase);
    readonly string _adminKey;
    readonly Action<string> _log;
    /// <summary>
    /// A second accepted key when one is given; null accepts only _adminKey.
    /// </summary>
    readonly string? _compatKey;

    public RelayHost(string adminKey, Action<string> log, string? compatKey = null)
    {
        _adminKey = adminKey;
        _compatKey = compatKey;
        _log = log;
    }

    /// <summary>
    /// Live view of each relay: node id, port and number of distinct UDP sources seen.
    /// </summary>
    public IEnumerable<(string NodeId, int Port, int Clients)> Snapshot
        => _nodes.Values.Select(n => (n.NodeId, n.Port, n.Clients.Count));

    // 按节点查其公网 UDP 端口；节点未上线时返回 0
    public int PortOf(string nodeId) => _nodes.TryGetValue(nodeId, out var r) ? r.Port : 0;

    public void Map(WebApplication app)
    {
        app.Map("/relay/node", async ctx =>
        {
            // Plain HTTP requests get 400.
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            NodeRelay? relay = null;
            try
            {
                // The first frame must be a hello with a node id; anything else closes the socket.
                var hello = await ReceiveJsonAsync(ws, ctx.RequestAborted);
                if (hello is null || hello.t != "hello" || string.IsNullOrWhiteSpace(hello.node))
                { await CloseAsync(ws, "bad hello"); return; }
                // The key is compared by ordinal equality with the admin key, then with the compat
                // key when one is set.
                if (!string.Equals(hello.key, _adminKey, StringComparison.Ordinal) &&
                    (_compatKey is null || !string.Equals(hello.key, _compatKey, StringComparison.Ordinal)))
                {
                    await SendJsonAsync(ws, new RelayFrame("error", null, null, 0, null, "relay key 不正确"), ctx.RequestAborted);
                    await CloseAsync(ws, "auth failed"); return;
                }

                // Any earlier relay for the same id is removed and disposed before the port
                // search, which frees its port for reuse and ends its loops.
                var nodeId = hello.node!;
                // 同一节点重连：回收旧条目
                if (_nodes.TryRemove(nodeId, out var old)) DisposeRelay(old);

                // 分配本节点专属的 UDP 端口（固定段）
                UdpClient? u = null; int port = 0;
                // Scans upward and takes the first port that no live relay holds and that can be
                // bound; a SocketException, such as a port held by another process, moves on. The
                // receive buffer is 4 MiB.
                for (int p = BasePort; p <= MaxPort && u is null; p++)
                {
                    if (_nodes.Values.Any(n => n.Port == p)) continue;   // 已被别的节点用
                    try { u = new UdpClient(new IPEndPoint(IPAddress.Any, p)) { Client = { ReceiveBufferSize = 4 * 1024 * 1024 } }; port = p; }
                    catch (SocketException) { }
                }
                // When all ports are busy, the node gets an error frame, then a close.
                if (u is null)
                { await SendJsonAsync(ws, new RelayFrame("error", null, null, 0, null, "端口池已满"), ctx.RequestAborted); await CloseAsync(ws, "no port"); return; }

                relay = new NodeRelay { NodeId = nodeId, Socket = ws, Udp = u, Port = port };
                // Indexer assignment overwrites any entry another connection with the same id
                // added meanwhile; the finally block removes only this relay's own entry.
                _nodes[nodeId] = relay; // 同 nodeId 重连会顶掉上一条
                // The ready frame is sent before the pump starts, so it needs no SendLock.
                await SendJsonAsync(ws, new RelayFrame("ready", nodeId, null, port, null, null), ctx.RequestAborted);
                _log($"穿透节点上线 {nodeId} → 公网 UDP {port}");

                // 节点关闭 WS 后停掉 UDP 收包，回复关闭帧，端口随即释放
                using var stop = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted);
                // The pump runs in the background while this request stays in ReceiveLoopAsync
                // until the node closes or disconnects.
                var pump = Task.Run(() => UdpPumpAsync(relay, stop.Token), ctx.RequestAborted);
                await ReceiveLoopAsync(relay, ctx.RequestAborted);
                // Cancelling ends the pump's pending receive, and awaiting it ensures no send is
                // in flight when the relay is disposed.
                stop.Cancel();
                await pump;
                // When the node started the close handshake, the server sends its half so the
                // close completes.
                if (ws.State == WebSocketState.CloseReceived)
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
            }
            catch (Exception ex) { _log("穿透通道异常: " + ex.Message); }
            finally
            {
                if (relay is not null)
                {
                    // Removes the key only while it still maps to this relay, so a newer
                    // connection with the same id keeps its entry.
                    _nodes.TryRemove(new KeyValuePair<string, NodeRelay>(relay.NodeId, relay));
                    DisposeRelay(relay);
                    _log($"穿透节点下线 {relay.NodeId}（端口 {relay.Port} 已释放）");
                }
            }
        });
    }

    // WS 绑定了某节点；只有该节点的 UDP 流量在此被摆渡。公网 UDP 一律先送进 WS，再到节点。
    async Task UdpPumpAsync(NodeRelay relay, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && relay.Socket.State == WebSocketState.Open)
        {
            UdpReceiveResult res;
            // A SocketException on one receive is skipped rather than ending the pump;
            // cancellation or disposal ends it.
            try { res = await relay.Udp.ReceiveAsync(ct); }
            catch (OperationCanceledException) { break; }
            catch (SocketException) { continue; }
            catch (ObjectDisposedException) { break; }
            var src = res.RemoteEndPoint.ToString();
            // Every sender is recorded so ReceiveLoopAsync may reply to it; entries stay until the
            // relay is disposed.
            relay.Clients[src] = res.RemoteEndPoint; // 记录回包目的
            // The source's endpoint text travels with the base64 datagram; the node sends the same
            // text back as k in its out frames.
            var frame = new RelayFrame("in", null, null, 0, src, Convert.ToBase64String(res.Buffer));
            try { await SendJsonAsync(relay.Socket, frame, ct, relay.SendLock); }
            catch { break; }
        }
    }

    async Task ReceiveLoopAsync(NodeRelay relay, CancellationToken ct)
    {
        // A close frame or an unparsable frame (null) ends the loop; frames other than a complete
        // out are skipped.
        while (!ct.IsCancellationRequested && relay.Socket.State == WebSocketState.Open)
        {
            var frame = await ReceiveJsonAsync(relay.Socket, ct);
            if (frame is null) break;
            if (frame.t != "out" || frame.k is null || frame.d is null) continue;
            // 只回给此端口上出现过的公网来源
            if (!relay.Clients.TryGetValue(frame.k, out var ep)) continue;
            try
            {
                // Bad base64 or a failed send drops only that datagram.
                var bytes = Convert.FromBase64String(frame.d);
                await relay.Udp.SendAsync(bytes, ep, ct);
            }
            catch { }
        }
    }

    /// <summary>
    /// Each dispose is isolated so one failure does not stop the others; a replaced relay passes
    /// through here twice, once at reconnect and once in its own finally.
    /// </summary>
    void DisposeRelay(NodeRelay relay)
    {
        try { relay.Udp.Dispose(); } catch { }
        try { relay.Socket.Dispose(); } catch { }
        try { relay.SendLock.Dispose(); } catch { }
    }

    // ---- 单帧消息边界 ----
    static async Task<RelayFrame?> ReceiveJsonAsync(WebSocket ws, CancellationToken ct)
    {
        // Reassembles a message from 16 KiB reads. Messages over 4 MiB, close frames and JSON that
        // does not parse as a RelayFrame all return null.
        var buffer = new byte[16 * 1024];
        using var ms = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buffer, 0, r.Count);
            if (r.EndOfMessage) break;
            if (ms.Length > 4 * 1024 * 1024) return null;
        }
        try { return JsonSerializer.Deserialize<RelayFrame>(ms.ToArray()); }
        catch { return null; }
    }

    /// <summary>
    /// Without a gate the frame is sent directly; with one, the send waits on the gate so
    /// concurrent senders never interleave on the socket.
    /// </summary>
    static Task SendJsonAsync(WebSocket ws, RelayFrame frame, CancellationToken ct, SemaphoreSlim? gate = null)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(frame);
        if (gate is null) return ws.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Text, true, ct);
        return Task.Run(async () =>
        {
            await gate.WaitAsync(ct);
            try { await ws.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Text, true, ct); }
            finally { gate.Release(); }
        }, ct);
    }

    /// <summary>
    /// Closes with PolicyViolation as a best effort; errors are ignored because the connection is
    /// being abandoned.
    /// </summary>
    static async Task CloseAsync(WebSocket ws, string reason)
    { try { await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, reason, CancellationToken.None); } catch { } }
}
