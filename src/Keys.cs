/*
 * Generates ML-DSA private keys, kept as 32-byte seeds, and converts them to and from PEM text.
 * Export builds a seed-only PKCS#8 structure from fixed byte framing. When a passphrase is given,
 * Export wraps that structure in PBES2 using PBKDF2-HMAC-SHA256 and AES-256-CBC. Load reads the
 * first PEM block, decrypts the encrypted form through Decrypt, and passes the DER to FromPkcs8.
 * FromPkcs8 checks any expanded key or public key against the seed. Format, cryptographic and
 * ASN.1 errors during loading are rethrown as AltevioFormatException.
 */
using System;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Altevio;

// Key handling: generation and PKCS#8 import/export for ML-DSA.
internal static class Keys
{
    /// <summary>
    /// Export always writes this count; Decrypt accepts any count from 1 to 10,000,000.
    /// </summary>
    public const int Pbkdf2Iterations = 600_000;

    // PKCS#8 framing for a 32-byte seed key (prefix + 0x80 choice + seed).
    static readonly byte[] SeedPrefix = Convert.FromHexString("3034020100300b06096086480165030403");
    /// <summary>
    /// Pkcs8 puts one algorithm byte between SeedPrefix and SeedChoice and appends the seed, so a
    /// 32-byte seed gives a fixed-length result.
    /// </summary>
    static readonly byte[] SeedChoice = Convert.FromHexString("04228020");

    /// <summary>
    /// The backreference makes the END label match the BEGIN label, and the lazy body stops at the
    /// first matching END line, so only the first block is read; group 1 is the label and group 2
    /// the base64 body.
    /// </summary>
    static readonly Regex PemBlock = new(@"-----BEGIN ([A-Z0-9 ]+)-----\r?\n([\s\S]*?)-----END \1-----", RegexOptions.CultureInvariant)
        ;

    const string Pbes2Oid = "1.2.840.113549.1.5.13", Pbkdf2Oid = "1.2.840.113549.1.5.12", HmacSha1Oid = "1.2.840.113549.2.7", HmacSha256Oid = "1.2.840.113549.2.9", Aes256CbcOid = "2.16.840.1.101.3.4.1.42";

    /// <summary>
    /// Import and export both pass the passphrase through here, so an empty one is refused before
    /// PBKDF2 runs; the same array is returned.
    /// </summary>
    static byte[] Secret(byte[] passphrase)
    {
        if (passphrase.Length == 0) throw new AltevioFormatException("Passphrase must be nonempty");
        return passphrase;
    }

    /// <summary>
    /// Only the exported seed is kept; the MLDsa instance is disposed when the method returns.
    /// </summary>
    public static PrivateKey Generate(string algorithm)
    {
        Alg alg = Alg.Require(algorithm);
        Alg.EnsureSupported();
        using MLDsa key = MLDsa.GenerateKey(alg.Params);
        return new PrivateKey(alg.Name, key.ExportMLDsaPrivateSeed());
    }

    // --- import ---

    /// <summary>
    /// Reads the PEM block that Export writes: "PRIVATE KEY", or "ENCRYPTED PRIVATE KEY" decrypted
    /// with the passphrase first.
    /// </summary>
    public static PrivateKey Load(byte[] data, byte[]? passphrase)
    {
        ArgumentNullException.ThrowIfNull(data);
        try
        {
            Match pem = PemBlock.Match(Encoding.ASCII.GetString(data));
            if (!pem.Success) throw new FormatException("no PEM block found");
            byte[] der = Convert.FromBase64String(pem.Groups[2].Value);
            switch (pem.Groups[1].Value)
            {
                case "PRIVATE KEY":
                    return FromPkcs8(der);
                case "ENCRYPTED PRIVATE KEY":
                    // Without this check, an encrypted key with no passphrase would be passed to
                    // Decrypt with a null secret.
                    if (passphrase is null) throw new FormatException("the key is encrypted and no passphrase was given");
                    byte[] plain = Decrypt(der, Secret(passphrase));
                    // The decrypted DER is zeroed whether or not FromPkcs8 succeeds.
                    try { return FromPkcs8(plain); }
                    finally { CryptographicOperations.ZeroMemory(plain); }
                default:
                    throw new FormatException("unexpected PEM label " + pem.Groups[1].Value);
            }
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or AsnContentException or AltevioFormatException)
        {
            // Only these four exception types are wrapped; others propagate unchanged. A wrong
            // passphrase usually fails the padding check or yields garbage ASN.1, which is why the
            // message names both causes.
            throw new AltevioFormatException(
                "Cannot load private key (wrong passphrase or unsupported key file): " + ex.Message, ex);
        }
    }

    static PrivateKey FromPkcs8(byte[] der)
    {
        // The input must be exactly one SEQUENCE; trailing bytes are rejected.
        AsnReader asn = new AsnReader(der, AsnEncodingRules.DER), info = asn.ReadSequence();
        asn.ThrowIfNotEmpty();
        var version = info.ReadInteger();
        // Version 0 and version 1 are both accepted; the optional fields read later are checked
        // the same way for either.
        if (version != 0 && version != 1) throw new FormatException("Unsupported PKCS#8 version");
        var idSeq = info.ReadSequence();
        Alg alg = Alg.ByOid(idSeq.ReadObjectIdentifier()) ?? throw new AltevioFormatException(
            "Expected an ML-DSA-87 or ML-DSA-65 private key (another algorithm was supplied)");
        // The algorithm identifier must carry only the OID; any parameters are rejected.
        if (idSeq.HasData) throw new FormatException("ML-DSA algorithm identifiers have no parameters");
        // The privateKey OCTET STRING holds a nested choice: a [0] seed, a SEQUENCE of seed and
        // expanded key, or a bare expanded key, which is refused.
        var inner = new AsnReader(info.ReadOctetString(), AsnEncodingRules.DER);
        byte[] seed;
        byte[]? expanded = null;
        Asn1Tag t = inner.PeekTag();
        // The same tag is reused below to recognize the optional [0] attributes field.
        var context0 = new Asn1Tag(TagClass.ContextSpecific, 0, false);
        if (t.HasSameClassAndValue(context0))
            seed = inner.ReadOctetString(context0);
        else if (t.HasSameClassAndValue(Asn1Tag.Sequence)) {
            var reader = inner.ReadSequence();
            seed = reader.ReadOctetString();
            expanded = reader.ReadOctetString();
            reader.ThrowIfNotEmpty();
        } else if (t.HasSameClassAndValue(Asn1Tag.PrimitiveOctetString))
            throw new AltevioFormatException("The expandedKey-only ML-DSA private key form is refused; supply the seed or both form");
        else throw new FormatException("Malformed ML-DSA private key");
        inner.ThrowIfNotEmpty();
        // The seed length is checked only after the whole choice is parsed, so a malformed
        // structure is reported first.
        if (seed.Length != 32) throw new FormatException("An ML-DSA seed is 32 bytes");
        var key = new PrivateKey(alg.Name, seed);
        // When the expanded key is present, it is rebuilt from the seed and compared in fixed
        // time, so a mismatched pair is rejected.
        if (expanded is not null) {
            using MLDsa k = key.Open();
            if (!CryptographicOperations.FixedTimeEquals(k.ExportMLDsaPrivateKey(), expanded))
                throw new AltevioFormatException("The ML-DSA expandedKey does not match the seed");
        }
        // Optional [0] attributes are skipped without being interpreted.
        if (info.HasData && info.PeekTag().HasSameClassAndValue(context0))
            info.ReadEncodedValue();
        // An optional [1] public key must have zero unused bits and equal the key's own PublicKey.
        if (info.HasData && info.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 1, false))) {
            byte[] pub = info.ReadBitString(out var unused, new Asn1Tag(TagClass.ContextSpecific, 1, false));
            if (unused != 0 || !B.Eq(pub, key.PublicKey))
                throw new AltevioFormatException("The PKCS#8 public key does not match the seed");
        }
        // Any field after the public key is rejected.
        info.ThrowIfNotEmpty();
        return key;
    }

    static byte[] Decrypt(byte[] der, byte[] secret)
    {
        // The outer SEQUENCE holds the encryption algorithm SEQUENCE followed by the encrypted
        // OCTET STRING.
        AsnReader outer = new AsnReader(der, AsnEncodingRules.DER), enc = outer.ReadSequence();
        outer.ThrowIfNotEmpty();
        AsnReader container = enc.ReadSequence();
        if (container.ReadObjectIdentifier() != Pbes2Oid) throw new FormatException("Unsupported key encryption (expected PBES2)");
        AsnReader paramsRoot = container.ReadSequence();
        container.ThrowIfNotEmpty();
        AsnReader kdfSeq = paramsRoot.ReadSequence();
        if (kdfSeq.ReadObjectIdentifier() != Pbkdf2Oid) throw new FormatException("Unsupported key derivation (expected PBKDF2)");
        var kdfParams = kdfSeq.ReadSequence();
        kdfSeq.ThrowIfNotEmpty();
        byte[] salt = kdfParams.ReadOctetString();
        System.Numerics.BigInteger iterations = kdfParams.ReadInteger();
        // The count is bounded here so that the int cast before PBKDF2 keeps its value.
        if (iterations < 1 || iterations > 10_000_000) throw new FormatException("Unsupported PBKDF2 iteration count");
        int? keyLength = null;
        // The optional keyLength INTEGER is recognized by its tag, because the PRF SEQUENCE may
        // follow directly.
        if (kdfParams.HasData && kdfParams.PeekTag().HasSameClassAndValue(Asn1Tag.Integer))
            keyLength = (int)kdfParams.ReadInteger();
        // SHA-1 is the PBKDF2 default used when no PRF is encoded.
        var hash = HashAlgorithmName.SHA1;
        if (kdfParams.HasData) {
            AsnReader prf = kdfParams.ReadSequence();
            hash = prf.ReadObjectIdentifier() switch {
                HmacSha1Oid => HashAlgorithmName.SHA1,
                HmacSha256Oid => HashAlgorithmName.SHA256,
                _ => throw new FormatException("Unsupported PBKDF2 PRF (expected HMAC-SHA256 or HMAC-SHA1)")
            };
            // The PRF's NULL parameter is optional, so both encodings are accepted.
            if (prf.HasData) prf.ReadNull();
            prf.ThrowIfNotEmpty();
        }
        kdfParams.ThrowIfNotEmpty();
        AsnReader cipher = paramsRoot.ReadSequence();
        paramsRoot.ThrowIfNotEmpty();
        int keyBytes;
        // The cipher OID fixes the AES key size, for example Aes256CbcOid gives 32 bytes, the form
        // Export writes.
        switch (cipher.ReadObjectIdentifier()) {
            case "2.16.840.1.101.3.4.1.2": keyBytes = 16; break;
            case "2.16.840.1.101.3.4.1.22": keyBytes = 24; break;
            case Aes256CbcOid: keyBytes = 32; break;
            default: throw new FormatException("Unsupported key cipher (expected AES-CBC)");
        }
        byte[] iv = cipher.ReadOctetString();
        cipher.ThrowIfNotEmpty();
        // AES-CBC needs a 16-byte IV, and a declared keyLength must equal the size fixed by the
        // cipher.
        if (iv.Length != 16 || (keyLength.HasValue && keyLength != keyBytes))
            throw new FormatException("Invalid AES-CBC parameters");
        byte[] data = enc.ReadOctetString();
        enc.ThrowIfNotEmpty();
        byte[] derived = Rfc2898DeriveBytes.Pbkdf2(secret, salt, (int)iterations, hash, keyBytes);
        using Aes aes = Aes.Create();
        aes.Key = derived;
        // A wrong key usually fails the PKCS7 padding check with a CryptographicException, which
        // Load catches.
        return aes.DecryptCbc(data, iv, PaddingMode.PKCS7);
    }

    /// <summary>
    /// Base64 is split into 64-character lines with LF endings; for example, 100 characters give
    /// lines of 64 and 36.
    /// </summary>
    static string Pem(string label, byte[] der)
    {
        string encoded = Convert.ToBase64String(der);
        var s = new StringBuilder($"-----BEGIN {label}-----\n");
        for (int i = 0; i < encoded.Length; i += 64) s.Append(encoded, i, Math.Min(64, encoded.Length - i)).Append('\n');
        return s.Append($"-----END {label}-----\n").ToString();
    }

    /// <summary>
    /// Writes the seed-only [0] form, the first branch FromPkcs8 reads.
    /// </summary>
    public static byte[] Pkcs8(PrivateKey key) =>
    B.Cat(SeedPrefix, new[] { key.Info.OidByte }, SeedChoice, key.Seed);
    public static string Export(PrivateKey key, byte[]? passphrase)
    {
        byte[] derPlain = Pkcs8(key);
        if (passphrase is null) return Pem("PRIVATE KEY", derPlain);
        // A fresh random salt and IV are drawn on every export, so encrypting the same key twice
        // gives different output.
        byte[] salt = RandomNumberGenerator.GetBytes(16), iv = RandomNumberGenerator.GetBytes(16);
        byte[] derived = Rfc2898DeriveBytes.Pbkdf2(Secret(passphrase), salt, Pbkdf2Iterations, HashAlgorithmName.SHA256, 32);
        byte[] cipherText;
        using (var aes = Aes.Create()) {
            aes.Key = derived;
            cipherText = aes.EncryptCbc(derPlain, iv, PaddingMode.PKCS7);
        }
        // The plaintext DER and the derived key are zeroed once the ciphertext exists.
        CryptographicOperations.ZeroMemory(derPlain);
        CryptographicOperations.ZeroMemory(derived);
        // The nesting mirrors Decrypt's reading order. keyLength is omitted, and the PRF is
        // written with a NULL parameter.
        var enc = new AsnWriter(AsnEncodingRules.DER);
        using (enc.PushSequence()) {
            using (enc.PushSequence()) {
                enc.WriteObjectIdentifier(Pbes2Oid);
                using (enc.PushSequence()) {
                    using (enc.PushSequence()) {
                        enc.WriteObjectIdentifier(Pbkdf2Oid);
                        using (enc.PushSequence()) {
                            enc.WriteOctetString(salt);
                            enc.WriteInteger(Pbkdf2Iterations);
                            using (enc.PushSequence()) {
                                enc.WriteObjectIdentifier(HmacSha256Oid);
                                enc.WriteNull();
                            }
                        }
                    }
                    using (enc.PushSequence()) {
                        enc.WriteObjectIdentifier(Aes256CbcOid);
                        enc.WriteOctetString(iv);
                    }
                }
            }
            enc.WriteOctetString(cipherText);
        }
        return Pem("ENCRYPTED PRIVATE KEY", enc.Encode());
    }
}
