/*
 * Runs the client's login screens against a real control plane. Each test builds a World, puts
 * node-1 online or makes a card, drives MainForm through Gui, and compares visible texts with
 * Lang.T. The tests cover a good login, empty fields, a wrong password and an unreachable server,
 * remembered credentials across two forms, registering with a card, being forced off by an admin,
 * and logging out.
 */
using System.Net.Http.Json;
using GarlaTix.Shared;
using Xunit;

namespace GarlaTix.Tests;

public class LoginTests
{
    [Fact]
    public async Task LogIn_WithAnAccount_OpensTheMainPage()
    {
        using var w = new World();
        w.OnlineNode();
        w.User("alice");
        using var gui = Gui.Start();
        // Captures the login page before anything is typed.
        await gui.Shot("login");
        await gui.LogIn("alice", "secret1");
        Assert.StartsWith("alice", gui.Text("_accountInfo"));
        Assert.Equal(Lang.T("btn.idle"), gui.Text("_statusText"));
        await gui.Shot("main");
    }

    [Fact]
    public async Task LogIn_ShowsTheEmptyFieldWrongPasswordAndUnreachableServerMessages()
    {
        using var w = new World();
        w.OnlineNode();
        w.User("bob");
        using var gui = Gui.Start();
        gui.Click("_loginBtn");
        // Read right after the click with no wait, so these empty-field messages must be set by
        // the click itself.
        Assert.Equal(Lang.T("msg.needAccount"), gui.Text("_loginMsg"));
        gui.Type("_user", "bob");
        gui.Click("_loginBtn");
        Assert.Equal(Lang.T("msg.needPassword"), gui.Text("_loginMsg"));

        gui.Type("_pass", "wrong1");
        gui.Click("_loginBtn");
        // Also waits for the button to be enabled again, so the wrong-password request has
        // finished.
        await Ui.Until(() => gui.Text("_loginMsg").Length > 0 && gui.Get<Control>("_loginBtn").Enabled, 15, "wrong password");
        Assert.Equal(Lang.T("err.badPassword"), gui.Text("_loginMsg"));

        // A port that was free a moment ago, so connecting to it fails.
        var closed = World.FreePort();
        // Points the form's private _server at the closed port, keeping the correct password.
        Ui.Run(() => typeof(GarlaTix.ClientGui.MainForm).GetField("_server", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .SetValue(gui.Form, $"http://127.0.0.1:{closed}"));
        gui.Type("_pass", "secret1");
        // Clears the old message, so the wait below sees only the new one.
        gui.Type("_loginMsg", "");
        gui.Click("_loginBtn");
        await Ui.Until(() => gui.Text("_loginMsg").Length > 0, 30, "unreachable");
        // Any of the four network error texts is accepted.
        Assert.Contains(gui.Text("_loginMsg"), new[] { "err.refused", "err.dns", "err.network", "err.timeout" }.Select(Lang.T));
        Assert.False(gui.OnMainPage);
    }

    [Fact]
    public async Task RememberedAccount_IsFilledInAtTheNextStart()
    {
        using var w = new World();
        w.OnlineNode();
        w.User("carol", "carol-pass");
        // The first form logs in and is disposed before the second starts, which must read the
        // saved user and password.
        using (var first = Gui.Start()) await first.LogIn("carol", "carol-pass");
        using var second = Gui.Start();
        Assert.Equal("carol", second.Text("_user"));
        Assert.Equal("carol-pass", second.Text("_pass"));
        second.Click("_loginBtn");
        await Ui.Until(() => second.OnMainPage, 20, "login with the saved account");
    }

    [Fact]
    public async Task Register_WithACard_ThenLogsIn()
    {
        using var w = new World();
        w.OnlineNode();
        var card = w.Card(20);
        using var gui = Gui.Start();
        // Opens the register dialog through the private method; its Task is not awaited.
        gui.Call("OpenRegisterAsync");
        gui.Type("_regCard", card);
        gui.Type("_regUser", "dave");
        gui.Type("_regPass", "secret1");
        gui.Type("_regPass2", "secret2");
        await gui.Press(Lang.T("reg.submit"));
        // The mismatch message is read right after the press, with no server round trip.
        Assert.Equal(Lang.T("reg.passMismatch"), gui.Get<Label>("_regMsg").Text);
        await gui.Shot("register");
        gui.Type("_regPass2", "secret1");
        await gui.Press(Lang.T("reg.submit"));
        await Ui.Until(() => gui.OnMainPage, 30, "registered and logged in");
        Assert.StartsWith("dave", gui.Text("_accountInfo"));
        // The only card in this World must now be marked used.
        Assert.True(w.Get("/admin/cards")[0].GetProperty("used").GetBoolean());
    }

    [Fact]
    public async Task DisabledByAnAdmin_TheClientIsForcedBackToTheLoginPageWithTheReason()
    {
        using var w = new World();
        w.OnlineNode();
        w.User("eve");
        using var gui = Gui.Start();
        await gui.LogIn("eve", "secret1");
        (await w.Admin.PostAsJsonAsync("/admin/users/eve/disable", new { reason = "违规" })).EnsureSuccessStatusCode();
        // No user action follows, so the client itself must notice the disable within 30 s.
        await Ui.Until(() => !gui.OnMainPage && gui.Text("_loginMsg").Length > 0, 30, "forced off");
        Assert.Equal(Lang.T("err.accountDisabled") + " (违规)", gui.Text("_loginMsg"));
        await gui.Shot("kicked");
    }

    [Fact]
    public async Task LogOut_ReturnsToTheLoginPageWithThePasswordCleared()
    {
        using var w = new World();
        w.OnlineNode();
        w.User("frank");
        using var gui = Gui.Start();
        await gui.LogIn("frank", "secret1");
        gui.Call("ShowAccountPanel");
        await gui.Press(Lang.T("uc.logout"));
        await Ui.Until(() => gui.Get<Panel>("_loginPage").Visible, 10, "login page");
        Assert.Equal("", gui.Text("_pass"));
        // The private session field must be null after logout.
        Assert.Null(gui.Get<object?>("_session"));
    }
}
