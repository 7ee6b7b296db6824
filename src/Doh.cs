/*
 * Looks up ALTEVIO TXT records through DNS-over-HTTPS and classifies each answer as secure,
 * insecure or indeterminate, and fetches the publisher key file over HTTPS. Lookup sends each
 * wire-format query as a GET through one fresh handler and client, and ReadResponse rejects any
 * reply whose header, question or extended errors do not fit the query. ReadTxt follows aliases
 * inside the answer section. When the answer is not secure but holds a key candidate,
 * UnsignedDelegation climbs the zone tree looking for proof that the delegation is unsigned, using
 * AuthenticatedOptOut and ValidateRrsig to check NSEC3 opt-out proofs locally. The address tables
 * and IsPublic sort IP addresses into public and non-public, and RedirectAllowed with its URI
 * helpers decides whether the key fetch may follow one redirect.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Numerics;

namespace Altevio;

/// <summary>DNSSEC-aware ALTEVIO discovery over DoH plus the HTTPS publisher key fetch:
/// one connection per lookup (no connection reuse), no HTTP redirects and fixed headers.</summary>
internal static partial class Doh {
    /// <summary>
    /// Maps the resolver name passed to Lookup onto its DoH endpoint. A name that is not a key here
    /// makes the indexer in Query throw KeyNotFoundException, which Lookup's exception filter does
    /// not wrap.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Resolvers = new Dictionary<string, string> {
        ["cloudflare"] = "https://cloudflare-dns.com/dns-query",
        ["google"] = "https://dns.google/dns-query",
        ["quad9"] = "https://dns.quad9.net/dns-query",
    };
    /// <summary>
    /// The same three keys as Resolvers in a fixed order, since the dictionary's enumeration order
    /// is not a contract.
    /// </summary>
    public static readonly string[] ResolverNames = ["cloudflare", "google", "quad9"];

    /// <summary>
    /// Prefix and prefix-length pairs that IsPublic treats as non-public for IPv4. In compares only
    /// the first Len bits of each prefix.
    /// </summary>
    private static readonly (string Prefix, int Len)[] V4Private = [
        ("0.0.0.0", 8), ("10.0.0.0", 8), ("127.0.0.0", 8), ("169.254.0.0", 16), ("172.16.0.0", 12),
        ("192.0.0.0", 24), ("192.0.0.170", 31), ("192.0.2.0", 24), ("192.168.0.0", 16), ("198.18.0.0", 15),
        ("198.51.100.0", 24), ("203.0.113.0", 24), ("240.0.0.0", 4), ("255.255.255.255", 32),
        ("100.64.0.0", 10),
    ];
    private static readonly (string, int)[] V4PrivateExceptions = [("192.0.0.9", 32), ("192.0.0.10", 32)];
    private static readonly (string, int)[] V6Private = [
        ("::1", 128), ("::", 128), ("::ffff:0:0", 96), ("64:ff9b:1::", 48), ("100::", 64), ("2001::", 23),
        ("2001:db8::", 32), ("2002::", 16), ("3fff::", 20), ("fc00::", 7), ("fe80::", 10),
    ];
    private static readonly (string, int)[] V6PrivateExceptions = [
        ("2001:1::1", 128), ("2001:1::2", 128), ("2001:3::", 32), ("2001:4:112::", 48),
        ("2001:20::", 28), ("2001:30::", 28),
    ];
    /// <summary>
    /// Further IPv6 blocks that IsPublic counts as non-public. With multicast and V6Private they
    /// leave only part of the address space public.
    /// </summary>
    private static readonly (string, int)[] V6Reserved = [
        ("::", 8), ("100::", 8), ("200::", 7), ("400::", 6), ("800::", 5), ("1000::", 4),
        ("4000::", 3), ("6000::", 3), ("8000::", 3), ("a000::", 3), ("c000::", 3), ("e000::", 4),
        ("f000::", 5), ("f800::", 6), ("fe00::", 9), ("fec0::", 10),
    ];

    /// <summary>
    /// 15 is the EDNS option code for Extended DNS Errors, and 29 is the info code the constant
    /// name calls Synthesized. ReadResponse tolerates only that info code.
    /// </summary>
    private const int EdeOption = 15, EdeSynthesized = 29;

    // ---------------------------------------------------------- responses -----

    private static DnsMessage ReadResponse(byte[] query, DnsWireName qname, int qtype, byte[] wire) {
        var r = DnsMessage.Parse(wire);
        // QR must be set, so this must be a response. The ID must echo the query's first two
        // bytes. The opcode bits 11–14 must be zero.
        bool ok = (r.Flags & DnsMessage.QR) != 0 && r.Id == B.Be16(query, 0) && ((r.Flags >> 11) & 0xF) == 0;
        // The answer must repeat exactly one question, class IN (1), with the same name and type
        // that was sent.
        bool questionMatches = r.Question.Count == 1 && r.Question[0].Name.Equals(qname) && r.Question[0].Type == qtype && r.Question[0].Class == 1;
        // Requires RA. Rejects TC and CD, so a truncated answer or one
        // with checking disabled is never accepted.
        if (!ok || !questionMatches || (r.Flags & DnsMessage.RA) == 0 || (r.Flags & (DnsMessage.TC | DnsMessage.CD)) != 0 || r.Rcode != 0)
            throw new AltevioDiscoveryException("Unusable DNS response (" + DnsMessage.RcodeText(r.Rcode) + ")");
        // Any Extended DNS Error option rejects the reply unless its first two bytes carry the
        // tolerated info code. An option with fewer than two data bytes also rejects it.
        if (r.Options.Any(o => o.Code == EdeOption && !(o.Data.Length >= 2 && B.Be16(o.Data, 0) == EdeSynthesized)))
            throw new AltevioDiscoveryException("Resolver reported an extended DNS error");
        return r;
    }

    /// <summary>
    /// Follows the CNAME chain for name through the answer section of one response and returns the
    /// TXT strings at its end. The DNSSEC state comes from the response's AD bit alone, and it is
    /// "secure" or "indeterminate".
    /// </summary>
    private static Answer ReadTxt(DnsWireName name, DnsMessage response) {
        bool trust = (response.Flags & DnsMessage.AD) != 0;
        var sets = DnsMessage.Rrsets(response.Answer);
        var seen = new HashSet<DnsWireName>();
        // At most nine names are examined, so at most eight aliases are followed. The seen set
        // stops a chain that returns to an earlier name.
        for (int hop = 0; hop < 9; hop++) {
            if (!seen.Add(name)) throw new AltevioDiscoveryException("DNS alias loop");
            var current = name;
            var rrs = sets.Where(s => s[0].Name.Equals(current) && s[0].Class == 1).ToList();
            var cnames = rrs.Where(s => s[0].Type == DnsMessage.CNAME).SelectMany(s => s).Select(r => r.Target).ToList();
            var txts = rrs.Where(s => s[0].Type == DnsMessage.TXT).SelectMany(s => s).Select(r => TxtValue(r.Rdata)).ToList();
            // A name with no CNAME ends the chain, even when it holds no TXT records, in which
            // case the list is empty.
            if (cnames.Count == 0) return new Answer(txts, trust ? "secure" : "indeterminate");
            // Following an alias is allowed only when the resolver vouched for the whole response
            // with AD.
            if (!trust) throw new AltevioDiscoveryException("Cannot establish DNSSEC status of the alias chain");
            // Two CNAMEs, or a CNAME next to TXT data at the same name, leave the target
            // undetermined.
            if (cnames.Count != 1 || txts.Count != 0) throw new AltevioDiscoveryException("Ambiguous DNS alias");
            name = cnames[0];
        }
        throw new AltevioDiscoveryException("DNS alias limit reached");
    }

    /// <summary>
    /// Joins the length-prefixed character-strings of one TXT rdata. For example, bytes
    /// 3,'a','b','c',1,'d' give "abcd".
    /// </summary>
    private static string TxtValue(byte[] rdata) {
        var sb = new System.Text.StringBuilder();
        for (int p = 0; p < rdata.Length;) {
            int l = rdata[p];
            sb.Append(B.Latin1.GetString(rdata, p + 1, l));
            p += 1 + l;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns the owner name of the section's only SOA RRset in class IN. It returns null when
    /// there is none or more than one.
    /// </summary>
    private static DnsWireName? Soa(IEnumerable<DnsRecord> section) {
        var soa = DnsMessage.Rrsets(section).Where(s => s[0].Type == DnsMessage.SOA && s[0].Class == 1).ToList();
        return soa.Count == 1 ? soa[0][0].Name : null;
    }

    /// <summary>
    /// Encodes bytes in the base32hex alphabet, upper case and without padding. For example, 0xFF
    /// gives 'V' from its top five bits and then 'S' from the last three bits shifted left by two.
    /// A 20-byte SHA-1 hash gives 32 characters.
    /// </summary>
    private static string Base32Hex(byte[] data) {
        const string alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUV";
        var sb = new System.Text.StringBuilder();
        int buffer = 0, bits = 0;
        foreach (byte b in data) {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5) {
                bits -= 5;
                sb.Append(alphabet[(buffer >> bits) & 31]);
            }
        }
        // Left-aligns any leftover 1–4 bits into a final character padded with zero bits.
        if (bits > 0) sb.Append(alphabet[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }

    // -------------------------------------------------------- validation -----

    /// <summary>An NSEC3 opt-out record of the parent zone covers the zone's hashed name, signed and
    /// verified against the parent zone's apex DNSKEY set.</summary>
    internal static bool AuthenticatedOptOut(DnsMessage response, DnsWireName zone, DnsWireName parent,
                                             DnsMessage keyResponse, long? now = null) {
        // The parent's DNSKEY answer must itself carry AD. The zone must be a direct child of
        // parent, so the opt-out record can only come from that parent.
        if ((keyResponse.Flags & DnsMessage.AD) == 0 || zone.Labels.Length == 0 || !zone.Parent().Equals(parent)) return false;
        var parentKeys = DnsMessage.Rrsets(keyResponse.Answer)
            .Where(s => s[0].Name.Equals(parent) && s[0].Class == 1 && s[0].Type == DnsMessage.DNSKEY).ToList();
        // Exactly one DNSKEY RRset at the parent apex must be present, and it becomes the key set
        // for every signature check below.
        if (parentKeys.Count != 1) return false;

        var sets = DnsMessage.Rrsets(response.Authority);
        long nowSeconds = now ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        foreach (var nsec in sets) {
            var rr = nsec[0];
            if (rr.Type != DnsMessage.NSEC3 || rr.Class != 1
                || rr.Name.Labels.Length == 0 || !rr.Name.Parent().Equals(parent) || nsec.Count != 1) continue;
            // NSEC3 owners are the hashed name as the first label under the parent. Upper-casing
            // lets the ordinal comparisons below match Base32Hex output.
            string owner = B.Latin1.GetString(rr.Name.Labels[0]).ToUpperInvariant();
            if (owner.Length != 32 || !owner.All("0123456789ABCDEFGHIJKLMNOPQRSTUV".Contains)) continue;
            var d = rr.Rdata;
            if (d.Length < 5) continue;
            // NSEC3 rdata begins with hash algorithm, flags, a two-byte iteration count, and a
            // salt length followed by the salt, then the next-hash length and the hash.
            int hashAlg = d[0], flags = d[1], iterations = B.Be16(d, 2), saltLen = d[4];
            if (5 + saltLen + 1 > d.Length) continue;
            var saltBytes = d[5..(5 + saltLen)];
            int nextLen = d[5 + saltLen];
            if (6 + saltLen + nextLen > d.Length) continue;
            var nextHash = d[(6 + saltLen)..(6 + saltLen + nextLen)];
            // Only SHA-1 (algorithm 1) and a flags byte of exactly 1 (opt-out and nothing else)
            // are accepted. At most 50 extra iterations are allowed, and the next hash must be 20
            // bytes.
            if (flags != 1 || hashAlg != 1 || iterations > 50 || nextHash.Length != 20) continue;

            // RFC 5155 hashing: first hash the canonical zone name with the salt, then rehash hash
            // plus salt once per iteration. So iterations = 0 means a single SHA-1.
            byte[] zoneHash = System.Security.Cryptography.SHA1.HashData(B.Cat(new[] { zone.CanonicalWire(), saltBytes }));
            for (int round = 0; round < iterations; round++)
                zoneHash = System.Security.Cryptography.SHA1.HashData(B.Cat(new[] { zoneHash, saltBytes }));
            string nextH = Base32Hex(nextHash);
            // Owner below next means a normal interval, and the hash must lie strictly between
            // them. Otherwise this is the last record in the chain, which wraps, so a hash above
            // owner or below next is covered. For example, with owner "S…" and next "B…", a hash
            // starting "A" is covered.
            bool covered = string.CompareOrdinal(owner, nextH) < 0
                ? string.CompareOrdinal(owner, Base32Hex(zoneHash)) < 0 && string.CompareOrdinal(Base32Hex(zoneHash), nextH) < 0
                : (string.CompareOrdinal(Base32Hex(zoneHash), owner) > 0 || string.CompareOrdinal(Base32Hex(zoneHash), nextH) < 0);
            if (!covered) continue;

            foreach (var sigs in sets) {
                if (!sigs[0].Name.Equals(rr.Name) || sigs[0].Class != rr.Class || sigs[0].Type != DnsMessage.RRSIG
                    || sigs[0].Covers != rr.Type) continue;
                // The RRSIG labels field (rdata byte 3) must equal the owner's label count, which
                // rules out wildcard-expanded signatures. The signer must be the parent zone.
                if (sigs.Any(sig => sig.Signer.Equals(parent) && sig.Rdata[3] == rr.Name.Labels.Length
                                    && ValidateRrsig(rr, sig, parentKeys[0], nowSeconds)))
                    return true;
            }
        }
        return false;
    }

    /// <summary>Signer equality and label-count checks are done by the caller before choosing
    /// <paramref name="keys"/>; this checks the validity window and verifies the signature itself.</summary>
    internal static bool ValidateRrsig(DnsRecord rr, DnsRecord sig, List<DnsRecord> keys, long now) {
        var d = sig.Rdata;
        int alg = d[2];
        uint origTtl = B.Be32(d, 4);
        long exp = B.Be32(d, 8), inc = B.Be32(d, 12);
        int tag = B.Be16(d, 16);
        // Expiration and inception are compared with now as plain unsigned 32-bit seconds.
        if (now > exp || now < inc) return false;
        int signerLen = sig.Signer.CanonicalWire().Length;
        int p = 18;
        while (p < d.Length && d[p] != 0) p += 1 + d[p];
        // The loop walks the signer name's length-prefixed labels from offset 18 to its zero byte.
        // The name's span, zero byte included, must equal the canonical signer length, so the
        // signature starts right after it.
        if (p + 1 - 18 != signerLen) return false;
        var signature = d[(18 + signerLen)..];

        // Builds the signed data in RFC 4034 order: the first 18 RRSIG rdata bytes, the canonical
        // signer, then the one record with canonical owner, type, class, original TTL, rdata
        // length and canonical rdata.
        var data = new MemoryStream();
        data.Write(d.AsSpan(0, 18));
        data.Write(sig.Signer.CanonicalWire());
        data.Write(rr.Name.CanonicalWire());
        data.Write(B.ToBe16(rr.Type));
        data.Write(B.ToBe16(rr.Class));
        data.Write(B.ToBe32(origTtl));
        var rd = DnsMessage.CanonicalRdata(rr);
        data.Write(B.ToBe16(rd.Length));
        data.Write(rd);
        byte[] dataToVerify = data.ToArray();

        foreach (var k in keys) {
            var kd = k.Rdata;
            // A key is tried only when its protocol byte is 3, its algorithm matches, its flags
            // have the zone-key bit set and the revoke bit clear, and its computed tag equals the
            // RRSIG key tag. kd[4..] is the public key.
            if (kd.Length < 4 || kd[3] != alg || kd[2] != 3 || ((B.Be16(kd, 0) & 0x0180) != 0x0100) || KeyTag(kd) != tag)
                continue;
            try {
                if (CheckSignature(alg, kd[4..], signature, dataToVerify)) return true;
            } catch (System.Security.Cryptography.CryptographicException) {
                // Not a definitive signature failure: another validly tagged key can verify it.
            }
        }
        return false;
    }

    /// <summary>
    /// RFC 4034 key tag: even-index bytes count as high bytes and odd ones as low bytes, then the
    /// carry is folded back in. For example, bytes 01 02 03 give 0x0100 + 0x02 + 0x0300 = 0x0402.
    /// </summary>
    private static int KeyTag(byte[] rdata) {
        long acc = 0;
        for (int i = 0; i < rdata.Length; i++) acc += (i & 1) != 0 ? rdata[i] : rdata[i] << 8;
        acc += (acc >> 16) & 0xFFFF;
        return (int)(acc & 0xFFFF);
    }

    /// <summary>
    /// Dispatches on DNSSEC algorithm numbers: RSA with SHA-1 (5, 7), SHA-256 (8) or SHA-512 (10),
    /// ECDSA P-256 (13) or P-384 (14), and Ed25519 (15). Any other number returns false.
    /// </summary>
    private static bool CheckSignature(int algorithm, byte[] pub, byte[] signature, byte[] data) {
        switch (algorithm) {
            case 5: case 7: case 8: case 10: {
                // RSA: RFC 3110 exponent-length prefix.
                if (pub.Length < 1) return false;
                // The first key byte is the exponent length. When it is 0, the length is in the
                // next two bytes and the exponent starts at offset 3.
                int e = pub[0], pos = 1;
                if (e == 0) { if (pub.Length < 3) return false; e = B.Be16(pub, 1); pos = 3; }
                // Requires a non-zero exponent and at least one modulus byte after it.
                if (e == 0 || pos + e >= pub.Length) return false;
                var exp = pub[pos..(pos + e)];
                var mod = pub[(pos + e)..];
                using var rsa = System.Security.Cryptography.RSA.Create();
                rsa.ImportParameters(new System.Security.Cryptography.RSAParameters { Exponent = exp, Modulus = mod });
                var hash = algorithm == 8 ? System.Security.Cryptography.HashAlgorithmName.SHA256
                         : algorithm == 10 ? System.Security.Cryptography.HashAlgorithmName.SHA512
                         : System.Security.Cryptography.HashAlgorithmName.SHA1;
                return rsa.VerifyData(data, signature, hash, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
            }
            case 13: case 14: {
                int len = algorithm == 13 ? 32 : 48;
                // DNSSEC ECDSA keys are X followed by Y, and signatures are r followed by s, each
                // half len bytes. That fixed concatenation is the format ECDsa.VerifyData expects
                // by default.
                if (pub.Length != len * 2 || signature.Length != len * 2) return false;
                using var ecdsa = System.Security.Cryptography.ECDsa.Create(new System.Security.Cryptography.ECParameters {
                    Curve = algorithm == 13 ? System.Security.Cryptography.ECCurve.NamedCurves.nistP256
                                            : System.Security.Cryptography.ECCurve.NamedCurves.nistP384,
                    Q = new System.Security.Cryptography.ECPoint { X = pub[..len], Y = pub[len..] },
                });
                return ecdsa.VerifyData(data, signature,
                    algorithm == 13 ? System.Security.Cryptography.HashAlgorithmName.SHA256
                                    : System.Security.Cryptography.HashAlgorithmName.SHA384);
            }
            case 15:
                return pub.Length == 32 && signature.Length == 64 && Ed25519.Verify(pub, signature, data);
            default:
                return false;
        }
    }

    /// <summary>Did the PARENT zone answer DS{name} with zero records and show signed denial (RFC 4035 §5.4)?</summary>
    internal static bool UnsignedDelegation(DnsWireName name, Func<DnsWireName, int, DnsMessage> query) {
        // Asks for SOA at the name itself to find the enclosing zone apex. A secure answer, or an
        // answer holding anything besides SOA and RRSIG records, rules out proving an unsigned
        // delegation.
        var direct = query(name, DnsMessage.SOA);
        if ((direct.Flags & DnsMessage.AD) != 0 || direct.Answer.Any(rr => rr.Type != DnsMessage.SOA && rr.Type != DnsMessage.RRSIG)) return false;
        // The apex comes from an SOA in the answer, or else from the authority section of a
        // negative answer.
        var soaName = Soa(direct.Answer) ?? Soa(direct.Authority);
        if (soaName == null || !name.IsSubdomainOf(soaName)) return false;

        var current = soaName;
        // Climbs at most eight zone cuts from the apex toward the root, querying DS for each one.
        for (int i = 0; i <= 7 && !current.Equals(DnsWireName.Root); i++) {
            var r = query(current, DnsMessage.DS);
            // Any DS record means the delegation is signed, so it is not proved unsigned.
            if (r.Answer.Count > 0) return false;
            // The DS denial comes from the parent zone, so its authority SOA names the parent. It
            // must be a strict ancestor, or the walk would not move up.
            var parent = Soa(r.Authority);
            if (parent == null || parent.Equals(current) || !current.IsSubdomainOf(parent)) return false;
            // Here the denial is either validated by the resolver (AD) or offers NSEC3 records
            // that can be checked locally. Without either, the parent may itself be unsigned, so
            // the walk moves one zone up.
            if ((r.Flags & DnsMessage.AD) != 0 || r.Authority.Any(rr => rr.Type == DnsMessage.NSEC3)) {
                var soa = query(current, DnsMessage.SOA);
                // current must really be a zone apex, shown by an SOA owned by current, and its
                // own SOA answer must not be marked secure.
                if ((soa.Flags & DnsMessage.AD) != 0 || !current.Equals(Soa(soa.Answer))) return false;
                // A resolver-validated denial is enough. Otherwise the NSEC3 opt-out proof is
                // checked against the parent's DNSKEY set.
                return (r.Flags & DnsMessage.AD) != 0 || AuthenticatedOptOut(r, current, parent, query(parent, DnsMessage.DNSKEY));
            }
            current = parent;
        }
        return false;
    }

    // ------------------------------------------------------------- DoH -------

    private static HttpClient Client(SocketsHttpHandler handler) => new(handler) {
        DefaultRequestVersion = HttpVersion.Version20,
        DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
        Timeout = Timeout.InfiniteTimeSpan,
    };

    /// <summary>Reads one bounded, content-type-checked, uncompressed 200 response body.</summary>
    private static byte[] ResponseBytes(HttpResponseMessage response, string mediaType, int limit,
                                        DateTime deadline, CancellationToken ct) {
        // The media type is compared after trimming and lower-casing. An absent Content-Type gives
        // "" and is rejected.
        string actual = response.Content.Headers.ContentType?.MediaType?.Trim().ToLowerInvariant() ?? "";
        var encodings = response.Content.Headers.ContentEncoding;
        // Several codings, or any single coding other than identity, fail the comparison below.
        string coding = encodings.Count == 0 ? "identity" : string.Join(", ", encodings);
        if (response.StatusCode != HttpStatusCode.OK || actual != mediaType || coding != "identity")
            throw new AltevioDiscoveryException(
                $"Unexpected response (HTTP {(int)response.StatusCode}; expected {mediaType})");
        using var stream = response.Content.ReadAsStream(ct);
        var ms = new MemoryStream();
        var chunk = new byte[8192];
        for (int n; (n = stream.Read(chunk, 0, chunk.Length)) > 0;) {
            // Size is checked before each write, so a body of exactly limit bytes passes. The
            // deadline is checked only between reads.
            if (ms.Length + n > limit || DateTime.UtcNow > deadline)
                throw new AltevioDiscoveryException("Response exceeds size or time limit");
            ms.Write(chunk, 0, n);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Runs one TXT lookup within a 10-second overall deadline. Every query, including those
    /// UnsignedDelegation sends, shares this deadline and this handler.
    /// </summary>
    public static Answer Lookup(string name, string resolver) {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        // One connection per lookup: pooled connections are closed at the end.
        using var handler = new SocketsHttpHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.None, UseProxy = true };
        using var client = Client(handler);
        // Each query waits at most 5 seconds, or less when less of the overall deadline remains.
        DnsMessage Query(DnsWireName qname, int qtype) {
            var remaining = deadline - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero) throw new AltevioDiscoveryException("DNS lookup deadline exceeded");
            var query = DnsMessage.Query(qname, qtype);
            // The RFC 8484 GET form: the wire query, base64url-encoded without padding, goes in
            // the dns parameter.
            string endpoint = Resolvers[resolver] + "?dns=" + Core.UrlB64NoPad(query);
            using var cts = new CancellationTokenSource(remaining < TimeSpan.FromSeconds(5) ? remaining : TimeSpan.FromSeconds(5));
            using var req = new HttpRequestMessage(HttpMethod.Get, endpoint) {
                Version = HttpVersion.Version20, VersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
            };
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/dns-message"));
            req.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));
            // Blocks on the async send. Headers-only completion lets ResponseBytes enforce the
            // size and time limits while reading the body.
            using var response = client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).GetAwaiter().GetResult();
            // 65535 bytes is the largest DNS message.
            return ReadResponse(query, qname, qtype, ResponseBytes(response, "application/dns-message", 65535, deadline, cts.Token));
        }

        // Transport, timeout and parse failures are wrapped. AltevioDiscoveryException from the
        // checks passes through unchanged.
        try {
            var qname = DnsWireName.FromText(name);
            var answer = ReadTxt(qname, Query(qname, DnsMessage.TXT));
            // Only a non-secure answer that holds a key candidate triggers the costlier search for
            // proof of an unsigned delegation. A successful proof turns "indeterminate" into
            // "insecure".
            if (answer.State != "secure" && answer.Txt.Any(Core.IsKeyCandidate) && UnsignedDelegation(qname, Query))
                return new Answer(answer.Txt, "insecure");
            return answer;
        } catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException or DnsFormatException) {
            throw new AltevioDiscoveryException("DoH lookup failed: " + HttpErrorText(ex), ex);
        }
    }

    /// <summary>
    /// TaskCanceledException derives from OperationCanceledException, so every cancellation reads
    /// as "timed out".
    /// </summary>
    private static string HttpErrorText(Exception ex) => ex switch {
        TaskCanceledException or OperationCanceledException => "timed out",
        HttpRequestException { InnerException: { } inner } => $"{ex.Message} ({inner.Message})",
        _ => ex.Message,
    };

    private static bool IsConnectFailure(Exception ex) =>
        ex is OperationCanceledException
        || (ex is HttpRequestException http
            && (http.InnerException is SocketException || http.HttpRequestError == HttpRequestError.ConnectionError));

    // ---------------------------------------------------------- transport ----

    private static bool In(IPAddress ip, (string Prefix, int Len)[] nets) {
        // Addresses become unsigned big-endian integers so prefixes of any length compare by
        // shifting.
        var value = new BigInteger(ip.GetAddressBytes(), isUnsigned: true, isBigEndian: true);
        int bits = ip.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        foreach (var (prefix, len) in nets) {
            var net = IPAddress.Parse(prefix);
            if (net.AddressFamily != ip.AddressFamily) continue;
            var netValue = new BigInteger(net.GetAddressBytes(), isUnsigned: true, isBigEndian: true);
            if (value >> (bits - len) == netValue >> (bits - len)) return true;
        }
        return false;
    }

    /// <summary>
    /// An address is public only when it is neither in the private list (minus its exceptions), nor
    /// multicast, nor reserved. Addresses of any other family are never public.
    /// </summary>
    internal static bool IsPublic(IPAddress ip) {
        if (ip.AddressFamily == AddressFamily.InterNetwork) {
            bool priv = In(ip, V4Private) && !In(ip, V4PrivateExceptions);
            bool multicast = In(ip, [("224.0.0.0", 4)]);
            bool reserved = In(ip, [("240.0.0.0", 4)]);
            return !(priv || multicast || reserved);
        }
        if (ip.AddressFamily == AddressFamily.InterNetworkV6) {
            // IPv4-mapped IPv6 addresses are judged by their IPv4 rules.
            if (ip.IsIPv4MappedToIPv6) return IsPublic(ip.MapToIPv4());
            bool priv = In(ip, V6Private) && !In(ip, V6PrivateExceptions);
            bool multicast = In(ip, [("ff00::", 8)]);
            bool reserved = In(ip, V6Reserved);
            return !(priv || multicast || reserved);
        }
        return false;
    }

    /// <summary>The §3.2.1 alternate host, or "" when there is none to try.</summary>
    internal static string AlternateHost(string domain) =>
        domain.StartsWith("www.", StringComparison.Ordinal) ? domain[4..] is var rest && rest.Contains('.') ? rest : "" : "www." + domain;

    /// <summary>Redirect target rule (ALTEVIO §3.2): ONLY an HTTP redirect status, TO the ALTEVIO-HTTPS §3.2.1
    /// alternate host (apex↔www), to <c>https://&lt;that host&gt;/.well-known/altevio/&lt;selector&gt;.txt</c>.</summary>
    public static bool RedirectAllowed(string domain, string selector, int status, string location) {
        // Only 301, 302, 307 and 308 count. A null argument rejects rather than throws.
        if (status is not (301 or 302 or 307 or 308) || domain == null || selector == null || location == null) return false;
        try { Core.Owner(domain, selector); } catch (AltevioFormatException) { return false; }
        string alt = AlternateHost(domain);
        if (alt.Length == 0 || location.Any(c => c <= 0x20 || c >= 0x7f || c == '#' || c == '?' || c == '\\')) return false;
        // A Location has an optional scheme and then a scheme-relative network path (RFC reference
        // resolution). Keep the scheme check and opaque origin parser independent of .NET's
        // platform-sensitive absolute Uri components.
        string rest = location;
        int schemeEnd = SchemeEnd(location);
        if (schemeEnd >= 0) {
            if (!location[..schemeEnd].Equals("https", StringComparison.OrdinalIgnoreCase)) return false;
            rest = location[(schemeEnd + 1)..];
        }
        // After an optional https scheme, only a network-path reference is accepted. A path-only
        // Location such as "/x" fails.
        if (!rest.StartsWith("//", StringComparison.Ordinal)) return false;
        int slash = rest.IndexOf('/', 2);
        string authority = slash < 0 ? rest[2..] : rest[2..slash];
        string path = slash < 0 ? "" : rest[slash..];
        // Rejecting '@' excludes userinfo, so the host cannot be hidden after credentials.
        if (authority.Contains('@')) return false;
        string host = authority.ToLowerInvariant();
        if (host != alt && host != alt + ":443") return false;
        // Dot segments are resolved first. For example, "/x/../.well-known/altevio/s.txt" matches
        // selector "s".
        return RemoveDotSegments(path) == "/.well-known/altevio/" + selector + ".txt";
    }

    private static int SchemeEnd(string uri) {
        for (int i = 0; i < uri.Length; i++) {
            char c = uri[i];
            if (!char.IsAsciiLetter(c) && !(i > 0 && (char.IsAsciiDigit(c) || c is '+' or '-' or '.')))
                return c == ':' && i > 0 ? i : -1;
        }
        return -1;
    }

    /// <summary>RFC 3986 §5.2.4: only the normalisation produced by concatenating the alternate
    /// host with a path of the ALTEVIO-HTTPS form. Backslashes are rejected earlier, so C#'s Windows
    /// separator normalisation cannot weaken this parser.</summary>
    private static string RemoveDotSegments(string input) {
        var output = new System.Text.StringBuilder();
        // Removes the last output segment together with its leading slash, as step C of the RFC
        // algorithm does.
        void DropLast() { int p = output.ToString().LastIndexOf('/'); output.Length = p < 0 ? 0 : p; }
        while (input.Length > 0) {
            // For example, "/a/b/../c" copies "/a" and "/b". Then "/../c" becomes "/c" and drops
            // "/b", and "/c" is copied, giving "/a/c".
            if (input.StartsWith("../", StringComparison.Ordinal)) input = input[3..];
            else if (input.StartsWith("./", StringComparison.Ordinal)) input = input[2..];
            else if (input.StartsWith("/./", StringComparison.Ordinal)) input = input[2..];
            else if (input == "/.") input = "/";
            else if (input.StartsWith("/../", StringComparison.Ordinal)) { input = input[3..]; DropLast(); }
            else if (input == "/..") { input = "/"; DropLast(); }
            else if (input is "." or "..") input = "";
            else {
                // Copies one segment, with its leading slash if present, up to the next slash.
                int next = input.IndexOf('/', input[0] == '/' ? 1 : 0);
                if (next < 0) next = input.Length;
                output.Append(input[..next]);
                input = input[next..];
            }
        }
        return output.ToString();
    }

    /// <summary>
    /// Throws for hostnames under the special-use suffixes listed here and for home.arpa itself.
    /// Other names return without effect.
    /// </summary>
    private static void PublicHost(string host) {
        if (host.EndsWith(".localhost", StringComparison.Ordinal) || host.EndsWith(".local", StringComparison.Ordinal)
            || host.EndsWith(".internal", StringComparison.Ordinal) || host.EndsWith(".home.arpa", StringComparison.Ordinal)
            || host == "home.arpa")
            throw new AltevioDiscoveryException("Publisher key requires a public DNS hostname");
    }

    /// <summary>The ALTEVIO-HTTPS publisher key (§3.2): GET /.well-known/altevio/&lt;selector&gt;.txt on
    /// <paramref name="domain"/>, with no redirects except a single <c>www.</c>/apex retry.</summary>
    public static byte[] FetchHttpsKey(string domain, string selector) {
        // Validates the domain and selector first. An invalid pair throws AltevioFormatException
        // before any request is made.
        Core.Owner(domain, selector);
        // One 8-second deadline covers both the first request and the optional retry.
        var deadline = DateTime.UtcNow.AddSeconds(8);
        string path = "/.well-known/altevio/" + selector + ".txt";
        // A non-null body means success. Otherwise status and location describe the redirect that
        // was not followed.
        var (status, location, body) = PublisherGet(domain, path, deadline);
        if (body != null) return body;
        // A null location fails RedirectAllowed, so it ends here with the not-allowed error.
        if (!RedirectAllowed(domain, selector, status, location!))
            throw new AltevioDiscoveryException($"Publisher HTTPS redirect (HTTP {status}) is not allowed");
        // The retry uses the same path and remaining deadline. A second redirect yields a null
        // body and the error below.
        body = PublisherGet(AlternateHost(domain), path, deadline).Body;   // the www<->apex retry
        return body ?? throw new AltevioDiscoveryException("Publisher HTTPS redirected more than once");
    }
}
