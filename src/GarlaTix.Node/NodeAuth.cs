using System.Net.Http.Json;

namespace GarlaTix.Node;

/// <summary>
/// 节点向控制面 / 中继 WebSocket 的统一鉴权。
/// 优先级：NodeConfig.NodeKey → NodeConfig.RelayKey → 环境变量 GARLATIX_NODE_KEY。
/// </summary>
public static class NodeAuth
{
    public static string? Key(NodeConfig cfg)
    {
        // Returns the first non-blank of NodeKey, RelayKey and GARLATIX_NODE_KEY, trimmed, or null
        // when all three are blank.
        if (!string.IsNullOrWhiteSpace(cfg.NodeKey)) return cfg.NodeKey!.Trim();
        if (!string.IsNullOrWhiteSpace(cfg.RelayKey)) return cfg.RelayKey!.Trim();
        var env = Environment.GetEnvironmentVariable("GARLATIX_NODE_KEY");
        if (!string.IsNullOrWhiteSpace(env)) return env.Trim();
        return null;
    }

    /// <summary>注入默认头（心跳 / 一次性 HTTP）。</summary>
    public static void Apply(HttpClient http, NodeConfig cfg)
    {
        var key = Key(cfg);
        if (key is null) return;
        // The header is added only once, so calling this again on the same client keeps the first
        // key.
        if (!http.DefaultRequestHeaders.Contains("X-Node-Key"))
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-Node-Key", key);
    }
}
