/*
 * Wraps one Wintun adapter and its session as a layer-3 virtual network card. Create loads the
 * bundled DLL, makes the adapter, starts a ring session and picks up its read event. Receive pulls
 * IP packets routed into the adapter, and Send hands packets back to the system IP stack; both use
 * the session handle kept in _session. SetAddress and SetDns configure the adapter by name through
 * netsh, and Dispose releases both handles.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GarlaTix.Shared;

// 自研 3 层：Wintun（WireGuard 的虚拟网卡驱动）最小包装。
//   .NET 不带虚拟网卡 API，必须 P/Invoke wintun.dll。
//   read 等在 Wintun 自己的内核事件上，不是轮询。
//   wintun.dll 随 exe 打包，不依赖系统安装。
public sealed class TunDevice : IDisposable
{
    const string Dll = "wintun.dll";
    const uint Capacity = 0x400000; // 4 MB ring

    nint _adapter;
    nint _session;
    /// <summary>
    /// Null when the session returns no read event; Receive then polls with 1 ms sleeps instead.
    /// </summary>
    ManualResetEvent? _readEvent;
    readonly string _name;
    public string Name => _name;

    // ---------- P/Invoke ----------
    [DllImport(Dll, SetLastError = true, CharSet = CharSet.Unicode)]
    static extern nint WintunCreateAdapter(string name, string tunnelType, nint requestedGuid);

    [DllImport(Dll, SetLastError = true)]
    static extern nint WintunStartSession(nint adapter, uint capacity);

    [DllImport(Dll)]
    static extern void WintunEndSession(nint session);

    [DllImport(Dll)]
    static extern nint WintunGetReadWaitEvent(nint session);

    [DllImport(Dll, SetLastError = true)]
    static extern nint WintunReceivePacket(nint session, out uint packetSize);

    [DllImport(Dll)]
    static extern void WintunReleaseReceivePacket(nint session, nint packet);

    [DllImport(Dll, SetLastError = true)]
    static extern nint WintunAllocateSendPacket(nint session, uint packetSize);

    [DllImport(Dll)]
    static extern void WintunSendPacket(nint session, nint packet);

    [DllImport(Dll)]
    static extern void WintunCloseAdapter(nint adapter);

    [DllImport(Dll)]
    public static extern uint WintunGetRunningDriverVersion();
    // --------------------------------

    /// <summary>创建虚拟网卡（需要管理员权限）；指定固定名字供后续 netsh 设 IP。</summary>
    public static TunDevice Create(string name, string tunnelType = "GarlaTix")
    {
        // Must run before the first Wintun call, so the DllImport resolver already points at the
        // extracted file.
        WintunNative.Ensure(); // 随包 wintun.dll → P/Invoke 能找到
        var adapter = WintunCreateAdapter(name, tunnelType, 0);
        if (adapter == 0)
            throw new InvalidOperationException(
                $"WintunCreateAdapter 失败: {Marshal.GetLastWin32Error()}（需要管理员权限 + wintun.dll）");

        var session = WintunStartSession(adapter, Capacity);
        if (session == 0)
        {
            // Closes the adapter so that a failed session start does not leave it open.
            WintunCloseAdapter(adapter);
            throw new InvalidOperationException(
                $"WintunStartSession 失败: {Marshal.GetLastWin32Error()}");
        }
        var waitHandle = WintunGetReadWaitEvent(session);
        return new TunDevice(name, adapter, session, waitHandle);
    }

    private TunDevice(string name, nint adapter, nint session, nint readEventHandle)
    {
        _name = name;
        _adapter = adapter;
        _session = session;
        // ownsHandle is false, so disposing _readEvent never closes the handle that
        // WintunGetReadWaitEvent returned.
        if (readEventHandle != 0)
            _readEvent = new ManualResetEvent(false) { SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle(readEventHandle, false) };
    }

    public bool IsOpen => _session != 0;

    /// <summary>取一个包；最多等 timeoutMs。取到返回包长度，否则 0。</summary>
    public int Receive(byte[] buffer, int timeoutMs = 1000)
    {
        // A timeoutMs of 0 or less never enters the loop and returns 0 without trying the ring;
        // each 200 ms wait can also run past the deadline.
        long deadline = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            var pkt = WintunReceivePacket(_session, out var size);
            if (pkt != 0)
            {
                // The finally releases the ring slot even if the copy throws.
                try
                {
                    // A packet longer than the buffer is cut: a 1500-byte packet read into a
                    // 1400-byte buffer copies and returns 1400, and the rest is lost.
                    int len = (int)Math.Min(size, (uint)buffer.Length);
                    Marshal.Copy(pkt, buffer, 0, len);
                    return len; // ← 成功取到
                }
                finally { WintunReleaseReceivePacket(_session, pkt); }
            }
            // 没包 → 等 wintun ring readEvent（首选）；readEvent 不可用才短 sleep
            if (_readEvent != null)
                _readEvent.WaitOne(200);                 // 被唤醒立刻重试
            else
                Thread.Sleep(1);
        }
        return 0; // ← 超时（没到包），可以重试
    }

    /// <summary>发完整 IP 包本体，写回虚拟网卡（被系统 IP 栈吃掉）。</summary>
    public bool Send(byte[] packet, int length)
    {
        // Zero means no send slot was allocated, so the packet is dropped and false is returned;
        // length must not exceed packet.Length.
        var pkt = WintunAllocateSendPacket(_session, (uint)length);
        if (pkt == 0) return false;
        Marshal.Copy(packet, 0, pkt, length);
        WintunSendPacket(_session, pkt);
        return true;
    }

    /// <summary>给虚拟网卡设静态 IP（需要管理员）。</summary>
    public void SetAddress(string ipv4, string mask = "255.255.255.0", int mtu = Protocol.DefaultMtu)
    {
        // The address is set first, then the MTU; because Run throws on a nonzero exit, a failed
        // address step leaves the MTU unchanged.
        Run("netsh", "interface", "ip", "set", "address", $"name={_name}", "static", ipv4, mask);
        Run("netsh", "interface", "ipv4", "set", "subinterface", _name, $"mtu={mtu}", "store=persistent");
    }

    /// <summary>配置该虚拟网卡的 DNS 服务器。</summary>
    public void SetDns(string dns)
    {
        Run("netsh", "interface", "ip", "set", "dns", "name=" + _name, "static", dns);
    }

    static void Run(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file)
        {
            CreateNoWindow = true, UseShellExecute = false,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        // ArgumentList passes each argument separately, so names with spaces reach netsh whole; a
        // null argument becomes empty.
        foreach (var arg in args) psi.ArgumentList.Add(arg ?? "");
        using var p = Process.Start(psi);
        // A failed netsh command throws with its error output, so no caller takes the address, MTU
        // or DNS as set; a process still running after 10 seconds is left running.
        p?.WaitForExit(10_000);
        if (p is { HasExited: true, ExitCode: not 0 })
            throw new InvalidOperationException($"{file} {string.Join(" ", args)}: {p.StandardError.ReadToEnd().Trim()}");
    }

    public void Dispose()
    {
        // The session ends before its adapter closes; zeroing each handle makes repeat calls skip
        // it and turns IsOpen false.
        if (_session != 0) { WintunEndSession(_session); _session = 0; }
        if (_adapter != 0) { WintunCloseAdapter(_adapter); _adapter = 0; }
        _readEvent?.Dispose();
        _readEvent = null;
    }
}
