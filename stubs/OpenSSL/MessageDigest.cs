// Stand-in for OpenSSL.NET's OpenSSL.Crypto.MessageDigest and MessageDigestContext: .NET's hashing and RSA PKCS#1 v1.5 signatures.
using System.Security.Cryptography;

namespace OpenSSL.Crypto
{
	public class MessageDigest
	{
		private HashAlgorithmName name;

		internal HashAlgorithmName Name {
			get {
				return name;
			}
		}

		private MessageDigest(HashAlgorithmName name)
		{
			this.name = name;
		}

		public static MessageDigest SHA1 {
			get {
				return new MessageDigest(HashAlgorithmName.SHA1);
			}
		}
	}

	public class MessageDigestContext
	{
		private HashAlgorithmName name;
		private IncrementalHash hash;

		internal MessageDigestContext(MessageDigest digest)
		{
			name = digest.Name;
			hash = IncrementalHash.CreateHash(name);
		}

		internal void Update(byte[] buf, int len)
		{
			hash.AppendData(buf, 0, len);
		}

		public byte[] SignFinal(CryptoKey key)
		{
			return key.Rsa.SignHash(hash.GetHashAndReset(), name, RSASignaturePadding.Pkcs1);
		}

		public bool VerifyFinal(byte[] sig, CryptoKey key)
		{
			return key.Rsa.VerifyHash(hash.GetHashAndReset(), sig, name, RSASignaturePadding.Pkcs1);
		}
	}
}
