/*
 * Serves the control plane's admin HTTP endpoints and its payment flow. Admin handlers first check
 * IsAdmin and return AdminUnauthorized on failure, then call the shared store and map its records
 * into anonymous JSON objects. Login issues admin session tokens and counts failed attempts per
 * client IP in loginFails; Logout removes a token from adminSessions. NodeCommand and SetNodeLimit
 * record per-node commands and limits in nodeCommands and the store, and ReportRelay authenticates
 * with the node key rather than an admin session. CreatePay resolves a user token, creates an
 * order and asks wx for a native code URL, falling back to a manual reply; PayQr later renders
 * that stored URL as a PNG.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QRCoder;

namespace GarlaTix.ControlPlane;

public static partial class ControlPlaneHost
{
    private sealed partial class HostContext
    {
        internal IResult UpsertCard(HttpContext ctx, AdminCardRequest req)
        {
            if (!IsAdmin(ctx)) return AdminUnauthorized(ctx);
            // Expire is in Unix seconds; when omitted it is now plus 30 days, e.g. now 1,000,000
            // gives 1,000,000 + 2,592,000 = 3,592,000.
            var expire = req.Expire ?? DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds();
            var prefix = store.GetSetting("tun_prefix", "10.66.0.");
            // A supplied TunIp is kept only if it parses as an IP address after trimming;
            // otherwise one is allocated from the tun_prefix setting.
            var tunIp = !string.IsNullOrWhiteSpace(req.TunIp) && IPAddress.TryParse(req.TunIp.Trim(), out _)
                ? req.TunIp.Trim()
                : store.NextTunIp(prefix, 2);
            // MaxConc defaults to 1 and Enabled to true when the request omits them.
            store.UpsertCard(req.Card, expire, req.MaxConc ?? 1, req.NodeId, tunIp, req.Enabled ?? true, req.Note);
            // The ban reason is stored only when Enabled is explicitly false; a null Enabled is
            // treated as enabled above, so it never records a reason.
            if (req.Enabled == false && !string.IsNullOrWhiteSpace(req.Reason))
                store.SetCardBanReason(req.Card, req.Reason);
            return Results.Json(new { ok = true, card = req.Card, expire, tunIp, nodeId = req.NodeId });
        }

        internal IResult ListCards(HttpContext ctx)
        {
            if (!IsAdmin(ctx)) return AdminUnauthorized(ctx);
            // Returns at most 200 cards. expireText uses the server's local time zone, and
            // IsCardUsed is called once per listed card.
            return Results.Json(store.ListCards(200).Select(c => new
            {
                card = c.Card,
                expire = c.Expire,
                expireText = DateTimeOffset.FromUnixTimeSeconds(c.Expire).ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                nodeId = c.NodeId,
                tunIp = c.TunIp,
                enabled = c.Enabled,
                note = c.Note,
                used = store.IsCardUsed(c.Card)
            }));
        }

        internal IResult DeleteCard(HttpContext ctx, string card)
        {
            if (!IsAdmin(ctx)) return AdminUnauthorized(ctx);
            // ok carries the store's result, so deleting an unknown card still answers with status
            // 200 and ok false.
            return Results.Json(new { ok = store.DeleteCard(card) });
        }

        internal IResult UpsertNode(HttpContext ctx, AdminNodeRequest req)
        {
            if (!IsAdmin(ctx)) return AdminUnauthorized(ctx);
            // A missing PubKey is stored as an empty string rather than null.
            store.UpsertNode(req.Id, req.Endpoint, req.PubKey ?? "", req.Region);
            return Results.Json(new { ok = true, id = req.Id, endpoint = req.Endpoint });
        }

        internal IResult DeleteNode(HttpContext ctx, string id)
        {
            if (!IsAdmin(ctx)) return AdminUnauthorized(ctx);
            // Answers ok true whether or not the node existed.
            store.DeleteNode(id);
            return Results.Json(new { ok = true, id });
        }

        internal IResult ListNodes(HttpContext ctx)
        {
            if (!IsAdmin(ctx)) return AdminUnauthorized(ctx);
            return Results.Json(store.ListNodes().Select(n => new
            {
                id = n.Id,
                endpoint = n.Endpoint,
                region = n.Region,
                online = IsNodeOnline(n),
                sessions = n.Sessions,
                totalMachines = n.TotalMachines,
                lanOnline = n.LanOnline,
                maxSessions = n.MaxSessions,
                capacity = n.Capacity,
                isFull = n.IsFull,
                lastSeen = n.LastSeen != 0
                    ? DateTimeOffset.FromUnixTimeSeconds(n.LastSeen).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")
                    : "-"
            }));
        }

        internal IResult PublishCidr(HttpContext ctx, CidrPublishRequest req)
        {
            if (!IsAdmin(ctx)) return AdminUnauthorized(ctx);
            // A null list publishes an empty set of CIDRs.
            var version = store.PublishCidr(req.Cidrs ?? Array.Empty<string>());
            // The published version is read back to report its hash and entry count; if it cannot
            // be found, hash is null and count is 0.
            var cidr = store.GetCidr(version);
            return Results.Json(new { ok = true, version, hash = cidr?.Md5, count = cidr?.Cidrs.Length ?? 0 });
        }

        internal IResult UpsertUser(HttpContext ctx, AdminUserRequest req)
        {
            if (!IsAdmin(ctx)) return AdminUnauthorized(ctx);
            if (string.IsNullOrWhiteSpace(req.Username) || string.IsNullOrWhiteSpace(req.Password))
                return Results.Json(new { ok = false, message = "username/password 必填" }, statusCode: 400);
            // An explicit Expire wins over Days, and Days defaults to 30; for example Days 7 gives
            // now + 604,800 seconds.
            var expire = req.Expire ?? DateTimeOffset.UtcNow.AddDays(req.Days ?? 30).ToUnixTimeSeconds();
            var prefix = store.GetSetting("tun_prefix", "10.66.0.");
            var tunIp = !string.IsNullOrWhiteSpace(req.TunIp) && IPAddress.TryParse(req.TunIp.Trim(), out _)
                ? req.TunIp.Trim()
                : store.NextTunIp(prefix, 2);
            store.UpsertUser(req.Username, req.Password, expire, req.NodeId, tunIp, req.Note, true);
            return Results.Json(new { ok = true, username = req.Username, expire, tunIp, nodeId = req.NodeId });
        }

        internal IResult Login(HttpContext ctx, AdminLoginRequest req)
        {
            var ip = ClientIp(ctx);
            // The lockout check runs first, so a locked IP gets 429 even when it supplies correct
            // credentials.
            if (IsLockedOut(ip))
                return Results.Json(new { ok = false, message = "登录失败次数过多，请 5 分钟后再试" }, statusCode: 429);
            var username = (req.Username ?? "").Trim();
            var password = req.Password ?? "";
            if (username.Length == 0 || password.Length == 0)
                return Results.Json(new { ok = false, message = "请输入账号和密码" }, statusCode: 400);
            // FixedTimeEquals returns false for inputs of different lengths, and its running time
            // otherwise does not depend on where the bytes differ. The password is still verified
            // when the username does not match, and both failures return the same 401 message.
            var userMatch = CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(username), Encoding.UTF8.GetBytes(adminUser));
            // Salt and hash saved as settings take precedence over the adminSalt and adminHash
            // values this context holds.
            var salt = store.GetSetting("admin_pass_salt", adminSalt);
            var hash = store.GetSetting("admin_pass_hash", adminHash);
            if (!(userMatch && Store.VerifyPassword(password, salt, hash)))
            {
                RecordLoginFail(ip);
                return Results.Json(new { ok = false, message = "账号或密码错误" }, statusCode: 401);
            }
            // A successful login clears the failure record for this IP.
            loginFails.TryRemove(ip, out _);
            var token = NewAdminSession();
            // expiresIn reports 28800 seconds, which is eight hours.
            return Results.Json(new { ok = true, token, expiresIn = 28800, user = username });
        }

        internal IResult Logout(HttpContext ctx)
        {
            // Always answers ok, even without the header or for an unknown session id.
            if (ctx.Request.Headers.TryGetValue("X-Admin-Session", out var sid))
                adminSessions.TryRemove(sid.ToString(), out _);
            return Results.Json(new { ok = true });
        }

        internal IResult Me(HttpContext ctx)
        {
            if (!IsAdmin(ctx)) return Results.Json(new { ok = false }, statusCode: 401);
            // The reply always names the user "admin", whatever adminUser holds.
            return Results.Json(new { ok = true, user = "admin" });
        }

        internal IResult LiveSessions(HttpContext ctx)
        {
            if (!IsAdmin(ctx)) return AdminUnauthorized(ctx);
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Only sessions seen in the last 200 seconds are listed; idle is seconds since last
            // seen, e.g. Seen 45 seconds ago gives idle 45. Results are sorted by account key.
            return Results.Json(liveSessions
                .Where(kv => now - kv.Value.Seen <= 200)
                .Select(kv => new
                {
                    account = kv.Key,
                    machine = kv.Value.Machine,
                    ips = kv.Value.Ips,
                    cidrs = kv.Value.Cidrs,
                    idle = now - kv.Value.Seen
                })
                .OrderBy(x => x.account)
                .ToList());
        }

        internal async Task<IResult> NodeCommand(HttpContext ctx, string id)
        {
            if (!IsAdmin(ctx)) return AdminUnauthorized(ctx);
            // The query-string action takes precedence; the JSON body is read only when the query
            // value is empty.
            var action = ctx.Request.Query["action"].ToString().Trim().ToLowerInvariant();
            if (action.Length == 0)
            {
                try
                {
                    // An empty or malformed body is swallowed, leaving action empty so the check
                    // below returns 400.
                    using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
                    if (doc.RootElement.TryGetProperty("action", out var a) && a.ValueKind == JsonValueKind.String)
                        action = (a.GetString() ?? "").Trim().ToLowerInvariant();
                }
                catch
                {
                }
            }
            if (action is not ("stop" or "start"))
                return Results.Json(new { ok = false, message = "action 只能是 stop 或 start" }, statusCode: 400);
            // Only one pending command is kept per node; a newer command replaces an unconsumed
            // earlier one.
            nodeCommands[id] = action;
            return Results.Json(new
            {
                ok = true,
                id,
                action,
                message = action == "stop" ? "停止指令已排队，节点 30 秒内退出" : "恢复指令已排队，节点下次心跳生效"
            });
        }

        internal async Task<IResult> SetNodeLimit(HttpContext ctx, string id)
        {
            if (!IsAdmin(ctx)) return AdminUnauthorized(ctx);
            var totalMachines = 0;
            var maxSessions = 0;
            var totalText = ctx.Request.Query["total"].ToString();
            var maxText = ctx.Request.Query["max"].ToString();
            // The query is used only when both total and max parse. TryParse sets its output to 0
            // on failure, and because of short-circuiting max is not parsed when total fails, so
            // the body then fills in whatever fields it has.
            if (!int.TryParse(totalText, out totalMachines) || !int.TryParse(maxText, out maxSessions))
            {
                try
                {
                    using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
                    // Fields that are missing or not numbers keep their current values. GetInt32
                    // throws for numbers outside the Int32 range; that is caught, keeping the
                    // values assigned so far.
                    if (doc.RootElement.TryGetProperty("totalMachines", out var t) && t.ValueKind == JsonValueKind.Number)
                        totalMachines = t.GetInt32();
                    if (doc.RootElement.TryGetProperty("maxSessions", out var m) && m.ValueKind == JsonValueKind.Number)
                        maxSessions = m.GetInt32();
                }
                catch
                {
                }
            }
            // Values are saved as they stand, so a request with neither usable query nor body
            // stores zeros.
            store.SetNodeLimit(id, totalMachines, maxSessions);
            // The node is reread to report its resulting capacity and sessions; an unknown node
            // reports 0 for both.
            var node = store.GetNode(id);
            return Results.Json(new
            {
                ok = true,
                id,
                totalMachines,
                maxSessions,
                capacity = node?.Capacity ?? 0,
                sessions = node?.Sessions ?? 0,
                message = $"已保存：总机数 {totalMachines}，当前可连 {node?.Capacity ?? 0} 个账号"
            });
        }

        internal IResult ClientVersions(HttpContext ctx)
        {
            if (!IsAdmin(ctx)) return AdminUnauthorized(ctx);
            return Results.Json(store.ClientVersionStats());
        }

        internal IResult ListUsers(HttpContext ctx)
        {
            if (!IsAdmin(ctx)) return AdminUnauthorized(ctx);
            // Returns at most 300 users, with expireText in server local time.
            return Results.Json(store.ListUsers(300).Select(u => new
            {
                username = u.Username,
                expire = u.Expire,
                expireText = DateTimeOffset.FromUnixTimeSeconds(u.Expire).ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                nodeId = u.NodeId,
                tunIp = u.TunIp,
                enabled = u.Enabled,
                machineId = u.MachineId,
                note = u.Note
            }));
        }

        internal IResult AddUserDays(HttpContext ctx, string username, AddDaysRequest req)
        {
            if (!IsAdmin(ctx)) return AdminUnauthorized(ctx);
            // ok is true only when AddUserDays returns a positive count.
            return Results.Json(new { ok = store.AddUserDays(username, req.Days) > 0, username, days = req.Days });
        }

        internal IResult UnbindUser(HttpContext ctx, string username)
        {
            if (!IsAdmin(ctx)) return AdminUnauthorized(ctx);
            // Answers ok true without checking whether the user exists.
            store.UnbindMachine(username);
            return Results.Json(new { ok = true, username });
        }

        internal IResult DeleteUser(HttpContext ctx, string username)
        {
            if (!IsAdmin(ctx)) return AdminUnauthorized(ctx);
            return Results.Json(new { ok = store.DeleteUser(username) });
        }

        internal IResult ReportRelay(RelayReport req, HttpContext ctx)
        {
            if (!IsNodeAuthorized(ctx))
                return Results.Json(new { ok = false, message = "节点密钥无效" }, statusCode: 401);
            if (string.IsNullOrWhiteSpace(req.NodeId) || req.Port <= 0)
                return Results.Json(new { ok = false, message = "参数不完整" }, statusCode: 400);
            // The relay_host setting is preferred, then public_host, then "relay.example"; e.g. an
            // empty relay_host, public_host "a.b" and port 7000 give "a.b:7000".
            var host = store.GetSetting("relay_host", "");
            if (string.IsNullOrWhiteSpace(host))
                host = store.GetSetting("public_host", "relay.example");
            var endpoint = $"{host}:{req.Port}";
            // Only nodes already present in the store are updated; an unknown NodeId gets 404.
            if (!store.UpdateNodeEndpoint(req.NodeId, endpoint))
                return Results.Json(new { ok = false, message = "节点不存在，请先在服务端添加" }, statusCode: 404);
            return Results.Json(new { ok = true, endpoint });
        }

        internal IResult RelayStatus(HttpContext ctx)
        {
            if (!IsAdmin(ctx)) return AdminUnauthorized(ctx);
            // conns reports the Clients count from each relay snapshot entry.
            return Results.Json(relay.Snapshot.Select(n => new { nodeId = n.NodeId, port = n.Port, conns = n.Clients }));
        }

        internal IResult ListProducts()
        {
            // No authorization check is made. Price is derived from cents, e.g. 1990 becomes
            // "19.90".
            return Results.Json(products.Select(kv => new
            {
                id = kv.Key,
                name = kv.Value.Name,
                days = kv.Value.Days,
                cents = kv.Value.Cents,
                price = (kv.Value.Cents / 100d).ToString("0.00")
            }));
        }

        internal async Task<IResult> CreatePay(PayCreateRequest req)
        {
            if (req.Product == null || !products.TryGetValue(req.Product, out var prod))
                return Results.Json(new { ok = false, message = "商品不存在" }, statusCode: 400);
            var subject = ResolveToken(req.Token);
            // The token must resolve to a subject beginning with "user:"; any other subject, or
            // none, gets 401 with needLogin set.
            if (subject == null || !subject.StartsWith("user:", StringComparison.Ordinal))
                return Results.Json(new { ok = false, message = "请先登录用户中心再充值", needLogin = true }, statusCode: 401);
            // Drops the five-character "user:" prefix to get the username.
            var username = subject[5..];
            if (store.GetUser(username) is null)
                return Results.Json(new { ok = false, message = "账号不存在" }, statusCode: 404);
            // The order is created before any payment call, so both manual fallback replies still
            // carry a real order number.
            var order = store.CreateOrder(req.Product, prod.Cents, prod.Days, "wechat", username);
            if (!wx.Enabled)
            {
                return Results.Json(new
                {
                    ok = true,
                    orderNo = order.OrderNo,
                    amount = (prod.Cents / 100d).ToString("0.00"),
                    days = prod.Days,
                    qr = "",
                    manual = true,
                    message = "支付通道未开通，请联系客服付款后由管理员确认发卡"
                });
            }
            // On failure the error is logged and the reply falls back to the manual channel with
            // ok still true.
            var (ok, codeUrl, error) = await wx.CreateNativeAsync(order.OrderNo, prod.Name, prod.Cents, 15);
            if (!ok)
            {
                Console.WriteLine("[pay] 微信下单失败，转人工通道：" + error);
                return Results.Json(new
                {
                    ok = true,
                    orderNo = order.OrderNo,
                    amount = (prod.Cents / 100d).ToString("0.00"),
                    days = prod.Days,
                    qr = "",
                    manual = true,
                    message = "微信支付暂不可用，请把订单号发给客服人工完成"
                });
            }
            // The code URL is stored on the order so that PayQr can render it later; the qr link
            // points to that endpoint by order number.
            store.SetOrderCodeUrl(order.OrderNo, codeUrl);
            return Results.Json(new
            {
                ok = true,
                orderNo = order.OrderNo,
                amount = (prod.Cents / 100d).ToString("0.00"),
                days = prod.Days,
                username,
                qr = "/api/pay/qr?no=" + order.OrderNo,
                manual = false
            });
        }

        internal IResult PayQr(string no)
        {
            var order = store.GetOrder(no);
            // Unknown orders and orders without a code URL, such as manual ones, get 404.
            if (string.IsNullOrEmpty(order?.CodeUrl)) return Results.NotFound();
            try
            {
                using var generator = new QRCodeGenerator();
                using var data = generator.CreateQrCode(order.CodeUrl, QRCodeGenerator.ECCLevel.M);
                // GetGraphic draws 6 pixels per module and includes the quiet-zone border.
                return Results.File(new PngByteQRCode(data).GetGraphic(6, true), "image/png");
            }
            catch
            {
                // Any failure while encoding or drawing the QR code is returned as status 500.
                return Results.StatusCode(500);
            }
        }
    }
}
