/*
 * Keeps one outbound WebSocket to a relay server open in a background loop, reconnecting with
 * doubling backoff, and carries UDP payloads over it as JSON frames. After each connect, the loop
 * sends a hello with the node id and key, waits for a ready reply that carries a public port, and
 * then raises Received for each inbound frame until the socket closes. SendAsync uses the same
 * socket from outside the loop and only sends while Ready, with all sends serialized by a
 * semaphore. Start launches the loop, and DisposeAsync cancels it.
 */
using System.Net.WebSockets;
using System.Text.Json;
using GarlaTix.Shared;

namespace GarlaTix.Node;

/// <summary>
/// P2P 的中继兜底：被 NAT 挡住打不通洞时（symmetric / 运营商 CGNAT），
/// 用这条出站 WebSocket 把 UDP 载荷经云端转发。
/// </summary>
public sealed class RelayClient : IRelayLink, IAsyncDisposable
{
    private readonly string _url;
    private readonly string _key;
    private readonly string _nodeId;
    private readonly Action<string> _log;
    /// <summary>
    /// Cancelled only by DisposeAsync, which stops both the loop and any pending send.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Single-slot lock so the handshake hello and concurrent SendAsync callers never send at the
    /// same time.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    private ClientWebSocket? _ws;
    private Task? _loop;

    public event Action<string, byte[]>? Received;
    public event Action<int>? PortAssigned;
    /// <summary>公网 UDP 端口（hello 之后才知道）。</summary>
    public int PublicPort { get; private set; }
    public bool Ready { get; private set; }
    public string? LastError { get; private set; }

    /// <summary>本次 relay 连接入口实际走的 ws://（没 TLS）。</summary>
    private bool _usingPlain;

    public RelayClient(string url, string nodeId, string key, Action<string> log)
    {
        _url = url;
        _nodeId = nodeId;
        _key = key;
        _log = log;
    }

    public void Start()
    {
        // The ??= keeps the first loop, so repeated Start calls do not launch a second one.
        _loop ??= Task.Run(() => LoopAsync(_cts.Token));
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        // Delay in seconds goes 2, 4, 8, 16, 30, 30…, and resets to 2 after a ready reply.
        var backoff = 2;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var url = _url;
                // 优先 wss，服务器没开 TLS 就回退 ws
                if (url.StartsWith("ws://", StringComparison.OrdinalIgnoreCase))
                {
                    var secure = "wss://" + url[5..];
                    try
                    {
                        _ws = new ClientWebSocket();
                        await _ws.ConnectAsync(new Uri(secure), ct);
                        url = secure;
                        // Logs the upgrade only when an earlier attempt had fallen back to plain
                        // ws.
                        if (_usingPlain) { _usingPlain = false; _log("穿透通道已升级为 wss"); }
                    }
                    catch (Exception ex) when (!ct.IsCancellationRequested)
                    {
                        _log($"wss 连接失败（{ex.Message}），改试 ws");
                        try { _ws?.Dispose(); } catch { }
                        _usingPlain = true; // 记下走了明文，升级回 wss 时再提示
                        _ws = new ClientWebSocket();
                        // A failure of this plain connect is not caught by the filter above; it
                        // reaches the outer handler and leads to a reconnect.
                        await _ws.ConnectAsync(new Uri(url), ct);
                    }
                }
                else
                {
                    _ws = new ClientWebSocket();
                    await _ws.ConnectAsync(new Uri(url), ct);
                }
                await SendRawAsync(new RelayFrame("hello", _nodeId, _key, 0, null, null), ct);
                var reply = await ReceiveAsync(ct);
                // A null reply means a close frame, an oversized message or unparsable JSON.
                if (reply is null || reply.t == "error")
                {
                    LastError = reply?.d ?? "穿透握手失败";
                    _log($"穿透握手失败：{LastError}");
                    await CloseAsync();
                    // The continue still runs the finally block but skips the delay at the bottom
                    // of the loop, so this path waits here instead.
                    await Task.Delay(TimeSpan.FromSeconds(backoff), ct);
                    backoff = Math.Min(30, backoff * 2);
                    continue;
                }
                // Any other reply leaves Ready false but still enters the receive loop, so
                // SendAsync drops everything on this connection.
                if (reply.t == "ready" && reply.port > 0)
                {
                    PublicPort = reply.port;
                    Ready = true;
                    LastError = null;
                    backoff = 2;
                    _log($"内网穿透就绪：公网 UDP {PublicPort}");
                    PortAssigned?.Invoke(PublicPort);
                }

                while (!ct.IsCancellationRequested && _ws.State == WebSocketState.Open)
                {
                    var f = await ReceiveAsync(ct);
                    if (f is null) break;
                    // Only "in" frames with both key and data are delivered, and the data is
                    // decoded from base64. Errors from decoding or from handlers are swallowed so
                    // one bad frame keeps the connection alive.
                    if (f.t == "in" && f.k is not null && f.d is not null)
                    {
                        try { Received?.Invoke(f.k, Convert.FromBase64String(f.d)); } catch { }
                    }
                }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                LastError = ex.Message;
                _log($"穿透通道断开：{ex.Message}，{backoff}s 后重连");
            }
            finally
            {
                // Runs on every exit from the try, cancellation included, so Ready and the port
                // never outlive the socket.
                Ready = false;
                PublicPort = 0;
                await CloseAsync();
            }
            if (ct.IsCancellationRequested) break;
            // If cancelled during this delay, it throws outside the try, so the exception
            // propagates out of LoopAsync.
            await Task.Delay(TimeSpan.FromSeconds(backoff), ct);
            backoff = Math.Min(30, backoff * 2);
        }
    }

    /// <summary>经隧道把载荷发往 key 指向的对端 UDP。</summary>
    public async Task SendAsync(string key, byte[] data)
    {
        // Payloads are silently dropped when not ready, and send errors are swallowed too.
        if (!Ready || _ws is null || _ws.State != WebSocketState.Open) return;
        var f = new RelayFrame("out", null, null, 0, key, Convert.ToBase64String(data));
        try { await SendRawAsync(f, _cts.Token); } catch { }
    }

    private async Task SendRawAsync(RelayFrame frame, CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(frame);
        // ws.SendAsync / ReceiveAsync 可以各自并发，但多个 SendAsync 不能同时进行，
        // 只把发送串行即可。
        await _sendLock.WaitAsync(ct);
        try { if (_ws is not null) await _ws.SendAsync(bytes, WebSocketMessageType.Text, true, ct); }
        finally { _sendLock.Release(); }
    }

    private async Task<RelayFrame?> ReceiveAsync(CancellationToken ct)
    {
        if (_ws is null) return null;
        // Messages longer than one 32 KB read are reassembled in ms.
        var buffer = new byte[32 * 1024];
        using var ms = new MemoryStream();
        while (true)
        {
            var res = await _ws.ReceiveAsync(buffer, ct);
            if (res.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buffer, 0, res.Count);
            if (res.EndOfMessage) break;
            // The check runs after appending, so up to one extra chunk past 4 MB is buffered
            // before rejection. The caller then treats the null as a disconnect.
            if (ms.Length > 4L * 1024 * 1024) return null; // 防攻击：超 4MB 拒收
        }
        try { return JsonSerializer.Deserialize<RelayFrame>(ms.ToArray()); }
        catch { return null; }
    }

    private async Task CloseAsync()
    {
        try
        {
            // The close handshake is attempted only on an open socket, with no token, so it still
            // runs after cancellation.
            if (_ws?.State == WebSocketState.Open)
                await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
        }
        catch { }
        try { _ws?.Dispose(); } catch { }
        // Clearing _ws turns SendRawAsync and ReceiveAsync into no-ops until the next connect.
        _ws = null;
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        await CloseAsync();
        if (_loop is not null)
        {
            // Waits at most 2 seconds for the loop, then disposes the lock and token source either
            // way.
            try { await Task.WhenAny(_loop, Task.Delay(2000)); } catch { }
        }
        _sendLock.Dispose();
        _cts.Dispose();
    }
}
