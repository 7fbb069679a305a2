/*
 * Exercises the control plane's startup behaviour and the GarlaTix.Admin command-line tool run
 * against it. ControlPlaneStartTests each start their own Plane to check TLS health, generation of
 * a random secret key, and data surviving a restart. AdminToolTests share one Plane through
 * PlaneFixture, so each of those tests uses its own names, prefixes and ids to avoid clashing with
 * rows left behind by the others. The CLI runs in-process through Cli.Admin; its exit code and
 * printed output are checked and then cross-checked against the admin HTTP API through Get and
 * Find. AdminUnbindTests uses a fresh Plane because it depends on an online node and on machine
 * bindings.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using GarlaTix.Shared;
using Xunit;

namespace GarlaTix.Tests;

/// <summary>
/// xUnit builds one instance per test class that requests it; the Plane is started before that
/// class's first test and disposed after its last, and it stays null until InitializeAsync has run.
/// </summary>
public sealed class PlaneFixture : IAsyncLifetime
{
    public Plane Plane { get; private set; } = null!;
    public async Task InitializeAsync() => Plane = await Plane.StartAsync();
    public async Task DisposeAsync() => await Plane.DisposeAsync();
}

public class ControlPlaneStartTests
{
    [Fact]
    public async Task Health_AnswersOnPlainHttpAndOnHttpsWithTheConfiguredCertificate()
    {
        // The certificate and key are written as PEM files in a new temp directory and passed by
        // path in the TLS variables, which Plane.StartAsync sets only while the host is being
        // built.
        var dir = Directory.CreateTempSubdirectory().FullName;
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        req.CertificateExtensions.Add(san.Build());
        // The validity period starts a day in the past so the certificate is already valid when
        // the plane loads it, and it lasts 90 days.
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(90));
        File.WriteAllText(Path.Combine(dir, "c.pem"), cert.ExportCertificatePem());
        File.WriteAllText(Path.Combine(dir, "k.pem"), rsa.ExportPkcs8PrivateKeyPem());
        await using var plane = await Plane.StartAsync(env: new()
        {
            ["GARLATIX_TLS_CERT"] = Path.Combine(dir, "c.pem"), ["GARLATIX_TLS_KEY"] = Path.Combine(dir, "k.pem"),
        });

        using var http = plane.Http();
        var plain = await http.GetFromJsonAsync<JsonElement>("/api/health");
        // The health answer over plain HTTP reports tls as true, so the plane reports that it
        // loaded the certificate even on the non-TLS port.
        Assert.True(plain.GetProperty("tls").GetBoolean());

        using var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, c, _, _) => c!.Thumbprint == cert.Thumbprint,
        };
        using var https = new HttpClient(handler);
        // TlsPort is the HTTPS port, while Plane's plain Url uses TlsPort + 1.
        var tls = await https.GetFromJsonAsync<JsonElement>($"https://localhost:{plane.TlsPort}/api/health");
        Assert.True(tls.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task Start_WithoutSecretOrCertificate_WritesARandomSecretKey_AndOpensNoHttpsPort()
    {
        // secret.key sits next to the test binaries; deleting it first means the plane must write
        // a new one, and the finally block removes it again so it does not outlive the test.
        var secretFile = Path.Combine(AppContext.BaseDirectory, "secret.key");
        File.Delete(secretFile);
        try
        {
            // Mapping the secret variable to null overrides the Secret that StartAsync would
            // otherwise set, so the plane starts with no secret configured.
            await using var plane = await Plane.StartAsync(env: new() { ["NETLINK_HMAC_SECRET"] = null });
            var written = File.ReadAllText(secretFile).Trim();
            // A key derived from the built-in default secret is refused, which shows that admin
            // keys are checked against the newly written secret rather than the default.
            using var demoKeyed = plane.Http(SharedKey.Derive(NetworkSettings.DefaultHmacSecret, "admin-plane"));
            Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await demoKeyed.GetAsync("/admin/users")).StatusCode);
            // Deriving a key from the file's trimmed contents under the admin-plane label
            // reproduces the key the plane accepts.
            using var keyed = plane.Http(SharedKey.Derive(written, "admin-plane"));
            (await keyed.GetAsync("/admin/users")).EnsureSuccessStatusCode();

            using var tcp = new System.Net.Sockets.TcpClient();
            // With no certificate configured, nothing listens on TlsPort, so the TCP connect
            // fails.
            await Assert.ThrowsAsync<System.Net.Sockets.SocketException>(() => tcp.ConnectAsync("127.0.0.1", plane.TlsPort));
        }
        finally { File.Delete(secretFile); }
    }

    [Fact]
    public async Task Data_SurvivesARestartOfTheControlPlane()
    {
        string db;
        // The first plane is fully disposed at the end of this block, before the second one opens
        // the same database file.
        await using (var first = await Plane.StartAsync())
        {
            db = first.Db;
            await Cli.Admin(first, "user", "add", "--name", "keeper", "--pass", "secret1");
            await Cli.Admin(first, "cidr", "publish", "--cidr", "203.0.113.0/24");
        }
        // Passing db reopens the same file on newly chosen ports, so only stored data can carry
        // the account and the CIDR list across.
        await using var second = await Plane.StartAsync(db);
        Assert.Contains("keeper", (await Cli.Admin(second, "user", "list")).Output);
        Assert.Contains("203.0.113.0/24", (await Cli.Admin(second, "cidr", "show")).Output);
    }
}

public class AdminToolTests(PlaneFixture fx) : IClassFixture<PlaneFixture>
{
    /// <summary>
    /// Every test in this class sees the same plane, so data added by one test stays visible to the
    /// others.
    /// </summary>
    private Plane P => fx.Plane;

    /// <summary>
    /// Get sends the admin key and parses the body as JSON; the list endpoints used with Find
    /// return arrays.
    /// </summary>
    private async Task<JsonElement> Get(string path) => await P.Http(Plane.AdminKey).GetFromJsonAsync<JsonElement>(path);

    /// <summary>
    /// Find returns the first element whose string field equals value, or null when none matches;
    /// casting to the nullable type is what lets FirstOrDefault return null instead of a default
    /// JsonElement.
    /// </summary>
    private async Task<JsonElement?> Find(string path, string field, string value) =>
        (await Get(path)).EnumerateArray().Cast<JsonElement?>().FirstOrDefault(e => e!.Value.GetProperty(field).GetString() == value);

    /// <summary>
    /// Expiry checks compare against Now with a 60-second margin either way, to absorb the time
    /// between the CLI call and the check.
    /// </summary>
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    [Fact]
    public async Task UserAdd_CreatesTheAccountWithItsDays()
    {
        var (code, output) = await Cli.Admin(P, "user", "add", "--name", "u-add", "--pass", "secret1", "--days", "10");
        Assert.Equal(0, code);
        Assert.Contains("\"ok\":true", output);
        var u = await Find("/admin/users", "username", "u-add");
        // 10 days is 864000 seconds, so expire − Now must fall within 863940..864060.
        Assert.InRange(u!.Value.GetProperty("expire").GetInt64() - Now, 10 * 86400 - 60, 10 * 86400 + 60);
    }

    [Fact]
    public async Task UserList_PrintsEveryAccount()
    {
        await Cli.Admin(P, "user", "add", "--name", "u-list", "--pass", "secret1", "--tun", "10.66.0.77");
        var (code, output) = await Cli.Admin(P, "user", "list");
        Assert.Equal(0, code);
        // Each list row holds the username, the expiry as yyyy-MM-dd HH:mm, the node and the
        // tunnel address; the pattern expects node-1 for an account created without a node option.
        Assert.Matches(@"u-list\s+\d{4}-\d\d-\d\d \d\d:\d\d\s+node-1\s+10\.66\.0\.77", output);
    }

    [Fact]
    public async Task UserDays_MovesTheExpiry()
    {
        await Cli.Admin(P, "user", "add", "--name", "u-days", "--pass", "secret1", "--days", "5");
        var before = (await Find("/admin/users", "username", "u-days"))!.Value.GetProperty("expire").GetInt64();
        // The expiry moves by exactly 604800 seconds, so user days adds to the existing expiry
        // rather than counting from the current time.
        var (_, output) = await Cli.Admin(P, "user", "days", "u-days", "7");
        Assert.Contains("\"ok\":true", output);
        var after = (await Find("/admin/users", "username", "u-days"))!.Value.GetProperty("expire").GetInt64();
        Assert.Equal(7 * 86400, after - before);
        // An unknown user is reported as ok:false in the printed output.
        Assert.Contains("\"ok\":false", (await Cli.Admin(P, "user", "days", "nobody", "7")).Output);
    }

    [Fact]
    public async Task UserDel_RemovesTheAccount()
    {
        await Cli.Admin(P, "user", "add", "--name", "u-del", "--pass", "secret1");
        Assert.Contains("\"ok\":true", (await Cli.Admin(P, "user", "del", "u-del")).Output);
        Assert.Null(await Find("/admin/users", "username", "u-del"));
        // A second delete of the same name reports ok:false because the account no longer exists.
        Assert.Contains("\"ok\":false", (await Cli.Admin(P, "user", "del", "u-del")).Output);
    }

    [Fact]
    public async Task CardNew_StoresTheExpiryGivenByDays()
    {
        var (code, output) = await Cli.Admin(P, "card", "new", "--count", "2", "--days", "3", "--prefix", "T-NEW", "--tun-start", "10.66.0.200");
        Assert.Equal(0, code);
        // Each output line is the card, a tab, then its tunnel address, and later columns are
        // ignored.
        var cards = output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split('\t')).ToArray();
        Assert.Equal(2, cards.Length);
        Assert.Equal("10.66.0.201", cards[1][1]);
        var c = await Find("/admin/cards", "card", cards[0][0]);
        Assert.InRange(c!.Value.GetProperty("expire").GetInt64() - Now, 3 * 86400 - 60, 3 * 86400 + 60);
    }

    [Fact]
    public async Task CardList_PrintsEveryCard()
    {
        // Without --count, one line is printed, and the text before its first tab is the new card.
        var card = (await Cli.Admin(P, "card", "new", "--prefix", "T-LIST", "--note", "vip")).Output.Split('\t')[0];
        var (code, output) = await Cli.Admin(P, "card", "list");
        Assert.Equal(0, code);
        // After the card the row shows the expiry, the node, the tunnel address, a True flag and
        // the note vip.
        Assert.Matches(card + @"\s+\d{4}-\d\d-\d\d \d\d:\d\d\s+node-1\s+10\.66\.0\.\d+\s+True\s+vip", output);
    }

    [Fact]
    public async Task CardDel_RemovesTheCard()
    {
        var card = (await Cli.Admin(P, "card", "new", "--prefix", "T-DEL")).Output.Split('\t')[0];
        Assert.Contains("\"ok\":true", (await Cli.Admin(P, "card", "del", card)).Output);
        Assert.Null(await Find("/admin/cards", "card", card));
    }

    [Fact]
    public async Task NodeAdd_RegistersTheNode()
    {
        var (_, output) = await Cli.Admin(P, "node", "add", "--id", "n-add", "--endpoint", "127.0.0.1:51999", "--region", "东区");
        Assert.Contains("\"ok\":true", output);
        var n = await Find("/admin/nodes", "id", "n-add");
        Assert.Equal("127.0.0.1:51999", n!.Value.GetProperty("endpoint").GetString());
        Assert.Equal("东区", n.Value.GetProperty("region").GetString());
    }

    [Fact]
    public async Task NodeList_PrintsEveryNode()
    {
        await Cli.Admin(P, "node", "add", "--id", "n-list", "--endpoint", "127.0.0.1:51998");
        var (code, output) = await Cli.Admin(P, "node", "list");
        Assert.Equal(0, code);
        // A node that has never sent a heartbeat is listed as False, 0 and -.
        Assert.Matches(@"n-list\s+127\.0\.0\.1:51998\s+False\s+0\s+-", output);
    }

    [Fact]
    public async Task CidrPublish_FromTheCidrOption_StoresANewVersion()
    {
        // Empty entries between commas are dropped, so two CIDRs are counted and stored in the
        // order given.
        var (code, output) = await Cli.Admin(P, "cidr", "publish", "--cidr", "203.0.113.0/24,,198.51.100.0/24");
        Assert.Equal(0, code);
        Assert.Contains("\"count\":2", output);
        var v = await P.Http().GetFromJsonAsync<JsonElement>("/api/cidr");
        // /api/cidr is read without a key and serves the newest published list.
        Assert.Equal(["203.0.113.0/24", "198.51.100.0/24"], v.GetProperty("cidrs").EnumerateArray().Select(e => e.GetString()));
    }

    [Fact]
    public async Task CidrPublish_FromAFile_SkipsCommentsAndBlankLines()
    {
        var file = Path.GetTempFileName();
        File.WriteAllLines(file, ["# games", "", "  192.0.2.0/24  ", "#x", "198.18.0.0/15"]);
        var (_, output) = await Cli.Admin(P, "cidr", "publish", "--file", file, "--cidr", "10.0.0.0/8");
        Assert.Contains("\"count\":2", output);
        var v = await P.Http().GetFromJsonAsync<JsonElement>("/api/cidr");
        Assert.Equal(["192.0.2.0/24", "198.18.0.0/15"], v.GetProperty("cidrs").EnumerateArray().Select(e => e.GetString()));
        // A list that ends up empty after blank entries are dropped makes the CLI exit with 1.
        Assert.Equal(1, (await Cli.Admin(P, "cidr", "publish", "--cidr", ",")).Code);
    }

    [Fact]
    public async Task CidrShow_PrintsTheNewestVersionWithItsMd5()
    {
        await Cli.Admin(P, "cidr", "publish", "--cidr", "100.64.0.0/10");
        var (code, output) = await Cli.Admin(P, "cidr", "show");
        Assert.Equal(0, code);
        // The expected md5 is the lowercase hex digest of the UTF-8 text of the single CIDR; the
        // anchored pattern requires exactly v<number>, two spaces, md5=<hash>, then the CIDR.
        var md5 = Convert.ToHexString(MD5.HashData("100.64.0.0/10"u8.ToArray())).ToLowerInvariant();
        Assert.Matches(@"^v\d+  md5=" + md5 + @"\s+100\.64\.0\.0/10\s*$", output);
    }

    [Fact]
    public async Task Help_PrintsUsageWithoutCallingTheServer()
    {
        // No --server or --key is passed, so exit code 0 shows that --help is answered before any
        // server call.
        var (code, output) = await Cli.RunAsync(GarlaTix.Admin.AdminCli.RunAsync, "--help");
        Assert.Equal(0, code);
        Assert.Contains("cidr publish --file cidrs.txt", output);
    }

    [Fact]
    public async Task UnknownCommand_PrintsHelpAndExitsOne()
    {
        // Unknown commands exit with 1, which is distinct from the 2 used below for a server
        // refusal.
        var (code, output) = await Cli.Admin(P, "frobnicate");
        Assert.Equal(1, code);
        Assert.Contains("未知命令: frobnicate", output);
    }

    [Fact]
    public async Task WrongKey_IsRefusedWith401()
    {
        // A rejected key makes the CLI exit with 2 and print the HTTP status.
        var (code, output) = await Cli.RunAsync(GarlaTix.Admin.AdminCli.RunAsync, "--server", P.Url, "--key", "wrong", "user", "list");
        Assert.Equal(2, code);
        Assert.Contains("401", output);
        // The node-plane key comes from the same secret under a different label, and admin routes
        // still refuse it.
        using var nodeKeyed = P.Http(Plane.NodeKey);
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await nodeKeyed.GetAsync("/admin/users")).StatusCode);
    }
}

public class AdminUnbindTests
{
    [Fact]
    public async Task UserUnbind_LetsAnotherMachineLogIn_AndTheFirstMachinesNextHeartbeatIsRefused()
    {
        await using var p = await Plane.StartAsync();
        await Setup.OnlineNode(p);
        await Cli.Admin(p, "user", "add", "--name", "u-unbind", "--pass", "secret1");
        using var http = p.Http();
        // The first login binds the account to a machine, and a login from machine-B is then
        // refused with 403.
        var login = await (await Setup.Login(p, "u-unbind", "secret1")).Content.ReadFromJsonAsync<GarlaTix.Shared.LoginResponse>();
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, (await Setup.Login(p, "u-unbind", "secret1", "machine-B")).StatusCode);

        var (code, output) = await Cli.Admin(p, "user", "unbind", "u-unbind");
        Assert.Equal(0, code);
        Assert.Contains("\"ok\":true", output);
        // After unbind, the name machine-A no longer appears in the user list.
        Assert.DoesNotContain("machine-A", (await Cli.Admin(p, "user", "list")).Output);
        (await Setup.Login(p, "u-unbind", "secret1", "machine-B")).EnsureSuccessStatusCode();
        // The first machine's old token is still sent, but its heartbeat is refused with the
        // bound-to-another-machine reason because the account now belongs to machine-B.
        var hb = await (await http.PostAsJsonAsync("/api/heartbeat", new GarlaTix.Shared.HeartbeatRequest(login!.Token, 0)))
            .Content.ReadFromJsonAsync<GarlaTix.Shared.HeartbeatResponse>();
        Assert.False(hb!.Ok);
        Assert.Equal("已绑定其他机器", hb.Reason);
    }
}
