/*
 * Checks IPv4 subnet parsing, containment, overlap and host listing. It then validates gateway
 * settings against one good private site and against one-field variants, each of which must be
 * refused.
 */
using System.Net;
using Hive.Core;

namespace Hive.Core.Tests;

public class Ipv4NetworkTests
{
    [Fact]
    public void ParseClearsHostBitsAndRefusesBadText()
    {
        Assert.Equal("192.168.1.0/24", Ipv4Network.Parse("192.168.1.77/24").ToString());
        // The refused cases are empty text, a missing prefix length, a prefix above 32, an IPv6
        // address and an octet above 255.
        foreach (var bad in new[] { "", "192.168.1.0", "192.168.1.0/33", "::1/64", "300.1.1.1/24" })
            Assert.Throws<ArgumentException>(() => Ipv4Network.Parse(bad));
    }

    [Fact]
    public void ContainsOverlapsAndHosts()
    {
        var site = Ipv4Network.Parse("192.168.1.0/24");
        Assert.True(site.Contains(IPAddress.Parse("192.168.1.200")));
        Assert.False(site.Contains(IPAddress.Parse("192.168.2.1")));
        Assert.True(site.Overlaps(Ipv4Network.Parse("192.168.0.0/16")));
        Assert.True(Ipv4Network.Parse("192.168.0.0/16").Overlaps(site));
        Assert.False(site.Overlaps(Ipv4Network.Parse("192.168.2.0/24")));
        // A /30 holds .4 to .7; dropping the network and broadcast addresses leaves .5 and .6.
        // ToList forces enumeration of the /21, which is refused.
        Assert.Equal(["10.1.1.5", "10.1.1.6"], Ipv4Network.Parse("10.1.1.4/30").Hosts().Select(a => a.ToString()));
        Assert.Throws<ArgumentException>(() => Ipv4Network.Parse("10.1.0.0/21").Hosts().ToList());
    }

    static readonly GatewaySettings Good = new(DiscoveryProfile.All, "192.168.1.0/24", "192.168.1.10", "eth0", 5007, 1);

    [Fact]
    public void ValidateGatewayAcceptsAPrivateSiteAndRefusesEachBadSetting()
    {
        Ipv4Network.ValidateGateway(Good);
        foreach (var bad in new[]
        {
            Good with { Subnet = "192.168.0.0/21", LocalAddress = "192.168.0.10" },
            Good with { LocalAddress = "192.168.2.10" },
            Good with { Subnet = "8.8.8.0/24", LocalAddress = "8.8.8.10" },
            Good with { Subnet = "10.90.4.0/24", LocalAddress = "10.90.4.10" },
            Good with { SlmpPort = 0 },
            Good with { ModbusUnit = 248 },
            Good with { AdapterId = " " },
            Good with { Profile = (DiscoveryProfile)9 },
        })
            Assert.Throws<ArgumentException>(() => Ipv4Network.ValidateGateway(bad));
    }
}
