/*
 * Wraps screen images in a 15-byte envelope and reads them back, checking every header field
 * against the same limits on both sides. The header holds the "HGF1" tag, a big-endian frame id, a
 * quality index into AdaptiveScreenQuality.Levels and a monitor number. MonitorPointer turns a
 * normalized pointer position on one monitor into 0–65535 coordinates over the whole virtual
 * desktop. ScreenDelivery paces sending: nothing may be sent until an acknowledgement with id 0
 * arrives, and then each frame must be acknowledged before the next one starts.
 */
using System.Buffers.Binary;
using System.IO;

namespace Hive.Core;

public sealed record ScreenFrame(long Id, ScreenQuality Quality, ReadOnlyMemory<byte> Image, int MonitorIndex);

public static class ScreenFrameCodec
{
	/// <summary>
	/// The header is 4 tag bytes, 8 id bytes, 1 quality byte and 2 monitor bytes.
	/// </summary>
	public const int MaximumJpegBytes = 900_000; const int HeaderLength = 15;
	public static byte[] Encode(long id, ScreenQuality quality, ReadOnlySpan<byte> image, int monitorIndex = 0)
	{
		if(id <= 0 || quality.Id >= AdaptiveScreenQuality.Levels.Count || image.Length is < 1 or > MaximumJpegBytes || monitorIndex is < 0 or > 31) throw new InvalidDataException("Invalid screen frame.");
		var packet = new byte[HeaderLength + image.Length];
		"HGF1"u8.CopyTo(packet); BinaryPrimitives.WriteInt64BigEndian(packet.AsSpan(4,8), id); packet[12] = quality.Id; BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(13,2), (ushort)monitorIndex); image.CopyTo(packet.AsSpan(HeaderLength));
		return packet;
	}
	public static ScreenFrame Decode(byte[] bytes)
	{
		// The length must be greater than the header, so a decoded frame always has at least one
		// image byte.
		if(bytes.Length <= HeaderLength || bytes.Length > MaximumJpegBytes + HeaderLength || !bytes.AsSpan(0,4).SequenceEqual("HGF1"u8) || bytes[12] >= AdaptiveScreenQuality.Levels.Count) throw new InvalidDataException("Invalid screen frame envelope.");
		var id = BinaryPrimitives.ReadInt64BigEndian(bytes.AsSpan(4,8));
		var monitor = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(13,2));
		if(id <= 0 || monitor > 31) throw new InvalidDataException("Invalid screen frame number or monitor.");
		// Image is a slice over the caller's array and is not a copy, so that array must not be
		// changed while the frame is in use.
		return new(id, AdaptiveScreenQuality.Levels[bytes[12]], bytes.AsMemory(HeaderLength), monitor);
	}
}

public static class MonitorPointer
{
	public static (int X,int Y) Map(double x,double y,int left,int top,int width,int height,int virtualLeft,int virtualTop,int virtualWidth,int virtualHeight)
	{
		if(!double.IsFinite(x)||!double.IsFinite(y)||x is <0 or >1||y is <0 or >1||width <1||height <1||virtualWidth <1||virtualHeight <1) throw new InvalidDataException("Invalid remote pointer coordinates.");
		// Each axis maps the pixel position within the desktop onto 0–65535. For example, x=0 on a
		// 1920-wide monitor at left 1920, in a desktop 3840 wide starting at 0, gives
		// 1920*65535/3839 ≈ 32776.
		return ((int)Math.Clamp(Math.Round(((left+x*(width-1)-virtualLeft)*65535.0)/Math.Max(1,virtualWidth-1)),0,65535),(int)Math.Clamp(Math.Round(((top+y*(height-1)-virtualTop)*65535.0)/Math.Max(1,virtualHeight-1)),0,65535));
	}
}

public sealed record ScreenFeedback(long FrameId);

public sealed class ScreenDelivery
{
	readonly object _gate = new(); readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously); TaskCompletionSource? _frame; long _id;
	public Task Ready => _ready.Task;
	/// <summary>
	/// Ids must rise strictly, and the earlier frame's task must be complete, so only one frame is
	/// in flight at a time.
	/// </summary>
	public Task Begin(long id) { lock(_gate) { if(!_ready.Task.IsCompleted || id<=_id || _frame is {Task.IsCompleted:false}) throw new InvalidOperationException("The previous frame must be displayed before sending another."); _id=id; _frame=new(TaskCreationOptions.RunContinuationsAsynchronously); return _frame.Task; } }
	/// <summary>
	/// An id of 0 marks the receiver as ready. Any other id completes the pending frame only if it
	/// matches the current one, so stale acknowledgements return false.
	/// </summary>
	public bool Acknowledge(long id) { lock(_gate) return id == 0 ? _ready.TrySetResult() : id == _id && _frame?.TrySetResult() == true; }
}
