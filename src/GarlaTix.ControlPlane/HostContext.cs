/*
 * Serves the client, node and payment endpoints over shared state: the SQLite store, the WeChat
 * Pay client, the product table, the token secret, and in-memory maps of live client sessions and
 * queued node commands. Authentication helpers arrive as required delegates, and the handlers
 * reach them through thin private wrappers. A client request names either a card code or a "user:"
 * account. Account turns that subject into usable details or a refusal reason, and login,
 * heartbeat, node verification and machine reset all depend on it. Payment takes two calls:
 * CreatePaymentOrder stores a pending order with its QR code URL, and PayNotify later marks it
 * paid and delivers it.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using GarlaTix.Shared;

namespace GarlaTix.ControlPlane;

public static partial class ControlPlaneHost
{
    /// <summary>
    /// Body of the desktop client's payment order request; Plan must be a key of products.
    /// </summary>
    public sealed record PaymentOrderRequest(string Token, string Plan, string Channel);

    /// <summary>
    /// 接口处理器：持有各处理器读取的状态，鉴权走 Build 里定义的同一组检查。
    /// </summary>
    private sealed partial class HostContext
    {
        /// <summary>
        /// One store shared by every handler; Store serializes access with its own lock, so
        /// handlers take no lock around its calls.
        /// </summary>
        internal required Store store;
        internal required WxPay wx;
        /// <summary>
        /// Maps a plan key to its display name, the days it grants and its price in fen;
        /// CreatePaymentOrder stores the price as the order amount and sends it to WeChat Pay.
        /// </summary>
        internal required Dictionary<string, (string Name, int Days, long Cents)> products;
        internal required RelayHost relay;
        /// <summary>
        /// Key that Crypto.SignToken uses when ClientLogin issues a client token.
        /// </summary>
        internal required byte[] secret;
        // account -> (games, masked machine, client ip, routes, last seen)
        internal readonly ConcurrentDictionary<string, (string[] Games, string Machine, string Ips, string[] Cidrs, long Seen)> liveSessions = new();
        internal required ConcurrentDictionary<string, (string Username, long ExpireUnix)> adminSessions;
        internal required ConcurrentDictionary<string, (int Count, long StartedUnix)> loginFails;
        /// <summary>
        /// Node id to one pending command; NodeHeartbeat removes the entry as it returns it, so
        /// each queued command goes out on one heartbeat only.
        /// </summary>
        internal readonly ConcurrentDictionary<string, string> nodeCommands = new();
        internal required string adminUser, adminSalt, adminHash;

        /// <summary>
        /// Authentication delegates supplied when the context is built; handlers call them through
        /// the private wrappers below.
        /// </summary>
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

        /// <summary>
        /// Unix seconds in UTC, the same unit Store uses for every expiry, so comparisons here line
        /// up with stored values.
        /// </summary>
        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>
        /// Every client-facing refusal has one shape: ok false, with the message under both error
        /// and reason so readers of either key see it.
        /// </summary>
        private static IResult Fail(string error, int status) => Results.Json(new { ok = false, error, reason = error }, statusCode: status);

        /// <summary>
        /// The account behind a token subject ("user:name" or a card code): a reason when it may not
        /// be used, else its tunnel address, expiry, node and bound machine.
        /// </summary>
        private (string? Reason, string TunIp, long Expire, string NodeId, string Machine) Account(string subject)
        {
            // The "user:" prefix marks accounts and anything else is treated as a card code.
            // Checks run in order (deleted, disabled, expired for accounts; missing, used,
            // disabled, expired for cards), and the first one that fails supplies the reason.
            if (subject.StartsWith("user:", StringComparison.Ordinal))
            {
                var u = store.GetUser(subject[5..]);
                if (u is null) return ("账号已被删除", "", 0, "", "");
                // A stored ban reason is appended to the message; an empty one gives the plain
                // disabled message.
                if (!u.Enabled) return (u.BanReason.Length > 0 ? "账号已被停用：" + u.BanReason : "账号已被停用", "", 0, "", "");
                if (u.Expire < Now) return ("账号已到期", "", 0, "", "");
                return (null, u.TunIp, u.Expire, u.NodeId, u.MachineId);
            }
            var c = store.GetCard(subject);
            if (c is null) return ("卡密不存在", "", 0, "", "");
            // A card spent by Register or Redeem (UsedAt above 0) can no longer log in by itself,
            // even before it expires.
            if (c.UsedAt > 0) return ("卡密已被使用", "", 0, "", "");
            if (!c.Enabled) return (c.BanReason.Length > 0 ? "卡密已禁用：" + c.BanReason : "卡密已禁用", "", 0, "", "");
            if (c.Expire < Now) return ("卡密已过期", "", 0, "", "");
            // An empty Machine in a successful result means no machine is bound yet.
            return (null, c.TunIp, c.Expire, c.NodeId, c.MachineId);
        }

        /// <summary>The token's subject and machine id; null subject when the token is bad or expired.</summary>
        private (string? Subject, string Machine) ReadToken(string? token)
        {
            var subject = ResolveToken(token);
            if (subject is null) return (null, "");
            // ResolveToken has checked the signature and expiry; the payload is only decoded here.
            using var doc = JsonDocument.Parse(Crypto.FromB64Url(token!.Split('.')[1]));
            // The machine id is the "m" claim ClientLogin signed. A token without it yields an
            // empty machine, which Heartbeat and NodeVerify accept only for accounts that have no
            // bound machine.
            return (subject, doc.RootElement.TryGetProperty("m", out var m) ? m.GetString() ?? "" : "");
        }

        /// <summary>
        /// Prefers the account's assigned node when it is online and not full; otherwise returns
        /// the first usable node in ListNodes order (sorted by id), or null when none is usable.
        /// </summary>
        private Store.NodeRow? PickNode(string nodeId)
        {
            var nodes = store.ListNodes();
            bool Usable(Store.NodeRow n) => IsNodeOnline(n) && !n.IsFull;
            return nodes.FirstOrDefault(n => n.Id == nodeId && Usable(n)) ?? nodes.FirstOrDefault(Usable);
        }

        internal IResult ClientLogin(LoginRequest req)
        {
            // A machine id is required because the first successful login binds the account or
            // card to it.
            if (string.IsNullOrWhiteSpace(req.MachineId)) return Fail("缺少机器码", 400);
            string subject;
            // A card code takes precedence when both a card and a username are sent; a card needs
            // no password, since its code is the credential.
            if (!string.IsNullOrWhiteSpace(req.Card))
                subject = req.Card.Trim();
            else if (!string.IsNullOrWhiteSpace(req.Username))
            {
                var u = store.GetUser(req.Username.Trim());
                if (u is null) return Fail("账号不存在", 401);
                // A null password is checked as an empty string.
                if (!Store.VerifyPassword(req.Password ?? "", u.Salt, u.Hash)) return Fail("密码错误", 401);
                subject = "user:" + u.Username;
            }
            else return Fail("请输入账号或卡密", 400);

            var acct = Account(subject);
            // A deleted account is reported as not existing, and an unknown card gets 401 like a
            // wrong password; every other refusal (disabled, expired, used) is 403.
            if (acct.Reason is not null) return Fail(acct.Reason == "账号已被删除" ? "账号不存在" : acct.Reason, acct.Reason == "卡密不存在" ? 401 : 403);
            // A bound machine must match exactly; an empty binding accepts any machine.
            if (acct.Machine.Length > 0 && acct.Machine != req.MachineId) return Fail("已绑定其他机器", 403);
            // The node is picked before any binding, so a login refused for lack of a node leaves
            // the account unbound.
            var node = PickNode(acct.NodeId);
            if (node is null) return Fail("节点不可用", 503);
            // The first login binds the requesting machine; later logins are held to it by the
            // check above.
            if (acct.Machine.Length == 0)
            {
                if (subject.StartsWith("user:", StringComparison.Ordinal)) store.BindUserMachine(subject[5..], req.MachineId);
                else store.BindCardMachine(subject, req.MachineId);
            }
            // The token carries subject c, machine m and expiry e seven days ahead (7 × 86400 =
            // 604800 seconds), signed with secret; ReadToken later reads m back.
            var token = Crypto.SignToken(JsonSerializer.Serialize(new { c = subject, m = req.MachineId, e = Now + 7 * 86400 }), secret);
            var isUser = subject.StartsWith("user:", StringComparison.Ordinal);
            // The final field repeats the expiry for accounts only and is null for card logins.
            // The CIDR version is 0 until a list is published, and the gateway falls back to the
            // default when the tun_gateway setting is absent.
            return Results.Json(new LoginResponse(token, acct.Expire, acct.TunIp, new NodeInfo(node.Id, node.Endpoint, node.PubKey),
                store.LatestCidr()?.Ver ?? 0, Protocol.DefaultMtu, store.GetSetting("tun_gateway", "10.66.0.1"), isUser ? acct.Expire : null));
        }

        internal IResult Heartbeat(HeartbeatRequest req, HttpContext ctx)
        {
            // Every heartbeat rechecks the account, so a ban, an expiry or a binding to another
            // machine takes effect on the next beat.
            var (subject, machine) = ReadToken(req.Token);
            if (subject is null) return Fail("登录状态已失效", 401);
            var acct = Account(subject);
            var reason = acct.Reason
                ?? (acct.Machine.Length > 0 && acct.Machine != machine ? "已绑定其他机器" : null);
            if (reason is not null)
            {
                // A refused subject leaves the live list at once; the reply is a normal 200 with
                // ok false so the client can show the reason.
                liveSessions.TryRemove(subject, out _);
                return Results.Json(new HeartbeatResponse(false, reason, 0));
            }
            // Keyed by subject, so one account appears once however many clients beat for it;
            // missing game or route lists are stored as empty arrays, with Seen set to now.
            liveSessions[subject] = (req.Games ?? Array.Empty<string>(), MaskMachine(machine), RemoteAddress(ctx), req.Routes ?? Array.Empty<string>(), Now);
            if (!string.IsNullOrWhiteSpace(req.Version)) store.RecordClientVersion(subject, req.Version);
            // Returns the latest CIDR version so the client can tell when its list is out of date
            // and fetch Cidr again.
            return Results.Json(new HeartbeatResponse(true, null, store.LatestCidr()?.Ver ?? 0));
        }

        internal IResult NodeVerify(NodeVerifyRequest req, HttpContext ctx)
        {
            // Lets a node check a client's token before admitting it. It runs the same account and
            // machine checks as Heartbeat but leaves liveSessions alone; a bad node key is 401.
            if (!IsNodeAuthorized(ctx)) return Results.Json(new NodeVerifyResponse(false, "", 0, "", "节点密钥无效"), statusCode: 401);
            var (subject, machine) = ReadToken(req.Token);
            // A bad or expired client token answers 200 with ok false, unlike a bad node key.
            if (subject is null) return Results.Json(new NodeVerifyResponse(false, "", 0, "", "登录状态已失效"));
            var acct = Account(subject);
            var reason = acct.Reason ?? (acct.Machine.Length > 0 && acct.Machine != machine ? "已绑定其他机器" : null);
            // On success the node receives the tunnel address, expiry and subject to use for the
            // session.
            return Results.Json(reason is null
                ? new NodeVerifyResponse(true, acct.TunIp, acct.Expire, subject, "")
                : new NodeVerifyResponse(false, "", 0, subject, reason));
        }

        internal IResult NodeHeartbeat(NodeHeartbeatRequest req, HttpContext ctx)
        {
            if (!IsNodeAuthorized(ctx)) return Results.Json(new { ok = false, message = "节点密钥无效" }, statusCode: 401);
            // An unknown or missing node id gives 404, because Store.NodeHeartbeat updates only
            // nodes that already have a row and never creates one.
            if (!store.NodeHeartbeat(req.NodeId ?? "", req.Sessions, req.LanOnline))
                return Results.Json(new { ok = false, message = "节点不存在，请先在服务端添加" }, statusCode: 404);
            // A queued admin command is handed over once.
            return nodeCommands.TryRemove(req.NodeId!, out var command)
                ? Results.Json(new { ok = true, command })
                : Results.Json(new { ok = true });
        }

        /// <summary>The subject a request acts for: its token's, else an account whose password matches.</summary>
        private string? RequestSubject(string? token, string? username, string? password)
        {
            // When a token is present it decides alone: a bad token gives null even if a correct
            // password is also sent. Without a token, a matching username and password yield
            // "user:name"; card subjects come only through a token.
            if (!string.IsNullOrWhiteSpace(token)) return ResolveToken(token);
            var u = string.IsNullOrWhiteSpace(username) ? null : store.GetUser(username.Trim());
            return u is not null && Store.VerifyPassword(password ?? "", u.Salt, u.Hash) ? "user:" + u.Username : null;
        }

        /// <summary>A card that may still be spent: its row, or the reason it may not.</summary>
        private (Store.CardRow? Card, string? Reason) SpendableCard(string? code)
        {
            // Runs the same checks as the card branch of Account, in the same order, but without
            // the ban reason in the message; the code is trimmed first.
            var c = string.IsNullOrWhiteSpace(code) ? null : store.GetCard(code.Trim());
            if (c is null) return (null, "卡密不存在");
            if (c.UsedAt > 0) return (null, "卡密已被使用");
            if (!c.Enabled) return (null, "卡密已禁用");
            if (c.Expire < Now) return (null, "卡密已过期");
            return (c, null);
        }

        internal IResult Register(RegisterRequest req)
        {
            var username = (req.Username ?? "").Trim();
            // The username length counts after trimming; the password is measured as sent.
            if (username.Length < 3) return Fail("账号至少 3 位", 400);
            if ((req.Password ?? "").Length < 6) return Fail("密码至少 6 位", 400);
            // Checked before the card is looked at, so a taken name never spends a card.
            if (store.GetUser(username) is not null) return Fail("账号已存在", 409);
            var (card, reason) = SpendableCard(req.Card);
            if (card is null) return Fail(reason!, 400);
            // The new account inherits the card's expiry, node and tunnel address and starts
            // enabled, with the card code recorded in its note.
            store.UpsertUser(username, req.Password!, card.Expire, card.NodeId, card.TunIp, "card " + card.Card, true);
            // Marking the card used after the account exists makes it fail both Account and
            // SpendableCard from now on.
            store.MarkCardUsed(card.Card);
            return Results.Json(new { ok = true, username, expire = card.Expire });
        }

        internal IResult ChangePassword(ChangePasswordRequest req)
        {
            var subject = ResolveToken(req.Token);
            // Only account tokens qualify; a card token has no password to change.
            if (subject is null || !subject.StartsWith("user:", StringComparison.Ordinal)) return Fail("登录状态已失效", 401);
            var u = store.GetUser(subject[5..]);
            if (u is null) return Fail("账号不存在", 404);
            // The old password is checked before the new password's length, so a wrong old
            // password is reported first.
            if (!Store.VerifyPassword(req.OldPassword ?? "", u.Salt, u.Hash)) return Fail("原密码不正确", 400);
            if ((req.NewPassword ?? "").Length < 6) return Fail("密码至少 6 位", 400);
            store.SetPassword(u.Username, req.NewPassword!);
            return Results.Json(new { ok = true });
        }

        internal IResult ResetMachine(ResetMachineRequest req)
        {
            var subject = RequestSubject(req.Token, req.Username, req.Password);
            // The message depends on which credential was offered: password login or token.
            if (subject is null) return Fail(string.IsNullOrWhiteSpace(req.Token) ? "账号或密码错误" : "登录状态已失效", 401);
            var acct = Account(subject);
            // Disabled, expired, used or missing subjects cannot reset.
            if (acct.Reason is not null) return Fail(acct.Reason, 403);
            // Days defaults to 3. Store.ResetMachine clears the binding, subtracts that many days
            // from the expiry and returns the new expiry.
            var expire = store.ResetMachine(subject, req.Days ?? 3);
            // The old machine's live entry is dropped so it leaves the live list at once.
            liveSessions.TryRemove(subject, out _);
            return Results.Json(new { ok = true, expire });
        }

        internal IResult Redeem(RechargeRequest req)
        {
            var subject = RequestSubject(req.Token, req.Username, req.Password);
            if (subject is null) return Fail(string.IsNullOrWhiteSpace(req.Token) ? "账号或密码错误" : "登录状态已失效", 401);
            // Only an existing account can redeem; a card token cannot top up another card.
            if (!subject.StartsWith("user:", StringComparison.Ordinal) || store.GetUser(subject[5..]) is null)
                return Fail("请先登录账号再充值", 400);
            var (card, reason) = SpendableCard(req.Card);
            if (card is null) return Fail(reason!, 400);
            // Grants the card's remaining life rounded to whole days, with a minimum of 1. A card
            // expiring 2.6 days from now gives 3; one with 0.4 days left rounds to 0 and is raised
            // to 1.
            var days = Math.Max(1, (int)Math.Round((card.Expire - Now) / 86400.0));
            // AddUserDays extends from the later of now and the current expiry, so an expired
            // account restarts counting from now.
            store.AddUserDays(subject[5..], days);
            store.MarkCardUsed(card.Card);
            // days goes out as a string, and the expiry is read again after the update so it
            // includes the added days.
            return Results.Json(new { ok = true, days = days.ToString(), expire = store.GetUser(subject[5..])!.Expire });
        }

        /// <summary>The desktop client's WeChat order for a plan: answers order_no, code_url and price_yuan.</summary>
        internal async Task<IResult> CreatePaymentOrder(PaymentOrderRequest req)
        {
            if (req.Plan == null || !products.TryGetValue(req.Plan, out var prod)) return Fail("商品不存在", 400);
            var subject = ResolveToken(req.Token);
            // Buying requires an account token; card logins are refused with 401.
            if (subject == null || !subject.StartsWith("user:", StringComparison.Ordinal)) return Fail("请先登录账号再充值", 401);
            if (store.GetUser(subject[5..]) is null) return Fail("账号不存在", 404);
            // When the WeChat channel is off, the request stops here, before any order row is
            // created.
            if (!wx.Enabled) return Fail("支付通道未开通，请联系客服付款后由管理员确认发卡", 503);
            // The order is saved as pending before WeChat is called, so a failed WeChat call
            // leaves a pending order with no code URL.
            var order = store.CreateOrder(req.Plan, prod.Cents, prod.Days, "wechat", subject[5..]);
            var (ok, codeUrl, error) = await wx.CreateNativeAsync(order.OrderNo, prod.Name, prod.Cents, 15);
            if (!ok)
            {
                Console.WriteLine("[pay] 微信下单失败：" + error);
                return Fail("微信支付暂不可用，请稍后重试", 502);
            }
            store.SetOrderCodeUrl(order.OrderNo, codeUrl);
            // The price in yuan has two decimals: 1990 fen gives "19.90".
            return Results.Json(new { ok = true, order_no = order.OrderNo, code_url = codeUrl, price_yuan = (prod.Cents / 100d).ToString("0.00") });
        }

        /// <summary>WeChat Pay's payment callback: verified, decrypted, then the order is paid and delivered once.</summary>
        internal async Task<IResult> PayNotify(HttpContext ctx)
        {
            // The raw body is read whole as text because VerifyNotify checks it, together with the
            // timestamp, nonce, signature and serial headers, before any parsing.
            var body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            string H(string name) => ctx.Request.Headers[name].ToString();
            var serial = H("Wechatpay-Serial");
            // A serial without the PUB_KEY_ID prefix triggers a platform key refresh before
            // verification; a prefixed serial skips the refresh.
            if (!serial.StartsWith("PUB_KEY_ID", StringComparison.OrdinalIgnoreCase)) await wx.RefreshPlatformKeysAsync();
            if (!wx.VerifyNotify(H("Wechatpay-Timestamp"), H("Wechatpay-Nonce"), body, H("Wechatpay-Signature"), serial))
                return Results.Json(new { code = "FAIL", message = "签名验证失败" }, statusCode: 401);
            try
            {
                using var doc = JsonDocument.Parse(body);
                var res = doc.RootElement.GetProperty("resource");
                // associated_data is optional; when it is absent an empty string is passed.
                var plain = wx.DecryptResource(res.GetProperty("ciphertext").GetString() ?? "", res.GetProperty("nonce").GetString() ?? "",
                    res.TryGetProperty("associated_data", out var ad) ? ad.GetString() ?? "" : "");
                // A null result from DecryptResource means decryption failed.
                if (plain is null) return Results.Json(new { code = "FAIL", message = "解密失败" }, statusCode: 400);
                using var tx = JsonDocument.Parse(plain);
                var no = tx.RootElement.GetProperty("out_trade_no").GetString() ?? "";
                var txn = tx.RootElement.TryGetProperty("transaction_id", out var t) ? t.GetString() ?? "" : "";
                // Delivery happens only for trade_state SUCCESS and only when MarkPaid itself
                // moved the order from pending to paid, so a repeated notice delivers nothing
                // more.
                if (tx.RootElement.GetProperty("trade_state").GetString() == "SUCCESS" && store.MarkPaid(no, txn, "wechat")) Deliver(no);
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
            {
                // Bad JSON, missing fields (KeyNotFoundException) or values of the wrong kind
                // (InvalidOperationException) answer 400.
                return Results.Json(new { code = "FAIL", message = "报文格式错误" }, statusCode: 400);
            }
            // Every verified, well-formed notice gets SUCCESS, including other trade states and
            // repeats, which change nothing.
            return Results.Json(new { code = "SUCCESS", message = "成功" });
        }

        internal IResult DisableUser(HttpContext ctx, string username, DisableUserRequest req)
        {
            // Admin only. ok is false when no such user exists; the trimmed reason becomes the ban
            // reason Account shows at login.
            if (!IsAdmin(ctx)) return AdminUnauthorized(ctx);
            return Results.Json(new { ok = store.DisableUser(username, (req.Reason ?? "").Trim()), username });
        }

        /// <summary>The client's update manifest: update.json beside the program when an operator put one there.</summary>
        internal IResult Update()
        {
            var path = Path.Combine(AppContext.BaseDirectory, "update.json");
            return File.Exists(path) ? Results.File(path, "application/json") : Results.NotFound();
        }

        internal IResult Cidr()
        {
            var c = store.LatestCidr();
            // Before any list is published, returns version 0, an empty md5 and no CIDRs, matching
            // the 0 that login and heartbeat report.
            return Results.Json(c is { } v ? new CidrResponse(v.Ver, v.Md5, v.Cidrs) : new CidrResponse(0, "", Array.Empty<string>()));
        }
    }
}
