namespace GarlaTix.Shared;

/// <summary>
/// 中继消息帧：类型、节点、密钥、端口及附加字段。
/// </summary>
public sealed record RelayFrame(string t, string node, string key, int port, string k, string d);
