/*
 * Turns server message text into UI-language text by scanning an ordered table of substrings. The
 * first match is translated through Lang.T, and any reason after a colon is appended in
 * parentheses. Unmatched text comes back trimmed.
 */
namespace GarlaTix.Shared;

/// <summary>
/// 服务端返回文本归一：
/// 客户端状态栏/日志用键文案替代简中原串 → 随 UI 语言跟随；
/// 命中键文案时保留冒号后的原因（避免丢掉到期日期等有效信息）。
/// </summary>
public static class ServerText
{
    /// <summary>
    /// Array order decides which entry wins when several substrings occur in one message.
    /// </summary>
    private static readonly (string Key, string Name)[] Rules =
    [
        ("机器码已被封禁", "err.machineBanned"),
        ("该机器码已被封禁", "err.machineBanned"),
        ("账号已被停用", "err.accountDisabled"),
        ("账号已禁用", "err.accountDisabled"),
        ("卡密已禁用", "err.accountDisabled"),
        ("已绑定其他机器", "err.boundOther"),
        ("已绑定其他电脑", "err.boundOther"),
        ("账号已到期", "err.expired"),
        ("卡密已过期", "err.expired"),
        ("已过期", "err.expired"),
        ("账号或卡密不存在", "err.notExist"),
        ("账号不存在", "err.notExist"),
        ("卡密不存在", "err.notExist"),
        ("密码错误", "err.badPassword"),
        ("原密码不正确", "err.badPassword"),
        ("账号/卡密失效", "err.invalid"),
        ("账号已失效", "err.invalid"),
        ("登录状态已失效", "err.http401"),
        ("节点不可用", "err.nodeOffline2"),
        ("加速节点暂不可用", "err.nodeOffline2"),
        ("节点不存在", "err.nodeOffline2"),
        ("密钥无效", "err.denied"),
        ("unauthorized", "err.denied"),
        ("账号已被删除", "err.notExist"),
    ];

    public static string Localize(string text)
    {
        // Null becomes an empty string; whitespace-only text is returned unchanged.
        if (string.IsNullOrWhiteSpace(text)) return text ?? "";
        var raw = text.Trim();
        foreach (var (key, name) in Rules)
        {
            if (raw.Contains(key, StringComparison.Ordinal))
            {
                var t = Lang.T(name);
                // 键文案之后若带「：原因」，把原因也带上（避免丢掉到期日等有效信息）
                var i = raw.IndexOf('：');
                if (i < 0) i = raw.IndexOf(':');
                // The colon must not be the first or last character, so a non-empty reason can
                // follow.
                if (i > 0 && i < raw.Length - 1)
                {
                    var reason = raw[(i + 1)..].Trim();
                    // A reason that itself contains a table substring is dropped, so untranslated
                    // server text does not return in the parentheses.
                    if (reason.Length > 0 && !Rules.Any(r => reason.Contains(r.Key))) return $"{t} ({reason})";
                }
                return t;
            }
        }
        return raw;
    }
}
