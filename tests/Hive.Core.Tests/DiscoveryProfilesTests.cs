/*
 * Checks the discovery profile table. Every enum value has a choice entry naming itself, and All
 * selects every protocol while a single brand selects only itself. Device matching uses one parsed
 * device per brand, built with the reply helpers from ProtocolFramesTests.
 */
using Hive.Core;

namespace Hive.Core.Tests;

public class DiscoveryProfilesTests
{
    [Fact]
    public void EveryProfileHasAChoiceAndAllUsesEveryProtocol()
    {
        foreach (var profile in Enum.GetValues<DiscoveryProfile>())
            Assert.Equal(profile, DiscoveryProfiles.Choice(profile).Profile);
        Assert.True(DiscoveryProfiles.Uses(DiscoveryProfile.All, DiscoveryProfile.MitsubishiSlmp));
        Assert.True(DiscoveryProfiles.Uses(DiscoveryProfile.DeltaModbus, DiscoveryProfile.DeltaModbus));
        Assert.False(DiscoveryProfiles.Uses(DiscoveryProfile.DeltaModbus, DiscoveryProfile.SiemensProfinet));
    }

    [Fact]
    public void EachBrandMatchesOnlyTheDevicesOfItsProtocol()
    {
        // Each device comes from a real parse of a helper-built reply, so matching is tested
        // against what the parsers produce.
        var devices = new Dictionary<DiscoveryProfile, PlcDevice>
        {
            [DiscoveryProfile.SiemensProfinet] = ProtocolFrames.ParseDcp(ProtocolFramesTests.DcpReply(1, "plc"), 1)!,
            [DiscoveryProfile.AllenBradleyEtherNetIp] = ProtocolFrames.ParseEtherNetIdentity(ProtocolFramesTests.EtherNetReply(1, "L33"), "10.0.0.5", 1)!,
            [DiscoveryProfile.MitsubishiSlmp] = ProtocolFrames.ParseSlmpTypeName(ProtocolFramesTests.SlmpReply("Q03"), "10.0.0.6", 5007)!,
            [DiscoveryProfile.DeltaModbus] = ProtocolFrames.ParseModbusIdentity(ProtocolFramesTests.ModbusReply(1, 1, "Delta", "DVP"), "10.0.0.7", 1, 1)!,
        };
        // Every brand is crossed with every device, so each device must match only its own brand,
        // and All must match all four.
        foreach (var (brand, _) in devices)
            foreach (var (owner, device) in devices)
            {
                Assert.Equal(brand == owner, DiscoveryProfiles.Matches(brand, device));
                Assert.True(DiscoveryProfiles.Matches(DiscoveryProfile.All, device));
            }
    }
}
