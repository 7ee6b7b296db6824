/*
 * Builds RFC 3161 timestamp requests over a SHA-512 imprint, checks a timestamp authority's
 * response against the request that produced it, and verifies stored tokens against
 * caller-supplied root certificates. LoadRoots turns PEM text into a TsaRoots set, and Validator
 * wraps that set in a function that runs the full check and yields a TimestampProof. Request and
 * ResponseToken form the exchange path, with RequestImprint and Imprint reading digests back out
 * of requests and tokens. Parsing is done by hand with AsnReader so that each field can be checked
 * against a fixed rule set. Low-level ASN.1, format and crypto errors are rethrown as
 * AltevioEvidenceException, and setup errors as AltevioException. The only shared state is the
 * static read-only lookup tables.
 */
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace Altevio;

internal static class Timestamps
{
    const string SignedDataOid = "1.2.840.113549.1.7.2";
    const string TstInfoOid = "1.2.840.113549.1.9.16.1.4";
    const string Sha256Oid = "2.16.840.1.101.3.4.2.1";
    const string Sha512Oid = "2.16.840.1.101.3.4.2.3";
    const string RsaSsaPssOid = "1.2.840.113549.1.1.10";
    const string Mgf1Oid = "1.2.840.113549.1.1.8";
    /// <summary>
    /// Signer algorithm identifiers that are refused with the distinct UnsupportedTokenAlgorithm
    /// message rather than the generic validation failure.
    /// </summary>
    static readonly HashSet<string> MlDsaAlgorithms = ["2.16.840.1.101.3.4.3.17", "2.16.840.1.101.3.4.3.18", "2.16.840.1.101.3.4.3.19"];
    /// <summary>
    /// Public so that callers can tell this specific rejection apart from other evidence failures
    /// by comparing messages.
    /// </summary>
    public const string UnsupportedTokenAlgorithm = "unsupported token algorithm";
    /// <summary>
    /// Maps digest OIDs to .NET hash names, and doubles as the allow-list for the signer digest
    /// algorithm, RSASSA-PSS hash parameters and ESS v2 hash identifiers.
    /// </summary>
    static readonly Dictionary<string, HashAlgorithmName> Sha2 = new()
    {
        [Sha256Oid] = HashAlgorithmName.SHA256,
        ["2.16.840.1.101.3.4.2.2"] = HashAlgorithmName.SHA384,
        [Sha512Oid] = HashAlgorithmName.SHA512,
    };
    /// <summary>
    /// Allowed SignerInfo signature algorithms. The set holds every entry of
    /// CertSignatureAlgorithms plus the two key-algorithm OIDs that StrongKey also compares against
    /// the certificate public key.
    /// </summary>
    static readonly HashSet<string> SignerAlgorithms =
    [
        "1.2.840.113549.1.1.1", RsaSsaPssOid, "1.2.840.113549.1.1.11", "1.2.840.113549.1.1.12", "1.2.840.113549.1.1.13",
        "1.2.840.10045.2.1", "1.2.840.10045.4.3.2", "1.2.840.10045.4.3.3", "1.2.840.10045.4.3.4",
    ];
    /// <summary>
    /// Allowed signature algorithms on every non-anchor certificate of the built chain; the
    /// self-signature of the anchor is not checked against this set.
    /// </summary>
    static readonly HashSet<string> CertSignatureAlgorithms =
    [
        RsaSsaPssOid, "1.2.840.113549.1.1.11", "1.2.840.113549.1.1.12", "1.2.840.113549.1.1.13",
        "1.2.840.10045.4.3.2", "1.2.840.10045.4.3.3", "1.2.840.10045.4.3.4",
    ];
    const string ContentTypeAttr = "1.2.840.113549.1.9.3";
    const string MessageDigestAttr = "1.2.840.113549.1.9.4";
    const string EssV1 = "1.2.840.113549.1.9.16.2.12";
    const string EssV2 = "1.2.840.113549.1.9.16.2.47";
    const string TimeStampingEku = "1.3.6.1.5.5.7.3.8";
    /// <summary>
    /// Captures the body between each pair of markers, matching lazily so that several concatenated
    /// certificates each give their own match.
    /// </summary>
    static readonly Regex CertPattern = new("-----BEGIN CERTIFICATE-----([\\s\\S]*?)-----END CERTIFICATE-----", RegexOptions.CultureInvariant);
    /// <summary>
    /// Display labels for distinguished-name attribute OIDs used by HumanFriendly; any OID that is
    /// absent is shown in its dotted form.
    /// </summary>
    static readonly Dictionary<string, string> NameTypes = new()
    {
        ["2.5.4.3"] = "Common Name", ["2.5.4.4"] = "Surname", ["2.5.4.5"] = "Serial Number", ["2.5.4.6"] = "Country",
        ["2.5.4.7"] = "Locality", ["2.5.4.8"] = "State/Province", ["2.5.4.9"] = "Street Address",
        ["2.5.4.10"] = "Organization", ["2.5.4.11"] = "Organizational Unit", ["2.5.4.12"] = "Title",
        ["2.5.4.15"] = "Business Category", ["2.5.4.17"] = "Postal Code", ["2.5.4.20"] = "Telephone Number",
        ["2.5.4.41"] = "Name", ["2.5.4.42"] = "Given Name", ["2.5.4.43"] = "Initials", ["2.5.4.44"] = "Generation Qualifier",
        ["2.5.4.45"] = "Unique Identifier", ["2.5.4.46"] = "DN Qualifier", ["2.5.4.65"] = "Pseudonym",
        ["2.5.4.97"] = "Organization Identifier", ["2.23.133.2.1"] = "TPM Manufacturer", ["2.23.133.2.2"] = "TPM Model",
        ["2.23.133.2.3"] = "TPM Version", ["2.23.133.2.4"] = "Platform Manufacturer", ["2.23.133.2.5"] = "Platform Model",
        ["2.23.133.2.6"] = "Platform Version", ["1.2.840.113549.1.9.1"] = "Email Address",
        ["1.3.6.1.4.1.311.60.2.1.1"] = "Incorporation Locality", ["1.3.6.1.4.1.311.60.2.1.2"] = "Incorporation State/Province",
        ["1.3.6.1.4.1.311.60.2.1.3"] = "Incorporation Country", ["0.9.2342.19200300.100.1.1"] = "User ID",
        ["0.9.2342.19200300.100.1.25"] = "Domain Component", ["0.2.262.1.10.7.20"] = "Name Distinguisher",
    };

    /// <summary>
    /// Every block between markers must decode as base64 DER, or the whole load fails. Text outside
    /// the markers is ignored, and a string with no blocks is rejected rather than giving an empty
    /// trust set.
    /// </summary>
    public static TsaRoots LoadRoots(string pem)
    {
        var certificates = new List<X509Certificate2>();
        foreach (Match match in CertPattern.Matches(pem))
        {
            try
            {
                // Whitespace and line breaks inside the block are stripped first, because
                // Convert.FromBase64String rejects embedded newlines in some positions.
                certificates.Add(X509CertificateLoader.LoadCertificate(Convert.FromBase64String(Regex.Replace(match.Groups[1].Value, "\\s", ""))));
            }
            catch (Exception error) when (error is FormatException or CryptographicException)
            {
                throw new AltevioException("Invalid PEM certificate: " + error.Message, error);
            }
        }
        return certificates.Count == 0 ? throw new AltevioException("Supply at least one independently trusted TSA CA certificate in PEM format") : new TsaRoots(certificates);
    }

    /// <summary>
    /// Encodes an RFC 3161 TimeStampReq: version 1, a SHA-512 messageImprint with NULL parameters,
    /// a random nonce, and certReq set to true. ResponseToken later demands that every one of these
    /// is present.
    /// </summary>
    public static byte[] Request(byte[] target)
    {
        if (target == null || target.Length == 0) throw new AltevioException("Nothing to timestamp");
        byte[] nonce = RandomNumberGenerator.GetBytes(16);
        // Clearing the top bit keeps the unsigned value below 2^127, so DER needs no leading zero
        // byte and the nonce stays within 16 content bytes.
        nonce[0] &= 0x7f;
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            writer.WriteInteger(1);
            using (writer.PushSequence())
            {
                using (writer.PushSequence())
                {
                    writer.WriteObjectIdentifier(Sha512Oid);
                    writer.WriteNull();
                }
                writer.WriteOctetString(SHA512.HashData(target));
            }
            writer.WriteInteger(new BigInteger(nonce, isUnsigned: true, isBigEndian: true));
            writer.WriteBoolean(true);
        }
        return writer.Encode();
    }

    /// <summary>
    /// Reads back a request built by Request and returns its 64-byte imprint. Any imprint algorithm
    /// other than SHA-512 is rejected, and any trailing fields after the imprint are not read.
    /// </summary>
    public static byte[] RequestImprint(byte[] request)
    {
        try
        {
            var outer = new AsnReader(request, AsnEncodingRules.BER);
            AsnReader sequence = outer.ReadSequence(); outer.ThrowIfNotEmpty();
            sequence.ReadInteger();
            AsnReader imprint = sequence.ReadSequence();
            string digestAlgorithm = imprint.ReadSequence().ReadObjectIdentifier();
            byte[] hashed = imprint.ReadOctetString();
            if (digestAlgorithm != Sha512Oid) throw new AltevioEvidenceException("Timestamp request does not use a SHA-512 imprint");
            return hashed;
        }
        catch (Exception error) when (error is AsnContentException or ArgumentException or InvalidOperationException)
        {
            throw new AltevioEvidenceException("Invalid timestamp request: " + error.Message, error);
        }
    }

    /// <summary>
    /// Parses the token structure only and returns its TSTInfo imprint; it does not verify the
    /// signature. Evidence exceptions pass through unchanged, and parser exceptions are wrapped.
    /// </summary>
    public static byte[] Imprint(byte[] token)
    {
        try { return Info(token).Time.Hashed; }
        catch (AltevioEvidenceException) { throw; }
        catch (Exception error) when (error is AsnContentException or FormatException or ArgumentException or InvalidOperationException or OverflowException)
        {
            throw new AltevioEvidenceException("Unusable RFC 3161 evidence: " + error.Message, error);
        }
    }

    private static AsnReader Reader(byte[] data, out AsnReader outer)
    {
        outer = new AsnReader(data, AsnEncodingRules.BER);
        return outer;
    }

    /// <summary>
    /// Walks ContentInfo into SignedData, requires the encapsulated content type to be TSTInfo with
    /// a non-empty explicit [0] octet string, and collects each SignerInfo as raw DER. The version
    /// and digestAlgorithms fields are read only to advance past them.
    /// </summary>
    private static (List<byte[]> SignerInfos, TstInfo Time) Info(byte[] contentInfo)
    {
        var reader = new AsnReader(contentInfo, AsnEncodingRules.BER);
        AsnReader outer = reader.ReadSequence(); reader.ThrowIfNotEmpty();
        if (outer.ReadObjectIdentifier() != SignedDataOid) throw new AltevioEvidenceException("Expected a CMS SignedData timestamp token");
        AsnReader signedData = outer.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadSequence();
        signedData.ReadInteger();
        signedData.ReadSetOf();
        AsnReader encapsulated = signedData.ReadSequence();
        string content_type = encapsulated.ReadObjectIdentifier();
        byte[] content = encapsulated.HasData ? encapsulated.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadOctetString() : null;
        if (content_type != TstInfoOid || content == null || content.Length == 0) throw new AltevioEvidenceException("Token does not contain TSTInfo");
        List<byte[]> signerInfos = [];
        while (signedData.HasData)
        {
            Asn1Tag tag = signedData.PeekTag();
            // Skips the optional [0] certificates and [1] CRLs field, so whatever remains is
            // treated as a SignerInfo set. Entries from more than one such set would be merged
            // into the same list.
            if (tag.HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0)) || tag.HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 1))) { signedData.ReadEncodedValue(); continue; }
            AsnReader set = signedData.ReadSetOf(skipSortOrderValidation: true);
            while (set.HasData) signerInfos.Add(set.ReadEncodedValue().ToArray());
        }
        return (signerInfos, ParseTstInfo(content));
    }

    /// <summary>
    /// Parses TSTInfo in field order: version, policy, imprint, serial number (discarded), genTime,
    /// then optional accuracy, ordering, nonce, [0] tsa and [1] extensions. Each optional field is
    /// recognised only by its tag at its expected position, so a field out of order is left unread
    /// and makes ThrowIfNotEmpty fail.
    /// </summary>
    private static TstInfo ParseTstInfo(byte[] data)
    {
        AsnReader raw = new AsnReader(data, AsnEncodingRules.BER);
        AsnReader fields = raw.ReadSequence(); raw.ThrowIfNotEmpty();
        BigInteger version = fields.ReadInteger();
        string policy = fields.ReadObjectIdentifier();
        AsnReader imprint = fields.ReadSequence();
        string digest_algorithm = imprint.ReadSequence().ReadObjectIdentifier();
        byte[] hashed = imprint.ReadOctetString();
        fields.ReadInteger();
        DateTimeOffset generalized_time = fields.ReadGeneralizedTime();
        BigInteger? nonce = null;
        byte[] tsa = null;
        bool critical = false;
        if (fields.HasData && fields.PeekTag().HasSameClassAndValue(Asn1Tag.Sequence)) fields.ReadSequence();
        if (fields.HasData && fields.PeekTag().HasSameClassAndValue(Asn1Tag.Boolean)) fields.ReadBoolean();
        if (fields.HasData && fields.PeekTag().HasSameClassAndValue(Asn1Tag.Integer)) nonce = fields.ReadInteger();
        if (fields.HasData && fields.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
        {
            AsnReader inner = fields.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0));
            // Keeps the complete inner GeneralName encoding, including its own tag, so that
            // TsaNameMatches can compare it byte for byte with subject alternative name entries.
            tsa = inner.ReadEncodedValue().ToArray(); inner.ThrowIfNotEmpty();
        }
        if (fields.HasData && fields.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 1, true)))
        {
            AsnReader extensions = fields.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 1));
            while (extensions.HasData)
            {
                AsnReader extension = extensions.ReadSequence();
                extension.ReadObjectIdentifier();
                // An extension counts as critical only when an explicit TRUE boolean is present;
                // an omitted boolean falls under the DER default of FALSE.
                if (extension.PeekTag().HasSameClassAndValue(Asn1Tag.Boolean) && extension.ReadBoolean()) critical = true;
                extension.ReadOctetString(); extension.ThrowIfNotEmpty();
            }
        }
        fields.ThrowIfNotEmpty();
        // The version and algorithm checks run after the whole structure has been consumed, so a
        // malformed body fails as a parse error before these semantic errors can apply.
        if (version != 1 || digest_algorithm != Sha512Oid) throw new AltevioEvidenceException("Expected version 1 TSTInfo with a SHA-512 imprint");
        if (critical) throw new AltevioEvidenceException("Unsupported critical TSTInfo extension");
        return new TstInfo { Policy = policy, Hashed = hashed, Nonce = nonce, GenTime = generalized_time, Tsa = tsa };
    }

    /// <summary>
    /// Extracts the digest algorithm, the signed attributes and the signature algorithm with its
    /// raw parameters from one SignerInfo. The version and sid are skipped. Signed attributes are
    /// mandatory here, because Validate reads the content-type, message-digest and ESS attributes
    /// from them.
    /// </summary>
    private static SignerParts ParseSigner(byte[] der)
    {
        AsnReader fields = new AsnReader(der, AsnEncodingRules.BER);
        AsnReader signer = fields.ReadSequence();
        signer.ReadInteger(); signer.ReadEncodedValue();
        string digestAlgorithm = signer.ReadSequence().ReadObjectIdentifier();
        List<(string, List<byte[]>)> attributes = [];
        Asn1Tag implicitTag = new(TagClass.ContextSpecific, 0, true);
        if (!(signer.HasData && signer.PeekTag().HasSameClassAndValue(implicitTag))) throw new AltevioEvidenceException("Missing signed attributes");
        // Read as an implicit [0] SET. Sort-order validation is skipped so that a non-canonical
        // order does not abort parsing; the cryptographic check is left to SignedCms.
        AsnReader set = signer.ReadSetOf(skipSortOrderValidation: true, implicitTag);
        while (set.HasData)
        {
            AsnReader attribute = set.ReadSequence();
            string type = attribute.ReadObjectIdentifier();
            List<byte[]> values = [];
            AsnReader valueSet = attribute.ReadSetOf(skipSortOrderValidation: true);
            while (valueSet.HasData) values.Add(valueSet.ReadEncodedValue().ToArray());
            attributes.Add((type, values));
        }
        AsnReader sig = signer.ReadSequence();
        string signatureAlgorithm = sig.ReadObjectIdentifier();
        var signatureAlgorithmParams = sig.HasData ? sig.ReadEncodedValue().ToArray() : null;
        sig.ThrowIfNotEmpty();
        return new SignerParts { DigestAlgorithm = digestAlgorithm, SignatureAlgorithm = signatureAlgorithm, SignatureAlgorithmParams = signatureAlgorithmParams, Attributes = attributes };
    }

    /// <summary>
    /// One ESS certificate identifier: the hash algorithm and certificate hash, plus the optional
    /// issuer name (directoryName DER) and serial number. The flag records whether issuerSerial was
    /// present at all, since its parts may be nulled out.
    /// </summary>
    private sealed record EssId(HashAlgorithmName Hash, byte[] CertHash, byte[] IssuerName, BigInteger? Serial, bool HasIssuerSerial);

    /// <summary>
    /// Parses SigningCertificate when v2 is false and SigningCertificateV2 when v2 is true. The
    /// policies sequence is read and discarded. Under v1 the hash is always SHA-1. Under v2 it
    /// defaults to SHA-256 unless an AlgorithmIdentifier precedes the hash, for example an id
    /// carrying only an octet string is matched with SHA-256.
    /// </summary>
    private static List<EssId> SigningIds(byte[] value, bool v2)
    {
        AsnReader raw = new AsnReader(value, AsnEncodingRules.BER);
        AsnReader outer = raw.ReadSequence(); raw.ThrowIfNotEmpty();
        AsnReader ids = outer.ReadSequence();
        if (outer.HasData)
        {
            AsnReader policies = outer.ReadSequence();
            while (policies.HasData) policies.ReadSequence().ReadObjectIdentifier();
        }
        outer.ThrowIfNotEmpty();
        List<EssId> result = [];
        while (ids.HasData)
        {
            AsnReader id = ids.ReadSequence();
            HashAlgorithmName hash = v2 ? HashAlgorithmName.SHA256 : HashAlgorithmName.SHA1;
            if (v2 && id.PeekTag().HasSameClassAndValue(Asn1Tag.Sequence))
            {
                string algorithm_id = id.ReadSequence().ReadObjectIdentifier(); HashAlgorithmName named;
                // Only SHA-1 and the SHA-2 entries are recognised; any other algorithm throws a
                // FormatException, which Validate wraps as unusable evidence.
                hash = algorithm_id == "1.3.14.3.2.26" ? HashAlgorithmName.SHA1 : Sha2.TryGetValue(algorithm_id, out named) ? named : throw new FormatException("Unsupported ESS hash algorithm " + algorithm_id);
            }
            byte[] certificate = id.ReadOctetString(); byte[] issuer = null; BigInteger? serial = null; bool hasIssuerSerial = false;
            if (id.HasData)
            {
                hasIssuerSerial = true; AsnReader issuerSerial = id.ReadSequence();
                AsnReader names = issuerSerial.ReadSequence(); int names_count = 0;
                // Only a directoryName ([4]) entry is captured as the issuer, and other
                // GeneralName forms are skipped over.
                while (names.HasData) { names_count++; if (names.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 4, true))) issuer = names.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 4)).ReadEncodedValue().ToArray(); else names.ReadEncodedValue(); }
                // An issuer is kept only when GeneralNames holds exactly one entry. With two names
                // issuer becomes null, so MatchesId fails for this id because hasIssuerSerial is
                // still true.
                if (names_count != 1) issuer = null;
                serial = issuerSerial.ReadInteger();
                // The optional trailing issuerSerial field is skipped without being checked.
                if (issuerSerial.HasData) issuerSerial.ReadEncodedValue();
            }
            id.ThrowIfNotEmpty();
            result.Add(new EssId(hash, certificate, issuer, serial, hasIssuerSerial));
        }
        return result;
    }

    /// <summary>
    /// Hashes the full DER of the certificate with the algorithm of the id and compares the result
    /// with the stored hash. When issuerSerial was present, the issuer name and the serial must
    /// also match. The default arm covers SHA-512, the only other name SigningIds can yield.
    /// </summary>
    private static bool MatchesId(EssId id, X509Certificate2 cert)
    {
        byte[] hash = id.Hash.Name switch
        {
            "SHA1" => SHA1.HashData(cert.RawData),
            "SHA256" => SHA256.HashData(cert.RawData),
            "SHA384" => SHA384.HashData(cert.RawData),
            _ => SHA512.HashData(cert.RawData),
        };
        if (!B.Eq(hash, id.CertHash)) return false;
        return !id.HasIssuerSerial || (id.IssuerName != null && id.Serial.HasValue && CertSerial(cert.GetSerialNumber()) == id.Serial.GetValueOrDefault() && NameEquals(id.IssuerName, cert.IssuerName.RawData));
    }

    /// <summary>
    /// X509Certificate2.GetSerialNumber returns the bytes least-significant first. For example,
    /// {0x01, 0x02} becomes 0x0201 = 513, matching the big-endian INTEGER that AsnReader returns
    /// from the ESS issuerSerial.
    /// </summary>
    internal static BigInteger CertSerial(byte[] littleEndianUnsigned) => new(littleEndianUnsigned, isUnsigned: true, isBigEndian: false);

    /// <summary>
    /// Tries exact byte equality first, then compares the formatted distinguished-name strings
    /// case-insensitively, so different string encodings of the same text can still match.
    /// </summary>
    private static bool NameEquals(byte[] a, byte[] b) => B.Eq(a, b) || string.Equals(new X500DistinguishedName(a).Name, new X500DistinguishedName(b).Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts RSA keys of at least 2048 bits and EC keys on the P-256, P-384 or P-521 curves,
    /// identified by OID or by platform friendly name. Every other key type, including one whose
    /// key object cannot be built, returns false.
    /// </summary>
    private static bool StrongKey(X509Certificate2 cert)
    {
        string algorithm = cert.PublicKey.Oid.Value;
        if (algorithm == "1.2.840.113549.1.1.1") { using var rsa = cert.GetRSAPublicKey(); return rsa != null && rsa.KeySize >= 2048; }
        if (algorithm == "1.2.840.10045.2.1")
        {
            using var ecdsa = cert.GetECDsaPublicKey();
            ECCurve? curve = ecdsa?.ExportParameters(false).Curve;
            string oid = curve?.Oid?.Value ?? "", friendly = curve?.Oid?.FriendlyName ?? "";
            return oid is "1.2.840.10045.3.1.7" or "1.3.132.0.34" or "1.3.132.0.35" || friendly is "nistP256" or "nistP384" or "nistP521" or "ECDSA_P256" or "ECDSA_P384" or "ECDSA_P521";
        }
        return false;
    }

    /// <summary>
    /// Reads the outer signatureAlgorithm AlgorithmIdentifier of the certificate, which follows the
    /// TBSCertificate, and returns its OID with the raw parameter encoding, or null when there are
    /// no parameters.
    /// </summary>
    internal static (string Algorithm, byte[] Params) CertSignatureAlgorithm(X509Certificate2 cert)
    {
        AsnReader outer = new AsnReader(cert.RawData, AsnEncodingRules.DER).ReadSequence();
        outer.ReadEncodedValue();
        AsnReader algorithmIdentifier = outer.ReadSequence();
        string algorithm = algorithmIdentifier.ReadObjectIdentifier();
        byte[] parameters = algorithmIdentifier.HasData ? algorithmIdentifier.ReadEncodedValue().ToArray() : null;
        algorithmIdentifier.ThrowIfNotEmpty();
        return (algorithm, parameters);
    }

    /// <summary>
    /// Accepts RSASSA-PSS parameters only when the hash [0] and mask [1] fields are both explicit,
    /// the hash is in Sha2, and MGF1 uses the same hash. The salt [2], if present, must be
    /// positive, and the trailer [3], if present, must be 1. Omitted hash or mask fields, which
    /// would mean the SHA-1 defaults, are rejected, and so are null or empty inputs.
    /// </summary>
    internal static bool ValidRsaSsaPssParams(byte[] rawParams)
    {
        if (rawParams == null || rawParams.Length == 0) return false;
        try
        {
            AsnReader raw = new AsnReader(rawParams, AsnEncodingRules.DER);
            AsnReader outer = raw.ReadSequence();
            raw.ThrowIfNotEmpty();
            Asn1Tag hashTag = new(TagClass.ContextSpecific, 0, true);
            if (!outer.HasData || !outer.PeekTag().HasSameClassAndValue(hashTag)) return false;
            AsnReader hashWrapper = outer.ReadSequence(hashTag);
            AsnReader hashFunction = hashWrapper.ReadSequence();
            string hashAlgorithm = hashFunction.ReadObjectIdentifier(); if (!Sha2.ContainsKey(hashAlgorithm)) return false;
            // An absent NULL and an explicit NULL parameter are both accepted for the hash
            // identifier.
            if (hashFunction.HasData) hashFunction.ReadNull();
            hashFunction.ThrowIfNotEmpty(); hashWrapper.ThrowIfNotEmpty();
            Asn1Tag maskTag = new(TagClass.ContextSpecific, 1, true);
            if (!outer.HasData || !outer.PeekTag().HasSameClassAndValue(maskTag)) return false;
            AsnReader maskWrapper = outer.ReadSequence(maskTag);
            AsnReader maskFunction = maskWrapper.ReadSequence();
            if (maskFunction.ReadObjectIdentifier() != Mgf1Oid) return false;
            AsnReader maskHash = maskFunction.ReadSequence();
            if (maskHash.ReadObjectIdentifier() != hashAlgorithm) return false;
            if (maskHash.HasData) maskHash.ReadNull();
            maskHash.ThrowIfNotEmpty(); maskFunction.ThrowIfNotEmpty(); maskWrapper.ThrowIfNotEmpty();
            Asn1Tag saltTag = new(TagClass.ContextSpecific, 2, true);
            if (outer.HasData && outer.PeekTag().HasSameClassAndValue(saltTag))
            {
                AsnReader salt = outer.ReadSequence(saltTag); BigInteger saltLength = salt.ReadInteger(); salt.ThrowIfNotEmpty();
                if (saltLength <= 0) return false;
            }
            Asn1Tag trailerTag = new(TagClass.ContextSpecific, 3, true);
            if (outer.HasData && outer.PeekTag().HasSameClassAndValue(trailerTag))
            {
                AsnReader trailer = outer.ReadSequence(trailerTag); BigInteger value = trailer.ReadInteger(); trailer.ThrowIfNotEmpty();
                if (value != 1) return false;
            }
            outer.ThrowIfNotEmpty();
            return true;
        }
        catch (AsnContentException) { return false; }
    }

    /// <summary>
    /// The check for an empty root set runs once, when the validator is created, rather than on
    /// each call.
    /// </summary>
    public static Func<byte[], byte[], TimestampProof> Validator(TsaRoots roots)
        => roots.Certificates.Count == 0 ? throw new AltevioException("No TSA trust anchor supplied") : (raw, target) => Validate(raw, target, roots.Certificates);

    /// <summary>
    /// Runs structure checks first, then the CMS signature, then chain building at genTime, then
    /// key, EKU, name, validity and ESS checks. Only a token that passes every step yields a proof;
    /// any failure throws AltevioEvidenceException. Many steps share the same message, so callers
    /// cannot tell those failures apart by text.
    /// </summary>
    private static TimestampProof Validate(byte[] raw, byte[] target, IReadOnlyList<X509Certificate2> roots)
    {
        try
        {
            // Caps the token at 131072 bytes (128 KiB) before any parsing.
            if (raw == null || target == null || raw.Length == 0 || raw.Length > 131072 || target.Length == 0) throw new AltevioEvidenceException("Unexpected token or target size");
            (List<byte[]> signerInfos, TstInfo tstInfo) = Info(raw);
            byte[] hashed = tstInfo.Hashed, digest = SHA512.HashData(target);
            if (!B.Eq(hashed, digest)) throw new AltevioEvidenceException("Timestamp imprint does not match the ALTEVIO signature or preceding token");
            // A count other than one throws FormatException, which the outer catch turns into an
            // unusable-evidence error.
            if (signerInfos.Count != 1) throw new FormatException("signer_infos should contain exactly one entry");
            SignerParts signer = ParseSigner(signerInfos[0]);
            if (MlDsaAlgorithms.Contains(signer.SignatureAlgorithm)) throw new AltevioEvidenceException(UnsupportedTokenAlgorithm);
            var signerAttributes = signer.Attributes.Where(a => a.Item1 is EssV1 or EssV2).ToList();
            // Requires at least one v1 or v2 signing-certificate attribute, with each type
            // appearing at most once; a token carrying one of each is allowed, and both are then
            // checked.
            if (signerAttributes.Count == 0 || signerAttributes.Select(static a => a.Item1).Distinct().Count() != signerAttributes.Count)
                throw new AltevioEvidenceException("Missing or repeated signing-certificate attribute");
            DateTimeOffset moment = tstInfo.GenTime;
            // SignedCms.CheckSignature verifies the CMS message digest under the claimed digest algorithm.
            // Accept only the SHA-2 set for the digest algorithm.
            if (!Sha2.ContainsKey(signer.DigestAlgorithm) || !SignerAlgorithms.Contains(signer.SignatureAlgorithm) ||
                (signer.SignatureAlgorithm == RsaSsaPssOid && !ValidRsaSsaPssParams(signer.SignatureAlgorithmParams)))
                throw new AltevioEvidenceException("TSA signature or certification path did not validate");

            var contentTypeAttributes = signer.Attributes.Where(static a => a.Item1 == ContentTypeAttr).ToList();
            var digestAttributes = signer.Attributes.Where(static a => a.Item1 == MessageDigestAttr).ToList();
            // Exactly one content-type attribute and one message-digest attribute, each with a
            // single value, are required, and the content type must name TSTInfo. The digest value
            // itself is checked by CheckSignature below.
            if (contentTypeAttributes.Count != 1 || contentTypeAttributes[0].Item2.Count != 1 ||
                digestAttributes.Count != 1 || digestAttributes[0].Item2.Count != 1 ||
                new AsnReader(contentTypeAttributes[0].Item2[0], AsnEncodingRules.BER).ReadObjectIdentifier() != TstInfoOid)
                throw new AltevioEvidenceException("TSA signature or certification path did not validate");
            // The token is decoded a second time by SignedCms. The earlier check guarantees that
            // exactly one SignerInfo exists, so index 0 is the same signer that was parsed by
            // hand.
            var signed = new SignedCms();
            signed.Decode(raw);
            SignerInfo parsed = signed.SignerInfos[0];
            // Certificate is resolved from the certificates embedded in the token; a token without
            // the signer certificate fails here.
            var leaf = parsed.Certificate;
            if (leaf == null) throw new AltevioEvidenceException("TSA signature or certification path did not validate");
            // Verifies the signature and signed attributes against the leaf key only; trust is
            // established by the chain built below.
            try { parsed.CheckSignature(verifySignatureOnly: true); }
            catch (CryptographicException) { throw new AltevioEvidenceException("TSA signature or certification path did not validate"); }

            // The chain trusts only the supplied roots and takes intermediates from the token.
            // Revocation and downloads are off, so the result depends only on the token and the
            // roots. Validity is judged at genTime rather than now, so tokens stay verifiable
            // after the TSA certificates expire.
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            foreach (X509Certificate2 root in roots) chain.ChainPolicy.CustomTrustStore.Add(root);
            chain.ChainPolicy.ExtraStore.AddRange(signed.Certificates);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.DisableCertificateDownloads = true;
            chain.ChainPolicy.VerificationTime = moment.UtcDateTime;
            chain.ChainPolicy.VerificationTimeIgnored = false;
            if (!chain.Build(leaf)) throw new AltevioEvidenceException("TSA signature or certification path did not validate");

            // The last chain element is the anchor. It must be byte-identical to one of the
            // supplied roots, not just share a name with one.
            List<X509Certificate2> path = chain.ChainElements.Select(static e => e.Certificate).ToList();
            var anchor = path[^1];
            if (!B.Eq(path[0].RawData, leaf.RawData) || !roots.Any(r => B.Eq(r.RawData, anchor.RawData))) throw new AltevioEvidenceException("TSA signature or certification path did not validate");
            // Every certificate, the anchor included, must carry a strong key. Only non-anchor
            // certificates have their signature algorithm checked, since the anchor is trusted
            // directly.
            for (int index = 0; index < path.Count; index++)
            {
                if (!StrongKey(path[index])) throw new AltevioEvidenceException("TSA signature or certification path did not validate");
                if (index < path.Count - 1)
                {
                    (string signatureAlgorithm, byte[] signatureParams) = CertSignatureAlgorithm(path[index]);
                    if (!CertSignatureAlgorithms.Contains(signatureAlgorithm) ||
                        (signatureAlgorithm == RsaSsaPssOid && !ValidRsaSsaPssParams(signatureParams)))
                        throw new AltevioEvidenceException("TSA signature or certification path did not validate");
                }
            }

            // The leaf must carry an extended key usage that is critical and contains the
            // time-stamping purpose and nothing else.
            if (leaf.Extensions["2.5.29.37"] is not X509EnhancedKeyUsageExtension eku || !eku.Critical || eku.EnhancedKeyUsages.Count != 1 ||
                eku.EnhancedKeyUsages[0].Value != TimeStampingEku) throw new AltevioEvidenceException("TSA signer must have critical, exclusive timestamp-signing EKU");
            // A leaf without a key-usage extension passes; when the extension is present it must
            // allow digital signature or non-repudiation.
            if (leaf.Extensions["2.5.29.15"] is X509KeyUsageExtension usage && (usage.KeyUsages & (X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature)) == 0)
                throw new AltevioEvidenceException("TSA key usage does not permit signing");
            if (tstInfo.Tsa != null && !TsaNameMatches(tstInfo.Tsa, leaf)) throw new AltevioEvidenceException("TSA name does not identify signer");
            // Repeats the validity check for every path certificate against genTime, comparing in
            // UTC.
            if (path.Any(certificate => moment < new DateTimeOffset(certificate.NotBefore.ToUniversalTime()) || new DateTimeOffset(certificate.NotAfter.ToUniversalTime()) < moment)) throw new AltevioEvidenceException("TSA certificate path not valid at genTime");

            foreach ((string attributeType, List<byte[]> values) in signerAttributes)
            {
                if (values.Count != 1) throw new AltevioEvidenceException("Invalid signing-certificate attribute");
                var ids = SigningIds(values[0], attributeType == EssV2);
                // For each attribute, the first id must match the leaf and every later id must
                // match some certificate in the path. An empty id list fails.
                if (ids.Count != 0 && MatchesId(ids[0], leaf) && !ids.Skip(1).Any(id => !path.Any(c => MatchesId(id, c)))) continue;
                throw new AltevioEvidenceException("Signing-certificate identifier does not match TSA path");
            }
            // The earliest NotAfter across the path, in Unix seconds, which is the point after
            // which the path is no longer valid.
            long chainValidUntil = path.Min(c => new DateTimeOffset(c.NotAfter.ToUniversalTime()).ToUnixTimeSeconds());
            return new TimestampProof(moment.ToUnixTimeSeconds(), HumanFriendly(leaf.SubjectName.RawData), chainValidUntil) { GenTime = moment };
        }
        catch (AltevioEvidenceException) { throw; }
        catch (Exception error) when (error is AsnContentException or CryptographicException or FormatException or ArgumentException or InvalidOperationException or OverflowException or KeyNotFoundException)
        {
            throw new AltevioEvidenceException("Unusable RFC 3161 evidence: " + error.Message, error);
        }
    }

    /// <summary>
    /// Accepts the TSTInfo tsa name when it is a directoryName equal to the leaf subject. Failing
    /// that, including when a directoryName does not match, it looks for a subject alternative name
    /// entry whose complete encoding equals the given GeneralName bytes.
    /// </summary>
    private static bool TsaNameMatches(byte[] generalName, X509Certificate2 leaf)
    {
        AsnReader value = new AsnReader(generalName, AsnEncodingRules.BER);
        Asn1Tag tag = value.PeekTag();
        if (tag.HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 4, true)) && NameEquals(value.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 4)).ReadEncodedValue().ToArray(), leaf.SubjectName.RawData)) return true;
        X509Extension alternative = leaf.Extensions["2.5.29.17"];
        if (alternative == null) return false;
        AsnReader alternatives = new AsnReader(alternative.RawData, AsnEncodingRules.BER).ReadSequence();
        while (alternatives.HasData) if (B.Eq(alternatives.ReadEncodedValue().ToArray(), generalName)) return true;
        return false;
    }

    /// <summary>
    /// Decodes the common directory string types into text. T61String is read as Latin-1, and
    /// UniversalString is converted from big-endian UCS-4 by reversing each 4-byte group for the
    /// little-endian UTF32 decoder, so 00 00 00 41 becomes 41 00 00 00, which decodes as "A". Any
    /// other value is shown as lowercase hex of its full encoding, tag and length included.
    /// </summary>
    private static string AttributeValue(byte[] encoded)
    {
        AsnReader reader = new AsnReader(encoded, AsnEncodingRules.BER);
        Asn1Tag tag = reader.PeekTag();
        if (tag.TagClass == TagClass.Universal)
        {
            switch ((UniversalTagNumber)tag.TagValue)
            {
                case UniversalTagNumber.UTF8String: return reader.ReadCharacterString(UniversalTagNumber.UTF8String);
                case UniversalTagNumber.PrintableString: return reader.ReadCharacterString(UniversalTagNumber.PrintableString);
                case UniversalTagNumber.IA5String: return reader.ReadCharacterString(UniversalTagNumber.IA5String);
                case UniversalTagNumber.BMPString: return reader.ReadCharacterString(UniversalTagNumber.BMPString);
                case UniversalTagNumber.T61String: return B.Latin1.GetString(reader.ReadOctetString(new Asn1Tag(UniversalTagNumber.T61String, false)));
                case UniversalTagNumber.UniversalString: return Encoding.UTF32.GetString(reader.ReadOctetString(new Asn1Tag(UniversalTagNumber.UniversalString, false)).Chunk(4).SelectMany(static chunk => Enumerable.Reverse(chunk)).ToArray());
                case UniversalTagNumber.ISO646String: return reader.ReadCharacterString(UniversalTagNumber.ISO646String);
                case UniversalTagNumber.NumericString: return reader.ReadCharacterString(UniversalTagNumber.NumericString);
            }
        }
        return Convert.ToHexString(encoded).ToLowerInvariant();
    }

    /// <summary>
    /// Formats a distinguished name as "Label: value" pairs. A repeated label keeps the position of
    /// its first occurrence and collects values into nested lists. The two reversals cancel when
    /// the last attribute is Country, so output follows encoding order then, and reverse encoding
    /// order otherwise. For example, C=X, O=Y, CN=Z and CN=Z, O=Y, C=X both give "Common Name: Z,
    /// Organization: Y, Country: X".
    /// </summary>
    internal static string HumanFriendly(byte[] name)
    {
        List<(string, object)> fields = [];
        string last_type = null;
        AsnReader names = new AsnReader(name, AsnEncodingRules.BER).ReadSequence();
        while (names.HasData)
        {
            AsnReader relative = names.ReadSetOf(skipSortOrderValidation: true);
            while (relative.HasData)
            {
                AsnReader attribute = relative.ReadSequence();
                string oid = attribute.ReadObjectIdentifier();
                string text = AttributeValue(attribute.ReadEncodedValue().ToArray());
                string field = NameTypes.TryGetValue(oid, out string known) ? known : oid;
                last_type = field;
                int index = fields.FindIndex(d => d.Item1 == field);
                if (index >= 0) fields[index] = (field, new List<object> { fields[index].Item2, text });
                else fields.Add((field, text));
            }
        }
        IEnumerable<(string, object)> display = fields;
        if (last_type == "Country") display = display.Reverse();
        List<string> values = display.Select(static d => $"{d.Item1}: {Humanize(d.Item2)}").ToList();
        // The "; " separator is chosen when any entry contains a comma. That includes a repeated
        // label, whose values are joined with ", ".
        var separator = values.Any(static e => e.Contains(',')) ? "; " : ", ";
        values.Reverse();
        return string.Join(separator, values);
    }

    /// <summary>
    /// Flattens nested value lists, reversing at each level. For example, a label seen as a, then
    /// b, then c is stored as ((a, b), c) and shown as "c, b, a", newest first.
    /// </summary>
    private static string Humanize(object value) => value is List<object> values ? string.Join(", ", values.Select(Humanize).Reverse()) : (string)value;

    /// <summary>
    /// Checks a response against the request that produced it and returns the raw token bytes; the
    /// token signature is not checked here, which is the job of the function from Validator. The
    /// status must be 0 or 1. The request must be version 1 with certReq set, a nonce equal to the
    /// nonce in the token, and a SHA-512 imprint of target, and any requested policy must equal the
    /// token policy.
    /// </summary>
    public static byte[] ResponseToken(byte[] response, byte[] query, byte[] target)
    {
        try
        {
            AsnReader raw = new AsnReader(query, AsnEncodingRules.BER);
            AsnReader request = raw.ReadSequence(); raw.ThrowIfNotEmpty();
            BigInteger queryVersion = request.ReadInteger();
            AsnReader imprint = request.ReadSequence();
            string digestAlgorithm = imprint.ReadSequence().ReadObjectIdentifier();
            byte[] hashed = imprint.ReadOctetString();
            string queryPolicy = null; BigInteger? queryNonce = null; bool queryCertReq = false;
            if (request.HasData && request.PeekTag().HasSameClassAndValue(Asn1Tag.ObjectIdentifier)) queryPolicy = request.ReadObjectIdentifier();
            if (request.HasData && request.PeekTag().HasSameClassAndValue(Asn1Tag.Integer)) queryNonce = request.ReadInteger();
            if (request.HasData && request.PeekTag().HasSameClassAndValue(Asn1Tag.Boolean)) queryCertReq = request.ReadBoolean();
            // Skips one further request field, such as extensions, without inspecting it.
            if (request.HasData) request.ReadEncodedValue();
            request.ThrowIfNotEmpty();
            var outer = new AsnReader(response, AsnEncodingRules.BER);
            AsnReader envelope = outer.ReadSequence(); outer.ThrowIfNotEmpty();
            BigInteger status = envelope.ReadSequence().ReadInteger();
            if (status != 0 && status != 1) throw new AltevioEvidenceException("The authority did not grant the timestamp request");
            if (!envelope.HasData) throw new FormatException("Missing timeStampToken");
            // The element after the status is taken whole as the token, so Info sees the complete
            // ContentInfo.
            byte[] tokenBytes = envelope.ReadEncodedValue().ToArray();
            envelope.ThrowIfNotEmpty();
            TstInfo tstInfo = Info(tokenBytes).Time;
            // The nullable comparison means a token without a nonce never matches, because the
            // request nonce is required to be non-null.
            if (queryVersion != 1 || !queryCertReq || queryNonce == null || queryNonce != tstInfo.Nonce || digestAlgorithm != Sha512Oid || !B.Eq(hashed, SHA512.HashData(target)) || (queryPolicy != null && queryPolicy != tstInfo.Policy))
                throw new AltevioEvidenceException("Timestamp request, response nonce, policy or selected signature does not match");
            return tokenBytes;
        }
        catch (Exception error) when (error is AsnContentException or FormatException or ArgumentException or InvalidOperationException or OverflowException)
            { throw new AltevioEvidenceException("Invalid timestamp exchange: " + error.Message, error); }
    }

    /// <summary>
    /// The TSTInfo fields that later checks need; Nonce and Tsa are null when the token omits them.
    /// </summary>
    internal sealed class TstInfo
    {
        public required string Policy { get; init; }
        public required byte[] Hashed { get; init; }
        public BigInteger? Nonce { get; init; }
        public required DateTimeOffset GenTime { get; init; }
        public byte[] Tsa { get; init; }
    }

    /// <summary>
    /// The SignerInfo fields read by ParseSigner. SignatureAlgorithmParams is null when there are
    /// no parameters, and Attributes keeps every signed attribute with its raw value encodings in
    /// encoded order.
    /// </summary>
    private sealed class SignerParts
    {
        public required string DigestAlgorithm { get; init; }
        public required string SignatureAlgorithm { get; init; }
        public byte[] SignatureAlgorithmParams { get; init; }
        public required List<(string, List<byte[]>)> Attributes { get; init; }
    }
}
