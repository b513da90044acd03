/*
 * Lists the PLC discovery options shown to users and decides which protocols a chosen profile runs
 * and which found devices it keeps. The All profile enables every protocol and keeps every device,
 * while a brand profile runs only its own protocol and keeps devices from that vendor or protocol.
 */
namespace Hive.Core;

public enum DiscoveryProfile { All, SiemensProfinet, AllenBradleyEtherNetIp, MitsubishiSlmp, DeltaModbus }

public sealed record DiscoveryChoice(DiscoveryProfile Profile, string Label, string Help, string Action);

public static class DiscoveryProfiles
{
    /// <summary>
    /// Holds exactly one entry per defined enum value, which is what lets Choice resolve every
    /// defined profile.
    /// </summary>
    public static readonly IReadOnlyList<DiscoveryChoice> Choices =
    [
        new(DiscoveryProfile.All, "All supported protocols", "PROFINET DCP, EtherNet/IP, Mitsubishi binary SLMP and Modbus TCP. Select a brand to run only its discovery protocol.", "Discover PLCs"),
        new(DiscoveryProfile.SiemensProfinet, "Siemens / PROFINET", "Find Siemens PROFINET devices using DCP on the site's selected Ethernet adapter. Npcap is required on the site PC. Routed VPNs do not carry DCP; discovery runs at the site.", "Discover Siemens"),
        new(DiscoveryProfile.AllenBradleyEtherNetIp, "Allen-Bradley / EtherNet/IP", "Read EtherNet/IP ListIdentity replies on the site network. Availability depends on the device and its enabled protocol.", "Discover EtherNet/IP"),
        new(DiscoveryProfile.MitsubishiSlmp, "Mitsubishi / SLMP", "Read device type using binary SLMP / MC over TCP on the configured port. Enable the matching endpoint in the PLC.", "Discover Mitsubishi"),
        new(DiscoveryProfile.DeltaModbus, "Delta / Modbus TCP", "Read Modbus device identity on port 502. Servers without identity support remain unverified; port 502 does not prove a Delta PLC.", "Discover Modbus")
    ];

    /// <summary>
    /// First throws when no entry matches, as for an integer cast to a value outside the enum.
    /// </summary>
    public static DiscoveryChoice Choice(DiscoveryProfile profile) => Choices.First(c => c.Profile == profile);
    /// <summary>
    /// Example: Uses(All, DeltaModbus) is true, while Uses(SiemensProfinet, DeltaModbus) is false.
    /// </summary>
    public static bool Uses(DiscoveryProfile profile, DiscoveryProfile protocol) => profile is DiscoveryProfile.All || profile == protocol;

    /// <summary>
    /// A device is kept if its protocol or vendor fits the profile. Only the Siemens vendor test
    /// and the SLMP substring test ignore case; every other comparison is exact, and undefined
    /// profiles match nothing.
    /// </summary>
    public static bool Matches(DiscoveryProfile profile, PlcDevice device) => profile switch
    {
        DiscoveryProfile.All => true,
        DiscoveryProfile.SiemensProfinet => device.Vendor.Equals("Siemens", StringComparison.OrdinalIgnoreCase),
        DiscoveryProfile.AllenBradleyEtherNetIp => device.Protocol == "EtherNet/IP" || device.Vendor == "Allen-Bradley",
        DiscoveryProfile.MitsubishiSlmp => device.Protocol.Contains("SLMP", StringComparison.OrdinalIgnoreCase) || device.Vendor == "Mitsubishi",
        DiscoveryProfile.DeltaModbus => device.Protocol == "Modbus TCP" || device.Vendor == "Delta",
        _ => false
    };
}
