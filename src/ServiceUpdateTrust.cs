/*
 * Accepts a service update only when a signed manifest passes strict field checks and an ECDSA
 * signature check over its canonical bytes. VerifyFile then compares a file on disk with the
 * manifest's size and SHA-256, but it does not check the signature itself.
 * ServiceUpgradeTransaction swaps the running service for the new one and rolls back to the
 * previous one if any step fails.
 */
using System.Linq;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Hive.Core;

public sealed record SignedServiceUpdate(string Product,string Version,string FileName,long Size,string Sha256,long IssuedAt,long ExpiresAt,string Signature);

public static class ServiceUpdateTrust
{
	public static byte[] Canonical(SignedServiceUpdate update)
	{
		// Numbers use the invariant culture, so the signed bytes are the same under any locale.
		// The Signature field is not part of the signed text.
		var values = new[]{"HiveGatewayServiceUpdate/v1",update.Product,update.Version,update.FileName,update.Size.ToString(CultureInfo.InvariantCulture),update.Sha256,update.IssuedAt.ToString(CultureInfo.InvariantCulture),update.ExpiresAt.ToString(CultureInfo.InvariantCulture)};
		return Encoding.UTF8.GetBytes(string.Join('\n',values)+'\n');
	}
	public static void Verify(SignedServiceUpdate update,DateTimeOffset now,string? publicKey=null)
	{
		if(update.Product != "Hive Gateway VPN Service" || !Version.TryParse(update.Version,out var parsed) || parsed.Build<0 || parsed.Revision>=0 || update.Version.Length>30 || update.FileName != "HiveVpnService-"+update.Version+"-x64.exe" || update.Size is <1 or >180*1024*1024 || string.IsNullOrEmpty(update.Sha256) || update.Sha256.Length!=64 || update.Sha256.Any(c=>!"0123456789abcdef".Contains(c)) || update.IssuedAt<0 || update.IssuedAt>now.AddMinutes(5).ToUnixTimeSeconds() || update.ExpiresAt<=now.ToUnixTimeSeconds() || update.ExpiresAt>now.AddDays(400).ToUnixTimeSeconds() || update.ExpiresAt<=update.IssuedAt || update.ExpiresAt-update.IssuedAt>400*24*60*60 || string.IsNullOrEmpty(update.Signature) || update.Signature.Length>1000)
			throw new InvalidDataException("The VPN service update manifest is invalid or expired.");
		try
		{
			// The embedded key is used whenever no publicKey is passed.
			using var ecdsa = ECDsa.Create(); ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey ?? "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEtC5/3P82Sh0uq2L/XHAVLwnLp8sd+IfRfCqlX1eNnqaRjO3qIme0ynf3F7OulmGXTgUlhfbU9Mww2Ndz+jfd6Q=="),out _);
			// The signature is raw fixed-length r||s. A Base64 FormatException is reported as a
			// signature failure.
			if(!ecdsa.VerifyData(Canonical(update),Convert.FromBase64String(update.Signature),HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) throw new CryptographicException("The VPN service update signature is invalid.");
		}
		catch(FormatException) { throw new CryptographicException("The VPN service update signature is invalid."); }
	}
	public static async Task VerifyFile(SignedServiceUpdate update,string path,CancellationToken stop=default)
	{
		// The size is compared before hashing. The hex digest is lowercased to match the
		// lowercase-only hash that Verify accepts.
		await using var input=File.OpenRead(path); if(input.Length!=update.Size || Convert.ToHexString(await SHA256.HashDataAsync(input,stop)).ToLowerInvariant()!=update.Sha256) throw new CryptographicException("The VPN service executable does not match its signed checksum.");
	}
}

public static class ServiceUpgradeTransaction
{
	public static async Task Switch(Func<Task> stop,Func<Task> selectNew,Func<Task> start,Func<Task<bool>> healthy,Func<Task> selectPrevious)
	{
		// If this first stop fails, the exception propagates and no rollback runs.
		await stop();
		try
		{
			await selectNew(); await start();
			if(!await healthy()) throw new InvalidOperationException("The new VPN service failed its health check.");
		}
		catch
		{
			// Any failure while selecting, starting or health-checking triggers a stop, a switch
			// back to the previous service and a restart, and then the original error is rethrown.
			// If a rollback step throws, that exception replaces the original one.
			await stop(); await selectPrevious(); await start(); throw;
		}
	}
}
