/*
 * Handles admin and public settings, game rules storage, a daily certificate-expiry check, and
 * order status with payment delivery for the control plane. Everything goes through the shared
 * store's string settings and order records, and admin endpoints check IsAdmin first.
 * GetOrderStatus is where a pending order is confirmed with wx, marked paid and handed to Deliver,
 * which either adds days to the ordering account or issues a card.
 */
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using GarlaTix.Shared;

namespace GarlaTix.ControlPlane;

public static partial class ControlPlaneHost
{
    sealed partial class HostContext
    {
        internal IResult SaveSettings(HttpContext ctx, SettingsRequest req)
        {
            if (!IsAdmin(ctx)) return AdminUnauthorized(ctx);
            // Host, port, gateway and prefix are written only when non-blank, so sending them
            // empty leaves the stored value. Announce and RelayHost are written whenever present,
            // so an empty string clears them.
            if (!string.IsNullOrWhiteSpace(req.PublicHost)) store.SetSetting("public_host", req.PublicHost.Trim());
            if (!string.IsNullOrWhiteSpace(req.ApiPort)) store.SetSetting("api_port", req.ApiPort.Trim());
            if (req.Announce is not null) store.SetSetting("announce", req.Announce);
            if (req.RelayHost is not null) store.SetSetting("relay_host", req.RelayHost.Trim());
            if (!string.IsNullOrWhiteSpace(req.TunGateway)) store.SetSetting("tun_gateway", req.TunGateway.Trim());
            if (!string.IsNullOrWhiteSpace(req.TunPrefix)) store.SetSetting("tun_prefix", req.TunPrefix.Trim());
            // Echoes the stored values with the same defaults the getters use, so the caller sees
            // what is now in effect.
            return Results.Json(new { ok = true,
                publicHost = store.GetSetting("public_host", "host.example"),
                apiPort = store.GetSetting("api_port", "5080"),
                announce = store.GetSetting("announce", ""),
                relayHost = store.GetSetting("relay_host", ""),
                tunGateway = store.GetSetting("tun_gateway", "10.66.0.1"),
                tunPrefix = store.GetSetting("tun_prefix", "10.66.0.") });
        }

        internal IResult GetPublicSettings()
        {
            return Results.Json(new { publicHost = store.GetSetting("public_host", "host.example"), apiPort = store.GetSetting("api_port", "5080"),
                announce = store.GetSetting("announce", "") });
        }

        internal IResult GetGameRules()
        {
            // Missing, blank or unparsable rules all answer version 0 with no games.
            var raw = store.GetSetting("games_json", "");
            if (string.IsNullOrWhiteSpace(raw))
                return Results.Json(new GameRulesResponse(0, Array.Empty<GameRule>()));
            try { return Results.Json(JsonSerializer.Deserialize<GameRulesResponse>(raw) ?? new GameRulesResponse(0, Array.Empty<GameRule>())); }
            catch { return Results.Json(new GameRulesResponse(0, Array.Empty<GameRule>())); }
        }

        internal IResult SaveGameRules(HttpContext ctx, GameRulesResponse req)
        {
            if (!IsAdmin(ctx)) return AdminUnauthorized(ctx);
            // A missing or non-positive Ver is replaced with the current Unix seconds, so such
            // saves get a version taken from the save time.
            var ver = req.Ver <= 0 ? (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds() : req.Ver;
            var fixedResp = new GameRulesResponse(ver, req.Games ?? Array.Empty<GameRule>());
            store.SetSetting("games_json", JsonSerializer.Serialize(fixedResp));
            return Results.Json(new { ok = true, ver, count = fixedResp.Games.Length });
        }

        internal async Task WatchCertificateExpiry()
        {
            // Thresholds already reported in this process. They are not reloaded from the store,
            // so a restart reports them again.
            var warned = new HashSet<int>();
            while (true)
            {
                try
                {
                    var certPath = Environment.GetEnvironmentVariable("GARLATIX_TLS_CERT");
                    var keyPath = Environment.GetEnvironmentVariable("GARLATIX_TLS_KEY");
                    if (!string.IsNullOrWhiteSpace(certPath) && !string.IsNullOrWhiteSpace(keyPath)
                        && File.Exists(certPath) && File.Exists(keyPath))
                    {
                        using var cert = X509Certificate2.CreateFromPemFile(certPath, keyPath);
                        // Whole days left, rounded down. For example, 13.6 days gives 13, which
                        // reports the 30 and 14 thresholds in the same pass and leaves 7 and 3 for
                        // later.
                        var days = (int)Math.Floor((cert.NotAfter.ToUniversalTime() - DateTime.UtcNow).TotalDays);
                        foreach (var threshold in new[] { 30, 14, 7, 3 })
                        {
                            if (days <= threshold && !warned.Contains(threshold))
                            {
                                warned.Add(threshold);
                                Console.WriteLine($"[证书] 仅剩 {days} 天到期（{cert.NotAfter:yyyy-MM-dd}），请尽快续期并替换 {Path.GetFileName(certPath)} / {Path.GetFileName(keyPath)}");
                                store.SetSetting($"cert_warn_{threshold}", DateTime.UtcNow.ToString("yyyy-MM-dd"));
                            }
                        }
                    }
                }
                catch (Exception ex) { Console.WriteLine("[证书] 检查失败：" + ex.Message); }
                // The check repeats once a day; the loop ends only if the delay throws.
                try { await Task.Delay(TimeSpan.FromHours(24)); } catch { break; }
            }
        }

        /// <summary>A paid order's days go to its account; an order with no account gets a new card.</summary>
        private void Deliver(string no)
        {
            var order = store.GetOrder(no);
            // Days go to an account only when the order names one that exists in the store;
            // otherwise DeliverCard gets the order's days, or 0 when the order record is missing.
            if (order is not null && !string.IsNullOrEmpty(order.Username) && store.GetUser(order.Username) is not null)
            {
                store.DeliverDays(no, order.Username, order.Days);
                // Read again after delivery so the log shows the updated expiry.
                var user = store.GetUser(order.Username);
                Console.WriteLine($"[pay] 订单 {no} 已到账：+{order.Days} 天 → {order.Username}，到期 {DateTimeOffset.FromUnixTimeSeconds(user!.Expire).ToLocalTime():yyyy-MM-dd}");
            }
            else
            {
                store.DeliverCard(no, order?.Days ?? 0);
            }
        }

        internal async Task<IResult> GetOrderStatus(string no)
        {
            var o = store.GetOrder(no);
            if (o is null) return Results.Json(new { ok = false, msg = "订单不存在" }, statusCode: 404);
            // Only pending orders are checked with the provider, and only when it is enabled; all
            // other orders return their stored state.
            if (o.Status == "pending" && wx.Enabled)
            {
                try
                {
                    var (paid, st, txn, err) = await wx.QueryAsync(no);
                    // Deliver runs only when the provider reports paid and MarkPaid returns true,
                    // and the order is then reloaded so the reply carries the new status. NOTPAY
                    // and USERPAYING are the waiting states, so only other states are logged.
                    if (paid && store.MarkPaid(no, txn, "wechat"))
                    {
                        Deliver(no);
                        o = store.GetOrder(no);
                    }
                    else if (st.Length > 0 && st != "NOTPAY" && st != "USERPAYING")
                        Console.WriteLine($"[pay] 查单 {no} 状态={st} {(err.Length > 0 ? "err=" + err : "")}");
                }
                catch (Exception ex) { Console.WriteLine("[pay] 查单异常：" + ex.Message); }
            }
            var user = o?.Username;
            // amount converts fen to yuan with two decimals, e.g. 9900 becomes "99.00". expire is
            // null when the order has no username or that user no longer exists.
            return Results.Json(new
            {
                ok = true,
                status = o?.Status ?? "pending",
                card = o?.Card,
                amount = ((o?.AmountFen ?? 0L) / 100.0).ToString("0.00"),
                days = o?.Days ?? 0,
                username = o?.Username,
                expire = !string.IsNullOrEmpty(user) ? store.GetUser(user)?.Expire : null
            });
        }
    }
}
