// Stand-in for System.Security.Cryptography.AesGcm on .NET Framework / Mono (net48 build only), handing
// the work to BouncyCastle's GCM. Same calling shape as the .NET API: a 16-byte tag, a tag mismatch
// throws CryptographicException.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

/// <summary>
/// Each call builds a fresh BouncyCastle GCM cipher from the copied key, and splits the tag off or
/// appends it.
/// </summary>
public sealed class AesGcm : IDisposable
{
    private readonly byte[] _key;
    private readonly int _tagSize;

    /// <summary>
    /// Key and tag sizes go unchecked here, unlike .NET, which throws on unsupported sizes.
    /// </summary>
    public AesGcm(byte[] key, int tagSizeInBytes)
    {
        _key = (byte[])key.Clone();
        _tagSize = tagSizeInBytes;
    }

    private GcmBlockCipher Cipher(bool encrypt, byte[] nonce, byte[]? aad)
    {
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(encrypt, new AeadParameters(new KeyParameter(_key), _tagSize * 8, nonce, aad));
        return gcm;
    }

    public void Encrypt(byte[] nonce, byte[] plaintext, byte[] ciphertext, byte[] tag, byte[]? associatedData = null)
    {
        var gcm = Cipher(true, nonce, associatedData);
        var output = new byte[gcm.GetOutputSize(plaintext.Length)];
        var n = gcm.ProcessBytes(plaintext, 0, plaintext.Length, output, 0);
        gcm.DoFinal(output, n);
        Buffer.BlockCopy(output, 0, ciphertext, 0, plaintext.Length);
        Buffer.BlockCopy(output, plaintext.Length, tag, 0, _tagSize);
    }

    public void Decrypt(byte[] nonce, byte[] ciphertext, byte[] tag, byte[] plaintext, byte[]? associatedData = null)
    {
        var gcm = Cipher(false, nonce, associatedData);
        var input = new byte[ciphertext.Length + tag.Length];
        Buffer.BlockCopy(ciphertext, 0, input, 0, ciphertext.Length);
        Buffer.BlockCopy(tag, 0, input, ciphertext.Length, tag.Length);
        var output = new byte[gcm.GetOutputSize(input.Length)];
        try
        {
            var n = gcm.ProcessBytes(input, 0, input.Length, output, 0);
            gcm.DoFinal(output, n);
        }
        catch (InvalidCipherTextException e) { throw new CryptographicException(e.Message); }
        Buffer.BlockCopy(output, 0, plaintext, 0, plaintext.Length);
    }

    public void Dispose() => Array.Clear(_key, 0, _key.Length);
}
