/*
 * Helper members of the control-plane host: certificate name lookup and host matching, shared-key
 * and path-setting resolution, the embedded admin page, client address and machine-id formatting,
 * and node liveness. Secrets are looked up in a fixed order, and the source that wins is copied to
 * a shared file under the common application data folder, so a later run finds the same value
 * without the original source. Persistence writes swallow errors, so a read-only disk still
 * resolves a value but does not store it.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Hosting;
using GarlaTix.Shared;
using QRCoder;

namespace GarlaTix.ControlPlane;

public static partial class ControlPlaneHost
{
    /// <summary>从证书取第一个 SAN DNS;没有 SAN 则退回 Subject CN。</summary>
    private static string FirstDnsName(X509Certificate2 cert)
    {
        // Returns on the first DNS name, which stops the lazy enumeration; only a certificate with
        // no SAN DNS entry falls back to the subject's simple name.
        foreach (var n in DnsNames(cert)) return n;
        return cert.GetNameInfo(X509NameType.SimpleName, false);
    }

    /// <summary>枚举证书全部 SAN DNS。</summary>
    private static IEnumerable<string> DnsNames(X509Certificate2 cert)
    {
        // Yields from every Subject Alternative Name extension in order, so a certificate carrying
        // several contributes all their DNS names.
        foreach (var ext in cert.Extensions)
        {
            if (ext is X509SubjectAlternativeNameExtension san)
                foreach (var d in san.EnumerateDnsNames()) yield return d;
        }
    }

    private static bool CertMatchesHost(X509Certificate2 cert, string host)
    {
        foreach (var n in DnsNames(cert))
        {
            if (string.Equals(n, host, StringComparison.OrdinalIgnoreCase)) return true;
            // A wildcard such as "*.example.com" keeps ".example.com" and accepts any host ending
            // with it, e.g. "api.example.com" and also "a.b.example.com"; "example.com" itself
            // fails for lack of the leading dot.
            if (n.StartsWith("*.", StringComparison.Ordinal) &&
                host.EndsWith(n[1..], StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    // ── secret resolution ───────────────────────────────────────────────────
    /// <summary>
    /// 解析共享密钥(节点 RegisterKey / 客户端 ClientRegisterKey)。
    /// 优先级: 环境变量 &gt; 配置键 &gt; 已生成的共享文件(%ProgramData%\GarlaTix\&lt;file&gt;)
    /// &gt; 安装目录下的回退文件(&lt;file&gt;) &gt; 首次运行生成随机值并持久化为两份。
    /// </summary>
    private static string ResolveSecret(WebApplicationBuilder builder, string envName,
        string cfgKey, string fileName, int bytes)
    {
        // Environment and config values are trimmed and mirrored to the shared file, so later runs
        // find them after the variable or key is gone.
        var sharedPath = SharedKeyPath(fileName);
        var envVal = Environment.GetEnvironmentVariable(envName);
        if (!string.IsNullOrWhiteSpace(envVal))
        {
            PersistShared(sharedPath, envVal.Trim());
            return envVal.Trim();
        }

        var cfg = builder.Configuration[cfgKey];
        if (!string.IsNullOrWhiteSpace(cfg))
        {
            PersistShared(sharedPath, cfg.Trim());
            return cfg.Trim();
        }

        // A stored value shorter than 8 characters after trimming is ignored, and the search falls
        // through to the next source.
        if (File.Exists(sharedPath))
        {
            var sv = File.ReadAllText(sharedPath).Trim();
            if (sv.Length >= 8) return sv;
        }

        var filePath = Path.Combine(AppContext.BaseDirectory, fileName);
        if (File.Exists(filePath))
        {
            var fv = File.ReadAllText(filePath).Trim();
            if (fv.Length >= 8)
            {
                // A value found next to the executable is copied to the shared location, which is
                // read first on later runs.
                PersistShared(sharedPath, fv);
                return fv;
            }
        }

        // Each random byte becomes two hex characters, so bytes = 32 yields a 64-character
        // lowercase key, written to both the install directory and the shared path.
        var hex = Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
        try { File.WriteAllText(filePath, hex); } catch { /* 可写则持久化 */ }
        PersistShared(sharedPath, hex);
        return hex;
    }

    private static string SharedKeyPath(string fileName)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "GarlaTix", fileName);

    private static void PersistShared(string path, string value)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, value);
        }
        catch { }
    }

    /// <summary>读取嵌入的管理页面。</summary>
    private static IResult AdminPage()
    {
        // Looks up the exact manifest name "admin.html" in Store's assembly; if it is absent, the
        // result is a plain-text 500 instead of an exception.
        using var stream = typeof(Store).Assembly.GetManifestResourceStream("admin.html");
        if (stream is null) return Results.Text("admin page missing", "text/plain", Encoding.UTF8, statusCode: 500);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return Results.Text(reader.ReadToEnd(), "text/html; charset=utf-8");
    }

    /// <summary>
    /// 解析路径设置:环境变量优先;否则读取 JSON 文件中的字符串键,
    /// 相对路径按程序目录解析;都没有则返回空串。
    /// </summary>
    internal static string ResolvePathSetting(string envName, string jsonPath, string jsonKey)
    {
        var env = Environment.GetEnvironmentVariable(envName);
        // The environment value is returned as is, so a relative path here is not resolved against
        // the program directory.
        if (!string.IsNullOrWhiteSpace(env)) return env;
        try
        {
            // A missing file, unreadable or malformed JSON, or a missing or non-string key all end
            // in an empty string.
            if (!File.Exists(jsonPath)) return "";
            using var doc = JsonDocument.Parse(File.ReadAllText(jsonPath));
            if (doc.RootElement.TryGetProperty(jsonKey, out var v) && v.ValueKind == JsonValueKind.String)
            {
                var val = v.GetString() ?? "";
                return Path.IsPathRooted(val) ? val : Path.Combine(AppContext.BaseDirectory, val);
            }
        }
        catch { }
        return "";
    }

    internal static string ClientIp(HttpContext ctx)
    {
        if (ctx.Request.Headers.TryGetValue("X-Forwarded-For", out var x))
        {
            var f = x.ToString().Split(',')[0].Trim();
            if (f.Length > 0) return f;
        }
        if (ctx.Request.Headers.TryGetValue("X-Real-IP", out var xr) && xr.ToString().Length > 0)
            return xr.ToString();
        return ctx.Connection.RemoteIpAddress?.ToString() ?? "?";
    }

    internal static string RemoteAddress(HttpContext ctx)
    {
        return ClientIp(ctx);
    }

    internal static string MaskMachine(string machine)
    {
        if (string.IsNullOrWhiteSpace(machine)) return "";
        // Ids of 10 characters or fewer keep two leading characters, e.g. "ABCDEFGH" becomes
        // "AB****"; longer ones keep six leading and four trailing, e.g. "ABCDEFGHIJKLMN" becomes
        // "ABCDEF****KLMN".
        return machine.Length <= 10
            ? machine[..2] + "****"
            : machine[..6] + "****" + machine[^4..];
    }

    internal static bool IsNodeOnline(Store.NodeRow n)
    {
        if (!n.Online) return false;
        // A non-positive LastSeen counts as online while the flag is set; otherwise the node needs
        // a sighting under 120 seconds ago, so 119 passes and 120 fails.
        return n.LastSeen <= 0 || (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - n.LastSeen) < 120;
    }

    internal static IResult Unauthorized(HttpContext ctx)
    {
        // The context is unused, and every call returns the same 401 JSON body with ok false.
        return Results.Json(new { ok = false, error = "unauthorized" }, statusCode: 401);
    }

    public sealed record AdminCardRequest(string Card, long? Expire, int? MaxConc, string NodeId,
        string TunIp, string Note, bool? Enabled = null, string? Reason = null);

    public sealed record AdminNodeRequest(string Id, string Endpoint, string PubKey, string Region);

    public sealed record CidrPublishRequest(string[] Cidrs);

    public sealed record AdminUserRequest(string Username, string Password, long? Expire, int? Days,
        string NodeId, string TunIp, string Note);

    public sealed record AddDaysRequest(int Days);
}
