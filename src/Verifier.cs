/*
 * Checks a stream that starts with its signature. Verify reads a fixed 128-byte signature, the
 * modulus length of a 1024-bit RSA key, and hashes the rest of the stream with SHA-1. It then
 * checks that signature against the loaded public key.
 */
using System.IO;
using OpenSSL.Crypto;
using OpenSSL.X509;
using OpenSSL.Core;

namespace CALDEZO.Packager
{
    public class Verifier
    {
		// Length of the public modulus in bytes.
		private const int RSA_MOD_LEN = 128;

		private CryptoKey publicKey;

		public Verifier()
		{
		}

		/// <summary>
		/// Parses the whole stream as a public key; this must be called before Verify.
		/// </summary>
		public void LoadPublicKey(Stream stream)
		{
			BIO buffer = BIO.MemoryBuffer();
			int r;
			byte[] data = new byte[4096];
			while ((r = stream.Read(data, 0, data.Length)) > 0)
				buffer.Write(data, r);
			publicKey = CryptoKey.FromPublicKey(buffer, null);
		}

		public bool Verify(Stream stream)
		{
			int r = 0;
			byte[] sig = new byte[RSA_MOD_LEN];
			// Read may return fewer bytes than asked, so this loops until all 128 signature bytes
			// arrive; a shorter stream returns false instead of throwing.
			while (r < RSA_MOD_LEN) {
				int n = stream.Read(sig, r, RSA_MOD_LEN - r);
				if (n <= 0)
					return false;
				r += n;
			}

			MessageDigest digest = MessageDigest.SHA1;
			BIO filter = BIO.MessageDigest(digest);
			BIO nullBio = BIO.Null();
			filter.Push(nullBio);

			r = 0;
			byte[] data = new byte[4096];
			// Everything after the signature up to end of stream is hashed, so the stream must end
			// exactly where the signed data ends.
			while ((r = stream.Read(data, 0, data.Length)) > 0)
				filter.Write(data, r);

			MessageDigestContext hash = filter.GetMessageDigestContext();
			return hash.VerifyFinal(sig, publicKey);
		}
    }
}
