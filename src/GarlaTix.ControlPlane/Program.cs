/*
 * Builds the control-plane web application without starting it: it picks the listen port, loads
 * PEM certificates for SNI-based HTTPS, derives admin and node keys from one base secret, and
 * holds admin sessions and per-IP login failures in memory. The authentication checks are local
 * functions that close over that state. They are handed to a HostContext together with the store,
 * payment, relay and product table, so the mapped handlers authorize requests through those
 * delegates. Certificates and keys are settled before Kestrel is configured, and
 * certificate-expiry watching starts before the app is returned.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using GarlaTix.Shared;

namespace GarlaTix.ControlPlane;

public static partial class ControlPlaneHost
{
    public sealed record ChangePasswordRequest(string? Token, string? OldPassword, string? NewPassword);
    public sealed record BanMachineRequest(string MachineId, string Reason);
    public sealed record DisableUserRequest(string? Reason);
    public sealed record AdminLoginRequest(string? Username, string? Password);
    public sealed record NodeCommandRequest(string Action);
    public sealed record SettingsRequest(string PublicHost, string ApiPort, string Announce, string TunGateway, string TunPrefix, string? RelayHost = null);

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        // GARLATIX_HTTP_PORT wins over GARLATIX_API_PORT, which wins over the built-in default. A
        // value that is missing or not numeric falls through to the next choice.
        var listenPort = int.TryParse(Environment.GetEnvironmentVariable("GARLATIX_HTTP_PORT"), out var explicitPort)
            ? explicitPort
            : int.TryParse(Environment.GetEnvironmentVariable("GARLATIX_API_PORT"), out var legacyPort)
                ? legacyPort
                : NetworkSettings.DefaultApiPort;

        // 多证书支持：GARLATIX_TLS_CERT/KEY 是默认（回退）证书，GARLATIX_TLS_EXTRA（分号分隔的 "cert,key" 对）
        // 是额外的证书，按证书自带的 dnsName SAN 在 TLS 握手期的 SNI 回调里选对应证书返回。
        var tlsCerts = new List<(X509Certificate2 Cert, string Host)>();
        // A blank setting or a missing file skips the pair silently; only exceptions while loading
        // are logged. A failed pair adds nothing, so the count check further down alone decides
        // whether HTTPS is on.
        void TryLoadCert(string? certPath, string? keyPath)
        {
            if (string.IsNullOrWhiteSpace(certPath) || string.IsNullOrWhiteSpace(keyPath))
                return;
            if (!File.Exists(certPath) || !File.Exists(keyPath))
                return;
            try
            {
                var pemCert = X509Certificate2.CreateFromPemFile(certPath, keyPath);
                // Windows 上从 PEM 文件载入的证书内置私钥不能直接给 Kestrel 签 TLS 握手用，
                // 得先导出再导入一遍变成"可持久化"的证书（PFX 往返）。
                var cert = new X509Certificate2(pemCert.Export(X509ContentType.Pfx));
                var host = FirstDnsName(cert);
                tlsCerts.Add((cert, host));
            }
            catch (Exception ex)
            {
                // 不能静默吞掉：失败原因写到控制台和 tls.log。
                var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] 证书加载失败 {Path.GetFileName(certPath)}：{ex.GetType().Name} {ex.Message}";
                Console.WriteLine(line);
                // Writing tls.log is best effort: a failure there is swallowed so that a bad
                // certificate never stops startup.
                try { File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "tls.log"), line + Environment.NewLine); } catch { }
            }
        }

        // Runs on each TLS handshake with the SNI name. Certificates are tried in load order and
        // the first match wins, so an earlier certificate shadows a later one for the same host.
        X509Certificate2 SelectCertificate(string? serverName)
        {
            if (!string.IsNullOrWhiteSpace(serverName))
            {
                foreach (var entry in tlsCerts)
                {
                    if (CertMatchesHost(entry.Cert, serverName))
                        return entry.Cert;
                }
            }
            // With no name, as when a client connects by IP, or with no match, the first loaded
            // certificate is returned. That is the default one if it loaded, otherwise the first
            // extra that did. This is reachable only when at least one certificate loaded, because
            // the HTTPS listener exists only then.
            return tlsCerts[0].Cert;
        }

        // 默认证书（PEM → 导出 PFX → 重新载入，规避 Windows 上的 PEM 可持久化限制）。
        TryLoadCert(Environment.GetEnvironmentVariable("GARLATIX_TLS_CERT"), Environment.GetEnvironmentVariable("GARLATIX_TLS_KEY"));
        // 额外的按域名证书。
        foreach (var pair in (Environment.GetEnvironmentVariable("GARLATIX_TLS_EXTRA") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // "a.pem,a.key;b.pem,b.key" yields two calls, and spaces around each path are trimmed.
            // An entry with fewer than two parts is skipped, and parts beyond the second are
            // ignored.
            var parts = pair.Split(',', StringSplitOptions.TrimEntries);
            if (parts.Length >= 2)
                TryLoadCert(parts[0], parts[1]);
        }
        // HTTPS, and the tls flag in the health response, depend on a certificate actually having
        // loaded, not on any setting being present.
        var tlsEnabled = tlsCerts.Count > 0;

        var secretPath = Path.Combine(AppContext.BaseDirectory, "secret.key");
        // A secret.key file takes precedence over the environment variable, and its contents are
        // trimmed so a trailing newline does not change the derived keys. With neither, a random
        // secret is written to secret.key, so no deployment runs on a secret known from the code.
        var baseSecretForKeys = File.Exists(secretPath)
            ? File.ReadAllText(secretPath).Trim()
            : Environment.GetEnvironmentVariable("NETLINK_HMAC_SECRET") ?? NewSecretFile(secretPath);
        // Both keys come from the same base secret under different labels, so replacing secret.key
        // or the environment variable changes both. The relay receives both keys.
        var adminKey = SharedKey.Derive(baseSecretForKeys, "admin-plane");
        var nodeKey = SharedKey.Derive(baseSecretForKeys, "node-plane");
        if (baseSecretForKeys == NetworkSettings.DefaultHmacSecret)
            Console.WriteLine("[警告] 管理面密钥派生自内建默认 HMAC，仅用于演示。请写入账户流程包注入的 secret.key，或设置 NETLINK_HMAC_SECRET 环境变量（建议 32+ 字符）。");

        // The raw base secret, not a derived key, is the key that verifies client tokens in
        // CodeFromToken, and HostContext gets the same bytes.
        var secret = Encoding.UTF8.GetBytes(baseSecretForKeys);

        // Sessions live only in process memory, so a restart logs every admin out. An expired
        // entry is removed only when a request presents it.
        var adminSessions = new ConcurrentDictionary<string, (string Username, long ExpireUnix)>(); // token -> 会话
        var loginFails = new ConcurrentDictionary<string, (int Count, long StartedUnix)>();  // 登录失败计数(按 IP)

        builder.WebHost.ConfigureKestrel(k =>
        {
            // Without a certificate that loaded there is no HTTPS port (the selector has nothing to choose).
            if (tlsEnabled)
                k.ListenAnyIP(listenPort, lo =>
                {
                    lo.UseHttps(o => o.ServerCertificateSelector = (_, name) => SelectCertificate(name));
                });
            // Plain HTTP listens on the next port whatever the TLS state. With port 8443, HTTPS is
            // on 8443 and HTTP on 8444; without certificates only 8444 is open.
            k.ListenAnyIP(listenPort + 1);
        });

        // 校验用户令牌，返回其中的 "c" 字段；签名不对或格式不对都返回 null。
        string? CodeFromToken(string? token)
        {
            if (string.IsNullOrWhiteSpace(token))
                return null;
            var payload = Crypto.VerifyToken(token, secret);
            if (payload == null)
                return null;
            try
            {
                using var doc = JsonDocument.Parse(payload);
                // The "c" field must be a JSON string: GetString throws for other kinds, and the
                // catch turns that, or unparsable JSON, into null.
                return doc.RootElement.TryGetProperty("c", out var code) ? code.GetString() : null;
            }
            catch
            {
                return null;
            }
        }

        // 管理后台会话：8 小时有效。
        string CreateAdminSession()
        {
            // 32 random bytes give 44 Base64 characters ending in one '='. Swapping '+' and '/'
            // and trimming the padding gives a 43-character URL-safe token.
            var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).Replace("+", "-").Replace("/", "_").TrimEnd('=');
            // Every session records the fixed name "admin" and expires 28800 seconds later, stored
            // as Unix seconds.
            adminSessions[token] = ("admin", DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 8 * 60 * 60);
            return token;
        }

        bool HasAdminSession(HttpContext ctx)
        {
            if (!ctx.Request.Headers.TryGetValue("X-Admin-Session", out var header))
                return false;
            var token = header.ToString();
            if (!adminSessions.TryGetValue(token, out var session))
                return false;
            // The comparison is strict, so a session is still accepted during the second it
            // expires. It is dropped on the first request after that.
            if (session.ExpireUnix < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            {
                adminSessions.TryRemove(token, out _);
                return false;
            }
            return true;
        }

        // 5 分钟窗口内失败 5 次即锁定该 IP。
        bool IsLoginLocked(string ip)
        {
            // The window is fixed from the first failure, not sliding. Failures at 0, 60, 120, 180
            // and 240 seconds lock the IP until second 300 has passed; then this check drops the
            // entry and logins are allowed again.
            if (!loginFails.TryGetValue(ip, out var fails))
                return false;
            if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - fails.StartedUnix > 300)
            {
                loginFails.TryRemove(ip, out _);
                return false;
            }
            return fails.Count >= 5;
        }

        void RecordLoginFail(string ip)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // A failure more than 300 seconds after the window started restarts the count at 1
            // with a new start time. Otherwise it only increments the count, keeping the original
            // start.
            loginFails.AddOrUpdate(ip,
                _ => (1, now),
                (_, old) => now - old.StartedUnix > 300 ? (1, now) : (old.Count + 1, old.StartedUnix));
        }

        bool IsAdmin(HttpContext ctx)
        {
            // A valid session header is enough on its own. Otherwise X-Admin-Key must equal the
            // derived admin key byte for byte, compared in fixed time.
            if (HasAdminSession(ctx))
                return true;
            if (!ctx.Request.Headers.TryGetValue("X-Admin-Key", out var header))
                return false;
            return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(header.ToString()), Encoding.UTF8.GetBytes(adminKey));
        }

        // 节点接口：节点密钥或管理密钥均可。
        bool IsNode(HttpContext ctx)
        {
            if (!ctx.Request.Headers.TryGetValue("X-Node-Key", out var header))
                return false;
            if (header.Count == 0)
                return false;
            var provided = Encoding.UTF8.GetBytes(header.ToString());
            // The admin key is accepted here too, so a caller holding it can reach node endpoints
            // with the same X-Node-Key header.
            return CryptographicOperations.FixedTimeEquals(provided, Encoding.UTF8.GetBytes(nodeKey))
                || CryptographicOperations.FixedTimeEquals(provided, Encoding.UTF8.GetBytes(adminKey));
        }

        IResult Health() => Results.Json(new { ok = true, time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), tls = tlsEnabled });

        // ResolvePathSetting consults GARLATIX_DB and the DbPath entry in appsettings.json. An
        // empty result falls back to garlatix.db in the application directory.
        var store = new Store(ResolvePathSetting("GARLATIX_DB", Path.Combine(AppContext.BaseDirectory, "appsettings.json"), "DbPath") is { Length: > 0 } dbPath
            ? dbPath : Path.Combine(AppContext.BaseDirectory, "garlatix.db"));
        // 管理后台账号：GARLATIX_ADMIN_USER（默认 admin）/ GARLATIX_ADMIN_PASSWORD；未设密码则后台无法登录。
        var adminPassword = Environment.GetEnvironmentVariable("GARLATIX_ADMIN_PASSWORD");
        var (adminSalt, adminHash) = string.IsNullOrEmpty(adminPassword) ? ("", "") : Store.HashPassword(adminPassword);
        var relay = new RelayHost(adminKey, Console.WriteLine, nodeKey);
        // The handlers share the same session and lockout dictionaries as the closures above, so a
        // login through h.Login is visible to IsAdmin.
        var h = new HostContext
        {
            store = store, wx = new WxPay(), relay = relay, secret = secret,
            products = new() { ["trial"] = ("体验卡", 1, 990), ["month"] = ("月卡", 30, 9900), ["quarter"] = ("季卡", 90, 19900) },
            adminSessions = adminSessions, loginFails = loginFails,
            adminUser = Environment.GetEnvironmentVariable("GARLATIX_ADMIN_USER") is { Length: > 0 } au ? au : "admin",
            adminSalt = adminSalt, adminHash = adminHash,
            isAdmin = IsAdmin, isNode = IsNode, codeFromToken = CodeFromToken, createAdminSession = CreateAdminSession,
            isLoginLocked = IsLoginLocked, recordLoginFail = RecordLoginFail,
        };

        // 中文原样输出（不转义为 \uXXXX），客户端日志直接可读。
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping);
        var app = builder.Build();
        // Added before any route is mapped, so WebSocket upgrade requests can reach the endpoints
        // mapped below.
        app.UseWebSockets();
        app.MapGet("/api/health", Health);
        app.MapGet("/api/cidr", h.Cidr);
        app.MapGet("/api/update", h.Update);
        app.MapGet("/api/games", h.GetGameRules);
        app.MapPost("/admin/games", h.SaveGameRules);
        app.MapGet("/api/settings", h.GetPublicSettings);
        app.MapPost("/admin/settings", h.SaveSettings);
        app.MapPost("/api/login", h.ClientLogin);
        app.MapPost("/api/heartbeat", h.Heartbeat);
        app.MapPost("/api/node/verify", h.NodeVerify);
        app.MapPost("/api/node/heartbeat", h.NodeHeartbeat);
        app.MapPost("/api/node/relay", h.ReportRelay);
        relay.Map(app);
        app.MapPost("/api/register", h.Register);
        app.MapPost("/api/reset-machine", h.ResetMachine);
        app.MapPost("/api/password", h.ChangePassword);
        app.MapPost("/api/redeem", h.Redeem);
        app.MapGet("/api/pay/products", h.ListProducts);
        app.MapPost("/api/pay/create", h.CreatePay);
        app.MapGet("/api/pay/qr", h.PayQr);
        app.MapGet("/api/pay/order/{no}", h.GetOrderStatus);
        app.MapPost("/api/pay/notify", (Delegate)h.PayNotify);   // as a Delegate, so its IResult is written
        app.MapPost("/api/payment/create-order", h.CreatePaymentOrder);
        // This route and /api/pay/order/{no} share GetOrderStatus, so an order number is answered
        // under both paths.
        app.MapGet("/api/payment/status/{no}", h.GetOrderStatus);
        app.MapGet("/admin", AdminPage);
        app.MapPost("/admin/login", h.Login);
        app.MapPost("/admin/logout", h.Logout);
        app.MapGet("/admin/me", h.Me);
        app.MapGet("/admin/cards", h.ListCards);
        app.MapPost("/admin/cards", h.UpsertCard);
        app.MapDelete("/admin/cards/{card}", h.DeleteCard);
        app.MapGet("/admin/users", h.ListUsers);
        app.MapPost("/admin/users", h.UpsertUser);
        app.MapPost("/admin/users/{username}/days", h.AddUserDays);
        app.MapPost("/admin/users/{username}/unbind", h.UnbindUser);
        app.MapPost("/admin/users/{username}/disable", h.DisableUser);
        app.MapDelete("/admin/users/{username}", h.DeleteUser);
        app.MapGet("/admin/nodes", h.ListNodes);
        app.MapPost("/admin/nodes", h.UpsertNode);
        app.MapDelete("/admin/nodes/{id}", h.DeleteNode);
        app.MapPost("/admin/nodes/{id}/command", h.NodeCommand);
        app.MapPost("/admin/nodes/{id}/limit", h.SetNodeLimit);
        app.MapPost("/admin/cidr", h.PublishCidr);
        app.MapGet("/admin/sessions", h.LiveSessions);
        app.MapGet("/admin/client-versions", h.ClientVersions);
        app.MapGet("/admin/relay", h.RelayStatus);
        // The returned task is discarded, so watching runs in the background from build time and
        // nothing awaits it.
        _ = h.WatchCertificateExpiry();
        return app;
    }

    /// <summary>
    /// 32 random bytes become 64 lowercase hex characters. The file is written before returning, so
    /// later starts take the secret.key branch and derive the same keys.
    /// </summary>
    private static string NewSecretFile(string path)
    {
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        File.WriteAllText(path, secret);
        Console.WriteLine($"[密钥] 未配置 secret.key 或 NETLINK_HMAC_SECRET，已生成随机密钥：{path}");
        return secret;
    }
}
