// Stand-in for System.Security.Cryptography.ECDiffieHellman on .NET Framework / Mono (net48 build only),
// which Mono does not implement: P-256 only, handing the work to BouncyCastle. As on .NET,
// DeriveKeyMaterial answers SHA-256 of the shared secret's X coordinate, so both ends agree.
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace System.Security.Cryptography;

/// <summary>
/// Holds a P-256 public point and, for generated keys, the private scalar; imported keys have no
/// private scalar, so deriving from them throws.
/// </summary>
public sealed class ECDiffieHellman : IDisposable
{
    private static readonly ECDomainParameters P256 = new(ECNamedCurveTable.GetByName("P-256"));
    private readonly ECPrivateKeyParameters? _private;
    private readonly ECPublicKeyParameters _public;

    private ECDiffieHellman(ECPrivateKeyParameters? priv, ECPublicKeyParameters pub)
    {
        _private = priv;
        _public = pub;
    }

    /// <summary>
    /// The curve argument is ignored and P-256 is always used, unlike .NET, which uses the curve
    /// given.
    /// </summary>
    public static ECDiffieHellman Create(ECCurve curve)
    {
        var gen = new ECKeyPairGenerator();
        gen.Init(new ECKeyGenerationParameters(P256, new SecureRandom()));
        var pair = gen.GenerateKeyPair();
        return new ECDiffieHellman((ECPrivateKeyParameters)pair.Private, (ECPublicKeyParameters)pair.Public);
    }

    public static ECDiffieHellman Create(ECParameters parameters)
    {
        var q = P256.Curve.CreatePoint(new BigInteger(1, parameters.Q.X), new BigInteger(1, parameters.Q.Y));
        return new ECDiffieHellman(null, new ECPublicKeyParameters(q, P256));
    }

    public ECDiffieHellman PublicKey => this;

    public ECParameters ExportParameters(bool includePrivateParameters)
    {
        var q = _public.Q.Normalize();
        return new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = q.AffineXCoord.GetEncoded(), Y = q.AffineYCoord.GetEncoded() },
            D = includePrivateParameters ? _private?.D.ToByteArrayUnsigned() : null,
        };
    }

    public byte[] DeriveKeyMaterial(ECDiffieHellman otherPartyPublicKey)
    {
        var agreement = new ECDHBasicAgreement();
        agreement.Init(_private ?? throw new CryptographicException("no private key"));
        var z = agreement.CalculateAgreement(otherPartyPublicKey._public);
        using var sha = SHA256.Create();
        return sha.ComputeHash(Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(32, z));
    }

    public void Dispose() { }
}
