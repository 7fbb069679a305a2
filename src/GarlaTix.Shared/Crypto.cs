/*
 * Provides the shared cryptographic building blocks: a base64url codec, HMAC-SHA256 tokens with an
 * optional expiry, HKDF-SHA256, AES-GCM wrappers and an ECDH P-256 key pair that exchanges 65-byte
 * uncompressed points. The pieces can be chained: EcdhPair.DeriveShared turns the peer's PublicKey
 * into shared secret bytes, Hkdf stretches them into a 32-byte key (its default length), and that
 * key feeds AesGcmEncrypt and AesGcmDecrypt. Tokens are signed over the base64url text of the
 * payload, so verification checks the MAC before any decoding or parsing happens.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GarlaTix.Shared;

/// <summary>
/// 密码学与令牌工具（服务端与客户端共享，保证实现一致）。
/// 约定：
///   密钥交换：ECDH P-256；
///   转码：X9.63 未压缩点（65 字节，0x04||X||Y）；
///   密钥派生：HKDF-SHA256；
///   加密：AES-256-GCM（16 字节标签）；
///   令牌：v1.&lt;base64url(json)&gt;.&lt;base64url(hmac-sha256)&gt;
/// </summary>
public static class Crypto
{
    /// <summary>
    /// Standard base64 with the padding stripped and '+' and '/' swapped for '-' and '_'. For
    /// example, the bytes FB FF encode to "+/8=", which becomes "-_8".
    /// </summary>
    public static string B64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromB64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Padding is restored from the length mod 4: a remainder of 2 needs "==", 3 needs "=" and
        // 0 needs none. B64Url never yields a remainder of 1, and Convert.FromBase64String throws
        // FormatException on such input.
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }

    public static byte[] HmacSha256(byte[] key, string text) =>
        HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Arrays of different lengths give false at once; for equal lengths, the comparison time does
    /// not depend on where the bytes differ.
    /// </summary>
    public static bool FixedTimeEquals(byte[] a, byte[] b) =>
        a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);

    // ---- 令牌 ----

    public static string SignToken(string payloadJson, byte[] key)
    {
        var p = B64Url(Encoding.UTF8.GetBytes(payloadJson));
        // The MAC covers the base64url payload string, not the raw JSON, so VerifyToken can check
        // it against parts[1] exactly as received.
        var sig = B64Url(HmacSha256(key, p));
        return "v1." + p + "." + sig;
    }

    /// <summary>校验令牌签名，返回内嵌的 JSON；签名错误返回 null。</summary>
    public static string? VerifyToken(string token, byte[] key)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        var parts = token.Split('.');
        // Base64url output never contains '.', so a well-formed token splits into exactly three
        // parts.
        if (parts.Length != 3 || parts[0] != "v1") return null;
        // The MAC is checked before the payload is decoded, so unsigned content never reaches the
        // UTF-8 decoder or the JSON parser.
        var expect = HmacSha256(key, parts[1]);
        byte[] got;
        try { got = FromB64Url(parts[2]); }
        catch { return null; }
        if (!FixedTimeEquals(expect, got)) return null;
        string json;
        try { json = Encoding.UTF8.GetString(FromB64Url(parts[1])); }
        catch { return null; }
        try
        {
            using var doc = JsonDocument.Parse(json);
            // "e" is read as Unix seconds, and the token is rejected only once e + 60 is earlier
            // than now. For example, e = 1000 still passes at 1060 but fails at 1061. A payload
            // with no numeric "e" never expires here. A non-integer such as 1.5 makes GetInt64
            // throw, and the catch turns that into null.
            if (doc.RootElement.TryGetProperty("e", out var e) &&
                e.ValueKind == JsonValueKind.Number &&
                e.GetInt64() + 60 < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return null; // 已过期（允许 60s 时钟偏差）
        }
        catch { return null; }
        return json;
    }

    // ---- 密钥派生 ----

    public static byte[] Hkdf(byte[] ikm, byte[] salt, string info, int length = 32)
    {
        // Extract step: PRK = HMAC(salt, ikm).
        var prk = HMACSHA256.HashData(salt, ikm);
        var infoBytes = Encoding.UTF8.GetBytes(info);
        var okm = new byte[length];
        var t = Array.Empty<byte>();
        var done = 0;
        byte counter = 1;
        while (done < length)
        {
            // Expand step: T(i) = HMAC(PRK, T(i-1) || info || i), where T(0) is empty and i starts
            // at 1.
            var block = new byte[t.Length + infoBytes.Length + 1];
            Buffer.BlockCopy(t, 0, block, 0, t.Length);
            Buffer.BlockCopy(infoBytes, 0, block, t.Length, infoBytes.Length);
            block[^1] = counter;
            t = HMACSHA256.HashData(prk, block);
            // For length 40, block 1 supplies 32 bytes and block 2 supplies the remaining 8, which
            // ends the loop with done = 40.
            var take = Math.Min(t.Length, length - done);
            Buffer.BlockCopy(t, 0, okm, done, take);
            done += take;
            counter++;
        }
        return okm;
    }

    // ---- AES-256-GCM ----

    public static (byte[] Ciphertext, byte[] Tag) AesGcmEncrypt(byte[] key, byte[] nonce, byte[] plaintext, byte[]? aad = null)
    {
        // GCM adds no padding, so the ciphertext is exactly as long as the plaintext. The fixed
        // 16-byte tag must be stored and passed to AesGcmDecrypt.
        var ct = new byte[plaintext.Length];
        var tag = new byte[16];
        using var gcm = new AesGcm(key, 16);
        gcm.Encrypt(nonce, plaintext, ct, tag, aad);
        return (ct, tag);
    }

    /// <summary>解密失败（标签校验不过）返回 null。</summary>
    public static byte[]? AesGcmDecrypt(byte[] key, byte[] nonce, byte[] cipher, byte[] tag, byte[]? aad = null)
    {
        // Only a CryptographicException, such as a failed tag check, becomes null. Other exception
        // types reach the caller.
        var pt = new byte[cipher.Length];
        try
        {
            using var gcm = new AesGcm(key, 16);
            gcm.Decrypt(nonce, cipher, tag, pt, aad);
            return pt;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    public static byte[] RandomBytes(int n)
    {
        var b = new byte[n];
        // Filled from the OS cryptographic random generator.
        RandomNumberGenerator.Fill(b);
        return b;
    }
}

/// <summary>ECDH P-256 密钥对；PublicKey 为 X9.63 未压缩格式。</summary>
public sealed class EcdhPair : IDisposable
{
    private readonly ECDiffieHellman _dh;

    public EcdhPair()
    {
        _dh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
    }

    public byte[] PublicKey
    {
        get
        {
            // ExportParameters(false) exports only the public point Q, never the private scalar.
            var q = _dh.ExportParameters(false).Q;
            // 0x04 || X || Y makes 1 + 32 + 32 = 65 bytes, since P-256 coordinates are 32 bytes
            // each.
            var x9 = new byte[65];
            x9[0] = 0x04;
            Buffer.BlockCopy(q.X!, 0, x9, 1, 32);
            Buffer.BlockCopy(q.Y!, 0, x9, 33, 32);
            return x9;
        }
    }

    /// <summary>与对端公钥计算共享密钥。</summary>
    public byte[] DeriveShared(byte[] peerPoint)
    {
        // Only the 65-byte uncompressed form is accepted, the same layout that PublicKey produces.
        if (peerPoint is null || peerPoint.Length != 65 || peerPoint[0] != 0x04)
            throw new ArgumentException("对端公钥格式错误");
        var x = new byte[32];
        var y = new byte[32];
        Buffer.BlockCopy(peerPoint, 1, x, 0, 32);
        Buffer.BlockCopy(peerPoint, 33, y, 0, 32);
        using var other = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = x, Y = y },
        });
        // DeriveKeyMaterial hashes the raw ECDH secret with SHA-256, so both sides get the same 32
        // bytes.
        return _dh.DeriveKeyMaterial(other.PublicKey);
    }

    public void Dispose() => _dh.Dispose();
}
