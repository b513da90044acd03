/*
 * Builds identity replies for EtherNet/IP, SLMP, Modbus TCP and PROFINET DCP from the library's
 * own request bytes, so transaction ids and headers line up. Each parser must return the expected
 * PlcDevice and yield null for a mismatched transaction or a broken length. DCP must also parse
 * behind a VLAN tag. The builders are internal because DiscoveryProfilesTests reuses them.
 */
using System.Buffers.Binary;
using System.Text;
using Hive.Core;

namespace Hive.Core.Tests;

public class ProtocolFramesTests
{
    internal static byte[] EtherNetReply(ulong context, string name)
    {
        var request = ProtocolFrames.EtherNetIdentityRequest(context);
        // The item holds 16-bit values at offsets 18 and 20, then a name length at 32 and the
        // ASCII name at 33. For "L33" that gives a 36-byte item.
        var item = new byte[33 + name.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(item.AsSpan(18), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(item.AsSpan(20), 0x0E);
        item[32] = (byte)name.Length; Encoding.ASCII.GetBytes(name).CopyTo(item, 33);
        var reply = new byte[24 + 2 + 4 + item.Length];
        request.CopyTo(reply, 0);
        // Offset 2 counts everything after the first 24 bytes. For "L33" the reply is 24+2+4+36 =
        // 66 bytes, so that field holds 42.
        BinaryPrimitives.WriteUInt16LittleEndian(reply.AsSpan(2), (ushort)(reply.Length - 24));
        BinaryPrimitives.WriteUInt16LittleEndian(reply.AsSpan(24), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(reply.AsSpan(26), 0x0C);
        BinaryPrimitives.WriteUInt16LittleEndian(reply.AsSpan(28), (ushort)item.Length);
        item.CopyTo(reply, 30);
        return reply;
    }

    internal static byte[] SlmpReply(string model)
    {
        // The 16-bit value 20 at offset 7 counts the bytes from offset 9 to the end of the 29-byte
        // reply. Bytes 9 and 10 stay zero, and the test later spoils byte 9.
        var reply = new byte[29];
        ProtocolFrames.SlmpReadTypeName().AsSpan(2, 5).CopyTo(reply.AsSpan(2));
        reply[0] = 0xD0;
        BinaryPrimitives.WriteUInt16LittleEndian(reply.AsSpan(7), 20);
        Encoding.ASCII.GetBytes(model.PadRight(16)).CopyTo(reply, 11);
        return reply;
    }

    internal static byte[] ModbusReply(ushort transaction, byte unit, string vendor, string product)
    {
        var request = ProtocolFrames.ModbusIdentityRequest(transaction, unit);
        var reply = new List<byte>(request[..10]) { 1, 0, 0, 2, 0, (byte)vendor.Length };
        reply.AddRange(Encoding.ASCII.GetBytes(vendor));
        reply.AddRange([1, (byte)product.Length]);
        reply.AddRange(Encoding.ASCII.GetBytes(product));
        var bytes = reply.ToArray();
        // The big-endian field at offset 4 counts every byte after the first six. For
        // "Delta"/"DVP-12SE" the reply is 31 bytes, so it holds 25.
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(4), (ushort)(bytes.Length - 6));
        return bytes;
    }

    static readonly byte[] DeviceMac = [0x00, 0x1B, 0x1B, 0x01, 0x02, 0x03];

    internal static byte[] DcpReply(uint transaction, string station, bool tagged = false)
    {
        var request = ProtocolFrames.DcpIdentify([2, 0, 0, 0, 0, 1], transaction);
        // The station block length is the name plus 2. An odd name gets one pad byte, so "plc-1"
        // takes 5 bytes plus 1.
        var blocks = new List<byte> { 1, 2, 0, 14, 0, 0, 192, 168, 0, 10, 255, 255, 255, 0, 0, 0, 0, 0 };
        blocks.AddRange([2, 2, 0, (byte)(station.Length + 2), 0, 0]);
        blocks.AddRange(Encoding.ASCII.GetBytes(station));
        if (station.Length % 2 == 1) blocks.Add(0);
        blocks.AddRange([2, 3, 0, 6, 0, 0, 0, 42, 1, 1]);
        var frame = new List<byte>(DeviceMac.Concat(DeviceMac));
        if (tagged) frame.AddRange([0x81, 0, 0, 0]);
        // The optional 0x8100 tag shifts everything after it by four bytes. The transaction id
        // comes from request offset 18, where it sits in an untagged frame.
        frame.AddRange([0x88, 0x92, 0xFE, 0xFF, 5, 1]);
        frame.AddRange(request.AsSpan(18, 4).ToArray());
        frame.AddRange([0, 0, 0, (byte)blocks.Count]);
        frame.AddRange(blocks);
        return frame.ToArray();
    }

    [Fact]
    public void EtherNetIdentityReplyIsParsedAndBrokenRepliesAreRefused()
    {
        var reply = EtherNetReply(77, "1769-L33ER");
        Assert.Equal(new PlcDevice("eip:10.0.0.5", "10.0.0.5", "1769-L33ER", "Allen-Bradley", "1769-L33ER", "EtherNet/IP", "", "PLC identity", 44818),
            ProtocolFrames.ParseEtherNetIdentity(reply, "10.0.0.5", 77));
        Assert.Null(ProtocolFrames.ParseEtherNetIdentity(reply, "10.0.0.5", 78));
        // Each bump makes a length claim one byte more than is present, and either one yields
        // null.
        var length = (byte[])reply.Clone(); length[2]++;
        Assert.Null(ProtocolFrames.ParseEtherNetIdentity(length, "10.0.0.5", 77));
        var truncated = (byte[])reply.Clone(); truncated[28]++;
        Assert.Null(ProtocolFrames.ParseEtherNetIdentity(truncated, "10.0.0.5", 77));
    }

    [Fact]
    public void SlmpTypeNameReplyIsParsedAndBrokenRepliesAreRefused()
    {
        var reply = SlmpReply("Q03UDVCPU");
        Assert.Equal(new PlcDevice("slmp:10.0.0.6", "10.0.0.6", "Q03UDVCPU", "Mitsubishi", "Q03UDVCPU", "SLMP / MC", "", "Identified", 5007),
            ProtocolFrames.ParseSlmpTypeName(reply, "10.0.0.6", 5007));
        Assert.Null(ProtocolFrames.ParseSlmpTypeName(reply[..^1], "10.0.0.6", 5007));
        var failed = (byte[])reply.Clone(); failed[9] = 0x51;
        Assert.Null(ProtocolFrames.ParseSlmpTypeName(failed, "10.0.0.6", 5007));
    }

    [Fact]
    public void ModbusIdentityReplyIsParsedAndBrokenRepliesAreRefused()
    {
        var reply = ModbusReply(300, 1, "Delta", "DVP-12SE");
        Assert.Equal(new PlcDevice("modbus:10.0.0.7", "10.0.0.7", "DVP-12SE", "Delta", "DVP-12SE", "Modbus TCP", "", "Identified", 502),
            ProtocolFrames.ParseModbusIdentity(reply, "10.0.0.7", 300, 1));
        Assert.Null(ProtocolFrames.ParseModbusIdentity(reply, "10.0.0.7", 301, 1));
        var truncated = reply[..^1]; truncated[5]--;
        Assert.Null(ProtocolFrames.ParseModbusIdentity(truncated, "10.0.0.7", 300, 1));
    }

    [Fact]
    public void DcpIdentifyReplyIsParsedAlsoBehindAVlanTag()
    {
        var expected = new PlcDevice("dcp:001B1B010203", "192.168.0.10", "plc-1", "Siemens", "PROFINET device", "PROFINET DCP", "001B1B010203", "Device identity", 102);
        Assert.Equal(expected, ProtocolFrames.ParseDcp(DcpReply(9, "plc-1"), 9));
        Assert.Equal(expected, ProtocolFrames.ParseDcp(DcpReply(9, "plc-1", tagged: true), 9));
        Assert.Null(ProtocolFrames.ParseDcp(DcpReply(9, "plc-1"), 10));
        Assert.Null(ProtocolFrames.ParseDcp(DcpReply(9, "plc-1")[..^2], 9));
        Assert.Throws<ArgumentException>(() => ProtocolFrames.DcpIdentify(new byte[5], 9));
    }
}
