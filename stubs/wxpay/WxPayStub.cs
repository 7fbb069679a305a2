// Stand-in for the WeChat Pay v3 API (a billing service), for local runs and tests: the calls WxPay makes
// (Native order, query by out-trade-no, platform certificates), reached through the control plane's
// WX_API_BASE. Each order gets a new code_url and stays NOTPAY until a test's own call
// (POST /stub/orders/{no}/pay) marks it paid; GET /stub/orders lists the orders for such a test.
// Requests must carry a merchant signature that verifies with MchPublicKeyPath. Settings (--Name=value or environment): MchPublicKeyPath, and for /v3/certificates
// ApiV3Key, PlatformCertPath (the platform certificate, X.509 PEM) and PlatformSerial.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Features;

namespace GarlaTix.WxPayStub;

/// <summary>
/// Every order sits in one in-memory concurrent dictionary shared by all the handlers, so orders
/// last only as long as the process. Each /v3 route first calls Authorized. It buffers and reads
/// the body, rebuilds the signed message from the method, raw target, timestamp, nonce and body,
/// and verifies it against the merchant RSA key with SHA-256 and PKCS#1 v1.5; a failure gives the
/// 401 reply. The /stub routes take no signature. The certificate route seals the configured PEM
/// file with AES-256-GCM under the API v3 key, or answers 404 when either setting is missing.
/// </summary>
public static class WxPayStub
{
    private sealed class Order
    {
        public required string AppId, MchId, CodeUrl;
        public required long Total;
        public string State = "NOTPAY", TransactionId = "";
    }

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        var cfg = builder.Configuration;
        var app = builder.Build();
        var orders = new ConcurrentDictionary<string, Order>();
        var mchPem = File.ReadAllText(cfg["MchPublicKeyPath"] ?? throw new InvalidOperationException("MchPublicKeyPath is required"));
        var mchPublic = RSA.Create();
        mchPublic.ImportFromPem(mchPem);

        // WECHATPAY2-SHA256-RSA2048 mchid="…",nonce_str="…",signature="…",timestamp="…",serial_no="…"
        async Task<string?> Authorized(HttpContext ctx)
        {
            ctx.Request.EnableBuffering();
            var body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            var auth = ctx.Request.Headers.Authorization.ToString();
            var f = Regex.Matches(auth, "(\\w+)=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
            if (!auth.StartsWith("WECHATPAY2-SHA256-RSA2048 ") || !f.ContainsKey("signature") || !f.ContainsKey("timestamp") || !f.ContainsKey("nonce_str"))
                return null;
            var target = ctx.Features.Get<IHttpRequestFeature>()!.RawTarget;
            var message = $"{ctx.Request.Method}\n{target}\n{f["timestamp"]}\n{f["nonce_str"]}\n{body}\n";
            try
            {
                return mchPublic.VerifyData(Encoding.UTF8.GetBytes(message), Convert.FromBase64String(f["signature"]),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) ? body : null;
            }
            catch (FormatException) { return null; }
        }

        IResult Refused() => Results.Json(new { code = "SIGN_ERROR", message = "签名错误" }, statusCode: 401);

        app.MapPost("/v3/pay/transactions/native", async (HttpContext ctx) =>
        {
            if (await Authorized(ctx) is not { } body) return Refused();
            using var doc = JsonDocument.Parse(body);
            var r = doc.RootElement;
            var no = r.GetProperty("out_trade_no").GetString()!;
            var codeUrl = "weixin://wxpay/bizpayurl?pr=" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
            var order = new Order
            {
                AppId = r.GetProperty("appid").GetString()!, MchId = r.GetProperty("mchid").GetString()!, CodeUrl = codeUrl,
                Total = r.GetProperty("amount").GetProperty("total").GetInt64(),
            };
            if (!orders.TryAdd(no, order)) return Results.Json(new { code = "ORDER_PAID", message = "订单号重复" }, statusCode: 400);
            return Results.Json(new { code_url = codeUrl });
        });

        app.MapGet("/v3/pay/transactions/out-trade-no/{no}", async (HttpContext ctx, string no) =>
        {
            if (await Authorized(ctx) is null) return Refused();
            if (!orders.TryGetValue(no, out var o) || o.MchId != ctx.Request.Query["mchid"])
                return Results.Json(new { code = "ORDER_NOT_EXIST", message = "订单不存在" }, statusCode: 404);
            return Results.Json(new
            {
                appid = o.AppId, mchid = o.MchId, out_trade_no = no, transaction_id = o.TransactionId, trade_state = o.State,
                amount = new { total = o.Total, currency = "CNY" },
            });
        });

        app.MapGet("/v3/certificates", async (HttpContext ctx) =>
        {
            if (await Authorized(ctx) is null) return Refused();
            if (cfg["PlatformCertPath"] is not { } certPath || cfg["ApiV3Key"] is not { Length: 32 } v3) return Results.NotFound();
            var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(6));
            var plain = File.ReadAllBytes(certPath);
            var cipher = new byte[plain.Length];
            var tag = new byte[16];
            using (var gcm = new AesGcm(Encoding.UTF8.GetBytes(v3), 16))
                gcm.Encrypt(Encoding.UTF8.GetBytes(nonce), plain, cipher, tag, "certificate"u8);
            return Results.Json(new
            {
                data = new[]
                {
                    new
                    {
                        serial_no = cfg["PlatformSerial"] ?? "",
                        encrypt_certificate = new
                        {
                            algorithm = "AEAD_AES_256_GCM", nonce, associated_data = "certificate",
                            ciphertext = Convert.ToBase64String([.. cipher, .. tag]),
                        },
                    },
                },
            });
        });

        // The test's own calls: which orders there are, and that the buyer has paid.
        app.MapGet("/stub/orders", () => Results.Json(orders.Select(kv => new { out_trade_no = kv.Key, code_url = kv.Value.CodeUrl, trade_state = kv.Value.State })));

        app.MapPost("/stub/orders/{no}/pay", (string no) =>
        {
            if (!orders.TryGetValue(no, out var o)) return Results.NotFound();
            o.State = "SUCCESS";
            o.TransactionId = "4200" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
            return Results.Json(new { ok = true, transaction_id = o.TransactionId });
        });
        return app;
    }
}
