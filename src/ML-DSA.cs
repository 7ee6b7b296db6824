/*
 * Describes the two ML-DSA parameter sets the library accepts and wraps the .NET MLDsa type for
 * verification and for signing with a seed-held key. Alg instances carry fixed octet sizes and an
 * OID suffix, used to select a set by name, by OID, or by public-key length. PrivateKey imports
 * its seed into a new MLDsa object for each operation and caches only the derived public key.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Altevio;

internal sealed class Alg
{
    public static readonly Alg MlDsa87 = new()
    {
        Name = "mldsa87", Params = MLDsaAlgorithm.MLDsa87, OidByte = 0x13,
        PublicKeySize = 2592, SignatureSize = 4627, ExpandedKeySize = 4896
    };

    public static readonly Alg MlDsa65 = new()
    {
        Name = "mldsa65", Params = MLDsaAlgorithm.MLDsa65, OidByte = 0x12,
        PublicKeySize = 1952, SignatureSize = 3309, ExpandedKeySize = 4032
    };

    public static readonly IReadOnlyList<Alg> All = [MlDsa87, MlDsa65];
    /// <summary>
    /// Used to list the accepted names in error messages.
    /// </summary>
    public static readonly IReadOnlyList<string> Names = All.Select(a => a.Name).ToArray();

    public required string Name { get; init; }
    public required MLDsaAlgorithm Params { get; init; }
    public required byte OidByte { get; init; }
    public required int PublicKeySize { get; init; }
    public required int SignatureSize { get; init; }
    public required int ExpandedKeySize { get; init; }
    /// <summary>
    /// The byte is appended in decimal, so OidByte 0x13 gives "2.16.840.1.101.3.4.3.19".
    /// </summary>
    public string Oid => "2.16.840.1.101.3.4.3." + OidByte;

    public static Alg? ByName(string name) => All.FirstOrDefault(a => a.Name == name);
    public static Alg? ByOid(string oid) => All.FirstOrDefault(a => a.Oid == oid);
    public static Alg Require(string name) => ByName(name) ?? throw new AltevioFormatException(
        "Unknown algorithm '" + name + "'; expected one of " + string.Join(", ", Names));

    /// <summary>
    /// Chooses by length alone: 2592 octets selects MlDsa87 and 1952 selects MlDsa65; any other
    /// length throws.
    /// </summary>
    public static Alg ForPublicKey(byte[] publicKey)
    {
        ArgumentNullException.ThrowIfNull(publicKey);
        return All.FirstOrDefault(a => a.PublicKeySize == publicKey.Length)
            ?? throw new AltevioFormatException("Expected a raw ML-DSA-87 (2592-octet) or ML-DSA-65 (1952-octet) public key");
    }

    /// <summary>
    /// Throws a platform error with an OS-specific reason when the runtime lacks ML-DSA.
    /// </summary>
    public static void EnsureSupported()
    {
        if (MLDsa.IsSupported) return;
        var why = OperatingSystem.IsMacOS() ? ".NET does not implement ML-DSA on macOS"
            : OperatingSystem.IsLinux() ? ".NET needs OpenSSL 3.5 or later for ML-DSA on Linux"
            : OperatingSystem.IsWindows() ? "this Windows version's CNG does not provide ML-DSA"
            : ".NET does not implement ML-DSA on this operating system";
        throw new AltevioPlatformException("ML-DSA is not available on " + RuntimeInformation.OSDescription + ": " + why);
    }

    public static bool Verify(Alg alg, byte[] publicKey, byte[] message, byte[] signature)
    {
        // Wrong sizes return false before the platform check, so malformed input fails without
        // needing ML-DSA support.
        if (publicKey.Length != alg.PublicKeySize || signature.Length != alg.SignatureSize) return false;
        EnsureSupported();
        // A CryptographicException during import or verification counts as a failed verification,
        // not an error.
        try
        {
            using var key = MLDsa.ImportMLDsaPublicKey(alg.Params, publicKey);
            return key.VerifyData(message, signature);
        }
        catch (CryptographicException) { return false; }
    }
}

// An ML-DSA private key, held as its 32-octet FIPS 204 seed: the form .NET can
// regenerate the expanded key and public half from.
public sealed class PrivateKey
{
    internal Alg Info { get; }
    private readonly byte[] _seed;
    private byte[]? _public;

    public PrivateKey(string algorithm, byte[] seed)
    {
        Info = Alg.Require(algorithm);
        if (seed == null || seed.Length != 32) throw new AltevioFormatException("An ML-DSA private key seed is 32 octets");
        // Copied so later changes to the caller's array cannot alter the key.
        _seed = (byte[])seed.Clone();
    }

    public string Algorithm => Info.Name;
    public byte[] Seed => (byte[])_seed.Clone();

    public byte[] PublicKey
    {
        get
        {
            // Derived once from the seed; a copy is returned so callers cannot modify the cache.
            if (_public == null)
            {
                using var key = Open();
                _public = key.ExportMLDsaPublicKey();
            }
            return (byte[])_public.Clone();
        }
    }

    /// <summary>
    /// The caller owns the returned object and must dispose it.
    /// </summary>
    internal MLDsa Open()
    {
        Alg.EnsureSupported();
        return MLDsa.ImportMLDsaPrivateSeed(Info.Params, _seed);
    }

    internal byte[] Sign(byte[] message)
    {
        using var key = Open();
        return key.SignData(message);
    }

    public override string ToString() => "PrivateKey(" + Algorithm + ")";
}
