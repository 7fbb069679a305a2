namespace GarlaTix.Shared;

public sealed record NodeVerifyRequest(string Token, string NodeId);
/// <summary>
/// Expire and Reason are set by the control server; Reason explains a false Ok.
/// </summary>
public sealed record NodeVerifyResponse(bool Ok, string TunIp, long Expire, string Card, string Reason);
/// <summary>
/// Port, Online and LanOnline are optional so nodes can send only NodeId and Sessions.
/// </summary>
public sealed record NodeHeartbeatRequest(string NodeId, int Sessions, int? Port = null, SessionInfo[]? Online = null, int LanOnline = 0);
public sealed record SessionInfo(string Card, string TunIp, long Rx, long Tx, int AgeSeconds);

/// <summary>
/// A card login sends Card; an account login sends Username and Password with Card empty.
/// </summary>
public sealed record LoginRequest(string Card, string MachineId, string Version, string? Username = null, string? Password = null);
public sealed record NodeInfo(string Id, string Endpoint, string PubKey);
/// <summary>
/// Expire and AccountExpire are settable, so a payment or redeem can move them on the live session.
/// </summary>
public sealed record LoginResponse(string Token, long Expire, string TunIp, NodeInfo Node, int CidrVer, int Mtu, string? Gateway = null, long? AccountExpire = null)
{
    public long Expire { get; set; } = Expire;
    public long? AccountExpire { get; set; } = AccountExpire;
}
public sealed record CidrResponse(int Ver, string Md5, string[] Cidrs);
public sealed record HeartbeatRequest(string Token, long Nonce, string[]? Games = null, string[]? Routes = null, string? Version = null);
/// <summary>
/// Ok=false with a Reason forces the client off.
/// </summary>
public sealed record HeartbeatResponse(bool Ok, string? Reason, int CidrVer);
