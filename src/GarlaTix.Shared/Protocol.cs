/*
 * Builds the binary frames of a tunnel handshake and the traffic after it, each as a new byte
 * array. Every frame starts with a one-byte type, handshake frames add a version byte, and
 * multi-byte integers are written big-endian. A hello carries a nonce, an optional 65-byte public
 * key and a length-prefixed UTF-8 token. Its reply returns an 8-byte session id, a 16-byte nonce,
 * an optional key, the tunnel address and the MTU. Data and keep-alive frames then carry that
 * session id.
 */
using System.Security.Cryptography;
using System.Text;

namespace GarlaTix.Shared;

public static class Protocol
{
    public const byte Hello = 1;
    public const byte HelloOk = 2;
    public const byte Data = 3;
    public const byte KeepAlive = 4;
    public const byte Error = 5;

    public const byte HelloEcdh = 17;
    public const byte HelloOkEcdh = 18;
    public const int PubKeyLength = 65;

    public const int Version = 1;
    public const int DefaultMtu = 1380;
    public const int MaxDatagram = 1500;
    public const int SessionIdLength = 8;
    public const int NonceLength = 12;
    public const int TagLength = 16;

    /// <summary>
    /// The reply builders always copy exactly 16 nonce bytes, while the hello builders take
    /// whatever length the caller's nonce has.
    /// </summary>
    private const int HelloNonceLength = 16;

    /// <summary>
    /// The token length is written as two bytes, high then low, so only its low 16 bits survive.
    /// Example: a 16-byte nonce and a 5-byte token give 2+16+2+5 = 25 bytes.
    /// </summary>
    public static byte[] BuildHello(byte[] nonce, string token)
    {
        byte[] tokenBytes = Encoding.UTF8.GetBytes(token);
        var buffer = new byte[2 + nonce.Length + 2 + tokenBytes.Length];
        buffer[0] = Hello;
        buffer[1] = Version;
        Buffer.BlockCopy(nonce, 0, buffer, 2, nonce.Length);
        buffer[2 + nonce.Length] = (byte)(tokenBytes.Length >> 8);
        buffer[3 + nonce.Length] = (byte)(tokenBytes.Length & 0xFF);
        Buffer.BlockCopy(tokenBytes, 0, buffer, 4 + nonce.Length, tokenBytes.Length);
        return buffer;
    }

    /// <summary>
    /// The key sits between the nonce and the token's length prefix, and exactly PubKeyLength bytes
    /// are taken from publicKey. Example: 16+65 plus a 5-byte token gives 2+16+65+2+5 = 90 bytes.
    /// </summary>
    public static byte[] BuildHelloEcdh(byte[] nonce, byte[] publicKey, string token)
    {
        byte[] tokenBytes = Encoding.UTF8.GetBytes(token);
        var buffer = new byte[2 + nonce.Length + PubKeyLength + 2 + tokenBytes.Length];
        buffer[0] = HelloEcdh;
        buffer[1] = Version;
        Buffer.BlockCopy(nonce, 0, buffer, 2, nonce.Length);
        Buffer.BlockCopy(publicKey, 0, buffer, 2 + nonce.Length, PubKeyLength);
        int o = 2 + nonce.Length + PubKeyLength;
        buffer[o + 0] = (byte)(tokenBytes.Length >> 8);
        buffer[o + 1] = (byte)(tokenBytes.Length & 0xFF);
        Buffer.BlockCopy(tokenBytes, 0, buffer, o + 2, tokenBytes.Length);
        return buffer;
    }

    /// <summary>
    /// The frame has a fixed size of 2+8+16+65+4+2 = 97 bytes, and only the first 8 bytes of
    /// sessionId are used.
    /// </summary>
    public static byte[] BuildHelloOkEcdh(byte[] sessionId, byte[] nonce, byte[] publicKey, uint tunIp, ushort mtu)
    {
        var buffer = new byte[2 + SessionIdLength + HelloNonceLength + PubKeyLength + 4 + 2];
        buffer[0] = HelloOkEcdh;
        buffer[1] = Version;
        Buffer.BlockCopy(sessionId, 0, buffer, 2, SessionIdLength);
        Buffer.BlockCopy(nonce, 0, buffer, 2 + SessionIdLength, HelloNonceLength);
        Buffer.BlockCopy(publicKey, 0, buffer, 2 + SessionIdLength + HelloNonceLength, PubKeyLength);
        int o = 2 + SessionIdLength + HelloNonceLength + PubKeyLength;
        // Example: the address 0x0A000002 is written as the bytes 0A 00 00 02.
        buffer[o + 0] = (byte)(tunIp >> 24);
        buffer[o + 1] = (byte)(tunIp >> 16);
        buffer[o + 2] = (byte)(tunIp >> 8);
        buffer[o + 3] = (byte)tunIp;
        // Example: an MTU of 1380 (0x0564) is written as the bytes 05 64.
        buffer[o + 4] = (byte)(mtu >> 8);
        buffer[o + 5] = (byte)mtu;
        return buffer;
    }

    /// <summary>
    /// This is the same layout as the ECDH reply without the key, so it is always 2+8+16+4+2 = 32
    /// bytes.
    /// </summary>
    public static byte[] BuildHelloOk(byte[] sessionId, byte[] nonce, uint tunIp, ushort mtu)
    {
        var buffer = new byte[2 + SessionIdLength + HelloNonceLength + 4 + 2];
        buffer[0] = HelloOk;
        buffer[1] = Version;
        Buffer.BlockCopy(sessionId, 0, buffer, 2, SessionIdLength);
        Buffer.BlockCopy(nonce, 0, buffer, 2 + SessionIdLength, HelloNonceLength);
        buffer[2 + SessionIdLength + HelloNonceLength + 0] = (byte)(tunIp >> 24);
        buffer[2 + SessionIdLength + HelloNonceLength + 1] = (byte)(tunIp >> 16);
        buffer[2 + SessionIdLength + HelloNonceLength + 2] = (byte)(tunIp >> 8);
        buffer[2 + SessionIdLength + HelloNonceLength + 3] = (byte)tunIp;
        buffer[2 + SessionIdLength + HelloNonceLength + 4] = (byte)(mtu >> 8);
        buffer[2 + SessionIdLength + HelloNonceLength + 5] = (byte)mtu;
        return buffer;
    }

    /// <summary>
    /// There is no version byte here, so the sequence number sits at fixed offsets 9 to 12 right
    /// after the 8-byte session id. Example: a 12-byte nonce, 100 bytes of cipher and a 16-byte tag
    /// give 13+12+100+16 = 141 bytes.
    /// </summary>
    public static byte[] BuildData(byte[] sessionId, uint seq, byte[] nonce, byte[] cipher, byte[] tag)
    {
        var buffer = new byte[1 + SessionIdLength + 4 + nonce.Length + cipher.Length + tag.Length];
        buffer[0] = Data;
        Buffer.BlockCopy(sessionId, 0, buffer, 1, SessionIdLength);
        buffer[9] = (byte)(seq >> 24);
        buffer[10] = (byte)(seq >> 16);
        buffer[11] = (byte)(seq >> 8);
        buffer[12] = (byte)seq;
        Buffer.BlockCopy(nonce, 0, buffer, 13, nonce.Length);
        Buffer.BlockCopy(cipher, 0, buffer, 13 + nonce.Length, cipher.Length);
        Buffer.BlockCopy(tag, 0, buffer, 13 + nonce.Length + cipher.Length, tag.Length);
        return buffer;
    }

    /// <summary>
    /// The frame is always 9 bytes: the type, then the session id.
    /// </summary>
    public static byte[] BuildKeepAlive(byte[] sessionId)
    {
        var buffer = new byte[1 + SessionIdLength];
        buffer[0] = KeepAlive;
        Buffer.BlockCopy(sessionId, 0, buffer, 1, SessionIdLength);
        return buffer;
    }

    /// <summary>
    /// The length byte counts UTF-8 bytes, not characters, and is capped at 255. So a 300-byte
    /// message carries the length 255, and only its first 255 bytes are copied.
    /// </summary>
    public static byte[] BuildError(string message)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(message);
        var buffer = new byte[2 + bytes.Length];
        buffer[0] = Error;
        buffer[1] = (byte)Math.Min(bytes.Length, 255);
        Buffer.BlockCopy(bytes, 0, buffer, 2, Math.Min(bytes.Length, 255));
        return buffer;
    }
}

/// <summary>
/// Packet types as they arrive at the client; HelloEcdh is the node's answer to an ECDH hello.
/// </summary>
public enum MsgType : byte
{
    Hello = Protocol.Hello,
    /// <summary>
    /// HelloAck has the same value, 2, as Protocol.HelloOk.
    /// </summary>
    HelloAck = Protocol.HelloOk,
    Data = Protocol.Data,
    KeepAlive = Protocol.KeepAlive,
    Error = Protocol.Error,
    /// <summary>
    /// This takes the reply value 18, so the client-side request type 17 has no named member here.
    /// </summary>
    HelloEcdh = Protocol.HelloOkEcdh,
}
