// Stand-in for OpenSSL.NET's OpenSSL.Crypto.CryptoKey: an RSA key read from PEM by .NET's RSA.
using System.Security.Cryptography;
using System.Text;
using OpenSSL.Core;

namespace OpenSSL.Crypto
{
	public class CryptoKey
	{
		private RSA rsa;

		internal RSA Rsa {
			get {
				return rsa;
			}
		}

		private CryptoKey(BIO bio, string password)
		{
			string pem = Encoding.ASCII.GetString(bio.ToArray());
			rsa = RSA.Create();
			if (password == null)
				rsa.ImportFromPem(pem);
			else
				rsa.ImportFromEncryptedPem(pem, password);
		}

		public static CryptoKey FromPrivateKey(BIO bio, string password)
		{
			return new CryptoKey(bio, password);
		}

		/// <summary>
		/// This accepts private-key PEM too, unlike OpenSSL's public-key reader.
		/// </summary>
		public static CryptoKey FromPublicKey(BIO bio, string password)
		{
			return new CryptoKey(bio, password);
		}
	}
}
