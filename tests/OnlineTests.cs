/*
 * Exercises online verification and key lookup against a test DNS zone, signing with a private key
 * read from a PEM file in the repository. Each test picks a domain set up for one outcome and
 * checks the status, the TXT answer or the exact error text.
 */
using A = Altevio.Altevio;

namespace Altevio.Tests;

// Runs against the DNS stand-in of stubs/start.sh (stubs/dns/up.sh): signed.example is signed,
// plain.example is unsigned, broken.example has bad signatures; plain.example maps to 127.0.0.1.
public class OnlineTests
{
    static readonly byte[] Content = "online test content"u8.ToArray();

    static readonly PrivateKey TestKey = LoadTestKey();

    static PrivateKey LoadTestKey()
    {
        // Climbs from the test binary folder until it finds the solution file, so the key path
        // does not depend on where the build output lands.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Altevio.slnx"))) dir = dir.Parent!;
        return A.LoadPrivateKey(File.ReadAllBytes(Path.Combine(dir.FullName, "stubs", "dns", "test-key.pem")));
    }

    [Fact]
    public void VerifyOnlineAuthenticatesTheKeyThroughDnssec()
    {
        // A DNSSEC-secure answer holding the key's TXT record takes the single record to
        // VerifiedDnssec, and the report counts as verified.
        var report = A.Verify(Content, A.SignDetached(Content, "signed.example", "key", TestKey));
        Assert.Equal(A.VerifiedDnssec, Assert.Single(report.Records).Status);
        Assert.Contains(A.VerifiedDnssec, A.Statuses);
        Assert.True(A.IsVerified(report));
    }

    [Theory]
    [InlineData("cloudflare")]
    [InlineData("google")]
    [InlineData("quad9")]
    public void LookupKeyReturnsTheSignedRecordThroughEachResolver(string resolver)
    {
        Assert.Contains(resolver, A.Resolvers.Keys);
        // Each named resolver must give a secure answer holding exactly the key's TXT record.
        var answer = A.LookupKey("signed.example", "key", resolver);
        Assert.Equal("secure", answer.State);
        Assert.Equal(A.DnsTxtRecord(A.PublicKey(TestKey)), Assert.Single(answer.Txt));
    }

    [Fact]
    public void FetchHttpsKeyRefusesAHostThatIsNotPublic()
    {
        // plain.example resolves to loopback, so the HTTPS fetch stops before any connection is
        // made.
        var e = Assert.Throws<AltevioDiscoveryException>(() => A.FetchHttpsKey("plain.example", "key"));
        Assert.Equal("Publisher host plain.example does not resolve to public addresses only", e.Message);
    }

    [Fact]
    public void LookupKeyOfAnUnsignedZoneIsInsecure()
    {
        // An unsigned zone still returns the record, marked insecure rather than failing.
        var answer = A.LookupKey("plain.example", "key");
        Assert.Equal("insecure", answer.State);
        Assert.Equal(A.DnsTxtRecord(A.PublicKey(TestKey)), Assert.Single(answer.Txt));
    }

    [Theory]
    [InlineData("signed.example", "none", "Unusable DNS response (NXDOMAIN)")]
    [InlineData("broken.example", "key", "Unusable DNS response (SERVFAIL)")]
    public void LookupKeyOfAMissingOrBogusRecordFails(string domain, string selector, string message)
    {
        var e = Assert.Throws<AltevioDiscoveryException>(() => A.LookupKey(domain, selector));
        Assert.Equal(message, e.Message);
    }

    [Theory]
    [InlineData("signed.example", "gone", false, null, A.Revoked, "revokes this selector")]
    [InlineData("plain.example", "key", false, null, A.UnableToVerify, "Publisher HTTPS key file unavailable: Publisher host plain.example does not resolve to public addresses only")]
    [InlineData("signed.example", "key", true, null, A.UnableToVerify, "DNS key fingerprint does not match the enclosed key")]
    [InlineData("signed.example", "key", false, "mldsa65", A.UnableToVerify, "Algorithm mldsa87 is refused by local policy")]
    public void VerifyOnlineBranches(string domain, string selector, bool otherKey, string? allowed, string status, string reason)
    {
        // Cases: a selector that is revoked, an insecure zone whose HTTPS key host is not public,
        // a key other than the published one, and a policy that allows only mldsa65 for an mldsa87
        // signature. None of them may count as verified.
        var key = otherKey ? A.GenerateKey() : TestKey;
        var report = A.Verify(Content, A.SignDetached(Content, domain, selector, key),
            algorithms: allowed == null ? null : [allowed]);
        var result = Assert.Single(report.Records);
        Assert.Equal(status, result.Status);
        Assert.Contains(reason, result.Reason);
        Assert.False(A.IsVerified(report));
    }

    [Fact]
    public void VerifyWithAnUnknownResolverThrows()
    {
        var sidecar = A.SignDetached(Content, "signed.example", "key", TestKey);
        // An unknown resolver name is thrown to the caller rather than reported as a status on a
        // record.
        var e = Assert.Throws<AltevioException>(() => A.Verify(Content, sidecar, resolver: "nope"));
        Assert.StartsWith("Unknown resolver 'nope'", e.Message);
    }
}
