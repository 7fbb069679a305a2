namespace GarlaTix.Shared;

/// <summary>打洞不通时的传输备份：客户端→服务器→对端 的中转通道。</summary>
public interface IRelayLink
{
    /// <summary>
    /// Data is sent to the peer that owns this virtual IP.
    /// </summary>
    Task SendAsync(string key, byte[] data);   // key = 目标虚拟 IP（"10.234.1.3"）
    event Action<string /*srcKey*/, byte[] /*data*/>? Received;
    bool Ready { get; }          // 中转通道就绪
    int PublicPort { get; }      // 服务器分配的公网端口
    string? LastError { get; }   // 最近一次失败原因
    /// <summary>
    /// Fired with the new port whenever PublicPort changes.
    /// </summary>
    event Action<int>? PortAssigned; // PublicPort 变化时触发
}
