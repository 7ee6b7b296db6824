/*
 * Models DNS names and records in wire form, builds outgoing queries and turns raw DNS response
 * bytes into structured messages. DnsWireName keeps a name as raw label bytes, compares names
 * case-insensitively for ASCII letters and produces a lowercased canonical wire form. Query writes
 * one question plus an OPT record. Parse walks the header, the question section and three record
 * sections, following compression pointers through ReadName, and throws DnsFormatException on
 * malformed or trailing bytes. Rrsets then groups the parsed records, using CanonicalRdata to drop
 * duplicates.
 */
using System.IO;
using System.Text;

namespace Altevio;

sealed class DnsWireName : IEquatable<DnsWireName>
{
    /// <summary>
    /// The root name has zero labels; ToString renders it as "." and CanonicalWire as a single zero
    /// byte.
    /// </summary>
    public static readonly DnsWireName Root = new([]);

    public byte[][] Labels { get; }

    public DnsWireName(byte[][] labels) => Labels = labels;

    public static DnsWireName FromText(string text)
    {
        // Only one trailing dot is stripped, so "a.b" and "a.b." give the same name and "" or "."
        // yield Root; Split keeps empty pieces, so "a..b" gets an empty middle label.
        string trimmed = text.EndsWith('.') ? text[..^1] : text;
        if (trimmed.Length == 0) return Root;
        return new DnsWireName(trimmed.Split('.')
            .Select(l => Encoding.ASCII.GetBytes(l)).ToArray());
    }

    public DnsWireName Parent()
    {
        if (Labels.Length == 0) throw new DnsFormatException(
            "The root has no parent");
        return new DnsWireName(Labels[1..]);
    }

    /// <summary>
    /// Compares the rightmost other.Labels.Length labels, so a name is a subdomain of itself and
    /// every name is a subdomain of Root, whose empty suffix always matches.
    /// </summary>
    public bool IsSubdomainOf(DnsWireName other) =>
        Labels.Length >= other.Labels.Length
        && new DnsWireName(Labels[(Labels.Length - other.Labels.Length)..])
            .Equals(other);

    /// <summary>
    /// Each label is written as a length byte and then its bytes, with only A–Z folded to
    /// lowercase, followed by a closing zero byte; "Ex.COM." becomes 02 e x 03 c o m 00.
    /// </summary>
    public byte[] CanonicalWire()
    {
        using var m = new MemoryStream();
        foreach (byte[] label in Labels)
        {
            m.WriteByte((byte)label.Length);
            foreach (byte c in label) m.WriteByte(c is >= 0x41 and <= 0x5A
                ? (byte)(c + 0x20) : c);
        }
        m.WriteByte(0);
        return m.ToArray();
    }

    /// <summary>
    /// Only ASCII uppercase is folded, so every other byte, including non-ASCII, must match
    /// exactly.
    /// </summary>
    public bool Equals(DnsWireName? other)
    {
        if (other is null || other.Labels.Length != Labels.Length) return false;
        for (int i = 0; i < Labels.Length; i++)
        {
            byte[] a = Labels[i], b = other.Labels[i];
            if (a.Length != b.Length) return false;
            for (int j = 0; j < a.Length; j++)
                if (Lower(a[j]) != Lower(b[j])) return false;
        }
        return true;
    }

    static byte Lower(byte c) =>
        c is >= 0x41 and <= 0x5A ? (byte)(c + 0x20) : c;

    public override bool Equals(object? obj) => Equals(obj as DnsWireName);
    /// <summary>
    /// The hash is built from the canonical wire form, so names that Equals treats as equal also
    /// hash equal.
    /// </summary>
    public override int GetHashCode() =>
        Convert.ToHexString(CanonicalWire()).GetHashCode();
    public override string ToString() => Labels.Length == 0
        ? "." : string.Join(".", Labels.Select(l => B.Latin1.GetString(l))) + ".";
}

sealed class DnsRecord
{
    public required DnsWireName Name { get; init; }
    public required int Type { get; init; }
    public required int Class { get; init; }
    public required uint Ttl { get; init; }
    public required byte[] Rdata { get; init; }
    /// <summary>
    /// Target is set only for CNAME, and Signer and Covers only for RRSIG; Covers stays 0
    /// otherwise, so it only separates RRSIG sets in Rrsets.
    /// </summary>
    public DnsWireName? Target { get; init; }
    public DnsWireName? Signer { get; init; }
    public int Covers { get; init; }
}

sealed class DnsMessage
{
    public const int A = 1, CNAME = 5, SOA = 6, TXT = 16, OPT = 41, DS = 43,
        RRSIG = 46, DNSKEY = 48, NSEC3 = 50;
    /// <summary>
    /// Bit masks over the 16-bit header flags word.
    /// </summary>
    public const int QR = 0x8000, TC = 0x0200, RD = 0x0100, RA = 0x0080,
        AD = 0x0020, CD = 0x0010;

    public int Id { get; init; }
    public int Flags { get; init; }
    /// <summary>
    /// Parse stores the combined code here: the header's low 4 bits plus the OPT extended bits
    /// shifted left by 4.
    /// </summary>
    public int Rcode { get; set; } = 0;

    public List<(DnsWireName Name, int Type, int Class)> Question { get; } = [];
    public List<DnsRecord> Answer { get; } = [];
    public List<DnsRecord> Authority { get; } = [];
    public List<(int Code, byte[] Data)> Options { get; } = [];

    public static byte[] Query(DnsWireName name, int type)
    {
        using var m = new MemoryStream();
        // Header with ID 0, RD and AD set, one question and one additional record for the OPT
        // written below.
        m.Write(new byte[] { 0, 0, (byte)(RD >> 8), (byte)AD,
            0, 1, 0, 0, 0, 0, 0, 1 });
        foreach (byte[] label in name.Labels)
        {
            m.WriteByte((byte)label.Length);
            m.Write(label);
        }
        m.WriteByte(0);
        m.Write(B.ToBe16(type));
        // Question class 1, the Internet class.
        m.Write(B.ToBe16(1));
        // EDNS(0): UDP payload 1232, DO bit [RFC6891][RFC3225].
        m.Write(new byte[] { 0, 0, 41, 0x04, 0xD0, 0, 0, 0x80, 0, 0, 0 });
        return m.ToArray();
    }

    /// <summary>
    /// On return pos lies just past the name, or just past the first compression pointer if one was
    /// followed, because the rest of the name lives elsewhere in the message.
    /// </summary>
    static DnsWireName ReadName(byte[] m, ref int pos)
    {
        var labels = new List<byte[]>();
        int p = pos;
        bool jumped = false;
        // totalLen starts at 1 to count the closing zero byte, so the 255 limit covers the whole
        // encoded name.
        int jumps = 0, totalLen = 1;
        while (true)
        {
            if (p >= m.Length) throw new DnsFormatException("Truncated DNS name");
            int len = m[p];
            if ((len & 0xC0) == 0xC0)
            {
                if (p + 1 >= m.Length) throw new DnsFormatException(
                    "Truncated DNS pointer");
                int target = ((len & 0x3F) << 8) | m[p + 1];
                if (!jumped) pos = p + 2;
                jumped = true;
                // Pointers must aim strictly before the current byte, which rules out loops; the
                // 128-jump cap is a second bound.
                if (target >= p || ++jumps > 128) throw new DnsFormatException(
                    "Bad DNS compression pointer");
                p = target;
                continue;
            }
            if ((len & 0xC0) != 0)
                throw new DnsFormatException("Bad DNS label type");
            p++;
            if (len == 0) break;
            if (p + len > m.Length) throw new DnsFormatException(
                "Truncated DNS label");
            totalLen += len + 1;
            if (totalLen > 255) throw new DnsFormatException(
                "DNS name too long");
            labels.Add(m[p..(p + len)]);
            p += len;
        }
        if (!jumped) pos = p;
        return new DnsWireName(labels.ToArray());
    }

    public static DnsMessage Parse(byte[] m)
    {
        if (m.Length < 12) throw new DnsFormatException("DNS message too short");
        var msg = new DnsMessage { Id = B.Be16(m, 0), Flags = B.Be16(m, 2) };
        // QDCOUNT, ANCOUNT, NSCOUNT and ARCOUNT; the loop below uses indexes 1 to 3 for the
        // answer, authority and additional sections.
        int[] counts = [B.Be16(m, 4), B.Be16(m, 6), B.Be16(m, 8), B.Be16(m, 10)];
        int pos = 12;
        for (int i = 0; i < counts[0]; i++)
        {
            DnsWireName name = ReadName(m, ref pos);
            if (pos + 4 > m.Length) throw new DnsFormatException(
                "Truncated question");
            msg.Question.Add((name, B.Be16(m, pos), B.Be16(m, pos + 2)));
            pos += 4;
        }
        int edns = 0;
        bool sawOpt = false;
        for (int section = 1; section <= 3; section++)
        {
            for (int i = 0; i < counts[section]; i++)
            {
                DnsWireName name = ReadName(m, ref pos);
                if (pos + 10 > m.Length) throw new DnsFormatException(
                    "Truncated resource record");
                int type = B.Be16(m, pos), @class = B.Be16(m, pos + 2);
                uint ttl = B.Be32(m, pos + 4);
                int rdlength = B.Be16(m, pos + 8);
                pos += 10;
                if (pos + rdlength > m.Length) throw new DnsFormatException(
                    "Truncated rdata");
                // RDATA is read through offsets into the whole message because names inside it may
                // use compression pointers that point back into earlier bytes.
                int rdata = pos;
                byte[] rdataBytes = m[rdata..(rdata + rdlength)];
                pos += rdlength;
                DnsWireName? target = null, signer = null;
                int covers = 0;
                if (type == CNAME)
                {
                    int rp = rdata;
                    target = ReadName(m, ref rp);
                    // A CNAME target must end exactly where the RDATA ends.
                    if (rp != pos) throw new DnsFormatException("Bad CNAME rdata");
                }
                else if (type == SOA)
                {
                    int rp = rdata;
                    ReadName(m, ref rp);
                    ReadName(m, ref rp);
                    // Two names must be followed by exactly 20 bytes (five 32-bit fields).
                    if (rp + 20 != pos) throw new DnsFormatException("Bad SOA rdata");
                }
                else if (type == RRSIG)
                {
                    // The signer name starts after 18 fixed bytes; it may end before pos because
                    // the signature follows it.
                    if (rdlength < 19) throw new DnsFormatException("Bad RRSIG rdata");
                    covers = B.Be16(m, rdata);
                    int sp = rdata + 18;
                    signer = ReadName(m, ref sp);
                    if (sp > pos) throw new DnsFormatException("Bad RRSIG rdata");
                }
                else if (type == TXT)
                {
                    // The length-prefixed strings must fill the RDATA exactly: for 03 a b c 01 x,
                    // q goes 0, 4, 6 and equals the length.
                    int q = 0;
                    while (q < rdataBytes.Length) q += 1 + rdataBytes[q];
                    if (q != rdataBytes.Length) throw new DnsFormatException("Bad TXT rdata");
                }
                if (type == OPT)
                {
                    // OPT is accepted only once, only in the additional section and only with the
                    // root as owner.
                    if (section != 3 || sawOpt || name.Labels.Length != 0)
                        throw new DnsFormatException("Bad OPT record");
                    sawOpt = true;
                    edns = (int)(ttl >> 24);
                    int op = 0;
                    while (op < rdataBytes.Length)
                    {
                        if (op + 4 > rdataBytes.Length) throw new DnsFormatException(
                            "Bad EDNS option");
                        int code = B.Be16(rdataBytes, op);
                        int olen = B.Be16(rdataBytes, op + 2);
                        if (op + 4 + olen > rdataBytes.Length) throw new DnsFormatException(
                            "Bad EDNS option");
                        msg.Options.Add((code,
                            rdataBytes[(op + 4)..(op + 4 + olen)]));
                        op += 4 + olen;
                    }
                }
                else
                {
                    var record = new DnsRecord
                    {
                        Name = name, Type = type, Class = @class, Ttl = ttl,
                        Rdata = rdataBytes, Target = target, Signer = signer,
                        Covers = covers,
                    };
                    // Additional-section records other than OPT are validated but not kept.
                    if (section == 1) msg.Answer.Add(record);
                    else if (section == 2) msg.Authority.Add(record);
                }
            }
        }
        if (pos != m.Length) throw new DnsFormatException(
            "Trailing data in DNS message");
        msg.Rcode = (msg.Flags & 0xF) | (edns << 4);
        return msg;
    }

    /// <summary>
    /// Group records into RRsets (same owner, type, class, and covered
    /// type) with duplicate RDATA removed [RFC4035 5.3.1].
    /// </summary>
    public static List<List<DnsRecord>> Rrsets(IEnumerable<DnsRecord> records)
    {
        var sets = new List<List<DnsRecord>>();
        foreach (DnsRecord r in records)
        {
            // Each set is keyed by its first record; the linear search makes grouping quadratic in
            // record count.
            List<DnsRecord>? set = sets.FirstOrDefault(s =>
                s[0].Name.Equals(r.Name) && s[0].Type == r.Type
                && s[0].Class == r.Class && s[0].Covers == r.Covers);
            if (set is null) sets.Add([r]);
            else if (!set.Any(x => CanonicalRdata(x).AsSpan()
                .SequenceEqual(CanonicalRdata(r))))
                set.Add(r);
        }
        return sets;
    }

    /// <summary>
    /// Canonicalized RDATA: the downcased target name for CNAME records,
    /// the raw data otherwise [RFC4034 6.2].
    /// </summary>
    public static byte[] CanonicalRdata(DnsRecord r) =>
        r.Type switch
        {
            CNAME => r.Target!.CanonicalWire(),
            _ => r.Rdata,
        };

    /// <summary>
    /// Codes without a name fall back to their decimal text.
    /// </summary>
    public static string RcodeText(int rcode) => rcode switch
    {
        0 => "NOERROR", 1 => "FORMERR", 2 => "SERVFAIL", 3 => "NXDOMAIN",
        4 => "NOTIMP", 5 => "REFUSED", 6 => "YXDOMAIN", 7 => "YXRRSET",
        8 => "NXRRSET", 9 => "NOTAUTH", 10 => "NOTZONE", 16 => "BADVERS",
        23 => "BADCOOKIE", _ => rcode.ToString(),
    };
}
