/*
 * Signs and sends WeChat Pay APIv3 requests for Native QR payments, and checks and decrypts what
 * WeChat sends back. The constructor reads environment variables and PEM files, and sets Enabled,
 * which gates order creation, order query and certificate refresh. Every outgoing call goes
 * through CallAsync, which attaches an Authorization header built by Sign with the merchant
 * private key. Platform certificate keys sit in a static cache shared by all instances.
 * VerifyNotify can only accept a serial that does not start with PUB_KEY_ID after
 * RefreshPlatformKeysAsync has stored that serial.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace GarlaTix.ControlPlane;

// 微信支付 v3（Native 扫码）：请求签名 / 平台证书验签 / AES-GCM 解密。
public sealed class WxPay {
    private readonly string _mchId, _appId, _serial, _apiV3Key, _notifyUrl, _base;
    private readonly RSA? _key;        // 商户私钥（签请求）
    private readonly RSA? _wxPublicKey; // 微信支付公钥（验签一类回调）
    public bool Enabled { get; }
    public string Status { get; }

    public WxPay() {
        _mchId = Env("WX_MCHID");
        _appId = Env("WX_APPID");
        _serial = Env("WX_SERIAL");
        _apiV3Key = Env("WX_API_V3_KEY");
        _notifyUrl = Env("WX_NOTIFY_URL");
        _base = Env("WX_API_BASE", "https://api.mch.weixin.qq.com").TrimEnd('/');
        // 公钥模式的验签公钥（与私钥一样从 PEM 文件读）
        string wx = Env("WX_PUBLIC_KEY_PATH");
        try { if (!string.IsNullOrWhiteSpace(wx) && File.Exists(wx)) { _wxPublicKey = RSA.Create(); _wxPublicKey.ImportFromPem(File.ReadAllText(wx)); } }
        catch (Exception e) { Status = "微信支付公钥加载失败：" + e.Message; }
        string keyPath = Env("WX_KEY_PATH");
        try { if (!string.IsNullOrWhiteSpace(keyPath) && File.Exists(keyPath)) { _key = RSA.Create(); _key.ImportFromPem(File.ReadAllText(keyPath)); } }
        catch (Exception e) { Status = "私钥加载失败：" + e.Message; }
        var miss = new List<string>();
        if (_mchId.Length == 0) miss.Add("WX_MCHID");
        if (_appId.Length == 0) miss.Add("WX_APPID");
        if (_serial.Length == 0) miss.Add("WX_SERIAL");
        if (_apiV3Key.Length != 32) miss.Add("WX_API_V3_KEY(需32位)");
        if (_wxPublicKey == null) miss.Add("WX_PUBLIC_KEY_PATH");
        if (_key == null) miss.Add("WX_KEY_PATH");
        // Enabled needs all six checks to pass: four non-empty settings, an APIv3 key of exactly
        // 32 characters, and both PEM keys loaded.
        Enabled = miss.Count == 0;
        Status = Enabled ? "已配置" : "未配置：" + string.Join(", ", miss);
    }

    /// <summary>
    /// Values are trimmed. An unset variable gives the fallback, but one set to only whitespace
    /// gives "", so the fallback is not used.
    /// </summary>
    static string Env(string name, string fallback = "") => Environment.GetEnvironmentVariable(name)?.Trim() ?? fallback;

    string Sign(string message) => _key == null ? throw new InvalidOperationException("商户私钥未加载")
        : Convert.ToBase64String(_key.SignData(Encoding.UTF8.GetBytes(message), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

    // 按 APIv3 规范拼 Authorization 头：mchid / nonce_str / 时间戳 / Base64 签名 / 证书序列号
    string Authorization(string method, string path, string body) {
        string ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        string nonce = Guid.NewGuid().ToString("N");
        // Each part ends with a newline. For a GET, the body is "", so the message ends in two
        // newlines.
        string message = method + "\n" + path + "\n" + ts + "\n" + nonce + "\n" + body + "\n";
        string signature = Sign(message);
        return $"WECHATPAY2-SHA256-RSA2048 mchid=\"{_mchId}\",nonce_str=\"{nonce}\",signature=\"{signature}\",timestamp=\"{ts}\",serial_no=\"{_serial}\"";
    }

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    async Task<(bool ok, string body, string msg)> CallAsync(HttpMethod method, string pathWithQuery, string? payload) {
        try {
            string json = payload ?? "";
            // The path string passed in, including any query, is both appended to the base and
            // signed. The signed path therefore matches the requested one exactly.
            var req = new HttpRequestMessage(method, _base + pathWithQuery);
            if (payload != null) req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            // The header value is added without the typed header parser's validation.
            req.Headers.TryAddWithoutValidation("Authorization", Authorization(method.Method, pathWithQuery, json));
            req.Headers.TryAddWithoutValidation("Accept", "application/json");
            using var resp = await Http.SendAsync(req);
            string body = await resp.Content.ReadAsStringAsync();
            // A non-2xx response still returns the body. The message carries the numeric status
            // code, for example "HTTP 400: {...}".
            return resp.IsSuccessStatusCode ? (true, body, "") : (false, body, $"HTTP {(int)resp.StatusCode}: {body}");
        } catch (Exception e) { return (false, "", e.Message); }
    }

    // Native 扫码下单：成功返回二维码链接 code_url。
    public async Task<(bool ok, string codeUrl, string msg)> CreateNativeAsync(string orderNo, string description, long amountFen, int expireMinutes = 15) {
        // When not configured, this returns the configuration status as the message and makes no
        // network call.
        if (!Enabled) return (false, "", Status);
        // 字段顺序：appid、mchid、description、out_trade_no、time_expire、notify_url、amount。
        var body = new { appid = _appId, mchid = _mchId, description, out_trade_no = orderNo, time_expire = DateTimeOffset.Now.AddMinutes(expireMinutes).ToString("yyyy-MM-ddTHH:mm:sszzz"), notify_url = _notifyUrl, amount = new { total = amountFen, currency = "CNY" } };
        var (ok, response, msg) = await CallAsync(HttpMethod.Post, "/v3/pay/transactions/native", JsonSerializer.Serialize(body));
        if (!ok) return (false, "", msg);
        // Success requires a non-empty code_url. A 2xx response without one still fails.
        try { using var d = JsonDocument.Parse(response); string code = d.RootElement.TryGetProperty("code_url", out var v) ? (v.GetString() ?? "") : ""; return code.Length > 0 ? (true, code, "") : (false, "", "响应缺少 code_url"); }
        catch (Exception e) { return (false, "", "解析失败：" + e.Message); }
    }

    // 查单：返回交易状态 trade_state（SUCCESS / USERPAYING / CLOSED …），ok 表示已支付成功。
    public async Task<(bool ok, string tradeState, string transactionId, string msg)> QueryAsync(string orderNo) {
        if (!Enabled) return (false, "", "", Status);
        // Only the order number is escaped. The mchid is appended as it stands.
        string path = "/v3/pay/transactions/out-trade-no/" + Uri.EscapeDataString(orderNo) + "?mchid=" + _mchId;
        var (ok, body, msg) = await CallAsync(HttpMethod.Get, path, null);
        if (!ok) return (false, "", "", msg);
        // ok is true only when trade_state is exactly SUCCESS. transactionId is "" when that field
        // is absent.
        try { using var d = JsonDocument.Parse(body); string state = d.RootElement.TryGetProperty("trade_state", out var v) ? (v.GetString() ?? "") : ""; string txId = d.RootElement.TryGetProperty("transaction_id", out var t) ? (t.GetString() ?? "") : ""; return (state == "SUCCESS", state, txId, ""); }
        catch (Exception e) { return (false, "", "", e.Message); }
    }

    // 拉取当前生效的微信支付平台证书并缓存（serial -> 公钥）。
    static readonly Dictionary<string, RSA> PlatformKeys = new();
    static DateTime _keysFetchedAt = DateTime.MinValue;

    private static RSA? PlatformKey(string serial) { lock (PlatformKeys) return PlatformKeys.TryGetValue(serial, out var k) ? k : null; }

    public async Task<bool> RefreshPlatformKeysAsync() {
        if (!Enabled) return false;
        // The cache is reused for 12 hours after a fetch, and only if it holds at least one key.
        // Otherwise the certificate list is fetched again.
        if (DateTime.UtcNow - _keysFetchedAt < TimeSpan.FromHours(12) && PlatformKeys.Count > 0) return true;
        var (ok, body, _) = await CallAsync(HttpMethod.Get, "/v3/certificates", null);
        if (!ok) return false;
        try {
            using var d = JsonDocument.Parse(body);
            if (!d.RootElement.TryGetProperty("data", out var data)) return false;
            foreach (var cert in data.EnumerateArray()) {
                string serial = cert.GetProperty("serial_no").GetString() ?? "";
                var enc = cert.GetProperty("encrypt_certificate");
                string ciphertext = enc.GetProperty("ciphertext").GetString() ?? "";
                string nonce = enc.GetProperty("nonce").GetString() ?? "";
                string ad = enc.GetProperty("associated_data").GetString() ?? "";
                // Each certificate PEM is decrypted with the APIv3 key. An entry that fails to
                // decrypt is skipped without failing the whole refresh.
                string? pem = AesGcmDecrypt(_apiV3Key, nonce, ciphertext, ad);
                if (pem == null) continue;
                var rsa = X509Certificate2.CreateFromPem(pem).GetRSAPublicKey()!;
                // Entries are written by serial, so a repeated serial replaces the earlier key.
                // Keys are never removed.
                lock (PlatformKeys) { PlatformKeys[serial] = rsa; }
            }
            // The fetch time is set only after the whole loop finishes. If an exception occurs
            // partway, false is returned, the earlier time is kept, and keys already stored stay
            // in the cache.
            _keysFetchedAt = DateTime.UtcNow;
            return PlatformKeys.Count > 0;
        } catch { return false; }
    }

    // 验证回调签名：serial 若以 PUB_KEY_ID 开头（公钥模式）用配置的微信支付公钥，否则查平台证书缓存。
    public bool VerifyNotify(string timestamp, string nonce, string body, string signature, string serial) {
        // If the serial starts with PUB_KEY_ID (case-insensitive), the configured public key is
        // used. Any other serial is looked up in the platform cache. An unknown serial gives null,
        // and the check fails.
        RSA? key = serial.StartsWith("PUB_KEY_ID", StringComparison.OrdinalIgnoreCase) ? _wxPublicKey : PlatformKey(serial);
        if (key == null) return false;
        string message = timestamp + "\n" + nonce + "\n" + body + "\n";
        // Bad Base64 in the signature or a verification error returns false rather than throwing.
        try { return key.VerifyData(Encoding.UTF8.GetBytes(message), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); } catch { return false; }
    }

    // 解密回调资源（用 APIv3 密钥走 AES-GCM）。
    public string? DecryptResource(string ciphertext, string nonce, string associatedData) => AesGcmDecrypt(_apiV3Key, nonce, ciphertext, associatedData);

    static string? AesGcmDecrypt(string key32, string nonce, string ciphertextB64, string aad) {
        // Each character is turned into UTF-8 bytes. A 32-character ASCII key gives 32 bytes,
        // which is the AES-256 key size.
        if (key32.Length != 32) return null;
        try {
            var key = Encoding.UTF8.GetBytes(key32);
            byte[] all = Convert.FromBase64String(ciphertextB64);
            var nonceBytes = Encoding.UTF8.GetBytes(nonce);
            // The last 16 bytes of the decoded data are the GCM tag, and the rest is ciphertext.
            // For example, 116 decoded bytes split into 100 ciphertext bytes and a 16-byte tag.
            // Input shorter than 16 bytes throws and returns null.
            byte[] cipher = all[..^16], tag = all[^16..], plain = new byte[cipher.Length];
            using var aes = new AesGcm(key, 16);
            // A tag mismatch, wrong associated data or a nonce length that AesGcm rejects throws,
            // and the catch turns it into null.
            aes.Decrypt(nonceBytes, cipher, tag, plain, Encoding.UTF8.GetBytes(aad));
            return Encoding.UTF8.GetString(plain);
        } catch { return null; }
    }
}
