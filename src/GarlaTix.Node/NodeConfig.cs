namespace GarlaTix.Node;

/// <summary>
/// Positional record, so equality compares every field and instances are immutable; optional relay,
/// key and subnet values default to null when omitted, and TunMask holds a prefix length.
/// </summary>
public sealed record NodeConfig(
    string NodeId,          // e.g. "edge-01"
    string ControlPlane,    // e.g. "http://10.0.0.5:5000"
    int    ListenPort,      // UDP listen port
    string TunName,         // e.g. "wg0" or "priv0"
    string TunIp,           // e.g. "10.123.0.1"
    string TunMask,         // e.g. "24"
    int    Mtu,             // overlay MTU (e.g. 1380)
    bool   NoTun,           // skip the tunnel adapter
    bool   SetupNat,        // set up NAT
    string? RelayUrl  = null,   // relay endpoint
    string? RelayKey  = null,   // relay key
    string? NodeKey   = null,   // this node's key
    string? LanSubnet = null);  // e.g. "192.168.29.0/24"
