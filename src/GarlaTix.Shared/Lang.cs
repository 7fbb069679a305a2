/*
 * Holds the client's interface strings in three in-memory dictionaries (simplified Chinese,
 * traditional Chinese, English), along with the active language code and a way to keep that code
 * across runs. Set changes the active code and raises Changed so listeners can redraw. T looks the
 * key up in the dictionary chosen by the active code, falls back to the simplified map and then to
 * the key itself, and can fill {0}-style placeholders. Load and Save read and write the bare code
 * in a per-user text file. Load assigns the code without raising Changed, so it belongs at
 * start-up before anything has subscribed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GarlaTix.Shared
{
    /// <summary>
    /// 轻量多语言。单文件，不依赖 JSON 库;客户端零新依赖。
    /// 用法:
    ///   Lang.Set("zh-TW");              切换语言
    ///   Lang.T("login.button")          取当前语言字符串
    ///   Lang.T("log.kicked", name)      带占位符(content {0}/{1} 会替换 args)
    ///   Lang.Changed += ()=>...         变更通知(UI 刷新)
    /// 约定:缺失项 fallback 到 zh-CN;不支持的语言码忽略。
    /// </summary>
    public static class Lang
    {
        /// <summary>
        /// The three code constants are the only accepted values of Current. They are used in the
        /// All list, the whitelist checks in Set and Load, and the switch in T, which needs
        /// compile-time constants for its case labels. Adding a language means touching all four
        /// places plus adding a new dictionary, or the new code will be rejected or silently served
        /// the simplified strings.
        /// </summary>
        public const string ZhCn = "zh-CN";
        /// <summary>
        /// Traditional Chinese code; T maps it to ZhTwMap.
        /// </summary>
        public const string ZhTw = "zh-TW";
        /// <summary>
        /// English code; T maps it to EnMap.
        /// </summary>
        public const string En = "en";

        /// <summary>可选语言清单(顺序 = 菜单显示顺序)。</summary>
        public static readonly (string Code, string Name)[] All = new[]
        {
            (ZhCn, "简体中文"),
            (ZhTw, "繁體中文"),
            (En,   "English"),
        };

        /// <summary>
        /// Starts as simplified Chinese. The private setter means only Set and Load can change it,
        /// and both admit only the three constants, so Current never holds any other value.
        /// </summary>
        public static string Current { get; private set; } = ZhCn;

        /// <summary>
        /// Raised synchronously, on the thread that called Set, only when Set actually changes
        /// Current. Load does not raise it, so a subscriber that attaches later must read Current
        /// itself to get the starting language.
        /// </summary>
        public static event Action Changed;

        /// <summary>从语言码取显示名(用于菜单)。</summary>
        public static string DisplayName(string code)
        {
            // All is an array of value tuples, so FirstOrDefault returns a default tuple whose
            // Name is null when nothing matches. The ?? then returns the code itself:
            // DisplayName("fr") gives "fr", and DisplayName(null) gives null because no entry's
            // Code equals null.
            return All.FirstOrDefault(x => x.Code == code).Name ?? code;
        }

        /// <summary>
        /// Switches the active language only. It neither writes the file nor touches any UI, so
        /// callers that want the choice kept must call Save afterwards.
        /// </summary>
        public static void Set(string code)
        {
            // Null, empty or whitespace-only codes are dropped before the whitelist test, with no
            // exception and no event.
            if (string.IsNullOrWhiteSpace(code)) return;
            // The comparison is ordinal and case-sensitive, so "zh-tw" or "EN" are treated as
            // unsupported and ignored. This whitelist must stay in step with the one in Load.
            if (code != ZhCn && code != ZhTw && code != En) return; // 不支持的码忽略
            // Re-selecting the current language returns early, so Changed fires only on a real
            // change and listeners never redraw for nothing.
            if (Current == code) return;
            // Current is assigned before the event fires, so any handler that calls T already gets
            // strings in the new language. If a handler throws, the exception reaches Set's
            // caller, but the new language stays selected.
            Current = code;
            // The null-conditional call covers the case where nobody has subscribed yet.
            Changed?.Invoke();
        }

        /// <summary>
        /// Returns the code after Current in All's order, wrapping at the end, without changing
        /// anything. A "cycle language" control would pass the result to Set.
        /// </summary>
        public static string Next()
        {
            // FindIndex gives -1 when there is no match. Because Current is always one of the
            // three listed codes, i is always 0, 1 or 2 here.
            int i = Array.FindIndex(All, x => x.Code == Current);
            // The modulo wraps the index. With Current = "en", i is 2 and (2 + 1) % 3 = 0, so the
            // result is "zh-CN". If i were ever -1, (−1 + 1) % 3 = 0 would also give the first
            // entry.
            return All[(i + 1) % All.Length].Code;
        }

        /// <summary>判断 key 在简体字典中是否存在。</summary>
        public static bool Has(string key) => Zh.ContainsKey(key);

        /// <summary>取字符串并做 {0} {1} 占位符替换。占位符缺失不影响显示。</summary>
        public static string T(string key, params object[] args)
        {
            // This call has a single argument, so C# binds it to the non-params T(string)
            // overload, not back to this method. The lookup and fallbacks happen there. A null key
            // throws from the dictionary lookup before the try below, so that exception is not
            // swallowed.
            var tmpl = T(key);
            // string.Format with no provider uses the thread's current culture for numbers and
            // dates, whatever Lang.Current is. Extra args are ignored. If the template names an
            // index beyond args, such as log.loginFail's {2} with only one argument, or if args
            // itself is null, the format call throws, and the catch returns the raw template with
            // its braces still in it.
            try { return string.Format(tmpl, args); }
            catch { return tmpl; }
        }

        /// <summary>
        /// Plain lookup with no formatting. Any braces are returned unchanged, which is why callers
        /// without arguments land here.
        /// </summary>
        public static string T(string key)
        {
            // The switch picks the dictionary by Current. The discard arm also covers "zh-CN", so
            // simplified Chinese is both the default and the explicit zh-CN choice.
            var map = Current switch
            {
                ZhTw => ZhTwMap,
                En => EnMap,
                _ => Zh,
            };
            // A hit in the selected map wins. The maps are built with indexer assignments, so a
            // key listed twice in one map keeps its last value instead of failing at type
            // initialization. Dictionary.TryGetValue throws ArgumentNullException on a null key.
            if (map.TryGetValue(key, out var v)) return v;
            // A key missing from the traditional or English map falls back to the simplified text.
            // Under zh-CN this repeats the same lookup and also misses, which is harmless.
            if (Zh.TryGetValue(key, out var v2)) return v2;
            // A key unknown everywhere comes back as itself, so T("foo.bar") shows "foo.bar" on
            // screen and does not throw.
            return key;
        }

        // ---------- 持久化 ----------

        private static string SettingsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FlashLink", "lang.txt");

        /// <summary>
        /// Restores the saved language from %LOCALAPPDATA%\FlashLink\lang.txt, the path rebuilt by
        /// SettingsPath on each access. It sets Current directly and raises no Changed, so it
        /// should run before the UI subscribes or reads strings.
        /// </summary>
        public static void Load()
        {
            // Any I/O, permission or path failure falls into the empty catch, and Current keeps
            // whatever value it had, normally the zh-CN default.
            try
            {
                // A missing file is the normal first-run case and leaves the default in place.
                if (!File.Exists(SettingsPath)) return;
                // Trim tolerates a trailing newline or spaces added by hand editing. An empty file
                // becomes "" and fails the whitelist below, so Current is unchanged.
                string code = File.ReadAllText(SettingsPath).Trim();
                // 只认白名单,防脏
                if (code == ZhCn || code == ZhTw || code == En) Current = code;
            }
            catch { /* 静默用默认 */ }
        }

        /// <summary>
        /// Writes the bare code, with no newline, over any previous file. Nothing calls it
        /// automatically after Set, so the caller decides when the choice is saved.
        /// </summary>
        public static void Save()
        {
            // Failures are swallowed. If the write fails, the old file, if any, is left as it was,
            // and the next Load restores the earlier language.
            try
            {
                // CreateDirectory does nothing if the FlashLink folder already exists, so calling
                // it on every save is fine. The ! only silences the nullable warning, since the
                // combined path always has a parent directory.
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                // The saved text is exactly one of the three constants, which is the form Load's
                // whitelist accepts on the next start.
                File.WriteAllText(SettingsPath, Current);
            }
            catch { /* 不阻塞 UI */ }
        }

        // ---------- 简体中文字典(完整覆盖)----------

        private static readonly Dictionary<string, string> Zh = new()
        {
            ["app.name"] = "闪连 FlashLink",
            ["app.slogan"] = "让每一局都快人一步",

            ["login.account"] = "账号",
            ["login.password"] = "密码",
            ["login.button"] = "登 录",
            ["login.registerHint"] = "还没有账号？",
            ["login.register"] = "前往注册",
            ["login.accountPlaceholder"] = "输入账号或卡密",
            ["login.loading"] = "正在登录...",
            ["login.ok"] = "登录成功",
            ["login.fail"] = "登录失败",
            ["login.kicked"] = "已被强制下线",

            ["main.account"] = "账号",
            ["main.expire"] = "到期",
            ["main.daysLeft"] = "剩余",
            ["main.state"] = "状态",
            ["main.valid"] = "有效",
            ["main.expired"] = "已过期",
            ["main.games"] = "加速游戏",
            ["main.notDetected"] = "未检测到",
            ["main.connecting"] = "正在连接",
            ["main.connectTimeout"] = "连接超时",
            ["main.routeCount"] = "条路由",

            ["btn.idle"] = "开始加速",
            ["btn.busy"] = "连接中…",
            ["btn.connected"] = "已连接",
            ["btn.disconnect"] = "断开",

            ["menu.show"] = "显示主界面",
            ["menu.center"] = "用户中心",
            ["menu.recharge"] = "卡密充值",
            ["menu.exit"] = "退出",
            ["menu.language"] = "语言 / Language",

            ["uc.title"] = "用户中心",
            ["uc.recharge"] = "卡密充值",
            ["uc.resetMachine"] = "重置机器码",
            ["uc.copy"] = "复制卡密",
            ["uc.logout"] = "退出登录",
            ["uc.about"] = "关于",

            ["common.ok"] = "确定",
            ["common.cancel"] = "取消",
            ["common.copy"] = "复制",
            ["common.copied"] = "已复制",
            ["common.close"] = "关闭",
            ["common.stay"] = "最小化到托盘",
            ["common.exit"] = "退出程序",
            ["common.confirmExit"] = "确定要退出闪连加速器吗？加速将立即断开。",
            ["common.recharged"] = "充值成功",
            ["common.needRestart"] = "已切换语言",

            ["btn.connect"] = "连 接",
            ["btn.connectedHover"] = "断开连接",

            ["main.gamesRoutes"] = "加速游戏 · {0} 条路由",
            ["main.routes"] = "{0} 条路由",

            ["tray.open"] = "打开主界面",
            ["tray.center"] = "用户中心",
            ["tray.recharge"] = "卡密充值",
            ["tray.lang"] = "语言 / Language",
            ["tray.exit"] = "退出闪连",
            ["tray.running"] = "闪连加速器 仍在运行",
            ["tray.runningBody"] = "程序已最小化到托盘，双击图标可恢复。",

            ["close.title"] = "退出闪连加速器",
            ["close.body"] = "选择关闭方式，下次启动是否提醒可在设置中调整。",
            ["close.close"] = "直接关闭",
            ["close.tray"] = "最小化到托盘",
            ["close.remember"] = "不再显示",
            ["close.cancel"] = "取消",

            ["reg.title"] = "使用卡密开通账号",
            ["reg.head"] = "注册账号",
            ["reg.card"] = "卡密",
            ["reg.user"] = "账号",
            ["reg.pass"] = "密码",
            ["reg.pass2"] = "确认密码",
            ["reg.submit"] = "注册并登录",
            ["reg.cardRequired"] = "请输入卡密",
            ["reg.userShort"] = "账号至少 3 位",
            ["reg.passShort"] = "密码至少 6 位",
            ["reg.passMismatch"] = "两次密码不一致",
            ["reg.submitting"] = "提交中…",
            ["reg.ok"] = "注册成功，正在登录…",

            ["settings.title"] = "服务器地址",
            ["settings.hint"] = "支持域名或 IP，端口默认 5080",

            ["account.expireAt"] = "到期 {0}",

            ["uc.user"] = "用户",
            ["tun.name"] = "闪连加速器",
            ["tun.desc"] = "闪连加速器",

            // 错误映射(error -> 用户友好提示)
            ["err.machineBanned"] = "本机已被封禁，请联系客服解封",
            ["err.accountDisabled"] = "账号已被停用，请联系客服",
            ["err.boundOther"] = "该账号已绑定其他电脑，请在官网或联系客服解绑",
            ["err.expired"] = "账号已到期，请充值后重试",
            ["err.notExist"] = "账号不存在，请检查输入或先注册",
            ["err.badPassword"] = "密码错误，请重新输入",
            ["err.invalid"] = "账号已失效，请重新登录或联系客服",
            ["err.nodeOffline2"] = "加速节点暂不可用，请稍后重试或联系客服",
            ["err.denied"] = "服务端拒绝了请求，请更新到最新版本",
            ["err.empty"] = "服务端返回为空，请稍后重试",
            ["err.unknown"] = "登录失败（服务端返回异常），请稍后重试",
            ["err.http400"] = "请求被服务端拒绝（可能是客户端版本过旧，请更新后重试）",
            ["err.http401"] = "登录状态已失效，请重新登录",
            ["err.http403"] = "没有权限访问（账号可能被封禁或已停用）",
            ["err.http404"] = "接口不存在，服务器地址可能配置错误",
            ["err.http429"] = "操作过于频繁，请稍后再试",
            ["err.http500"] = "服务端内部错误，请稍后重试",
            ["err.http502"] = "加速线路异常（502），请稍后重试",
            ["err.http503"] = "服务暂时不可用，请稍后重试",
            ["err.http504"] = "加速线路超时（504），请稍后重试",
            ["err.httpOther"] = "服务端返回异常（HTTP {0}），请稍后重试",
            ["err.timeout"] = "连接服务器超时，请检查网络后重试",
            ["err.dns"] = "无法解析服务器地址，请检查网络或 DNS",
            ["err.tls"] = "与服务器的安全连接失败，请检查系统时间或稍后重试",
            ["err.refused"] = "服务器拒绝连接，可能正在维护，请稍后重试",
            ["err.reset"] = "连接被中断，请稍后重试",
            ["err.network"] = "无法连接服务器，请检查网络后重试",

            // 日志文案(日志框显示的內容 = 翻译后文字)
            ["log.loginOk"] = "登录成功，隧道地址 {0}，节点 {1}",
            ["log.loginFail"] = "登录失败 [{0}]：{1}（原始：{2}）",
            ["log.fallback"] = "443 连接失败（{0}），回退到源站 {1}",
            ["log.netFail"] = "连接服务端失败：{0}（原始：{1}）",
            ["log.connectTimeout"] = "连接超时：20 秒内没有收到节点应答，请检查节点是否在线 / 穿透是否正常",
            ["log.kicked"] = "被服务端强制下线：{0}",
            ["log.error"] = "错误：{0}",
            ["log.resetOk"] = "机器码已重置，扣除 3 天，剩余到期 {0}",
            ["log.resetFail"] = "重置失败：{0}",
            ["log.updateFound"] = "发现新版本 {0}，正在静默更新…",
            ["log.updateSignBad"] = "更新清单签名校验失败，已忽略本次更新",
            ["log.updatePackBad"] = "更新包校验失败，已放弃本次更新",
            ["log.updateStartFail"] = "更新启动失败：{0}",
            ["log.trayFail"] = "托盘菜单异常：{0}",
            ["log.ucFail"] = "用户中心构建失败：{0}",
            ["log.langChanged"] = "已切换语言：{0}",

            // 用户中心 标签
            ["uc.state"] = "状态",
            ["uc.days"] = "剩余",
            ["uc.expireTime"] = "到期时间",
            ["uc.rechargeBtn"] = "充 值",
            ["uc.changePwd"] = "修改密码",
            ["uc.resetMachine"] = "重置机器码",
            ["uc.logout"] = "退出登录",
            ["uc.dayUnit"] = "{0} 天",

            // 对话框
            ["dlg.recharge"] = "充值",
            ["dlg.card"] = "卡密",
            ["dlg.changePwd"] = "修改密码",
            ["dlg.oldPwd"] = "原密码",
            ["dlg.newPwd"] = "新密码（至少 6 位）",
            ["dlg.confirmPwd"] = "确认新密码",
            ["dlg.confirmReset"] = "确定重置",
            ["dlg.resetWarn"] = "重置会扣除 3 天使用时间",

            // 登录页 / 主界面 补充
            ["err.nodeOffline"] = "加速节点暂不可用，请稍后重试或联系客服",
            ["msg.needAccount"] = "请输入账号",
            ["msg.needPassword"] = "请输入密码",
            ["msg.badLogin"] = "登录响应异常",
            ["msg.needLogin"] = "请先登录",
            ["settings.addr"] = "服务器地址",
            ["btn.register"] = "注 册",
            ["btn.save"] = "保 存",
            ["btn.continue"] = "继 续",
            ["reg.cardLabel"] = "卡密",
            ["reg.passLabel"] = "密码（至少 6 位）",
            ["reg.pass2Label"] = "确认密码",
            ["settings.closeTitle"] = "关闭设置",
            ["settings.switched"] = "服务器已切换为 {0}",
            ["settings.badAddr"] = "地址格式不正确",
            ["reg.connFail"] = "无法连接服务端：{0}",
            ["tray.title"] = "闪连加速器 仍在运行",
            ["tray.body"] = "程序已最小化到托盘，双击图标可恢复。",
        };

        // ---------- 繁體中文(台式用词)----------

        private static readonly Dictionary<string, string> ZhTwMap = new()
        {
            ["app.name"] = "閃連 FlashLink",
            ["app.slogan"] = "讓每一局都快人一步",

            ["login.account"] = "帳號",
            ["login.password"] = "密碼",
            ["login.button"] = "登 入",
            ["login.registerHint"] = "還沒有帳號？",
            ["login.register"] = "前往註冊",
            ["login.accountPlaceholder"] = "輸入帳號或卡密",
            ["login.loading"] = "正在登入...",
            ["login.ok"] = "登入成功",
            ["login.fail"] = "登入失敗",
            ["login.kicked"] = "已被強制下線",

            ["main.account"] = "帳號",
            ["main.expire"] = "到期",
            ["main.daysLeft"] = "剩餘",
            ["main.state"] = "狀態",
            ["main.valid"] = "有效",
            ["main.expired"] = "已過期",
            ["main.games"] = "加速遊戲",
            ["main.notDetected"] = "未偵測到",
            ["main.connecting"] = "正在連線",
            ["main.connectTimeout"] = "連線逾時",
            ["main.routeCount"] = "條路由",

            ["btn.idle"] = "開始加速",
            ["btn.busy"] = "連線中…",
            ["btn.connected"] = "已連線",
            ["btn.disconnect"] = "中斷",

            ["menu.show"] = "顯示主介面",
            ["menu.center"] = "使用者中心",
            ["menu.recharge"] = "卡密儲值",
            ["menu.exit"] = "結束",
            ["menu.language"] = "語言 / Language",

            ["uc.title"] = "使用者中心",
            ["uc.recharge"] = "卡密儲值",
            ["uc.resetMachine"] = "重設機器碼",
            ["uc.copy"] = "複製卡密",
            ["uc.logout"] = "登出",
            ["uc.about"] = "關於",

            ["common.ok"] = "確定",
            ["common.cancel"] = "取消",
            ["common.copy"] = "複製",
            ["common.copied"] = "已複製",
            ["common.close"] = "關閉",
            ["common.stay"] = "最小化到系統匣",
            ["common.exit"] = "結束程式",
            ["common.confirmExit"] = "確定要結束閃連加速器嗎？加速將立即中斷。",
            ["common.recharged"] = "儲值成功",
            ["common.needRestart"] = "已切換語言",

            ["btn.connect"] = "連 線",
            ["btn.connectedHover"] = "中斷連線",

            ["main.gamesRoutes"] = "加速遊戲 · {0} 條路由",
            ["main.routes"] = "{0} 條路由",

            ["tray.open"] = "開啟主介面",
            ["tray.center"] = "使用者中心",
            ["tray.recharge"] = "卡密儲值",
            ["tray.lang"] = "語言 / Language",
            ["tray.exit"] = "結束閃連",
            ["tray.running"] = "閃連加速器 仍在執行",
            ["tray.runningBody"] = "程式已最小化到系統匣，雙擊圖示可還原。",

            ["close.title"] = "結束閃連加速器",
            ["close.body"] = "選擇關閉方式，下次啟動是否提醒可在設定中調整。",
            ["close.close"] = "直接關閉",
            ["close.tray"] = "最小化到系統匣",
            ["close.remember"] = "不再顯示",
            ["close.cancel"] = "取消",

            ["reg.title"] = "使用卡密開通帳號",
            ["reg.head"] = "註冊帳號",
            ["reg.card"] = "卡密",
            ["reg.user"] = "帳號",
            ["reg.pass"] = "密碼",
            ["reg.pass2"] = "確認密碼",
            ["reg.submit"] = "註冊並登入",
            ["reg.cardRequired"] = "請輸入卡密",
            ["reg.userShort"] = "帳號至少 3 位",
            ["reg.passShort"] = "密碼至少 6 位",
            ["reg.passMismatch"] = "兩次密碼不一致",
            ["reg.submitting"] = "提交中…",
            ["reg.ok"] = "註冊成功，正在登入…",

            ["settings.title"] = "伺服器位址",
            ["settings.hint"] = "支援網域或 IP，連接埠預設 5080",

            ["account.expireAt"] = "到期 {0}",

            ["uc.user"] = "使用者",
            ["tun.name"] = "閃連加速器",
            ["tun.desc"] = "閃連加速器",

            ["err.machineBanned"] = "本機已被封鎖，請聯絡客服解封",
            ["err.accountDisabled"] = "帳號已被停用，請聯絡客服",
            ["err.boundOther"] = "該帳號已綁定其他電腦，請在官網或聯絡客服解綁",
            ["err.expired"] = "帳號已到期，請儲值後再試",
            ["err.notExist"] = "帳號不存在，請檢查輸入或先註冊",
            ["err.badPassword"] = "密碼錯誤，請重新輸入",
            ["err.invalid"] = "帳號已失效，請重新登入或聯絡客服",
            ["err.nodeOffline2"] = "加速節點暫時無法使用，請稍後再試或聯絡客服",
            ["err.denied"] = "伺服器拒絕了請求，請更新到最新版本",
            ["err.empty"] = "伺服器回應為空，請稍後再試",
            ["err.unknown"] = "登入失敗（伺服器回應異常），請稍後再試",
            ["err.http400"] = "請求被伺服器拒絕（可能是客戶端版本過舊，請更新後再試）",
            ["err.http401"] = "登入狀態已失效，請重新登入",
            ["err.http403"] = "沒有權限存取（帳號可能被封鎖或已停用）",
            ["err.http404"] = "介面不存在，伺服器位址可能設定錯誤",
            ["err.http429"] = "操作過於頻繁，請稍後再試",
            ["err.http500"] = "伺服器內部錯誤，請稍後再試",
            ["err.http502"] = "加速線路異常（502），請稍後再試",
            ["err.http503"] = "服務暫時無法使用，請稍後再試",
            ["err.http504"] = "加速線路逾時（504），請稍後再試",
            ["err.httpOther"] = "伺服器回應異常（HTTP {0}），請稍後再試",
            ["err.timeout"] = "連線伺服器逾時，請檢查網路後再試",
            ["err.dns"] = "無法解析伺服器位址，請檢查網路或 DNS",
            ["err.tls"] = "與伺服器的安全連線失敗，請檢查系統時間或稍後再試",
            ["err.refused"] = "伺服器拒絕連線，可能正在維護，請稍後再試",
            ["err.reset"] = "連線被中斷，請稍後再試",
            ["err.network"] = "無法連線伺服器，請檢查網路後再試",

            ["log.loginOk"] = "登入成功，通道位址 {0}，節點 {1}",
            ["log.loginFail"] = "登入失敗 [{0}]：{1}（原始：{2}）",
            ["log.fallback"] = "443 連線失敗（{0}），回退到源站 {1}",
            ["log.netFail"] = "連線伺服器失敗：{0}（原始：{1}）",
            ["log.connectTimeout"] = "連線逾時：20 秒內沒有收到節點回應，請檢查節點是否在線 / 穿透是否正常",
            ["log.kicked"] = "被伺服器強制下線：{0}",
            ["log.error"] = "錯誤：{0}",
            ["log.resetOk"] = "機器碼已重設，扣除 3 天，剩餘到期 {0}",
            ["log.resetFail"] = "重設失敗：{0}",
            ["log.updateFound"] = "發現新版本 {0}，正在靜默更新…",
            ["log.updateSignBad"] = "更新清單簽章驗證失敗，已忽略本次更新",
            ["log.updatePackBad"] = "更新包驗證失敗，已放棄本次更新",
            ["log.updateStartFail"] = "更新啟動失敗：{0}",
            ["log.trayFail"] = "系統匣選單異常：{0}",
            ["log.ucFail"] = "使用者中心建置失敗：{0}",
            ["log.langChanged"] = "已切換語言：{0}",

            ["uc.state"] = "狀態",
            ["uc.days"] = "剩餘",
            ["uc.expireTime"] = "到期時間",
            ["uc.rechargeBtn"] = "儲 值",
            ["uc.changePwd"] = "修改密碼",
            ["uc.resetMachine"] = "重設機器碼",
            ["uc.logout"] = "登出",
            ["uc.dayUnit"] = "{0} 天",

            ["dlg.recharge"] = "儲值",
            ["dlg.card"] = "卡密",
            ["dlg.changePwd"] = "修改密碼",
            ["dlg.oldPwd"] = "原密碼",
            ["dlg.newPwd"] = "新密碼（至少 6 位）",
            ["dlg.confirmPwd"] = "確認新密碼",
            ["dlg.confirmReset"] = "確定重設",
            ["dlg.resetWarn"] = "重設會扣除 3 天使用時間",

            ["err.nodeOffline"] = "加速節點暫時無法使用，請稍後再試或聯絡客服",
            ["msg.needAccount"] = "請輸入帳號",
            ["msg.needPassword"] = "請輸入密碼",
            ["msg.badLogin"] = "登入回應異常",
            ["msg.needLogin"] = "請先登入",
            ["settings.addr"] = "伺服器位址",
            ["btn.register"] = "註 冊",
            ["btn.save"] = "儲 存",
            ["btn.continue"] = "繼 續",
            ["reg.cardLabel"] = "卡密",
            ["reg.passLabel"] = "密碼（至少 6 位）",
            ["reg.pass2Label"] = "確認密碼",
            ["settings.closeTitle"] = "關閉設定",
            ["settings.switched"] = "伺服器已切換為 {0}",
            ["settings.badAddr"] = "位址格式不正確",
            ["reg.connFail"] = "無法連線伺服器：{0}",
            ["tray.title"] = "閃連加速器 仍在執行",
            ["tray.body"] = "程式已最小化到系統匣，雙擊圖示可還原。",
        };

        // ---------- English ----------

        private static readonly Dictionary<string, string> EnMap = new()
        {
            ["app.name"] = "FlashLink",
            ["app.slogan"] = "One step ahead, every match",

            ["login.account"] = "Account",
            ["login.password"] = "Password",
            ["login.button"] = "SIGN IN",
            ["login.registerHint"] = "No account?",
            ["login.register"] = "Register",
            ["login.accountPlaceholder"] = "Account or card key",
            ["login.loading"] = "Signing in...",
            ["login.ok"] = "Signed in",
            ["login.fail"] = "Sign-in failed",
            ["login.kicked"] = "Disconnected by server",

            ["main.account"] = "Account",
            ["main.expire"] = "Expires",
            ["main.daysLeft"] = "Left",
            ["main.state"] = "Status",
            ["main.valid"] = "Active",
            ["main.expired"] = "Expired",
            ["main.games"] = "Games",
            ["main.notDetected"] = "None detected",
            ["main.connecting"] = "Connecting",
            ["main.connectTimeout"] = "Timed out",
            ["main.routeCount"] = "routes",

            ["btn.idle"] = "Connect",
            ["btn.busy"] = "Connecting…",
            ["btn.connected"] = "Connected",
            ["btn.disconnect"] = "Disconnect",

            ["menu.show"] = "Show window",
            ["menu.center"] = "Account center",
            ["menu.recharge"] = "Redeem card",
            ["menu.exit"] = "Exit",
            ["menu.language"] = "Language / 语言",

            ["uc.title"] = "Account center",
            ["uc.recharge"] = "Redeem card",
            ["uc.resetMachine"] = "Reset machine ID",
            ["uc.copy"] = "Copy card key",
            ["uc.logout"] = "Sign out",
            ["uc.about"] = "About",

            ["common.ok"] = "OK",
            ["common.cancel"] = "Cancel",
            ["common.copy"] = "Copy",
            ["common.copied"] = "Copied",
            ["common.close"] = "Close",
            ["common.stay"] = "Minimize to tray",
            ["common.exit"] = "Exit app",
            ["common.confirmExit"] = "Exit FlashLink? The connection will be dropped immediately.",
            ["common.recharged"] = "Redeemed",
            ["common.needRestart"] = "Language changed",

            ["btn.connect"] = "CONNECT",
            ["btn.connectedHover"] = "Disconnect",

            ["main.gamesRoutes"] = "Games · {0} routes",
            ["main.routes"] = "{0} routes",

            ["tray.open"] = "Open window",
            ["tray.center"] = "Account center",
            ["tray.recharge"] = "Redeem card",
            ["tray.lang"] = "Language / 语言",
            ["tray.exit"] = "Exit FlashLink",
            ["tray.running"] = "FlashLink is still running",
            ["tray.runningBody"] = "Minimized to tray. Double-click the icon to restore.",

            ["close.title"] = "Exit FlashLink",
            ["close.body"] = "Choose how to close. You can change this in settings.",
            ["close.close"] = "Close now",
            ["close.tray"] = "Minimize to tray",
            ["close.remember"] = "Don't ask again",
            ["close.cancel"] = "Cancel",

            ["reg.title"] = "Activate with card key",
            ["reg.head"] = "Create account",
            ["reg.card"] = "Card key",
            ["reg.user"] = "Account",
            ["reg.pass"] = "Password",
            ["reg.pass2"] = "Confirm",
            ["reg.submit"] = "Register & sign in",
            ["reg.cardRequired"] = "Card key required",
            ["reg.userShort"] = "Account needs 3+ chars",
            ["reg.passShort"] = "Password needs 6+ chars",
            ["reg.passMismatch"] = "Passwords do not match",
            ["reg.submitting"] = "Submitting…",
            ["reg.ok"] = "Registered, signing in…",

            ["settings.title"] = "Server address",
            ["settings.hint"] = "Domain or IP, default port 5080",

            ["account.expireAt"] = "Expires {0}",

            ["uc.user"] = "User",
            ["tun.name"] = "FlashLink",
            ["tun.desc"] = "FlashLink",

            // errors
            ["err.machineBanned"] = "This device is blocked. Please contact support.",
            ["err.accountDisabled"] = "Account disabled. Please contact support.",
            ["err.boundOther"] = "This account is bound to another PC. Reset it on our site or contact support.",
            ["err.expired"] = "Subscription expired. Please top up and retry.",
            ["err.notExist"] = "Account not found. Check your input or register first.",
            ["err.badPassword"] = "Wrong password. Please try again.",
            ["err.invalid"] = "Session is no longer valid. Please sign in again.",
            ["err.nodeOffline2"] = "Node unavailable. Please retry later or contact support.",
            ["err.denied"] = "Server rejected the request. Please update to the latest version.",
            ["err.empty"] = "Empty response from server. Please retry later.",
            ["err.unknown"] = "Sign-in failed (unexpected server response). Please retry.",
            ["err.http400"] = "Request rejected (possibly outdated client). Please update and retry.",
            ["err.http401"] = "Session expired. Please sign in again.",
            ["err.http403"] = "Access denied (account may be blocked or disabled).",
            ["err.http404"] = "Endpoint not found. Server address may be misconfigured.",
            ["err.http429"] = "Too many attempts. Please try again later.",
            ["err.http500"] = "Server error. Please retry later.",
            ["err.http502"] = "Acceleration line error (502). Please retry later.",
            ["err.http503"] = "Service temporarily unavailable. Please retry later.",
            ["err.http504"] = "Acceleration line timeout (504). Please retry later.",
            ["err.httpOther"] = "Unexpected server response (HTTP {0}). Please retry later.",
            ["err.timeout"] = "Connection timed out. Check your network and retry.",
            ["err.dns"] = "Cannot resolve server address. Check network or DNS.",
            ["err.tls"] = "Secure connection failed. Check system time or retry later.",
            ["err.refused"] = "Connection refused. The server may be under maintenance.",
            ["err.reset"] = "Connection interrupted. Please retry.",
            ["err.network"] = "Cannot reach the server. Check your network and retry.",

            // logs
            ["log.loginOk"] = "Signed in. Tunnel {0}, node {1}",
            ["log.loginFail"] = "Sign-in failed [{0}]: {1} (raw: {2})",
            ["log.fallback"] = "443 failed ({0}), falling back to origin {1}",
            ["log.netFail"] = "Cannot reach server: {0} (raw: {1})",
            ["log.connectTimeout"] = "Connect timeout: no response within 20s. Check node / relay status.",
            ["log.kicked"] = "Kicked by server: {0}",
            ["log.error"] = "Error: {0}",
            ["log.resetOk"] = "Machine ID reset, 3 days deducted, now expires {0}",
            ["log.resetFail"] = "Reset failed: {0}",
            ["log.updateFound"] = "New version {0} found, updating silently…",
            ["log.updateSignBad"] = "Update manifest signature invalid, skipped",
            ["log.updatePackBad"] = "Update package verification failed, skipped",
            ["log.updateStartFail"] = "Failed to start update: {0}",
            ["log.trayFail"] = "Tray menu error: {0}",
            ["log.ucFail"] = "Account panel build failed: {0}",
            ["log.langChanged"] = "Language switched: {0}",

            ["uc.state"] = "Status",
            ["uc.days"] = "Days left",
            ["uc.expireTime"] = "Expires at",
            ["uc.rechargeBtn"] = "REDEEM",
            ["uc.changePwd"] = "Change password",
            ["uc.resetMachine"] = "Reset machine ID",
            ["uc.logout"] = "Sign out",
            ["uc.dayUnit"] = "{0} days",

            ["dlg.recharge"] = "Redeem",
            ["dlg.card"] = "Card key",
            ["dlg.changePwd"] = "Change password",
            ["dlg.oldPwd"] = "Current password",
            ["dlg.newPwd"] = "New password (6+ chars)",
            ["dlg.confirmPwd"] = "Confirm password",
            ["dlg.confirmReset"] = "Confirm reset",
            ["dlg.resetWarn"] = "Reset costs 3 days of your subscription",

            ["err.nodeOffline"] = "Node unavailable, please retry later or contact support",
            ["msg.needAccount"] = "Enter your account",
            ["msg.needPassword"] = "Enter your password",
            ["msg.badLogin"] = "Unexpected login response",
            ["msg.needLogin"] = "Please sign in first",
            ["settings.addr"] = "Server address",
            ["btn.register"] = "REGISTER",
            ["btn.save"] = "SAVE",
            ["btn.continue"] = "CONTINUE",
            ["reg.cardLabel"] = "Card key",
            ["reg.passLabel"] = "Password (6+ chars)",
            ["reg.pass2Label"] = "Confirm password",
            ["settings.closeTitle"] = "Close settings",
            ["settings.switched"] = "Server switched to {0}",
            ["settings.badAddr"] = "Invalid address",
            ["reg.connFail"] = "Cannot reach server: {0}",
            ["tray.title"] = "FlashLink is still running",
            ["tray.body"] = "Minimized to tray. Double-click the icon to restore.",
        };
    }
}
