/*
 * Integration tests of the control plane's HTTP API started by Plane. AccountTests cover
 * registering with a card, changing a password, moving to another machine, redeeming a card, and
 * ordering without payment settings. PayWorld makes fresh RSA keys and a self-signed platform
 * certificate in a temp folder, starts the WxPayStub web app, and starts a plane whose WX_
 * settings point at it. It can also build payment callbacks encrypted with the API v3 key and
 * signed like WeChat Pay's. PaymentTests check delivery by status polling, callback signatures and
 * serials, and the web order flow.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarlaTix.Shared;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace GarlaTix.Tests;

public class AccountTests
{
    /// <summary>
    /// Returns the parsed body whatever the status code.
    /// </summary>
    private static async Task<JsonElement> Post(Plane p, string path, object body) =>
        await (await p.Http().PostAsJsonAsync(path, body)).Content.ReadFromJsonAsync<JsonElement>();

    /// <summary>
    /// Throws on a non-success status; by default the login comes from machine-A.
    /// </summary>
    private static async Task<LoginResponse> LoggedIn(Plane p, string user, string pass, string machine = "machine-A")
    {
        var r = await Setup.Login(p, user, pass, machine);
        r.EnsureSuccessStatusCode();
        return (await r.Content.ReadFromJsonAsync<LoginResponse>())!;
    }

    [Fact]
    public async Task Register_OpensAnAccountWithTheCardsExpiry_ThatThenLogsIn()
    {
        await using var p = await Plane.StartAsync();
        await Setup.OnlineNode(p);
        var expire = DateTimeOffset.UtcNow.AddDays(9).ToUnixTimeSeconds();
        var card = await Setup.Card(p, expire: expire);
        var r = await Post(p, "/api/register", new { username = "newbie", password = "secret1", card });
        Assert.True(r.GetProperty("ok").GetBoolean());
        var login = await LoggedIn(p, "newbie", "secret1");
        // The account takes the card's expiry exactly.
        Assert.Equal(expire, login.AccountExpire);
        Assert.True((await Setup.AdminGet(p, "/admin/cards"))[0].GetProperty("used").GetBoolean());
        // After registering, the same code is refused at /api/login with the used-card text.
        var byCard = await p.Http().PostAsJsonAsync("/api/login", new LoginRequest(card, "machine-B", "1.0.0"));
        Assert.Equal("卡密已被使用", (await byCard.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    [Theory]
    [InlineData("taken", "secret1", "good", "账号已存在")]
    [InlineData("ab", "secret1", "good", "账号至少 3 位")]
    [InlineData("fresh", "12345", "good", "密码至少 6 位")]
    [InlineData("fresh", "secret1", "unknown", "卡密不存在")]
    [InlineData("fresh", "secret1", "used", "卡密已被使用")]
    [InlineData("fresh", "secret1", "disabled", "卡密已禁用")]
    [InlineData("fresh", "secret1", "expired", "卡密已过期")]
    public async Task Register_IsRefused_WithTheServerText(string user, string pass, string card, string error)
    {
        await using var p = await Plane.StartAsync();
        // "taken" exists in every case, so the first row fails only on the duplicate name.
        await Cli.Admin(p, "user", "add", "--name", "taken", "--pass", "secret1");
        // "good" and "used" get a normal card, and "unknown" sends a code that was never created.
        var code = card switch
        {
            "unknown" => "NO-SUCH",
            "disabled" => await Setup.Card(p, enabled: false),
            "expired" => await Setup.Card(p, expire: DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeSeconds()),
            _ => await Setup.Card(p),
        };
        // Uses the card up in a first registration; its result is ignored.
        if (card == "used") await Post(p, "/api/register", new { username = "first", password = "secret1", card = code });
        var r = await p.Http().PostAsJsonAsync("/api/register", new { username = user, password = pass, card = code });
        Assert.False(r.IsSuccessStatusCode);
        // The error field must match the server text exactly.
        Assert.Equal(error, (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    [Fact]
    public async Task ChangePassword_TheOldOneFailsAndTheNewOneWorks_AndAWrongOldOneIsRefused()
    {
        await using var p = await Plane.StartAsync();
        await Setup.OnlineNode(p);
        await Cli.Admin(p, "user", "add", "--name", "pw", "--pass", "secret1");
        var token = (await LoggedIn(p, "pw", "secret1")).Token;

        // The wrong old password is refused, then the right one changes the password; afterwards
        // the old password gets 401 and the new one logs in.
        var wrong = await p.Http().PostAsJsonAsync("/api/password", new { token, oldPassword = "nope", newPassword = "secret2" });
        Assert.Equal("原密码不正确", (await wrong.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        Assert.True((await Post(p, "/api/password", new { token, oldPassword = "secret1", newPassword = "secret2" })).GetProperty("ok").GetBoolean());
        Assert.Equal(HttpStatusCode.Unauthorized, (await Setup.Login(p, "pw", "secret1")).StatusCode);
        await LoggedIn(p, "pw", "secret2");
    }

    [Fact]
    public async Task ResetMachine_KeepsTheSession_LetsAnotherMachineLogIn_AndTakesThreeDaysOffTheExpiry()
    {
        await using var p = await Plane.StartAsync();
        await Setup.OnlineNode(p);
        await Cli.Admin(p, "user", "add", "--name", "mover", "--pass", "secret1", "--days", "10");
        var login = await LoggedIn(p, "mover", "secret1", "machine-A");
        // While bound to machine-A, a login from machine-B gets 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await Setup.Login(p, "mover", "secret1", "machine-B")).StatusCode);

        // With days = 3, the expiry drops by 3 × 86400 = 259200 seconds.
        var r = await Post(p, "/api/reset-machine", new { token = login.Token, days = 3 });
        Assert.Equal(login.Expire - 3 * 86400, r.GetProperty("expire").GetInt64());
        // The existing token still passes a heartbeat after the reset.
        Assert.True((await Post(p, "/api/heartbeat", new HeartbeatRequest(login.Token, 0))).GetProperty("ok").GetBoolean());
        // machine-B can now log in and sees the reduced expiry.
        Assert.Equal(login.Expire - 3 * 86400, (await LoggedIn(p, "mover", "secret1", "machine-B")).Expire);
    }

    [Fact]
    public async Task Redeem_AddsTheCardsDaysToTheAccount_AndTheCardIsThenUsed()
    {
        await using var p = await Plane.StartAsync();
        await Setup.OnlineNode(p);
        await Cli.Admin(p, "user", "add", "--name", "buyer", "--pass", "secret1", "--days", "2");
        var login = await LoggedIn(p, "buyer", "secret1");
        // The card's expiry is 30 days out, and the answer below reports "30" as a string.
        var card = await Setup.Card(p, expire: DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds());

        var r = await Post(p, "/api/redeem", new { token = login.Token, card });
        Assert.Equal("30", r.GetProperty("days").GetString());
        // The expiry grows by 30 × 86400 = 2592000 seconds.
        Assert.Equal(login.Expire + 30 * 86400, r.GetProperty("expire").GetInt64());
        var again = await p.Http().PostAsJsonAsync("/api/redeem", new { token = login.Token, card });
        Assert.Equal("卡密已被使用", (await again.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    [Fact]
    public async Task PaymentOrder_WithoutWeChatPayConfigured_AnswersAnErrorTheClientShows()
    {
        await using var p = await Plane.StartAsync();
        await Setup.OnlineNode(p);
        await Cli.Admin(p, "user", "add", "--name", "nopay", "--pass", "secret1");
        var login = await LoggedIn(p, "nopay", "secret1");
        // This plane was started with no WX_ settings.
        var r = await p.Http().PostAsJsonAsync("/api/payment/create-order", new { token = login.Token, plan = "month", channel = "native" });
        Assert.False(r.IsSuccessStatusCode);
        Assert.Contains("支付通道未开通", (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }
}

/// <summary>The control plane pointed at the WeChat Pay stand-in, with the keys a run makes.</summary>
public sealed class PayWorld : IAsyncDisposable
{
    /// <summary>
    /// 32 ASCII characters make a 32-byte key, which AES-256-GCM in Notify needs; the stub and the
    /// plane get the same value.
    /// </summary>
    public const string ApiV3Key = "0123456789abcdef0123456789abcdef";
    public const string PlatformSerial = "5157F09EFDC096DE15EBE81A47057A7232F1B8E1";
    public required Plane Plane { get; init; }
    public required WebApplication Wx { get; init; }
    public required string WxUrl { get; init; }
    /// <summary>
    /// Private half of the generated platform key pair; its public half is written as wx_pub.pem
    /// and into the certificate, and Notify signs with it.
    /// </summary>
    public required RSA WxPrivate { get; init; }

    public static async Task<PayWorld> StartAsync()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Only its PEM files are needed afterwards, so it is disposed when StartAsync returns; wx
        // is kept for signing.
        using var mch = RSA.Create(2048);
        var wx = RSA.Create(2048);
        // The plane gets the merchant private key through WX_KEY_PATH, and the stub gets the
        // public key.
        File.WriteAllText(Path.Combine(dir, "mch.pem"), mch.ExportPkcs8PrivateKeyPem());
        File.WriteAllText(Path.Combine(dir, "mch_pub.pem"), mch.ExportSubjectPublicKeyInfoPem());
        File.WriteAllText(Path.Combine(dir, "wx_pub.pem"), wx.ExportSubjectPublicKeyInfoPem());
        // Self-signed over the platform key, valid from one day ago to 30 days ahead.
        var cert = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=wxpay", wx, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        File.WriteAllText(Path.Combine(dir, "wx_cert.pem"), cert.ExportCertificatePem());
        var wxUrl = $"http://127.0.0.1:{Plane.FreePort()}";
        var stub = GarlaTix.WxPayStub.WxPayStub.Build(["--urls", wxUrl, "--MchPublicKeyPath", Path.Combine(dir, "mch_pub.pem"),
            "--ApiV3Key", ApiV3Key, "--PlatformCertPath", Path.Combine(dir, "wx_cert.pem"), "--PlatformSerial", PlatformSerial,
            "--Logging:LogLevel:Default=Warning"]);
        // The stub starts first, so the WX_API_BASE given to the plane is already answering.
        await stub.StartAsync();
        var plane = await Plane.StartAsync(env: new()
        {
            ["WX_MCHID"] = "1900000001", ["WX_APPID"] = "wx0test0app", ["WX_SERIAL"] = "MCHSERIAL01", ["WX_API_V3_KEY"] = ApiV3Key,
            ["WX_NOTIFY_URL"] = "http://127.0.0.1/api/pay/notify", ["WX_API_BASE"] = wxUrl,
            ["WX_PUBLIC_KEY_PATH"] = Path.Combine(dir, "wx_pub.pem"), ["WX_KEY_PATH"] = Path.Combine(dir, "mch.pem"),
        });
        await Setup.OnlineNode(plane);
        return new PayWorld { Plane = plane, Wx = stub, WxUrl = wxUrl, WxPrivate = wx };
    }

    public async Task<LoginResponse> Account(string user, int days = 5)
    {
        // Creates the user with the given days and logs in from machine-A, without checking the
        // login status.
        await Cli.Admin(Plane, "user", "add", "--name", user, "--pass", "secret1", "--days", days.ToString());
        return (await (await Setup.Login(Plane, user, "secret1")).Content.ReadFromJsonAsync<LoginResponse>())!;
    }

    /// <summary>The desktop client's WeChat order for a plan, as the control plane answers it.</summary>
    public async Task<JsonElement> Order(LoginResponse login, string plan) =>
        await (await Plane.Http().PostAsJsonAsync("/api/payment/create-order", new { token = login.Token, plan, channel = "native" }))
            .Content.ReadFromJsonAsync<JsonElement>();

    public async Task MarkPaid(string orderNo) =>
        (await new HttpClient().PostAsync($"{WxUrl}/stub/orders/{orderNo}/pay", null)).EnsureSuccessStatusCode();

    /// <summary>A payment callback as WeChat Pay sends it, signed with the WeChat Pay key.</summary>
    public HttpRequestMessage Notify(string orderNo, string txn, string serial = "PUB_KEY_ID_0114")
    {
        // The plain JSON that is encrypted into the callback's resource.
        var plain = JsonSerializer.Serialize(new { out_trade_no = orderNo, transaction_id = txn, trade_state = "SUCCESS" });
        // Twelve bytes, the nonce size AesGcm takes; the same text is sent as the Wechatpay-Nonce
        // header.
        var nonce = "n0nce0123456";
        // The ciphertext is as long as the UTF-8 plaintext, and a 16-byte tag is kept apart.
        var cipher = new byte[Encoding.UTF8.GetByteCount(plain)];
        var tag = new byte[16];
        using (var gcm = new AesGcm(Encoding.UTF8.GetBytes(ApiV3Key), 16))
            gcm.Encrypt(Encoding.UTF8.GetBytes(nonce), Encoding.UTF8.GetBytes(plain), cipher, tag, "transaction"u8);
        var body = JsonSerializer.Serialize(new
        {
            id = Guid.NewGuid().ToString(), event_type = "TRANSACTION.SUCCESS", resource_type = "encrypt-resource",
            resource = new { algorithm = "AEAD_AES_256_GCM", ciphertext = Convert.ToBase64String([.. cipher, .. tag]), nonce, associated_data = "transaction" },
        });
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        // Signs the timestamp, nonce and body, each followed by a newline, so any later change to
        // the body breaks the signature.
        var sig = Convert.ToBase64String(WxPrivate.SignData(Encoding.UTF8.GetBytes($"{ts}\n{nonce}\n{body}\n"), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // Relative path, so it goes to whatever base address the sending client has.
        var req = new HttpRequestMessage(HttpMethod.Post, "/api/pay/notify") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        req.Headers.Add("Wechatpay-Timestamp", ts);
        req.Headers.Add("Wechatpay-Nonce", nonce);
        req.Headers.Add("Wechatpay-Signature", sig);
        req.Headers.Add("Wechatpay-Serial", serial);
        return req;
    }

    public async ValueTask DisposeAsync()
    {
        // The plane is disposed before the stub is stopped.
        await Plane.DisposeAsync();
        await Wx.StopAsync();
        await Wx.DisposeAsync();
        WxPrivate.Dispose();
    }
}

public class PaymentTests
{
    [Fact]
    public async Task DesktopOrder_PaidAtTheStandIn_IsDeliveredOnceByStatusPolling()
    {
        await using var w = await PayWorld.StartAsync();
        var login = await w.Account("gamer");
        using var http = w.Plane.Http();
        var order = await w.Order(login, "month");
        var no = order.GetProperty("order_no").GetString()!;
        // The month plan is 9900 cents, shown as "99.00".
        Assert.StartsWith("weixin://wxpay/bizpayurl?pr=", order.GetProperty("code_url").GetString());
        Assert.Equal("99.00", order.GetProperty("price_yuan").GetString());
        // Before payment, a status check without a token shows the order as pending.
        Assert.Equal("pending", (await http.GetFromJsonAsync<JsonElement>($"/api/payment/status/{no}")).GetProperty("status").GetString());

        await w.MarkPaid(no);
        // This status poll carries the token, and it is the one that finds the payment and adds 30
        // × 86400 seconds.
        var paid = await http.GetFromJsonAsync<JsonElement>($"/api/payment/status/{no}?token=" + Uri.EscapeDataString(login.Token));
        Assert.Equal("paid", paid.GetProperty("status").GetString());
        Assert.Equal(login.Expire + 30 * 86400, paid.GetProperty("expire").GetInt64());
        // A later poll without a token shows the same expiry, so the order was delivered once.
        var again = await http.GetFromJsonAsync<JsonElement>($"/api/payment/status/{no}");
        Assert.Equal(login.Expire + 30 * 86400, again.GetProperty("expire").GetInt64());
    }

    [Fact]
    public async Task Notify_SignedDeliversTheOrderOnce_AndATamperedOneIsRefused()
    {
        await using var w = await PayWorld.StartAsync();
        var login = await w.Account("notified");
        using var http = w.Plane.Http();
        var no = (await w.Order(login, "trial")).GetProperty("order_no").GetString()!;

        // Signed first and changed afterwards with the headers kept, so the signature no longer
        // matches.
        var tampered = w.Notify(no, "4200-1");
        var body = await tampered.Content!.ReadAsStringAsync();
        tampered.Content = new StringContent(body.Replace("TRANSACTION.SUCCESS", "TRANSACTION.REFUND"), Encoding.UTF8, "application/json");
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(tampered)).StatusCode);
        // The only user is unchanged after the refused callback.
        Assert.Equal(login.Expire, (await Setup.AdminGet(w.Plane, "/admin/users"))[0].GetProperty("expire").GetInt64());

        // The same signed callback is sent twice; both answer OK.
        Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(w.Notify(no, "4200-1"))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(w.Notify(no, "4200-1"))).StatusCode);
        // The trial plan raises the expiry only once, by 86400 seconds.
        Assert.Equal(login.Expire + 86400, (await Setup.AdminGet(w.Plane, "/admin/users"))[0].GetProperty("expire").GetInt64());
        Assert.Equal("paid", (await http.GetFromJsonAsync<JsonElement>($"/api/payment/status/{no}")).GetProperty("status").GetString());
    }

    [Fact]
    public async Task Notify_UnderThePlatformCertificatesSerial_IsAcceptedAndDeliversTheOrder()
    {
        await using var w = await PayWorld.StartAsync();
        var login = await w.Account("certified");
        using var http = w.Plane.Http();
        var no = (await w.Order(login, "trial")).GetProperty("order_no").GetString()!;

        // The platform certificate's serial is sent instead of the default one, and it is also
        // accepted.
        Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(w.Notify(no, "4200-2", PayWorld.PlatformSerial))).StatusCode);
        Assert.Equal(login.Expire + 86400, (await Setup.AdminGet(w.Plane, "/admin/users"))[0].GetProperty("expire").GetInt64());
    }

    [Fact]
    public async Task WebFlow_CreateThenQrPngThenOrderStatus()
    {
        await using var w = await PayWorld.StartAsync();
        var login = await w.Account("webuser");
        using var http = w.Plane.Http();
        var products = await http.GetFromJsonAsync<JsonElement>("/api/pay/products");
        // Products are listed as id:days:cents in this order.
        Assert.Equal(["trial:1:990", "month:30:9900", "quarter:90:19900"], products.EnumerateArray()
            .Select(e => $"{e.GetProperty("id").GetString()}:{e.GetProperty("days").GetInt32()}:{e.GetProperty("cents").GetInt64()}"));

        var created = await (await http.PostAsJsonAsync("/api/pay/create", new { product = "quarter", token = login.Token }))
            .Content.ReadFromJsonAsync<JsonElement>();
        // The qr value is fetched relative to the plane's base address.
        Assert.False(created.GetProperty("manual").GetBoolean());
        var qr = await http.GetAsync(created.GetProperty("qr").GetString());
        Assert.Equal("image/png", qr.Content.Headers.ContentType!.MediaType);
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, (await qr.Content.ReadAsByteArrayAsync())[..4]);
        var no = created.GetProperty("orderNo").GetString();
        var status = await http.GetFromJsonAsync<JsonElement>($"/api/pay/order/{no}");
        Assert.Equal("pending", status.GetProperty("status").GetString());
        // The quarter plan is 19900 cents, shown as "199.00".
        Assert.Equal("199.00", status.GetProperty("amount").GetString());
        // A bad token gets 401 when creating an order.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsJsonAsync("/api/pay/create", new { product = "month", token = "bad" })).StatusCode);
    }
}
