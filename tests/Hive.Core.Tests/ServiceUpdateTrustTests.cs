/*
 * Signs a manifest with a fresh P-256 key. Verify must accept it only with that key, inside its
 * validity window and with consistent fields. VerifyFile compares the file's SHA-256 with the
 * signed checksum, and ServiceUpgradeTransaction.Switch keeps a healthy new service but rolls back
 * on failure.
 */
using System.Security.Cryptography;
using Hive.Core;

namespace Hive.Core.Tests;

public class ServiceUpdateTrustTests
{
    static readonly DateTimeOffset Now = DateTimeOffset.FromUnixTimeSeconds(1_800_000_000);
    static readonly byte[] Executable = [0x4D, 0x5A, 1, 2, 3];
    static readonly ECDsa Signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    static readonly string PublicKey = Convert.ToBase64String(Signer.ExportSubjectPublicKeyInfo());

    /// <summary>
    /// The signature covers Canonical of the record, so changing a signed field without re-signing
    /// fails, as the Size change shows.
    /// </summary>
    static SignedServiceUpdate Sign(SignedServiceUpdate update) =>
        update with { Signature = Convert.ToBase64String(Signer.SignData(ServiceUpdateTrust.Canonical(update), HashAlgorithmName.SHA256)) };

    /// <summary>
    /// The manifest is valid from one day before Now to thirty days after, so Now plus 31 days
    /// falls outside.
    /// </summary>
    static readonly SignedServiceUpdate Manifest = Sign(new("Hive Gateway VPN Service", "2.4.1", "HiveVpnService-2.4.1-x64.exe", Executable.Length,
        Convert.ToHexString(SHA256.HashData(Executable)).ToLowerInvariant(), Now.AddDays(-1).ToUnixTimeSeconds(), Now.AddDays(30).ToUnixTimeSeconds(), ""));

    [Fact]
    public void ManifestSignedWithTheGivenKeyVerifies()
    {
        ServiceUpdateTrust.Verify(Manifest, Now, PublicKey);
        Assert.Throws<CryptographicException>(() => ServiceUpdateTrust.Verify(Manifest with { Size = Executable.Length + 1 }, Now, PublicKey));
        Assert.Throws<InvalidDataException>(() => ServiceUpdateTrust.Verify(Manifest, Now.AddDays(31), PublicKey));
        // The manifest is re-signed, so the signature holds, yet a 2.4.0 file name under version
        // 2.4.1 is still refused.
        Assert.Throws<InvalidDataException>(() => ServiceUpdateTrust.Verify(Sign(Manifest with { FileName = "HiveVpnService-2.4.0-x64.exe" }), Now, PublicKey));
        Assert.Throws<CryptographicException>(() => ServiceUpdateTrust.Verify(Manifest, Now));
    }

    [Fact]
    public async Task VerifyFileChecksTheSignedChecksum()
    {
        var path = Path.GetTempFileName();
        try
        {
            await File.WriteAllBytesAsync(path, Executable);
            await ServiceUpdateTrust.VerifyFile(Manifest, path);
            var changed = (byte[])Executable.Clone(); changed[^1] ^= 1;
            await File.WriteAllBytesAsync(path, changed);
            await Assert.ThrowsAsync<CryptographicException>(() => ServiceUpdateTrust.VerifyFile(Manifest, path));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task SwitchKeepsAHealthyServiceAndRollsBackAFailingOne()
    {
        var steps = new List<string>();
        Task Step(string name) { steps.Add(name); return Task.CompletedTask; }
        // Steps record call order: stop, new, start, then the health check. A false result or a
        // thrown exception adds stop, previous, start, and the check's own exception is rethrown.
        Task Run(Func<Task<bool>> healthy) => ServiceUpgradeTransaction.Switch(() => Step("stop"), () => Step("new"), () => Step("start"), healthy, () => Step("previous"));

        await Run(() => Task.FromResult(true));
        Assert.Equal(["stop", "new", "start"], steps);
        steps.Clear();
        await Assert.ThrowsAsync<InvalidOperationException>(() => Run(() => Task.FromResult(false)));
        Assert.Equal(["stop", "new", "start", "stop", "previous", "start"], steps);
        steps.Clear();
        var failure = new TimeoutException("no answer");
        Assert.Same(failure, await Assert.ThrowsAsync<TimeoutException>(() => Run(() => throw failure)));
        Assert.Equal(["stop", "new", "start", "stop", "previous", "start"], steps);
    }
}
