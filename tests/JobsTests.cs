/*
 * Covers key generation per algorithm, the names, records and URLs published for a key, sidecar
 * and record parsing, folder signing and offline verification. Most tests use one key generated
 * for the class, and the PNG and PDF inputs come from EmbedTests.Sample. Expected values are exact
 * strings and hashes, so any change to a published format shows up here.
 */
using System.Security.Cryptography;
using System.Text;
using A = Altevio.Altevio;

namespace Altevio.Tests;

public class JobsTests
{
    static readonly PrivateKey Key = A.GenerateKey();

    static byte[] Png() => EmbedTests.Sample("a.png");

    static byte[] Pdf() => EmbedTests.Sample("b.pdf");

    [Theory]
    [InlineData("mldsa87", 2592)]
    [InlineData("mldsa65", 1952)]
    public void GenerateKeyAndKeyAlgorithmAgreeForEachAlgorithm(string alg, int size)
    {
        Assert.Contains(alg, A.Algorithms);
        // The public key length is checked for each algorithm, and KeyAlgorithm must recognise
        // both the private key and the exported public key.
        var key = A.GenerateKey(alg);
        Assert.Equal(alg, A.KeyAlgorithm(key));
        Assert.Equal(size, A.PublicKey(key).Length);
        Assert.Equal(alg, A.KeyAlgorithm(A.PublicKey(key)));
    }

    [Fact]
    public void PublishingAKeyNamesItsOwnFingerprint()
    {
        var pub = A.PublicKey(Key);
        var ph = A.KeyFingerprint(pub);
        // The fingerprint is the Base64 of the SHA-512 hash of the raw public key, and that same
        // string is the ph value in the TXT record.
        Assert.Equal(Convert.ToBase64String(SHA512.HashData(pub)), ph);
        Assert.Equal("s1._altevio.example.com", A.DnsName("example.com", "s1"));
        Assert.Equal("v=ALTEVIO1; a=mldsa87; ph=" + ph, A.DnsTxtRecord(pub));
        // A revocation record names only the algorithm and leaves ph empty.
        Assert.Equal("v=ALTEVIO1; a=mldsa65; ph=", A.RevocationTxtRecord("mldsa65"));
        Assert.Equal("https://example.com/.well-known/altevio/s1.txt", A.HttpsKeyUrl("example.com", "s1"));
        Assert.Equal("https://example.com/.well-known/altevio/s1.pub", A.PublicKeyUrl("example.com", "s1"));
        // The HTTPS key file is the TXT record plus one newline, and the .pub file is the raw key
        // in Base64.
        Assert.Equal(A.DnsTxtRecord(pub) + "\n", A.HttpsKeyFile(pub));
        Assert.Equal(pub, Convert.FromBase64String(A.PublicKeyFile(pub)));
    }

    [Theory]
    [InlineData("Example.com", "s1")]
    [InlineData("localhost", "s1")]
    [InlineData("example.com.", "s1")]
    [InlineData("example.123", "s1")]
    [InlineData("example.com", "a_b")]
    [InlineData("example.com", "-s")]
    public void PublishingRefusesAnInvalidDomainOrSelector(string domain, string selector)
    {
        // Cases: an uppercase letter, a single-label name, a trailing dot, an all-digit last
        // label, an underscore in the selector and a leading hyphen in the selector. All three
        // builders must throw for each.
        Assert.Throws<AltevioFormatException>(() => A.DnsName(domain, selector));
        Assert.Throws<AltevioFormatException>(() => A.HttpsKeyUrl(domain, selector));
        Assert.Throws<AltevioFormatException>(() => A.PublicKeyUrl(domain, selector));
    }

    [Fact]
    public void ParseSidecarAndParseRecordReadTwoRecords()
    {
        var content = "hello\n"u8.ToArray();
        var one = A.SignDetached(content, "example.com", "s1", Key, "https://example.com/a", 1700000000);
        // Passing the first sidecar as the last argument appends a second record, so the parsed
        // sidecar holds one line per record in signing order.
        var lines = A.ParseSidecar(A.SignDetached(content, "example.org", "s2", Key, null, 1700000001, false, one));
        Assert.Equal(2, lines.Count);
        var first = A.ParseRecord(lines[0]);
        Assert.Equal(("example.com", "s1", 1700000000L, "https://example.com/a"), (first.Domain, first.Selector, first.Time, first.Source));
        Assert.Equal(SHA512.HashData(content), first.Digest);
        var second = A.ParseRecord(Encoding.ASCII.GetBytes(lines[1]));
        Assert.Equal(("example.org", "s2"), (second.Domain, second.Selector));
        Assert.Equal(A.PublicKey(Key), second.PublicKey);
    }

    [Theory]
    [InlineData("d=example.com", "d=ex\u00e9mple.com")]
    [InlineData("bh=", "bh=A")]
    [InlineData("t=1700000000", "t=01700000000")]
    [InlineData("s=s1; ", "")]
    public void ParseRecordRefusesNonAsciiOrADamagedField(string from, string to)
    {
        // Each case damages one field of a valid line: a non-ASCII domain, a Base64 value with an
        // extra leading character, a time with a leading zero, or a missing selector.
        var line = A.ParseSidecar(A.SignDetached("x"u8.ToArray(), "example.com", "s1", Key, null, 1700000000))[0].Replace(from, to);
        // Latin1 turns é into a single byte above 0x7F rather than a UTF-8 pair.
        Assert.Throws<AltevioFormatException>(() => A.ParseRecord(Encoding.Latin1.GetBytes(line)));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SignFolderSignsOnceAndKeepsWhatIsSigned(bool embed)
    {
        var root = Directory.CreateTempSubdirectory("jobs-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "sub"));
            Directory.CreateDirectory(Path.Combine(root, ".git"));
            File.WriteAllBytes(Path.Combine(root, "a.png"), Png());
            File.WriteAllBytes(Path.Combine(root, "sub", "b.pdf"), Pdf());
            File.WriteAllText(Path.Combine(root, "c.txt"), "text\n");
            File.WriteAllText(Path.Combine(root, ".git", "config"), "x\n");
            File.WriteAllText(Path.Combine(root, "d.txt"), "signed\n");
            // d.txt already has a sidecar from the same domain and selector, and e.png has one
            // from another signer. The symlink and the .git folder are there to be skipped.
            File.WriteAllBytes(Path.Combine(root, "d.txt.altevio"), A.SignDetached("signed\n"u8.ToArray(), "example.com", "s1", Key));
            File.WriteAllBytes(Path.Combine(root, "e.png"), Png());
            File.WriteAllBytes(Path.Combine(root, "e.png.altevio"), A.SignDetached(Png(), "example.org", "o1", Key));
            File.CreateSymbolicLink(Path.Combine(root, "link.txt"), Path.Combine(root, "c.txt"));
            var warns = new List<string>();

            var changed = A.SignFolder(root, "example.com", "s1", Key, embed, warn: warns.Add).Select(p => Path.GetRelativePath(root, p));
            // When embedding, a.png and b.pdf carry the record inside them. e.png already has
            // another signer's sidecar, so its record joins that sidecar and a warning about other
            // signers is raised. c.txt gets a sidecar, and d.txt is left alone in both modes.
            string[] expected = embed
                ? ["a.png", "c.txt.altevio", "e.png.altevio", Path.Combine("sub", "b.pdf")]
                : ["a.png.altevio", "c.txt.altevio", "e.png.altevio", Path.Combine("sub", "b.pdf.altevio")];
            Assert.Equal(expected, changed);
            Assert.Equal(embed ? 1 : 0, warns.Count(w => w.Contains("other signers")));
            // A second run must change nothing.
            Assert.Empty(A.SignFolder(root, "example.com", "s1", Key, embed, warn: warns.Add));
            Assert.False(File.Exists(Path.Combine(root, ".git", "config.altevio")));
            Assert.False(File.Exists(Path.Combine(root, "link.txt.altevio")));

            foreach (var f in new[] { "a.png", "c.txt", "d.txt", "e.png", Path.Combine("sub", "b.pdf") })
            {
                var path = Path.Combine(root, f);
                var sidecar = File.Exists(path + ".altevio") ? File.ReadAllBytes(path + ".altevio") : null;
                var results = A.VerifyOffline(File.ReadAllBytes(path), sidecar, f);
                Assert.NotEmpty(results);
                // Every record on every file must verify, whether it is embedded or in a sidecar.
                Assert.All(results, r => Assert.True(r.Valid, f + ": " + r.Reason));
            }
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void VerifyOfflineReportsChangedContentUnknownAlgorithmAndUnsigned()
    {
        var content = "original\n"u8.ToArray();
        var sidecar = A.SignDetached(content, "example.com", "s1", Key);
        Assert.True(Assert.Single(A.VerifyOffline(content, sidecar)).Valid);

        var changed = Assert.Single(A.VerifyOffline("originaL\n"u8.ToArray(), sidecar));
        Assert.Equal((false, "Content digest mismatch"), (changed.Valid, changed.Reason));

        // After the algorithm name is swapped, the record is still readable, so it is reported
        // with its algorithm and domain but marked invalid.
        var unknown = Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(sidecar).Replace("a=mldsa87", "a=slhdsa256"));
        var r = Assert.Single(A.VerifyOffline(content, unknown));
        Assert.Equal(("slhdsa256", "example.com", false), (r.Algorithm, r.Domain, r.Valid));
        Assert.Contains("Unsupported signature algorithm", r.Reason);

        // Content with no sidecar and a PNG with no embedded record both give an empty list rather
        // than an error.
        Assert.Empty(A.VerifyOffline(content));
        Assert.Empty(A.VerifyOffline(Png(), null, "a.png"));
    }
}
