/*
 * Sets up an encrypted session between a host and a viewer. The two sides swap PublicKey values,
 * and each calls Establish once with the other's key, the session id and its own role. An ECDH
 * P-256 shared secret is passed through HKDF to give one key per direction. Each packet is AES-GCM
 * with a 12-byte nonce, made of a random per-instance prefix and a rising counter, plus a 16-byte
 * tag. Decrypt rejects any packet whose counter does not rise.
 */
using System.Security.Cryptography;
using System.Text;
using System.Buffers.Binary;
namespace Hive.Core;
public sealed class SessionCipher : IDisposable
{
	readonly ECDiffieHellman _ecdh=ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
	byte[]? _sendKey,_receiveKey;byte[] _aad=[];
	readonly byte[] _noncePrefix=RandomNumberGenerator.GetBytes(4);
	ulong _sendSequence,_receiveSequence;
	public string PublicKey=>Convert.ToBase64String(_ecdh.ExportSubjectPublicKeyInfo());
	public void Establish(string peerPublicKey,string sessionId,bool host)
	{
		if(_sendKey is not null) throw new InvalidOperationException("Session keys are already established.");
		// Only 256-bit peer keys are accepted.
		using var peer=ECDiffieHellman.Create();peer.ImportSubjectPublicKeyInfo(Convert.FromBase64String(peerPublicKey),out _);if(peer.KeySize!=256)throw new CryptographicException("Unsupported peer key.");
		// The session id string serves both as the HKDF salt and as the GCM associated data, so
		// packets from another session fail to decrypt.
		var shared=_ecdh.DeriveKeyFromHash(peer.PublicKey,HashAlgorithmName.SHA256);_aad=Encoding.UTF8.GetBytes("HiveGateway/v1/"+sessionId);
		try
		{
			// The role labels swap, so the host's send key equals the viewer's receive key.
			_sendKey=HKDF.DeriveKey(HashAlgorithmName.SHA256,shared,32,_aad,Encoding.UTF8.GetBytes(host?"host":"viewer"));
			_receiveKey=HKDF.DeriveKey(HashAlgorithmName.SHA256,shared,32,_aad,Encoding.UTF8.GetBytes(host?"viewer":"host"));
		}finally{CryptographicOperations.ZeroMemory(shared);}
	}
	/// <summary>
	/// The packet layout is prefix 0–3, counter 4–11, tag 12–27, then the ciphertext. Counters
	/// start at 1, and overflow throws.
	/// </summary>
	public byte[] Encrypt(ReadOnlySpan<byte> plaintext){lock(_ecdh){if(_sendKey is null)throw new InvalidOperationException("Session is not ready.");var data=new byte[28+plaintext.Length];_noncePrefix.CopyTo(data,0);BinaryPrimitives.WriteUInt64BigEndian(data.AsSpan(4,8),checked(++_sendSequence));using var aes=new AesGcm(_sendKey,16);aes.Encrypt(data.AsSpan(0,12),plaintext,data.AsSpan(28),data.AsSpan(12,16),_aad);return data;}}
	public byte[] Decrypt(ReadOnlySpan<byte> packet)
	{
		// The counter advances only after the tag has been verified, so a failed packet does not
		// move it. Gaps are allowed: after 5, a 7 is accepted and a later 6 is rejected.
		lock(_ecdh){if(_receiveKey is null || packet.Length<28)throw new CryptographicException("Invalid encrypted packet.");var number=BinaryPrimitives.ReadUInt64BigEndian(packet.Slice(4,8));if(number<=_receiveSequence)throw new CryptographicException("Replayed or reordered packet.");var plain=new byte[packet.Length-28];using var aes=new AesGcm(_receiveKey,16);aes.Decrypt(packet[..12],packet[28..],packet.Slice(12,16),plain,_aad);_receiveSequence=number;return plain;}
	}
	/// <summary>
	/// Both keys are zeroed under the same lock used by Encrypt and Decrypt, so neither can run
	/// halfway through disposal.
	/// </summary>
	public void Dispose(){lock(_ecdh){if(_sendKey!=null)CryptographicOperations.ZeroMemory(_sendKey);if(_receiveKey!=null)CryptographicOperations.ZeroMemory(_receiveKey);_sendKey=_receiveKey=null;_ecdh.Dispose();}}
}
