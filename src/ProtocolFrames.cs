/*
 * Builds fixed request frames for four discovery protocols and parses each reply into a PlcDevice,
 * or null when it is malformed or mismatched. Each parser checks the header and any echoed
 * correlation value: the EtherNet/IP context or the Modbus or DCP transaction. It then requires a
 * declared length that matches the buffer and walks length-prefixed items, checking each against
 * the buffer's bounds. Callers must pass the same context or transaction value to a builder and to
 * its parser; the SLMP reply has no such value.
 */
using System.Buffers.Binary;
using System.Net;
using System.Text;
namespace Hive.Core;
/// <summary>Builds bounded, non-mutating discovery probes and parses valid answers.</summary>
public static class ProtocolFrames
{
 public static byte[] EtherNetIdentityRequest(ulong context)
 {
  // Only the command and the 8-byte context at offset 12 are set; the length and status fields
  // stay zero.
  var data=new byte[24]; BinaryPrimitives.WriteUInt16LittleEndian(data,0x63); BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(12),context); return data;
 }
 public static PlcDevice? ParseEtherNetIdentity(ReadOnlySpan<byte> data,string source,ulong context)
 {
  // The reply must echo the context, carry zero status at offset 8, and declare exactly the bytes
  // that follow the 24-byte header.
  if(data.Length<28||BinaryPrimitives.ReadUInt16LittleEndian(data)!=0x63||BinaryPrimitives.ReadUInt32LittleEndian(data[8..])!=0||BinaryPrimitives.ReadUInt64LittleEndian(data[12..])!=context||BinaryPrimitives.ReadUInt16LittleEndian(data[2..])+24!=data.Length)return null;
  var count=BinaryPrimitives.ReadUInt16LittleEndian(data[24..]); var offset=26;
  // The offset+4 guard keeps each item header inside the buffer, whatever count the packet claims.
  for(int i=0;i<count&&offset+4<=data.Length;i++)
  {
   var type=BinaryPrimitives.ReadUInt16LittleEndian(data[offset..]); var length=BinaryPrimitives.ReadUInt16LittleEndian(data[(offset+2)..]); offset+=4;
   if(offset+length>data.Length)return null;
   // Only this item type is read; any other item, or a shorter one, is skipped through
   // offset+=length.
   if(type==0x0C&&length>=34)
   {
    // The name length sits at item byte 32, and the name must fit inside the item.
    var item=data.Slice(offset,length); var nameLength=item[32]; if(33+nameLength>item.Length)return null;
    var vendor=BinaryPrimitives.ReadUInt16LittleEndian(item[18..]); var product=BinaryPrimitives.ReadUInt16LittleEndian(item[20..]);
    var name=Encoding.Latin1.GetString(item.Slice(33,nameLength)).Trim('\0',' '); var vendorName=vendor==1?"Allen-Bradley":$"CIP vendor {vendor}";
    // The id prefixes the protocol to the source, so a host that answers two protocols gives two
    // distinct devices.
    return new PlcDevice("eip:"+source,source,name,vendorName,name,"EtherNet/IP","",product==0x0e?"PLC identity":"EtherNet/IP device",44818);
   }
   offset+=length;
  }
  return null;
 }
 public static byte[] SlmpReadTypeName()=>[0x50,0,0,0xFF,0xFF,0x03,0,6,0,0x10,0,1,1,0,0];
 public static PlcDevice? ParseSlmpTypeName(ReadOnlySpan<byte> data,string source,int port)
 {
  // At least 29 bytes are required so the 16 model bytes from offset 11 exist; the 16-bit length
  // at offset 7 plus 9 must equal the buffer length, and the code at offset 9 must be zero.
  if(data.Length<29||data[0]!=0xD0||data[1]!=0||BinaryPrimitives.ReadUInt16LittleEndian(data[7..])+9!=data.Length||BinaryPrimitives.ReadUInt16LittleEndian(data[9..])!=0)return null;
  var model=Encoding.ASCII.GetString(data.Slice(11,16)).Trim('\0',' ');
  // A blank model or one containing control characters yields null.
  return model.Length==0||model.Any(char.IsControl)?null:new PlcDevice("slmp:"+source,source,model,"Mitsubishi",model,"SLMP / MC","","Identified",port);
 }
 public static byte[] ModbusIdentityRequest(ushort transaction,byte unit)
 {
  // The transaction overwrites the first two bytes; the length field of 5 counts the 5 bytes after
  // offset 6.
  var packet=new byte[] {0,0,0,0,0,5,unit,0x2B,0x0E,1,0}; BinaryPrimitives.WriteUInt16BigEndian(packet,transaction); return packet;
 }
 public static PlcDevice? ParseModbusIdentity(ReadOnlySpan<byte> data,string source,ushort transaction,byte unit)
 {
  // The reply must echo the transaction, the unit and the three request bytes at offsets 7–9, and
  // the length at offset 4 plus 6 must equal the buffer length.
  if(data.Length<14||BinaryPrimitives.ReadUInt16BigEndian(data)!=transaction||BinaryPrimitives.ReadUInt16BigEndian(data[2..])!=0||data[6]!=unit||BinaryPrimitives.ReadUInt16BigEndian(data[4..])+6!=data.Length||data[7]!=0x2B||data[8]!=0x0E||data[9]!=1)return null;
  var objects=new Dictionary<byte,string>(); var offset=14;
  // Byte 13 holds the object count; each object is an id byte, a length byte and ASCII text, and a
  // repeated id overwrites the earlier one.
  for(int i=0;i<data[13];i++)
  {
   if(offset+2>data.Length)return null;
   var id=data[offset++]; var length=data[offset++]; if(offset+length>data.Length)return null; objects[id]=Encoding.ASCII.GetString(data.Slice(offset,length)).Trim('\0',' '); offset+=length;
  }
  // Missing objects 0 and 1 fall back to defaults, so null results only when both are present but
  // blank after trimming.
  var vendor=objects.GetValueOrDefault((byte)0,"Unknown Modbus vendor"); var product=objects.GetValueOrDefault((byte)1,"Modbus device");
  return vendor.Length==0&&product.Length==0?null:new PlcDevice("modbus:"+source,source,product,vendor,product,"Modbus TCP","","Identified",502);
 }
 public static byte[] DcpIdentify(ReadOnlySpan<byte> mac,uint transaction)
 {
  if(mac.Length!=6)throw new ArgumentException("A six-byte adapter MAC is required.");
  // The adapter MAC goes at offset 6 and the transaction at offset 18, where ParseDcp compares it;
  // the rest of the 60 bytes stay zero.
  var packet=new byte[60]; new byte[]{1,0x0E,0xCF,0,0,0}.CopyTo(packet,0);mac.CopyTo(packet.AsSpan(6));packet[12]=0x88;packet[13]=0x92;packet[14]=0xFE;packet[15]=0xFE;packet[16]=5;packet[17]=0;BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(18),transaction);BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(22),0x80);BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(24),4);packet[26]=0xFF;packet[27]=0xFF;return packet;
 }
 public static PlcDevice? ParseDcp(ReadOnlySpan<byte> data,uint transaction)
 {
  // When bytes 12–13 are 0x81 0x00, the header is taken as four bytes longer, so every later field
  // shifts by four.
  int start=14; if(data.Length>=18&&data[12]==0x81&&data[13]==0)start=18;
  if(data.Length<start+12||data[start-2]!=0x88||data[start-1]!=0x92||data[start]!=0xFE||data[start+1]!=0xFF||data[start+2]!=5||data[start+3]!=1||BinaryPrimitives.ReadUInt32BigEndian(data[(start+4)..])!=transaction)return null;
  // The 16-bit block length at start+10 bounds the option walk and must fit the buffer.
  var length=BinaryPrimitives.ReadUInt16BigEndian(data[(start+10)..]); int offset=start+12,end=offset+length; if(end>data.Length)return null;
  string ip="",station="",id="PROFINET device"; ushort vendor=0;
  // Each option is an option byte, a sub byte and a 16-bit length, and two bytes are skipped
  // before the value; an odd length is padded to even. A later option overwrites an earlier one.
  while(offset+4<=end){byte option=data[offset],sub=data[offset+1];var optionLength=BinaryPrimitives.ReadUInt16BigEndian(data[(offset+2)..]);offset+=4;if(offset+optionLength>end||optionLength<2)return null;var value=data.Slice(offset+2,optionLength-2);if(option==1&&sub==2&&value.Length>=12)ip=new IPAddress(value[..4]).ToString();if(option==2&&sub==1)id=Encoding.ASCII.GetString(value).Trim('\0',' ');if(option==2&&sub==2)station=Encoding.ASCII.GetString(value).Trim('\0',' ');if(option==2&&sub==3&&value.Length>=4)vendor=BinaryPrimitives.ReadUInt16BigEndian(value);offset+=optionLength+(optionLength%2);}
  // The id comes from the hex source MAC at bytes 6–11. A missing IP shows as "Unassigned", and
  // the station name falls back to the identity text.
  var mac=Convert.ToHexString(data.Slice(6,6)); return new PlcDevice("dcp:"+mac,string.IsNullOrEmpty(ip)?"Unassigned":ip,string.IsNullOrEmpty(station)?id:station,vendor==42?"Siemens":$"PROFINET vendor {vendor}",id,"PROFINET DCP",mac,"Device identity",102);
 }
}
