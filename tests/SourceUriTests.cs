/*
 * Checks which source URIs SignDetached accepts, and that an accepted one is read back from the
 * record unchanged.
 */
using System.Text;
using A = Altevio.Altevio;

namespace Altevio.Tests;

public class SourceUriTests
{
    static readonly PrivateKey Key = A.GenerateKey();

    [Theory]
    [InlineData("https://example.com/a/b?x=1#top")]
    [InlineData("http://[2001:db8::7]:8080/path")]
    [InlineData("https://[::ffff:192.0.2.1]/")]
    [InlineData("https://[v1.fe]/")]
    [InlineData("https://example.com/%C3%A9")]
    public void SignDetachedKeepsAValidSourceUri(string source)
    {
        var sidecar = A.SignDetached("hello"u8.ToArray(), "example.com", "s1", Key, source);
        // The source must come back verbatim, with percent-encoding and IPv6 literals intact.
        Assert.Equal(source, A.ParseRecord(A.ParseSidecar(sidecar)[0]).Source);
    }

    [Theory]
    [InlineData("https://example.com/a b")]
    [InlineData("https://example.com/%zz")]
    [InlineData("https://[2001:db8::1::2]/")]
    [InlineData("https://[1:2:3:4:5:6:7:8:9]/")]
    [InlineData("https://example.com:80a/")]
    [InlineData("https://user@example.com/")]
    [InlineData("ftp://example.com/")]
    [InlineData("https://exa<mple.com/")]
    public void SignDetachedRefusesABadSourceUri(string source)
    {
        // The user@ and ftp: cases fit the RFC 3986 grammar but are still refused, so acceptance
        // is narrower than Rfc3986.IsUri.
        Assert.Throws<AltevioFormatException>(() => A.SignDetached("hello"u8.ToArray(), "example.com", "s1", Key, source));
    }
}
