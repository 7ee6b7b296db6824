/*
 * Tests trusted timestamps on signatures against a local time-stamping authority whose URL and
 * root certificate come from environment variables. Stamp runs the full exchange: it builds a
 * request for the signed bytes, fetches the response, and then attaches the token after checking
 * it under the loaded roots, optionally as a renewal.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using A = Altevio.Altevio;

namespace Altevio.Tests;

// Needs the stand-in TSA (stubs/tsa/up.sh): ALTEVIO_TSA_URL and ALTEVIO_TSA_ROOT name its URL and root PEM.
public class TimestampTests
{
    /// <summary>
    /// A missing variable throws while the static fields below are initialised, so every test in
    /// the class fails instead of running without a TSA.
    /// </summary>
    static string Setting(string name) =>
        Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException(name + " is not set; run under stubs/start.sh");
    static readonly string Url = Setting("ALTEVIO_TSA_URL");
    static readonly string RootPem = File.ReadAllText(Setting("ALTEVIO_TSA_ROOT"));
    static readonly byte[] Png = EmbedTests.Sample("a.png");

    static byte[] Stamp(byte[] target, bool renew)
    {
        var request = A.TimestampRequest(target, renew: renew);
        return A.TimestampAttach(target, request, A.FetchTimestamp(Url, request), A.LoadTsaRoots(RootPem), renew: renew);
    }

    static Record StampedSidecarRecord() =>
        A.ParseRecord(A.ParseSidecar(Stamp(A.SignDetached("hello"u8.ToArray(), "example.test", "s1", A.GenerateKey()), false))[0]);

    [Fact]
    public void SidecarAndEmbeddedSignatureAreTimestampedThenRenewed()
    {
        var key = A.GenerateKey();
        var content = "hello"u8.ToArray();
        // Stamping once and then renewing leaves two tokens, and the signatures must still verify
        // offline afterwards.
        var sidecar = Stamp(Stamp(A.SignDetached(content, "example.test", "s1", key), false), true);
        var png = Stamp(Stamp(A.SignEmbedded(Png, "example.test", "s1", key), false), true);
        Assert.True(A.VerifyOffline(content, sidecar).Single().Valid);
        Assert.True(A.VerifyOffline(png).Single().Valid);
        // lookupTxt replaces the DNS lookup with a secure answer holding the key's TXT record.
        var report = A.Verify(png, tsaRoots: A.LoadTsaRoots(RootPem),
            lookupTxt: _ => new Answer([A.DnsTxtRecord(A.PublicKey(key))], "secure"));
        var time = report.Records.Single().TimeEvidence!;
        Assert.Empty(time.Warnings);
        Assert.Equal(("trusted", 2), (time.Status, time.Tokens));
        Assert.Contains("Altevio Test TSA", time.Authority);
        Assert.NotNull(time.RenewedTime);
    }

    [Fact]
    public void TokenValidatesUnderTheTestRootHoweverLoaded()
    {
        var record = StampedSidecarRecord();
        var token = Convert.FromBase64String(record.TimestampTokens[0]);
        var pem = System.Text.Encoding.ASCII.GetBytes(RootPem);
        // Roots loaded from PEM bytes, from PEM text and from parsed certificates must all accept
        // the token, checked against the record's signature bytes.
        foreach (var roots in new[] { A.LoadTsaRoots(pem), TsaRoots.FromPem(RootPem),
                     TsaRoots.FromCertificates([X509Certificate2.CreateFromPem(RootPem)]) })
            Assert.Contains("Altevio Test TSA", A.VerifyTimestamp(token, record.Signature, roots).Authority);
    }

    [Fact]
    public void TokenIsRefusedForOtherBytesAndUnderPublicRoots()
    {
        var record = StampedSidecarRecord();
        var token = Convert.FromBase64String(record.TimestampTokens[0]);
        // The token is bound to the signature bytes, so other bytes fail the imprint check, and
        // the public roots refuse the test chain.
        var other = Assert.Throws<AltevioEvidenceException>(() => A.VerifyTimestamp(token, "other"u8.ToArray(), A.LoadTsaRoots(RootPem)));
        Assert.StartsWith("Timestamp imprint does not match", other.Message);
        var untrusted = Assert.Throws<AltevioEvidenceException>(() => A.VerifyTimestamp(token, record.Signature, TsaRoots.Public));
        Assert.StartsWith("TSA signature or certification path", untrusted.Message);
    }

    [Fact]
    public void ExchangeFailsForAnotherRequestsResponseAndWithoutAListener()
    {
        var sidecar = A.SignDetached("hello"u8.ToArray(), "example.test", "s1", A.GenerateKey());
        var request = A.TimestampRequest(sidecar);
        // A second request for the same sidecar gets its own response, and that response fails
        // when matched against the first request.
        var otherResponse = A.FetchTimestamp(Url, A.TimestampRequest(sidecar));
        var mismatch = Assert.Throws<AltevioEvidenceException>(() => A.TimestampAttach(sidecar, request, otherResponse, A.LoadTsaRoots(RootPem)));
        Assert.StartsWith("Timestamp request, response nonce", mismatch.Message);
        // Binding to port 0 picks a free port; stopping the listener leaves nothing answering
        // there, so the TSA call is refused.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var refused = Assert.Throws<AltevioEvidenceException>(() => A.FetchTimestamp($"http://127.0.0.1:{port}/", request));
        Assert.StartsWith("TSA request failed", refused.Message);
    }
}
