/*
 * Tests the guards around the publisher HTTPS fetch: a failed lookup, which redirects may be
 * followed, and which addresses count as public.
 */
using System.Net;
using A = Altevio.Altevio;

namespace Altevio.Tests;

public class PublisherTests
{
    [Fact]
    public void FetchHttpsKeyForAnUnresolvableDomainIsADiscoveryError()
    {
        var e = Assert.Throws<AltevioDiscoveryException>(() => A.FetchHttpsKey("no-such-host.invalid", "s1"));
        Assert.StartsWith("Publisher", e.Message);
    }

    [Theory]
    [InlineData("example.com", 301, "https://www.example.com/.well-known/altevio/s1.txt", true)]
    [InlineData("www.example.com", 308, "//example.com:443/x/../.well-known/altevio/s1.txt", true)]
    [InlineData("example.com", 200, "https://www.example.com/.well-known/altevio/s1.txt", false)]
    [InlineData("example.com", 302, "https://evil.example/.well-known/altevio/s1.txt", false)]
    [InlineData("example.com", 302, "https://www.example.com@evil.example/.well-known/altevio/s1.txt", false)]
    [InlineData("example.com", 307, "http://www.example.com/.well-known/altevio/s1.txt", false)]
    [InlineData("example.com", 307, "https://www.example.com/.well-known/altevio/s2.txt", false)]
    public void RedirectAllowedOnlyToTheAlternateHostsKeyFile(string domain, int status, string location, bool allowed)
    {
        // Only a 3xx reply to the same key file over HTTPS, on the www or bare form of the domain,
        // passes. A scheme-relative target with an explicit 443 and dot segments still reaches
        // that path. Another host, userinfo, plain HTTP and another selector's file do not pass.
        Assert.Equal(allowed, A.RedirectAllowed(domain, "s1", status, location));
    }

    [Theory]
    [InlineData("93.184.216.34", true)]
    [InlineData("2606:4700::1111", true)]
    [InlineData("127.0.0.1", false)]
    [InlineData("::ffff:10.0.0.1", false)]
    [InlineData("fec0::1", false)]
    [InlineData("fe80::1", false)]
    public void OnlyPublicAddressesAreFetchedFrom(string address, bool isPublic)
    {
        // Loopback, IPv4-mapped private, site-local and link-local addresses are all refused.
        Assert.Equal(isPublic, Doh.IsPublic(IPAddress.Parse(address)));
    }
}
