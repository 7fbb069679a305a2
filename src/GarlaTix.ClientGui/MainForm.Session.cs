/*
 * Runs the signed-in side of the client window. It covers login with failover across servers, the
 * account overlay, the WeChat pay and card-redeem dialog, tunnel connect and disconnect,
 * forced-offline handling and a self-replacing update. LoginAsync sets _session, every payment,
 * reset and connect call reads it, and Logout and KickOffline clear it. _cts and _client belong to
 * one connection at a time, and Disconnect tears them down before ConnectAsync builds new ones.
 * Tunnel events arrive off the UI thread and are marshalled back with BeginInvoke before they
 * touch controls.
 */
namespace GarlaTix.ClientGui;

using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Net.Http.Json;
using GarlaTix.Shared;
using GarlaTix.Client;
using GarlaTix.Ui;

/// <summary>
/// 客户端界面：三步状态机 —— 登录（账号/公告）→ 首页（状态+游戏+导入）→ 启动。
/// </summary>
public sealed partial class MainForm : Form
{
    /// <summary>
    /// Replaces the running executable by handing off to a hidden PowerShell script, then ends this
    /// process so the target file is no longer locked. The script receives this process ID, newExe
    /// as source and targetExe as destination.
    /// </summary>
    void StartUpdaterAndExit(string newExe, string targetExe, string oldExe)
    {
        // The script and its log use fixed names in the temp folder, so each update overwrites the
        // previous script and appends to the same log.
        string logPath = Path.Combine(Path.GetTempPath(), "flashlink_swap.log");
        string script = Path.Combine(Path.GetTempPath(), "flashlink_swap.ps1");
        // The script waits up to 120 × 500 ms = 60 s for this process to exit. It then tries the
        // copy up to 40 times with 700 ms pauses (about 28 s), because the target can stay locked
        // briefly, and each try first copies the current target to a .bak file. On success it
        // deletes the source and starts the target; otherwise it logs and exits with code 1.
        // Apostrophes in the log path are doubled so it stays valid inside a single-quoted
        // PowerShell string.
        string ps =
            "param([int]$Pid_,[string]$Src,[string]$Dst)\r\n" +
            "$log = '" + logPath.Replace("'", "''") + "'\r\n" +
            "function W($m){ Add-Content -Path $log -Value ((Get-Date -Format 'yyyy-MM-dd HH:mm:ss') + ' ' + $m) }\r\n" +
            "W ('start pid=' + $Pid_ + ' src=' + $Src + ' dst=' + $Dst)\r\n" +
            "for ($i = 0; $i -lt 120; $i++) {\r\n" +
            "  $p = Get-Process -Id $Pid_ -ErrorAction SilentlyContinue\r\n" +
            "  if (-not $p) { break }\r\n" +
            "  Start-Sleep -Milliseconds 500\r\n" +
            "}\r\n" +
            "W 'target process exited'\r\n" +
            "$ok = $false\r\n" +
            "for ($i = 0; $i -lt 40; $i++) {\r\n" +
            "  try {\r\n" +
            "    if (Test-Path $Dst) { Copy-Item $Dst ($Dst + '.bak') -Force -ErrorAction SilentlyContinue }\r\n" +
            "    Copy-Item $Src $Dst -Force -ErrorAction Stop\r\n" +
            "    $ok = $true\r\n" +
            "    W ('copied on try ' + $i)\r\n" +
            "    break\r\n" +
            "  } catch {\r\n" +
            "    W ('copy failed try ' + $i + ': ' + $_.Exception.Message)\r\n" +
            "    Start-Sleep -Milliseconds 700\r\n" +
            "  }\r\n" +
            "}\r\n" +
            "if (-not $ok) { W 'GIVE UP'; exit 1 }\r\n" +
            "Remove-Item $Src -Force -ErrorAction SilentlyContinue\r\n" +
            "Start-Process -FilePath $Dst\r\n" +
            "W 'restarted new version'";
        
        try
        {
            // Written with a byte-order mark so PowerShell reads the file as UTF-8 even when the
            // temp path holds non-ASCII characters.
            File.WriteAllText(script, ps, new UTF8Encoding(true));
            // Argument order matches the script's param block (Pid_, Src, Dst), and both paths are
            // quoted so spaces survive.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("powershell.exe", $"-NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -File \"{script}\" {Environment.ProcessId} \"{newExe}\" \"{targetExe}\"") { CreateNoWindow = true, UseShellExecute = false });
            _reallyExit = true;
            // The tray icon is hidden and disposed before exit so it does not linger in the
            // notification area.
            if (_tray != null) { _tray.Visible = false; _tray.Dispose(); _tray = null; }
            System.Windows.Forms.Application.Exit();
            // Environment.Exit follows Application.Exit to end the process at once, which is what
            // lets the script's wait loop see the PID disappear.
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            // Reached only if writing the script or starting PowerShell throws; the app then keeps
            // running the current version.
            AppendLog("替换失败：" + ex.Message);
        }
    }
    /// <summary>
    /// Overlays a card with three plans, a QR code area and a card-key redeem box. All dialog state
    /// (orderNo, closed, redeemBusy, the poll timer) lives in locals captured by the nested
    /// functions, so each opening starts fresh. Without a session it only shows a message.
    /// </summary>
    async Task ShowWeChatPayAsync()
    {
        Trace("enter pay dialog, session=" + (_session == null ? "null" : "ok"));
        if (_session == null) { SetMsg(Lang.T("msg.needLogin"), Err); return; }
        (string Plan, string Name, int Days, string Price)[] plans = { ("trial", "体验卡 1 天", 1, "￥9.9"), ("month", "月卡 30 天", 30, "￥99"), ("quarter", "季卡 90 天", 90, "￥199") };
        // The dim backdrop covers the client area except its top 38 pixels.
        var panel = new DimPanel { Left = 0, Top = 38, Width = ClientSize.Width, Height = ClientSize.Height - 38 };
        var card = new Panel { Width = 336, Height = 486, BackColor = Surface };
        card.Paint += (_, e) => { using var pen = new Pen(Line); e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1); };
        var title = new Label { Text = "微信充值", Left = 0, Top = 12, Width = 336, Height = 26,
            TextAlign = ContentAlignment.MiddleCenter, ForeColor = TextMain, Font = Fonts.Ui(12f, FontStyle.Bold) };
        var close = new CloseGlyph { Left = 298, Top = 10, Width = 26, Height = 26 };
        var planRow = new Panel { Left = 16, Top = 46, Width = 304, Height = 40, BackColor = Bg };
        var qrBox = new PictureBox { Left = 68, Top = 96, Width = 200, Height = 200,
            SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White, Visible = false };
        var qrSpinner = new QrSpinner { Left = 68, Top = 96, Width = 200, Height = 200, Visible = false };
        var statusLbl = new Label { Text = "选择套餐后自动生成二维码", Left = 16, Top = 302, Width = 304, Height = 40,
            TextAlign = ContentAlignment.MiddleCenter, ForeColor = TextSub, Font = Fonts.Ui(9f) };
        var tip = new Label { Text = "用微信扫码支付，到账后自动加天数", Left = 16, Top = 344, Width = 304, Height = 18,
            TextAlign = ContentAlignment.MiddleCenter, ForeColor = TextDim, Font = Fonts.Ui(8.5f) };
        var divider = new Panel { Left = 16, Top = 372, Width = 304, Height = 1, BackColor = Line };
        var cardLbl = new Label { Text = "已有卡密？在这里兑换", Left = 16, Top = 384, Width = 304, Height = 18, ForeColor = TextSub, Font = Fonts.Ui(8.5f) };
        var cardBox = new TextBox { Left = 16, Top = 410, Width = 208, Height = 30, BorderStyle = BorderStyle.FixedSingle,
            BackColor = Bg, ForeColor = TextMain, Font = Fonts.Ui(9f) };
        var cardBtn = new FlatButton("兑 换") { Left = 232, Top = 408, Width = 88, Height = 34 };
        // Polls payment status every 2.5 s once Generate has a QR code up; a paid status or
        // ClosePanel stops it.
        var poll = new System.Windows.Forms.Timer { Interval = 2500 };
        // Current order. It is set back to null while a new order is being created, so CheckStatus
        // skips polling during the switch.
        string? orderNo = null;
        bool closed = false;
        var planButtons = new List<FlatButton>();
        for (int i = 0; i < plans.Length; i++)
        {
            // Copy of i so each click handler captures its own index rather than the loop's final
            // value.
            int idx = i;
            // Buttons are 100 wide on a 102 step, so three fit across the 304-pixel row. The month
            // plan (index 1) starts highlighted to match the default selection made at the end.
            var b = new FlatButton(plans[i].Price) { Left = i * 102, Top = 0, Width = 100, Height = 40, IsPrimary = i == 1 };
            b.Click += (_, _) => OnPlanSelected(plans[idx].Plan, plans[idx].Name, plans[idx].Price);
            planButtons.Add(b);
            planRow.Controls.Add(b);
        }
        void OnPlanSelected(string plan, string name, string price)
        {
            // The highlight follows the chosen plan code; indexes line up with plans because the
            // buttons were added in the same order.
            for (int i = 0; i < planButtons.Count; i++) planButtons[i].IsPrimary = plans[i].Plan == plan;
            planButtons.ForEach(b => b.Invalidate());
            // Not awaited: Generate catches its own exceptions and reports them in the status
            // label.
            _ = Generate(plan, name);
        }
        // Creates an order for the plan, turns its code_url into a QR image and starts polling.
        // The response must contain order_no, code_url and price_yuan; a missing field throws and
        // is shown as an order failure.
        async Task Generate(string plan, string name)
        {
            Log($"==== generate start plan={plan} name={name} ====");
            try
            {
                // Clears the old order and QR first, so a failed request never leaves an earlier
                // code on screen.
                orderNo = null; qrBox.Visible = false; qrBox.Image = null;
                qrSpinner.Visible = true; statusLbl.Text = ""; statusLbl.ForeColor = TextSub;
                Log("step1 create-order begin");
                var req = new { token = _session!.Token, plan, channel = "native" };
                var resp = await _http.PostAsJsonAsync(PayBase() + "/api/payment/create-order", req);
                var body = await resp.Content.ReadAsStringAsync();
                Log($"step1 resp http={(int)resp.StatusCode} body={body}");
                if (!resp.IsSuccessStatusCode)
                {
                    string err = ExtractError(body);
                    Log($"step1 api failed error={err}");
                    statusLbl.Text = "下单失败：" + err; statusLbl.ForeColor = Err;
                    return;
                }
                Log("step2 parse json begin");
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                Log("step2 done " + string.Join(", ", root.EnumerateObject().Select(p => p.Name.ToString() + "=" + (p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.ToString()))));
                Log("step3 read fields begin");
                orderNo = root.GetProperty("order_no").GetString();
                string? codeUrl = root.GetProperty("code_url").GetString();
                // ToString accepts price_yuan whether the server sends it as a number or a string.
                string price = root.GetProperty("price_yuan").ToString();
                // A null code_url becomes empty text, so drawing still runs instead of failing on
                // null.
                string codeText = codeUrl ?? "";
                Log("step3 done order=" + orderNo + " code_url=" + (codeUrl == null ? "null" : codeUrl.Substring(0, Math.Min(16, codeUrl.Length))) + "... qrText=" + codeText);
                Log("step4 draw qr begin data=" + codeText.Substring(0, Math.Min(30, codeText.Length)) + "... len=" + codeText.Length);
                qrBox.Image = DrawQrBitmap(codeText, 200, 200);
                Log("step4 done bitmap=" + (qrBox.Image != null));
                qrSpinner.Visible = false; qrBox.Visible = true;
                statusLbl.Text = name + " 微信支付 " + price + " 元";
                // After a plan switch the timer simply keeps ticking, now against the new orderNo.
                poll.Start();
                Log("step done orderNo=" + orderNo);
            }
            catch (Exception ex)
            {
                Log("generate exception: " + ex.ToString());
                statusLbl.Text = "下单失败：" + ex.Message; statusLbl.ForeColor = Err;
            }
        }
        // The closed flag makes this run once, whether it is triggered by the close glyph, a
        // payment or a redeem. Disposing the panel also disposes the card and its child controls.
        void ClosePanel()
        {
            if (closed) return;
            closed = true;
            Log("closePanel");
            poll.Stop();
            Controls.Remove(panel);
            panel.Dispose();
        }
        close.Click += (_, _) => ClosePanel();
        // One poll of the order. Any failure, including the 8 s timeout, is only logged, and the
        // next tick tries again. On "paid" it stops polling, copies expire (Unix seconds) into the
        // session, refreshes the status view and closes after 900 ms so the success text can be
        // read.
        async Task CheckStatus()
        {
            if (orderNo == null) return;
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                string url = PayBase() + "/api/payment/status/" + orderNo + "?token=" + Uri.EscapeDataString(_session!.Token);
                var resp = await _http.GetAsync(url, cts.Token);
                LogApi("payment_status", PayBase() + "/api/payment/status/" + orderNo, resp);
                if (!resp.IsSuccessStatusCode) { Log("payment_status failed"); return; }
                var body = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                string status = root.GetProperty("status").GetString() ?? "";
                Log("payment_status status=" + status + " expire=" + (root.TryGetProperty("expire", out var e) ? e.ToString() : ""));
                if (status == "paid")
                {
                    poll.Stop();
                    // If expire is absent or not an integer, the session keeps its previous expiry
                    // and the message shows that older date.
                    try { _session.Expire = root.GetProperty("expire").GetInt64(); _session.AccountExpire = root.GetProperty("expire").GetInt64(); } catch { }
                    statusLbl.Text = "支付成功，到期 " + DateTimeOffset.FromUnixTimeSeconds(_session.Expire).ToLocalTime().ToString("yyyy-MM-dd");
                    RefreshStatus();
                    await Task.Delay(900);
                    ClosePanel();
                }
            }
            catch (Exception ex) { Log("checkStatus err: " + ex.Message); }
        }
        poll.Tick += async (_, _) => await CheckStatus();

        // Redeems a card key against the site API rather than the pay API. Empty input is rejected
        // locally, and a non-success response shows the extracted error. The reply's days must be
        // a JSON string and expire a Unix-seconds integer. On success the box is cleared and the
        // dialog closes after 1.2 s.
        async Task RedeemCard()
        {
            string card = cardBox.Text.Trim();
            // Keys longer than four characters are logged as their first four followed by ***;
            // shorter ones are logged as typed.
            Log("redeemCard code=" + (card.Length > 4 ? card.Substring(0, 4) + "***" : card));
            if (card.Length == 0)
            {
                statusLbl.Text = "请输入卡密"; statusLbl.ForeColor = Err; return;
            }
            try
            {
                var req = new { token = _session!.Token, card };
                string url = SiteBase() + "/api/redeem";
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                var resp = await _http.PostAsJsonAsync(url, req, cts.Token);
                var body = await resp.Content.ReadAsStringAsync();
                LogApi("redeem", url, resp, body);
                if (!resp.IsSuccessStatusCode)
                {
                    string err = ExtractError(body);
                    statusLbl.Text = "兑换失败：" + err; statusLbl.ForeColor = Err; return;
                }
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                string days = root.GetProperty("days").GetString() ?? "0";
                string expire = root.GetProperty("expire").ToString();
                try { _session.Expire = root.GetProperty("expire").GetInt64(); _session.AccountExpire = root.GetProperty("expire").GetInt64(); } catch { }
                Log("redeem ok days=" + days + " expire=" + expire);
                statusLbl.Text = "兑换成功 +" + days + " 天，当前到期："
                    + DateTimeOffset.FromUnixTimeSeconds(_session.Expire).ToLocalTime().ToString("yyyy-MM-dd");
                statusLbl.ForeColor = Color.DarkGreen;
                cardBox.Text = "";
                RefreshStatus();
                await Task.Delay(1200);
                ClosePanel();
            }
            catch (Exception ex)
            {
                Log("redeem exception: " + ex.ToString());
                statusLbl.Text = "兑换失败：" + ex.Message; statusLbl.ForeColor = Err;
            }
        }
        // 0 means idle and 1 means a redeem is in flight.
        int redeemBusy = 0;
        // async void because it is an event handler; the try around RedeemCard keeps exceptions
        // from escaping it. The atomic flag blocks repeat clicks first and the button caption is a
        // second check. The caption, enabled state and flag are all restored after the call.
        async void RedeemClick(object? s, EventArgs e)
        {
            if (Interlocked.Exchange(ref redeemBusy, 1) == 1) { Log("redeemCard 忽略重复点击"); return; }
            if (cardBtn.Text == "处理中") { Log("redeemCard 忽略重复点击（文案锁）"); return; }
            cardBtn.Text = "处理中";
            cardBtn.Enabled = false;
            Log("redeemCard btnClick");
            try { await RedeemCard(); } catch (Exception ex) { Log("redeem void exception: " + ex.ToString()); }
            cardBtn.Text = "兑 换";
            cardBtn.Enabled = true;
            Interlocked.Exchange(ref redeemBusy, 0);
        }
        cardBtn.Click += RedeemClick;

        // The close glyph is brought to front so the title label, which spans the full card width,
        // does not cover it.
        card.Controls.AddRange(new Control[] { planRow, qrBox, qrSpinner, statusLbl, tip, divider, cardLbl, cardBox, cardBtn, title, close });
        close.BringToFront();
        panel.Controls.Add(card);
        Controls.Add(panel);
        panel.BringToFront();
        Trace("panel added, controls=" + Controls.Count + ", panelVisible=" + panel.Visible + ", size=" + panel.Width + "x" + panel.Height);
        // Centred after adding. For example, a 400-wide client area gives Left = (400 − 336) / 2 =
        // 32. Top is clamped to at least 8 so a short window does not push the card above the top.
        card.Left = (ClientSize.Width - card.Width) / 2;
        card.Top = Math.Max(8, (ClientSize.Height - 38 - card.Height) / 2);
        // Opening the dialog immediately orders the month plan, so a QR code appears without a
        // click.
        OnPlanSelected("month", "月卡 30 天", "￥99");
        // From here on, all work is driven by control events.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Base address of the pay API. A non-blank FL_PAY_BASE overrides the built-in host, with
    /// trailing slashes trimmed so appending "/api/..." never yields a double slash.
    /// </summary>
    static string PayBase()
    {
        string env = Environment.GetEnvironmentVariable("FL_PAY_BASE") ?? "";
        if (!string.IsNullOrWhiteSpace(env)) return env.TrimEnd('/');
        return "https://node-a.example:5080";
    }

    /// <summary>
    /// Same pattern for the site API used by card redeem, read from FL_SITE.
    /// </summary>
    static string SiteBase()
    {
        string env = Environment.GetEnvironmentVariable("FL_SITE") ?? "";
        if (!string.IsNullOrWhiteSpace(env)) return env.TrimEnd('/');
        return "http://203.0.113.10:777";
    }
    
    /// <summary>
    /// Rebuilds the account overlay from scratch each call, disposing any earlier one so no old
    /// controls stay attached. The new panel starts hidden. Its Tag holds the inner card, which
    /// ShowAccountPanel and HideAccountPanel pass to the animation helpers. Failures are only
    /// logged.
    /// </summary>
    void BuildAccountOverlay()
    {
        // 账户浮层：整体重建，避免旧控件残留
        try
        {
            if (_accountPanel != null)
            {
                try { Controls.Remove(_accountPanel); _accountPanel.Dispose(); } catch { }
                _accountPanel = null;
            }
            _accountPanel = new DimPanel { Left = 0, Top = 38, Width = ClientSize.Width, Height = ClientSize.Height - 38, Visible = false };
            var card = new Panel { Width = 304, Height = 490, BackColor = Surface };
            card.Paint += (_, e) => { using var pen = new Pen(Line); e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1); };

            var title = new Label { Text = Lang.T("uc.title"), Left = 0, Top = 22, Width = 304, Height = 26,
                TextAlign = ContentAlignment.MiddleCenter, ForeColor = TextMain, Font = Fonts.Ui(12.5f, FontStyle.Bold) };
            var close = new CloseGlyph { Left = 268, Top = 14, Width = 26, Height = 26 };
            close.Click += (_, _) => HideAccountPanel();

            // Value labels are kept in fields so other methods can fill them later; here they only
            // get position and style.
            _rowUser = NewRowValue();
            _rowState = NewRowValue();
            _rowDays = NewRowValue();
            _rowExpire = NewRowValue();
            // Rows are 36 pixels apart (74, 110, 146, 182), with the caption at x 26 and the value
            // at x 110.
            foreach (var (label, value, top) in new[] { (Lang.T("uc.user"), _rowUser, 74), (Lang.T("uc.state"), _rowState, 110), (Lang.T("uc.days"), _rowDays, 146), (Lang.T("uc.expireTime"), _rowExpire, 182) })
            {
                card.Controls.Add(new Label { Text = label, Left = 26, Top = top, Width = 80, Height = 20, ForeColor = TextSub, Font = Fonts.Ui(9f) });
                value.SetBounds(110, top, 168, 20);
                value.ForeColor = TextMain;
                value.Font = Fonts.Ui(9f);
                card.Controls.Add(value);
            }
            // Menu rows sit 48 pixels apart, from 226 to 418. Rows that open another dialog or
            // leave the page hide this overlay first; the password row keeps it open.
            var payRow = new MenuRow("充 值") { Left = 26, Top = 226 };
            payRow.Click += async (_, _) => { HideAccountPanel(); await ShowWeChatPayAsync(); };

            var changeRow = new MenuRow(Lang.T("uc.changePwd")) { Left = 26, Top = 274 };
            changeRow.Click += async (_, _) => await ChangePasswordAsync();

            _resetMachine = new MenuRow(Lang.T("uc.resetMachine")) { Left = 26, Top = 322 };
            _resetMachine.Click += async (_, _) => { HideAccountPanel(); await ResetMachineAsync(); };

            var logoutRow = new MenuRow(Lang.T("uc.logout")) { Left = 26, Top = 370 };
            logoutRow.Click += (_, _) => { HideAccountPanel(); Logout(); };

            var updRow = new MenuRow("检查更新") { Left = 26, Top = 418 };
            updRow.Click += async (_, _) => { HideAccountPanel(); await CheckUpdateWithDialogAsync(); };

            card.Controls.AddRange(new Control[] { title, close, payRow, changeRow, _resetMachine, logoutRow, updRow });
            close.BringToFront();
            _accountPanel.Controls.Add(card);
            Controls.Add(_accountPanel);
            // Show and Hide find the card through Tag and cast it to Panel.
            _accountPanel.Tag = card;
            card.Left = (ClientSize.Width - card.Width) / 2;
            card.Top = Math.Max(12, (ClientSize.Height - 38 - card.Height) / 2);
        }
        catch (Exception ex)
        {
            AppendLog(Lang.T("log.ucFail", ex.Message));
        }
    }

    static Label NewRowValue() => new Label { AutoSize = false, BackColor = Color.Transparent, ForeColor = TextMain, Font = Fonts.Ui(9f) };

    /// <summary>
    /// Does nothing until BuildAccountOverlay has run. Status is refreshed first so the rows hold
    /// current values as the overlay animates in.
    /// </summary>
    void ShowAccountPanel()
    {
        if (_accountPanel == null) return;
        RefreshStatus();
        _accountPanel.BringToFront();
        AnimateDialogIn(_accountPanel, (Panel)_accountPanel.Tag!);
    }

    void HideAccountPanel()
    {
        if (_accountPanel == null) return;
        AnimateDialogOut(_accountPanel, (Panel)_accountPanel.Tag!);
    }

    /// <summary>
    /// Validates input and posts a LoginRequest with the machine ID and client version. On success
    /// it stores the session, saves the account name and cross-fades to the main page; an HTTP
    /// error shows a localized message and refocuses the password. A network exception instead
    /// switches _server to the next untried candidate and calls this method again. Each fallback
    /// adds both servers to _triedServers, so every candidate is tried at most once before the
    /// error is shown and the set is cleared.
    /// </summary>
    async Task LoginAsync()
    {
        string user = _user.Text.Trim();
        string pass = _pass.Text;
        if (user.Length == 0) { SetMsg(Lang.T("msg.needAccount"), Err); return; }
        if (pass.Length == 0) { SetMsg(Lang.T("msg.needPassword"), Err); return; }
        _loginBtn.Enabled = false;
        SetMsg("", TextSub);
        _overlay.ShowLoading(Lang.T("login.loading"));
        try
        {
            var req = new LoginRequest("", ClientCli.MachineId(), ClientVersion, user, pass);
            // A 12 s limit; a timeout throws and takes the fallback path.
            using var loginCts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            var resp = await _http.PostAsJsonAsync(ServerBase() + "/api/login", req, loginCts.Token);
            string body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                string friendly = DescribeHttpError(resp.StatusCode, body);
                _overlay.ShowError(Lang.T("login.fail"), ServerText.Localize(friendly));
                AppendLog(Lang.T("log.loginFail", (int)resp.StatusCode, friendly, body));
                await Task.Delay(1800);
                _overlay.Visible = false;
                _loginBtn.Enabled = true;
                SetMsg(friendly, Err);
                _loginBtn.Enabled = true;
                _pass.Focus();
                _pass.SelectAll();
                return;
            }
            // Property names match case-insensitively; a body that is literally null gives a null
            // session and the bad-login message.
            _session = JsonSerializer.Deserialize<LoginResponse>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (_session == null)
            {
                SetMsg(Lang.T("msg.badLogin"), Err);
                _loginBtn.Enabled = true;
                return;
            }
            SaveAccount(user);
            // A successful login clears the fallback history, so the next failure starts over with
            // all candidates.
            _triedServers.Clear();
            _accountInfo.Text = user + "   " + Lang.T("account.expireAt", DateTimeOffset.FromUnixTimeSeconds(_session.Expire).ToLocalTime().ToString("yyyy-MM-dd"));
            // Prefers AccountExpire and falls back to Expire when it is null.
            _overlay.ShowSuccess(Lang.T("login.ok"), user + " · " + Lang.T("account.expireAt", DateTimeOffset.FromUnixTimeSeconds(_session.AccountExpire ?? _session.Expire).ToLocalTime().ToString("yyyy-MM-dd")));
            await Task.Delay(700);
            _overlay.Visible = false;
            // Inside the cross-fade the main page is reset to idle with an empty game list.
            // _kicked is cleared so a later forced-offline is handled again, and the watchdog
            // starts.
            CrossFade(() =>
            {
                ApplyWindowMode(false);
                _loginPage.Visible = false;
                _mainPage.Visible = true;
                _kicked = false;
                _watchdog.Start();

                _action.State = ActionButtonState.Idle;
                _games = Array.Empty<string>();
                _routes = 0;
                _gameHead.Text = Lang.T("main.games");
                _gameHead.ForeColor = TextDim;
                UpdateGameDisplay(Array.Empty<string>(), 0);
            });
            AppendLog(Lang.T("log.loginOk", _session.TunIp, _session.Node.Endpoint));
        }
        catch (Exception ex)
        {
            string[] candidates = { "https://node-a.example:5080", "https://node-b.example:5080", "https://node-b.example" };
            string current = _server.TrimEnd('/');
            // Picks the first candidate that is neither the current server (trailing slashes
            // trimmed, case ignored) nor already tried.
            string? next = candidates.FirstOrDefault(u => !string.Equals(u, current, StringComparison.OrdinalIgnoreCase) && !_triedServers.Contains(u));
            if (next != null)
            {
                _triedServers.Add(current);
                _triedServers.Add(next);
                AppendLog(Lang.T("log.fallback", ex.Message, next));
                _server = next;
                _overlay.Visible = false;
                // Recursive retry; this call's finally still runs afterwards and re-enables the
                // button.
                await LoginAsync();
                return;
            }
            _triedServers.Clear();
            string friendlyErr = DescribeNetworkError(ex);
            _overlay.ShowError(Lang.T("login.fail"), ServerText.Localize(friendlyErr));
            AppendLog(Lang.T("log.netFail", friendlyErr, ex.Message));
            await Task.Delay(1800);
            _overlay.Visible = false;
            _loginBtn.Enabled = true;
            SetMsg(friendlyErr, Err);
        }
        finally
        {
            // Runs on every path, including success and after a recursive retry.
            _loginBtn.Enabled = true;
        }
    }
    
    /// <summary>
    /// Watches one connection attempt through up to 20 one-second checks. It stops early once the
    /// given source is cancelled, _client is null or the client reports connected. If it is still
    /// unconnected after 20 s, it shows a timeout in the game header and calls Disconnect.
    /// </summary>
    async Task WatchConnectAsync(CancellationTokenSource cts)
    {
        // 20 秒探活，兼顾慢网/慢游戏别被误伤
        for (int i = 0; i < 20; i++)
        {
            await Task.Delay(1000);
            if (cts.IsCancellationRequested || _client == null) return;
            if (_client.Connected) return;
        }
        // Read once so the check below and the teardown act on the same instance.
        var client = _client;
        if (client != null && !client.Connected && !cts.IsCancellationRequested)
        {
            AppendLog(Lang.T("log.connectTimeout"));
            _gameHead.Text = Lang.T("main.connectTimeout");
            _gameHead.ForeColor = Err;
            Disconnect();
        }
    }

    /// <summary>
    /// Starts a tunnel session. It tears down any previous one, builds a TunnelClient for the
    /// current session and runs it on a thread-pool thread until its token is cancelled. The
    /// returned task completes only when RunAsync ends. An exception from RunAsync is logged on the
    /// UI thread and followed by Disconnect.
    /// </summary>
    async Task ConnectAsync()
    {
        if (_session == null) return;
        Disconnect();

        _cts = new CancellationTokenSource();
        // The gateway falls back to a fixed value when the session carries none.
        var config = new ClientConfig(ServerBase(), "", ClientCli.MachineId(), Lang.T("tun.name"), _session.Gateway ?? "10.66.0.1", false, 10);
        _client = new TunnelClient(config) { EchoToConsole = false };
        // Each event is posted to the UI thread with BeginInvoke. Game and route updates pass only
        // the value that changed, with null in the other slot.
        _client.ForcedOffline += reason => BeginInvoke(new Action(() => KickOffline(reason)));
        _client.Log += msg => BeginInvoke(new Action(() => AppendLog(msg)));
        _client.GamesChanged += games => BeginInvoke(new Action(() => UpdateGameDisplay(games, null)));
        _client.RouteCountChanged += n => BeginInvoke(new Action(() => UpdateGameDisplay(null, n)));

        _action.State = ActionButtonState.Busy;
        _games = Array.Empty<string>();
        _routes = 0;
        _gameHead.Text = Lang.T("main.connecting");
        // Iterating backwards keeps indexes valid even when disposing removes a child from the
        // collection.
        for (int i = _gameList.Controls.Count - 1; i >= 0; i--) _gameList.Controls[i].Dispose();
        _gameList.Controls.Clear();

        var token = _cts.Token;
        // The watchdog runs unawaited on the same source, so Disconnect's cancel also ends the
        // watch.
        _ = WatchConnectAsync(_cts);
        // Captured locally so the background run keeps this session even if _session is cleared
        // meanwhile.
        var session = _session;
        await Task.Run(async () =>
        {
            try
            {
                await _client.RunAsync(token, session);
            }
            catch (Exception ex)
            {
                BeginInvoke(new Action(() =>
                {
                    AppendLog(Lang.T("log.error", ex.Message));
                    Disconnect();
                }));
            }
        });
    }

    /// <summary>后台踢下线 → 用户可见的明确提示，并回到登录页（不静默掉线）。</summary>
    async void KickOffline(string reason)
    {
        // _kicked limits this to once per login, and LoginAsync clears it again. The reason is
        // shown for 2.6 s, then client and session are dropped and the login page returns.
        if (_kicked) return;
        _kicked = true;
        // Each teardown step swallows its own exceptions, so the user still gets the message and
        // the login page.
        try { _watchdog.Stop(); } catch { }
        try { Disconnect(); } catch { }

        _overlay.ShowError(Lang.T("login.kicked"), ServerText.Localize(reason));
        AppendLog(Lang.T("log.kicked", reason));
        await Task.Delay(2600);
        _overlay.Visible = false;

        _client = null;
        _session = null;
        ApplyWindowMode(login: true);
        _mainPage.Visible = false;
        CrossFade(() =>
        {
            _loginPage.Visible = true;
            _mainPage.Visible = false;
            _action.State = ActionButtonState.Idle;
        });
        _pass.SelectAll();
        // The localized reason stays under the login form after the overlay hides.
        SetMsg(ServerText.Localize(reason), Err);
        _loginBtn.Enabled = true;
    }
    
    /// <summary>
    /// Cancels and disposes the current connection source, which ends RunAsync and
    /// WatchConnectAsync through their token. _cts is swapped to null first, so a second call finds
    /// nothing to cancel. _client itself is left in place. The game area is reset only while a
    /// session exists and _updating is false.
    /// </summary>
    void Disconnect()
    {
        try
        {
            var cts = _cts;
            _cts = null;
            try { cts?.Cancel(); } catch { }
            try { cts?.Dispose(); } catch { }
        }
        catch { }
        try
        {
            _action.State = ActionButtonState.Idle;
            if (_session != null && !_updating)
            {
                _gameHead.Text = Lang.T("main.games");
                _gameHead.ForeColor = TextDim;
                UpdateGameDisplay(Array.Empty<string>(), 0);
            }
        }
        catch { }
    }

    /// <summary>
    /// Unlike KickOffline, this switches pages directly, with no cross-fade or overlay, and clears
    /// the password.
    /// </summary>
    void Logout()
    {
        Disconnect();
        _client = null;
        _session = null;
        ApplyWindowMode(login: true);
        _mainPage.Visible = false;

        _loginPage.Visible = true;
        _pass.Clear();
        SetMsg("", TextSub);
    }

    /// <summary>
    /// After confirmation, posts the token with days = 3 to the reset-machine endpoint. On success
    /// the server's expire replaces both session expiry fields. Failures are only logged.
    /// </summary>
    async Task ResetMachineAsync()
    {
        if (_session == null) { SetMsg(Lang.T("msg.needLogin"), Err); return; }
        if (!await ShowConfirmAsync(Lang.T("uc.resetMachine"), Lang.T("dlg.resetWarn"), Lang.T("dlg.confirmReset"), Lang.T("common.cancel"))) return;
        try
        {
            var resp = await _http.PostAsJsonAsync(ServerBase() + "/api/reset-machine", new { token = _session.Token, days = 3 });
            string body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                AppendLog(Lang.T("log.resetFail", ExtractError(body)));
                return;
            }
            // 解析延长后的到期时间
            using var doc = JsonDocument.Parse(body);
            long exp = doc.RootElement.GetProperty("expire").GetInt64();
            _session.Expire = exp; _session.AccountExpire = exp;
            string date = DateTimeOffset.FromUnixTimeSeconds(exp).ToLocalTime().ToString("yyyy-MM-dd");
            // Keeps the text before the first "   到期" marker and appends the new date; if the
            // marker is absent, Split returns the whole text and the date is added after it.
            _accountInfo.Text = _accountInfo.Text.Split("   到期")[0] + "   到期 " + date;
            AppendLog(Lang.T("log.resetOk", date));
        }
        catch (Exception ex)
        {
            AppendLog(Lang.T("log.resetFail", ex.Message));
        }
    }
}
