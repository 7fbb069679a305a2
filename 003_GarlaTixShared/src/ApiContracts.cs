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
