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
}
