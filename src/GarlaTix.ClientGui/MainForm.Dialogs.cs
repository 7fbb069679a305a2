/*
 * Provides the form's overlay dialogs (a reusable confirm/info card and a rebuilt-per-call input
 * card), their snapshot fade animations, the tray and language menus, the password change flow,
 * translation of server and network failures into readable text, and loading and saving the
 * remembered account. Each dialog method returns a Task completed through a TaskCompletionSource
 * field when a button or the close glyph is clicked, so callers simply await the user's answer.
 * The overlays are DimPanels placed below a 38-pixel strip at the top of the client area. The card
 * is replaced by a bitmap snapshot in a RotateSplash that fades while the panel's Dim level ramps.
 * The error helpers chain: DescribeHttpError relies on ExtractError and only falls back to the
 * status code when no message was found in the body.
 */
using System.Drawing;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarlaTix.Client;
using GarlaTix.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using GarlaTix.Ui;

namespace GarlaTix.ClientGui;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Palette shared by the custom-drawn controls here: dialog cards fill with Surface and draw a
    /// one-pixel Line border, and input fields use Bg behind borderless text boxes.
    /// </summary>
    private static readonly Color Bg = ColorTranslator.FromHtml("#17181B");
    private static readonly Color Surface = ColorTranslator.FromHtml("#1F2124");
    private static readonly Color SurfaceHover = ColorTranslator.FromHtml("#26282C");
    private static readonly Color Line = ColorTranslator.FromHtml("#34373D");
    private static readonly Color TextMain = ColorTranslator.FromHtml("#E9EAEC");
    private static readonly Color TextSub = ColorTranslator.FromHtml("#85898F");
    private static readonly Color TextDim = ColorTranslator.FromHtml("#4A4E55");
    private static readonly Color Accent = ColorTranslator.FromHtml("#D4B36A");
    private static readonly Color AccentHover = ColorTranslator.FromHtml("#E2C583");
    private static readonly Color OnAccent = ColorTranslator.FromHtml("#17181B");
    private static readonly Color Ok = ColorTranslator.FromHtml("#7FD1A6");
    private static readonly Color Err = ColorTranslator.FromHtml("#E08B8B");

    private sealed partial record Saved
    {
        /// <summary>
        /// Server and Pass default to null, and SaveAccount passes null for Pass when there is no
        /// password or Protect fails.
        /// </summary>
        public Saved(string User, string? Server = null, string? Pass = null)
        {
            this.User = User;
            this.Server = Server;
            this.Pass = Pass;
        }

        public string User { get; init; }
    }

    private async Task<bool> ShowConfirmAsync(string title, string message, string okText, string cancelText)
    {
        // Starts hiding any confirm card still on screen before a new completion source replaces
        // the field that ConfirmResult completes.
        HideConfirm();
        // RunContinuationsAsynchronously keeps the awaiting caller from running inline inside the
        // click handler that calls TrySetResult.
        _confirmTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The confirm overlay and its card are built once and reused, and later calls only swap
        // the texts.
        if (_confirmPanel is null)
        {
            _confirmPanel = new DimPanel { Left = 0, Top = 38, Width = ClientSize.Width, Height = ClientSize.Height - 38, Visible = false };
            var card = new Panel { Width = 304, Height = 196, BackColor = Surface };
            card.Paint += (_, e) => { using var pen = new Pen(Line); e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1); };
            var titleLabel = new Label { Left = 0, Top = 20, Width = 304, Height = 24, ForeColor = TextMain, TextAlign = ContentAlignment.MiddleCenter, Font = Fonts.Ui(11.5F, FontStyle.Bold) };
            var msgLabel = new Label { Left = 0, Top = 50, Width = 304, Height = 36, ForeColor = TextSub, TextAlign = ContentAlignment.MiddleCenter, Font = Fonts.Ui(8.5F) };
            var ok = new FlatButton(Lang.T("common.ok")) { Left = 22, Top = 98, Width = 268, Height = 40, IsPrimary = true };
            ok.Click += (_, _) => ConfirmResult(true);
            var close = new CloseGlyph { Left = 268, Top = 10, Width = 26, Height = 26 };
            close.Click += (_, _) => ConfirmResult(false);
            var cancel = new Label { Text = Lang.T("common.cancel"), Left = 22, Top = 148, Width = 268, Height = 20, TextAlign = ContentAlignment.MiddleCenter, ForeColor = TextSub, Cursor = Cursors.Hand, Font = Fonts.Ui(8.5F) };
            cancel.Click += (_, _) => ConfirmResult(false);
            card.Controls.AddRange(new Control[] { titleLabel, msgLabel, ok, cancel, close });
            close.BringToFront();
            _confirmPanel.Controls.Add(card);
            _confirmCard = card;
            Controls.Add(_confirmPanel);
            // Keeps the four text-bearing controls in a fixed order, and the casts below index
            // them as title, message, OK, cancel.
            _confirmPanel.Tag = new object[] { titleLabel, msgLabel, ok, cancel };
        }
        var controls = (object[])_confirmPanel.Tag!;
        ((Label)controls[0]).Text = title;
        ((Label)controls[1]).Text = message;
        ((FlatButton)controls[2]).Text = okText;
        ((Label)controls[3]).Text = cancelText;
        _confirmPanel.BringToFront();
        if (_confirmCard is not null)
        {
            // The card is centred within the overlay, not the whole client area, because the
            // overlay starts 38 pixels down.
            _confirmCard.Left = (_confirmPanel.Width - _confirmCard.Width) / 2;
            _confirmCard.Top = (_confirmPanel.Height - _confirmCard.Height) / 2;
        }
        _confirmPanel.BringToFront();
        _confirmPanel.Visible = true;
        return await _confirmTcs.Task;
    }

    private void ConfirmResult(bool result)
    {
        HideConfirm();
        // TrySetResult ignores a second click that arrives during the fade-out, so only the first
        // answer counts.
        _confirmTcs?.TrySetResult(result);
    }

    private void HideConfirm()
    {
        if (_confirmPanel is null)
        {
            return;
        }
        // Treats the first child as the card, and without a Panel there it hides the overlay at
        // once with no animation.
        Panel? card = _confirmPanel.Controls.Count > 0 ? _confirmPanel.Controls[0] as Panel : null;
        if (card is null)
        {
            _confirmPanel.Visible = false;
            return;
        }
        AnimateDialogOut(_confirmPanel, card);
    }

    private void ShowTrayMenu(Point screenPoint)
    {
        // The menu object is reused across right-clicks and recreated only once it has been
        // disposed.
        if (_trayMenu is null || _trayMenu.IsDisposed)
        {
            _trayMenu = new TrayMenu();
        }
        var items = new List<TrayMenu.Item>
        {
            new("显示主界面", () => RestoreFromTray()),
            TrayMenu.Item.Separator(),
            new("连接", () =>
            {
                RestoreFromTray();
                // Re-checks the session and state at click time, because the Enabled flag below
                // reflects the state only when the menu was opened.
                if (_session != null && _action.State == ActionButtonState.Idle)
                {
                    // Fire-and-forget: the menu callback does not wait for the connection attempt.
                    _ = ConnectAsync();
                }
            })
            {
                Enabled = _action.State == ActionButtonState.Idle
            },
            new(Lang.T("btn.disconnect"), () =>
            {
                if (_action.State == ActionButtonState.Connected)
                {
                    Disconnect();
                }
            })
            {
                Enabled = _action.State == ActionButtonState.Connected
            },
            TrayMenu.Item.Separator(),
            new("退出", ExitApp),
        };
        _trayMenu.ShowAt(items, screenPoint);
    }

    private void AnimateDialogIn(Panel overlay, Panel card)
    {
        overlay.Visible = true;
        overlay.BringToFront();
        if (overlay is DimPanel dp)
        {
            dp.Dim = 0;
        }

        // Bitmap rejects zero dimensions, so each side is clamped to at least 1 pixel for a card
        // that has not been laid out yet.
        var bmpIn = new Bitmap(Math.Max(1, card.Width), Math.Max(1, card.Height));
        card.DrawToBitmap(bmpIn, new Rectangle(0, 0, card.Width, card.Height));
        // The real card stays hidden while its snapshot fades in and is shown only on the last
        // tick.
        card.Visible = false;
        var splashIn = new RotateSplash { Bounds = card.Bounds, Image = bmpIn };
        overlay.Controls.Add(splashIn);
        splashIn.BringToFront();

        int n = 0;
        // A WinForms timer ticks on the UI thread, so the lambda can touch controls directly.
        var t = new System.Windows.Forms.Timer { Interval = 16 };
        t.Tick += (_, _) =>
        {
            n++;
            // Runs 13 ticks of 16 ms with an ease-out cubic; at tick 6, p is about 0.46, eased is
            // about 0.84 and Dim is about 143 of the final 170.
            double p = Math.Min(1.0, n / 13.0);
            double eased = 1 - Math.Pow(1 - p, 3);
            splashIn.Angle = 0f;
            splashIn.OffsetX = 0;
            splashIn.Opacity = (float)eased;
            if (overlay is DimPanel dp2)
            {
                dp2.Dim = (int)(170 * eased);
            }
            splashIn.Invalidate();
            if (p >= 1.0)
            {
                t.Stop();
                t.Dispose();
                overlay.Controls.Remove(splashIn);
                splashIn.Dispose();
                bmpIn.Dispose();
                card.Visible = true;
            }
        };
        t.Start();
    }

    private void AnimateDialogOut(Panel overlay, Panel card)
    {
        // Hiding a dialog that is not shown is a no-op, which lets the Show methods call Hide
        // unconditionally first.
        if (!overlay.Visible)
        {
            return;
        }

        var bmp = new Bitmap(Math.Max(1, card.Width), Math.Max(1, card.Height));
        card.DrawToBitmap(bmp, new Rectangle(0, 0, card.Width, card.Height));
        card.Visible = false;
        var splash = new RotateSplash
        {
            Bounds = card.Bounds,
            Image = bmp,
            Angle = 0f,
            Opacity = 1f,
        };
        overlay.Controls.Add(splash);
        splash.BringToFront();

        int step = 0;
        var timer = new System.Windows.Forms.Timer { Interval = 16 };
        timer.Tick += (_, _) =>
        {
            if (splash.IsDisposed)
            {
                // 新对话框已在这层遮罩上打开并释放了旧卡片：淡出就此结束，不再隐藏遮罩
                timer.Stop();
                timer.Dispose();
                bmp.Dispose();
                return;
            }
            step++;
            // Runs 10 ticks with an ease-in square; at tick 5, pr is 0.5, eased is 0.25, opacity
            // is 0.75 and Dim is (int)(170 * 0.75) = 127.
            double pr = Math.Min(1.0, step / 10.0);
            double eased = pr * pr;
            splash.Angle = 0f;
            splash.OffsetX = 0;
            splash.Opacity = (float)(1 - eased);
            if (overlay is DimPanel dp)
            {
                dp.Dim = (int)(170 * (1 - eased));
            }
            splash.Invalidate();
            if (pr >= 1.0)
            {
                timer.Stop();
                timer.Dispose();
                overlay.Controls.Remove(splash);
                splash.Dispose();
                bmp.Dispose();
                overlay.Visible = false;
                // The card is made visible again after the overlay hides, so the reused confirm
                // card is present the next time its overlay is shown.
                card.Visible = true;
            }
        };
        timer.Start();
    }

    private async Task ChangePasswordAsync()
    {
        // Without a signed-in session there is no token to send, so the account panel opens
        // instead.
        if (_session is null)
        {
            ShowAccountPanel();
            return;
        }
        // Field order is fixed: index 0 is the old password, 1 the new one, 2 the confirmation.
        string[]? input = await ShowInputAsync(Lang.T("dlg.changePwd"), new[]
        {
            (Lang.T("dlg.oldPwd"), ""),
            (Lang.T("dlg.newPwd"), ""),
            (Lang.T("dlg.confirmPwd"), ""),
        });
        // Null means the dialog was closed with the close glyph.
        if (input is null)
        {
            return;
        }
        // The local checks run in order (length of at least 6, match with the confirmation,
        // differs from the old password), so only the first failing rule is reported.
        if (input[1].Length < 6)
        {
            await ShowInfoAsync("修改失败", "新密码至少 6 位");
            return;
        }
        if (input[1] != input[2])
        {
            await ShowInfoAsync("修改失败", "两次输入的新密码不一致");
            return;
        }
        if (input[1] == input[0])
        {
            await ShowInfoAsync("修改失败", "新密码不能与原密码相同");
            return;
        }
        try
        {
            var resp = await _http.PostAsJsonAsync(ServerBase() + "/api/password", new
            {
                token = _session.Token,
                oldPassword = input[0],
                newPassword = input[1],
            });
            // The body is read before checking the status because ExtractError needs it for the
            // failure message.
            string body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                await ShowInfoAsync("修改失败", ExtractError(body));
                return;
            }
            // On success the password box takes the new value and SaveAccount re-stores it, so a
            // remembered password stays valid.
            _pass.Text = input[1];
            SaveAccount(_user.Text.Trim());
            await ShowInfoAsync("修改成功", "下次登录请使用新密码");
        }
        catch (Exception ex)
        {
            // Any exception, including network failures, is shown with its raw message.
            await ShowInfoAsync("修改失败", ex.Message);
        }
    }

    private async Task<string[]?> ShowInputAsync(string title, params (string Label, string Value)[] fields)
    {
        HideInput();
        _inputTcs = new TaskCompletionSource<string[]?>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (_inputPanel is null)
        {
            _inputPanel = new DimPanel
            {
                Left = 0,
                Top = 38,
                Width = ClientSize.Width,
                Height = ClientSize.Height - 38,
                Visible = false,
            };
            Controls.Add(_inputPanel);
        }
        // Bounds are reset on every call so the overlay follows the current client size.
        _inputPanel.SetBounds(0, 38, ClientSize.Width, ClientSize.Height - 38);
        // Disposing a control removes it from its parent's collection, so the loop walks backwards
        // to keep the remaining indices valid.
        for (int i = _inputPanel.Controls.Count - 1; i >= 0; i--) _inputPanel.Controls[i].Dispose();   // 上一张卡片连同其控件一并释放
        _inputPanel.Controls.Clear();
        int rowH = 62;
        // Height is the title area plus one 62-pixel row per field plus the gap, button and bottom
        // margin; for three fields it is 54 + 186 + 14 + 42 + 16 = 312, putting OK at 254.
        int height = 54 + fields.Length * rowH + 14 + 42 + 16;
        var card = new Panel { Width = 304, Height = height, BackColor = Surface };
        card.Paint += (_, e) => { using var pen = new Pen(Line); e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1); };
        var titleLab = new Label { Text = title, Left = 0, Top = 16, Width = 304, Height = 26, TextAlign = ContentAlignment.MiddleCenter, ForeColor = TextMain, Font = Fonts.Ui(12F, FontStyle.Bold) };
        card.Controls.Add(titleLab);
        var boxes = new List<TextBox>();
        int y = 54;
        foreach (var (labText, val) in fields)
        {
            var lab = new Label { Text = labText, Left = 26, Top = y, Width = 252, Height = 16, ForeColor = TextSub, Font = Fonts.Ui(8F) };
            var wrap = new Panel { Left = 26, Top = y + 18, Width = 252, Height = 34, BackColor = Bg };
            wrap.Paint += (_, e) => { using var pen = new Pen(Line); e.Graphics.DrawRectangle(pen, 0, 0, wrap.Width - 1, wrap.Height - 1); };
            var box = new TextBox { BorderStyle = BorderStyle.None, BackColor = Bg, ForeColor = TextMain, Font = Fonts.Ui(9.5F), Text = val };
            box.SetBounds(9, 9, 234, 20);
            wrap.Controls.Add(box);
            boxes.Add(box);
            card.Controls.Add(lab);
            card.Controls.Add(wrap);
            // Each row holds a 16-pixel label and, 18 pixels lower, a 34-pixel bordered wrapper
            // around the text box.
            y += rowH;
        }
        var ok = new FlatButton(Lang.T("common.ok")) { Left = 26, Top = height - 58, Width = 252, Height = 42, IsPrimary = true };
        ok.Click += (_, _) =>
        {
            // Values are read before HideInput starts the fade, in field order, so the result
            // array lines up with the fields passed in.
            string[] vals = boxes.Select(b => b.Text).ToArray();
            HideInput();
            _inputTcs?.TrySetResult(vals);
        };
        var close = new CloseGlyph { Left = 268, Top = 10, Width = 26, Height = 26 };
        close.Click += (_, _) =>
        {
            HideInput();
            _inputTcs?.TrySetResult(null);
        };
        card.Controls.AddRange(new Control[] { ok, close });
        close.BringToFront();
        _inputPanel.Controls.Add(card);
        card.Left = (ClientSize.Width - card.Width) / 2;
        // Vertical centring is measured inside the overlay, and the card is never placed closer
        // than 16 pixels to the overlay's top.
        card.Top = Math.Max(16, (ClientSize.Height - 38 - card.Height) / 2);
        AnimateDialogIn(_inputPanel, card);
        if (boxes.Count > 0)
        {
            // Focus goes to the first text box so the user can type immediately.
            boxes[0].Focus();
        }
        return await _inputTcs.Task;
    }

    private async Task ShowInfoAsync(string title, string message)
    {
        // The result is discarded, so OK, the blank cancel label and the close glyph all just
        // dismiss the message.
        await ShowConfirmAsync(title, message, Lang.T("common.ok"), "");
    }

    private void HideInput()
    {
        if (_inputPanel is null)
        {
            return;
        }
        Panel? card = _inputPanel.Controls.Count > 0 ? _inputPanel.Controls[0] as Panel : null;
        if (card is null)
        {
            _inputPanel.Visible = false;
            return;
        }
        AnimateDialogOut(_inputPanel, card);
    }

    private void SetLoginStatus(string text, Color color)
    {
        // Guards against status updates that arrive after the label has been disposed.
        if (_loginStatusLabel.IsDisposed)
        {
            return;
        }
        _loginStatusLabel.Text = text;
        _loginStatusLabel.ForeColor = color;
    }

    // 切语言：整窗快照淡出 + 原地换文案。
    private void CrossFade(Action apply)
    {
        // With no size there is nothing to snapshot, so the change is applied without a fade.
        if (Width <= 0 || Height <= 0)
        {
            apply();
            return;
        }
        Bitmap snapshot;
        try
        {
            // The snapshot is taken before apply runs, so the fade overlay shows the old look over
            // the already-changed controls.
            snapshot = new Bitmap(Width, Height);
            DrawToBitmap(snapshot, new Rectangle(0, 0, Width, Height));
        }
        catch
        {
            apply();
            return;
        }
        apply();
        var fade = new SnapshotFade(snapshot) { Dock = DockStyle.Fill };
        Controls.Add(fade);
        fade.BringToFront();
        fade.Start();
    }

    private void RefreshAccountPanelTexts()
    {
        if (_accountPanel is null)
        {
            return;
        }
        // The panel's texts are fixed at build time, so it is rebuilt and reopened only if it was
        // showing.
        bool was = _accountPanel.Visible;
        try
        {
            Controls.Remove(_accountPanel);
            _accountPanel.Dispose();
        }
        catch
        {
        }
        _accountPanel = null;
        BuildAccountOverlay();
        if (was)
        {
            ShowAccountPanel();
        }
    }

    private void ShowLanguageMenu(Control anchor)
    {
        // Places the menu 4 pixels below the anchor, converted to screen coordinates because the
        // menu is shown as a separate window.
        Point pt = anchor.PointToScreen(new Point(0, anchor.Height + 4));
        var menu = new LangMenu(pt, Lang.Current);
        menu.Picked += code =>
        {
            Lang.Set(code);
            // The choice is persisted before the texts swap, and the log line is written in the
            // new language.
            Lang.Save();
            CrossFade(() => ApplyLanguage());
            AppendLog(Lang.T("log.langChanged", Lang.DisplayName(code)));
        };
        menu.Show(FindForm()!);
    }

    private void ApplyLanguage()
    {
        void ApplyTo(Control root)
        {
            foreach (Control c in root.Controls)
            {
                // Only controls whose Tag is a known string key are relabelled, and the walk
                // recurses into every child regardless.
                if (c.Tag is string key && Lang.Has(key) && !string.IsNullOrEmpty(key))
                {
                    try { c.Text = Lang.T(key); } catch { }
                }
                ApplyTo(c);
            }
        }
        ApplyTo(_loginPage);
        ApplyTo(_mainPage);
        // Controls without a Tag key are refreshed explicitly below.
        _loginBtn.Text = Lang.T("login.button");
        _action.Invalidate();
        RefreshAccountPanelTexts();
        BuildRegisterOverlay();
        UpdateGameDisplay(_games, _routes);
        if (_session is not null)
        {
            _accountExpire.Text = Lang.T("account.expireAt",
                DateTimeOffset.FromUnixTimeSeconds(_session.AccountExpire ?? _session.Expire)
                    .ToLocalTime().ToString("yyyy-MM-dd"));
        }
        _gameHead.Text = _action.State == ActionButtonState.Busy ? Lang.T("main.connecting") : Lang.T("main.games");
    }

    private static void Trace(string msg)
    {
        try { File.AppendAllText(@"C:\lab\pay_dlg.log", DateTime.Now.ToString("HH:mm:ss.fff") + " " + msg + Environment.NewLine); } catch { }
    }

    private void SetMsg(string text, Color color)
    {
        _loginMsg.Text = text;
        _loginMsg.ForeColor = color;
    }

    private void AppendLog(string msg)
    {
        _log.AppendText($"[{DateTime.Now:HH:mm:ss}] {msg}{Environment.NewLine}");
        // Moves the caret to the end and scrolls so the newest line stays visible.
        _log.SelectionStart = _log.TextLength;
        _log.ScrollToCaret();
    }

    private string ServerBase()
    {
        return _server;
    }

    // 服务器返回体里人话在 error 字段（{"ok":false,"error":"密钥无效"}）。
    private static string ExtractError(string body)
    {
        string reason = "";
        try
        {
            // Parsing an empty or non-JSON body throws, and so does GetString on a non-string
            // value; both are caught and leave reason empty.
            using (JsonDocument doc = JsonDocument.Parse(body))
            {
                // The error field takes precedence, and reason is read only when error is absent.
                if (doc.RootElement.TryGetProperty("error", out var e))
                {
                    reason = e.GetString() ?? "";
                }
                else if (doc.RootElement.TryGetProperty("reason", out var r))
                {
                    reason = r.GetString() ?? "";
                }
            }
        }
        catch
        {
            // 非 JSON：5xx / 网关页 / CDN 错误页
        }
        if (reason.Length > 0)
        {
            // A localized text is used when ServerText.Localize changes the string; otherwise
            // specific denial texts map to err.denied, and anything else is shown as sent.
            string low = ServerText.Localize(reason);
            if (low != reason)
            {
                return low;
            }
            if (reason.Contains("unauthorized") || reason.Contains("密钥无效"))
            {
                return Lang.T("err.denied");
            }
            return reason;
        }
        // With no usable message a blank body yields err.empty and any other body yields
        // err.unknown.
        return string.IsNullOrWhiteSpace(body) ? Lang.T("err.empty") : Lang.T("err.unknown");
    }

    // 非 2xx：优先 JSON error，否则按状态码给人话（502/503/504/429 等）。
    private static string DescribeHttpError(HttpStatusCode status, string body)
    {
        string detail = ExtractError(body);
        // The two fallback texts from ExtractError count as no detail; for example, a 502 with an
        // HTML gateway page gives err.unknown, so the result becomes err.http502.
        if (!string.IsNullOrWhiteSpace(detail) &&
            detail != Lang.T("err.unknown") && detail != Lang.T("err.empty"))
        {
            return detail;
        }
        int code = (int)status;
        return code switch
        {
            400 => Lang.T("err.http400"),
            401 => Lang.T("err.http401"),
            403 => Lang.T("err.http403"),
            404 => Lang.T("err.http404"),
            429 => Lang.T("err.http429"),
            500 => Lang.T("err.http500"),
            502 => Lang.T("err.http502"),
            503 => Lang.T("err.http503"),
            504 => Lang.T("err.http504"),
            _ => Lang.T("err.httpOther", code),
        };
    }

    // 请求没到服务器：超时 / DNS / TLS / 拒绝 / 断开。
    private static string DescribeNetworkError(Exception ex)
    {
        string m = ex.Message ?? "";
        // An HttpClient timeout surfaces as TaskCanceledException, so it is tested first; after
        // that the message substrings are tried in order and the first match wins.
        if (ex is TaskCanceledException || m.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
            m.Contains("超时"))
        {
            return Lang.T("err.timeout");
        }
        if (m.Contains("No such host", StringComparison.OrdinalIgnoreCase) ||
            m.Contains("名称解析") || m.Contains("未能解析"))
        {
            return Lang.T("err.dns");
        }
        if (m.Contains("SSL", StringComparison.OrdinalIgnoreCase) || m.Contains("证书") ||
            m.Contains("TLS"))
        {
            return Lang.T("err.tls");
        }
        if (m.Contains("refused", StringComparison.OrdinalIgnoreCase) || m.Contains("拒绝"))
        {
            return Lang.T("err.refused");
        }
        if (m.Contains("reset", StringComparison.OrdinalIgnoreCase) ||
            m.Contains("强制关闭"))
        {
            return Lang.T("err.reset");
        }
        // Anything unmatched gets the generic network message.
        return Lang.T("err.network");
    }

    private void LoadSaved()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var s = JsonSerializer.Deserialize<Saved>(File.ReadAllText(SettingsPath));
                // Each stored field is applied only when present, so a missing or blank server
                // keeps the current _server.
                if (s?.User is not null)
                {
                    _user.Text = s.User;
                }
                if (!string.IsNullOrWhiteSpace(s?.Server))
                {
                    _server = s.Server;
                }
                if (!string.IsNullOrEmpty(s?.Pass))
                {
                    try
                    {
                        // The password is masked only after it is restored successfully, and an
                        // Unprotect failure leaves the box as it was.
                        _pass.Text = Unprotect(s.Pass);
                        _pass.UseSystemPasswordChar = true;
                    }
                    catch
                    {
                        // 换机器 / 换用户后 DPAPI 解不开，当没存
                    }
                }
            }
        }
        catch
        {
            // 记住的账号读不出来不影响使用，重新输入即可
        }
    }

    private void SaveAccount(string user)
    {
        try
        {
            // Creates the settings folder first, so the first save on a fresh profile can write
            // the file.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            string? encrypted = null;
            try
            {
                if (!string.IsNullOrEmpty(_pass.Text))
                {
                    encrypted = Protect(_pass.Text);
                }
            }
            catch
            {
                // DPAPI 不可用就只记账号
            }
            // Writes the whole record every time, replacing any earlier saved user, server and
            // password.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new Saved(user, _server, encrypted)));
        }
        catch
        {
            // 记住的账号保存失败不影响使用，下次手动输入即可
        }
    }
}
