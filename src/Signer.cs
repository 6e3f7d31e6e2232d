/*
 * Produces RSA signatures over SHA-1 digests of a stream using OpenSSL.NET; LoadPrivateKey must
 * run before Sign.
 */
using System.IO;
using OpenSSL.Crypto;
using OpenSSL.X509;
using OpenSSL.Core;

namespace CALDEZO.Packager
{
    public class Signer
    {
		// Length of the public modulus in bytes.
		private const int RSA_MOD_LEN = 128;

		private CryptoKey privateKey;

		/// <summary>
		/// Reads from the stream's current position to its end into a memory BIO and parses that as
		/// a private key with no passphrase, which is why Package rewinds keyStream first.
		/// </summary>
		public void LoadPrivateKey(Stream stream)
		{
			BIO buffer = BIO.MemoryBuffer();
			int r;
			byte[] data = new byte[4096];
			while ((r = stream.Read(data, 0, data.Length)) > 0)
				buffer.Write(data, r);
			privateKey = CryptoKey.FromPrivateKey(buffer, null);
		}

		public byte[] Sign(Stream stream)
		{
			MessageDigest digest = MessageDigest.SHA1;
			// The digest BIO hashes data as it passes to a null sink, so the stream is hashed in 4
			// KB chunks without being kept; SignFinal then signs the SHA-1 digest.
			BIO filter = BIO.MessageDigest(digest);
			BIO nullBio = BIO.Null();
			filter.Push(nullBio);

			int r = 0;
			byte[] data = new byte[4096];
			while ((r = stream.Read(data, 0, data.Length)) > 0)
				filter.Write(data, r);

			MessageDigestContext hash = filter.GetMessageDigestContext();
			return hash.SignFinal(privateKey);
		}
	}
}
