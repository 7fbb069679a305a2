using System.Collections.Concurrent;
using System.Text.Json;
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

        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        private static IResult Fail(string error, int status) => Results.Json(new { ok = false, error, reason = error }, statusCode: status);

        /// <summary>
        /// The account behind a token subject ("user:name" or a card code): a reason when it may not
        /// be used, else its tunnel address, expiry, node and bound machine.
        /// </summary>
        private (string? Reason, string TunIp, long Expire, string NodeId, string Machine) Account(string subject)
        {
            if (subject.StartsWith("user:", StringComparison.Ordinal))
            {
                var u = store.GetUser(subject[5..]);
                if (u is null) return ("账号已被删除", "", 0, "", "");
                if (!u.Enabled) return ("账号已被停用", "", 0, "", "");
                if (u.Expire < Now) return ("账号已到期", "", 0, "", "");
                return (null, u.TunIp, u.Expire, u.NodeId, u.MachineId);
            }
            var c = store.GetCard(subject);
            if (c is null) return ("卡密不存在", "", 0, "", "");
            if (!c.Enabled) return (c.BanReason.Length > 0 ? "卡密已禁用：" + c.BanReason : "卡密已禁用", "", 0, "", "");
            if (c.Expire < Now) return ("卡密已过期", "", 0, "", "");
            return (null, c.TunIp, c.Expire, c.NodeId, c.MachineId);
        }

        /// <summary>The token's subject and machine id; null subject when the token is bad or expired.</summary>
        private (string? Subject, string Machine) ReadToken(string? token)
        {
            var subject = ResolveToken(token);
            if (subject is null) return (null, "");
            using var doc = JsonDocument.Parse(Crypto.VerifyToken(token!, secret)!);
            return (subject, doc.RootElement.TryGetProperty("m", out var m) ? m.GetString() ?? "" : "");
        }

        private Store.NodeRow? PickNode(string nodeId)
        {
            var nodes = store.ListNodes();
            bool Usable(Store.NodeRow n) => IsNodeOnline(n) && !n.IsFull;
            return nodes.FirstOrDefault(n => n.Id == nodeId && Usable(n)) ?? nodes.FirstOrDefault(Usable);
        }

        internal IResult ClientLogin(LoginRequest req)
        {
            if (string.IsNullOrWhiteSpace(req.MachineId)) return Fail("缺少机器码", 400);
            string subject;
            if (!string.IsNullOrWhiteSpace(req.Card))
                subject = req.Card.Trim();
            else if (!string.IsNullOrWhiteSpace(req.Username))
            {
                var u = store.GetUser(req.Username.Trim());
                if (u is null) return Fail("账号不存在", 401);
                if (!Store.VerifyPassword(req.Password ?? "", u.Salt, u.Hash)) return Fail("密码错误", 401);
                subject = "user:" + u.Username;
            }
            else return Fail("请输入账号或卡密", 400);

            var acct = Account(subject);
            if (acct.Reason is not null) return Fail(acct.Reason == "账号已被删除" ? "账号不存在" : acct.Reason, acct.Reason == "卡密不存在" ? 401 : 403);
            if (acct.Machine.Length > 0 && acct.Machine != req.MachineId) return Fail("已绑定其他机器", 403);
            var node = PickNode(acct.NodeId);
            if (node is null) return Fail("节点不可用", 503);
            if (acct.Machine.Length == 0)
            {
                if (subject.StartsWith("user:", StringComparison.Ordinal)) store.BindUserMachine(subject[5..], req.MachineId);
                else store.BindCardMachine(subject, req.MachineId);
            }
            var token = Crypto.SignToken(JsonSerializer.Serialize(new { c = subject, m = req.MachineId, e = Now + 7 * 86400 }), secret);
            var isUser = subject.StartsWith("user:", StringComparison.Ordinal);
            return Results.Json(new LoginResponse(token, acct.Expire, acct.TunIp, new NodeInfo(node.Id, node.Endpoint, node.PubKey),
                store.LatestCidr()?.Ver ?? 0, Protocol.DefaultMtu, store.GetSetting("tun_gateway", "10.66.0.1"), isUser ? acct.Expire : null));
        }

        internal IResult Heartbeat(HeartbeatRequest req, HttpContext ctx)
        {
            var (subject, machine) = ReadToken(req.Token);
            if (subject is null) return Fail("登录状态已失效", 401);
            var acct = Account(subject);
            var reason = acct.Reason
                ?? (acct.Machine.Length == 0 ? "账号已失效：机器码已解绑" : acct.Machine != machine ? "已绑定其他机器" : null);
            if (reason is not null)
            {
                liveSessions.TryRemove(subject, out _);
                return Results.Json(new HeartbeatResponse(false, reason, 0));
            }
            liveSessions[subject] = (req.Games ?? Array.Empty<string>(), MaskMachine(machine), RemoteAddress(ctx), req.Routes ?? Array.Empty<string>(), Now);
            if (!string.IsNullOrWhiteSpace(req.Version)) store.RecordClientVersion(subject, req.Version);
            return Results.Json(new HeartbeatResponse(true, null, store.LatestCidr()?.Ver ?? 0));
        }

        internal IResult NodeVerify(NodeVerifyRequest req, HttpContext ctx)
        {
            if (!IsNodeAuthorized(ctx)) return Results.Json(new NodeVerifyResponse(false, "", 0, "", "节点密钥无效"), statusCode: 401);
            var (subject, machine) = ReadToken(req.Token);
            if (subject is null) return Results.Json(new NodeVerifyResponse(false, "", 0, "", "登录状态已失效"));
            var acct = Account(subject);
            var reason = acct.Reason ?? (acct.Machine != machine ? "已绑定其他机器" : null);
            return Results.Json(reason is null
                ? new NodeVerifyResponse(true, acct.TunIp, acct.Expire, subject, "")
                : new NodeVerifyResponse(false, "", 0, subject, reason));
        }

        internal IResult NodeHeartbeat(NodeHeartbeatRequest req, HttpContext ctx)
        {
            if (!IsNodeAuthorized(ctx)) return Results.Json(new { ok = false, message = "节点密钥无效" }, statusCode: 401);
            if (!store.NodeHeartbeat(req.NodeId ?? "", req.Sessions, req.LanOnline))
                return Results.Json(new { ok = false, message = "节点不存在，请先在服务端添加" }, statusCode: 404);
            // A queued admin command is handed over once.
            return nodeCommands.TryRemove(req.NodeId!, out var command)
                ? Results.Json(new { ok = true, command })
                : Results.Json(new { ok = true });
        }

        internal IResult Cidr()
        {
            var c = store.LatestCidr();
            return Results.Json(c is { } v ? new CidrResponse(v.Ver, v.Md5, v.Cidrs) : new CidrResponse(0, "", Array.Empty<string>()));
        }
    }
}
