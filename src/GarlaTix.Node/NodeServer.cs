/*
 * Runs a tunnel node. A UDP socket, or an optional relay link, receives frames, and the first byte
 * of each frame selects handshake, data or keep-alive handling. An optional TUN adapter carries
 * the decrypted IP packets. The ECDH handshake checks the client token with the control plane over
 * HTTP, derives one AES-GCM key per direction, and records the session in two shared maps: _byId
 * keyed by hex session id, and _byTunIp mapping each tunnel address to that id. Inbound data
 * frames are decrypted, replay-checked and written to the TUN device, while TunPump reads outbound
 * packets, finds the destination's session and sends encrypted frames back. RunAsync starts the
 * background loops for heartbeats, session reaping and LAN counting, then blocks until its token
 * is cancelled.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using GarlaTix.Shared;

namespace GarlaTix.Node;

/// <summary>
/// Owns the UDP socket, the HTTP client and the TUN device. Dispose swallows every error, so it can
/// run after RunAsync has already disposed the socket and the TUN device.
/// </summary>
public sealed class NodeServer : IDisposable {
    private NodeConfig _cfg;
    private readonly HttpClient _http;
    private readonly UdpClient _udp;
    /// <summary>
    /// Holds the last count from ScanLanAsync, written by LanScanLoop and read by both heartbeat
    /// paths. It stays 0 in no-tun mode because the scan loop is only started when a TUN device
    /// exists.
    /// </summary>
    private int _lanOnline;
    private TunDevice? _tun;
    private Task? _tunPump;
    private readonly ConcurrentDictionary<string, Session> _byId = new();
    private readonly ConcurrentDictionary<uint, string> _byTunIp = new();
    /// <summary>
    /// Incremented with Interlocked from concurrent handlers; Rx, Tx and Dropped read them without
    /// locking.
    /// </summary>
    private long _rxPackets, _txPackets, _dropPackets;

    public bool EchoToConsole { get; set; } = true;

    public NodeServer(NodeConfig cfg) {
        _cfg = cfg;
        // 先修正 scheme：没带 http/https 的补 https://
        var cp = (cfg.ControlPlane ?? "").Trim();
        if (cp.Length > 0 && !(cp.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || cp.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
            cp = "https://" + cp;
        // The with expression makes a copy that holds the normalized address, so the caller's
        // config object is not changed.
        cfg = cfg with { ControlPlane = cp };
        _cfg = cfg;
        _http = new HttpClient {
            BaseAddress = new Uri(cp),
            Timeout = TimeSpan.FromSeconds(5)
        };
        // Applied before any request, so every control-plane call, including the health probe,
        // carries what NodeAuth sets from the config.
        NodeAuth.Apply(_http, _cfg);
        // The socket is bound here, so a port that is already in use fails at construction, before
        // RunAsync starts anything.
        _udp = new UdpClient(new IPEndPoint(IPAddress.Any, cfg.ListenPort));
        _udp.Client.ReceiveBufferSize = 4 * 1024 * 1024;
    }

    public void Dispose() {
        try { _udp.Dispose(); } catch { }
        try { _tun?.Dispose(); } catch { }
        try { _http.Dispose(); } catch { }
    }

    public event Action<string>? Log;
    public int SessionCount => _byId.Count;
    public long Rx => _rxPackets;
    public long Tx => _txPackets;
    public long Dropped => _dropPackets;
    public IRelayLink? Relay { get; set; }

    /// <summary>
    /// The steps run in order: the TUN device, its pump and the LAN scan start first (skipped with
    /// NoTun), then the health probe, the relay wiring, and the heartbeat and reaper loops. Only
    /// after that does the receive loop begin.
    /// </summary>
    public async Task RunAsync(CancellationToken ct) {
        if (!_cfg.NoTun) {
            _tun = TunDevice.Create(_cfg.TunName, "闪连节点服务端");
            _tun.SetAddress(_cfg.TunIp, _cfg.TunMask, _cfg.Mtu);
            Emit($"TUN 就绪 {_cfg.TunName} {_cfg.TunIp}/24 mtu={_cfg.Mtu}");
            _tunPump = Task.Run(() => TunPump(ct), ct);
            _ = Task.Run(() => LanScanLoop(ct), ct);
            if (_cfg.SetupNat) {
                var cidr = CidrOf(_cfg.TunIp, _cfg.TunMask);
                var (code, nlog) = NatSetup.ApplyVerbose(cidr, _cfg.TunName);
                // A code of 0 means NAT is set up; otherwise the NAT log lines are joined with " |
                // " so they stay on one log line.
                Emit(code == 0 ? $"NAT 已就绪 {cidr} → 物理网卡" : $"NAT 配置失败：{nlog.Replace("\r\n", " | ")}");
            }
        } else {
            Emit("no-tun 模式：只跑握手与加解密，不创建虚拟网卡");
        }

        // 探测控制面：异常或连不上时记录日志，沿用配置的协议
        try {
            // The probe only logs. A failure does not stop the node, and later calls use the same
            // base address.
            var probe = await _http.GetAsync("/api/health");
            if (!probe.IsSuccessStatusCode)
                Emit($"控制面异常（{probe.StatusCode}）：{_cfg.ControlPlane}");
        } catch (Exception ex) {
            Emit($"控制面连不上（{ex.Message}）：{_cfg.ControlPlane}");
        }
        Emit($"UDP 监听 0.0.0.0:{_cfg.ListenPort}，节点 {_cfg.NodeId}，控制面 {_cfg.ControlPlane}");
        if (Relay != null) {
            // Relay events pass the client key string as the sender. Sessions created over the
            // relay therefore store a string Client, and replies go back through Relay.SendAsync.
            Relay.Received += (key, data) => _ = HandleDatagramAsync(data, key);
            Relay.PortAssigned += port => _ = WriteRelayPortAsync(port);
            Emit("内网穿透已接入（正在协商公网端口）");
        }
        // Both loops share ct and end when it is cancelled; their tasks are never awaited.
        _ = Task.Run(() => HeartbeatLoop(ct), ct);
        _ = Task.Run(() => ReaperLoop(ct), ct);

        while (!ct.IsCancellationRequested) {
            UdpReceiveResult rcv;
            try {
                // A SocketException moves on to the next receive instead of ending the loop.
                rcv = await _udp.ReceiveAsync(ct);
            } catch (OperationCanceledException) { break; } catch (SocketException) { continue; }
            // Each datagram is dispatched without awaiting, so a slow control-plane verify does
            // not hold up reception.
            _ = HandleDatagramAsync(rcv.Buffer, rcv.RemoteEndPoint);
        }
        Emit($"退出：rx={_rxPackets} tx={_txPackets} drop={_dropPackets}");
        // Waits at most 2 seconds for the pump to finish before the TUN device is disposed. The
        // pump polls with a 500 ms timeout and checks ct.
        if (_tunPump != null) { try { await Task.WhenAny(_tunPump, Task.Delay(2000)); } catch { } _tunPump = null; }
        try { _tun?.Dispose(); } catch { }
        _tun = null;
        try { _udp.Dispose(); } catch { }
    }

    /// <summary>
    /// Frames shorter than 2 bytes are ignored. The ECDH handshake and the error reply are awaited;
    /// data frames are handled synchronously.
    /// </summary>
    private async Task HandleDatagramAsync(byte[] data, object from) {
        if (data.Length < 2)
            return;
        switch (data[0]) {
            // 0x11：ECDH 加密握手
            case Protocol.HelloEcdh:
                await HandleHelloEcdhAsync(data, from);
                break;
            case Protocol.Hello: // 旧版握手：密钥只由明文 nonce 与令牌派生，旁观者即可解密，不再受理
                await SendToAsync(from, Protocol.BuildError("请升级客户端（需加密握手）"));
                break;
            case Protocol.Data: // 数据
                HandleData(data, from);
                break;
            case Protocol.KeepAlive: // 保活
                // Bytes 1..8 hold the session id. A keep-alive for a known id only refreshes
                // LastSeen, which keeps the reaper away from that session.
                if (data.Length >= 9 && _byId.TryGetValue(Convert.ToHexString(data, 1, 8), out var s))
                    s.LastSeen = Environment.TickCount64;
                break;
            case 0x02: // 错误
                break;
        }
    }

    // 0x11：ECDH 加密握手。
    // 帧：[0x11][1 字节][nonce_c 16][pub_c 65][token_len 2][token]
    // 会话密钥由 ECDH 共享密钥与双方 nonce 经 HKDF 得出。
    private async Task HandleHelloEcdhAsync(byte[] data, object from) {
        try {
            // The minimum is 85 bytes: 2 header bytes, a 16-byte nonce, a 65-byte public key and a
            // 2-byte length. The token length is checked next.
            if (data.Length < 2 + 16 + 65 + 2)
                return;
            var nonceC = data.AsSpan(2, 16).ToArray();
            var pubC = data.AsSpan(18, 65).ToArray();
            int p = 18 + 65;
            // The token length is read big-endian at offset 83. For example, bytes 0x01 0x2C give
            // 300, so the frame must then be at least 385 bytes long.
            int tokenLen = (data[p] << 8) | data[p + 1];
            if (tokenLen <= 0 || data.Length < p + 2 + tokenLen)
                return;
            var token = System.Text.Encoding.UTF8.GetString(data, p + 2, tokenLen);
            // The control plane decides whether this token may use this node. A body that does not
            // deserialize throws and ends in the catch below with no reply.
            var verify = await _http.PostAsJsonAsync("/api/node/verify", new NodeVerifyRequest(token, _cfg.NodeId));
            var body = await verify.Content.ReadFromJsonAsync<NodeVerifyResponse>();
            if (body is not { Ok: true }) {
                Emit($"握手拒绝 from {from}: {body?.Reason ?? verify.StatusCode.ToString()}");
                await SendToAsync(from, Protocol.BuildError(body?.Reason ?? "verify failed"));
                return;
            }
            if (!IPAddress.TryParse(body.TunIp, out var ip)) {
                await SendToAsync(from, Protocol.BuildError("账号隧道地址无效"));
                return;
            }
            var b = ip.GetAddressBytes();
            // Packs the bytes big-endian, the same way TunPump builds its lookup keys for
            // _byTunIp.
            uint tunIp = ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];

            var sessionId = Crypto.RandomBytes(8);
            var nonceS = Crypto.RandomBytes(16);
            // 服务端侧生成一对临时 ECDH 密钥，与客户端公钥算共享密钥（服务端公钥随应答发回去）。
            using var eph = new EcdhPair();
            var pubS = eph.PublicKey;
            var shared = eph.DeriveShared(pubC);
            // auth = SHA256(共享密钥 + nonce_c + nonce_s)
            var auth = System.Security.Cryptography.SHA256.HashData(Combine(shared, nonceC, nonceS));
            // Both keys use the same auth input and the session id as salt, but with different
            // labels, so the two directions get different keys. The client has to derive them the
            // same way.
            var keyC2S = Crypto.Hkdf(auth, sessionId, "flashlink-c2s", 32);
            var keyS2C = Crypto.Hkdf(auth, sessionId, "flashlink-s2c", 32);

            var session = new Session {
                Id = sessionId, IdHex = Convert.ToHexString(sessionId), Client = from,
                TunIp = tunIp, KeyC2S = keyC2S, KeyS2C = keyS2C, Card = body.Card
            };
            var newKey = session.IdHex;
            // When this tunnel address already has a session, the old session is removed from
            // _byId and told it logged in elsewhere. Its _byTunIp entry is overwritten below.
            if (_byTunIp.TryGetValue(tunIp, out var oldKey) && _byId.TryRemove(oldKey, out var prev)) {
                Emit($"隧道地址 {IpUtil.ToIpString(tunIp)} 重复登录，踢下线旧会话 card={prev.Card}");
                try { await SendToAsync(prev.Client, Protocol.BuildError("该账号在其他设备登录")); } catch { }
            }
            // Both maps are written after the old session is removed, so a lookup by tunnel
            // address reaches the new session. The reaper later removes a _byTunIp entry only if
            // it still points to the expired session's key, which leaves this new mapping alone.
            _byId[newKey] = session;
            _byTunIp[tunIp] = newKey;
            // The reply gives the client its session id, the server nonce, the server public key,
            // the tunnel address and the MTU cast to ushort.
            await SendToAsync(from, Protocol.BuildHelloOkEcdh(sessionId, nonceS, pubS, tunIp, (ushort)_cfg.Mtu));
            Emit($"会话建立(ECDH) card={body.Card} ip={IpUtil.ToIpString(tunIp)} from={from}");
            // Sends an immediate heartbeat so the new session count is reported without waiting up
            // to 30 seconds.
            _ = PushHeartbeatAsync();
        } catch (Exception ex) {
            Emit($"加密握手异常: {ex.Message}");
        }
    }

    private async Task HandleHelloAsync(byte[] data, object from) {
        try {
            if (data.Length < 4)
                return;
            var nonceC = data.AsSpan(2, 16).ToArray();
            int tokenLen = (data[18] << 8) | data[19];
            if (tokenLen <= 0 || data.Length < 20 + tokenLen)
                return;
            var token = System.Text.Encoding.UTF8.GetString(data, 20, tokenLen);

            var verify = await _http.PostAsJsonAsync("/api/node/verify", new NodeVerifyRequest(token, _cfg.NodeId));
            var body = await verify.Content.ReadFromJsonAsync<NodeVerifyResponse>();
            if (body is not { Ok: true }) {
                Emit($"握手拒绝 from {from}: {body?.Reason ?? verify.StatusCode.ToString()}");
                await SendToAsync(from, Protocol.BuildError(body?.Reason ?? "verify failed"));
                return;
            }

            if (!IPAddress.TryParse(body.TunIp, out var ip)) {
                Emit($"握手中止：账号的隧道地址无效（{body.TunIp}）");
                await SendToAsync(from, Protocol.BuildError("账号隧道地址无效，请管理员在用户管理里重新分配"));
                return;
            }
            var b = ip.GetAddressBytes();
            uint tunIp = ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];

            var sessionId = Crypto.RandomBytes(8);
            var nonceS = Crypto.RandomBytes(16);
            var auth = System.Security.Cryptography.SHA256.HashData(Combine(nonceC, nonceS, System.Text.Encoding.UTF8.GetBytes(token)));
            var keyC2S = Crypto.Hkdf(auth, sessionId, "garlatix-c2s", 32);
            var keyS2C = Crypto.Hkdf(auth, sessionId, "garlatix-s2c", 32);

            var newSession = new Session {
                Id = sessionId,
                IdHex = Convert.ToHexString(sessionId),
                Client = from,
                TunIp = tunIp,
                KeyC2S = keyC2S,
                KeyS2C = keyS2C,
                Card = body.Card
            };
            // 同一账号（同一个虚拟 IP）已在别处登录：直接踢掉旧会话，避免按隧道地址查表时拿到残留的旧会话。
            var newKey = newSession.IdHex;
            if (_byTunIp.TryGetValue(tunIp, out var oldKey) && _byId.TryRemove(oldKey, out var prev)) {
                Emit($"隧道地址 {IpUtil.ToIpString(tunIp)} 重复登录，踢下线旧会话 card={prev.Card}");
                try { await SendToAsync(prev.Client, Protocol.BuildError("该账号在其他设备登录")); } catch { }
            }
            _byId[newKey] = newSession;
            _byTunIp[tunIp] = newKey;

            await SendToAsync(from, Protocol.BuildHelloOk(sessionId, nonceS, tunIp, (ushort)_cfg.Mtu));
            Emit($"会话建立 card={body.Card} ip={IpUtil.ToIpString(tunIp)} from={from}");
            _ = PushHeartbeatAsync();
        } catch (Exception ex) {
            Emit($"握手异常: {ex.Message}");
        }
    }

    /// <summary>
    /// Concatenates the parts in order; for example, parts of 3, 2 and 4 bytes give a 9-byte
    /// buffer.
    /// </summary>
    private static byte[] Combine(params byte[][] parts) {
        var total = parts.Sum(p => p.Length);
        var buf = new byte[total];
        int o = 0;
        foreach (var p in parts) {
            Buffer.BlockCopy(p, 0, buf, o, p.Length);
            o += p.Length;
        }
        return buf;
    }

    private void HandleData(byte[] data, object from) {
        // The layout is: type byte, 8-byte session id, 4-byte big-endian sequence, 12-byte nonce,
        // ciphertext, 16-byte tag. At exactly 41 bytes the ciphertext is empty, and the ctLen
        // check below rejects it.
        if (data.Length < 1 + 8 + 4 + 12 + 16)
            return;
        var id = Convert.ToHexString(data, 1, 8);
        if (!_byId.TryGetValue(id, out var s)) {
            Interlocked.Increment(ref _dropPackets);
            return;
        }
        // 端点匹配：IPEndPoint 只比较 IP、不比端口；中继模式下 from 是 string（内网穿透的客户端 key），按字符串比较。
        bool endpointOk = s.Client is IPEndPoint ie1 && from is IPEndPoint ie2 ? ie1.Address.Equals(ie2.Address)
            : s.Client is string ts1 && from is string ts2 ? ts1 == ts2 : false;
        if (!endpointOk) {
            Interlocked.Increment(ref _dropPackets);
            return;
        }
        // The sequence and the session id form the AAD, so a frame whose sequence or id was
        // changed fails decryption.
        uint seq = ((uint)data[9] << 24) | ((uint)data[10] << 16) | ((uint)data[11] << 8) | data[12];
        var nonce = data.AsSpan(13, 12).ToArray();
        int ctLen = data.Length - 13 - 12 - 16;
        if (ctLen <= 0)
            return;
        var ct = data.AsSpan(25, ctLen).ToArray();
        var tag = data.AsSpan(25 + ctLen, 16).ToArray();
        var aad = BuildAad(s.Id, seq);
        // Decryption runs before the replay check, so only frames that authenticate under the
        // client-to-server key can move the window. A null result is counted as dropped.
        var plain = Crypto.AesGcmDecrypt(s.KeyC2S, nonce, ct, tag, aad);
        if (plain == null) {
            Interlocked.Increment(ref _dropPackets);
            return;
        }
        // 防重放：64 序号滑动窗口，窗口内未见过的乱序包照收，重复或过旧的丢弃
        if (seq <= s.SeqRecv) {
            // Example: with SeqRecv 100, seq 97 gives bit 1<<3. A second copy of 97 finds that bit
            // set and is dropped, and seq 30, which is 70 behind, gives 0 and is dropped.
            var bit = s.SeqRecv - seq < 64 ? 1UL << (int)(s.SeqRecv - seq) : 0;
            if (bit == 0 || (s.SeenSeqs & bit) != 0) {
                Interlocked.Increment(ref _dropPackets);
                return;
            }
            s.SeenSeqs |= bit;
        } else {
            // A newer seq shifts the bitmap left by the gap and sets bit0. For example, SeqRecv
            // 100 and seq 103 shift by 3; a jump of 64 or more starts a fresh bitmap. A new
            // session starts with SeqRecv 0, so seq 1 takes this branch.
            s.SeenSeqs = seq - s.SeqRecv >= 64 ? 1UL : (s.SeenSeqs << (int)(seq - s.SeqRecv)) | 1UL;
            s.SeqRecv = seq;
        }
        s.LastSeen = Environment.TickCount64;
        Interlocked.Increment(ref _rxPackets);
        s.BytesIn += plain.Length;
        // In no-tun mode the packet is counted as received and then discarded; a failed TUN write
        // counts as dropped.
        if (_tun != null && !_tun.Send(plain, plain.Length))
            Interlocked.Increment(ref _dropPackets);
    }

    /// <summary>
    /// Builds 12 bytes: the 8-byte session id, then the sequence big-endian. For example, seq 258
    /// ends in 00 00 01 02. Both directions build the AAD the same way.
    /// </summary>
    private static byte[] BuildAad(byte[] sessionId, uint seq) {
        var aad = new byte[12];
        Buffer.BlockCopy(sessionId, 0, aad, 0, 8);
        aad[8] = (byte)(seq >> 24);
        aad[9] = (byte)(seq >> 16);
        aad[10] = (byte)(seq >> 8);
        aad[11] = (byte)seq;
        return aad;
    }

    private void TunPump(CancellationToken ct) {
        // The buffer is reused for every packet. This works because each packet is copied with
        // ToArray before encryption and the send is queued.
        var pkt = new byte[2048];
        while (!ct.IsCancellationRequested) {
            int n;
            try {
                // Receive waits up to 500 ms so that cancellation is noticed. A read error ends
                // the pump for the rest of the run.
                n = _tun!.Receive(pkt, 500);
            } catch (Exception ex) {
                Emit($"TUN 读异常: {ex.Message}");
                break;
            }
            if (n <= 0)
                continue;
            // Packets with no parsable destination, or for an address with no session, are skipped
            // without counting a drop.
            var dst = IpUtil.GetDst(pkt.AsSpan(0, n));
            if (dst == null)
                continue;
            var da = dst.GetAddressBytes();
            uint key = ((uint)da[0] << 24) | ((uint)da[1] << 16) | ((uint)da[2] << 8) | da[3];
            if (!_byTunIp.TryGetValue(key, out var idKey))
                continue;
            if (!_byId.TryGetValue(idKey, out var s))
                continue;
            // The pre-increment makes the first frame carry 1, which matches the receive window's
            // starting state. This is the only place in the file that changes SeqSend.
            uint seq = ++s.SeqSend;
            var nonce = Crypto.RandomBytes(12);
            var aad = BuildAad(s.Id, seq);
            var (cipher, tag) = Crypto.AesGcmEncrypt(s.KeyS2C, nonce, pkt.AsSpan(0, n).ToArray(), aad);
            var frame = Protocol.BuildData(s.Id, seq, nonce, cipher, tag);
            // Not awaited, so TUN reading continues while the frame goes out; send errors are
            // swallowed in SendToAsync.
            _ = SendToAsync(s.Client, frame);
            Interlocked.Increment(ref _txPackets);
            // BytesOut counts whole frames, including header and tag, while HandleData counts
            // BytesIn as plaintext.
            s.BytesOut += frame.Length;
        }
    }

    /// <summary>
    /// Routes by the stored client type: an IPEndPoint goes over the UDP socket, and a string key
    /// goes over the relay when one is set. Any other case, and any exception, drops the frame
    /// silently.
    /// </summary>
    private async Task SendToAsync(object client, byte[] data) {
        try {
            switch (client) {
                case IPEndPoint ep:
                    await _udp.SendAsync(data, ep);
                    break;
                case string key when Relay != null:
                    // 中继模式：经内网穿透链路发出。
                    await Relay.SendAsync(key, data);
                    break;
            }
        } catch { }
    }

    // 把当前协商到的公网端口回写给控制面，让客户端自动使用；失败时最多重试 3 次。
    private async Task WriteRelayPortAsync(int port) {
        const int maxAttempts = 3;
        for (int attempt = 1; attempt <= maxAttempts; attempt++) {
            try {
                var r = await _http.PostAsJsonAsync("/api/node/relay",
                    new { nodeId = _cfg.NodeId, port });
                if (r.IsSuccessStatusCode) {
                    Emit($"公网端口 {port} 已回写控制面（客户端会自动使用）");
                    return;
                }
                // A refused status is logged and retried the same way as an exception. After the
                // third failed attempt the method simply returns.
                Emit($"回写端口被拒（HTTP {(int)r.StatusCode}）：检查节点密钥");
            } catch (Exception ex) {
                Emit($"回写端口失败（第 {attempt} 次）：{ex.GetBaseException().Message}");
            }
            // Waits 1.5 s between attempts, and also after the last one.
            try { await Task.Delay(1500); } catch { }
        }
    }

    /// <summary>
    /// Posts one heartbeat with the same payload as HeartbeatLoop, right after a handshake; any
    /// failure is ignored.
    /// </summary>
    private async Task PushHeartbeatAsync() {
        try {
            var snap = SnapshotSessions();
            var r = await _http.PostAsJsonAsync("/api/node/heartbeat",
                new NodeHeartbeatRequest(_cfg.NodeId, _byId.Count, _cfg.ListenPort, snap, _lanOnline));
            if (!r.IsSuccessStatusCode) {
                Emit($"心跳上报被拒（HTTP {(int)r.StatusCode}）：检查节点密钥是否与服务端一致");
                return;
            }
            // 解析服务端下发的指令（start=恢复服务 / stop=远程停止服务）
            try {
                string rb = await r.Content.ReadAsStringAsync();
                // Matches the exact text "command":"stop" in the raw body instead of parsing the
                // JSON.
                if (rb.Contains("\"command\":\"stop\"", StringComparison.OrdinalIgnoreCase)) {
                    Emit("收到服务端指令：停止节点服务");
                    WritePausedFlag("远程停止（管理后台）");
                    await Task.Delay(300);
                    // Environment.Exit ends the whole process, so RunAsync's cleanup does not run.
                    // The paused flag file is written just before.
                    Environment.Exit(0);
                    return;
                } else if (rb.Contains("\"command\":\"start\"", StringComparison.OrdinalIgnoreCase)) {
                    Emit("收到服务端指令：恢复节点服务");
                    ClearPausedFlag();
                }
            } catch { }
            Emit($"心跳上报：会话 {_byId.Count}，明细 {snap.Length} 条");
        } catch { }
    }

    // 暂停标志：记录这次远程停止
    private static void WritePausedFlag(string reason) {
        try {
            // The flag file sits next to the executable, and ClearPausedFlag deletes the same
            // path. Write errors are ignored.
            var p = Path.Combine(AppContext.BaseDirectory, "node.paused");
            File.WriteAllText(p, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {reason}");
        } catch { }
    }

    private static void ClearPausedFlag() {
        try {
            var p = Path.Combine(AppContext.BaseDirectory, "node.paused");
            if (File.Exists(p)) File.Delete(p);
        } catch { }
    }

    /// <summary>
    /// Returns at most 200 sessions, most recently active first, each with whole idle seconds; for
    /// example, 4500 ms since LastSeen gives 4. Any error while enumerating yields an empty array.
    /// </summary>
    private SessionInfo[] SnapshotSessions() {
        try {
            long now = Environment.TickCount64;
            return _byId.Values
                .OrderByDescending(s => s.LastSeen)
                .Take(200)
                .Select(s => new SessionInfo(s.Card, IpUtil.ToIpString(s.TunIp), s.BytesIn, s.BytesOut, (int)Math.Max(0, (now - s.LastSeen) / 1000)))
                .ToArray();
        } catch {
            return Array.Empty<SessionInfo>();
        }
    }

    private async Task HeartbeatLoop(CancellationToken ct) {
        while (!ct.IsCancellationRequested) {
            try {
                var snap = SnapshotSessions();
                var r = await _http.PostAsJsonAsync("/api/node/heartbeat",
                    new NodeHeartbeatRequest(_cfg.NodeId, _byId.Count, _cfg.ListenPort, snap, _lanOnline), ct);
                if (r.IsSuccessStatusCode) {
                    try {
                        string s = await r.Content.ReadAsStringAsync(ct);
                        if (s.Contains("command", StringComparison.OrdinalIgnoreCase)) {
                            if (s.Contains("stop", StringComparison.OrdinalIgnoreCase)) { Emit("收到服务端指令：停止节点服务"); WritePausedFlag("远程停止（管理后台）"); await Task.Delay(200, ct); Environment.Exit(0); }
                            if (s.Contains("start", StringComparison.OrdinalIgnoreCase)) { Emit("收到服务端指令：恢复节点服务"); ClearPausedFlag(); }
                        }
                    } catch { }
                }
                Emit($"心跳上报：会话 {_byId.Count}，明细 {snap.Length} 条");
            } catch { }
            // A cancelled delay breaks out of the loop; a failed HTTP call only skips to the next
            // round.
            try { await Task.Delay(TimeSpan.FromSeconds(30), ct); } catch { break; }
        }
    }

    // 回收超过 2 分钟没有收到包的会话，并同步清理 _byTunIp。
    private async Task ReaperLoop(CancellationToken ct) {
        while (!ct.IsCancellationRequested) {
            try { await Task.Delay(TimeSpan.FromSeconds(15), ct); } catch { break; }
            long now = Environment.TickCount64;
            // Removing entries while enumerating a ConcurrentDictionary is allowed, and handshakes
            // may add sessions during the pass.
            foreach (var kv in _byId) {
                // The check runs every 15 s, so a session idle for 120 s is removed somewhere
                // between 120 and about 135 s.
                if (now - kv.Value.LastSeen >= 120000) {
                    if (_byId.TryRemove(kv.Key, out var expired)) {
                        // The address mapping is removed only if it still names this session,
                        // because a newer login for the same address may have replaced it.
                        if (_byTunIp.TryGetValue(expired.TunIp, out var curKey) && curKey == kv.Key)
                            _byTunIp.TryRemove(expired.TunIp, out _);
                        Emit($"会话超时回收 card={expired.Card} ip={IpUtil.ToIpString(expired.TunIp)}");
                    }
                }
            }
        }
    }

    // 内网扫描：统计本机所在内网中在线的设备数量。
    // 网段优先取配置项 LanSubnet，否则取带默认网关的物理网卡 IPv4 的前三段
    // （跳过本程序的虚拟网卡与 Tunnel 类网卡）；取到 X.Y.Z 后按 X.Y.Z.1~254 逐个 ping。
    private async Task LanScanLoop(CancellationToken ct) {
        while (!ct.IsCancellationRequested) {
            try {
                // Written without a lock; heartbeats send whatever value is current.
                _lanOnline = await ScanLanAsync(ct);
                Emit($"内网在线上机数：{_lanOnline}");
            } catch { }
            // The next scan starts 60 s after the previous one finished, not 60 s after it
            // started.
            try { await Task.Delay(TimeSpan.FromSeconds(60), ct); } catch { break; }
        }
    }

    private async Task<int> ScanLanAsync(CancellationToken ct) {
        var (baseIp, _) = LanPrefix(_cfg.LanSubnet);
        if (baseIp == null) return 0;
        int hosts = 254; // 取 /24 网段的全部主机位 1~254
        int alive = 0;
        // Allows at most 96 pings in flight. Each task releases its slot in finally, even when the
        // ping throws.
        var gate = new SemaphoreSlim(96);
        var tasks = new List<Task>();
        for (int i = 1; i <= hosts; i++) {
            string ip = $"{baseIp}.{i}";
            // Cancellation here throws out of the method, and LanScanLoop ignores it; pings that
            // have already started still run.
            await gate.WaitAsync(ct);
            tasks.Add(Task.Run(async () => {
                try {
                    using var ping = new Ping();
                    // Each host gets a 400 ms timeout, and only a Success reply is counted.
                    var rep = await ping.SendPingAsync(ip, 400);
                    if (rep.Status == IPStatus.Success) Interlocked.Increment(ref alive);
                } catch { } finally { gate.Release(); }
            }, ct));
        }
        try { await Task.WhenAll(tasks); } catch { }
        // Disposed only after every task has finished, so no Release runs against a disposed
        // semaphore.
        gate.Dispose();
        return alive;
    }

    // 返回扫描起始段（X.Y.Z，按 /24 处理）与前缀长度；取不到时返回 (null, 0)。
    private static (string baseIp, int prefix) LanPrefix(string? configured) {
        if (!string.IsNullOrWhiteSpace(configured)) {
            var s = configured.Trim();
            int slash = s.IndexOf('/');
            if (slash >= 0) s = s[..slash];
            var segs = s.Split('.');
            // A value with fewer than three dotted parts falls through to interface detection.
            if (segs.Length >= 3) return ($"{segs[0]}.{segs[1]}.{segs[2]}", 24);
        }
        // 取第一块在线、非回环、带默认网关的物理网卡的 IPv4 地址；本程序的虚拟网卡按名称排除。
        try {
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces()) {
                if (ni.OperationalStatus != OperationalStatus.Up) continue;
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (ni.Name.Contains("闪连", StringComparison.Ordinal)) continue; // 本程序的虚拟网卡，不要算成内网
                if (ni.Name.Contains("Tunnel", StringComparison.OrdinalIgnoreCase)) continue;
                var props = ni.GetIPProperties();
                if (props.GatewayAddresses.Count == 0) continue; // 没默认网关的网卡跳过
                foreach (var ua in props.UnicastAddresses) {
                    if (ua.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                    var b = ua.Address.GetAddressBytes();
                    // Returns the first IPv4 address of the first interface that passes all the
                    // filters.
                    return ($"{b[0]}.{b[1]}.{b[2]}", 24);
                }
            }
        } catch { }
        // null! marks that nothing was found, and ScanLanAsync checks baseIp for null before
        // scanning.
        return (null!, 0);
    }

    /// <summary>
    /// Raises Log first, then may write a timestamped console line. Many tasks call this at once,
    /// so Log handlers must cope with concurrent calls.
    /// </summary>
    private void Emit(string msg) {
        Log?.Invoke(msg);
        if (EchoToConsole)
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {msg}");
    }

    /// <summary>
    /// Mutable state for one session. The receive handlers and TunPump update its fields without
    /// locks.
    /// </summary>
    private sealed class Session {
        public required string IdHex;
        public required byte[] Id;
        public required object Client; // IPEndPoint 或 中继 key(string)
        public required uint TunIp;
        public required byte[] KeyC2S;
        public required byte[] KeyS2C;
        public uint SeqRecv;
        public ulong SeenSeqs;   // 最近 64 个收序号的位图（bit0 = SeqRecv）
        public uint SeqSend;
        public long BytesIn, BytesOut;
        /// <summary>
        /// Set when the session is created, so a session that never sends anything is reaped about
        /// 2 minutes after its handshake.
        /// </summary>
        public long LastSeen = Environment.TickCount64;
        public string Card = "";
    }

    /// <summary>
    /// Public wrapper that exposes the same CIDR computation used for the NAT setup.
    /// </summary>
    public static string CidrOfPublic(string ip, string mask) => CidrOf(ip, mask);

    private static string CidrOf(string ip, string mask) {
        try {
            var d = IPAddress.Parse(ip).GetAddressBytes();
            var m = IPAddress.Parse(mask).GetAddressBytes();
            var net = new byte[4];
            int prefix = 0;
            for (int i = 0; i < 4; i++) {
                net[i] = (byte)(d[i] & m[i]);
                for (int b = 7; b >= 0; b--)
                    if ((m[i] & (1 << b)) != 0)
                        prefix++;
            }
            return $"{net[0]}.{net[1]}.{net[2]}.{net[3]}/{prefix}";
        } catch {
            return "192.168.137.0/24";
        }
    }
}
