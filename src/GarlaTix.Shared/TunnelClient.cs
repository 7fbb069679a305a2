/*
 * Runs a client-side encrypted UDP tunnel. RunAsync logs in to the control plane over HTTP, or
 * reuses a session it is given, then fetches the route list and game rules and, unless NoTun is
 * set, creates a virtual adapter and a game watcher. It then completes an ECDH handshake with the
 * assigned node. The session id and keys from that handshake feed four parallel loops:
 * adapter-to-UDP encryption, UDP-to-adapter decryption with a replay window, an HTTP heartbeat
 * that can force the session offline or swap routes, and a UDP keep-alive. All loops share one
 * linked cancellation source, and Cleanup releases the watcher, routes, socket and adapter however
 * RunAsync ends.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GarlaTix.Shared;

/// <summary>
/// 客户端隧道实现（Windows 虚拟网卡 + UDP 加密隧道 + 游戏进程感知）。
/// 流程：登录控制面 → 拉节点 ECDH 握手 → TUN 读包 → 加密 UDP → 节点 → 解密写入 TUN；
/// 游戏进程感知：检测到游戏启动后自动起 TUN + 握手 + 路由（纯用户态加速器）。
/// </summary>
public sealed class TunnelClient
{
    private readonly ClientConfig _cfg;
    /// <summary>
    /// The base address is the control plane, and the 8-second timeout bounds every login, rule,
    /// route and heartbeat request made through this client.
    /// </summary>
    private readonly HttpClient _http;

    private UdpClient? _udp;
    private IPEndPoint? _node;
    private TunDevice? _tun;

    /// <summary>
    /// Only TunToUdpAsync writes this, and it pre-increments, so the first data packet carries
    /// sequence 1.
    /// </summary>
    private uint _seqSend;                                          // 发包序号
    private uint _seqRecv;                                          // 最大已收序号（反重放基准）
    private long _rx, _tx;                                          // 收/发包计数
    /// <summary>
    /// Bit k set means sequence _seqRecv - k was already accepted, so bit 0 is _seqRecv itself.
    /// </summary>
    private ulong _seenSeqs;                                        // 最近 64 个收序号的位图（防乱序误丢）
    /// <summary>
    /// The data loops increment these concurrently, so the properties read them atomically for UI
    /// callers.
    /// </summary>
    public long Rx => Interlocked.Read(ref _rx);
    public long Tx => Interlocked.Read(ref _tx);
    public bool Connected { get; private set; }

    // 日志双通道：Log 供 UI 订阅；EchoToConsole 控制是否同时输出到控制台。
    public event Action<string>? Log;
    public bool EchoToConsole { get; set; } = true;
    private void Emit(string message)
    {
        Log?.Invoke(message);
        if (EchoToConsole) Console.WriteLine(message);
    }

    // 游戏事件 / 路由状态转发给 UI（浮窗 + 通知 + 总览页）
    public event Action<IReadOnlyList<string>>? GamesChanged;
    public event Action<string>? ForcedOffline;
    public event Action<int>? RouteCountChanged;
    /// <summary>
    /// Falls back to an empty collection when no watcher exists, as in no-tun mode or after
    /// Cleanup.
    /// </summary>
    public IReadOnlyCollection<string> CurrentRoutes => _watcher?.CurrentRoutes ?? Array.Empty<string>();
    public IReadOnlyCollection<string> CurrentGames => _watcher?.CurrentGames ?? Array.Empty<string>();

    /// <summary>
    /// These stay empty until HelloEcdhAsync succeeds; the data loops and BuildAad rely on them
    /// being filled first.
    /// </summary>
    private byte[] _sessionId = Array.Empty<byte>();
    private byte[] _keyC2S = Array.Empty<byte>();                   // 上行密钥（本机→节点）
    private byte[] _keyS2C = Array.Empty<byte>();                   // 下行密钥（节点→本机）
    private string _tunIp = "";
    private int _mtu = Protocol.DefaultMtu;
    /// <summary>
    /// Holds only CIDRs whose route add returned exit code 0, so RemoveRoutes deletes only what was
    /// actually installed.
    /// </summary>
    private readonly List<string> _routes = new();                  // 注入路由表（下线时清理）

    public TunnelClient(ClientConfig cfg)
    {
        _cfg = cfg;
        _http = new HttpClient { BaseAddress = new Uri(cfg.ControlPlane), Timeout = TimeSpan.FromSeconds(8) };
    }

    /// <summary>
    /// Returns 2 when login fails, 3 when the handshake fails, and 0 once the data loops end. Setup
    /// exceptions are rethrown after Cleanup. Passing a session skips the login request.
    /// </summary>
    public async Task<int> RunAsync(CancellationToken ct, LoginResponse? session = null)
    {
        var login = session ?? await LoginAsync();
        if (login is null) return 2;
        Emit($"登录成功: 隧道地址 {login.TunIp}，节点 {login.Node.Id} {login.Node.Endpoint}，分流表 v{login.CidrVer}");
        _tunIp = login.TunIp;
        _mtu = login.Mtu;
        _cidrVer = login.CidrVer;
        // This can throw before anything is created, so no cleanup is needed yet.
        _node = ParseEndpoint(login.Node.Endpoint);

        // A null result from GetCidrsAsync is mapped to an empty array, so the watcher starts with
        // no routes rather than failing.
        var cidrs = await GetCidrsAsync(_cidrVer) ?? Array.Empty<string>();   // null=拉取失败，按空表处理
        Emit($"分流表 v{_cidrVer}: {cidrs.Length} 条");

        // 拉取服务端下发的游戏识别规则（规则可在线更新），合并进内置规则后再构建监测器
        try
        {
            var rules = await _http.GetFromJsonAsync<GameRulesResponse>("/api/games");
            if (rules?.Games is { Length: > 0 })
            {
                GameWatcher.MergeRemoteRules(rules.Games);
                Emit($"游戏识别规则 v{rules.Ver}：{rules.Games.Length} 款");
            }
        }
        catch { /* 拉取失败不影响主流程，沿用内置规则 */ }

        try
        {
            if (!_cfg.NoTun)
            {
                _tun = TunDevice.Create(_cfg.TunName, Lang.T("tun.desc"));
                _tun.SetAddress(_tunIp, "255.255.255.0", _mtu);
                Emit($"虚拟网卡 {_cfg.TunName} = {_tunIp}/24 mtu={_mtu}");

                // 进程感知：检测到游戏启动后自动起 TUN + 握手 + 路由（纯用户态加速器）
                _watcher = new GameWatcher(_cfg.Gateway, l => Emit(l), _cfg.ExtraGames);
                _watcher.GamesChanged += list => GamesChanged?.Invoke(list);
                _watcher.RoutesChanged += n => RouteCountChanged?.Invoke(n);
                _watcher.Start(cidrs);
                Emit("进程加速已就绪：三角洲行动 / 无畏契约 / 穿越火线（启动游戏后自动接管）");
            }
            else
                Emit("no-tun 模式：只验证协议，不创建网卡/路由");

            // Port 0 lets the OS pick an ephemeral port. The same socket carries the handshake,
            // data and keep-alives.
            _udp = new UdpClient(0) { Client = { ReceiveBufferSize = 4 * 1024 * 1024 } };   // 4MB 接收缓冲，大包低丢包
            if (!await HelloAsync(login.Token, ct))
            {
                Emit("与节点握手失败");
                Cleanup();
                return 3;
            }
        }
        catch { Cleanup(); throw; }   // 建网卡/设地址/发握手出错：同样释放网卡、监测器与 UDP
        Connected = true;
        Emit($"隧道已建立 session={Convert.ToHexString(_sessionId)}");

        // Linking lets either the caller's token or a heartbeat-driven forced offline stop every
        // loop.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _linked = linked;                                           // 心跳强制下线时可取消数据面
        var lct = linked.Token;
        var tasks = new List<Task>
        {
            Task.Run(() => UdpToTunAsync(lct)),
            Task.Run(() => HeartbeatAsync(login.Token, lct)),
            Task.Run(() => KeepAliveAsync(lct))
        };
        // Without an adapter there is nothing to read locally, so no-tun mode only receives,
        // heartbeats and sends keep-alives.
        if (_tun is not null)
            tasks.Add(Task.Run(() => TunToUdpAsync(lct)));

        try { await Task.WhenAll(tasks); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Emit($"隧道异常: {ex.Message}"); }
        finally
        {
            // Cancelling in finally makes loops that are still running stop even when another loop
            // ended on its own.
            try { linked.Cancel(); } catch { }
            try { linked.Dispose(); } catch { }
            _linked = null;
        }
        try { await Task.Delay(150); } catch { }  // 短等后释放资源
        Cleanup();

        Emit($"退出：rx={_rx} tx={_tx}");
        return 0;
    }

    /// <summary>
    /// A non-success status logs the response body and returns null. Network or JSON failures also
    /// return null, and RunAsync maps that to exit code 2. Property names are matched
    /// case-insensitively.
    /// </summary>
    private async Task<LoginResponse?> LoginAsync()
    {
        try
        {
            var resp = await _http.PostAsJsonAsync("/api/login",
                new LoginRequest(_cfg.Card, _cfg.MachineId, "1.0.0"));
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                Emit($"登录失败: {body}");
                return null;
            }
            return JsonSerializer.Deserialize<LoginResponse>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex)
        {
            Emit($"控制面不可达: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Null means the request failed, while a missing list becomes an empty array. The heartbeat
    /// depends on this distinction to keep the old table on failure.
    /// </summary>
    private async Task<string[]?> GetCidrsAsync(int ver)
    {
        try
        {
            var r = await _http.GetFromJsonAsync<CidrResponse>($"/api/cidr?v={ver}");
            return r?.Cidrs ?? Array.Empty<string>();
        }
        catch { return null; }
    }

    /// <summary>
    /// Splits at the last colon, so "h:5000" gives host "h" and port 5000. A missing colon (-1) or
    /// a leading colon (0) is rejected. A non-numeric port throws from int.Parse, and a host with
    /// no IPv4 address throws from First.
    /// </summary>
    private static IPEndPoint ParseEndpoint(string endpoint)
    {
        // 格式 host:port（host 可为域名或 IPv4）
        var idx = endpoint.LastIndexOf(':');
        if (idx <= 0) throw new ArgumentException("节点地址格式错误: " + endpoint);
        var host = endpoint[..idx];
        var port = int.Parse(endpoint[(idx + 1)..]);
        var ip = Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
        return new IPEndPoint(ip, port);
    }

    // ===== 握手 + 路由安装 =====

    // 只走 ECDH 握手，不回退旧版一阶段握手：其密钥只由明文的 nonce 与令牌派生，丢掉加密应答就能逼出降级。
    private async Task<bool> HelloAsync(string token, CancellationToken ct)
    {
        return await HelloEcdhAsync(token, ct);
    }

    /// <summary>新版：ECDH-P256 握手。Hello(0x12) → 节点以同类型回应并携带服务端临时公钥 → 双方派生会话密钥。</summary>
    private async Task<bool> HelloEcdhAsync(string token, CancellationToken ct)
    {
        // A fresh nonce and key pair are made per handshake, and the identical hello bytes are
        // resent on the retry.
        var nonceC = Crypto.RandomBytes(16);
        using var eph = new EcdhPair();
        var pub = eph.PublicKey;
        var hello = Protocol.BuildHelloEcdh(nonceC, pub, token);

        // Two attempts of 5 seconds each, so an unanswered handshake gives up after about 10
        // seconds. Cancelling the caller's token stops retrying at once.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);   // 每次发送各等 5 秒，超时重发
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            await _udp!.SendAsync(hello, hello.Length, _node!);
            try
            {
                while (true)
                {
                    var r = await _udp.ReceiveAsync(timeout.Token);
                    // In an error reply, byte 1 is the message length, clamped to the bytes
                    // actually present.
                    if (r.Buffer.Length > 1 && r.Buffer[0] == (byte)MsgType.Error)
                    {
                        var em = Encoding.UTF8.GetString(r.Buffer, 2, Math.Min(r.Buffer[1], r.Buffer.Length - 2));
                        Emit("节点返回错误: " + em);
                        return false;
                    }
                    // Other replies are skipped and the wait continues. The session id is at
                    // offset 2 (8 bytes), the server nonce at 10 (16 bytes), the 65-byte server
                    // public key at 26, then the tunnel address and MTU.
                    if (r.Buffer.Length < 96 || r.Buffer[0] != (byte)MsgType.HelloEcdh) continue;
                    _sessionId = r.Buffer.AsSpan(2, 8).ToArray();
                    var nonceS = r.Buffer.AsSpan(10, 16).ToArray();
                    var serverPub = r.Buffer.AsSpan(26, 65).ToArray();
                    const int off = 26 + 65;                        // vip+mtu 起点
                    var vip = (uint)(r.Buffer[off] << 24) | (uint)(r.Buffer[off + 1] << 16) | (uint)(r.Buffer[off + 2] << 8) | r.Buffer[off + 3];
                    // The MTU is big-endian and clamped: 0x05 0xDC is 1500 and becomes 1400, while
                    // 0x01 0x00 is 256 and becomes 576.
                    _mtu = Math.Clamp((r.Buffer[off + 4] << 8) | r.Buffer[off + 5], 576, 1400);
                    var shared = eph.DeriveShared(serverPub);
                    // Both nonces are mixed with the ECDH secret. Two direction labels then give
                    // separate keys, so a packet sealed with one key fails authentication under
                    // the other.
                    var okm = SHA256.HashData(Concat(shared, nonceC, nonceS));
                    _keyC2S = Crypto.Hkdf(okm, _sessionId, "flashlink-c2s", 32);
                    _keyS2C = Crypto.Hkdf(okm, _sessionId, "flashlink-s2c", 32);
                    // The node-assigned address is only logged; the adapter keeps the address set
                    // from login.
                    Emit($"加密握手完成（ECDH-P256），隧道地址 {IpUtil.ToIpString(vip)}");
                    return true;
                }
            }
            catch (OperationCanceledException) { if (ct.IsCancellationRequested) break; }
        }
        return false;
    }

    private async Task<bool> HelloLegacyAsync(string token, CancellationToken ct)
    {
        var nonceC = Crypto.RandomBytes(16);
        var hello = Protocol.BuildHello(nonceC, token);

        await _udp!.SendAsync(hello, hello.Length, _node!);

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(5));

        for (var attempt = 0; attempt < 3; attempt++)
        {
            UdpReceiveResult r;
            try
            {
                r = await _udp.ReceiveAsync(timeout.Token);
            }
            catch (OperationCanceledException) { return false; }

            if (r.Buffer.Length < 32 || r.Buffer[0] != (byte)MsgType.HelloAck)
            {
                if (r.Buffer.Length > 1 && r.Buffer[0] == (byte)MsgType.Error)
                {
                    var msg = Encoding.UTF8.GetString(r.Buffer, 2, Math.Min(r.Buffer[1], r.Buffer.Length - 2));
                    Emit("节点返回错误: " + msg);
                }
                continue;
            }

            _sessionId = r.Buffer.AsSpan(2, 8).ToArray();
            var nonceS = r.Buffer.AsSpan(10, 16).ToArray();
            var vip = (uint)(r.Buffer[26] << 24 | r.Buffer[27] << 16 | r.Buffer[28] << 8 | r.Buffer[29]);
            _mtu = Math.Clamp((r.Buffer[30] << 8) | r.Buffer[31], 576, 1400);

            var okm = SHA256.HashData(Concat(nonceC, nonceS, Encoding.UTF8.GetBytes(token)));
            _keyC2S = Crypto.Hkdf(okm, _sessionId, "garlatix-c2s", 32);
            _keyS2C = Crypto.Hkdf(okm, _sessionId, "garlatix-s2c", 32);

            Emit($"节点分配的隧道地址 {IpUtil.ToIpString(vip)} (本机 {_tunIp})");
            return true;
        }
        return false;
    }

    /// <summary>
    /// Copies the parts back to back in argument order; parts of 3, 16 and 16 bytes land at offsets
    /// 0, 3 and 19 of a 35-byte array.
    /// </summary>
    private static byte[] Concat(params byte[][] parts)
    {
        var all = new byte[parts.Sum(p => p.Length)];
        var off = 0;
        foreach (var p in parts)
        {
            Buffer.BlockCopy(p, 0, all, off, p.Length);
            off += p.Length;
        }
        return all;
    }

    /// <summary>
    /// Installs each CIDR through the system route command toward the configured gateway with
    /// metric 1, and unparsable entries are skipped silently.
    /// </summary>
    private void ApplyRoutes(string[] cidrs)
    {
        foreach (var cidr in cidrs)
        {
            var net = IpUtil.ParseCidr(cidr);
            if (net is null) continue;
            // Prefix 0 is handled separately because C# masks a uint shift of 32 to 0, which would
            // give all ones. Prefix 24 shifts by 8, giving 0xFFFFFF00, which is 255.255.255.0.
            var mask = net.Value.prefix == 0 ? "0.0.0.0"
                : IpUtil.ToIpString((uint)(net.Value.prefix == 32 ? 0xFFFFFFFF : (0xFFFFFFFFu << (32 - net.Value.prefix))));
            var dest = IpUtil.ToIpString(net.Value.net);
            var exit = Run("route", $"add {dest} mask {mask} {_cfg.Gateway} metric 1");
            if (exit == 0) { _routes.Add(cidr); Emit($"  路由 {cidr} -> {_cfg.Gateway}"); }
            else Emit($"  路由失败 {cidr} (exit={exit})");
        }
    }

    /// <summary>
    /// Iterates a copy and ignores delete exit codes. The list is then cleared regardless, so a
    /// failed delete is not retried.
    /// </summary>
    private void RemoveRoutes()
    {
        foreach (var cidr in _routes.ToArray())
        {
            var net = IpUtil.ParseCidr(cidr);
            if (net is null) continue;
            var mask = net.Value.prefix == 0 ? "0.0.0.0"
                : IpUtil.ToIpString((uint)(net.Value.prefix == 32 ? 0xFFFFFFFF : (0xFFFFFFFFu << (32 - net.Value.prefix))));
            var dest = IpUtil.ToIpString(net.Value.net);
            Run("route", $"delete {dest} mask {mask} {_cfg.Gateway}");
        }
        _routes.Clear();
    }

    // ===== 数据面 =====

    /// <summary>TUN → UDP：读取本机发出的 IP 包，AES-GCM 加密后发到节点。</summary>
    private async Task TunToUdpAsync(CancellationToken ct)
    {
        var buf = new byte[2048];
        while (!ct.IsCancellationRequested)
        {
            int n;
            // The 500 ms read timeout lets the loop recheck cancellation; a result of zero or less
            // means nothing was read.
            try { n = _tun!.Receive(buf, 500); }
            catch (ObjectDisposedException) { break; }
            catch (Exception ex) { Emit($"TUN 读异常: {ex.Message}"); break; }

            if (n <= 0) continue;

            var seq = ++_seqSend;
            // Each packet gets a random 12-byte IV. The additional data binds the ciphertext to
            // this session and sequence number.
            var iv = Crypto.RandomBytes(12);
            var aad = BuildAad(_sessionId, seq);
            var plain = buf.AsSpan(0, n).ToArray();
            var (cipher, tag) = Crypto.AesGcmEncrypt(_keyC2S, iv, plain, aad);
            var pkt = Protocol.BuildData(_sessionId, seq, iv, cipher, tag);
            try
            {
                await _udp!.SendAsync(pkt, pkt.Length, _node!);
                Interlocked.Increment(ref _tx);
            }
            catch (SocketException) { /* 单包发送失败忽略 */ }
        }
    }

    /// <summary>UDP → TUN：校验来源、会话与序号窗口，AES-GCM 解密后写入虚拟网卡。</summary>
    private async Task UdpToTunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await _udp!.ReceiveAsync(ct); }
            catch (OperationCanceledException) { break; }
            catch (SocketException) { continue; }

            // Datagrams from any endpoint other than the resolved node are dropped.
            if (_node != null && !r.RemoteEndPoint.Equals(_node)) continue;   // 仅接受节点来包
            var data = r.Buffer;
            // The minimum is 41 bytes: a type byte, an 8-byte session id, a 4-byte sequence, a
            // 12-byte IV and a 16-byte tag.
            if (data.Length < 1 + 8 + 4 + 12 + 16) continue;
            if (data[0] == (byte)MsgType.Error)
            {
                Emit("节点错误: " + Encoding.UTF8.GetString(data, 2, Math.Min(data[1], data.Length - 2)));
                continue;
            }
            if (data[0] != (byte)MsgType.Data) continue;
            if (!data.AsSpan(1, 8).SequenceEqual(_sessionId)) continue;

            var seq = (uint)(data[9] << 24 | data[10] << 16 | data[11] << 8 | data[12]);
            var iv = data.AsSpan(13, 12).ToArray();
            // The ciphertext spans from offset 25 up to the trailing tag, so a 41-byte packet
            // gives 0 and is dropped.
            var ctLen = data.Length - 13 - 12 - 16;
            if (ctLen <= 0) continue;
            var ctText = data.AsSpan(25, ctLen).ToArray();
            var tag = data.AsSpan(25 + ctLen, 16).ToArray();

            // 服务端→客户端密钥解密（密钥隔离，方向绑定）；防重放为 64 序号滑动窗口
            var plain = Crypto.AesGcmDecrypt(_keyS2C, iv, ctText, tag, BuildAad(_sessionId, seq));
            if (plain is null) continue;
            if (seq <= _seqRecv)
            {
                // 乱序到达时不拒收，64 窗口内接受未见过的序号（避免丢包误判）
                if (_seqRecv - seq >= 64) continue;
                // With _seqRecv 100 and seq 97, bit 3 is checked and then set.
                var bit = 1UL << (int)(_seqRecv - seq);
                if ((_seenSeqs & bit) != 0) continue;   // 重放
                _seenSeqs |= bit;
            }
            else
            {
                // With _seqRecv 100 and seq 103, the bitmap shifts left by 3 and bit 0 marks 103.
                // A jump of 64 or more clears all history.
                _seenSeqs = (seq - _seqRecv) >= 64 ? 0 : _seenSeqs << (int)(seq - _seqRecv);
                _seenSeqs |= 1UL;
                _seqRecv = seq;
            }
            Interlocked.Increment(ref _rx);

            // In no-tun mode decrypted packets are still counted but discarded.
            _tun?.Send(plain, plain.Length);
        }
    }

    private int _cidrVer;
    private GameWatcher? _watcher;                    // 进程感知监测器
    private CancellationTokenSource? _linked;         // 数据面联合取消源（强制下线时取消）

    /// <summary>
    /// Formats three components, such as "1.2.3", or returns an empty string when the assembly has
    /// no version.
    /// </summary>
    private static string ClientVersion()
    {
        var v = typeof(TunnelClient).Assembly.GetName().Version;
        return v is null ? "" : v.ToString(3);
    }

    /// <summary>周期心跳：附带本机活跃游戏 + 路由状态，检测 cidrVer 变化时自动拉新分流表。</summary>
    private async Task HeartbeatAsync(string token, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var resp = await _http.PostAsJsonAsync("/api/heartbeat",
                    new HeartbeatRequest(token, 0, CurrentGames.ToArray(),
                        CurrentRoutes.ToArray(), ClientVersion()), ct);
                var hb = await resp.Content.ReadFromJsonAsync<HeartbeatResponse>(ct);

                // 服务端强制下线：取消数据面，通知 UI 后退出心跳
                if (hb is not null && !hb.Ok)
                {
                    // A blank reason is replaced with a default message before it is logged and
                    // passed to ForcedOffline.
                    var reason = string.IsNullOrWhiteSpace(hb.Reason) ? "账号已失效，已被强制下线" : hb.Reason!;
                    Emit("心跳：被服务端强制下线 —— " + reason);
                    try { ForcedOffline?.Invoke(reason); } catch { }
                    try { _linked?.Cancel(); } catch { }
                    break;
                }

                // _cidrVer only advances after a successful fetch, so a failed fetch is retried on
                // the next heartbeat.
                if (hb is not null && hb.CidrVer != _cidrVer)
                {
                    Emit($"分流表更新 v{_cidrVer} -> v{hb.CidrVer}");
                    var cidrs = await GetCidrsAsync(hb.CidrVer);
                    if (cidrs is not null)
                    {
                        _cidrVer = hb.CidrVer;
                        if (_tun is not null)   // 未创建网卡时不动路由
                        {
                            RemoveRoutes();
                            ApplyRoutes(cidrs);
                        }
                    }
                    else Emit("分流表拉取失败，保留旧表");
                }
            }
            catch { }
            // Zero or negative means 30 seconds, and other values are clamped: 2 becomes 5 and
            // 1000 becomes 300.
            var hbSec = _cfg.HeartbeatSeconds <= 0 ? 30 : Math.Clamp(_cfg.HeartbeatSeconds, 5, 300);
            try { await Task.Delay(TimeSpan.FromSeconds(hbSec), ct); } catch { break; }
        }
    }

    /// <summary>
    /// Sends a keep-alive to the node every 20 seconds and ignores send failures until
    /// cancellation.
    /// </summary>
    private async Task KeepAliveAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var ka = Protocol.BuildKeepAlive(_sessionId);
                await _udp!.SendAsync(ka, ka.Length, _node!);
            }
            catch { }
            try { await Task.Delay(TimeSpan.FromSeconds(20), ct); } catch { break; }
        }
    }

    /// <summary>
    /// Produces the first 8 session-id bytes followed by the big-endian sequence; seq 258 ends in
    /// 00 00 01 02.
    /// </summary>
    private static byte[] BuildAad(byte[] sessionId, uint seq)
    {
        var aad = new byte[12];
        Buffer.BlockCopy(sessionId, 0, aad, 0, 8);
        aad[8] = (byte)(seq >> 24); aad[9] = (byte)(seq >> 16);
        aad[10] = (byte)(seq >> 8); aad[11] = (byte)seq;
        return aad;
    }

    /// <summary>
    /// Waits at most 10 seconds. Reading ExitCode on a process that has not exited throws, and the
    /// catch turns that, or a failed start, into -1.
    /// </summary>
    private static int Run(string file, string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(file, args)
            { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            p?.WaitForExit(10000);
            return p?.ExitCode ?? -1;
        }
        catch { return -1; }
    }

    /// <summary>幂等清理：停止监测、移除路由、关闭网卡与 UDP。</summary>
    private void Cleanup()
    {
        try { _watcher?.Dispose(); } catch { }
        _watcher = null;
        try { RemoveRoutes(); } catch { }
        Connected = false;
        try { _udp?.Dispose(); } catch { }
        try { _tun?.Dispose(); } catch { }
        _udp = null;
        _tun = null;
    }
}
