/*
 * Represents an IPv4 subnet as a 32-bit big-endian network value with its host bits cleared, plus
 * a prefix length. It parses "address/prefix" text and answers membership, overlap and host
 * enumeration from the derived mask. ValidateGateway chains Parse, Contains, Overlaps and
 * IsPrivate over gateway settings and throws ArgumentException with a user-facing message at the
 * first rule that fails.
 */
using System.Net;
using System.Net.Sockets;
using System.Buffers.Binary;
namespace Hive.Core;
/// <summary>An explicit IPv4 interface and subnet boundary.</summary>
public readonly record struct Ipv4Network(uint Network, int Prefix)
{
 /// <summary>
 /// Prefix 0 needs its own case because C# takes a uint shift count modulo 32, so shifting by 32
 /// would leave all bits set; for /24 the mask is 0xFFFFFF00.
 /// </summary>
 public uint Mask=>Prefix==0?0:uint.MaxValue<<32-Prefix;
 public uint Broadcast=>Network|~Mask;
 public static Ipv4Network Parse(string text)
 {
  if(string.IsNullOrWhiteSpace(text))throw new ArgumentException("Enter an IPv4 subnet, for example 192.168.1.0/24.");
  var parts=text.Split('/'); if(parts.Length!=2||!IPAddress.TryParse(parts[0],out var address)||address.AddressFamily!=AddressFamily.InterNetwork||!int.TryParse(parts[1],out var prefix)||prefix is<0 or>32)throw new ArgumentException("Enter an IPv4 subnet, for example 192.168.1.0/24.");
  // Host bits are masked off, so every address inside a subnet parses to the same Network value.
  var mask=prefix==0?0u:uint.MaxValue<<32-prefix; return new Ipv4Network(BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes())&mask,prefix);
 }
 public bool Contains(IPAddress address)=>address.AddressFamily==AddressFamily.InterNetwork&&(BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes())&Mask)==Network;
 /// <summary>
 /// Two prefix-aligned networks overlap only when one contains the other, so each network is masked
 /// with the other's mask and compared.
 /// </summary>
 public bool Overlaps(Ipv4Network other)=>(Network&other.Mask)==other.Network||(other.Network&Mask)==Network;
 /// <summary>Enumerates only real unicast hosts, excluding the network and broadcast addresses.</summary>
 public IEnumerable<IPAddress> Hosts(int maximum=1024)
 {
  // Work is done in ulong so /0 cannot overflow. Because this is an iterator, the check runs on
  // the first MoveNext, not when Hosts is called. With maximum 1024, a /22 gives 1023 ≤ 1025 and
  // passes; a /21 gives 2047 and throws.
  if((ulong)Broadcast-(ulong)Network>(ulong)maximum+1)throw new ArgumentException($"Discovery is limited to {maximum} addresses. Select a smaller subnet.");
  // For /31 and /32, Network+1 is not below Broadcast, so nothing is yielded.
  for(var address=(ulong)Network+1;address<Broadcast;address++)yield return ToAddress((uint)address);
 }
 public static IPAddress ToAddress(uint value)
 {
  Span<byte> bytes=stackalloc byte[4]; BinaryPrimitives.WriteUInt32BigEndian(bytes,value); return new IPAddress(bytes);
 }
 public override string ToString()=>$"{ToAddress(Network)}/{Prefix}";
 public static void ValidateGateway(GatewaySettings settings)
 {
  if(!Enum.IsDefined(settings.Profile))throw new ArgumentException("Select a supported PLC discovery profile.");
  var subnet=Parse(settings.Subnet); if(subnet.Prefix is <22 or >30)throw new ArgumentException("Use a PLC subnet between /22 and /30 for bounded discovery.");
  if(!IPAddress.TryParse(settings.LocalAddress,out var local)||!subnet.Contains(local))throw new ArgumentException("The selected adapter's IPv4 address must be inside the PLC subnet.");
  // The private-range test applies to the adapter address; the overlap test applies to the whole
  // subnet.
  if(!IsPrivate(local)||subnet.Overlaps(Parse("10.90.0.0/16")))throw new ArgumentException("Use a private PLC network outside Hive's reserved 10.90.0.0/16 range.");
  if(settings.SlmpPort is<1 or>65535||settings.ModbusUnit>247)throw new ArgumentException("Check the SLMP port and Modbus unit ID (0–247).");
  if(string.IsNullOrWhiteSpace(settings.AdapterId)||settings.AdapterId.Length>200)throw new ArgumentException("Select the Ethernet adapter connected to the PLC.");
 }
 public static bool IsPrivate(IPAddress address)
 {
  // A length other than 4 rejects IPv6, and the first octets are compared against the three
  // private IPv4 ranges.
  var b=address.GetAddressBytes(); return b.Length==4&&(b[0]==10||(b[0]==172&&b[1]>=16&&b[1]<=31)||(b[0]==192&&b[1]==168));
 }
}
