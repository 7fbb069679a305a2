/*
 * Builds the borderless main window of the tunnel client, in which a login page and a main page
 * share one 372×540 client area under a self-drawn title bar and only one of them is visible at a
 * time. The constructor builds the title bar, pages and overlays, loads saved settings, starts an
 * 800 ms status timer and wires a 12-second heartbeat watchdog that forces the session offline
 * when the server rejects it. Dragging the window goes through native Win32 calls, and the window
 * fades in when shown. The environment variable GARLATIX_UI_PREVIEW picks preset screens that fill
 * fields with sample values and open a dialog without a real login.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using GarlaTix.Shared;
using GarlaTix.Ui;

namespace GarlaTix.ClientGui;

public sealed partial class MainForm : Form
{
    private DimPanel? _serverPanel;
    private TextBox? _serverBox;
    /// <summary>
    /// Passed to UpdateGameDisplay together with _games, so the game list can be redrawn when the
    /// login page is rebuilt.
    /// </summary>
    private int _routes;
    private DimPanel? _accountPanel;
    private bool _remember;
    /// <summary>
    /// The watchdog tick returns at once while this is true, so a session already forced offline is
    /// neither pinged nor kicked a second time.
    /// </summary>
    private bool _kicked;
    /// <summary>
    /// Standard Win32 message and hit-test codes; DragWindow sends them so that a press on the
    /// custom title bar acts like a press on a system caption.
    /// </summary>
    private const int WM_NCLBUTTONDOWN = 0xA1, HTCAPTION = 0x2;
    private CaptionButton? _minBtn;
    private CaptionButton? _closeBtn;
    private Control? _langBtn;
    /// <summary>
    /// Current login result. While it is null the watchdog does nothing, and the expiry text on the
    /// login page is not refreshed.
    /// </summary>
    private LoginResponse? _session;
    private TunnelClient? _client;
    private CancellationTokenSource? _cts;
    private bool _updating;
    private Label? _updateHint;
    private FlatButton? _checkBtn;
    private int _updateRetry;
    private const string UpdatePublicKeyPem = "-----BEGIN RSA PUBLIC KEY-----\r\nMIIBCgKCAQEArniYh5brZbqmEB9CMYlFu6X2XusacKSNYKjj89igsF5Rj0ggfioj\r\ndOD6G+IER+C/avNHedq5hMisfBFf8v6GfYU1xUjw98olkyej7PRtw5c7YGa3tDKh\r\n2pXVhaquZXmYFapOXsOrYI8z1C/7Ry+oj/nZ7PmsAhqzL63pk0ayB4z49SUi2X9U\r\no4lV6RGXz7pfVWBkS4tp9kG0WWdjMLW8JdU5hkEOoe7PhBZBVYm003ReQz2/uKL3\r\nE+Dpv6lCwb+1KyNc+n2orRoFSRlm0l5qR11+D4QcPSPKRAStddxvSRnvoUR/Uepp\r\nu2xFhvIhuTy40HmGnPG2dUEVBM+4qO12BQIDAQAB\r\n-----END RSA PUBLIC KEY-----";
    private NotifyIcon? _tray;
    private bool _reallyExit;
    private DimPanel? _closePanel;
    private bool _trayTipShown;
    private DimPanel? _confirmPanel;
    private Panel? _confirmCard;
    private TaskCompletionSource<bool>? _confirmTcs;
    private TrayMenu? _trayMenu;
    private DimPanel? _inputPanel;
    private TaskCompletionSource<string[]>? _inputTcs;
    /// <summary>
    /// Native calls used only by DragWindow: the mouse capture is released, then the press is
    /// handed to the system's window-move loop.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

    /// <summary>
    /// The file lives under the per-user roaming AppData folder, in a GarlaTix subfolder, so each
    /// Windows user keeps a separate saved account.
    /// </summary>
    private static string SettingsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarlaTix", "account.json");

    private readonly TextBox _user = new();
    private readonly TextBox _pass = new();
    private readonly FlatButton _loginBtn = new(Lang.T("login.button"));
    private readonly Label _loginMsg = new();
    private readonly Label _serverHint = new();
    private readonly Label _registerPrefix = new();
    private readonly Label _registerAction = new();
    private readonly Label _accountExpire = new();
    private Label _rowUser = new(), _rowState = new(), _rowDays = new(), _rowExpire = new();
    private readonly Label _rowGame = new();
    private readonly CircleAction _action = new();
    private readonly Label _gameHead = new();
    private readonly Panel _gameList = new();
    private IReadOnlyList<string> _games = Array.Empty<string>();
    private MenuRow _resetMachine = new(Lang.T("uc.resetMachine"));
    private readonly Panel _regPanel = new();
    private readonly TextBox _regUser = new();
    private readonly TextBox _regPass = new();
    private readonly TextBox _regPass2 = new();
    private readonly TextBox _regCard = new();
    private Label _regMsg = new();
    private readonly LoginOverlay _overlay = new();
    private readonly Label _accountInfo = new();
    private readonly Label _statusDot = new();
    private readonly Label _statusText = new();
    private readonly Label _traffic = new();
    private readonly FlatButton _connectBtn = new(Lang.T("btn.connect"));
    private readonly FlatButton _disconnectBtn = new(Lang.T("btn.disconnect"));
    private readonly TextBox _log = new();
    /// <summary>
    /// The comparison ignores case, so the same host written in different case counts as one tried
    /// server.
    /// </summary>
    private readonly HashSet<string> _triedServers = new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Windows.Forms.Timer _watchdog = new();
    private Panel _loginPage = new();
    private Panel _titleBar = new();
    private Label _loginStatusLabel = new();
    private Panel _mainPage = new();
    /// <summary>
    /// The 10-second timeout caps each heartbeat. A timeout throws, and the watchdog's catch
    /// swallows it without kicking the user.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private string _server = "https://server.example";
    /// <summary>
    /// Each 800 ms tick calls RefreshStatus.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 800 };

    public MainForm()
    {
        Lang.Load();
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(372, 540);
        BackColor = Bg;
        DoubleBuffered = true;
        Font = Fonts.Ui(9f);

        // 自定义标题栏（无边框窗口，自绘关闭按钮）
        BuildTitleBar();

        // The pages are built before they are added, and the main page is then hidden so that the
        // login page shows first.
        BuildLoginPage();
        BuildMainPage();
        BuildAccountOverlay();
        Controls.Add(_loginPage);
        Controls.Add(_mainPage);
        _mainPage.Visible = false;
        // With no system frame, a 1-pixel border is drawn by hand; Width - 1 and Height - 1 keep
        // the right and bottom edges inside the client area.
        Paint += (_, e) => { using var pen = new Pen(Line); e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1); };

        _timer.Tick += (_, _) => RefreshStatus();

        // 启动看门狗：检测被远程封停
        _watchdog.Interval = 12_000;
        // Runs every 12 seconds. It only acts on an explicit rejection, either a 401/403 status or
        // a success reply whose Ok is false.
        _watchdog.Tick += async (_, _) =>
        {
            if (_session is null || _kicked) { return; }
            try
            {
                // Nonce is always sent as 0.
                var hb = new { Token = _session.Token, Nonce = 0 };
                var resp = await _http.PostAsJsonAsync(ServerBase() + "/api/heartbeat", hb);
                if (resp.StatusCode == HttpStatusCode.Unauthorized ||
                    resp.StatusCode == HttpStatusCode.Forbidden)
                {
                    var body = await resp.Content.ReadAsStringAsync();
                    // This default is kept when the body is not JSON or has neither a string
                    // "reason" nor a string "error"; "reason" wins when both exist.
                    string msg = "账号状态已失效，请重新登录";
                    try
                    {
                        using var doc = JsonDocument.Parse(body);
                        if (doc.RootElement.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String) { msg = r.GetString() ?? msg; }
                        else if (doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String) { msg = e.GetString() ?? msg; }
                    }
                    catch { }
                    KickOffline(msg);
                }
                else if (resp.IsSuccessStatusCode)
                {
                    var ok = await resp.Content.ReadFromJsonAsync<HeartbeatResponse>();
                    // A 2xx reply with an empty or null body is ignored. A blank Reason falls back
                    // to a fixed message.
                    if (ok is not null && !ok.Ok)
                    {
                        KickOffline(string.IsNullOrWhiteSpace(ok.Reason) ? "账号已失效，已被强制下线" : ok.Reason);
                    }
                }
            }
            catch { }
        };
        _timer.Start();

        // 淡入
        Opacity = 0;
        Shown += async (_, _) =>
        {
            // Ten steps of 0.1 opacity with a 14 ms delay each, about 140 ms in all, followed by
            // an explicit 1 in case rounding left it short.
            for (int i = 1; i <= 10; i++) { Opacity = i / 10.0; await Task.Delay(14); }
            Opacity = 1;
        };

        LoadSaved();
        UpdateServerHint();

        // 启动时自动检查更新（静默；有新版会弹出更新提示）
        Shown += async (_, _) =>
        {
            // Both Shown handlers start together; this 200 ms delay lets the roughly 140 ms
            // fade-in finish before the update check begins.
            await Task.Delay(200);
            await CheckUpdateOnStartAsync();
        };

        Icon = BuildTrayIcon();
        EnsureTray();
        BuildRegisterOverlay();
        // The overlay fills the whole window and is brought to the front, so when shown it covers
        // both pages and the title bar.
        _overlay.Dock = DockStyle.Fill; _overlay.Visible = false; Controls.Add(_overlay); _overlay.BringToFront();

        // Every launch starts in login mode; the preview branches below may switch to the main
        // page afterwards.
        ApplyWindowMode(login: true);
        if (Environment.GetEnvironmentVariable("GARLATIX_UI_PREVIEW") == "31")
        {
            ApplyWindowMode(login: false); _loginPage.Visible = false; _mainPage.Visible = true;
            Shown += async (_, _) =>
            {
                await Task.Delay(400);
                // Builds a sample session in place of a real login, taking the token from
                // FL_PREVIEW_TOKEN or falling back to "demo", so the payment dialog has data to
                // show.
                _session = new LoginResponse(Environment.GetEnvironmentVariable("FL_PREVIEW_TOKEN") ?? "demo", 1794831456, "192.168.137.5", new NodeInfo("node-1", "relay.example:52000", ""), 6, 1380, "192.168.137.1", 1797371792);
                await ShowWeChatPayAsync();
            };
        }
        if (Environment.GetEnvironmentVariable("GARLATIX_UI_PREVIEW") == "23")
        {
            Shown += async (_, _) => { await Task.Delay(300); _overlay.ShowLoading(Lang.T("login.loading")); };
        }
        if (Environment.GetEnvironmentVariable("GARLATIX_UI_PREVIEW") == "22")
        {
            Shown += async (_, _) => { await Task.Delay(300); _regPanel.Visible = true; _regPanel.BringToFront(); };
        }
        if (Environment.GetEnvironmentVariable("GARLATIX_UI_PREVIEW") == "21")
        {
            ApplyWindowMode(login: false); _loginPage.Visible = false; _mainPage.Visible = true;
            Shown += async (_, _) => { await Task.Delay(400); ShowAccountPanel(); };
        }
        if (Environment.GetEnvironmentVariable("GARLATIX_UI_PREVIEW") == "20")
        {
            Shown += async (_, _) => { await Task.Delay(600); if (_langBtn != null) ShowLanguageMenu(_langBtn); };
        }
        if (Environment.GetEnvironmentVariable("GARLATIX_UI_PREVIEW") == "10")
        {
            ApplyWindowMode(login: false);
            ApplyWindowMode(login: false);
            _loginPage.Visible = false;
            _mainPage.Visible = true;
            _kicked = false;
            _watchdog.Start();
    Shown += async (_, _) => { await ShowInputAsync(Lang.T("dlg.recharge"), (Lang.T("dlg.card"), "")); };
        }
        else if (Environment.GetEnvironmentVariable("GARLATIX_UI_PREVIEW") == "11")
        {
            ApplyWindowMode(login: false);
            ApplyWindowMode(login: false);
            _loginPage.Visible = false;
            _mainPage.Visible = true;
            _kicked = false;
            _watchdog.Start();
    Shown += async (_, _) => { await ShowInputAsync(Lang.T("dlg.changePwd"), (Lang.T(""), ""), (Lang.T(""), ""), (Lang.T("dlg.confirmPwd"), "")); };
        }
        else if (Environment.GetEnvironmentVariable("GARLATIX_UI_PREVIEW") == "9")
        {
            ApplyWindowMode(login: false);
            ApplyWindowMode(login: false);
            _loginPage.Visible = false;
            _mainPage.Visible = true;
            _kicked = false;
            _watchdog.Start();
            _action.State = ActionButtonState.Idle;
            _rowUser.Text = "111"; _rowState.Text = Lang.T("main.valid"); _rowState.ForeColor = Ok; _rowDays.Text = Lang.T("uc.dayUnit", 1); _rowExpire.Text = "2026-11-16 07:49";
            var names = Environment.GetEnvironmentVariable("GARLATIX_UI_GAMES");
            // Names from GARLATIX_UI_GAMES are trimmed and empty entries dropped. An unset or
            // blank variable gives a single default game.
            var list = string.IsNullOrWhiteSpace(names) ? new[] { "三角洲行动" } : names.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
            UpdateGameDisplay(list, 12);
            Shown += (_, _) => ShowAccountPanel();
        }
        else if (Environment.GetEnvironmentVariable("GARLATIX_UI_PREVIEW") == "8")
        {
            ApplyWindowMode(login: false);
            ApplyWindowMode(login: false);
            _loginPage.Visible = false;
            _mainPage.Visible = true;
            _kicked = false;
            _watchdog.Start();
            _accountInfo.Text = "111"; _accountExpire.Text = Lang.T("account.expireAt", "2026-11-16"); _rowUser.Text = "111"; _rowState.Text = Lang.T("main.valid"); _rowDays.Text = Lang.T("uc.dayUnit", 1); _rowExpire.Text = "2026-11-16 07:36";
            Shown += (_, _) =>
            {
                // The tray menu is opened 60 pixels in from the bottom-right corner of the primary
                // screen's working area.
                var wa = Screen.PrimaryScreen!.WorkingArea;
                ShowTrayMenu(new Point(wa.Right - 60, wa.Bottom - 60));
            };
            _action.State = ActionButtonState.Connected;
        }
        else if (Environment.GetEnvironmentVariable("GARLATIX_UI_PREVIEW") == "7")
        {
            ApplyWindowMode(login: false);
            ApplyWindowMode(login: false);
            _loginPage.Visible = false;
            _mainPage.Visible = true;
            _kicked = false;
            _watchdog.Start();
            _accountInfo.Text = "111"; _accountExpire.Text = Lang.T("account.expireAt", "2026-11-16"); _rowUser.Text = "111"; _rowState.Text = Lang.T("main.valid"); _rowDays.Text = Lang.T("uc.dayUnit", 1); _rowExpire.Text = "2026-11-16 07:36";
            // The returned task is discarded so that the constructor does not wait on the dialog.
            _ = ShowConfirmAsync(Lang.T("uc.resetMachine"), Lang.T("dlg.resetWarn"), Lang.T("dlg.confirmReset"), Lang.T("common.cancel"));
        }
        else if (Environment.GetEnvironmentVariable("GARLATIX_UI_PREVIEW") == "6") { ShowServerPrompt(); }
        else if (Environment.GetEnvironmentVariable("GARLATIX_UI_PREVIEW") == "5") { ShowClosePrompt(); }
        else if (Environment.GetEnvironmentVariable("GARLATIX_UI_PREVIEW") == "4") { _ = OpenRegisterAsync(); }
        else if (Environment.GetEnvironmentVariable("GARLATIX_UI_PREVIEW") == "2") { SetLoginStatus(Lang.T("login.loading"), TextSub); }
        else if (Environment.GetEnvironmentVariable("GARLATIX_UI_PREVIEW") == "12") { _overlay.ShowError(Lang.T("login.fail"), Lang.T("err.nodeOffline")); }
        else if (Environment.GetEnvironmentVariable("GARLATIX_UI_PREVIEW") == "3") { _overlay.ShowSuccess(Lang.T("login.ok"), "demo · " + Lang.T("account.expireAt", "2027-01-31")); }
        else if (Environment.GetEnvironmentVariable("GARLATIX_UI_PREVIEW") == "1")
        {
            ApplyWindowMode(login: false);
            ApplyWindowMode(login: false);
            _loginPage.Visible = false;
            _mainPage.Visible = true;
            _kicked = false;
            _watchdog.Start();
            _accountInfo.Text = "demo";
            _accountExpire.Text = Lang.T("account.expireAt", "2027-01-31");
            _rowUser.Text = "demo"; _rowState.Text = Lang.T("main.valid"); _rowDays.Text = Lang.T("uc.dayUnit", 28); _rowExpire.Text = "2027-01-31 22:10";
            var names = Environment.GetEnvironmentVariable("GARLATIX_UI_GAMES");
            // Unlike the branch above, names here are split without trimming or dropping empty
            // entries.
            UpdateGameDisplay(string.IsNullOrWhiteSpace(names) ? new[] { "三角洲行动" } : names.Split(','), 12);
            _action.State = ActionButtonState.Connected;
        }
    }

    private void BuildTitleBar()
    {
        // The 38-pixel height matches the Top offset of both pages, which sit directly below the
        // bar.
        _titleBar = new Panel { Left = 0, Top = 0, Width = ClientSize.Width, Height = 38, BackColor = Bg };
        // Both the bar and its title label start a drag, so pressing on the text still moves the
        // window.
        _titleBar.MouseDown += DragWindow;
        var title = new Label { Text = "闪连加速器 · FlashLink", Left = 16, Top = 9, AutoSize = true, ForeColor = TextMain, Font = Fonts.Ui(10.5f, FontStyle.Bold) };
        title.MouseDown += DragWindow;
        // Buttons are laid out right to left, 30 pixels wide with 4-pixel gaps: close at 334–364,
        // minimize at 300–330 and language at 266–296 in a 372-pixel window.
        _minBtn = new CaptionButton(CaptionKind.Minimize) { Left = ClientSize.Width - 72, Top = 6, Width = 30, Height = 26 };
        // Minimize hides the window to the tray instead of minimizing it to the taskbar.
        _minBtn.Click += (_, _) => HideToTray();
        _closeBtn = new CaptionButton(CaptionKind.Close) { Left = ClientSize.Width - 38, Top = 6, Width = 30, Height = 26 };
        _closeBtn.Click += (_, _) => ShowClosePrompt();
        var langBtn = new GlobeButton { Left = ClientSize.Width - 106, Top = 6, Width = 30, Height = 26 };
        langBtn.Click += (_, _) => ShowLanguageMenu(langBtn);
        _langBtn = langBtn;
        _titleBar.Controls.AddRange(new Control[] { title, langBtn, _minBtn, _closeBtn });
        Controls.Add(_titleBar);
    }

    private void DragWindow(object? sender, MouseEventArgs e)
    {
        // Only the left button drags. Releasing capture first lets the system take over the mouse
        // for the move.
        if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0); }
    }

    private void BuildLoginPage()
    {
        // The page fills the area under the title bar, 502 pixels high in the 540-pixel client
        // area.
        _loginPage = new Panel { Left = 0, Top = 38, Width = ClientSize.Width, Height = ClientSize.Height - 38, BackColor = Bg };

        // The Tag holds the Lang key that produced the label's text.
        var title = new Label { Text = Lang.T("app.name"), Tag = "app.name", Left = 28, Top = 40, AutoSize = true, ForeColor = TextMain, Font = Fonts.Ui(17f, FontStyle.Bold) };
        var slogan = new Label { Text = Lang.T("app.slogan"), Tag = "app.slogan", Left = 30, Top = 80, AutoSize = true, ForeColor = TextSub, Font = Fonts.Ui(8.5f, FontStyle.Regular) };
        var rule = new Panel { Left = 28, Top = 106, Width = 316, Height = 1, BackColor = Line };
        var lAccount = new Label { Text = Lang.T("login.account"), Tag = "login.account", Left = 28, Top = 126, AutoSize = true, ForeColor = TextSub, Font = Fonts.Ui(8.5f, FontStyle.Regular) };
        var lPass = new Label { Text = Lang.T("login.password"), Tag = "login.password", Left = 28, Top = 206, AutoSize = true, ForeColor = TextSub, Font = Fonts.Ui(8.5f, FontStyle.Regular) };
        var uBox = MakeField(_user, 146, "", 316, 28);
        var pBox = MakeField(_pass, 226, "", 316, 28, secret: true);
        _pass.UseSystemPasswordChar = true;
        _loginBtn.Text = Lang.T("login.button"); _action.Invalidate(); RefreshAccountPanelTexts(); BuildRegisterOverlay();
        UpdateGameDisplay(_games, _routes);
        // 刷新账户面板文案
        if (_session is not null)
            _accountExpire.Text = Lang.T("account.expireAt", DateTimeOffset.FromUnixTimeSeconds(_session.AccountExpire ?? _session.Expire).ToLocalTime().ToString("yyyy-MM-dd"));
        _loginBtn.SetBounds(28, 296, 316, 44);
        _loginBtn.Click += async (_, _) => await LoginAsync();
        _registerPrefix.Text = Lang.T("login.registerHint"); _registerPrefix.Tag = "login.registerHint";
        _registerPrefix.AutoSize = true; _registerPrefix.ForeColor = TextMain; _registerPrefix.Font = Fonts.Ui(9f, FontStyle.Regular); _registerPrefix.Cursor = Cursors.Hand;
        _registerPrefix.Click += (_, _) => OpenRegisterAsync();
        _registerAction.Text = Lang.T("login.register"); _registerAction.Tag = "login.register";
        _registerAction.AutoSize = true; _registerAction.ForeColor = Accent; _registerAction.Font = Fonts.Ui(9f, FontStyle.Regular); _registerAction.Cursor = Cursors.Hand;
        _registerAction.Click += (_, _) => OpenRegisterAsync();
        _registerAction.MouseEnter += (_, _) => _registerAction.ForeColor = AccentHover;
        _registerAction.MouseLeave += (_, _) => _registerAction.ForeColor = Accent;
        // The hint and link are centred as one run of text: with widths 100 and 40, bx = (372 -
        // 140) / 2 = 116, and the link starts at 216.
        int tw = _registerPrefix.PreferredSize.Width, aw = _registerAction.PreferredSize.Width;
        int bx = (ClientSize.Width - (tw + aw)) / 2;
        _registerPrefix.Location = new Point(bx, 376);
        _registerAction.Location = new Point(bx + tw, 376);
        _loginMsg.SetBounds(28, 344, 316, 22);
        _loginMsg.ForeColor = TextSub; _loginMsg.Font = Fonts.Ui(8.5f, FontStyle.Regular);
        // Docked to the bottom, so the version label stays at the page's lower edge whatever the
        // page height.
        var ver = new Label { Text = "v" + ClientVersion, Dock = DockStyle.Bottom, Height = 26, TextAlign = ContentAlignment.BottomCenter, ForeColor = TextDim, Font = Fonts.Ui(8f, FontStyle.Regular) };
        _loginPage.Controls.AddRange(new Control[] { title, slogan, rule, lAccount, uBox, lPass, pBox, _loginBtn, _registerPrefix, _registerAction, _loginMsg, ver });
        Controls.Add(_loginPage);
    }

    private void ApplyWindowMode(bool login)
    {
        // Both modes use the same 372×540 size here, so the resize and recentre only happen when
        // the current size differs.
        var size = new Size(372, 540);
        if (ClientSize != size)
        {
            // The limits are cleared first so they cannot clamp the new ClientSize.
            MinimumSize = Size.Empty; MaximumSize = Size.Empty;
            ClientSize = size;
            CenterToScreen();
        }
        _titleBar.SetBounds(0, 0, size.Width, 38);
        if (_minBtn is not null) _minBtn.Left = size.Width - 72;
        if (_closeBtn is not null) _closeBtn.Left = size.Width - 38;
        _loginPage.SetBounds(0, 38, size.Width, size.Height - 38);
        _mainPage.SetBounds(0, 38, size.Width, size.Height - 38);
        // Unlike the pages, the overlay covers the whole client area, title bar included.
        if (_overlay is not null) _overlay.SetBounds(0, 0, size.Width, size.Height);
    }
}
