using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarlaTix.ClientGui;
using GarlaTix.Shared;
using Xunit;

namespace GarlaTix.Tests;

public class AccountPanelTests
{
    /// <summary>
    /// Returns the named user's expire value, in Unix seconds, from the admin user list; First
    /// throws if that user is missing.
    /// </summary>
    private static long ServerExpire(World w, string user) =>
        w.Get("/admin/users").EnumerateArray().First(u => u.GetProperty("username").GetString() == user).GetProperty("expire").GetInt64();

    /// <summary>
    /// Converts to local time so the string matches what the window shows; the default keeps
    /// minutes, and the log-line checks pass a date-only format.
    /// </summary>
    private static string Date(long unix, string format = "yyyy-MM-dd HH:mm") => DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime().ToString(format);

    [Fact]
    public async Task AccountPanel_ShowsUserStateDaysLeftAndExpiry()
    {
        using var w = new World();
        // The 10 days passed here are what the days row is expected to show below.
        using var gui = await w.LoggedIn("hank", days: 10);
        gui.Call("ShowAccountPanel");
        await Ui.Until(() => gui.Shows(Lang.T("uc.changePwd")), 10, "panel");
        Assert.Equal("hank", gui.Get<Label>("_rowUser").Text);
        Assert.Equal(Lang.T("main.valid"), gui.Get<Label>("_rowState").Text);
        Assert.Equal(Lang.T("uc.dayUnit", 10), gui.Get<Label>("_rowDays").Text);
        // The panel's expiry must equal the server's stored instant formatted to the minute.
        Assert.Equal(Date(ServerExpire(w, "hank")), gui.Get<Label>("_rowExpire").Text);
        await gui.Shot("account");
    }

    [Fact]
    public async Task ChangePassword_TheDialogsChecksAndAWrongOldPassword_ThenTheNewOneLogsIn()
    {
        using var w = new World();
        using var gui = await w.LoggedIn("ivy");
        // Each attempt reopens the dialog, fills old, new and repeat in that order, confirms, and
        // returns the info text shown.
        async Task<string> Change(string old, string @new, string again)
        {
            gui.Call("ChangePasswordAsync");
            await gui.Fill("_inputPanel", old, @new, again);
            await gui.Press(Lang.T("common.ok"));
            return await gui.Info();
        }
        // Five characters are below the six-character minimum, and the repeat matches, so only the
        // length can fail.
        Assert.Equal("新密码至少 6 位", await Change("secret1", "12345", "12345"));
        Assert.Equal("两次输入的新密码不一致", await Change("secret1", "abcdef", "abcdeg"));
        Assert.Equal("新密码不能与原密码相同", await Change("secret1", "secret1", "secret1"));
        // This passes the local checks, so only the server can reject the wrong old password.
        Assert.Equal(Lang.T("err.badPassword"), await Change("wrong1", "newpass1", "newpass1"));
        // Every earlier attempt failed, so secret1 is still the current password at this point.
        Assert.Equal("下次登录请使用新密码", await Change("secret1", "newpass1", "newpass1"));
        gui.Call("Logout");
        // Logging in with the new password after logout shows the server stored it.
        await gui.LogIn("ivy", "newpass1");
    }

    [Fact]
    public async Task ResetMachine_AfterTheConfirmDialog_TheExpiryIsThreeDaysShorter()
    {
        using var w = new World();
        using var gui = await w.LoggedIn("jack");
        var before = ServerExpire(w, "jack");
        gui.Call("ResetMachineAsync");
        await gui.Press(Lang.T("dlg.confirmReset"));
        // A reset takes three days off: 3 × 86400 = 259200 seconds. The log line shows the new
        // date without the time.
        await Ui.Until(() => gui.Text("_log").Contains(Lang.T("log.resetOk", Date(before - 3 * 86400, "yyyy-MM-dd"))), 10, "reset");
        Assert.Equal(before - 3 * 86400, ServerExpire(w, "jack"));
        gui.Call("ShowAccountPanel");
        await Ui.Until(() => gui.Get<Label>("_rowExpire").Text == Date(before - 3 * 86400), 5, "panel expiry");
    }

    [Fact]
    public async Task PayDialog_ThreePlans_TheStandInsQr_PollingUntilPaid_ThenTheNewExpiry()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        foreach (var k in new[] { "mch", "wx" })
        {
            Proc.Sh("openssl", "genrsa", "-out", Path.Combine(dir, k + ".pem"), "2048");
            Proc.Sh("openssl", "rsa", "-in", Path.Combine(dir, k + ".pem"), "-pubout", "-out", Path.Combine(dir, k + "_pub.pem"));
        }
        var wxUrl = $"http://127.0.0.1:{World.FreePort()}";
        using var wx = new Proc(Path.Combine(Proc.Root, "stubs", "wxpay", "bin", "Debug", "net10.0", "GarlaTix.WxPayStub"),
            new[] { "--urls", wxUrl, "--MchPublicKeyPath", Path.Combine(dir, "mch_pub.pem") });
        using var w = new World(new()
        {
            ["WX_MCHID"] = "1900000001", ["WX_APPID"] = "wx0test0app", ["WX_SERIAL"] = "MCHSERIAL01", ["WX_API_V3_KEY"] = "0123456789abcdef0123456789abcdef",
            ["WX_NOTIFY_URL"] = "http://127.0.0.1/api/pay/notify", ["WX_API_BASE"] = wxUrl,
            ["WX_PUBLIC_KEY_PATH"] = Path.Combine(dir, "wx_pub.pem"), ["WX_KEY_PATH"] = Path.Combine(dir, "mch.pem"),
        });
        using var gui = await w.LoggedIn("kate", days: 2);
        var before = ServerExpire(w, "kate");
        gui.Call("ShowWeChatPayAsync");
        await Ui.Until(() => gui.Find<PictureBox>() is { Image: not null }, 20, "QR");
        // The dialog is expected to open on the 30-day plan at 99.00.
        Assert.True(gui.Shows("月卡 30 天 微信支付 99.00 元"));
        foreach (var price in new[] { "￥9.9", "￥99", "￥199" }) Assert.NotNull(gui.Find<FlatButton>(price));
        await gui.Shot("pay");

        using var stub = new HttpClient();
        // Single requires exactly one order, the one created when the dialog opened.
        var order = (await stub.GetFromJsonAsync<JsonElement>(wxUrl + "/stub/orders")).EnumerateArray().Single();
        Assert.StartsWith("weixin://wxpay/bizpayurl?pr=", order.GetProperty("code_url").GetString());
        (await stub.PostAsync($"{wxUrl}/stub/orders/{order.GetProperty("out_trade_no").GetString()}/pay", null)).EnsureSuccessStatusCode();
        await Ui.Until(() => gui.Shows("支付成功，到期 " + Date(before + 30 * 86400, "yyyy-MM-dd")), 15, "paid");
        Assert.Equal(before + 30 * 86400, ServerExpire(w, "kate"));
        // The client's own session copy must also carry the new expiry, not just the server.
        Assert.Equal(before + 30 * 86400, gui.Get<LoginResponse>("_session").Expire);
    }

    [Fact]
    public async Task RedeemInThePayDialog_AnEmptyFieldAUsedCardAndSuccess()
    {
        using var w = new World();
        using var gui = await w.LoggedIn("liam", days: 2);
        var before = ServerExpire(w, "liam");
        gui.Call("ShowWeChatPayAsync");
        // This World has no WX_* settings, so ordering fails; the test waits for that before
        // redeeming.
        await Ui.Until(() => gui.Shows("下单失败："), 15, "no payment channel");
        // Types the card, presses the button, and waits until the button is enabled again or
        // success shows. It returns the first known message on screen, or an empty string.
        async Task<string> Redeem(string card)
        {
            Ui.Run(() => gui.Find<TextBox>()!.Text = card);
            await gui.Press("兑 换");
            await Ui.Until(() => gui.Find<FlatButton>("兑 换") is { Enabled: true } || gui.Shows("兑换成功"), 10, "redeem answer");
            // If more than one of these messages is on screen, the earlier one in this list wins.
            return new[] { "请输入卡密", "兑换失败：卡密已被使用", "兑换成功 +30 天" }.FirstOrDefault(gui.Shows) ?? "";
        }
        Assert.Equal("请输入卡密", await Redeem(""));
        var card = w.Card(30);
        // Registering another account with this card uses it up, so redeeming it next must fail.
        await w.Admin.PostAsJsonAsync("/api/register", new { username = "someone", password = "secret1", card });
        Assert.Equal("兑换失败：卡密已被使用", await Redeem(card));
        Assert.Equal("兑换成功 +30 天", await Redeem(w.Card(30)));
        // Only the one successful redeem counts, so the expiry grows by exactly 30 days.
        Assert.Equal(before + 30 * 86400, ServerExpire(w, "liam"));
    }

    [Fact]
    public async Task Language_SwitchedThroughTheGlobeMenu_InThreeLanguages_IsRememberedAtTheNextStart()
    {
        using var w = new World();
        // The list ends on English right after zh-CN, so the last menu choice differs from the
        // language set in code below.
        foreach (var (code, name) in new[] { (Lang.En, "English"), (Lang.ZhTw, "繁體中文"), (Lang.ZhCn, "简体中文"), (Lang.En, "English") })
        {
            using var gui = Gui.Start();
            gui.Call("ShowLanguageMenu", gui.Get<Control>("_langBtn"));
            var menu = Ui.Run(() => Application.OpenForms.OfType<LangMenu>().Single());
            Ui.Run(() => Gui.Click(menu.Controls.Cast<Control>().First(c => c.Text.Trim().EndsWith(name))));
            Assert.Equal(code, Lang.Current);
            Assert.Equal(Lang.T("login.button"), gui.Text("_loginBtn"));
            await gui.Shot("lang-" + code);
        }
        // Even after the code switches to zh-CN, the next start must come up in English, the last
        // choice made through the menu.
        Lang.Set(Lang.ZhCn);
        using var next = Gui.Start();
        Assert.Equal(Lang.En, Lang.Current);
        Assert.Equal(Lang.T("login.button"), next.Text("_loginBtn"));
        // Checks the button text directly, without relying on Lang.T.
        Assert.NotEqual("登 录", next.Text("_loginBtn"));
    }

    [Fact]
    public async Task ServerPrompt_RefusesABadAddress_SavesAGoodOne_WhichIsUsedAfterARestart()
    {
        using var w = new World();
        w.OnlineNode();
        w.User("mia");
        // Writing {} to the saved settings file means no server address is saved before the first
        // start.
        File.WriteAllText(World.SavedPath, "{}");
        using (var gui = Gui.Start())
        {
            gui.Call("ShowServerPrompt");
            // The space makes this address invalid.
            gui.Type("_serverBox", "http://bad address");
            await gui.Press(Lang.T("btn.save"));
            Assert.True(gui.Shows(Lang.T("settings.badAddr")));
            await gui.Shot("server");
            // Only host:port is typed, yet the hint must then contain the full URL with its
            // scheme.
            gui.Type("_serverBox", new Uri(w.Url).Authority);
            await gui.Press(Lang.T("btn.save"));
            Assert.Contains(w.Url, gui.Text("_serverHint"));
        }
        // A fresh start must read the saved address and log in against it.
        using var again = Gui.Start();
        Assert.Contains(w.Url, again.Text("_serverHint"));
        await again.LogIn("mia", "secret1");
    }

    [Fact, Trait("Category", "Exit")]   // Application.Exit ends Mono's message loop: run on its own (tests/run.sh)
    public async Task CloseButton_MinimisesToTheTray_TheTrayMenuRestores_AndExitCloses()
    {
        using var w = new World();
        // There is no using here because the test's last step closes the form and waits until it
        // is disposed.
        var gui = Gui.Start();
        gui.Click("_closeBtn");
        await gui.Press(Lang.T("close.tray"));
        await Ui.Until(() => !gui.Form.Visible, 5, "hidden");
        Assert.NotNull(gui.Get<NotifyIcon?>("_tray"));
        gui.Call("ShowTrayMenu", new Point(500, 500));
        Ui.Run(() => Gui.Click(Application.OpenForms.OfType<TrayMenu>().Single().Controls.Cast<Control>().First(c => c.Text == "显示主界面")));
        await Ui.Until(() => gui.Form.Visible, 5, "restored");
        gui.Click("_closeBtn");
        await gui.Press(Lang.T("close.close"));
        await Ui.Until(() => gui.Form.IsDisposed, 5, "closed");
    }

    [Fact]
    public async Task UpdateCheck_NoManifestIsNoUpdate_AndAManifestNotSignedWithTheBuiltInKeyIsIgnored()
    {
        using var w = new World();
        using (var gui = await w.LoggedIn("noah"))
        {
            gui.Call("ShowAccountPanel");
            await gui.Press("检查更新");
            Assert.Equal("已是最新版本 v1.0.0", await gui.Info());
        }
        // A fresh random key, not the built-in one, so the signature must be rejected even though
        // it is well formed.
        using var rsa = new RSACryptoServiceProvider(2048);
        // The signed text joins version, url and sha256 with newlines, the same values as the
        // manifest, so only the key is wrong.
        var sig = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes("9.9.9\nhttp://127.0.0.1:1/new.exe\n00"), "SHA256"));
        var manifest = Path.Combine(World.PlaneDir, "update.json");
        File.WriteAllText(manifest, JsonSerializer.Serialize(new { version = "9.9.9", url = "http://127.0.0.1:1/new.exe", sha256 = "00", signature = sig }));
        // The manifest is deleted in finally so that later tests find no update.
        try
        {
            using var gui = Gui.Start();
            // The check also runs at start-up, before any login.
            await Ui.Until(() => gui.Text("_log").Contains(Lang.T("log.updateSignBad")), 10, "check at start");
            await gui.LogIn("noah", "secret1");
            gui.Call("ShowAccountPanel");
            await gui.Press("检查更新");
            Assert.Equal(Lang.T("log.updateSignBad"), await gui.Info());
        }
        finally { File.Delete(manifest); }
    }
}
