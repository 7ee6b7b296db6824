/*
 * Embeds and extracts one ALTEVIO payload in twelve binary containers and four text formats. Each
 * format has a Binding whose Split removes the block and returns the remaining content plus the
 * payload, and whose Insert puts a payload back into content at one fixed position. Detect chooses
 * a binding from magic bytes, block markers, the file-name suffix and content sniffing. Extract
 * splits the file, re-inserts the payload and demands a byte-identical result, so a block anywhere
 * but its canonical place is refused. SignEmbedded hashes the extracted content, appends a new
 * signed line to any existing payload, then Rewrite inserts it and re-extracts to prove the round
 * trip.
 */
namespace Altevio;

using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Format bindings that embed one ALTEVIO line in a supported source file.  PNG, JPEG,
/// WebP, GIF, PDF, MOV, MP4, WebM, MP3, DOCX, XLSX and PPTX use binary containers
/// and the four text containers described in the ALTEVIO format specification.  Each
/// binding's insert is the exact inverse of its split.
/// </summary>
internal static class Embed
{
    /// <summary>
    /// Assigned in the static constructor from the binary bindings followed by HTML, JavaScript,
    /// CSS and JSON. Static field initializers run before the constructor body, so every binding it
    /// copies already exists.
    /// </summary>
    public static readonly Binding[] Bindings;
    /// <summary>
    /// Quoted in the error SignEmbedded raises when Detect finds no binding for the input.
    /// </summary>
    public const string SupportedFormatsText = "PNG, JPEG, WebP, GIF, PDF, MOV, MP4, WebM, MP3, DOCX, XLSX, PPTX, HTML, JavaScript, CSS and JSON";

    /// <summary>
    /// A single line-feed byte. It terminates every payload line that the text-line codecs rebuild
    /// and that SignEmbedded appends.
    /// </summary>
    private static readonly byte[] LF = [10];
    /// <summary>
    /// Lookup table for the reflected CRC-32 that PNG chunks carry. Each entry is its index pushed
    /// through eight shift-and-xor steps, so Crc32 can then consume a whole byte per lookup.
    /// </summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(static n =>
    {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++)
            c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    // ---- PNG ----------------------------------------------------------------

    private static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];
    /// <summary>
    /// Chunk type of the ALTEVIO PNG chunk. It is also the binding's Hint: Extract looks for these
    /// bytes when deciding whether a parse failure hides a damaged block.
    /// </summary>
    private static readonly byte[] PngChunk = B.A("alVo");

    // ---- JPEG ---------------------------------------------------------------

    // ALTEVIO is carried in APP15 segments tagged "ALTEVIO\0", each with a sequence
    // number and a segment count, placed at the end of the leading APPn segments.
    private static readonly byte[] JpegId = B.A("ALTEVIO\0");
    // A segment length counts itself (2), the ID and the sequence/count bytes (2), at most 65535.
    private static readonly int JpegChunk = 65535 - 2 - JpegId.Length - 2;

    /// <summary>
    /// Standard CRC-32 over d[start..start+len). The register starts at all ones, takes one table
    /// step per byte and is inverted at the end.
    /// </summary>
    private static uint Crc32(byte[] d, int start, int len)
    {
        uint c = uint.MaxValue;
        for (int i = start; i < start + len; i++)
            c = CrcTable[(int)((c ^ d[i]) & 0xFF)] ^ (c >> 8);
        return c ^ uint.MaxValue;
    }

    /// <summary>
    /// Shorthand for the exception that means "this file lies outside the supported structure".
    /// Extract treats it differently from AltevioEmbedException, which marks a defective ALTEVIO
    /// block.
    /// </summary>
    private static AltevioUnsupportedContainerException UC(string m, Exception inner = null)
        => new AltevioUnsupportedContainerException(m, inner);

    // Chunks are recorded as (type, headStart, end) where the chunk spans
    // d[headStart..end).  Every chunk is structurally validated on the way.
    private static List<(string Type, int Start, int End)> PngChunks(byte[] d)
    {
        if (!B.At(d, 0, PngSignature)) throw UC("Not a PNG file");
        int pos = PngSignature.Length;
        var chunks = new List<(string Type, int Start, int End)>();
        while (true)
        {
            // Even an empty chunk needs 12 bytes: 4 for the length, 4 for the type and 4 for the
            // CRC. A shorter remainder means the file ended mid-chunk.
            if (pos + 12 > d.Length) throw UC("Truncated PNG chunk");
            long len = B.Be32(d, pos);
            long end = pos + 12 + len;
            string type = B.Latin1.GetString(d, pos + 4, 4);
            // The length is read as unsigned 32-bit, so it is bounded before the cast to int.
            // Types must be four ASCII letters.
            if (len > int.MaxValue || end > d.Length || !type.All(char.IsAsciiLetter))
                throw UC("Malformed PNG chunk");
            int stop = (int)end;
            // The CRC covers the type and data but not the length field. That span runs from pos+4
            // up to the CRC itself at stop−4.
            if (Crc32(d, pos + 4, stop - 4 - (pos + 4)) != B.Be32(d, stop - 4))
                throw UC("PNG chunk CRC mismatch");
            chunks.Add((type, pos, stop));
            pos = stop;
            // Parsing stops at IEND. If any bytes follow it, pos falls short of d.Length and the
            // check below rejects the file.
            if (type == "IEND") break;
        }
        if (chunks[0].Type != "IHDR" || pos != d.Length)
            throw UC("PNG must start with IHDR and end with IEND");
        return chunks;
    }

    private static (byte[] Content, byte[] Payload) PngSplit(byte[] d)
    {
        // More than one ALTEVIO chunk is a block defect, not a container problem, so it throws
        // AltevioEmbedException rather than UC.
        var found = PngChunks(d).Where(static c => c.Type == "alVo").ToList();
        if (found.Count == 0) return (d, null);
        if (found.Count > 1) throw new AltevioEmbedException("Multiple ALTEVIO chunks in PNG");
        var (_, s, e) = found[0];
        // The content drops the whole chunk span. The payload is the data between the 8-byte
        // length-and-type head and the 4-byte CRC.
        return (B.Cat(d[..s], d[e..]), d[(s + 8)..(e - 4)]);
    }

    private static byte[] PngInsert(byte[] content, byte[] payload)
    {
        // PngChunks guarantees the final chunk is IEND. Inserting at its start therefore places
        // the ALTEVIO chunk directly before IEND, which is the span PngSplit later removes.
        var chunks = PngChunks(content);
        if (chunks.Any(static c => c.Type == "alVo")) throw UC("PNG already contains an ALTEVIO chunk");
        byte[] body = B.Cat(PngChunk, payload);
        // The chunk is built as a big-endian length, then type plus payload, then the CRC over
        // type plus payload, matching the layout PngChunks verifies.
        byte[] block = B.Cat(B.ToBe32(payload.Length), body, B.ToBe32(Crc32(body, 0, body.Length)));
        int at = chunks[^1].Start;
        return B.Cat(content[..at], block, content[at..]);
    }

    // Returns every marker segment up to and including the first SOS as
    // (marker, headStart, end) where the segment spans d[headStart..end).
    private static List<(int Marker, int Start, int End)> JpegSegments(byte[] d)
    {
        if (!B.At(d, 0, [0xFF, 0xD8])) throw UC("Not a JPEG file");
        int i = 2;
        var segments = new List<(int, int, int)>();
        while (true)
        {
            // Four bytes are needed: the 0xFF marker prefix, the marker code and the two-byte
            // length. Fill bytes or data at this point break the parse.
            if (i + 4 > d.Length || d[i] != 0xFF) throw UC("Malformed JPEG header");
            int marker = d[i + 1];
            // Markers 0x00, 0x01, 0xFF and 0xD0–0xD9 are standalone markers or fill and carry no
            // length field. Meeting one before the first scan is refused instead of being misread
            // as a sized segment.
            if (marker <= 0x01 || marker == 0xFF || (marker >= 0xD0 && marker <= 0xD9))
                throw UC("Unexpected JPEG marker before the first scan");
            int len = B.Be16(d, i + 2);
            int end = i + 2 + len;
            if (len < 2 || end > d.Length) throw UC("Truncated JPEG segment");
            segments.Add((marker, i, end));
            // Parsing stops at SOS (0xDA), so entropy-coded data is never examined. The SOS
            // segment is always the last list entry.
            if (marker == 0xDA) break;
            i = end;
        }
        return segments;
    }

    private static bool IsAppN(int marker) => marker >= 0xE0 && marker <= 0xEF;

    /// <summary>
    /// Matches an APP15 segment whose body, after the two marker bytes and the two length bytes,
    /// begins with the 8-byte ID. The length check keeps the ID comparison inside the segment.
    /// </summary>
    private static bool IsJpegBlock(byte[] d, (int Marker, int Start, int End) s)
        => s.Marker == 0xEF && s.End - s.Start - 4 >= JpegId.Length &&
            B.At(d, s.Start + 4, JpegId);

    private static (byte[] Content, byte[] Payload) JpegSplit(byte[] d)
    {
        var segments = JpegSegments(d);
        int first = -1, last = -1;
        for (int i = 0; i < segments.Count; i++)
            if (IsJpegBlock(d, segments[i]))
            {
                // Records the indices of the first and last matching segments. The loop below then
                // requires every segment between them to be a block too.
                first = first < 0 ? i : first;
                last = i;
            }
        if (first < 0) return (d, null);
        int count = last - first + 1;
        using var payload = new MemoryStream();
        for (int k = 0; k < count; k++)
        {
            var s = segments[first + k];
            if (!IsJpegBlock(d, s)) throw new AltevioEmbedException("ALTEVIO segments in JPEG are not adjacent");
            byte[] body = d[(s.Start + 4)..s.End];
            if (body.Length < JpegId.Length + 3) throw new AltevioEmbedException("Truncated ALTEVIO segment in JPEG");
            // The count is stored in one byte, so it must equal the number of segments between
            // first and last. A run of 256 or more segments can never pass.
            if (body[JpegId.Length + 1] != count) throw new AltevioEmbedException("ALTEVIO segment count mismatch in JPEG");
            // Sequence numbers start at 1. For example, segment k = 0 of a three-segment run must
            // carry bytes 1 and 3.
            if (body[JpegId.Length] != k + 1) throw new AltevioEmbedException("ALTEVIO segments in JPEG are out of sequence");
            var chunk = body.AsSpan(JpegId.Length + 2);
            if (k < count - 1 && chunk.Length != JpegChunk)
                throw new AltevioEmbedException("Short non-final ALTEVIO segment in JPEG");
            payload.Write(chunk);
        }
        // Every segment before the block must be APPn, and the segment after it must not be. The
        // last+1 index always exists, because a block needs marker 0xEF, so the block is never the
        // final SOS entry.
        if (segments.Take(first).Any(static s => !IsAppN(s.Marker)) || IsAppN(segments[last + 1].Marker))
            throw new AltevioEmbedException("ALTEVIO segments in JPEG are not at the end of the leading APPn segments");
        // The content is the file with the whole run of block segments cut out. The payload is
        // their chunks concatenated in sequence order.
        return (B.Cat(d[..segments[first].Start], d[segments[last].End..]), payload.ToArray());
    }

    private static byte[] JpegInsert(byte[] content, byte[] payload)
    {
        var segments = JpegSegments(content);
        if (segments.Any(s => IsJpegBlock(content, s))) throw UC("JPEG already contains an ALTEVIO segment");
        // Ceiling division. A 70000-byte payload gives (70000 + 65522) / 65523 = 2 segments of
        // 65523 and 4477 bytes. An empty payload gives 0 and is refused.
        int count = (payload.Length + JpegChunk - 1) / JpegChunk;
        if (count > 255 || count == 0) throw UC("JPEG ALTEVIO payload must be 1 to 255 segments");
        // The block goes before the first non-APPn segment, which always exists because SOS ends
        // the list. This is exactly the place JpegSplit demands.
        int at = segments.First(s => !IsAppN(s.Marker)).Start;
        using var block = new MemoryStream();
        for (int k = 0; k < count; k++)
        {
            var chunk = payload.AsSpan(k * JpegChunk, Math.Min(JpegChunk, payload.Length - k * JpegChunk));
            block.Write([0xFF, 0xEF]);
            // The length field counts itself, the ID, the sequence and count bytes, and the chunk.
            // A full chunk gives 2 + 8 + 2 + 65523 = 65535.
            block.Write(B.ToBe16(2 + JpegId.Length + 2 + chunk.Length));
            block.Write(JpegId);
            block.Write([(byte)(k + 1), (byte)count]);
            block.Write(chunk);
        }
        return B.Cat(content[..at], block.ToArray(), content[at..]);
    }

    // ---- WebP ---------------------------------------------------------------

    // A WebP simple-file-format image is RIFF 'WEBP' followed by chunks whose
    // payloads are padded to an even length; an odd-length payload carries one
    // zero pad byte that the RIFF size also counts.  Chunk order, VP8X-flag
    // constraints and ALPH/ANMF structure are carried through verbatim.  The
    // appended 'ALTV' chunk is seen by every conforming WebP reader as an unknown
    // chunk type and must be ignored.
    private static readonly byte[] WebpChunk = B.A("ALTV");

    private static List<(string Type, int Start, int End, int Len)> WebpChunks(byte[] d)
    {
        // Twelve bytes hold the RIFF tag, the 32-bit size and the form type that every later step
        // reads.
        if (d.Length < 12 || !B.At(d, 0, "RIFF") || !B.Eq(d, 8, 12, B.A("WEBP"))) throw UC("Not a WebP file");
        long riff = B.Le32(d, 4);
        // The RIFF size covers everything after its own 8-byte header. It must describe the file
        // exactly, so appended or missing bytes are refused.
        if (riff < 4 || 8 + riff != d.Length) throw UC("Malformed WebP RIFF size");
        int pos = 12;
        var chunks = new List<(string Type, int Start, int End, int Len)>();
        while (pos < d.Length)
        {
            if (pos + 8 > d.Length) throw UC("Truncated WebP chunk");
            // FourCC bytes must be printable ASCII (32–126), which keeps random data from passing
            // as a chunk header.
            if (Enumerable.Range(pos, 4).Any(k => d[k] < 32 || d[k] > 126))
                throw UC("Malformed WebP chunk FourCC");
            string type = B.Latin1.GetString(d, pos, 4);
            long len = B.Le32(d, pos + 4);
            // Odd payloads carry one pad byte. For example, len 5 gives end = pos + 8 + 5 + 1 =
            // pos + 14.
            long end = pos + 8 + len + (len & 1);
            if (end > d.Length) throw UC("Truncated WebP chunk payload");
            // The pad byte must be zero, so WebpInsert's zero pad and WebpSplit's removal stay
            // exact inverses.
            if ((len & 1) != 0 && d[pos + 8 + (int)len] != 0) throw UC("Non-zero padding byte in WebP chunk");
            chunks.Add((type, pos, (int)end, (int)len));
            pos = (int)end;
        }
        // The first chunk must be an image chunk. This also refuses a file holding only RIFF
        // headers.
        if (chunks.Count == 0 || chunks[0].Type is not ("VP8 " or "VP8L" or "VP8X"))
            throw UC("WebP must start with a VP8, VP8L or VP8X chunk");
        return chunks;
    }

    private static (byte[] Content, byte[] Payload) WebpSplit(byte[] d)
    {
        var found = WebpChunks(d).Where(c => c.Type == "ALTV").ToList();
        if (found.Count == 0) return (d, null);
        if (found.Count > 1) throw new AltevioEmbedException("Multiple ALTEVIO chunks in WebP");
        var (_, s, e, len) = found[0];
        // The new RIFF size subtracts the whole chunk span, including its 8-byte header and any
        // pad byte.
        long size = B.Le32(d, 4) - (e - s);
        // The payload is sliced by the declared length, so the pad byte is not part of it.
        return (B.Cat(B.A("RIFF"), B.ToLe32(size), d[8..s], d[e..]), d[(s + 8)..(s + 8 + len)]);
    }

    private static byte[] WebpInsert(byte[] content, byte[] payload)
    {
        if (WebpChunks(content).Any(c => c.Type == "ALTV")) throw UC("WebP already contains an ALTEVIO chunk");
        // A zero pad byte makes odd payloads even, matching the rule WebpChunks enforces.
        byte[] pad = (payload.Length & 1) != 0 ? new byte[1] : [];
        byte[] block = B.Cat(WebpChunk, B.ToLe32(payload.Length), payload, pad);
        // The RIFF size grows by the whole appended chunk. It must still fit the unsigned 32-bit
        // field.
        long riff = B.Le32(content, 4) + block.Length;
        if (riff > uint.MaxValue) throw UC("WebP file exceeds 4 GiB RIFF limit");
        // The chunk is appended at the very end of the file. WebpSplit finds it anywhere, but
        // Extract's round trip only accepts a file whose chunk is last.
        return B.Cat(B.A("RIFF"), B.ToLe32(riff), content[8..], block);
    }

    // ---- GIF ----------------------------------------------------------------

    // The GIF Application Extension labelled "ALTEVIO 1.0": eight identifier
    // bytes followed by the authentication code "1.0".
    private static readonly byte[] GifAppId = B.A("ALTEVIO 1.0");
    // GIF (GIF87a or GIF89a) is a sequence of data blocks.  The ALTEVIO extension
    // is inserted directly before the trailer; every other block is validated
    // structurally and carried through verbatim.
    private static int GifSkipSubblocks(byte[] d, int pos)
    {
        while (true)
        {
            if (pos >= d.Length) throw UC("Truncated GIF sub-block");
            byte len = d[pos++];
            if (len == 0) return pos;
            if (pos + len > d.Length) throw UC("Truncated GIF sub-block data");
            pos += len;
        }
    }

    // Walks the data stream and returns the byte offset of the trailer and the
    // blocks in order as (kind, headStart, end, payload).  kind: "img", "altevio"
    // or "ext"; payload is set only for "altevio".  For well-formed input the spans
    // tile [header, trailerOffset) exactly.
    private static (int TrailerOffset, List<(string Kind, int Start, int End, byte[] Payload)> Blocks)
        GifBlocks(byte[] d)
    {
        if (d.Length < 14 || !(B.At(d, 0, "GIF87a") || B.At(d, 0, "GIF89a")))
            throw UC("Not a GIF file");
        // The 6-byte signature plus the 7-byte logical screen descriptor come to 13 bytes. The
        // packed flags byte of that descriptor sits at offset 10.
        int i = 13;
        byte flags = d[10];
        if ((flags & 0x80) != 0)
        {
            // A color table holds 2^(n+1) RGB triples, where n is the low three flag bits. For
            // example, n = 7 gives 3 × 256 = 768 bytes.
            i += 3 * (1 << ((flags & 0x07) + 1));
            if (i > d.Length) throw UC("Truncated GIF global color table");
        }
        var blocks = new List<(string, int, int, byte[])>();
        bool hasImage = false;
        while (i < d.Length)
        {
            byte block = d[i];
            if (block == 0x3B)  // trailer
            {
                // The trailer must be the final byte, and the file must contain at least one
                // image.
                if (i + 1 != d.Length) throw UC("Trailing bytes after GIF trailer");
                if (!hasImage) throw UC("GIF contains no image descriptor");
                return (i, blocks);
            }
            if (block == 0x2C)  // image descriptor
            {
                // The image descriptor is 10 bytes, with its packed flags at offset 9. The local
                // color table, if present, follows it.
                if (i + 10 > d.Length) throw UC("Truncated GIF image descriptor");
                int p = i + 10;
                byte imageFlags = d[i + 9];
                if ((imageFlags & 0x80) != 0) p += 3 * (1 << ((imageFlags & 0x07) + 1));
                // One byte holds the LZW minimum code size, and the image data sub-blocks follow
                // it.
                if (p + 1 > d.Length) throw UC("Truncated GIF image data");
                p = GifSkipSubblocks(d, p + 1);  // LZW minimum code size
                hasImage = true;
                blocks.Add(("img", i, p, null));
                i = p;
            }
            else if (block == 0x21)  // extension introducer
            {
                // At least the introducer, the label and one following byte must exist before d[p]
                // is read.
                if (i + 3 > d.Length) throw UC("Truncated GIF extension");
                byte label = d[i + 1];
                int p = i + 2;
                // An application extension whose first sub-block is 11 bytes long and equals the
                // ALTEVIO identifier. The bounds test precedes the comparison.
                if (label == 0xFF && d[p] == 11 && p + 12 <= d.Length &&
                    B.Eq(d, p + 1, p + 12, GifAppId))
                {
                    // Application extension "ALTEVIO 1.0": zero or more data
                    // sub-blocks, carrying the complete LF-terminated block text.
                    p += 12;
                    var data = new List<byte[]>();
                    while (true)
                    {
                        if (p >= d.Length) throw new AltevioEmbedException("Truncated ALTEVIO application extension in GIF");
                        byte len = d[p++];
                        if (len == 0) break;
                        if (p + len > d.Length) throw new AltevioEmbedException("Truncated ALTEVIO application extension in GIF");
                        data.Add(d[p..(p + len)]);
                        p += len;
                    }
                    // The payload is the concatenation of all data sub-blocks, with their length
                    // bytes dropped.
                    blocks.Add(("altevio", i, p, B.Cat(data.ToArray())));
                    i = p;
                }
                else
                {
                    // For any other extension, the bytes after the label are a sub-block chain.
                    // For application extensions this includes the identifier, so one skip covers
                    // the whole block.
                    p = GifSkipSubblocks(d, p);  // label and sub-blocked data
                    blocks.Add(("ext", i, p, null));
                    i = p;
                }
            }
            else
            {
                throw UC($"Unexpected GIF block introducer 0x{block:x2}");
            }
        }
        throw UC("Missing GIF trailer");
    }

    /// <summary>
    /// Only the block list is needed here; the trailer offset is used by GifInsert.
    /// </summary>
    private static (byte[] Content, byte[] Payload) GifSplit(byte[] d)
    {
        var (_, blocks) = GifBlocks(d);
        var found = blocks.Where(static b => b.Kind == "altevio").ToList();
        if (found.Count == 0) return (d, null);
        if (found.Count > 1) throw new AltevioEmbedException("Multiple ALTEVIO extensions in GIF");
        var (_, s, e, payload) = found[0];
        return (B.Cat(d[..s], d[e..]), payload);
    }

    private static byte[] GifInsert(byte[] content, byte[] payload)
    {
        var (trailer, blocks) = GifBlocks(content);
        if (blocks.Any(static b => b.Kind == "altevio")) throw UC("GIF already contains an ALTEVIO extension");
        using var block = new MemoryStream();
        // The payload is cut into sub-blocks of at most 255 bytes. For example, 600 bytes becomes
        // lengths 255, 255 and 90, then the 0 terminator. An empty payload yields only the
        // terminator.
        for (int p = 0; p < payload.Length; p += 255)
        {
            int n = Math.Min(255, payload.Length - p);
            block.WriteByte((byte)n);
            block.Write(payload, p, n);
        }
        block.WriteByte(0);
        // The extension introducer, the application label and the identifier length 11, followed
        // by the identifier, reproduce the header GifBlocks matches.
        byte[] prefix = B.Cat([0x21, 0xFF, 0x0B], GifAppId);
        byte[] extension = B.Cat(prefix, block.ToArray());
        // The extension is inserted immediately before the trailer byte, so every original block
        // keeps its position.
        return B.Cat(content[..trailer], extension, content[trailer..]);
    }

    // ---- PDF ----------------------------------------------------------------

    private static readonly byte[] PdfBegin = B.A("%SDPP-BEGIN\n");
    private static readonly byte[] PdfEnd = B.A("%SDPP-END\n");
    private static readonly byte[] PdfLine = B.A("%SDPP ");
    /// <summary>
    /// Matches, at the very end of the data, a line break, then "startxref", a line break, a
    /// decimal offset of up to 20 digits, a line break, "%%EOF" and an optional final line break.
    /// Group 1 starts at "startxref".
    /// </summary>
    private static readonly Regex PdfTail = new(
        @"(?:\r\n|\r|\n)(startxref(?:\r\n|\r|\n)([0-9]{1,20})(?:\r\n|\r|\n)%%EOF(?:\r\n|\n)?)\z",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Checked only against the first 16 bytes, read as Latin-1.
    /// </summary>
    private static readonly Regex PdfHeader = new(@"\A%PDF-[12]\.[0-9]", RegexOptions.CultureInvariant);

    // True when the marker starts the data or starts a line within it.
    private static bool HasBlockStart(byte[] d, byte[] marker)
        => B.At(d, 0, marker) || B.Find(d, B.Cat([10], marker), 0, null) >= 0 ||
            B.Find(d, B.Cat([13], marker), 0, null) >= 0;

    private static (int Anchor, BigInteger Startxref) PdfAnchor(byte[] d)
    {
        // Latin-1 decoding maps each byte to one char, so regex indices equal byte offsets.
        if (!PdfHeader.IsMatch(B.Latin1.GetString(d, 0, Math.Min(d.Length, 16))))
            throw UC("Not a PDF file");
        // Only the last 1024 bytes are searched, so the startxref trailer must lie within them.
        int tailStart = Math.Max(0, d.Length - 1024);
        var m = PdfTail.Match(B.Latin1.GetString(d, tailStart, d.Length - tailStart));
        if (!m.Success) throw UC("PDF must end with startxref, an offset and %%EOF on separate lines");
        // The anchor is the byte offset of "startxref". BigInteger holds the offset because 20
        // digits can exceed a long.
        return (tailStart + m.Groups[1].Index, BigInteger.Parse(m.Groups[2].Value));
    }

    // A PDF must already obey the profile that SIGN inserts; otherwise the block
    // could not be placed without changing render semantics.
    private static int PdfProfile(byte[] content)
    {
        var (anchor, startxref) = PdfAnchor(content);
        // These are plain byte searches over the whole file, so the name appearing anywhere, even
        // inside a stream, refuses the file.
        if (B.Contains(content, B.A("/Encrypt"))) throw UC("Encrypted PDFs are not supported");
        if (B.Contains(content, B.A("/ByteRange"))) throw UC("PDFs with existing digital signatures are not supported");
        if (HasBlockStart(content, PdfBegin)) throw UC("PDF already contains an ALTEVIO block");
        // Pdf.CheckProfile checks the deeper structure. Its ProfileError is rewrapped as UC so
        // callers see one exception kind for out-of-profile input.
        try { Pdf.CheckProfile(content, anchor, startxref); }
        catch (ProfileError e) { throw UC(e.Message, e); }
        return anchor;
    }

    private static (byte[] Content, byte[] Payload) PdfSplit(byte[] d)
    {
        int anchor = PdfAnchor(d).Anchor;
        // A present block must end exactly where "startxref" begins. Otherwise any begin marker at
        // a line start means a misplaced block, and its absence means no block.
        if (!((ReadOnlySpan<byte>)d.AsSpan(0, anchor)).EndsWith(PdfEnd))
        {
            if (HasBlockStart(d, PdfBegin)) throw new AltevioEmbedException(
                "ALTEVIO block is not directly before the final startxref (was the PDF changed after signing?)");
            return (d, null);
        }
        // Takes the last begin marker before the anchor, so the body between it and the end marker
        // contains no further begin marker.
        int blockStart = B.RFind(d, PdfBegin, 0, anchor);
        // The begin marker must start the file or follow CR or LF, matching HasBlockStart.
        if (blockStart < 0 || (blockStart > 0 && d[blockStart - 1] is not (10 or 13)))
            throw new AltevioEmbedException("Malformed ALTEVIO block framing in PDF");
        byte[] payload = LinesPayload(B.S(d, blockStart + PdfBegin.Length, anchor - PdfEnd.Length), PdfLine,
            "Malformed ALTEVIO block framing in PDF");
        // Cuts the block out and keeps the startxref trailer. A second block left in the content
        // is refused next.
        byte[] content = B.Cat(d[..blockStart], d[anchor..]);
        if (HasBlockStart(content, PdfBegin)) throw new AltevioEmbedException("Multiple ALTEVIO blocks in PDF");
        return (content, payload);
    }

    // Each payload line must carry its prefix; the prefixes are removed.
    private static byte[] LinesPayload(byte[] body, byte[] prefix, string error)
    {
        // Splitting on LF leaves an empty final piece exactly when the body ends in LF. That piece
        // is removed and required to be empty.
        var lines = B.Split(body, 10);
        byte[] tail = lines[^1];
        lines.RemoveAt(lines.Count - 1);
        // For example, the body "%SDPP a\n%SDPP b\n" passes, while an empty body or a line without
        // the prefix fails.
        if (body.Length == 0 || tail.Length != 0 || !lines.All(l => B.At(l, 0, prefix)))
            throw new AltevioEmbedException(error);
        // Strips each prefix and restores each LF, so the example above yields "a\nb\n".
        return B.Cat(lines.Select(l => B.Cat(l[prefix.Length..], LF)).ToArray());
    }

    private static byte[] PrefixedBlock(byte[] begin, byte[] prefix, byte[] end, byte[] payload)
    {
        // Drops the payload's final LF (callers require it) before splitting, so "a\nb\n" becomes
        // the lines a and b. An empty line becomes a prefix-only line, which LinesPayload
        // restores.
        var lines = B.Split(payload[..^1], 10);
        return B.Cat(begin, B.Cat(lines.Select(l => B.Cat(prefix, l, LF)).ToArray()), end);
    }

    private static byte[] PdfInsert(byte[] content, byte[] payload)
    {
        // PdfProfile both validates the file and returns the offset of "startxref".
        int anchor = PdfProfile(content);
        if (payload.Length == 0 || payload[^1] != 10) throw UC("Payload must end with LF");
        byte[] block = PrefixedBlock(PdfBegin, PdfLine, PdfEnd, payload);
        // The block is placed directly before "startxref", the only position PdfSplit accepts.
        return B.Cat(content[..anchor], block, content[anchor..]);
    }

    // ---- MOV (QuickTime) ----------------------------------------------------

    // MOV is a QuickTime container of top-level length-prefixed atoms.  ALTEVIO is a
    // top-level UUID extension atom that QuickTime and conforming MP4 readers
    // retain as unknown metadata; the movie atom table, chunk offsets and edit
    // lists never change, so every playback path is unchanged.  ISO BMFF atoms
    // may also use the ISO/IEC 14496-12 largesize form (32-bit size 1 followed by
    // a 64-bit size), and a size of zero extends an atom to the end of the file.

    private static readonly byte[] MovUuid = Convert.FromHexString("7948f0df1b7654498c0efcd2c295a890");
    /// <summary>
    /// Sixteen-byte box identifiers. MOV and MP4 use different ones, so each binding recognizes
    /// only its own box.
    /// </summary>
    private static readonly byte[] Mp4Uuid = Convert.FromHexString("79ea1f0546b75b3dbf656fa42ebc3daf");
    // The fixed QuickTime first atoms that define a .mov file when no ftyp leads.
    private static readonly HashSet<string> MovLegacyAtoms =
        ["wide", "moov", "mdat", "free", "skip", "pnot"];

    private static List<(string Type, int Start, int End, int HeadLen)> IsoBoxes(byte[] d, string label)
    {
        var boxes = new List<(string, int, int, int)>();
        int p = 0;
        while (p < d.Length)
        {
            if (p + 8 > d.Length) throw UC($"Truncated {label} box");
            long size = B.Be32(d, p);
            string type = B.Latin1.GetString(d, p + 4, 4);
            int head = 8;
            // A 32-bit size of 1 means a 64-bit size follows, which makes the box head 16 bytes
            // instead of 8.
            if (size == 1)  // 64-bit largesize
            {
                if (p + 16 > d.Length) throw UC($"Truncated {label} box");
                size = (long)B.Be64(d, p + 8);
                head = 16;
            }
            else if (size == 0) // to the end of the file
            {
                throw UC($"{label} boxes that extend to the end of the file are not supported");
            }
            // The size must at least cover the head and must not run past the file. The check
            // happens in long before the casts to int.
            if (size < head || p + size > d.Length) throw UC($"Malformed {label} box size");
            boxes.Add((type, p, p + (int)size, head));
            p += (int)size;
        }
        return boxes;
    }

    // A valid MOV/QT file begins with an ftyp atom whose major brand is 'qt  ',
    // or with one of the fixed legacy first atoms.
    private static List<(string Type, int Start, int End, int HeadLen)> MovBoxes(byte[] d)
    {
        var boxes = IsoBoxes(d, "MOV");
        if (boxes.Count == 0) throw UC("Empty MOV file");
        switch (boxes[0].Type)
        {
            case "ftyp":
                // ftyp data starts at offset 8 with the major brand. For MOV it must be 'qt  '.
                if (d.Length < 12 || !B.Eq(d, 8, 12, B.A("qt  ")))
                    throw UC("MOV ftyp box must declare major brand 'qt  '");
                break;
            case var t when MovLegacyAtoms.Contains(t):
                // Without ftyp, the first atom must be a known legacy atom and a moov atom must
                // appear somewhere at top level.
                if (!boxes.Any(static b => b.Type == "moov"))
                    throw UC("MOV without ftyp must contain a moov atom");
                break;
            default:
                throw UC("Not a QuickTime MOV file");
        }
        return boxes;
    }

    private static bool MovDetect(byte[] d)
    {
        // A fast positive test: ftyp as the first box type with brand 'qt  ', before any full
        // parse.
        if (d.Length >= 12 && B.Eq(d, 4, 8, B.A("ftyp")) && B.Eq(d, 8, 12, B.A("qt  "))) return true;
        if (d.Length >= 8 && MovLegacyAtoms.Contains(B.Latin1.GetString(d, 4, 4)))
        {
            try
            {
                // For legacy-atom files, detection needs a full structural parse. When that parse
                // fails, the MOV UUID appearing anywhere still selects this binding, so Extract
                // can report a damaged block.
                MovBoxes(d);
                return true;
            }
            catch (AltevioUnsupportedContainerException)
            {
                return B.Contains(d, MovUuid);  // our own block, possibly mid-extraction
            }
        }
        return false;
    }

    /// <summary>
    /// The UUID follows the box head directly, 8 or 16 bytes in. The box must be long enough to
    /// hold it.
    /// </summary>
    private static bool IsUuidBlock((string Type, int Start, int End, int HeadLen) box, byte[] d, byte[] target)
        => box.Type == "uuid" && box.End - box.Start >= box.HeadLen + 16 &&
            B.Eq(d, box.Start + box.HeadLen, box.Start + box.HeadLen + 16, target);

    private static (byte[] Content, byte[] Payload) UuidSplit(byte[] d,
        List<(string Type, int Start, int End, int HeadLen)> boxes, byte[] uuid, string label)
    {
        var found = boxes.Where(b => IsUuidBlock(b, d, uuid)).ToList();
        if (found.Count == 0) return (d, null);
        if (found.Count > 1) throw new AltevioEmbedException($"Multiple ALTEVIO boxes in {label}");
        var box = found[0];
        // The payload is everything after the UUID to the box end, and the box is removed whole
        // from the content.
        return (B.Cat(d[..box.Start], d[box.End..]),
            d[(box.Start + box.HeadLen + 16)..box.End]);
    }

    private static (byte[] Content, byte[] Payload) MovSplit(byte[] d) => UuidSplit(d, MovBoxes(d), MovUuid, "MOV");

    private static byte[] MovInsert(byte[] content, byte[] payload)
    {
        var boxes = MovBoxes(content);
        if (boxes.Any(b => IsUuidBlock(b, content, MovUuid))) throw UC("MOV already contains an ALTEVIO box");
        // The box is appended at the end of the file with a 32-bit size: 8 head bytes + 16 UUID
        // bytes + payload = 24 + payload.
        return B.Cat(content, B.ToBe32(24 + payload.Length), B.A("uuid"), MovUuid, payload);
    }

    // ---- MP4 ----------------------------------------------------------------

    private static bool Mp4Detect(byte[] d)
        => B.Eq(B.S(d, 4, 8), B.A("ftyp")) && !B.Eq(B.S(d, 8, 12), B.A("qt  "));

    private static List<(string Type, int Start, int End, int HeadLen)> Mp4Boxes(byte[] d)
    {
        var boxes = IsoBoxes(d, "MP4");
        if (boxes.Count == 0 || boxes[0].Type != "ftyp") throw UC("MP4 must start with an ftyp box");
        // Files whose brand is 'qt  ' belong to the MOV binding. Refusing them here keeps the two
        // UUIDs from being used for the same file.
        if (d.Length >= 12 && B.Eq(d, 8, 12, B.A("qt  "))) throw UC("QuickTime MOV files use the mov binding, not mp4");
        return boxes;
    }

    private static (byte[] Content, byte[] Payload) Mp4Split(byte[] d) => UuidSplit(d, Mp4Boxes(d), Mp4Uuid, "MP4");

    private static byte[] Mp4Insert(byte[] content, byte[] payload)
    {
        var boxes = Mp4Boxes(content);
        if (boxes.Any(b => IsUuidBlock(b, content, Mp4Uuid))) throw UC("MP4 already contains an ALTEVIO box");
        // The same 24-byte-overhead box layout as MOV, but with the MP4 UUID.
        return B.Cat(content, B.ToBe32(24 + payload.Length), B.A("uuid"), Mp4Uuid, payload);
    }

    // ---- WebM (Matroska) ----------------------------------------------------

    // WebM is an EBML document.  ALTEVIO is appended as a top-level EBML Void
    // element after a WebM Segment.  This keeps every byte before the element
    // unchanged and is parsed independently by every conforming WebM/Matroska
    // reader.  The element body begins with the NUL-terminated "ALTEVIO" prefix so
    // presence can be detected without interpreting unrelated Void data.

    private static readonly byte[] EbmlHeaderId = [0x1A, 0x45, 0xDF, 0xA3];
    private static readonly byte[] EbmlDoctypeId = [0x42, 0x82];
    private static readonly byte[] EbmlSegmentId = [0x18, 0x53, 0x80, 0x67];
    private static readonly byte[] EbmlVoidId = [0xEC];
    /// <summary>
    /// Identifies an ALTEVIO Void body. It also serves as Hint for Extract.
    /// </summary>
    private static readonly byte[] WebmPrefix = B.A("ALTEVIO\0");

    // Reads the EBML element ID at `pos`; returns the ID bytes and the offset after it.
    private static (byte[] Id, int ValueStart) EbmlReadId(byte[] d, int pos)
    {
        // The ID width is the position of the first set bit in the first byte, at most 4. For
        // example, 0x1A (0001 1010) gives width 4. The returned ID keeps its marker bits.
        if (pos >= d.Length || d[pos] == 0) throw UC("Malformed EBML element ID");
        byte first = d[pos];
        int width = 1;
        for (int mask = 0x80; width <= 4 && (first & mask) == 0; width++, mask >>= 1) { }
        if (width > 4 || pos + width > d.Length) throw UC("Malformed EBML element ID");
        return (d[pos..(pos + width)], pos + width);
    }

    // Decodes an EBML variable-length number; returns (value or null for ALL-ONES,
    // offset after the number).
    private static (BigInteger? Value, int End) EbmlReadSize(byte[] d, int pos)
    {
        // A zero first byte has no marker bit within eight positions and is refused.
        if (pos >= d.Length || d[pos] == 0) throw UC("Malformed EBML VINT size");
        byte first = d[pos];
        int width = 1; int mask = 0x80;
        for (; width <= 8 && (first & mask) == 0; width++, mask >>= 1) { }
        if (width > 8 || pos + width > d.Length) throw UC("Truncated EBML VINT size");
        // The marker bit is masked off, and the remaining bytes are shifted in. For example, 0x82
        // gives 2, and 0x40 0x05 gives 5.
        BigInteger v = first & (mask - 1);
        for (int i = 1; i < width; i++) v = (v << 8) | d[pos + i];
        // All value bits set means unknown size. For width 1 that value is 127, from the byte
        // 0xFF.
        if (v == (BigInteger.One << (7 * width)) - 1) return (null, pos + width);
        return (v, pos + width);
    }

    // Encodes `value` as a minimal-width EBML VINT (never the reserved all-ones
    // pattern, which denotes "unknown size").
    private static byte[] EbmlEncodeSize(long value)
    {
        // Picks the smallest width whose range holds the value without reaching the all-ones
        // pattern. For example, 126 encodes as 0xFE, while 127 needs two bytes, 0x40 0x7F.
        for (int width = 1; width <= 8; width++)
        {
            if (value <= (1L << (7 * width)) - 2)
            {
                byte[] b = new byte[width];
                for (int k = 0; k < width; k++)
                    b[width - 1 - k] = (byte)(value >> (8 * k));
                // Sets the length marker bit in the first byte. The value bytes were written
                // big-endian into the rest.
                b[0] |= (byte)(1 << (8 - width));
                return b;
            }
        }
        throw UC("EBML element size overflow");
    }

    // Parses the leading EBML header; returns its DocType and the offset of the
    // first element after it.
    private static (byte[] DocType, int After) EbmlHeaderDoctype(byte[] d)
    {
        if (!B.At(d, 0, EbmlHeaderId)) throw UC("Not an EBML file");
        var (size, pos) = EbmlReadSize(d, 4);
        // The header size must be known, at most 65536, and within the file.
        if (size == null || size > 65536 || pos + size > d.Length) throw UC("Malformed EBML header size");
        long end = pos + (long)size.Value;
        byte[] doctype = null;
        while (pos < end)
        {
            var (id, valueStart) = EbmlReadId(d, pos);
            var (childSize, childPos) = EbmlReadSize(d, valueStart);
            // Every header child needs a known size that stays inside the header.
            if (childSize == null || childPos + childSize > end)
                throw UC("Malformed element in EBML header");
            int childEnd = childPos + (int)childSize.Value;
            if (B.Eq(id, EbmlDoctypeId))
            {
                byte[] raw = d[childPos..childEnd];
                int n = raw.Length;
                while (n > 0 && raw[n - 1] == 0) n--;
                doctype = raw[..n];
            }
            pos = childEnd;
        }
        // Returns the offset just past the EBML header, where WebmBlocks begins its top-level
        // walk.
        return (doctype, (int)end);
    }

    private static bool WebmDetect(byte[] d)
    {
        if (!B.At(d, 0, EbmlHeaderId)) return false;
        try
        {
            // A null DocType, meaning the header has no DocType child, counts as not WebM.
            byte[] docType = EbmlHeaderDoctype(d).DocType;
            return docType != null && B.Eq(docType, B.A("webm"));
        }
        catch (AltevioUnsupportedContainerException) { return B.Contains(d, WebmPrefix) && B.Contains(B.S(d, 0, 128), B.A("webm")); }
    }

    // Scans a well-formed WebM element sequence and returns every ALTEVIO Void element
    // as (headStart, bodyEnd, payload).  ALTEVIO Void elements are top-level and
    // follow a finite Segment; the direct children of a finite Segment are walked
    // by declared size and an ALTEVIO Void among them is refused.  An unknown-size
    // Segment has no declared end: its body is walked element by element so that
    // SIGN and VERIFY see an embedded ALTEVIO element there too.
    private static List<(int Start, int End, byte[] Payload)> WebmBlocks(byte[] d)
    {
        // The walk starts after the EBML header and only accepts Segment, Void or further EBML
        // header elements at top level.
        var (doctype, pos) = EbmlHeaderDoctype(d);
        if (doctype == null || !B.Eq(doctype, B.A("webm"))) throw UC("EBML DocType must be 'webm'");
        var blocks = new List<(int, int, byte[])>();
        bool sawSegment = false;
        while (pos < d.Length)
        {
            int headStart = pos;
            var (id, valueStart) = EbmlReadId(d, pos);
            var (size, bodyStart) = EbmlReadSize(d, valueStart);
            if (B.Eq(id, EbmlSegmentId))
            {
                sawSegment = true;
                if (size == null)
                {
                    // With an unknown-size Segment, every remaining byte of the file is Segment
                    // body. Each child is walked by size, and ALTEVIO Voids are collected,
                    // including one appended by WebmInsert.
                    int q = bodyStart;
                    while (q < d.Length)
                    {
                        var (cid, cValue) = EbmlReadId(d, q);
                        var (cSize, cBody) = EbmlReadSize(d, cValue);
                        if (cSize == null)
                            throw UC("WebM files with unknown-size elements inside an unknown-size Segment are not supported");
                        BigInteger next = cBody + cSize.Value;
                        if (next > d.Length) throw UC("Truncated WebM Segment child element");
                        int end = (int)next;
                        if (B.Eq(cid, EbmlVoidId) && B.Eq(B.S(d, cBody, cBody + WebmPrefix.Length), WebmPrefix))
                            blocks.Add((q, end, B.S(d, cBody + WebmPrefix.Length, end)));
                        q = end;
                    }
                    // The unknown-size Segment consumes the rest of the file, so the outer loop
                    // ends.
                    pos = q;
                }
                else
                {
                    BigInteger segEnd = bodyStart + size.Value;
                    if (segEnd > d.Length) throw UC("Truncated WebM Segment");
                    int bodyEnd = (int)segEnd;
                    // An ALTEVIO Void among the direct children of a finite Segment
                    // is refused.
                    int q = bodyStart;
                    // Direct children are scanned as far as they can be read. An unreadable or
                    // overlong child silently stops the scan instead of failing the file.
                    while (q < bodyEnd)
                    {
                        byte[] cid; int cValue, cBody; BigInteger? cSize;
                        try { (cid, cValue) = EbmlReadId(d, q); (cSize, cBody) = EbmlReadSize(d, cValue); }
                        catch (AltevioUnsupportedContainerException) { break; }
                        if (cSize == null || cBody + cSize > bodyEnd) break;
                        if (B.Eq(cid, EbmlVoidId) && B.Eq(B.S(d, cBody, cBody + WebmPrefix.Length), WebmPrefix))
                            throw new AltevioEmbedException(
                                "ALTEVIO element must be a top-level trailing Void after a finite WebM Segment");
                        q = cBody + (int)cSize.Value;
                    }
                    // The walk resumes after the Segment's declared end, where WebmInsert's
                    // trailing Void lies.
                    pos = bodyEnd;
                }
            }
            else if (B.Eq(id, EbmlVoidId))
            {
                if (size == null || bodyStart + size > d.Length) throw UC("Malformed WebM Void element");
                int end = bodyStart + (int)size.Value;
                // Only Voids whose body starts with the prefix are recorded, leaving ordinary Void
                // padding alone.
                if (B.Eq(B.S(d, bodyStart, bodyStart + WebmPrefix.Length), WebmPrefix))
                    blocks.Add((headStart, end, B.S(d, bodyStart + WebmPrefix.Length, end)));
                pos = end;
            }
            else if (B.Eq(id, EbmlHeaderId))
            {
                // A further EBML header at top level is skipped by its size.
                if (size == null || bodyStart + size > d.Length) throw UC("Malformed WebM EBML header");
                pos = bodyStart + (int)size.Value;
            }
            else
            {
                throw UC("Unexpected top-level EBML element in WebM");
            }
        }
        if (!sawSegment) throw UC("WebM file must contain a Segment element");
        return blocks;
    }

    private static (byte[] Content, byte[] Payload) WebmSplit(byte[] d)
    {
        // A second ALTEVIO element is a block defect. None means the file is returned unchanged
        // with no payload.
        var blocks = WebmBlocks(d);
        if (blocks.Count == 0) return (d, null);
        if (blocks.Count > 1) throw new AltevioEmbedException("Multiple ALTEVIO elements in WebM");
        var (start, end, payload) = blocks[0];
        return (B.Cat(d[..start], d[end..]), payload);
    }

    private static byte[] WebmInsert(byte[] content, byte[] payload)
    {
        // Appends a Void element: its ID, a minimal-width size and the prefixed body. A
        // non-minimal size in a file fails Extract's byte-for-byte round trip.
        if (WebmBlocks(content).Count > 0) throw UC("WebM already contains an ALTEVIO element");
        byte[] body = B.Cat(WebmPrefix, payload);
        return B.Cat(content, EbmlVoidId, EbmlEncodeSize(body.Length), body);
    }

    // ---- MP3 ----------------------------------------------------------------

    // MP3 is an unframed MPEG audio stream preceded by zero or more ID3v2 tags.
    // ALTEVIO is a separate ID3v2.4 tag holding one PRIV frame with the ALTEVIO owner
    // identifier, inserted after the last leading tag, which preserves every
    // audio frame and every preceding tag byte for byte.

    private static readonly byte[] Mp3Owner = B.A("https://altevio.net\0");
    /// <summary>
    /// The fixed six bytes that open the ALTEVIO tag. Mp3Tags recognizes a tag as ALTEVIO only when
    /// its first six bytes equal these.
    /// </summary>
    private static readonly byte[] Mp3Header = [0x49, 0x44, 0x33, 0x04, 0x00, 0x00];
    /// <summary>
    /// Caps the number of leading tags walked, so a file made of tags alone cannot loop
    /// indefinitely.
    /// </summary>
    private const int Mp3MaxLeadingTags = 16;

    /// <summary>
    /// Spreads the value over four bytes of seven bits each, for a maximum of 2^28 − 1. For
    /// example, 300 becomes 00 00 02 2C.
    /// </summary>
    private static byte[] Synchsafe(long value)
    {
        if (value >= 1 << 28) throw UC("ID3 tag too large");
        return [(byte)((value >> 21) & 0x7f), (byte)((value >> 14) & 0x7f), (byte)((value >> 7) & 0x7f), (byte)(value & 0x7f)];
    }

    /// <summary>
    /// The inverse of Synchsafe. A byte with its top bit set is not synchsafe and is refused.
    /// </summary>
    private static int Unsynchsafe(byte[] raw)
    {
        if (raw.Any(b => (b & 0x80) != 0)) throw new AltevioEmbedException("Malformed ID3 size");
        return (raw[0] << 21) | (raw[1] << 14) | (raw[2] << 7) | raw[3];
    }

    private static bool Mp3Detect(byte[] d)
    {
        // Accepts either a leading "ID3" tag whose version byte is 2, 3 or 4 and whose revision
        // byte is zero, or a start with eleven set frame-sync bits (0xFF and the top three bits of
        // the next byte).
        bool id3 = d.Length >= 6 && B.At(d, 0, "ID3") && d[3] is 2 or 3 or 4;
        return id3 && d[4] == 0 || d.Length > 1 && d[0] == 0xFF && (d[1] & 0xE0) == 0xE0;
    }

    // Returns (headerStart, bodyEnd, payload) for each leading ID3 tag; payload is
    // null for ordinary tags.
    private static List<(int Start, int End, byte[] Payload)> Mp3Tags(byte[] d)
    {
        if (!Mp3Detect(d)) throw UC("Not an MP3 file");
        int pos = 0;
        var tags = new List<(int, int, byte[])>();
        // Tags are walked only while they lie back to back from offset 0, so a tag after audio
        // data is never considered.
        while (B.At(d, pos, "ID3"))
        {
            if (tags.Count >= Mp3MaxLeadingTags || pos + 10 > d.Length)
                throw UC("Malformed leading ID3v2 tags");
            int size; try { size = Unsynchsafe(d[(pos + 6)..(pos + 10)]); }
            catch (AltevioEmbedException error) { throw UC("Malformed ID3v2 size", error); }
            // The tag spans the 10-byte header, the synchsafe size and, when flag 0x10 is set, a
            // 10-byte footer.
            int end = pos + 10 + size + ((d[pos + 5] & 0x10) != 0 ? 10 : 0);
            if (end > d.Length) throw UC("Truncated ID3v2 tag");
            byte[] payload = null;
            var body = d[(pos + 10)..end];
            // An ALTEVIO tag needs the exact header, a PRIV frame first, and the owner identifier
            // right after the 10-byte frame header.
            if (B.Eq(d, pos, pos + 6, Mp3Header) && B.At(body, 0, "PRIV") &&
                B.Eq(B.S(body, 10, 10 + Mp3Owner.Length), Mp3Owner))
            {
                // Frame flags must be zero, and the frame must fill the tag exactly, so there is
                // no padding or second frame.
                if (!B.Eq(body[8..10], new byte[2]) || 10 + Unsynchsafe(body[4..8]) != body.Length)
                    throw new AltevioEmbedException("Malformed ALTEVIO ID3 frame");
                // The payload is everything after the owner identifier.
                payload = body[(10 + Mp3Owner.Length)..];
            }
            tags.Add((pos, end, payload));
            pos = end;
        }
        return tags;
    }

    private static (byte[] Content, byte[] Payload) Mp3Split(byte[] d)
    {
        var found = Mp3Tags(d).Where(static t => t.Payload != null).ToList();
        if (found.Count == 0) return (d, null);
        if (found.Count > 1) throw new AltevioEmbedException("Multiple ALTEVIO tags in MP3");
        var (s, e, payload) = found[0];
        return (B.Cat(d[..s], d[e..]), payload);
    }

    private static byte[] Mp3Insert(byte[] content, byte[] payload)
    {
        var tags = Mp3Tags(content);
        if (tags.Any(static t => t.Payload != null)) throw UC("MP3 already contains an ALTEVIO tag");
        byte[] frame = B.Cat(Mp3Owner, payload);
        // A PRIV frame: ID, synchsafe frame size of owner plus payload, two zero flag bytes, then
        // the data.
        byte[] block = B.Cat(B.A("PRIV"), Synchsafe(frame.Length), new byte[2], frame);
        // The tag goes after the last leading tag, or at offset 0 when there is none.
        int at = tags.Count > 0 ? tags[^1].End : 0;
        // The header has no footer flag, so Mp3Tags later computes the tag end as 10 + block
        // length, exactly this span.
        return B.Cat(content[..at], Mp3Header, Synchsafe(block.Length), block, content[at..]);
    }

    // ---- DOCX / XLSX / PPTX ------------------------------------------------

    private static readonly byte[] ZipLfh = [0x50, 0x4B, 0x03, 0x04];
    private static readonly byte[] ZipDd = [0x50, 0x4B, 0x07, 0x08];
    private static readonly byte[] ZipCdh = [0x50, 0x4B, 0x01, 0x02];
    private static readonly byte[] ZipEocd = [0x50, 0x4B, 0x05, 0x06];
    private static readonly byte[] ZipZip64Loc = [0x50, 0x4B, 0x06, 0x07];
    private static readonly byte[] ZipBegin = B.A("ALTEVIO-BEGIN\n");
    private static readonly byte[] ZipEnd = B.A("ALTEVIO-END\n");

    /// <summary>
    /// Each document kind is identified by one main part name. OoxmlParse requires exactly one of
    /// these names to be present.
    /// </summary>
    private static readonly (string Kind, string Part)[] OoxmlParts =
    [
        ("docx", "word/document.xml"), ("xlsx", "xl/workbook.xml"), ("pptx", "ppt/presentation.xml")
    ];

    /// <summary>
    /// Walks the extra field as (ID, size) records and reports a ZIP64 record with ID 0x0001. A
    /// trailing fragment shorter than four bytes is ignored.
    /// </summary>
    private static bool ZipExtraHasZip64(byte[] extra)
    {
        int p = 0;
        while (p + 4 <= extra.Length)
        {
            int id = B.Le16(extra, p), size = B.Le16(extra, p + 2);
            if (id == 0x0001) return true;
            p += 4 + size;
        }
        return false;
    }

    // Parses the end of central directory and returns the kind, the comment start
    // offset and the comment.  Refuses any structure the profile does not cover:
    // ZIP64, multi-disk archives and digital signatures.
    private static (string Kind, int CommentStart, byte[] Comment) OoxmlParse(byte[] d, string expected = null)
    {
        int n = d.Length;
        if (n < 22 || !B.At(d, 0, ZipLfh)) throw UC("Not an OOXML ZIP archive");
        // The EOCD record is 22 bytes, and its comment is at most 65535 bytes. The record
        // therefore starts no earlier than this offset.
        int earliest = Math.Max(0, n - 22 - 65535);
        int candidate = -1;
        int scan = n - 22;
        // Searches backwards for the EOCD signature. A hit is accepted only when its comment
        // reaches the exact end of the file and the directory ends at the record, so signature
        // bytes inside a comment are skipped.
        while (scan >= earliest)
        {
            int i = B.RFind(d, ZipEocd, earliest, scan + 4);
            if (i < 0) break;
            if (i + 22 <= n)
            {
                long dirSize = B.Le32(d, i + 12), dirOff = B.Le32(d, i + 16);
                int commentLen = B.Le16(d, i + 20);
                if (i + 22 + commentLen == n && (dirOff + dirSize == i || dirOff == 0xFFFFFFFF))
                {
                    candidate = i;
                    break;
                }
            }
            scan = i - 1;
        }
        if (candidate < 0) throw UC("Malformed or trailing data around ZIP end-of-central-directory");
        int disk = B.Le16(d, candidate + 4), cdDisk = B.Le16(d, candidate + 6);
        int diskEntries = B.Le16(d, candidate + 8), totalEntries = B.Le16(d, candidate + 10);
        long size = B.Le32(d, candidate + 12), off = B.Le32(d, candidate + 16);
        // A ZIP64 locator 20 bytes before the EOCD, or any all-ones sentinel field, marks ZIP64.
        if ((candidate >= 20 && B.Eq(d, candidate - 20, candidate - 16, ZipZip64Loc)) ||
            disk == 0xFFFF || cdDisk == 0xFFFF || diskEntries == 0xFFFF || totalEntries == 0xFFFF ||
            size == 0xFFFFFFFF || off == 0xFFFFFFFF)
            throw UC("ZIP64 OOXML archives are not supported");
        if (disk != 0 || cdDisk != 0 || diskEntries != totalEntries || totalEntries == 0)
            throw UC("Multi-disk or empty OOXML archives are not supported");
        // The central directory must end exactly at the EOCD.
        if (off + size != candidate) throw UC("Malformed OOXML central directory bounds");
        int cd = (int)off;

        var entries = new List<(long Offset, int Flags, int Method, uint Crc, uint Csize, uint Usize, byte[] Name, string NameStr)>();
        var names = new HashSet<string>(StringComparer.Ordinal);
        int pos = cd;
        for (int idx = 0; idx < totalEntries; idx++)
        {
            // Each central header has 46 fixed bytes before its name, extra field and comment.
            if (pos + 46 > candidate || !B.Eq(d, pos, pos + 4, ZipCdh)) throw UC("Malformed OOXML central directory header");
            int flags = B.Le16(d, pos + 8), method = B.Le16(d, pos + 10);
            uint crc = B.Le32(d, pos + 16), csize = B.Le32(d, pos + 20), usize = B.Le32(d, pos + 24);
            int nameLen = B.Le16(d, pos + 28), extraLen = B.Le16(d, pos + 30), commentLen = B.Le16(d, pos + 32);
            uint locOff = B.Le32(d, pos + 42);
            int next = pos + 46 + nameLen + extraLen + commentLen;
            if (next > candidate) throw UC("Truncated OOXML central directory entry");
            // Flag bit 0, flag bit 6 and method 99 all indicate encrypted entries.
            if ((flags & 0x0001) != 0 || (flags & 0x0040) != 0 || method == 99)
                throw UC("Encrypted OOXML files are not supported");
            byte[] extra = d[(pos + 46 + nameLen)..(pos + 46 + nameLen + extraLen)];
            if (csize == 0xFFFFFFFF || usize == 0xFFFFFFFF || locOff == 0xFFFFFFFF || ZipExtraHasZip64(extra))
                throw UC("ZIP64 OOXML entries are not supported");
            byte[] cdName = d[(pos + 46)..(pos + 46 + nameLen)];
            if (cdName.Length == 0 || Array.IndexOf(cdName, (byte)0) >= 0) throw UC("Invalid OOXML entry name");
            string name;
            try { name = B.StrictUtf8.GetString(cdName); }
            catch (DecoderFallbackException ex) { throw UC("Non-UTF-8 OOXML entry name", ex); }
            // Refuses duplicate names, absolute paths, and any ".." segment, with backslashes
            // treated as separators.
            if (names.Contains(name) || name.StartsWith('/') || name.StartsWith('\\') ||
                name.Replace('\\', '/').Split('/').Contains(".."))
                throw UC("Unsafe or duplicate OOXML entry name");
            // Lowercasing makes the signature-folder check case-insensitive.
            var lower = PyLower(name);
            if (lower == "_xmlsignatures" || lower.StartsWith("_xmlsignatures/", StringComparison.Ordinal))
                throw UC("OOXML files with existing digital signatures are not supported");
            names.Add(name);
            entries.Add((locOff, flags, method, crc, csize, usize, cdName, name));
            pos = next;
        }
        if (pos != candidate) throw UC("Unexpected gap between OOXML central directory and EOCD");
        // Sorting by local offset lets the walk below demand that entries tile the file from byte
        // 0 up to the central directory, with no gaps.
        entries = entries.OrderBy(e => e.Offset).ToList();

        long expectedOffset = 0;
        foreach (var (entryOffset, flags, method, crc, csize, usize, nameBytes, _) in entries)
        {
            if (entryOffset != expectedOffset) throw UC("Unreferenced gap or overlap between OOXML entries");
            int lo = (int)expectedOffset;
            // Each local header is 30 fixed bytes and must begin exactly where the previous
            // entry's data ended.
            if (lo + 30 > cd || !B.Eq(d, lo, lo + 4, ZipLfh)) throw UC("Malformed OOXML local file header");
            int lFlags = B.Le16(d, lo + 6), lMethod = B.Le16(d, lo + 8);
            uint lCrc = B.Le32(d, lo + 14), lCsize = B.Le32(d, lo + 18), lUsize = B.Le32(d, lo + 22);
            int lNameLen = B.Le16(d, lo + 26), lExtraLen = B.Le16(d, lo + 28);
            int dataStart = lo + 30 + lNameLen + lExtraLen;
            if (dataStart > cd) throw UC("Truncated OOXML local file header");
            // The local header must agree with the central directory on method and name bytes.
            if (lMethod != method || !B.Eq(d, lo + 30, lo + 30 + lNameLen, nameBytes))
                throw UC("OOXML local header does not match central directory");
            byte[] lExtra = d[(lo + 30 + lNameLen)..dataStart];
            if (lCsize == 0xFFFFFFFF || lUsize == 0xFFFFFFFF || ZipExtraHasZip64(lExtra))
                throw UC("ZIP64 OOXML local header is not supported");
            // The next entry is expected right after this entry's compressed data, as sized by the
            // central directory.
            expectedOffset = dataStart + csize;
            if (expectedOffset > cd) throw UC("OOXML entry data overflows central directory");
            // With flag bit 3 set, a data descriptor follows the data, either 16 bytes with a
            // signature or 12 bytes without one. Its CRC and sizes must match the central
            // directory.
            if ((flags & 0x0008) != 0 || (lFlags & 0x0008) != 0)
            {
                int dd = (int)expectedOffset;
                if (dd + 16 <= cd && B.Eq(d, dd, dd + 4, ZipDd) && B.Le32(d, dd + 4) == crc &&
                    B.Le32(d, dd + 8) == csize && B.Le32(d, dd + 12) == usize) expectedOffset += 16;
                else if (dd + 12 <= cd && B.Le32(d, dd) == crc && B.Le32(d, dd + 4) == csize &&
                         B.Le32(d, dd + 8) == usize) expectedOffset += 12;
                else throw UC("Malformed OOXML data descriptor");
            }
            else if (lCrc != crc || lCsize != csize || lUsize != usize)
                throw UC("OOXML local header size/CRC mismatch");
        }
        // The last entry must end where the central directory starts.
        if (expectedOffset != cd) throw UC("Unreferenced bytes between OOXML entries and central directory");
        if (!names.Contains("[Content_Types].xml")) throw UC("ZIP archive is not an OOXML document");
        var kinds = OoxmlParts.Where(p => names.Contains(p.Part)).Select(static p => p.Kind).ToList();
        if (kinds.Count != 1) throw UC("ZIP archive does not uniquely identify DOCX, XLSX or PPTX");
        string kind = kinds[0];
        if (expected != null && kind != expected) throw UC($"Expected {expected.ToUpperInvariant()} archive, found {kind.ToUpperInvariant()}");
        // The comment runs from EOCD + 22 to the end of the file. The candidate test guaranteed
        // that its declared length reaches exactly there.
        return (kind, candidate, d[(candidate + 22)..]);
    }

    // Python str.lower(): simple lowercasing plus combining dot for U+0130.
    private static string PyLower(string s) => s.Replace("\u0130", "i\u0307").ToLowerInvariant();

    private static string OoxmlDetectKind(byte[] d)
    {
        if (d.Length < 22 || !B.At(d, 0, ZipLfh)) return null;
        // A full parse decides the kind.
        try { return OoxmlParse(d).Kind; }
        catch (AltevioUnsupportedContainerException)
        {
            // When the full parse fails but an ALTEVIO begin marker and the content-types name
            // occur as raw bytes, the kind is guessed from the part names, so Extract can report
            // the damaged block.
            if (B.Contains(d, ZipBegin) && B.Contains(d, B.A("[Content_Types].xml")))
            {
                var kinds = OoxmlParts.Where(p => B.Contains(d, B.A(p.Part))).Select(static p => p.Kind).ToList();
                if (kinds.Count == 1) return kinds[0];
            }
            return null;
        }
    }

    private static Func<byte[], (byte[], byte[])> OoxmlSplit(string kind) => d =>
    {
        string kindName = kind.ToUpperInvariant();
        var (_, start, comment) = OoxmlParse(d, kind);
        // The block must close the comment. Otherwise a begin marker anywhere in the comment means
        // a misplaced block, and its absence means no block.
        if (!B.Ends(comment, ZipEnd))
        {
            if (B.Contains(comment, ZipBegin))
                throw new AltevioEmbedException($"ALTEVIO block is not at the end of the {kindName} ZIP comment");
            return (d, null);
        }
        // Takes the last begin marker, so the comment text before it is checked for stray markers
        // next.
        int block = B.RFind(comment, ZipBegin);
        if (block < 0) throw new AltevioEmbedException($"Malformed ALTEVIO block framing in {kindName} ZIP comment");
        byte[] beforeComment = comment[..block];
        if (B.Contains(beforeComment, ZipBegin) || B.Contains(beforeComment, ZipEnd))
            throw new AltevioEmbedException($"Multiple ALTEVIO blocks in {kindName} ZIP comment");
        byte[] payload = B.S(comment, block + ZipBegin.Length, comment.Length - ZipEnd.Length);
        // The comment length field sits at EOCD offsets 20 and 21. The content keeps everything
        // through offset 20, then a new length and the original comment text.
        return (B.Cat(d[..(start + 20)], B.ToLe16(beforeComment.Length), beforeComment), payload);
    };

    private static Func<byte[], byte[], byte[]> OoxmlInsert(string kind) => (content, payload) =>
    {
        string kindName = kind.ToUpperInvariant();
        var (_, start, comment) = OoxmlParse(content, kind);
        // Any existing marker, begin or end, in the comment counts as a block already present.
        if (B.Contains(comment, ZipBegin) || B.Contains(comment, ZipEnd))
            throw UC($"{kindName} already contains an ALTEVIO block");
        // The payload must end in LF and must not contain either marker, or OoxmlSplit would frame
        // it differently.
        if (payload.Length == 0 || payload[^1] != 10 ||
            B.Contains(payload, ZipBegin) || B.Contains(payload, ZipEnd))
            throw UC("Invalid ALTEVIO payload for OOXML ZIP comment");
        byte[] newComment = B.Cat(comment, ZipBegin, payload, ZipEnd);
        if (newComment.Length > 65535) throw UC($"{kindName} ZIP comment exceeds 65535 bytes");
        // Rewrites only the comment length and the comment. Entry data and directory offsets stay
        // unchanged.
        return B.Cat(content[..(start + 20)], B.ToLe16(newComment.Length), newComment);
    };

    // ---- Text formats: HTML, JavaScript, CSS, JSON --------------------------

    private static readonly byte[] HtmlBegin = B.A("\n<!--ALTEVIO-BEGIN\n");
    /// <summary>
    /// HtmlBegin carries a leading LF that belongs to the block, so stripping it restores content
    /// that lacked a final newline. The Hint form without the LF is used for presence checks
    /// anywhere in the file.
    /// </summary>
    private static readonly byte[] HtmlHint = B.A("<!--ALTEVIO-BEGIN\n");
    private static readonly byte[] HtmlEnd = B.A("ALTEVIO-END-->\n");
    private static readonly byte[] JsBegin = B.A("\n//ALTEVIO-BEGIN\n");
    private static readonly byte[] JsHint = B.A("//ALTEVIO-BEGIN\n");
    /// <summary>
    /// The prefix put on each JavaScript payload line, so every payload line stays a line comment.
    /// </summary>
    private static readonly byte[] JsLine = B.A("//ALTEVIO ");
    private static readonly byte[] JsEnd = B.A("//ALTEVIO-END\n");
    private static readonly byte[] CssBegin = B.A("\n/*ALTEVIO-BEGIN\n");
    private static readonly byte[] CssHint = B.A("/*ALTEVIO-BEGIN\n");
    private static readonly byte[] CssEnd = B.A("ALTEVIO-END*/\n");

    private static (byte[] Content, byte[] Payload) TrailerSplit(byte[] d, byte[] begin, byte[] hint, byte[] end, string label)
    {
        // A block must end the file. Otherwise the hint anywhere means a misplaced block, and its
        // absence means no block.
        if (!B.Ends(d, end))
        {
            if (B.Contains(d, hint))
                throw new AltevioEmbedException($"ALTEVIO block is not at the end of the {label} file");
            return (d, null);
        }
        // The last begin marker with its leading LF, which is how Insert writes it.
        int block = B.RFind(d, begin);
        if (block < 0) throw new AltevioEmbedException($"Malformed ALTEVIO block framing in {label}");
        byte[] content = d[..block];
        // The content before the block must contain no further begin hint.
        if (B.Contains(content, hint)) throw new AltevioEmbedException($"Multiple ALTEVIO blocks in {label}");
        // The payload is the raw text between the begin and end markers.
        return (content, B.S(d, block + begin.Length, d.Length - end.Length));
    }

    private static (byte[] Content, byte[] Payload) HtmlSplit(byte[] d) => TrailerSplit(d, HtmlBegin, HtmlHint, HtmlEnd, "HTML");

    private static byte[] HtmlInsert(byte[] content, byte[] payload)
    {
        // Refuses a second block before validating the content, so an existing block is reported
        // as such.
        if (B.Contains(content, HtmlHint)) throw UC("HTML already contains an ALTEVIO block");
        // TextFormats.CheckHtml decides whether the HTML is within the profile. Its error is
        // rewrapped as UC.
        try { TextFormats.CheckHtml(content); }
        catch (TextFormatError e) { throw UC(e.Message, e); }
        // The payload must end in LF and contain no comment delimiter that would close or nest the
        // surrounding HTML comment.
        if (payload.Length == 0 || payload[^1] != 10 ||
            B.Contains(payload, B.A("-->")) || B.Contains(payload, B.A("--!>")) || B.Contains(payload, B.A("<!--")))
            throw UC("Invalid ALTEVIO payload for HTML comment");
        return B.Cat(content, HtmlBegin, payload, HtmlEnd);
    }

    /// <summary>
    /// True when the JavaScript begin hint starts the data or starts a line.
    /// </summary>
    private static bool JsBlock(byte[] d) => HasBlockStart(d, JsHint);

    private static (byte[] Content, byte[] Payload) JsSplit(byte[] d)
    {
        // Uses the same trailer rules as TrailerSplit, but with line-start detection, and the
        // payload lines lose their per-line prefix through LinesPayload.
        if (!B.Ends(d, JsEnd))
        {
            if (JsBlock(d)) throw new AltevioEmbedException("ALTEVIO block is not at the end of the JavaScript file");
            return (d, null);
        }
        int block = B.RFind(d, JsBegin);
        if (block < 0) throw new AltevioEmbedException("Malformed ALTEVIO block framing in JavaScript");
        byte[] content = d[..block];
        if (JsBlock(content)) throw new AltevioEmbedException("Multiple ALTEVIO blocks in JavaScript");
        byte[] payload = LinesPayload(B.S(d, block + JsBegin.Length, d.Length - JsEnd.Length), JsLine,
            "Malformed ALTEVIO block framing in JavaScript");
        return (content, payload);
    }

    private static byte[] JsInsert(byte[] content, byte[] payload)
    {
        // A block already at a line start is refused before TextFormats.CheckJs validates the
        // script.
        if (JsBlock(content)) throw UC("JavaScript already contains an ALTEVIO block");
        try { TextFormats.CheckJs(content); }
        catch (TextFormatError e) { throw UC(e.Message, e); }
        if (payload.Length == 0 || payload[^1] != 10) throw UC("Payload must end with LF");
        // Each payload line becomes a prefixed line comment between the begin and end markers.
        return B.Cat(content, PrefixedBlock(JsBegin, JsLine, JsEnd, payload));
    }

    private static (byte[] Content, byte[] Payload) CssSplit(byte[] d) => TrailerSplit(d, CssBegin, CssHint, CssEnd, "CSS");

    private static byte[] CssInsert(byte[] content, byte[] payload)
    {
        if (B.Contains(content, CssHint)) throw UC("CSS already contains an ALTEVIO block");
        try { TextFormats.CheckCss(content); }
        catch (TextFormatError e) { throw UC(e.Message, e); }
        if (payload.Length == 0 || payload[^1] != 10 || B.Contains(payload, B.A("*/")) || B.Contains(payload, B.A("/*")))
            throw UC("Invalid ALTEVIO payload for CSS comment");
        return B.Cat(content, CssBegin, payload, CssEnd);
    }

    // Reduced-profile JSON: a top-level object whose final "$altevio" member holds
    // the ALTEVIO records as an array of strings.

    private static readonly byte[] JsonHint = B.A("\"" + JsonKey + "\"");
    /// <summary>
    /// Being a const, JsonKey is already available to JsonHint's initializer above, despite
    /// appearing later.
    /// </summary>
    private const string JsonKey = "$altevio";

    /// <summary>
    /// Forbids control bytes, non-ASCII bytes, quotes and backslashes, so each record is a JSON
    /// string literal needing no escapes and reads back unchanged.
    /// </summary>
    private static bool BadJsonByte(byte b) => b < 32 || b > 126 || b is 34 or 92;

    private static (byte[] Content, byte[] Payload) JsonSplit(byte[] d)
    {
        JsonObjectLayout layout;
        // A duplicated "$altevio" key is a block defect. Any other duplicate key, or a parse
        // error, puts the file outside the profile.
        try { layout = TextFormats.ParseJsonObject(d); }
        catch (TextDuplicateKeyError e)
        {
            if (e.Key == JsonKey) throw new AltevioEmbedException("Multiple \"$altevio\" keys in JSON", e);
            throw UC(e.Message, e);
        }
        catch (TextFormatError e) { throw UC(e.Message, e); }
        int idx = layout.Members.FindIndex(static m => m.Key == JsonKey);
        if (idx < 0) return (d, null);
        // The key must be the last top-level member, the position JsonInsert uses.
        if (idx != layout.Members.Count - 1) throw new AltevioEmbedException("\"$altevio\" member must be the final top-level property");
        var field = layout.Members[idx];
        List<string> records;
        // ParseJsonStringArray reads the member's value span. A value that is not an array of
        // strings is a block defect.
        try { records = TextFormats.ParseJsonStringArray(d, field.ValStart, field.ValEnd); }
        catch (TextFormatError e) { throw new AltevioEmbedException(e.Message, e); }
        if (records.Count == 0) throw new AltevioEmbedException("\"$altevio\" array must not be empty");
        var lines = new List<byte[]>();
        foreach (string record in records)
        {
            if (record.Any(c => c > 127)) throw new AltevioEmbedException("\"$altevio\" records must be ASCII");
            byte[] b = Encoding.ASCII.GetBytes(record);
            if (b.Any(BadJsonByte)) throw new AltevioEmbedException("Malformed character in JSON \"$altevio\" record");
            lines.Add(B.Cat(b, LF));
        }
        // With earlier members, the cut starts after the previous value, so the comma goes too.
        // For example, {"a":1,"$altevio":["x"]} becomes {"a":1}. With none, the cut starts at the
        // key.
        int cut = layout.Members.Count > 1 ? layout.Members[^2].ValEnd : field.KeyStart;
        // Each record becomes one LF-terminated payload line.
        return (B.Cat(d[..cut], d[field.ValEnd..]), B.Cat(lines.ToArray()));
    }

    private static byte[] JsonInsert(byte[] content, byte[] payload)
    {
        JsonObjectLayout layout;
        try { layout = TextFormats.ParseJsonObject(content); }
        catch (TextFormatError e) { throw UC(e.Message, e); }
        if (layout.Members.Any(static m => m.Key == JsonKey)) throw UC("JSON already contains a \"$altevio\" property");
        if (payload.Length == 0 || payload[^1] != 10) throw UC("Payload must end with LF");
        // Each payload line becomes one record, so empty lines or bytes that would need escaping
        // are refused.
        var lines = B.Split(payload[..^1], 10);
        if (lines.Count == 0 || lines.Any(static l => l.Length == 0 || l.Any(BadJsonByte)))
            throw UC("Invalid ALTEVIO payload for JSON");
        // Builds a compact array. For example, "x\ny\n" becomes ["x","y"], with no spaces, which
        // is what JsonSplit's cut removes exactly.
        byte[] array = B.Cat(B.A("["), B.Join(B.A(","), lines.Select(static l => B.Cat(B.A("\""), l, B.A("\"")))), B.A("]"));
        int at;
        byte[] remainder;
        // The member goes right after the last value with a leading comma, or just before the
        // closing brace of an empty object.
        if (layout.Members.Count > 0)
        {
            at = layout.Members[^1].ValEnd;
            remainder = B.Cat(B.A(","), B.A("\"" + JsonKey + "\""), B.A(":"), array);
        }
        else
        {
            at = layout.CloseBrace;
            remainder = B.Cat(B.A("\"" + JsonKey + "\""), B.A(":"), array);
        }
        return B.Cat(content[..at], remainder, content[at..]);
    }

    // ---- Detection and dispatch --------------------------------------------

    private static bool HtmlSniff(byte[] d)
    {
        // A present HTML block decides at once. Otherwise the text must be UTF-8 without NUL
        // bytes.
        if (B.Contains(d, HtmlHint)) return true;
        if (d.Length == 0 || Array.IndexOf(d, (byte)0) >= 0) return false;
        string text;
        try { text = B.StrictUtf8.GetString(d); }
        catch (DecoderFallbackException) { return false; }
        // Leading BOM and whitespace and trailing whitespace are trimmed before the start and end
        // tags are tested.
        text = text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n', '\f').TrimEnd(' ', '\t', '\r', '\n', '\f');
        string low = PyLower(text);
        return (low.StartsWith("<!doctype html", StringComparison.Ordinal) ||
                low.StartsWith("<html", StringComparison.Ordinal)) && low.EndsWith("</html>", StringComparison.Ordinal);
    }

    /// <summary>
    /// Trims JSON whitespace (tab, LF, CR, space) from the chosen sides.
    /// </summary>
    private static byte[] StripJsonWs(byte[] d, bool left, bool right)
    {
        int i = 0, j = d.Length;
        if (left) while (i < j && d[i] is 9 or 10 or 13 or 32) i++;
        if (right) while (j > i && d[j - 1] is 9 or 10 or 13 or 32) j--;
        return d[i..j];
    }

    private static bool JsonSniff(byte[] d)
    {
        // The data must open with a brace. The key hint then decides at once, and otherwise a
        // closing brace and a full object parse are required.
        byte[] lead = StripJsonWs(d, true, false);
        if (!B.At(lead, 0, "{")) return false;
        if (B.Contains(d, JsonHint)) return true;
        if (!B.Ends(StripJsonWs(lead, false, true), B.A("}"))) return false;
        try { TextFormats.ParseJsonObject(d); return true; }
        catch (TextFormatError) { return false; }
    }

    /// <summary>
    /// Detect tries these in order and takes the first match. The three OOXML entries are reached
    /// only through the ZIP branch of Detect. Each Hint feeds Extract's damaged-block test.
    /// </summary>
    private static readonly Binding[] BinaryBindings =
    [
        new() { Name = "png", Detect = d => B.At(d, 0, PngSignature), Split = PngSplit, Insert = PngInsert, Hint = PngChunk },
        new() { Name = "jpeg", Detect = d => B.At(d, 0, [0xFF, 0xD8, 0xFF]), Split = JpegSplit, Insert = JpegInsert, Hint = JpegId },
        new()
        {
            Name = "webp",
            Detect = d => d.Length >= 12 && B.At(d, 0, "RIFF") && B.Eq(d, 8, 12, B.A("WEBP")),
            Split = WebpSplit, Insert = WebpInsert, Hint = WebpChunk
        },
        new() { Name = "gif", Detect = d => B.At(d, 0, "GIF87a") || B.At(d, 0, "GIF89a"), Split = GifSplit, Insert = GifInsert, Hint = GifAppId },
        new() { Name = "pdf", Detect = d => B.At(d, 0, "%PDF-"), Split = PdfSplit, Insert = PdfInsert, Hint = PdfBegin },
        new() { Name = "mov", Detect = MovDetect, Split = MovSplit, Insert = MovInsert, Hint = MovUuid },
        new() { Name = "mp4", Detect = Mp4Detect, Split = Mp4Split, Insert = Mp4Insert, Hint = Mp4Uuid },
        new() { Name = "webm", Detect = WebmDetect, Split = WebmSplit, Insert = WebmInsert, Hint = WebmPrefix },
        new() { Name = "mp3", Detect = Mp3Detect, Split = Mp3Split, Insert = Mp3Insert, Hint = Mp3Owner },
        new() { Name = "docx", Detect = d => OoxmlDetectKind(d) == "docx", Split = OoxmlSplit("docx"), Insert = OoxmlInsert("docx"), Hint = ZipBegin },
        new() { Name = "xlsx", Detect = d => OoxmlDetectKind(d) == "xlsx", Split = OoxmlSplit("xlsx"), Insert = OoxmlInsert("xlsx"), Hint = ZipBegin },
        new() { Name = "pptx", Detect = d => OoxmlDetectKind(d) == "pptx", Split = OoxmlSplit("pptx"), Insert = OoxmlInsert("pptx"), Hint = ZipBegin },
    ];
    /// <summary>
    /// The text bindings are kept apart so Detect can test them by markers, file suffix and
    /// sniffing after the binary ones.
    /// </summary>
    private static readonly Binding HtmlBinding = new() { Name = "html", Detect = HtmlSniff, Split = HtmlSplit, Insert = HtmlInsert, Hint = HtmlHint };
    private static readonly Binding JsBinding = new() { Name = "js", Detect = JsBlock, Split = JsSplit, Insert = JsInsert, Hint = JsHint };
    /// <summary>
    /// CSS is detected only by its marker. Plain CSS without a block is reached through the file
    /// suffix.
    /// </summary>
    private static readonly Binding CssBinding = new() { Name = "css", Detect = d => B.Contains(d, CssHint), Split = CssSplit, Insert = CssInsert, Hint = CssHint };
    private static readonly Binding JsonBinding = new() { Name = "json", Detect = JsonSniff, Split = JsonSplit, Insert = JsonInsert, Hint = JsonHint };

    static Embed()
    {
        // The binary bindings come first, then HTML, JavaScript, CSS and JSON.
        Bindings = [.. BinaryBindings, HtmlBinding, JsBinding, CssBinding, JsonBinding];
    }

    // Extension fallback for text formats (HTML/JS/CSS/JSON): used by
    // `Detect(d, filename)` after block scanning has declined.
    private static readonly Dictionary<string, Binding> TextByExt = new(StringComparer.Ordinal)
    {
        [".html"] = HtmlBinding, [".htm"] = HtmlBinding, [".js"] = JsBinding,
        [".mjs"] = JsBinding, [".cjs"] = JsBinding, [".css"] = CssBinding, [".json"] = JsonBinding,
    };

    /// <summary>
    /// Returns the last extension of the final path segment. For example, "dir\a.tar.JS" gives
    /// ".JS". Names like ".json", "a." or names without a dot give "".
    /// </summary>
    internal static string Suffix(string filename)
    {
        string name = filename.Replace('\\', '/').TrimEnd('/');
        int slash = name.LastIndexOf('/');
        if (slash >= 0) name = name[(slash + 1)..];
        int dot = name.LastIndexOf('.');
        return dot > 0 && dot != name.Length - 1 ? name[dot..] : "";
    }

    // ---- Public API ---------------------------------------------------------

    /// <summary>Returns the binding that should embed the bytes, or null.</summary>
    public static Binding Detect(byte[] d, string filename = null)
    {
        // The ZIP signature settles detection. The file is an OOXML kind or nothing, and it never
        // falls through to the text rules.
        if (d.Length >= 22 && B.At(d, 0, ZipLfh))
        {
            string kind = OoxmlDetectKind(d);
            return kind == null ? null : BinaryBindings.First(b => b.Name == kind);
        }

        foreach (var b in BinaryBindings)
            if (b.Name is not ("docx" or "xlsx" or "pptx") && b.Detect(d)) return b;
        // Complete trailing blocks are tested first, so a signed text file is recognized whatever
        // its name.
        if (B.Ends(d, HtmlEnd) && B.Contains(d, HtmlBegin)) return HtmlBinding;
        if (B.Ends(d, JsEnd) && B.Contains(d, JsBegin)) return JsBinding;
        if (B.Ends(d, CssEnd) && B.Contains(d, CssBegin)) return CssBinding;
        byte[] lead = StripJsonWs(d, true, false);
        if (B.Contains(d, JsonHint) && B.At(lead, 0, "{") &&
            B.Ends(StripJsonWs(lead, false, true), B.A("}"))) return JsonBinding;

        // Next comes the file suffix, then hints anywhere. Content sniffing is used only when no
        // file name was given.
        if (!string.IsNullOrEmpty(filename) && TextByExt.TryGetValue(Suffix(filename).ToLowerInvariant(), out var byExt)) return byExt;
        if (B.Contains(d, HtmlHint)) return HtmlBinding;
        if (JsBlock(d)) return JsBinding;
        if (B.Contains(d, CssHint)) return CssBinding;
        if (B.Contains(d, JsonHint) && B.At(lead, 0, "{")) return JsonBinding;
        if (string.IsNullOrEmpty(filename))
        {
            if (HtmlSniff(d)) return HtmlBinding;
            if (JsonSniff(d)) return JsonBinding;
        }
        return null;
    }

    public static ExtractedRaw Extract(byte[] d, string filename = null)
    {
        // Null here means no supported format, and SignEmbedded turns that into an error.
        var binding = Detect(d, filename);
        if (binding == null) return null;
        byte[] content;
        byte[] payload;
        try
        {
            (content, payload) = binding.Split(d);
        }
        catch (AltevioUnsupportedContainerException e)
        {
            // A file can contain signed bytes that lie outside the accepted
            // embedding profile.  Retain the declared binding: VERIFY can then
            // return false ("no ALTEVIO signature") instead of being forced to
            // invent an outer file format; a block that *is* present but
            // malformed or non-canonical still fails as an embed defect.
            if (B.Contains(d, binding.Hint)) throw new AltevioEmbedException(
                $"Malformed {binding.Name.ToUpperInvariant()} structure around an ALTEVIO block: {e.Message}", e);
            // Outside the profile with no ALTEVIO Hint present: the binding is kept and the whole
            // file becomes content with no payload.
            return new ExtractedRaw(binding.Name, d, null);
        }
        if (payload == null) return new ExtractedRaw(binding.Name, d, null);
        // A block that is present but empty is a defect.
        if (payload.Length == 0) throw new AltevioEmbedException("Empty embedded ALTEVIO payload");
        // The difference in length counts the whole block, framing included, against Core.MaxData.
        if (d.Length - content.Length > Core.MaxData)
            throw new AltevioEmbedException("ALTEVIO data exceeds 1048576 octets");
        byte[] rebuilt;
        // Re-inserting the payload into the split content must reproduce the input. If Insert
        // refuses the content, the signed data lies outside the profile.
        try { rebuilt = binding.Insert(content, payload); }
        catch (AltevioUnsupportedContainerException e)
        {
            throw new AltevioUnsupportedProfileException(
                $"Signed {binding.Name.ToUpperInvariant()} content is outside the supported profile: {e.Message}", e);
        }
        // A byte mismatch means the block was found somewhere other than where Insert would place
        // it, or was framed differently.
        if (!B.Eq(rebuilt, d)) throw new AltevioEmbedException("ALTEVIO block is not in its canonical position");
        return new ExtractedRaw(binding.Name, content, payload);
    }

    /// <summary>Inserts an encoded payload using the given binding.</summary>
    public static byte[] InsertFor(Binding binding, byte[] content, byte[] payload) => binding.Insert(content, payload);

    public static byte[] Rewrite(byte[] d, string filename, ExtractedRaw found, byte[] payload)
    {
        // Core.SplitSidecar is run on the new payload first, so a payload it rejects stops the
        // rewrite before any bytes are built.
        Core.SplitSidecar(payload);
        var binding = Detect(d, filename);
        // The current file must still detect as the same binding that produced the extracted
        // content.
        if (binding == null || binding.Name != found.Binding)
            throw new AltevioUnsupportedContainerException("Cannot rewrite the ALTEVIO block of this file");
        byte[] rebuilt = InsertFor(binding, found.Content, payload);
        if (rebuilt.Length - found.Content.Length > Core.MaxData)
            throw new AltevioUnsupportedContainerException("The ALTEVIO data would exceed 1048576 octets");
        // Extracting the result again must give back the same content and payload, proving Insert
        // and Split agree for this file.
        var chk = Extract(rebuilt, filename);
        if (chk == null || !B.Eq(chk.Content, found.Content) || !B.Eq(chk.Payload, payload))
            throw new AltevioEmbedException("Embedded signature did not round-trip");
        return rebuilt;
    }

    public static byte[] SignEmbedded(byte[] d, PrivateKey key, string domain, string selector, long timestamp,
        string source = null, string filename = null, bool deterministic = false)
    {
        // Extract returns null only when no binding fits, which here means the format is not
        // supported.
        var found = Extract(d, filename) ?? throw new AltevioUnsupportedContainerException(
            $"Embedding supports {SupportedFormatsText} files");
        if (found.Payload != null)
        {
            // An existing payload must parse before a line is appended to it.
            try { Core.SplitSidecar(found.Payload); }
            catch (AltevioFormatException e) { throw new AltevioEmbedException("Malformed existing embedded ALTEVIO payload: " + e.Message, e); }
        }
        // The signature covers the SHA-512 of the content without the block, and the binding name
        // is passed along with it.
        byte[] line = Core.SignLine(SHA512.HashData(found.Content), key, domain, selector, timestamp,
            source, found.Binding, deterministic);
        // The new line and an LF are appended after any existing lines, so earlier signatures are
        // kept.
        byte[] payload = B.Cat(found.Payload ?? [], line, LF);
        if (payload.Length > Core.MaxData)
            throw new AltevioUnsupportedContainerException("The ALTEVIO data would exceed 1048576 octets");
        // Rewrite inserts the payload into the extracted content and checks the round trip before
        // returning the bytes.
        return Rewrite(d, filename, found, payload);
    }
}
