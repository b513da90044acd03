/*
 * Validates WireGuard keys, the interface address, the allowed routes and the endpoint, then
 * renders a one-interface, one-peer client configuration. Invalid input throws ArgumentException,
 * so no partial text is returned.
 */
namespace Hive.Core;
/// <summary>Builds a validated WireGuard client profile.</summary>
public static class VpnConfiguration
{
 public static bool IsKey(string key)
 {
  // Convert.FromBase64String ignores whitespace, so line breaks are rejected separately to keep a
  // key from adding configuration lines.
  try{return
   Convert.FromBase64String(key).Length==32&&!key.Contains('\n')&&!key.Contains('\r');}
  catch(FormatException){return
   false;}
 }
 public static string Build(VpnDescriptor descriptor,string privateKey)
 {
  if(!IsKey(privateKey)||!IsKey(descriptor.PeerPublicKey))throw new ArgumentException("WireGuard keys must be 32-byte Base64 values.");
  // The parse results are discarded; each call only throws on a malformed subnet.
  Ipv4Network.Parse(descriptor.Address); foreach(var route in descriptor.AllowedIPs)Ipv4Network.Parse(route);
  if(!Uri.TryCreate("udp://"+descriptor.Endpoint,UriKind.Absolute,out var endpoint)||endpoint.Port is<1 or>65535||endpoint.UserInfo.Length>0||descriptor.Endpoint.Any(c=>char.IsWhiteSpace(c)||c is'\n'or'\r'))throw new ArgumentException("Invalid WireGuard endpoint.");
  return $"[Interface]\nPrivateKey = {privateKey}\nAddress = {descriptor.Address}\n\n[Peer]\nPublicKey = {descriptor.PeerPublicKey}\nEndpoint = {descriptor.Endpoint}\nAllowedIPs = {string.Join(", ",descriptor.AllowedIPs)}\nPersistentKeepalive = 25\n";
 }
}
