/*
 * Checks that a PDF byte buffer, up to an anchor offset, fits a strict structural profile, and
 * throws ProfileError at the first deviation. CheckProfile hands the buffer to a Walker, which
 * follows the startxref offset and the /Prev chain and reads each revision either as a classic
 * cross-reference table or as a cross-reference stream. A Parser turns object bodies into PdfDict,
 * lists, PdfName, PdfRef, BigInteger, double, bool and placeholder values. Walker caches every
 * parsed object by byte offset, and object-stream inspection and feature rejection later read that
 * cache. The last step sweeps the gaps between all recorded structure spans and allows only
 * whitespace, comments and startxref lines there.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Numerics;
using System.Text;

namespace Altevio;

/// <summary>
/// Strict structural profile check for PDF files: cross-reference tables and streams, trailers, objects and object streams.
/// </summary>
internal static class Pdf
{
    /// <summary>
    /// A dictionary that keeps insertion order: Map gives ordinal-keyed lookups and Order records
    /// each key's first insertion, so Values yields entries in source order. Set on an existing key
    /// replaces the value and keeps its position. Parser rejects duplicate keys before calling Set,
    /// so a parsed dictionary holds each key once.
    /// </summary>
    internal sealed class PdfDict {
        public readonly Dictionary<string, object> Map = new(StringComparer.Ordinal);
        public readonly List<string> Order = [];

        public void Set(string k, object v)
        {
            if (!Map.ContainsKey(k))
                Order.Add(k);
            Map[k] = v;
        }
        public bool Has(string k) => Map.ContainsKey(k);
        /// <summary>
        /// Returns null for an absent key, which is different from PdfNull.Value for a key
        /// explicitly set to null; callers that must tell these apart check Has first.
        /// </summary>
        public object? Get(string k) => Map.TryGetValue(k, out var v) ? v : null;
        public IEnumerable<object> Values => Order.Select(k => Map[k]);
    }
    /// <summary>
    /// PdfName holds the decoded name without its leading slash. The record types give value
    /// equality, so two PdfRef(5, 0) instances compare equal.
    /// </summary>
    internal sealed record PdfName(string Value);
    internal sealed record PdfRef(BigInteger Num, BigInteger Gen);
    /// <summary>
    /// String contents are not kept: every hex or literal string parses to this single
    /// PdfString.Empty instance, and PdfNull.Value is likewise one shared instance.
    /// </summary>
    internal sealed class PdfString { public static readonly PdfString Empty = new(); }
    internal sealed class PdfNull { public static readonly PdfNull Value = new(); }

    /// <summary>
    /// MaxRevisions caps the /Prev chain, MaxEntries caps cross-reference entries and object stream
    /// /N, MaxDepth caps nesting in Parser and RejectFeatures, and MaxInflate (64 &lt;&lt; 20 =
    /// 67,108,864 bytes) caps decompressed output and the total size of object-stream data.
    /// </summary>
    private const int MaxRevisions = 64, MaxEntries = 1_000_000, MaxDepth = 64, MaxInflate = 64 << 20;

    /// <summary>
    /// PDF whitespace bytes: NUL, tab, LF, form feed, CR and space.
    /// </summary>
    internal static bool IsWs(byte c) => c is 0 or 9 or 10 or 12 or 13 or 32;
    /// <summary>
    /// PDF delimiter bytes: ( ) &lt; &gt; [ ] { } / and %, which end a name or keyword token.
    /// </summary>
    private static bool IsDelim(byte c) => c is 40 or 41 or 60 or 62 or 91 or 93 or 123 or 125 or 47 or 37;
    private static bool IsDigit(byte c) => c is >= 48 and <= 57;
    /// <summary>
    /// A bool counts as an integer here and IntOf maps true to 1 and false to 0, so true is
    /// accepted wherever these helpers expect an integer.
    /// </summary>
    private static bool IsInt(object v) => v is BigInteger or bool;
    private static BigInteger IntOf(object v) => v is bool b ? b ? 1 : 0 : (BigInteger)v;
    /// <summary>
    /// Compares any numeric value to n, so a real such as 8.0 passes NumEq(v, 8) even though IsInt
    /// rejects it.
    /// </summary>
    private static bool NumEq(object v, int n) => v is BigInteger b ? b == n : v is bool c ? (c ? 1 : 0) == n : v is double d && d == n;
    private static bool NameIs(object? v, string name) => v is PdfName n && n.Value == name;
    /// <summary>
    /// Decodes d[start..end) into a string; callers use it on digit runs that they then pass to
    /// BigInteger.Parse.
    /// </summary>
    private static string L1(byte[] d, int start, int end) => B.Latin1.GetString(d, start, end - start);
    /// <summary>
    /// Accepts 0-9, a-f and A-F.
    /// </summary>
    private static bool IsHexByte(byte h) => IsDigit(h) || h is >= 97 and <= 102 or >= 65 and <= 70;

    /// <summary>Python <c>float(text)</c> for PDF real tokens like <c>0.</c>, <c>.5</c>, <c>+0.</c>. <see cref="double"/> no longer accepts Python's trailing-dot or empty-integer-part spellings.</summary>
    private static double PyFloat(string text)
    {
        // Pads the token into a form double.Parse accepts: "0." becomes "0.0", ".5" becomes "0.5",
        // "+.5" becomes "+0.5" and "-.25" becomes "-0.25".
        var t = text;
        if (t.EndsWith('.'))
            t += "0";
        if (t.StartsWith('.'))
            t = "0" + t;
        t = t.Replace("+.", "+0.").Replace("-.", "-0.");
        // Invariant culture keeps the dot as the decimal separator whatever the process locale is.
        return double.Parse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>End of the PDF number token at <paramref name="pos"/> (optional sign, digits, optional fraction), or <paramref name="pos"/> if there is none.</summary>
    private static int MatchNumber(byte[] d, int pos, int end)
    {
        // A lone sign or a lone dot is not a number and returns pos. For example, "-12.5]" returns
        // the index of "]", "12." is accepted with an empty fraction, and ".x" returns pos.
        var i = pos;
        if (i < end && (d[i] == 43 || d[i] == 45))
            i++;
        if (i < end && IsDigit(d[i]))
        {
            for (; i < end && IsDigit(d[i]); i++) { }
            if (i < end && d[i] == 46)
            {
                i++;
                for (; i < end && IsDigit(d[i]); i++) { }
            }
            return i;
        }
        // A number with no integer part needs at least one digit after the dot.
        if (i + 1 < end && d[i] == 46 && IsDigit(d[i + 1]))
        {
            i++;
            for (; i < end && IsDigit(d[i]); i++) { }
            return i;
        }
        return pos;
    }

    /// <summary>Rest of an object reference " 0 R" after the object number at <paramref name="pos"/>. Returns (generation, index after "R") on a match.</summary>
    private static (BigInteger Num, int Next)? MatchRef(byte[] d, int pos, int end)
    {
        // Needs at least one whitespace byte after the object number, then generation digits,
        // whitespace, the byte R and a token boundary. "12 0 R/" matches; for "12 0 Rx" this
        // returns null and the caller treats 12 as a plain integer.
        var i = pos;
        if (i >= end || !IsWs(d[i]))
            return null;
        while (i < end && IsWs(d[i])) i++;
        var start = i;
        for (; i < end && IsDigit(d[i]); i++) { }
        if (i == start)
            return null;
        var num = BigInteger.Parse(L1(d, start, i));
        if (i >= end || !IsWs(d[i]))
            return null;
        while (i < end && IsWs(d[i])) i++;
        if (i >= end || d[i] != 82)
            return null;
        i++;
        // R must end the token, so a longer word that starts with R is not taken as a reference.
        if (i < end && !IsWs(d[i]) && !IsDelim(d[i]))
            return null;
        return (num, i);
    }

    /// <summary>PDF object header: digits, whitespace, digits, whitespace, "obj", then whitespace or a delimiter.</summary>
    private static (BigInteger Num, BigInteger Gen, int End)? MatchObjHeader(byte[] d, int pos, int end)
    {
        // Object number has 1 to 10 digits and generation 1 to 5. The returned End is just after
        // "obj", and the whitespace or delimiter that follows is not consumed.
        var i = pos;
        for (; i < end && IsDigit(d[i]); i++) { }
        if (i == pos || i - pos > 10)
            return null;
        var num = BigInteger.Parse(L1(d, pos, i));
        if (i >= end || !IsWs(d[i]))
            return null;
        while (i < end && IsWs(d[i])) i++;
        var gs = i;
        for (; i < end && IsDigit(d[i]); i++) { }
        if (i == gs || i - gs > 5)
            return null;
        var gen = BigInteger.Parse(L1(d, gs, i));
        if (i >= end || !IsWs(d[i]))
            return null;
        while (i < end && IsWs(d[i])) i++;
        if (i + 3 > end || d[i] != 0x6f || d[i + 1] != 0x62 || d[i + 2] != 0x6a)
            return null;
        i += 3;
        // Reaching the end of data directly after "obj" is rejected, because a boundary byte must
        // be present.
        if (i >= end || !IsWs(d[i]) && !IsDelim(d[i]))
            return null;
        return (num, gen, i);
    }

    /// <summary>End of line after the stream keyword: CRLF or LF at <paramref name="pos"/>.</summary>
    private static int? MatchEol(byte[] d, int pos, int end)
    {
        // Returns the index of the first stream data byte. Only CRLF or a bare LF is accepted, so
        // a lone CR returns null.
        if (pos + 2 <= end && d[pos] == 13 && d[pos + 1] == 10)
            return pos + 2;
        if (pos < end && d[pos] == 10)
            return pos + 1;
        return null;
    }

    /// <summary>Cross-reference subsection header "first count" followed by optional spaces or tabs and CRLF, LF or CR.</summary>
    private static (BigInteger First, BigInteger Count, int End)? MatchSubsection(byte[] d, int pos, int end)
    {
        // First and count must be separated by spaces only, while trailing spaces or tabs may come
        // before the line end. For example, "0 6\r\n" gives First 0, Count 6 and End just after
        // the LF. A null result ends the subsection loop in Table.
        var i = pos;
        for (; i < end && IsDigit(d[i]); i++) { }
        if (i == pos || i - pos > 10)
            return null;
        var first = BigInteger.Parse(L1(d, pos, i));
        if (i >= end || d[i] != 32)
            return null;
        while (i < end && d[i] == 32) i++;
        var cs = i;
        for (; i < end && IsDigit(d[i]); i++) { }
        if (i == cs || i - cs > 10)
            return null;
        var count = BigInteger.Parse(L1(d, cs, i));
        while (i < end && (d[i] == 32 || d[i] == 9)) i++;
        if (i + 2 <= end && d[i] == 13 && d[i + 1] == 10)
            i += 2;
        else if (i < end && (d[i] == 10 || d[i] == 13))
            i++;
        else
            return null;
        return (first, count, i);
    }

    /// <summary>
    /// The caller must make sure start + len is within d; Table checks i + 20 &lt;= d.Length first.
    /// </summary>
    private static bool AllDigits(byte[] d, int start, int len)
    {
        for (var i = start; i < start + len; i++)
        {
            if (!IsDigit(d[i])) return false;
        }
        return true;
    }

    /// <summary>FlateDecode (zlib) with optional PNG predictors. Throws ProfileError on a corrupt stream.</summary>
    internal static byte[] Inflate(byte[] data, object? parms)
    {
        // Empty input is rejected before it reaches the zlib decoder.
        if (data.Length == 0)
            throw new ProfileError("Corrupt FlateDecode stream");
        byte[] raw;
        try
        {
            // Data is decoded as zlib-wrapped deflate, and an InvalidDataException from the
            // decoder is turned into ProfileError below.
            using var s = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress);
            using var o = new MemoryStream();
            var buffer = new byte[81920];
            for (;;)
            {
                var n = s.Read(buffer, 0, buffer.Length);
                if (n == 0)
                    break;
                o.Write(buffer, 0, n);
                // The size check runs after each chunk, so output stops within one 81,920-byte
                // buffer past MaxInflate.
                if (o.Length > MaxInflate)
                    throw new ProfileError("Cross-reference stream too large");
            }
            raw = o.ToArray();
        }
        catch (InvalidDataException)
        {
            throw new ProfileError("Corrupt FlateDecode stream");
        }

        // Without a DecodeParms dictionary the data is returned without predictor processing.
        if (parms is not PdfDict p)
            return raw;
        // Predictor defaults to 1, meaning no prediction. For 10 to 15 (PNG), the first byte of
        // each row selects the filter, so the exact value in that range does not change the
        // decoding.
        var predictor = p.Has("Predictor") ? p.Get("Predictor")! : BigInteger.One;
        if (NumEq(predictor, 1))
            return raw;
        if (!IsInt(predictor) || IntOf(predictor) < 10 || IntOf(predictor) > 15)
            throw new ProfileError("Unsupported cross-reference stream predictor");
        var colors = p.Has("Colors") ? p.Get("Colors")! : BigInteger.One;
        var bpc = p.Has("BitsPerComponent") ? p.Get("BitsPerComponent")! : (BigInteger)8;
        // Only one color and 8 bits per component are allowed, so each pixel is one byte and
        // "left" is simply the previous byte in the row.
        if (!NumEq(colors, 1) || !NumEq(bpc, 8))
            throw new ProfileError("Unsupported cross-reference stream predictor parameters");
        var columns = p.Has("Columns") ? p.Get("Columns")! : BigInteger.One;
        if (!IsInt(columns))
            throw new ProfileError("Malformed predicted cross-reference stream");
        var ncols = IntOf(columns);
        // Each row is one filter-type byte followed by Columns data bytes. With Columns 4, raw
        // must be a multiple of 5: 10 raw bytes give 2 rows and 8 output bytes.
        if (ncols < 1 || ncols > MaxInflate || raw.Length % (ncols + 1) != 0)
            throw new ProfileError("Malformed predicted cross-reference stream");
        // Zero-length raw data passes the modulo check above and is returned as it is.
        if (raw.Length == 0)
            return raw;
        var rowWidth = (int)ncols;
        using var outMs = new MemoryStream();
        // prev starts as all zeros, so in the first row "up" and "upLeft" are 0, as PNG defines.
        var prev = new byte[rowWidth];
        for (var start = 0; start < raw.Length; start += rowWidth + 1)
        {
            var ft = raw[start];
            var row = raw.AsSpan(start + 1, rowWidth).ToArray();
            for (var i = 0; i < rowWidth; i++)
            {
                // row is decoded in place, so row[i - 1] already holds the decoded left byte when
                // byte i is processed.
                var left = i > 0 ? row[i - 1] : 0;
                var up = prev[i];
                var upLeft = i > 0 ? prev[i - 1] : 0;
                switch (ft)
                {
                    // Filter types 0 to 4 are None, Sub, Up, Average and Paeth; any other filter
                    // byte rejects the stream.
                    case 0: break;
                    case 1: row[i] = (byte)(row[i] + left); break;
                    // The byte cast wraps modulo 256: a stored 0x05 over an up byte of 0xFE
                    // decodes to 0x03 (5 + 254 = 259, minus 256).
                    case 2: row[i] = (byte)(row[i] + up); break;
                    // Average uses integer division of left + up, for example left 3 and up 6 add
                    // 4.
                    case 3: row[i] = (byte)(row[i] + ((left + up) / 2)); break;
                    case 4:
                        // Paeth predicts left + up - upLeft and picks the closest neighbour, with
                        // ties going to left, then up, then upLeft.
                        var pe = left + up - upLeft;
                        var pa = Math.Abs(pe - left);
                        var pb = Math.Abs(pe - up);
                        var pc = Math.Abs(pe - upLeft);
                        row[i] = (byte)(row[i] + (pa <= pb && pa <= pc ? left : pb <= pc ? up : upLeft));
                        break;
                    default:
                        throw new ProfileError("Malformed PNG predictor row");
                }
            }
            outMs.Write(row);
            // The decoded row becomes "up" for the next row; row is a fresh array from ToArray
            // each time, so outMs and prev never share a buffer that is later overwritten.
            prev = row;
        }
        return outMs.ToArray();
    }

    /// <summary>
    /// Walks dictionaries and arrays recursively and throws on a Linearized key, an Encrypt key, a
    /// ByteRange key, or a /Type of Sig or DocTimeStamp. Values nested deeper than MaxDepth are not
    /// inspected.
    /// </summary>
    private static void RejectFeatures(object? val, int depth = 0)
    {
        if (depth > MaxDepth)
            return;
        if (val is PdfDict d)
        {
            if (d.Has("Linearized"))
                throw new ProfileError("Linearized PDFs are not supported");
            if (d.Has("Encrypt"))
                throw new ProfileError("Encrypted PDFs are not supported");
            var t = d.Get("Type");
            if (d.Has("ByteRange") || NameIs(t, "Sig") || NameIs(t, "DocTimeStamp"))
                throw new ProfileError("PDFs with existing digital signatures are not supported");
            foreach (var v in d.Values)
                RejectFeatures(v, depth + 1);
        }
        else if (val is List<object> arr)
        {
            foreach (var v in arr)
                RejectFeatures(v, depth + 1);
        }
    }

    /// <summary>Bytes between sections may only be whitespace, comments, or startxref lines.</summary>
    private static bool GapOk(byte[] d, int pos, int end)
    {
        // Accepts whitespace, % comments up to the next CR or LF, and the keyword startxref
        // followed by whitespace and digits. For example, "\nstartxref\n1234\n%%EOF\n" passes, and
        // any other byte makes it return false.
        while (pos < end)
        {
            var b = d[pos];
            if (IsWs(b))
                pos++;
            else if (b == 0x25)
            {
                for (; pos < end && d[pos] is not 13 and not 10; pos++) { }
            }
            else if (B.At(d, pos, "startxref"))
            {
                var i = pos + 9;
                if (i >= end || !IsWs(d[i]))
                    return false;
                while (i < end && IsWs(d[i])) i++;
                var start = i;
                // At most 20 digits are consumed; a further digit is then met by the main loop,
                // which rejects it as an unexpected byte.
                for (; i < end && i - start < 20 && IsDigit(d[i]); i++) { }
                if (i == start)
                    return false;
                pos = i;
            }
            else
                return false;
        }
        return true;
    }

    /// <summary>Strict profile gate: walks the revisions from <paramref name="start"/> and rejects the file if any byte before <paramref name="anchor"/> is not part of a revision, an object it references, or a startxref line.</summary>
    public static void CheckProfile(byte[] content, int anchor, BigInteger start)
    {
        // If deep recursion raises InsufficientExecutionStackException, it is reported with the
        // same nesting message that Parser uses.
        try
        {
            new Walker(content, anchor).Run(start);
        }
        catch (InsufficientExecutionStackException)
        {
            throw new ProfileError("PDF objects nested too deeply");
        }
    }

    /// <summary>
    /// Kind 0 is free, kind 1 is in use with A as byte offset and B as generation, and kind 2 is
    /// compressed with A as the object stream's number and B as the index inside it.
    /// </summary>
    private sealed record Entry(int Kind, BigInteger A, BigInteger B);
    /// <summary>
    /// A cached parse result: End is the offset just after endobj and Stream is the [start, end)
    /// range of raw stream bytes, if any.
    /// </summary>
    private sealed record Obj(BigInteger Num, BigInteger Gen, int End, object Value, (int, int)? Stream);

    /// <summary>
    /// Tokenizes _d but never reads past end, which is exclusive. Walker bounds it at the anchor,
    /// and InspectObjStm builds instances bounded at /First or at the next member offset so that
    /// each parse stays inside its span.
    /// </summary>
    private sealed class Parser(byte[] d, int end)
    {
        private readonly byte[] _d = d;
        private readonly int _end = end;

        /// <summary>
        /// A comment runs up to a CR or LF, and the line end itself is then skipped as whitespace
        /// on the next pass.
        /// </summary>
        public int Skip(int pos)
        {
            while (pos < _end)
            {
                var c = _d[pos];
                if (IsWs(c)) pos++;
                else if (c == 37)
                {
                    var j = pos;
                    for (; j < _end && _d[j] is not 13 and not 10; j++) { }
                    pos = j;
                }
                else break;
            }
            return pos;
        }

        /// <summary>
        /// Checks the bound against _end before comparing bytes, so a keyword cut off by _end does
        /// not match. AtKeyword adds a boundary test: "true]" is a keyword, "trueX" is not.
        /// </summary>
        public bool At(int pos, string s) => pos + s.Length <= _end && B.At(_d, pos, s);

        /// <summary>Keyword at pos followed by whitespace, a delimiter, or the end of the data.</summary>
        private bool AtKeyword(int pos, string kw) =>
            At(pos, kw) && (pos + kw.Length == _end || IsWs(_d[pos + kw.Length]) || IsDelim(_d[pos + kw.Length]));

        /// <summary>PDF object at pos. depth guards recursion.</summary>
        public (object Value, int Next) Value(int pos, int depth = 0)
        {
            // Every nested dictionary, array, key or value adds one level, so objects deeper than
            // MaxDepth are rejected instead of recursing further.
            if (depth > MaxDepth)
                throw new ProfileError("PDF objects nested too deeply");
            var d = _d;
            pos = Skip(pos);
            if (pos >= _end)
                throw new ProfileError("Unexpected end of PDF object");
            // dictionary
            if (At(pos, "<<"))
            {
                // Checked before the single "<" case because both a dictionary and a hex string
                // begin with "<".
                var dict = new PdfDict();
                pos += 2;
                for (;;)
                {
                    pos = Skip(pos);
                    if (At(pos, ">>"))
                        return (dict, pos + 2);
                    // Keys go through Value, so whitespace and comments between entries are
                    // allowed, but a key that is not a name or that repeats throws.
                    var (key, n1) = Value(pos, depth + 1);
                    if (key is not PdfName name)
                        throw new ProfileError("PDF dictionary key is not a name");
                    if (dict.Has(name.Value))
                        throw new ProfileError("Duplicate key in PDF dictionary");
                    var (val, n2) = Value(n1, depth + 1);
                    dict.Set(name.Value, val);
                    pos = n2;
                }
            }
            var ch = d[pos];
            // array
            if (ch == 0x5b)
            {
                var list = new List<object>();
                pos++;
                for (;;)
                {
                    pos = Skip(pos);
                    // A missing "]" ends in the "Unexpected end of PDF object" error when Value
                    // reaches _end.
                    if (pos < _end && d[pos] == 0x5d)
                        return (list, pos + 1);
                    var (item, n) = Value(pos, depth + 1);
                    list.Add(item);
                    pos = n;
                }
            }
            // hex string
            if (ch == 0x3c)
            {
                // Finds the next ">" and allows only hex digits and whitespace before it; an odd
                // digit count is accepted and the contents are discarded.
                var close = B.Find(d, [0x3e], pos + 1, _end);
                if (close < 0)
                    throw new ProfileError("Malformed PDF hex string");
                for (var i = pos + 1; i < close; i++)
                {
                    var b = d[i];
                    if (!IsDigit(b) && b is not (>= 97 and <= 102) and not (>= 65 and <= 70) && !IsWs(b))
                        throw new ProfileError("Malformed PDF hex string");
                }
                return (PdfString.Empty, close + 1);
            }
            // literal string
            if (ch == 0x28)
            {
                // Counts balanced parentheses. A backslash skips the next byte, so escaped
                // parentheses are not counted: "(a(b)c)" goes 1, 2, 1, 0, and "(a\)b)" ends at the
                // final ")".
                var parenDepth = 1;
                pos++;
                while (pos < _end && parenDepth != 0)
                {
                    var c = d[pos++];
                    if (c == 0x5c) pos++;
                    else if (c == 0x28) parenDepth++;
                    else if (c == 0x29) parenDepth--;
                }
                if (parenDepth != 0)
                    throw new ProfileError("Unterminated PDF string");
                return (PdfString.Empty, pos);
            }
            // name
            if (ch == 0x2f)
            {
                // The name runs until whitespace or a delimiter. "#" followed by two hex digits is
                // decoded to one byte, so "/A#20B" becomes "A B"; a "#" without two hex digits is
                // kept as it is.
                var s = pos + 1;
                while (s < _end && !IsWs(d[s]) && !IsDelim(d[s])) s++;
                var buf = new List<byte>();
                for (var i = pos + 1; i < s; i++)
                {
                    if (d[i] == 35 && i + 2 < s && IsHexByte(d[i + 1]) && IsHexByte(d[i + 2]))
                    {
                        buf.Add(Convert.ToByte(L1(d, i + 1, i + 3), 16));
                        i += 2;
                    }
                    else
                        buf.Add(d[i]);
                }
                return (new PdfName(B.Latin1.GetString([.. buf])), s);
            }
            // number, or reference
            var ne = MatchNumber(d, pos, _end);
            // An unsigned integer followed by " gen R" becomes a PdfRef, such as "12 0 R" giving
            // PdfRef(12, 0). Otherwise "12" gives BigInteger 12, "-3" gives BigInteger -3, and
            // "1.5" gives a double.
            if (ne > pos)
            {
                var text = L1(d, pos, ne);
                if (text.All(ch => ch is >= '0' and <= '9'))
                {
                    if (MatchRef(d, ne, _end) is { } r)
                        return (new PdfRef(BigInteger.Parse(text), r.Num), r.Next);
                    return (BigInteger.Parse(text), ne);
                }
                // A signed integer such as "+5" or "-3" is still an integer.
                if (!text.Contains('.'))
                    return (BigInteger.Parse(text, System.Globalization.CultureInfo.InvariantCulture), ne);
                // Only tokens containing a dot reach here, for example "-.5", which gives -0.5.
                return (PyFloat(text), ne);
            }
            // true, false and null must stand alone as keywords; any other unmatched byte sequence
            // throws.
            if (AtKeyword(pos, "true"))
                return (true, pos + 4);
            if (AtKeyword(pos, "false"))
                return (false, pos + 5);
            if (AtKeyword(pos, "null"))
                return (PdfNull.Value, pos + 4);
            throw new ProfileError("Unexpected token in PDF object");
        }
    }

    /// <summary>Walks the cross-reference revisions and resolves the objects they point to.</summary>
    private sealed class Walker
    {
        /// <summary>
        /// _objects maps each byte offset that ObjectAt parsed to its result, including /Length
        /// targets and cross-reference stream objects. Run later reads it to find object streams
        /// and to run the feature checks.
        /// </summary>
        private readonly byte[] _d;
        private readonly int _anchor;
        private readonly Parser _p;
        private readonly Dictionary<int, Obj> _objects = [];

        public Walker(byte[] content, int anchor)
        {
            _d = content;
            _anchor = anchor;
            // The parser is bounded at the anchor, so no object is parsed from bytes at or after
            // it.
            _p = new Parser(content, anchor);
        }

        /// <summary>One "5 1 obj..." object: header followed by whitespace or a delimiter, body up to endobj (plus one optional stream, whose /Length may be indirect and is then resolved against view).</summary>
        public (object Value, int End, (int, int)? Stream) ObjectAt(BigInteger offBig, BigInteger? num, BigInteger? gen, Dictionary<BigInteger, Entry> view, bool resolveLength = true)
        {
            // An offset that was already parsed returns the cached result, but only if the
            // requested number and generation match. Null num or gen skips that match.
            if (offBig > 0 && offBig < _anchor && _objects.TryGetValue((int)offBig, out var o))
            {
                if (num is { } n && o.Num != n || gen is { } g && o.Gen != g)
                    throw new ProfileError("Cross-reference offset points to a different object");
                return (o.Value, o.End, o.Stream);
            }
            var d = _d;
            if (!(offBig > 0 && offBig < _anchor))
                throw new ProfileError("Cross-reference offset outside the PDF or not at an object boundary");
            // The offset may point at whitespace before the header. The byte just before the
            // header must be whitespace, so an offset straight after a previous "endobj" with no
            // separator is rejected.
            var start = (int)offBig;
            while (start < _anchor && IsWs(d[start])) start++;
            if (start >= _anchor || !IsWs(d[start - 1]))
                throw new ProfileError("Cross-reference offset outside the PDF or not at an object boundary");

            if (MatchObjHeader(d, start, _anchor) is not { } header
                || num is { } hn && header.Num != hn
                || gen is { } hg && header.Gen != hg)
                throw new ProfileError("Cross-reference offset does not point to the expected object");
            // The body is parsed from just after "obj" with a fresh depth of 0.
            var (val, pos) = _p.Value(header.End, 0);
            pos = _p.Skip(pos);
            (int, int)? streamData = null;
            // The stream keyword is followed by CRLF or LF; stream data starts right after that
            // line end.
            if (B.At(d, pos, "stream"))
            {
                if (val is not PdfDict dict)
                    throw new ProfileError("PDF stream without a dictionary");
                var eol = MatchEol(d, pos + 6, _anchor);
                if (eol is not { } e)
                    throw new ProfileError("Malformed PDF stream keyword");
                var len = dict.Get("Length");
                // An indirect /Length is looked up in view and must be an in-use entry. The nested
                // call passes resolveLength false, so a /Length object cannot trigger further
                // resolution.
                if (len is PdfRef lengthRef && resolveLength)
                {
                    if (!view.TryGetValue(lengthRef.Num, out var ent) || ent.Kind != 1)
                        throw new ProfileError("PDF stream /Length refers to a missing object");
                    len = ObjectAt(ent.A, lengthRef.Num, ent.B, view, resolveLength: false).Value;
                }
                // A real or negative /Length is rejected.
                if (len is not BigInteger lb || lb < 0)
                    throw new ProfileError("PDF stream /Length must be a non-negative integer");
                // With the keyword at 200 and CRLF after it, e is 208, and /Length 10 gives data
                // 208..218. Only whitespace may follow before endstream.
                var streamEnd = e + lb;
                if (streamEnd > _anchor)
                    throw new ProfileError("PDF stream extends past the end of the file");
                pos = (int)streamEnd;
                streamData = (e, pos);
                while (pos < _anchor && IsWs(d[pos])) pos++;
                if (!_p.At(pos, "endstream"))
                    throw new ProfileError("PDF stream /Length does not end at endstream");
                // Whitespace and comments may come between endstream and endobj.
                pos = _p.Skip(pos + 9);
            }
            if (!_p.At(pos, "endobj"))
                throw new ProfileError("PDF object does not end with endobj");
            var end = pos + 6;
            // The cache key is the offset as given, not the whitespace-adjusted header position,
            // so later lookups with the same xref offset hit it.
            _objects[(int)offBig] = new Obj(header.Num, header.Gen, end, val, streamData);
            return (val, end, streamData);
        }

        /// <summary>Cross-reference table: sections of "first count" then 20-byte entries, then a trailer dict.</summary>
        public (Dictionary<BigInteger, Entry>, PdfDict, int) Table(int off)
        {
            var d = _d;
            // Run has already checked that "xref" starts at off, so parsing begins at the byte
            // just after the keyword.
            var i = off + 4;
            var table = new Dictionary<BigInteger, Entry>();
            if (i >= d.Length || !IsWs(d[i]))
                throw new ProfileError("Malformed xref keyword");
            while (i < _anchor && IsWs(d[i])) i++;
            for (;;)
            {
                // Subsections are read until no header matches, and then the trailer keyword must
                // follow.
                if (MatchSubsection(d, i, _anchor) is not { } sh)
                    break;
                i = sh.End;
                // For example, a "0 3" header needs 60 entry bytes before the anchor, and the
                // running entry count must stay within MaxEntries.
                if (table.Count + sh.Count > MaxEntries || i + sh.Count * 20 > _anchor)
                    throw new ProfileError("Cross-reference table too large");
                for (var k = 0; k < (int)sh.Count; k++)
                {
                    // Each entry is 20 bytes: a 10-digit offset, a space, a 5-digit generation, a
                    // space, a type byte with one of two accepted values, and a two-byte line end
                    // of space-CR, space-LF or CRLF.
                    var wellFormed = i + 20 <= d.Length && AllDigits(d, i, 10) && d[i + 10] == 32
                        && AllDigits(d, i + 11, 5) && d[i + 16] == 32
                        && (d[i + 17] == 0x6e || d[i + 17] == 0x66)
                        && (d[i + 18] == 32 && (d[i + 19] == 13 || d[i + 19] == 10)
                            || d[i + 18] == 13 && d[i + 19] == 10);
                    // An object number repeated across the subsections of one table is rejected.
                    if (!wellFormed || table.ContainsKey(sh.First + k))
                        throw new ProfileError("Malformed cross-reference entry");
                    // Byte value 0x6e gives an in-use entry with the parsed offset and generation;
                    // the other accepted value gives a free Entry(0, 0, 0).
                    table[sh.First + k] = d[i + 17] == 0x6e
                        ? new Entry(1, BigInteger.Parse(L1(d, i, i + 10)), BigInteger.Parse(L1(d, i + 11, i + 16)))
                        : new Entry(0, 0, 0);
                    i += 20;
                }
            }
            while (i < _anchor && IsWs(d[i])) i++;
            if (!B.At(d, i, "trailer"))
                throw new ProfileError("Cross-reference table must be followed by a trailer");
            var (val, next) = _p.Value(i + 7, 0);
            if (val is not PdfDict tr)
                throw new ProfileError("PDF trailer is not a dictionary");
            // next is the offset just after the trailer dictionary, which Run records as the end
            // of this section.
            return (table, tr, next);
        }

        /// <summary>Cross-reference stream: optionally FlateDecoded rows laid out per the /W field widths and /Index ranges.</summary>
        public (Dictionary<BigInteger, Entry>, PdfDict, int) Stream(int off)
        {
            var j = off;
            while (j < _anchor && IsWs(_d[j])) j++;
            if (MatchObjHeader(_d, j, _anchor) is null)
                throw new ProfileError("startxref does not point to a cross-reference section");
            // The stream is read with an empty view and resolveLength false, so a cross-reference
            // stream's /Length must be a direct integer.
            var (val, n, streamData) = ObjectAt(off, null, null, [], resolveLength: false);
            if (streamData is not { } sd || val is not PdfDict hd || !NameIs(hd.Get("Type"), "XRef"))
                throw new ProfileError("startxref does not point to a cross-reference stream");
            // The stream bytes are copied so that decoding works on its own array.
            byte[] data = [.. _d[sd.Item1..sd.Item2]];
            // A one-element filter or DecodeParms array is unwrapped; a longer filter array is not
            // a name and is rejected as unsupported.
            object? filter = hd.Has("Filter") ? hd.Get("Filter") : null;
            if (filter is List<object> l && l.Count == 1)
                filter = l[0];
            object? dp = hd.Get("DecodeParms");
            if (dp is List<object> dl && dl.Count == 1)
                dp = dl[0];
            if (NameIs(filter, "FlateDecode"))
                data = Inflate(data, dp);
            else if (filter is not null and not PdfNull)
                throw new ProfileError("Unsupported cross-reference stream filter");
            var wv = hd.Get("W");
            var sv = hd.Get("Size");
            // /W needs three widths from 0 to 8 bytes and /Size must be an integer.
            if (wv is not List<object> w || w.Count != 3 || !w.All(v => IsInt(v) && IntOf(v) >= 0 && IntOf(v) <= 8) || !IsInt(sv))
                throw new ProfileError("Malformed cross-reference stream /W or /Size");
            // Without /Index, the single range [0, Size] is used.
            object? iv = hd.Has("Index") ? hd.Get("Index") : new List<object> { BigInteger.Zero, sv! };
            if (iv is not List<object> idx || idx.Count % 2 != 0 || !idx.All(v => IsInt(v) && IntOf(v) >= 0))
                throw new ProfileError("Malformed cross-reference stream /Index");
            var widths = w.Select(x => (int)IntOf(x)).ToArray();
            var rowLen = widths.Sum();
            BigInteger entryCount = 0;
            for (var k = 1; k < idx.Count; k += 2) entryCount += IntOf(idx[k]);
            // Decoded length must equal row length times total entries exactly. For example, W [1
            // 2 1] and Index [0 5] need 4 × 5 = 20 bytes.
            if (rowLen == 0 || entryCount > MaxEntries ||
                data.Length != rowLen * entryCount)
                throw new ProfileError("Cross-reference stream length does not match /W and /Index");
            var table = new Dictionary<BigInteger, Entry>();
            var at = 0;
            // Reads width bytes big-endian and moves at forward; bytes 01 02 03 with width 3 give
            // 66051. Width 0 yields the default: type 1, other fields 0.
            BigInteger Field(int width, int dflt)
            {
                if (width == 0)
                    return dflt;
                BigInteger v = 0;
                for (var x = 0; x < width; x++)
                    v = (v << 8) | data[at + x];
                at += width;
                return v;
            }
            for (var k = 0; k + 1 < idx.Count; k += 2)
            {
                var first = IntOf(idx[k]);
                for (var cnt = 0L; cnt < (long)IntOf(idx[k + 1]); cnt++)
                {
                    var key = first + cnt;
                    var ty = Field(widths[0], 1);
                    var a1 = Field(widths[1], 0);
                    var a2 = Field(widths[2], 0);
                    // Types above 2 are rejected, and so is the same object number appearing in
                    // two /Index ranges.
                    if (table.ContainsKey(key) || ty > 2)
                        throw new ProfileError("Malformed cross-reference stream entry");
                    table[key] = new Entry((int)ty, a1, a2);
                }
            }
            // n is the offset after endobj and serves as the section end for the gap sweep.
            return (table, hd, n);
        }

        /// <summary>Follows the startxref and /Prev chain (bounded, no loops), loads every in-use object, checks object streams, then verifies that no unaccounted bytes remain.</summary>
        public void Run(BigInteger start)
        {
            // Revisions are stored newest first, starting from the startxref offset.
            var revisions = new List<(int Off, int SectionEnd, Dictionary<BigInteger, Entry> Table, PdfDict Trailer)>();
            var seen = new HashSet<BigInteger>();
            var cur = start;
            for (;;)
            {
                // Each offset is visited once, at most 64 revisions are followed, and each offset
                // must lie strictly between 0 and the anchor.
                if (seen.Contains(cur) || revisions.Count >= MaxRevisions || cur is { Sign: <= 0 } || cur >= _anchor)
                    throw new ProfileError("Invalid or looping /Prev cross-reference chain");
                seen.Add(cur);
                var off = (int)cur;
                Dictionary<BigInteger, Entry> table;
                PdfDict tr;
                int nextPos;
                // A section beginning with the xref keyword is a classic table; anything else must
                // be a cross-reference stream object.
                if (!B.At(_d, off, "xref"))
                    (table, tr, nextPos) = Stream(off);
                else
                    (table, tr, nextPos) = Table(off);
                if (tr.Has("XRefStm"))
                    throw new ProfileError("Hybrid-reference PDFs are not supported");
                if (tr.Has("Encrypt"))
                    throw new ProfileError("Encrypted PDFs are not supported");
                var size = tr.Get("Size");
                // A missing or non-integer /Size fails here, and every object number in the
                // section must be below /Size.
                if (!IsInt(size!) || table.Keys.Any(num => num >= IntOf(size!)))
                    throw new ProfileError("Cross-reference entries exceed the trailer /Size");
                revisions.Add((off, nextPos, table, tr));
                var prev = tr.Get("Prev");
                if (prev is null or PdfNull)
                    break;
                if (!IsInt(prev))
                    throw new ProfileError("Malformed /Prev");
                cur = IntOf(prev);
            }
            // offsets maps the start of each structure to its end, sections first; the final gap
            // sweep walks these spans.
            var offsets = new Dictionary<int, int>();
            foreach (var rev in revisions)
                offsets[rev.Off] = rev.SectionEnd;
            var view = new Dictionary<BigInteger, Entry>();
            // The view is built from the oldest revision to the newest, with newer entries
            // overriding older ones. Each revision gets a fresh copy, so its objects resolve
            // indirect /Length against the state as of that revision.
            for (var i = revisions.Count - 1; i >= 0; i--)
            {
                var tbl = revisions[i].Table;
                view = new Dictionary<BigInteger, Entry>(view); // older -> new
                foreach (var (k, v) in tbl)
                    view[k] = v;
                foreach (var (num, entry) in tbl)
                {
                    var (kind, a, _) = entry;
                    // Object 0 is skipped even if it is marked in use.
                    if (kind == 1 && num != 0)
                    {
                        var end = ObjectAt(a, num, entry.B, view).End;
                        var off = (int)a;
                        // An offset reached twice must give the same end; for example, an object
                        // offset that equals a section offset but ends elsewhere is reported as
                        // overlap.
                        if (!offsets.TryGetValue(off, out var existing))
                            offsets[off] = existing = end;
                        if (existing != end)
                            throw new ProfileError("Overlapping PDF structures");
                    }
                }
            }

            // Check object streams and their /N and /First headers, then match every compressed entry to its object stream member.
            var objstmMembers = new Dictionary<int, List<BigInteger>>();
            // Object streams are searched among all cached objects, including those that only
            // older revisions reference.
            long totalInflated = 0;
            foreach (var (off, o) in _objects)
            {
                if (o.Value is PdfDict hd && NameIs(hd.Get("Type"), "ObjStm"))
                    objstmMembers[off] = InspectObjStm(o, hd, ref totalInflated);
            }
            // Only compressed entries in the final view are checked: the stream number must be an
            // in-use object that was parsed as an ObjStm, and index B must hold this same object
            // number.
            foreach (var (num, entry) in view)
            {
                if (entry.Kind == 2)
                {
                    if (!view.TryGetValue(entry.A, out var stm) || stm.Kind != 1)
                        throw new ProfileError("Compressed object refers to a missing object stream");
                    if (stm.A is not { Sign: > 0 } sref || sref >= _anchor || !_objects.ContainsKey((int)sref))
                        throw new ProfileError("Compressed object refers to a missing object stream");
                    if (!objstmMembers.TryGetValue((int)sref, out var members))
                        throw new ProfileError("Compressed object refers to a non-object-stream");
                    if (entry.B < 0 || entry.B >= members.Count || members[(int)entry.B] != num)
                        throw new ProfileError("Compressed object index does not match object stream");
                }
            }

            // The newest trailer's /Root must refer to an in-use object.
            if (revisions[0].Trailer.Get("Root") is not PdfRef root || !view.TryGetValue(root.Num, out var rootEntry) || rootEntry.Kind == 0)
                throw new ProfileError("PDF /Root is missing or not in use");
            // Every parsed object is checked for unsupported features.
            foreach (var o in _objects.Values)
                RejectFeatures(o.Value);
            // Spans are walked in start order from offset 0, so the bytes before the first object,
            // such as a header line starting with %, must pass GapOk as comments.
            var n = 0;
            foreach (var (off, end) in offsets.OrderBy(k => k.Key))
            {
                // A span that starts before the previous span's end counts as overlap.
                if (off < n || !GapOk(_d, n, off))
                    throw new ProfileError("PDF contains overlapping or unreferenced data");
                n = end;
            }
            // Bytes after the last span up to the anchor must also be only whitespace, comments or
            // startxref lines.
            if (!GapOk(_d, n, _anchor))
                throw new ProfileError("PDF contains unreferenced data after the last revision");
        }

        /// <summary>
        /// Decodes an object stream, reads its N pairs of object number and relative offset, checks
        /// that the bytes between header and members are only whitespace or comments, and parses
        /// each member inside its own span. The returned list maps index to object number for Run's
        /// compressed-entry check.
        /// </summary>
        private List<BigInteger> InspectObjStm(Obj obj, PdfDict hd, ref long totalInflated)
        {
            var streamData = obj.Stream
                ?? throw new ProfileError("Object stream without stream data");
            if (hd.Has("Extends"))
                throw new ProfileError("Extended object streams are not supported");
            // The range slice copies the stream bytes, so decoding does not touch the file buffer.
            byte[] data = _d[streamData.Item1..streamData.Item2];
            object? filter = hd.Has("Filter") ? hd.Get("Filter") : null;
            if (filter is List<object> l && l.Count == 1)
                filter = l[0];
            object? dp = hd.Get("DecodeParms");
            if (dp is List<object> dl && dl.Count == 1)
                dp = dl[0];
            if (NameIs(filter, "FlateDecode"))
                data = Inflate(data, dp);
            else if (filter is not null and not PdfNull)
                throw new ProfileError("Unsupported object stream filter");
            // The running total is shared across all object streams of the file, not kept per
            // stream.
            totalInflated += data.Length;
            if (totalInflated > MaxInflate)
                throw new ProfileError("Object stream too large");
            // /N must be a non-negative integer within MaxEntries, and /First must not exceed the
            // decoded length.
            if (hd.Get("N") is not BigInteger { Sign: >= 0 } bn || bn > MaxEntries)
                throw new ProfileError("Malformed object stream /N");
            if (hd.Get("First") is not BigInteger { Sign: >= 0 } bf || bf > data.Length)
                throw new ProfileError("Malformed object stream /First");
            var n = (int)bn;
            var first = (int)bf;
            // Bounding the header parser at First keeps the number and offset pairs from being
            // read out of member data.
            var p = new Parser(data, first);
            var pos = 0;
            var members = new List<(BigInteger Num, int Offset)>();
            var seenNums = new HashSet<BigInteger>();
            var prevOff = -1;
            for (var i = 0; i < n; i++)
            {
                var (num, afterNum) = p.Value(pos);
                var (off, afterOff) = p.Value(afterNum);
                // Object numbers must be positive and offsets non-negative; offsets count from
                // First, so offset 0 is data[First].
                if (num is not BigInteger { Sign: > 0 } pNum || off is not BigInteger { Sign: >= 0 } pOff)
                    throw new ProfileError("Malformed object stream header");
                var obji = first + pOff;
                if (obji >= data.Length)
                    throw new ProfileError("Object stream entry offset out of bounds");
                var oi = (int)pOff;
                // Offsets must strictly increase, so member k's span ends where member k + 1
                // begins.
                if (oi <= prevOff)
                    throw new ProfileError("Object stream offsets must be strictly increasing");
                if (!seenNums.Add(pNum))
                    throw new ProfileError("Duplicate object number in object stream");
                prevOff = oi;
                members.Add((pNum, (int)obji));
                pos = afterOff;
            }
            // After the N pairs, only whitespace or comments may fill the space up to First.
            var headerEnd = new Parser(data, first).Skip(pos);
            if (headerEnd != first)
                throw new ProfileError("Unexpected trailing data in object stream header");
            if (n == 0)
            {
                // With /N 0, everything after First must be whitespace or comments.
                if (new Parser(data, data.Length).Skip(first) != data.Length)
                    throw new ProfileError("Unexpected data in empty object stream");
            }
            else
            {
                if (members[0].Offset > first)
                {
                    // Bytes between First and the first member's offset may only be whitespace or
                    // comments.
                    var firstEnd = new Parser(data, members[0].Offset).Skip(first);
                    if (firstEnd != members[0].Offset)
                        throw new ProfileError("Unexpected data before first object in object stream");
                }
                for (var k = 0; k < n; k++)
                {
                    var startObj = members[k].Offset;
                    // The last member runs to the end of the data. With First 10 and offsets 0 and
                    // 7, member 0 occupies bytes 10..17 and member 1 occupies 17 to the end.
                    var endObj = k + 1 < n ? members[k + 1].Offset : data.Length;
                    var mp = new Parser(data, endObj);
                    var (v, after) = mp.Value(startObj, 0);
                    // Each member must consume its whole span, apart from trailing whitespace or
                    // comments.
                    if (mp.Skip(after) != endObj)
                        throw new ProfileError("Unexpected trailing data in object stream object");
                    // Members may not themselves be object streams or cross-reference streams, and
                    // each member gets the same feature checks as top-level objects.
                    if (v is PdfDict od && (NameIs(od.Get("Type"), "ObjStm") || NameIs(od.Get("Type"), "XRef")))
                        throw new ProfileError("Nested object or cross-reference stream in object stream");
                    RejectFeatures(v);
                }
            }
            return [.. members.Select(p => p.Num)];
        }
    }
}
