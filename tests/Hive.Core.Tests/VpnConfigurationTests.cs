/*
 * Checks the text profile built from a descriptor and a Base64 private key. It also checks that
 * bad keys, addresses and endpoints are refused.
 */
using Hive.Core;

namespace Hive.Core.Tests;

public class VpnConfigurationTests
{
    /// <summary>
    /// Both keys decode to 32 bytes, unlike the 31-byte key below.
    /// </summary>
    static readonly string PrivateKey = Convert.ToBase64String(new byte[32]), PeerKey = Convert.ToBase64String(Enumerable.Repeat((byte)7, 32).ToArray());
    static readonly VpnDescriptor Descriptor = new("hive", "10.90.0.2/32", PeerKey, "vpn.example.net:51820", ["10.90.0.0/16", "192.168.1.0/24"], "10.90.0.0/16", "192.168.1.0/24", false);

    [Fact]
    public void BuildWritesTheProfile()
    {
        // Allowed IPs are joined with ", " and a keepalive of 25 is added. The descriptor's last
        // three values do not appear in the text.
        Assert.Equal($"[Interface]\nPrivateKey = {PrivateKey}\nAddress = 10.90.0.2/32\n\n[Peer]\nPublicKey = {PeerKey}\nEndpoint = vpn.example.net:51820\nAllowedIPs = 10.90.0.0/16, 192.168.1.0/24\nPersistentKeepalive = 25\n",
            VpnConfiguration.Build(Descriptor, PrivateKey));
    }

    [Fact]
    public void BuildRefusesBadKeysAddressesAndEndpoints()
    {
        Assert.Throws<ArgumentException>(() => VpnConfiguration.Build(Descriptor, Convert.ToBase64String(new byte[31])));
        // A line break inside the peer key, an address without a prefix, a space in the endpoint
        // and an endpoint without a port each throw.
        Assert.Throws<ArgumentException>(() => VpnConfiguration.Build(Descriptor with { PeerPublicKey = PeerKey[..20] + "\n" + PeerKey[20..] }, PrivateKey));
        Assert.Throws<ArgumentException>(() => VpnConfiguration.Build(Descriptor with { Address = "10.90.0.2" }, PrivateKey));
        Assert.Throws<ArgumentException>(() => VpnConfiguration.Build(Descriptor with { Endpoint = "vpn.example.net :51820" }, PrivateKey));
        Assert.Throws<ArgumentException>(() => VpnConfiguration.Build(Descriptor with { Endpoint = "vpn.example.net" }, PrivateKey));
    }
}
