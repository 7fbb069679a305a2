/*
 * Polls the running processes on a timer and matches each name against the Known table (which
 * server rules can extend) and this instance's extra names. For the matched processes, it reads
 * the IPv4 TCP table to collect their public remote addresses. Each address gets a /32 route
 * through _gateway, and each configured CIDR gets a route for its range; the "ip/mask" keys in
 * _routed make each route get added once and deleted all together. That deletion happens when no
 * matched process is left, or on Dispose. Nothing runs until Start is called. Ticks and Dispose's
 * cleanup serialize on _gate, while writes to _routed also lock _routed for CurrentRoutes readers.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;

namespace GarlaTix.Shared;

/// <summary>
/// 进程感知：检测指定游戏进程是否运行，并为其"已建立的远端 IP"动态挂一条 /32 路由，
/// 仅这些 IP 走隧道（"全按需加速"）。进程退出后自动撤销对应路由。
/// 仅认识大家在玩的游戏（进程名 → 中文名）及用户手动添加的进程，其余进程一律忽略。
/// </summary>
public sealed class GameWatcher : IDisposable
{
    /// <summary>进程名（无扩展、不区分大小写） → 游戏中文名。只收大家在玩的。</summary>
    private static readonly Dictionary<string, string> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        ["DeltaForceClient-Win64-Shipping"] = "三角洲行动",
        ["DeltaForceClient-Win32-Shipping"] = "三角洲行动",
        ["DeltaForceClient"] = "三角洲行动",
        ["deltaforce"] = "三角洲行动",
        ["LeagueClient"] = "英雄联盟",
        ["LeagueClientUx"] = "英雄联盟",
        ["League of Legends"] = "英雄联盟",
        ["VALORANT-Win64-Shipping"] = "无畏契约",
        ["VALORANT"] = "无畏契约",
        ["RiotClient"] = "无畏契约",
        ["DNF"] = "地下城与勇士",
        ["DNFchina"] = "地下城与勇士",
        ["dnf"] = "地下城与勇士",
        ["crossfire"] = "穿越火线",
        ["crossfire_x64"] = "穿越火线",
        ["CFS"] = "穿越火线",
        ["CFHD"] = "穿越火线高清竞技",
        ["CrossFireHD"] = "穿越火线高清竞技",
        ["aow_exe"] = "和平精英模拟器",
        ["GameLoop"] = "和平精英模拟器",
        ["AndroidEmulator"] = "和平精英模拟器",
        ["AndroidEmulatorEx"] = "和平精英模拟器",
        ["QQSpeed"] = "QQ飞车",
        ["QQSpeedLauncher"] = "QQ飞车",
        ["qqspeed"] = "QQ飞车",
        ["FCOnline"] = "FC Online",
        ["FIFAOnline4"] = "FC Online",
        ["FIFAOnline4Launcher"] = "FC Online",
        ["NZ"] = "逆战",
        ["NZLauncher"] = "逆战",
        ["TCLS"] = "腾讯游戏大厅",
        ["ABInfinite"] = "暗区突围无限",
        ["ArenaBreakoutInfinite"] = "暗区突围无限",
        ["ABInfinity"] = "暗区突围无限",
        ["BlackDesert64"] = "黑色沙漠",
        ["BlackDesert"] = "黑色沙漠",
        ["LOSTARK"] = "命运方舟",
        ["LostArk"] = "命运方舟",
        ["LostArkLauncher"] = "命运方舟",
        ["LostEvolution"] = "失控进化",
        ["SharkEvo"] = "失控进化",
        ["MatrixZero"] = "矩阵 零日危机",
        ["ZeroDayCrisis"] = "矩阵 零日危机",
        ["FinalShowdown"] = "终极角逐",
        ["UltimateMatch"] = "终极角逐",
    };

    /// <summary>把服务端下发的游戏数据库合并进本地数据库（同名条目以服务端为准）。</summary>
    public static void MergeRemoteRules(IEnumerable<GameRule> rules)
    {
        if (rules is null) return;
        // Known is locked because Tick reads it on the timer thread. Later entries overwrite
        // earlier ones, including built-in names. A rule with a blank Display is skipped entirely,
        // and a null Processes list counts as empty.
        lock (Known)
            foreach (var r in rules)
            {
                if (string.IsNullOrWhiteSpace(r.Display)) continue;
                foreach (var p in r.Processes ?? Array.Empty<string>())
                    if (!string.IsNullOrWhiteSpace(p)) Known[p.Trim()] = r.Display.Trim();
            }
    }

    /// <summary>
    /// AF_INET selects the IPv4 table, and table class 5 returns rows that carry the owning PID.
    /// </summary>
    private const int AfInet = 2;        // IPv4
    private const int TcpTableOwnerPidAll = 5;

    /// <summary>
    /// Next hop used by both route add and route delete.
    /// </summary>
    private readonly string _gateway; // 出口网关（服务端节点）
    private readonly Action<string> _log;
    private readonly System.Threading.Timer _timer;
    private readonly HashSet<string> _routed = new(StringComparer.OrdinalIgnoreCase); // "ip/mask"
    private readonly object _gate = new();
    /// <summary>
    /// Set by Dispose and checked by Tick both before and after it takes _gate.
    /// </summary>
    private bool _disposed;
    private string[] _cidrs = Array.Empty<string>();
    private readonly HashSet<string> _extra; // 用户手动指定的额外进程名（自定义游戏）

    public IReadOnlyCollection<string> CurrentRoutes
    {
        // This returns a snapshot. Writes to _routed also take the _routed lock, so a read never meets
        // a tick's add or clear half done (and the UI does not wait for a whole tick under _gate).
        get { lock (_routed) return _routed.ToArray(); }
    }

    /// <summary>每次检测后触发，参数为检测到的游戏中文名列表。</summary>
    public event Action<IReadOnlyList<string>>? GamesChanged;

    public IReadOnlyCollection<string> CurrentGames { get; private set; } = Array.Empty<string>();
    public event Action<int>? RoutesChanged;

    public GameWatcher(string gateway, Action<string> log, IEnumerable<string>? extraGames = null)
    {
        _gateway = gateway;
        _log = log;
        // Blank names are dropped and the rest trimmed. The comparer is case-insensitive, like the
        // Known lookup.
        _extra = new((extraGames ?? Array.Empty<string>()).Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()),
                     StringComparer.OrdinalIgnoreCase);
        // 定时器先不启动，由 Start 开启
        _timer = new System.Threading.Timer(_ => Tick(), null, System.Threading.Timeout.Infinite,
                                            System.Threading.Timeout.Infinite);
    }

    /// <summary>
    /// The timer is created with an infinite due time, so no tick runs before this supplies the
    /// CIDR list.
    /// </summary>
    public void Start(string[] cidrs)
    {
        // Swapped under _gate, so a tick in progress finishes with the old list.
        lock (_gate) _cidrs = cidrs ?? Array.Empty<string>();
        // Timer callbacks can overlap if a tick takes longer than 1.5 s; _gate makes them run one
        // at a time.
        _timer.Change(500, 1500); // 0.5s 后首次检测，之后每 1.5s 一次
    }

    private void Tick()
    {
        if (_disposed) return;
        try
        {
            lock (_gate)
            {
                if (_disposed) return;   // Dispose ran while this tick waited for _gate: add nothing after its cleanup
                // 找出正在运行的游戏（匹配已知进程名），同时取其进程 ID 用于定位连接
                var names = new List<string>();
                var pids = new List<int>();
                foreach (var p in Process.GetProcesses())
                {
                    try
                    {
                        // ProcessName has no ".exe", matching the table keys. Reading it from a
                        // process that has exited can throw, and that case is caught below.
                        var n = p.ProcessName;
                        string? display;
                        lock (Known) Known.TryGetValue(n, out display);
                        if (display is null)
                        {
                            if (!_extra.Contains(n)) continue; // 用户手动添加才放行
                            display = n;                        // 自定义游戏：用进程名展示
                        }
                        // Display names are deduplicated but every matching PID is kept.
                        // LeagueClient and LeagueClientUx, for example, yield one name and two
                        // PIDs.
                        if (!names.Contains(display)) names.Add(display);
                        pids.Add(p.Id);
                    }
                    catch { /* 进程已退出等 */ }
                    finally { p.Dispose(); }
                }

                // 没有在玩的已知游戏 → 撤销加速路由、回落常规链路（省资源）
                if (names.Count == 0)
                {
                    // Routes are only deleted when some exist, so idle ticks launch no route
                    // process and write no log.
                    if (_routed.Count > 0)
                    {
                        RemoveAllRoutes();
                        _log("游戏已退出，已撤销加速路由");
                    }
                    CurrentGames = Array.Empty<string>();
                    // GamesChanged fires on every tick, even when nothing changed. Handlers run on
                    // the timer thread while _gate is held.
                    GamesChanged?.Invoke(Array.Empty<string>());
                    return;
                }
                CurrentGames = names.ToArray();
                GamesChanged?.Invoke(names);

                // 仅当游戏在跑时，抓取其 TCP 对端 IP
                var remotes = RemoteIpsOf(pids);

                // EnsureRoute skips keys it already holds, so a steady connection set launches no
                // further processes.
                foreach (var ip in remotes) EnsureRoute(ip, "255.255.255.255");
                // 游戏私有服务器 / 异地区服务器常是静态地址段，按配置整段加速
                // （利用比默认路由更具体的最长前缀匹配，仅一次性挂载）
                foreach (var cidr in _cidrs)
                {
                    // CIDR strings that fail to parse are skipped without logging.
                    var c = IpUtil.ParseCidr(cidr);
                    if (!c.HasValue) continue;
                    var (net, prefix) = c.Value;
                    // Prefix 24 gives 0xFFFFFFFF << 8 = 0xFFFFFF00, which is 255.255.255.0. Prefix
                    // 0 needs its own case because C# masks a uint shift count to 5 bits: a shift
                    // by 32 acts as a shift by 0 and would give all ones.
                    var mask = prefix switch
                    {
                        0 => "0.0.0.0",
                        32 => "255.255.255.255",
                        _ => IpUtil.ToIpString(0xFFFFFFFFu << (32 - prefix)),
                    };
                    EnsureRoute(IpUtil.ToIpString(net), mask);
                }
            }
        }
        catch (Exception ex)
        {
            _log("进程加速异常：" + ex.Message);
        }
    }

    private void EnsureRoute(string ip, string mask)
    {
        if (ip.StartsWith("10.66.") || ip.StartsWith("127.") || ip == "0.0.0.0") return;
        var key = $"{ip}/{mask}";
        if (_routed.Contains(key)) return;
        // The key is stored only when route exits with 0, so a failed add is tried again on the
        // next tick.
        if (Run("route", "add", ip, "mask", mask, _gateway, "metric", "1") == 0)
        {
            lock (_routed) _routed.Add(key);
            RoutesChanged?.Invoke(_routed.Count);
        }
    }

    private void RemoveAllRoutes()
    {
        // Iterates over a copy. Delete exit codes are ignored, and every key is cleared whatever
        // the outcome.
        foreach (var key in _routed.ToArray())
        {
            var p = key.Split('/');
            Run("route", "delete", p[0], "mask", p[1], _gateway);
        }
        lock (_routed) _routed.Clear();
        RoutesChanged?.Invoke(0);
    }

    // ---- 系统 TCP 连接表 ----

    /// <summary>一次性读取系统 TCP 连接表，返回目标进程的外部 IP。</summary>
    private static IEnumerable<string> RemoteIpsOf(List<int> pids)
    {
        var set = new HashSet<string>();
        var size = 0;
        // 第一次调用获取所需缓冲区大小
        GetExtendedTcpTable(IntPtr.Zero, ref size, false, AfInet, TcpTableOwnerPidAll, 0);
        if (size <= 0) return set;
        var buf = Marshal.AllocHGlobal(size);
        try
        {
            // If the table grew between the two calls, this call fails and the tick adds no host
            // routes.
            if (GetExtendedTcpTable(buf, ref size, false, AfInet, TcpTableOwnerPidAll, 0) != 0)
                return set;
            // The buffer holds a row count followed by packed rows of six uints, 24 bytes each.
            var rows = Marshal.ReadInt32(buf); // 前 4 字节为行数
            var rowSize = Marshal.SizeOf<TcpRowOwnerPid>();
            var ptr = buf + 4;
            for (var i = 0; i < rows; i++)
            {
                var row = Marshal.PtrToStructure<TcpRowOwnerPid>(ptr + i * rowSize);
                if (!pids.Contains((int)row.OwningPid)) continue;
                // A remote address or port of 0 marks a socket with no peer, such as a listener.
                if (row.RemoteAddr == 0 || row.RemotePort == 0) continue;
                // IPAddress(long) treats the low byte as the first octet, which matches the
                // network-order value read on little-endian Windows.
                var ip = new IPAddress(row.RemoteAddr).ToString();
                if (ip.StartsWith("127.") || ip == "0.0.0.0") continue;
                if (ip.StartsWith("10.") || ip.StartsWith("192.168.") || (ip.StartsWith("172.") && int.Parse(ip.Split('.')[1]) is >= 16 and <= 31)) continue;
                set.Add(ip);
            }
        }
        finally { Marshal.FreeHGlobal(buf); }
        return set;
    }

    /// <summary>
    /// Returns the exit code, or -1 if the process could not start or anything throws. If it is
    /// still running after 4 s, reading ExitCode throws InvalidOperationException, which also
    /// yields -1.
    /// </summary>
    private static int Run(string file, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(file)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // ArgumentList quotes each argument separately, so values are passed without shell
            // parsing.
            foreach (var a in args) psi.ArgumentList.Add(a ?? string.Empty);
            using var p = Process.Start(psi);
            if (p is null) return -1;
            p.WaitForExit(4000);
            return p.ExitCode;
        }
        catch { return -1; }
    }

    public void Dispose()
    {
        // The flag is set first, so a tick already waiting on _gate returns without adding routes.
        // Disposing the timer stops new callbacks, and the lock then waits for a running tick
        // before deleting routes.
        _disposed = true;
        _timer.Dispose();
        lock (_gate) RemoveAllRoutes();
    }

    // ---- iphlpapi P/Invoke ----

    [StructLayout(LayoutKind.Sequential)]
    private struct TcpRowOwnerPid
    {
        /// <summary>
        /// Sequential layout matching the native row of six 32-bit fields; only RemotePort is ever
        /// compared, and only against zero.
        /// </summary>
        public uint State;
        public uint LocalAddr;
        public uint LocalPort;
        public uint RemoteAddr;
        public uint RemotePort;
        public uint OwningPid;
    }

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(
        IntPtr pTcpTable, ref int pdwSize, bool bOrder, int ulAf, int tableClass, uint reserved);
}
