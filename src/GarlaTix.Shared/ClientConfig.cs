namespace GarlaTix.Shared;

/// <summary>
/// 客户端配置。
/// </summary>
public sealed record ClientConfig(
    string ControlPlane,
    string Card,
    string MachineId,
    string TunName,
    string Gateway,
    bool NoTun,
    int HeartbeatSeconds,
    string[]? ExtraGames = null);
