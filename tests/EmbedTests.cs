/*
 * Round-trips signatures embedded inside files of each supported format and checks when a file
 * falls back to a detached sidecar. Sample builds the minimal input for each extension and is
 * shared with the other test classes. Each test signs with one key generated once for the class,
 * then checks extraction, offline verification and stripping against the unsigned bytes.
 */
using System.IO.Compression;
using System.Text;
using A = Altevio.Altevio;

namespace Altevio.Tests;

public class EmbedTests
{
    private static readonly PrivateKey Key = A.GenerateKey();

    // The smallest input each binding accepts: real 1x1 PNG, GIF and WebP images, and bare
    // container structures for the rest. The other tests take their PNG and PDF from here too.
    internal static byte[] Sample(string name)
    {
        byte[] Hex(string h) => Convert.FromHexString(h);
        byte[] Text(string s) => Encoding.ASCII.GetBytes(s);
        byte[] Zip(string part)
        {
            var ms = new MemoryStream();
            // The archive is disposed before ToArray, which writes its central directory;
            // leaveOpen keeps the stream readable after that.
            using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (var n in new[] { "[Content_Types].xml", part })
                    using (var w = new StreamWriter(z.CreateEntry(n).Open())) w.Write("<x/>");
            return ms.ToArray();
        }
        // Any extension not listed, .json included, gets a small JSON object.
        return Path.GetExtension(name) switch
        {
            ".png" => Hex("89504e470d0a1a0a0000000d494844520000000100000001010300000025db56ca00000003504c5445ff000019e209370000000a4944415408d76360000000020001e221bc330000000049454e44ae426082"),
            ".jpg" => Hex("ffd8ffe000104a46494600010100000100010000ffda0008010100003f0000ffd9"),
            ".webp" => Hex("524946461c000000574542505650384c0f0000002f000000000710fd8ffe0722a2ff0100"),
            ".gif" => Hex("47494638396101000100f00000ff000000000021f90400000000002c00000000010001000002024401003b"),
            ".pdf" => Text("%PDF-1.4\n1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n2 0 obj\n<< /Type /Pages /Kids [3 0 R] /Count 1 >>\nendobj\n3 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 10 10] >>\nendobj\nxref\n0 4\n0000000000 65535 f \n0000000009 00000 n \n0000000058 00000 n \n0000000115 00000 n \ntrailer\n<< /Size 4 /Root 1 0 R >>\nstartxref\n184\n%%EOF\n"),
            ".mov" => Hex("0000001466747970717420200000020071742020000000086d6f6f76"),
            ".mp4" => Hex("000000106674797069736f6d00000200000000086d6f6f76"),
            ".webm" => Hex("1a45dfa3874282847765626d1853806780"),
            ".mp3" => Hex("fffb9064000000000000"),
            ".docx" => Zip("word/document.xml"),
            ".xlsx" => Zip("xl/workbook.xml"),
            ".pptx" => Zip("ppt/presentation.xml"),
            ".html" => Text("<!doctype html>\n<html><body>hi</body></html>\n"),
            ".js" => Text("console.log(1);\n"),
            ".css" => Text("body { color: red; }\n"),
            _ => Text("{\"a\": 1}\n"),
        };
    }

    [Theory]
    [InlineData("png"), InlineData("jpeg", "s.jpg"), InlineData("webp"), InlineData("gif"), InlineData("pdf"),
     InlineData("mov"), InlineData("mp4"), InlineData("webm"), InlineData("mp3"), InlineData("docx"),
     InlineData("xlsx"), InlineData("pptx"), InlineData("html"), InlineData("js"), InlineData("css"), InlineData("json")]
    public void EveryFormatCarriesTwoRecordsAndStripsToTheOriginal(string format, string? name = null)
    {
        // Only jpeg passes a file name, because its extension is .jpg rather than the format name.
        name ??= "s." + format;
        var original = Sample(name);
        var once = A.SignEmbedded(original, "example.com", "a", Key, filename: name);
        // Signing the signed output again adds a second record rather than replacing the first.
        var twice = A.SignEmbedded(once, "example.com", "b", Key, filename: name);
        Assert.Equal(format, A.ExtractEmbedded(twice, name)!.Format);
        // Both records must verify, in the order they were added.
        Assert.Equal(["a", "b"], A.VerifyOffline(twice, filename: name).Where(r => r.Valid).Select(r => r.Selector));
        // Stripping both records must give back the exact unsigned bytes, and the content
        // extracted after a single signing must equal them too.
        Assert.Equal(original, A.StripEmbedded(twice, name));
        Assert.Equal(original, A.ExtractEmbedded(once, name)!.Content);
    }

    [Fact]
    public void JpegPayloadOverOneSegmentRoundTrips()
    {
        var original = Sample("s.jpg");
        var signed = original;
        // No file name is given, so the format must be found from the bytes alone.
        for (int i = 0; i < 7; i++)
            signed = A.SignEmbedded(signed, "example.com", "s" + i, Key);
        // Seven records push the payload past 65523 bytes, beyond what the test treats as one
        // segment, yet all of them must still verify and strip.
        Assert.True(A.ExtractEmbedded(signed)!.Payload.Length > 65523);
        Assert.Equal(7, A.VerifyOffline(signed).Count(r => r.Valid));
        Assert.Equal(original, A.StripEmbedded(signed));
    }

    [Fact]
    public void BracedTextIsJsonOnlyWhenItParsesAndDuplicateKeysFallBackToDetached()
    {
        var block = "{ run(); }"u8.ToArray();
        // With a .js name the braces are script. Without a name the text is not valid JSON, so no
        // format is found and SignFile goes detached.
        Assert.Equal("js", A.DetectFormat(block, "block.js"));
        Assert.Equal("embedded", A.SignFile(block, "example.com", "a", Key, filename: "block.js").Mode);
        Assert.Null(A.DetectFormat(block));
        Assert.Equal("detached", A.SignFile(block, "example.com", "a", Key).Mode);

        var dup = "{\"a\":1,\"a\":2}"u8.ToArray();
        // Duplicate keys give a result with no payload, so SignFile leaves the file byte for byte
        // and writes a sidecar that verifies.
        Assert.Null(A.ExtractEmbedded(dup, "d.json")!.Payload);
        var r = A.SignFile(dup, "example.com", "a", Key, filename: "d.json");
        Assert.Equal("detached", r.Mode);
        Assert.Equal(dup, r.File);
        Assert.True(A.VerifyOffline(r.File, r.Sidecar, "d.json").Single().Valid);
    }
}
