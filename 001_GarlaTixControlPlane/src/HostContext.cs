using System.Collections.Concurrent;
using GarlaTix.Shared;

namespace GarlaTix.ControlPlane;

public static partial class ControlPlaneHost
{
    internal static IResult NeedAdmin(HttpContext ctx) => Unauthorized(ctx);

    /// <summary>
    /// 接口处理器：持有各处理器读取的状态，鉴权走 Build 里定义的同一组检查。
    /// </summary>
    private sealed partial class HostContext
    {
        internal required Store store;
        internal required WxPay wx;
        internal required Dictionary<string, (string Name, int Days, long Cents)> products;
        internal required RelayHost relay;
        internal required byte[] secret;
        // account -> (games, masked machine, client ip, routes, last seen)
        internal readonly ConcurrentDictionary<string, (string[] Games, string Machine, string Ips, string[] Cidrs, long Seen)> liveSessions = new();
        internal required ConcurrentDictionary<string, (string Username, long ExpireUnix)> adminSessions;
        internal required ConcurrentDictionary<string, (int Count, long StartedUnix)> loginFails;
        internal readonly ConcurrentDictionary<string, string> nodeCommands = new();
        internal required string adminUser, adminSalt, adminHash;

        internal required Func<HttpContext, bool> isAdmin, isNode;
        internal required Func<string?, string?> codeFromToken;
        internal required Func<string> createAdminSession;
        internal required Func<string, bool> isLoginLocked;
        internal required Action<string> recordLoginFail;

        bool IsAdmin(HttpContext ctx) => isAdmin(ctx);
        bool IsNodeAuthorized(HttpContext ctx) => isNode(ctx);
        string? ResolveToken(string? token) => codeFromToken(token);
        string NewAdminSession() => createAdminSession();
        bool IsLockedOut(string ip) => isLoginLocked(ip);
        void RecordLoginFail(string ip) => recordLoginFail(ip);
        IResult AdminUnauthorized(HttpContext ctx) => Unauthorized(ctx);

        internal IResult Cidr()
        {
            var c = store.LatestCidr();
            return Results.Json(c is { } v ? new CidrResponse(v.Ver, v.Md5, v.Cidrs) : new CidrResponse(0, "", Array.Empty<string>()));
        }
    }
}
