/*
 * Parses, builds and checks single-line signature records and their DNS and HTTPS key evidence,
 * with every network step reached only through caller-supplied delegates. Signing goes SignLine →
 * SigningInput → key.Sign and then re-parses its own output with Parse and SignatureValid before
 * returning. Verification goes Verifier.Run → SplitSidecar → Check per line → ParseAny, digest and
 * signature checks, CheckTime, then Authorize against a per-run cache of DNS answers and HTTPS
 * bodies keyed by owner name. Base64 and owner-name rules are shared by both directions, so a line
 * Sign emits must pass the same grammar that verification applies.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Altevio;

using static B;

// The pure functions of the protocol: the record grammar, canonicalization,
// the signing input, and detection. No I/O anywhere below this line.
internal static class Core
{
    // ---- limits and constants --------------------------------------------------------------

    public const int MaxSigned = 65536;
    /// <summary>
    /// A whole record line may be twice the signed-part limit, which leaves room for up to four
    /// tst= tokens after the signed part.
    /// </summary>
    public const int MaxLine = 131072;
    public const int MaxTokens = 4;
    public const int MaxRecords = 16;
    public const int MaxData = 1048576;
    public const int MaxSource = 2048;
    public const int MaxLookups = 16;
    public const int MaxHttpsBody = 256;

    public const long MaxTime = 253402300799; // 9999-12-31T23:59:59Z: fits in 12 digits

    /// <summary>
    /// Run compares the binding against this value only to choose the wording of the Unsigned
    /// reason.
    /// </summary>
    public const string Detached = "detached";

    /// <summary>
    /// These strings are the status values placed in each Result; Check and Authorize choose among
    /// them.
    /// </summary>
    public const string VerifiedDnssec = "Verified (DNSSEC)";
    public const string VerifiedDnsHttps = "Verified (DNS + HTTPS)";
    public const string Invalid = "Invalid";
    public const string Revoked = "Revoked";
    public const string UnableToVerify = "Unable to verify";
    public const string Unsigned = "Unsigned";

    /// <summary>
    /// SignLine throws this message whenever deterministic signing is requested, before any input
    /// is checked.
    /// </summary>
    public const string DeterministicUnavailable =
        "Deterministic ML-DSA signing is not available in .NET (System.Security.Cryptography.MLDsa signs hedged only)";

    /// <summary>
    /// Matches only whole four-character groups, with at most the last group padded, so p= and b=
    /// in RecordRe cannot contain stray '=' or whitespace; Decode64 still rechecks the unused bits.
    /// </summary>
    private const string B64Text =
        "(?:[A-Za-z0-9+/]{4})*(?:[A-Za-z0-9+/]{4}|[A-Za-z0-9+/]{3}=|[A-Za-z0-9+/]{2}==)";

    // ---- canonical Base64 ------------------------------------------------------------------

    public static string B64(byte[] data) => Convert.ToBase64String(data);

    // Canonical text only: padded, alphabet A-Za-z0-9+/, length a multiple of four, no
    // internal whitespace.
    public static byte[] Decode64(string value, int? size = null)
    {
        // StdB64 is only a loose prefilter: letters, digits, '+', '/' and up to two trailing '='.
        // The length test rejects texts such as "QQ=" that the pattern lets through.
        if (!StdB64.IsMatch(value) || value.Length % 4 != 0)
        {
            throw new AltevioFormatException("Invalid Base64");
        }

        byte[] bytes;

        try
        {
            // A FormatException from the runtime decoder is rethrown as the library's own format
            // exception, so callers catch one type.
            bytes = Convert.FromBase64String(value);
        }
        catch (FormatException error)
        {
            throw new AltevioFormatException("Invalid Base64", error);
        }

        // Re-encoding the bytes and comparing with the input rejects any text that is not the one
        // canonical encoding of its bytes, such as one whose unused low bits are nonzero. With
        // size 64 the text must decode to exactly 64 bytes.
        if ((size is not null && bytes.Length != size) || B64(bytes) != value)
        {
            throw new AltevioFormatException("Wrong length or noncanonical Base64");
        }

        return bytes;
    }

    /// <summary>
    /// Maps '+' to '-' and '/' to '_' and strips padding; DecodeSource reverses this and compares
    /// against it to enforce canonical form.
    /// </summary>
    public static string UrlB64NoPad(byte[] data) =>
        Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    // ---- owner names -------------------------------------------------------------------------

    // The hostname case (ASCII only), the selector regular expression, and labels of one to sixty-three
    // octets are the left-to-right precondition. A numeric top-level label fails; xn-- labels must be
    // canonical ToASCII output; and the selector, the fixed "_altevio" label and the domain give
    // the owner name.
    public static string Owner(string domain, string selector)
    {
        // For domain "example.com" and selector "s1" the result is "s1._altevio.example.com";
        // Label only accepts lower-case ASCII, so "Example.com" fails.
        ArgumentNullException.ThrowIfNull(domain);
        ArgumentNullException.ThrowIfNull(selector);

        // At least two labels are required, so a single-label domain such as "localhost" is
        // rejected.
        var labels = domain.Split('.');
        var owner = selector + "._altevio." + domain;

        // An empty label, as from a trailing or doubled dot, fails Label. The 253 limit applies to
        // the full owner name, selector and "_altevio" included.
        if (labels.Length < 2 || !Label.IsMatch(selector)
            || !labels.All(l => Label.IsMatch(l)) || owner.Length > 253)
        {
            throw new AltevioFormatException("Invalid domain or selector");
        }

        if (NumericTld.IsMatch(labels[^1]))
        {
            throw new AltevioFormatException("Signing domain cannot be a numeric host");
        }

        if (labels.Any(s => s.StartsWith("xn--", StringComparison.Ordinal)))
        {
            string ascii;

            try
            {
                var idn = new IdnMapping { UseStd3AsciiRules = true, AllowUnassigned = false };
                // The round trip through Unicode and back must reproduce the input exactly; an
                // xn-- label that decodes but re-encodes differently is refused as noncanonical.
                ascii = idn.GetAscii(idn.GetUnicode(domain));
            }
            catch (ArgumentException error)
            {
                throw new AltevioFormatException("Invalid IDNA domain", error);
            }

            if (ascii != domain)
            {
                throw new AltevioFormatException("Noncanonical IDNA domain");
            }
        }

        return owner;
    }

    // ---- source URIs -----------------------------------------------------------------------

    // Source precondition: visible ASCII only, an RFC 3986 URI, scheme http or https, a host,
    // and no userinfo.
    public static void CheckSource(string uri)
    {
        bool valid;

        try
        {
            // UrlSplit can throw FormatException for unbalanced IPv6 brackets; that is converted
            // below, while the other checks only set valid.
            var (scheme, authority, host) = UrlSplit(uri);

            valid = uri.All(c => c is >= (char)0x21 and <= (char)0x7E)
                && Rfc3986.IsUri(uri)
                && scheme is "http" or "https"
                && !string.IsNullOrEmpty(host)
                && !authority.Contains('@');
        }
        catch (FormatException error)
        {
            throw new AltevioFormatException("Invalid source URI", error);
        }

        if (!valid)
        {
            throw new AltevioFormatException("Expected an absolute HTTP(S) source URI without userinfo");
        }
    }

    // A lenient splitter: cut C0 and space off the edges,
    // drop TAB/CR/LF, lower-case the scheme when a valid one is present, and return the
    // authority (everything between // and the first / ? #) and its host.
    private static (string Scheme, string Authority, string? Host) UrlSplit(string url)
    {
        // Characters 0 through 32 are C0 controls and space; only the ends are trimmed here.
        url = url.Trim(Enumerable.Range(0, 33).Select(i => (char)i).ToArray());
        url = new string(url.Where(c => c is not ('\t' or '\r' or '\n')).ToArray());

        var scheme = "";
        var colon = url.IndexOf(':');

        // A scheme is recognized only when the text before the first colon starts with a letter
        // and uses letters, digits, '+', '-' or '.'; otherwise scheme stays empty and CheckSource
        // rejects it.
        if (colon > 0 && char.IsAsciiLetter(url[0])
            && url[..colon].All(c => char.IsAsciiLetterOrDigit(c) || c is '+' or '-' or '.'))
        {
            scheme = url[..colon].ToLowerInvariant();
            url = url[(colon + 1)..];
        }

        var authority = "";

        // Without "//" right after the scheme the authority stays empty, so the host is null and
        // CheckSource fails.
        if (url.StartsWith("//", StringComparison.Ordinal))
        {
            var end = url.Length;

            foreach (var c in "/?#")
            {
                var at = url.IndexOf(c, 2);
                if (at >= 0) end = Math.Min(end, at);
            }

            authority = url[2..end];

            // A lone '[' or ']' anywhere in the authority is treated as a malformed IPv6 literal.
            if ((authority.Contains('[') && !authority.Contains(']'))
                || (authority.Contains(']') && !authority.Contains('[')))
            {
                throw new FormatException("Invalid IPv6 URL");
            }
        }

        // Text after the last '@' is the host part; with no '@' LastIndexOf gives -1 and the whole
        // authority is kept.
        var host = authority[(authority.LastIndexOf('@') + 1)..];
        var bracket = host.IndexOf('[');

        // For a bracketed host such as "[::1]:443" the host becomes "::1"; otherwise a port after
        // the first colon is dropped, so "example.com:8443" gives "example.com".
        if (bracket >= 0)
        {
            var rest = host[(bracket + 1)..];
            var close = rest.IndexOf(']');
            host = close >= 0 ? rest[..close] : rest;
        }
        else
        {
            var port = host.IndexOf(':');
            if (port >= 0) host = host[..port];
        }

        // An empty host is returned as null, which CheckSource tests with IsNullOrEmpty.
        return (scheme, authority, host.Length == 0 ? null : host.ToLowerInvariant());
    }

    // ---- record grammar ----------------------------------------------------------------------

    private static readonly Regex Label = new(@"\A[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Rejects a top-level label made only of digits, or "0x" followed by hex digits, including a
    /// bare "0x".
    /// </summary>
    private static readonly Regex NumericTld = new(@"\A(?:[0-9]+|0x[0-9a-f]*)\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Any version from 1 to 9999 with an optional printable tail matches, so ParseAny can report
    /// an unsupported version separately from a malformed line.
    /// </summary>
    private static readonly Regex VersionRe = new(@"\Av=([1-9][0-9]{0,3})(?:; [ -~]+)?\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Fields must appear in exactly this order with "; " separators. t= allows 0 or up to twelve
    /// digits without a leading zero, so "t=0123" fails; bh= is 86 characters plus "==", which is
    /// 64 bytes; u= is optional and sits between t= and bh=.
    /// </summary>
    private static readonly Regex RecordRe = new(
        $@"\Av=1; a=([a-z][a-z0-9-]{{0,31}}); d=([a-z0-9.-]+); s=([a-z0-9-]+); "
        + @"p=(" + B64Text + @"); "
        + @"t=(0|[1-9][0-9]{0,11})(?:; u=([A-Za-z0-9_-]+))?; "
        + @"bh=([A-Za-z0-9+/]{86}==); b=(" + B64Text + @")\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// ph= may be empty, which ParseKeyRecord turns into a null fingerprint meaning revocation;
    /// otherwise it must be 64 bytes of padded Base64.
    /// </summary>
    private static readonly Regex KeyRecordRe = new(
        @"\Av=ALTEVIO1; a=([a-z][a-z0-9-]{0,31}); ph=((?:[A-Za-z0-9+/]{86}==)?)\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// The allowed range skips ';' and space, so a token can never contain the "; tst=" separator
    /// that ParseAny splits on.
    /// </summary>
    private static readonly Regex TokenRe = new(@"\A[!-:<-~]+\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// The same shape as the a= algorithm name: a lower-case letter then up to 31 letters, digits
    /// or hyphens.
    /// </summary>
    private static readonly Regex BindingRe = new(@"\A[a-z][a-z0-9-]{0,31}\z", RegexOptions.CultureInvariant);
    private static readonly Regex StdB64 = new(@"\A[A-Za-z0-9+/]*={0,2}\z", RegexOptions.CultureInvariant);

    // Syntax only; no signature checking, so unsupported algorithms still
    // yield a record for detection.
    public static Record ParseAny(string line)
    {
        ArgumentNullException.ThrowIfNull(line);

        // The whole-line limit is enforced before any regular expression runs.
        if (line.Length > MaxLine)
        {
            throw new AltevioFormatException("Record line exceeds 131072 octets");
        }

        var version = VersionRe.Match(line);

        if (!version.Success)
        {
            throw new AltevioFormatException("Malformed version envelope");
        }

        // The group text must be exactly "1"; other versions throw the unsupported-version
        // exception rather than a format error.
        if (version.Groups[1].Value != "1")
        {
            throw new AltevioUnsupportedVersionException(
                "Unsupported ALTEVIO version " + version.Groups[1].Value);
        }

        // Everything before the first "; tst=" is the signed part and each later piece is one
        // timestamp token. For "v=1; ...; b=XX; tst=T1; tst=T2" the tokens are "T1" and "T2".
        var parts = line.Split("; tst=");
        var signedPart = parts[0];
        var tokens = parts[1..];

        if (tokens.Length > MaxTokens)
        {
            throw new AltevioFormatException("Record has more than four tst fields");
        }

        // Any token containing a character outside TokenRe fails the whole line, including an
        // empty token from a trailing "; tst=".
        if (tokens.Any(t => !TokenRe.IsMatch(t)))
        {
            throw new AltevioFormatException("Malformed tst field");
        }

        // This limit is on the signed part alone, after the tst= tokens are separated off.
        if (signedPart.Length > MaxSigned)
        {
            throw new AltevioFormatException("Signed part exceeds 65536 octets");
        }

        var match = RecordRe.Match(signedPart);

        if (!match.Success)
        {
            throw new AltevioFormatException("Malformed ALTEVIO record");
        }

        // Group 6 is the optional u= field and is read separately below, so digest and signature
        // come from groups 7 and 8.
        var (algorithm, domain, selector, publicB64, timeText, digestB64, sigB64) =
            (match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value, match.Groups[4].Value,
                match.Groups[5].Value, match.Groups[7].Value, match.Groups[8].Value);

        // Called only for its checks; d= and s= must form a valid owner name even though the
        // result is discarded here.
        Owner(domain, selector);

        // NumberStyles.None accepts digits only, which the regex already guarantees; a
        // twelve-digit value such as 253402300800 still parses and is rejected by the range check.
        var time = long.Parse(timeText, NumberStyles.None, CultureInfo.InvariantCulture);

        if (time > MaxTime)
        {
            throw new AltevioFormatException("Timestamp out of range");
        }

        // Only a present u= field is decoded; its absence leaves source null.
        var source = match.Groups[6].Success ? DecodeSource(match.Groups[6].Value) : null;

        var digest = Decode64(digestB64, 64);
        var publicKey = Decode64(publicB64);
        var signature = Decode64(sigB64);

        // The unsigned text is the signed part with the b= value removed, so it ends with "b=" and
        // is exactly what SigningInput wraps for verification.
        var record = new Record(algorithm, domain, selector, publicKey, time, digest, signature,
            source, tokens, signedPart[..^sigB64.Length]);

        // When the signature family is recognized, its fixed sizes are part of the grammar
        // (the fixed lengths of p and b). The unknown-algorithm case stays detection-only.
        if (Alg.ByName(algorithm) is { } pinned)
        {
            if (publicKey.Length != pinned.PublicKeySize)
            {
                throw new AltevioFormatException("Public key length does not match " + algorithm);
            }

            if (signature.Length != pinned.SignatureSize)
            {
                throw new AltevioFormatException("Signature length does not match " + algorithm);
            }
        }

        return record;
    }

    // Strict: registered algorithm required.
    public static Record Parse(string line)
    {
        // ParseAny tolerates unknown algorithms for detection; this wrapper refuses them, and
        // SignLine uses it to re-check its own output.
        var record = ParseAny(line);

        if (Alg.ByName(record.Algorithm) is null)
        {
            throw UnsupportedAlgorithm(record.Algorithm);
        }

        return record;
    }

    /// <summary>
    /// Check reuses this to build the UnableToVerify reason text without throwing.
    /// </summary>
    public static AltevioUnsupportedAlgorithmException UnsupportedAlgorithm(string algorithm) =>
        new("Unsupported signature algorithm " + algorithm, algorithm);

    // Base64url without padding; decoded bytes must be canonical ASCII and pass the
    // source checks before the result is used.
    private static string DecodeSource(string url)
    {
        // A padding-free text whose length mod 4 is 1 can never decode to whole bytes.
        if (url.Length % 4 == 1)
        {
            throw new AltevioFormatException("Invalid source URI encoding");
        }

        // Padding is restored from the length: a length of 6 gets two '=' and a length of 8 gets
        // none.
        var padded = url.Replace('-', '+').Replace('_', '/')
            + new string('=', (4 - url.Length % 4) % 4);

        var bytes = Convert.FromBase64String(padded);

        // Re-encoding must reproduce the input, so texts with nonzero unused trailing bits are
        // rejected.
        if (UrlB64NoPad(bytes) != url)
        {
            throw new AltevioFormatException("Noncanonical source URI encoding");
        }

        if (bytes.Length > MaxSource)
        {
            throw new AltevioFormatException("Source URI exceeds 2048 octets");
        }

        // Only 7-bit bytes are allowed, so the ASCII decode below is lossless.
        if (bytes.Any(b => b > 0x7F))
        {
            throw new AltevioFormatException("Invalid source URI encoding");
        }

        // The decoded text must pass the same CheckSource rules applied at signing time.
        var source = Encoding.ASCII.GetString(bytes);
        CheckSource(source);

        return source;
    }

    // ---- sign input and content path ---------------------------------------------------------

    // Sign input: "ALTEVIO1" NUL binding NUL unsigned.
    public static byte[] SigningInput(string unsigned, string binding)
    {
        // A null or malformed binding throws a general exception rather than a format error,
        // because it is a caller argument and not record data.
        if (binding is null || !BindingRe.IsMatch(binding))
        {
            throw new AltevioException("Invalid binding identifier");
        }

        // The two NUL bytes separate the fixed tag, the binding and the unsigned record text, so
        // the same record signed under a different binding produces different signing input.
        return Cat(A("ALTEVIO1\0" + binding + "\0"), Encoding.ASCII.GetBytes(unsigned));
    }

    /// <summary>
    /// Returns false for an unregistered algorithm instead of throwing, so Check can decide the
    /// status.
    /// </summary>
    public static bool SignatureValid(Record record, string binding) =>
        Alg.ByName(record.Algorithm) is { } alg
        && Alg.Verify(alg, record.PublicKey, SigningInput(record.Unsigned, binding), record.Signature);

    public static byte[] SignLine(byte[] digest, PrivateKey key, string domain, string selector,
        long time, string? source, string binding, bool deterministic)
    {
        ArgumentNullException.ThrowIfNull(key);

        // Deterministic signing is refused before any other argument is checked.
        if (deterministic)
        {
            throw new AltevioUnsupportedException(DeterministicUnavailable);
        }

        // The SHA-512 digest of the content goes into bh=; a wrong-size value here is a
        // programming error, not a signing condition, and is rejected outright.
        if (digest is null || digest.Length != 64)
        {
            throw new AltevioException("Expected a 64-byte SHA-512 content digest");
        }

        // Validates domain and selector by the same rules the parser applies; the owner name
        // itself is not needed here.
        Owner(domain, selector);

        if (time is < 0 or > MaxTime)
        {
            throw new AltevioFormatException("Timestamp out of range");
        }

        var srcField = "";

        if (!string.IsNullOrEmpty(source))
        {
            // The length test counts characters before CheckSource; once CheckSource passes, every
            // character is visible ASCII, so this equals the encoded byte count.
            if (source.Length > MaxSource)
            {
                throw new AltevioFormatException("Source URI exceeds 2048 octets");
            }

            CheckSource(source);
            // An empty or null source omits u= entirely, matching the optional group in RecordRe.
            srcField = "; u=" + UrlB64NoPad(Encoding.ASCII.GetBytes(source));
        }

        // Field order and separators must mirror RecordRe exactly, or the Parse call below rejects
        // the freshly signed line.
        var unsigned = $"v=1; a={key.Algorithm}; d={domain}; s={selector}; "
            + $"p={B64(key.PublicKey)}; t={time.ToString(CultureInfo.InvariantCulture)}{srcField}; "
            + $"bh={B64(digest)}; b=";

        // The text that is signed is the line up to and including "b=", the same value ParseAny
        // later rebuilds as Unsigned.
        var line = unsigned + B64(key.Sign(SigningInput(unsigned, binding)));

        // Parsing the new line checks the grammar, the owner name and the key and signature sizes
        // for the algorithm; verifying then confirms that the key's signature matches its enclosed
        // public key under this binding.
        if (!SignatureValid(Parse(line), binding))
        {
            throw new AltevioException("The new signature does not verify");
        }

        return Encoding.ASCII.GetBytes(line);
    }

    /// <summary>
    /// Appends one LF, the terminator SplitSidecar requires after every record line.
    /// </summary>
    public static byte[] Sign(byte[] digest, PrivateKey key, string domain, string selector,
        long time, string? source, string binding, bool deterministic) =>
        Cat(SignLine(digest, key, domain, selector, time, source, binding, deterministic), [0x0A]);

    // ---- DNS preconditions -------------------------------------------------------------------

    public static bool IsKeyCandidate(string txt) =>
        txt is not null && (txt == "v=ALTEVIO1" || txt.StartsWith("v=ALTEVIO1;", StringComparison.Ordinal));

    // Exactly one v=ALTEVIO1 text is allowed; any other number fails before reliance.
    public static KeyRecord ParseKeyRecord(IReadOnlyList<string> txt)
    {
        // A null list is treated as empty and produces the "No ALTEVIO key record" error.
        // "v=ALTEVIO10" is not a candidate, because the tag must be followed by ';' or end the
        // text.
        var candidates = (txt ?? []).Where(IsKeyCandidate).ToList();

        if (candidates.Count == 0)
        {
            throw new AltevioDiscoveryException("No ALTEVIO key record");
        }

        if (candidates.Count > 1)
        {
            throw new AltevioDiscoveryException(
                $"Expected exactly one ALTEVIO key record; found {candidates.Count}");
        }

        // A bare "v=ALTEVIO1" counts toward the one-record rule but fails here.
        var match = KeyRecordRe.Match(candidates[0]);

        if (!match.Success)
        {
            throw new AltevioDiscoveryException("Malformed DNS key record");
        }

        byte[]? ph = null;

        // An empty ph= leaves ph null, which Authorize reads as revocation.
        if (match.Groups[2].Value.Length > 0)
        {
            try
            {
                ph = Decode64(match.Groups[2].Value, 64);
            }
            catch (AltevioFormatException error)
            {
                throw new AltevioDiscoveryException("Malformed DNS key fingerprint", error);
            }
        }

        // The full candidate text is kept as Line, because HttpsLineMatches compares the publisher
        // body against it byte for byte.
        return new KeyRecord(candidates[0], match.Groups[1].Value, ph);
    }

    // The publisher line must be byte-identical to the stored line, with at most one final
    // LF or CRLF; a body over 256 octets fails (fail closed).
    public static bool HttpsLineMatches(byte[] body, string line)
    {
        // A null body, as from a failed fetch, simply does not match.
        if (body is null || body.Length > MaxHttpsBody)
        {
            return false;
        }

        var expected = A(line);

        // Exactly three bodies are accepted: the line, the line plus LF, or the line plus CRLF;
        // any other trailing whitespace fails.
        return Eq(body, expected)
            || Eq(body, Cat(expected, A("\n")))
            || Eq(body, Cat(expected, A("\r\n")));
    }

    // ---- sidecar framing ---------------------------------------------------------------------

    // At most 16 LF-terminated record lines of printable ASCII; an empty line fails.
    public static List<byte[]> SplitSidecar(byte[] sidecar)
    {
        ArgumentNullException.ThrowIfNull(sidecar);

        if (sidecar.Length > MaxData)
        {
            throw new AltevioFormatException("ALTEVIO data exceeds 1048576 octets");
        }

        // An empty sidecar or one missing its final LF fails before splitting.
        if (sidecar.Length == 0 || sidecar[^1] != 0x0A)
        {
            throw new AltevioFormatException("Invalid detached framing");
        }

        // The final LF is removed before splitting, so "a\nb\n" yields two lines and "a\n\nb\n"
        // yields an empty middle line that fails the check below.
        var lines = Split(sidecar[..^1], 0x0A);

        if (lines.Count > MaxRecords)
        {
            throw new AltevioFormatException("More than 16 records");
        }

        foreach (var line in lines)
        {
            if (line.Length > MaxLine)
            {
                throw new AltevioFormatException("Record line exceeds 131072 octets");
            }

            // Only bytes from 0x20 to 0x7E are allowed, so a CR from CRLF line endings fails the
            // framing.
            if (line.Length != 0 && Array.TrueForAll(line, c => c is >= 0x20 and <= 0x7E))
            {
                continue;
            }

            throw new AltevioFormatException("Invalid detached framing");
        }

        return lines;
    }

    /// <summary>
    /// Each line gets its own LF, producing the framing SplitSidecar expects.
    /// </summary>
    public static byte[] JoinLines(IEnumerable<byte[]> lines) =>
        Cat([.. lines.Select(l => Cat(l, [0x0A]))]);

    // ---- time evidence -----------------------------------------------------------------------

    // An imprint may cover the signature or the preceding timestamp's token. A token that matches
    // neither is ignored, not a verification failure.
    private static DateTimeOffset When(TimestampProof p) =>
        p.GenTime == default ? DateTimeOffset.FromUnixTimeSeconds(p.Time) : p.GenTime;

    // The caller's validator re-verifies one token against its anchor and returns
    // its signing time. A failing or renewal-nonmonotonic token is ignored without making the
    // signature invalid; the earliest valid token is the main proof time.
    public static TimeEvidence CheckTime(Record record, Func<byte[], byte[], TimestampProof>? validate)
    {
        // Tokens are still Base64 text here; each is decoded inside the loop, so one bad token
        // does not stop the others.
        var tokens = record.TimestampTokens;
        var count = tokens.Count;

        // With no tokens the result is "absent", and with no validator it is "not checked";
        // neither affects the signature status.
        if (count == 0)
        {
            return new TimeEvidence("absent", 0, null, null, null, null, null, []);
        }

        if (validate is null)
        {
            return new TimeEvidence("not checked", count, null, null, null, null, null, []);
        }

        var notes = new List<string>();
        // A token anchored to the signature must carry an imprint equal to the SHA-512 of the raw
        // signature bytes.
        var signatureDigest = SHA512.HashData(record.Signature);
        var tokenValues = new byte[count][];
        var verified = new TimestampProof[count];
        TimestampProof? main = null, renewal = null, latest = null;

        for (var i = 0; i < count; i++)
        {
            byte[] token;

            try
            {
                token = Decode64(tokens[i]);
            }
            catch (AltevioFormatException)
            {
                notes.Add($"Timestamp {i + 1} is not canonical Base64; ignored");
                continue;
            }

            // The decoded bytes are stored even if the imprint cannot be read, so a later renewal
            // of this token is reported as renewing one that did not pass.
            tokenValues[i] = token;
            byte[] imprint;
            bool renewalToken;
            var anchor = record.Signature;

            try
            {
                imprint = Timestamps.Imprint(token);
            }
            catch (AltevioException error)
            {
                notes.Add($"Timestamp {i + 1}: {error.Message}; ignored");
                continue;
            }

            // A renewal must cover the SHA-512 of the immediately preceding token's bytes. With T1
            // over the signature and T2 over SHA-512(T1), T2 is validated with T1's bytes as its
            // anchor.
            if (Eq(imprint, signatureDigest))
            {
                renewalToken = false;
            }
            else if (i > 0 && tokenValues[i - 1] is not null
                && Eq(imprint, SHA512.HashData(tokenValues[i - 1])))
            {
                // A renewal counts only when the token it renews passed validation.
                if (verified[i - 1] is null)
                {
                    notes.Add($"Timestamp {i + 1} renews timestamp {i}, which did not pass; ignored");
                    continue;
                }

                renewalToken = true;
                anchor = tokenValues[i - 1];
            }
            else
            {
                notes.Add($"Timestamp {i + 1} covers neither the signature nor the preceding timestamp; ignored");
                continue;
            }

            TimestampProof proof;

            try
            {
                // Only library exceptions from the validator are absorbed as notes; any other
                // exception propagates to the caller.
                proof = validate(token, anchor);
            }
            catch (AltevioException error)
            {
                notes.Add($"Timestamp {i + 1}: {error.Message}; ignored");
                continue;
            }

            // A renewal dated before the token it renews is dropped; an equal time is accepted.
            if (renewalToken && When(proof) < When(verified[i - 1]!))
            {
                notes.Add($"Timestamp {i + 1} renews timestamp {i} but has an earlier time; ignored");
                continue;
            }

            // Recording the proof lets the next token chain onto this one as a renewal.
            verified[i] = proof;
            if (renewalToken)
            {
                // The main time is the earliest signature-anchored proof, and the renewal time is
                // the latest renewal.
                if (renewal is null || When(proof) > When(renewal)) renewal = proof;
            }
            else if (main is null || When(proof) < When(main))
            {
                main = proof;
            }

            // The ">=" comparison lets a later token win a tie, so NotAfter comes from the last of
            // the equally timed proofs.
            if (latest is null || When(proof) >= When(latest))
            {
                latest = proof;
            }
        }

        // The time evidence is "trusted" only when at least one token anchored directly to the
        // signature passed; renewals alone leave it "untrusted".
        return new TimeEvidence(main is null ? "untrusted" : "trusted", count,
            main?.Time, main?.Authority, renewal?.Time, renewal?.Authority, latest?.NotAfter, notes);
    }

    // ---- verification against DNS ------------------------------------------------------------

    private sealed class Lookup
    {
        /// <summary>
        /// One instance per owner name within a run: Answer or Error hold the DNS outcome, and
        /// Fetched, Body and FetchError hold the single HTTPS attempt.
        /// </summary>
        public Answer? Answer;
        public string? Error;
        public bool Fetched;
        public byte[]? Body;
        public string? FetchError;
    }

    // Each case names the status it guards; the order is strict and deliberately left
    // in source order so it can be audited item by item.
    internal sealed class Verifier
    {
        /// <summary>
        /// Resolve maps an owner name to a DNS answer; Confirm fetches the publisher HTTPS body for
        /// a domain and selector.
        /// </summary>
        public required Func<string, Answer> Resolve { get; init; }
        public required Func<string, string, byte[]> Confirm { get; init; }
        public Func<byte[], byte[], TimestampProof>? Validate { get; init; }
        /// <summary>
        /// When set, any algorithm outside this set gives UnableToVerify even when it is
        /// registered.
        /// </summary>
        public IReadOnlySet<string>? Allowed { get; init; }

        /// <summary>
        /// Instance counters reported in the Report; Run resets them, and Check and Authorize
        /// increment them.
        /// </summary>
        private int _keyLookups;
        private int _httpsLookups;

        /// <summary>
        /// Exceptions thrown by a hook are turned into reasons, except these three kinds, which the
        /// filter lets propagate.
        /// </summary>
        private static bool HookFailure(Exception ex) =>
            ex is not (OutOfMemoryException or StackOverflowException or AccessViolationException);

        public Report Run(byte[] digest, byte[]? payload, string binding)
        {
            var results = new List<Result>();
            // The counts are per run, like the lookups cache below.
            _keyLookups = 0;
            _httpsLookups = 0;

            // A missing payload yields one Unsigned result and zero lookups; the reason depends on
            // whether the binding is the detached one.
            if (payload is null)
            {
                results.Add(new Result(Unsigned,
                    binding == Detached ? "No detached signature supplied" : "No embedded signature found",
                    null, null, null, null, null));

                return new Report(binding, results, 0, 0);
            }

            List<byte[]> lines;

            // A framing error rejects the whole payload with one Invalid result and no per-line
            // results.
            try
            {
                lines = SplitSidecar(payload);
            }
            catch (AltevioFormatException error)
            {
                results.Add(new Result(Invalid, error.Message, null, null, null, null, null));
                return new Report(binding, results, 0, 0);
            }

            // The cache is created per run, so several lines with the same owner share one DNS
            // answer and at most one HTTPS fetch.
            var lookups = new Dictionary<string, Lookup>(StringComparer.Ordinal);

            foreach (var bytes in lines)
            {
                // Results keep the order of the payload's lines, one Result per line.
                results.Add(Check(Encoding.ASCII.GetString(bytes), digest, binding, lookups));
            }

            return new Report(binding, results, _keyLookups, _httpsLookups);
        }

        private Result Check(string line, byte[] digest, string binding, Dictionary<string, Lookup> lookups)
        {
            Record record;

            try
            {
                // ParseAny rather than Parse, so an unknown algorithm still yields a record with
                // domain and selector for the result.
                record = ParseAny(line);
            }
            catch (AltevioUnsupportedException error)
            {
                return new Result(UnableToVerify, error.Message, null, null, null, null, null);
            }
            catch (AltevioFormatException error)
            {
                return new Result(Invalid, error.Message, null, null, null, null, null);
            }

            Result Outcome(string status, string reason, TimeEvidence? evidence) =>
                new(status, reason, record.Domain, record.Selector, record.Algorithm, record.Time, evidence);

            // The order below matters: the algorithm and policy tests come first, then content
            // digest, then signature, and only then DNS work, so a bad digest or signature gives
            // Invalid without any lookup.
            if (Alg.ByName(record.Algorithm) is null)
            {
                return Outcome(UnableToVerify, UnsupportedAlgorithm(record.Algorithm).Message, null);
            }

            if (Allowed is not null && !Allowed.Contains(record.Algorithm))
            {
                return Outcome(UnableToVerify,
                    "Algorithm " + record.Algorithm + " is refused by local policy", null);
            }

            // The caller's digest of the content must equal the bh= value.
            if (!Eq(digest, record.Digest))
            {
                return Outcome(Invalid, "Content digest mismatch", null);
            }

            if (!SignatureValid(record, binding))
            {
                return Outcome(Invalid, "Signature does not match the enclosed key", null);
            }

            // Time evidence is computed beside the DNS preconditions and attached to whichever
            // status follows. It never changes the four-state result.
            var time = CheckTime(record, Validate);
            // Owner cannot throw here, because ParseAny already validated the same domain and
            // selector.
            var owner = Owner(record.Domain, record.Selector);

            if (!lookups.TryGetValue(owner, out var lookup))
            {
                // The limit counts distinct owner names; names already cached keep resolving from
                // the cache.
                if (lookups.Count >= MaxLookups)
                {
                    return Outcome(UnableToVerify, "Lookup limit reached (16 owner names per file)", time);
                }

                lookup = new Lookup();
                lookups[owner] = lookup;
                // The lookup is counted and cached before Resolve runs, so a failing lookup is
                // also cached and its error is reused for later lines with the same owner.
                _keyLookups++;

                try
                {
                    // A null answer is converted to an exception so that it lands in Error with
                    // the message "no answer".
                    lookup.Answer = Resolve(owner) ?? throw new AltevioDiscoveryException("no answer");
                }
                catch (Exception ex) when (HookFailure(ex))
                {
                    lookup.Error = ex.Message;
                }
            }

            var (status, reason) = Authorize(record, lookup);

            return Outcome(status, reason, time);
        }

        private (string Status, string Reason) Authorize(Record record, Lookup lookup)
        {
            // The cached DNS failure applies to every record of this owner name.
            if (lookup.Error is not null)
            {
                return (UnableToVerify, "DNS lookup failed: " + lookup.Error);
            }

            var answer = lookup.Answer!;
            var secure = answer.State == "secure";

            // Any state other than "secure" or "insecure" stops here without touching the HTTPS
            // fetch.
            if (!secure && answer.State != "insecure")
            {
                return (UnableToVerify, "DNSSEC state is indeterminate; no publisher lookup");
            }

            KeyRecord key;

            try
            {
                // The one-record rule and grammar errors become UnableToVerify, not Invalid.
                key = ParseKeyRecord(answer.Txt);
            }
            catch (AltevioDiscoveryException error)
            {
                return (UnableToVerify, error.Message);
            }

            // The publisher HTTPS key file gets one fetch per owner name; its failure is
            // UnableToVerify on every record of that name.
            byte[]? Body()
            {
                // Fetched is set before Confirm runs, so a failing fetch is not retried for later
                // records of the same owner.
                if (!lookup.Fetched)
                {
                    lookup.Fetched = true;
                    _httpsLookups++;

                    try
                    {
                        lookup.Body = Confirm(record.Domain, record.Selector)
                            ?? throw new AltevioDiscoveryException("no body");
                    }
                    catch (Exception ex) when (HookFailure(ex))
                    {
                        lookup.FetchError = ex.Message;
                    }
                }

                return lookup.Body;
            }

            // Revocation is tested before the algorithm and fingerprint checks, so an empty ph=
            // revokes the selector whatever a= it names.
            if (key.Ph is null)
            {
                // Revocation: signed but untrusted from now on. DNSSEC-secure
                // means the DNS proves it; insecure needs publisher HTTPS (else UnableToVerify).
                if (secure)
                {
                    return (Revoked, "DNSSEC-authenticated key record revokes this selector (empty ph=)");
                }

                // Over insecure DNS the revocation counts only when the publisher body equals the
                // DNS key text byte for byte.
                if (HttpsLineMatches(Body(), key.Line))
                {
                    return (Revoked, "DNS key record and publisher HTTPS revoke this selector (empty ph=)");
                }

                return (UnableToVerify,
                    "DNS key record revokes this selector, but publisher HTTPS does not confirm it (revocation not confirmed)");
            }

            if (key.Algorithm != record.Algorithm)
            {
                return (UnableToVerify,
                    "DNS key record algorithm " + key.Algorithm + " differs from the record's " + record.Algorithm);
            }

            // The fingerprint is the SHA-512 of the enclosed public key bytes, compared in fixed
            // time.
            if (!CryptographicOperations.FixedTimeEquals(key.Ph, SHA512.HashData(record.PublicKey)))
            {
                return (UnableToVerify, "DNS key fingerprint does not match the enclosed key");
            }

            if (secure)
            {
                return (VerifiedDnssec, "Enclosed key matches the DNSSEC-authenticated key record");
            }

            // Reached only for insecure DNS with a matching fingerprint; a null body means the
            // fetch failed and FetchError holds the reason.
            var body = Body();

            if (body is null)
            {
                return (UnableToVerify, "Publisher HTTPS key file unavailable: " + lookup.FetchError);
            }

            // A fetched body that differs from the DNS key text gives UnableToVerify, not Invalid.
            return HttpsLineMatches(body, key.Line)
                ? (VerifiedDnsHttps, "Enclosed key matches the DNS key record and the identical publisher HTTPS line")
                : (UnableToVerify, "Publisher HTTPS line differs from the DNS key record");
        }
    }
}
