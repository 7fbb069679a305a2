/*
 * Drives an in-process control plane over HTTP to check the admin surface. It checks that the
 * admin page's HTML names every endpoint it calls, and that session login, logout and lockout
 * behave. It also checks that settings and game rules saved through admin routes come back on
 * public routes, and that client-version counts group accounts by the version they last reported.
 * Each test starts its own Plane, so the database and failed-login state never carry over from one
 * test to the next.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using GarlaTix.Shared;
using Xunit;

namespace GarlaTix.Tests;

public class AdminPageTests
{
    [Fact]
    public async Task AdminPage_IsServedWithTheCallsItMakes()
    {
        await using var p = await Plane.StartAsync();
        var r = await p.Http().GetAsync("/admin");
        Assert.Equal("text/html", r.Content.Headers.ContentType!.MediaType);
        var html = await r.Content.ReadAsStringAsync();
        // Each entry is matched as a literal substring, so quoted paths must appear in the HTML
        // with their quotes exactly as written; X-Admin-Session is unquoted, so any mention of the
        // header name counts.
        foreach (var call in new[] { "\"/admin/login\"", "\"/admin/logout\"", "\"/admin/me\"", "X-Admin-Session", "\"/admin/cards\"", "\"/admin/users\"",
                     "\"/days\"", "\"/unbind\"", "\"/admin/nodes\"", "\"/command\"", "\"/limit\"", "\"/admin/cidr\"", "\"/admin/sessions\"",
                     "\"/admin/client-versions\"", "\"/admin/relay\"", "\"/admin/settings\"", "\"/admin/games\"", "\"/api/games\"" })
            Assert.Contains(call, html);
    }

    [Fact]
    public async Task AdminLogin_OpensASession_RefusesAWrongPassword_LocksOutAfterFiveTries_AndLogoutEndsIt()
    {
        await using var p = await Plane.StartAsync();
        using var http = p.Http();
        // Login always sends the admin username and only varies the password; the raw response is
        // returned so both the status and the body can be checked.
        async Task<HttpResponseMessage> Login(string pass) => await http.PostAsJsonAsync("/admin/login", new { username = "admin", password = pass });
        // Me returns only the status of /admin/me, which serves as the probe for whether a session
        // token is still accepted.
        async Task<HttpStatusCode> Me(string token)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "/admin/me");
            req.Headers.Add("X-Admin-Session", token);
            return (await http.SendAsync(req)).StatusCode;
        }

        var token = (await (await Login(Plane.AdminPassword)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString()!;
        Assert.Equal(HttpStatusCode.OK, await Me(token));
        // The logout response itself is not checked; the 401 from /admin/me that follows is the
        // evidence that the session ended.
        using (var req = new HttpRequestMessage(HttpMethod.Post, "/admin/logout")) { req.Headers.Add("X-Admin-Session", token); await http.SendAsync(req); }
        Assert.Equal(HttpStatusCode.Unauthorized, await Me(token));

        // Five wrong passwords in a row each get 401 with the wrong-credentials message, which
        // brings the failure count up to the lockout threshold.
        for (var i = 0; i < 5; i++)
        {
            var wrong = await Login("wrong");
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
            Assert.Equal("账号或密码错误", (await wrong.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
        }
        // The correct password is now refused with 429, so the lockout holds even for the right
        // password once five failures have built up.
        var locked = await Login(Plane.AdminPassword);
        Assert.Equal(HttpStatusCode.TooManyRequests, locked.StatusCode);
        Assert.Contains("5 分钟后再试", (await locked.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
    }

    [Fact]
    public async Task SettingsAndGameRules_SavedByTheAdmin_AreServedPublicly()
    {
        await using var p = await Plane.StartAsync();
        // Admin routes here are authorized by the X-Admin-Key header that Http adds, not by a
        // session token.
        using var admin = p.Http(Plane.AdminKey);
        await admin.PostAsJsonAsync("/admin/settings", new { publicHost = "play.example", announce = "维护通知" });
        var settings = await p.Http().GetFromJsonAsync<JsonElement>("/api/settings");
        Assert.Equal("play.example", settings.GetProperty("publicHost").GetString());
        Assert.Equal("维护通知", settings.GetProperty("announce").GetString());

        // Ver is sent as 0; the test only requires that the version the server returns matches
        // what /api/games serves and is positive.
        var saved = await (await admin.PostAsJsonAsync("/admin/games", new GameRulesResponse(0, [new GameRule("测试游戏", ["TestGame"])])))
            .Content.ReadFromJsonAsync<JsonElement>();
        var rules = await p.Http().GetFromJsonAsync<GameRulesResponse>("/api/games");
        Assert.Equal(saved.GetProperty("ver").GetInt32(), rules!.Ver);
        Assert.True(rules.Ver > 0);
        Assert.Equal("TestGame", Assert.Single(rules.Games).Processes[0]);
        // A client without the admin key that posts the same rules gets 401, so the public side
        // can read the rules but cannot replace them.
        Assert.Equal(HttpStatusCode.Unauthorized, (await p.Http().PostAsJsonAsync("/admin/games", rules)).StatusCode);
    }

    [Fact]
    public async Task ClientVersions_CountTheVersionEachAccountLastReported()
    {
        await using var p = await Plane.StartAsync();
        await Setup.OnlineNode(p);
        // Three accounts report two distinct versions, which gives the expected counts 2.1.0 → 2
        // and 2.0.0 → 1.
        foreach (var (card, version) in new[] { ("V-1", "2.0.0"), ("V-2", "2.1.0"), ("V-3", "2.1.0") })
        {
            await Setup.Card(p, card: card);
            var login = await (await p.Http().PostAsJsonAsync("/api/login", new LoginRequest(card, "m-" + card, version))).Content.ReadFromJsonAsync<LoginResponse>();
            // Login and heartbeat report the same version, so the count does not depend on which
            // of the two the server records.
            await p.Http().PostAsJsonAsync("/api/heartbeat", new HeartbeatRequest(login!.Token, 0, null, null, version));
        }
        var versions = await Setup.AdminGet(p, "/admin/client-versions");
        // The expected sequence puts the larger count first, so the assertion also requires the
        // endpoint to return the entries sorted by count, highest first.
        Assert.Equal(["2.1.0:2", "2.0.0:1"], versions.EnumerateArray().Select(v => $"{v.GetProperty("version").GetString()}:{v.GetProperty("count").GetInt32()}"));
    }
}
