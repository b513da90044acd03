/*
 * Pairs two ciphers by swapping public keys under a session id with opposite roles. It checks
 * two-way decryption and that replayed, altered, cross-session, unestablished and disposed uses
 * are refused.
 */
using System.Security.Cryptography;
using Hive.Core;

namespace Hive.Core.Tests;

public class SessionCipherTests
{
    static (SessionCipher Host, SessionCipher Viewer) Pair(string hostSession = "s1", string viewerSession = "s1")
    {
        SessionCipher host = new(), viewer = new();
        host.Establish(viewer.PublicKey, hostSession, host: true);
        viewer.Establish(host.PublicKey, viewerSession, host: false);
        return (host, viewer);
    }

    [Fact]
    public void HostAndViewerReadEachOthersPackets()
    {
        var (host, viewer) = Pair();
        Assert.Equal([1, 2, 3], viewer.Decrypt(host.Encrypt([1, 2, 3])));
        Assert.Equal([4, 5], host.Decrypt(viewer.Encrypt([4, 5])));
    }

    [Fact]
    public void ReplayedChangedAndForeignPacketsAreRefused()
    {
        var (host, viewer) = Pair();
        var packet = host.Encrypt([1, 2, 3]);
        // The first Decrypt succeeds and the second throws, so each packet is accepted once. A
        // flipped bit in the last byte also fails.
        viewer.Decrypt(packet);
        Assert.ThrowsAny<CryptographicException>(() => viewer.Decrypt(packet));
        var changed = host.Encrypt([1, 2, 3]); changed[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => viewer.Decrypt(changed));
        // Ciphers established under different session ids cannot read each other.
        var (otherHost, otherViewer) = Pair("s1", "s2");
        Assert.ThrowsAny<CryptographicException>(() => otherViewer.Decrypt(otherHost.Encrypt([1])));
        Assert.Throws<InvalidOperationException>(() => new SessionCipher().Encrypt([1]));
        host.Dispose();
        Assert.Throws<InvalidOperationException>(() => host.Encrypt([1]));
    }
}
