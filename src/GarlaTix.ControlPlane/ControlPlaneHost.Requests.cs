/*
 * Groups immutable positional records nested in the host class, each carrying the fields of one
 * request or report; records give value equality and init-only properties taken from their
 * constructor parameters.
 */
using System.Text.Json;
using GarlaTix.Shared;

namespace GarlaTix.ControlPlane;

public static partial class ControlPlaneHost
{
    public sealed record RegisterRequest(string Username, string Password, string Card);
    /// <summary>
    /// Days is a nullable int, so an absent value stays null and is distinct from zero.
    /// </summary>
    public sealed record ResetMachineRequest(string Username, string Password, int? Days, string Token);
    public sealed record ResetPasswordRequest(string Password);
    /// <summary>
    /// Port is a plain int, so it holds zero rather than null when unset.
    /// </summary>
    public sealed record RelayReport(string NodeId, int Port);
    public sealed record UserTunIpRequest(string TunIp);
    public sealed record WebLoginRequest(string Username, string Password);
    public sealed record PayCreateRequest(string Product, string Token);
    public sealed record WebTokenRequest(string Token);
    public sealed record NodeEndpointRequest(string Endpoint);
    public sealed record RechargeRequest(string Token, string Card, string Username, string Password);
}
