/*
 * Checks the remote-screen path in four parts: the frame packet codec round trip and its refusals,
 * mapping a pointer position on one monitor onto the whole virtual desktop, and the delivery gate
 * that lets a new frame start only after the previous one is acknowledged.
 */
using Hive.Core;

namespace Hive.Core.Tests;

public class AdaptiveScreenTests
{
    [Fact]
    public void EncodedFrameDecodesToTheSameFrame()
    {
        var packet = ScreenFrameCodec.Encode(7, AdaptiveScreenQuality.Levels[3], [1, 2, 3], 2);
        var frame = ScreenFrameCodec.Decode(packet);
        Assert.Equal((7L, (byte)3, 2), (frame.Id, frame.Quality.Id, frame.MonitorIndex));
        Assert.Equal(new byte[] { 1, 2, 3 }, frame.Image.ToArray());
    }

    [Fact]
    public void DecodeRefusesBadEnvelopesAndEncodeRefusesAnEmptyImage()
    {
        var good = ScreenFrameCodec.Encode(1, AdaptiveScreenQuality.Levels[0], [9]);
        // Each copy spoils one byte of a good packet and must fail to decode: a wrong first byte,
        // offset 12 set to Levels.Count (one past the last level index), and offset 11 set to
        // zero.
        var magic = (byte[])good.Clone(); magic[0] = (byte)'X';
        var quality = (byte[])good.Clone(); quality[12] = (byte)AdaptiveScreenQuality.Levels.Count;
        var zero = (byte[])good.Clone(); zero[11] = 0;
        foreach (var bad in new[] { magic, quality, zero })
            Assert.Throws<InvalidDataException>(() => ScreenFrameCodec.Decode(bad));
        Assert.Throws<InvalidDataException>(() => ScreenFrameCodec.Encode(1, AdaptiveScreenQuality.Levels[0], []));
    }

    [Fact]
    public void PointerMapsOntoTheVirtualDesktop()
    {
        // The desktop is 3840 by 1080 with the second monitor at x 1920. That monitor's
        // bottom-right corner lands on 65535 on both axes, and the centre of the first monitor
        // lands near a quarter of the range across (16379) and half of it down (32768).
        Assert.Equal((65535, 65535), MonitorPointer.Map(1, 1, 1920, 0, 1920, 1080, 0, 0, 3840, 1080));
        Assert.Equal((16379, 32768), MonitorPointer.Map(0.5, 0.5, 0, 0, 1920, 1080, 0, 0, 3840, 1080));
        Assert.Throws<InvalidDataException>(() => MonitorPointer.Map(double.NaN, 0, 0, 0, 1920, 1080, 0, 0, 1920, 1080));
        Assert.Throws<InvalidDataException>(() => MonitorPointer.Map(1.01, 0, 0, 0, 1920, 1080, 0, 0, 1920, 1080));
    }

    [Fact]
    public async Task DeliverySendsOneAcknowledgedFrameAtATime()
    {
        var delivery = new ScreenDelivery();
        // Begin refuses until Acknowledge(0) opens the gate. Later, a stale acknowledgement of
        // frame 1 while frame 2 is pending returns false and leaves frame 2 incomplete.
        await Assert.ThrowsAsync<InvalidOperationException>(() => delivery.Begin(1));
        Assert.True(delivery.Acknowledge(0));
        var first = delivery.Begin(1);
        await Assert.ThrowsAsync<InvalidOperationException>(() => delivery.Begin(2));
        Assert.True(delivery.Acknowledge(1));
        Assert.True(first.IsCompleted);
        var second = delivery.Begin(2);
        Assert.False(delivery.Acknowledge(1));
        Assert.False(second.IsCompleted);
        Assert.True(delivery.Acknowledge(2));
        Assert.True(second.IsCompleted);
    }
}
