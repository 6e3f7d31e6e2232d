/*
 * Signs data with the private key embedded in the packager assembly and checks the result against
 * rsa-public.pem through PackageReader and Verifier.
 */
using System.IO;
using System.Linq;
using CALDEZO.Packager;
using Xunit;

namespace CALDEZO.Packager.Tests
{
	public class SignerTests
	{
		private static byte[] Sign(byte[] data)
		{
			Signer signer = new Signer();
			using (Stream key = typeof(Signer).Assembly.GetManifestResourceStream("CALDEZO.Packager.rsa-private.pem"))
				signer.LoadPrivateKey(key);
			return signer.Sign(new MemoryStream(data));
		}

		[Fact]
		public void SignedDataVerifies_ChangedDataDoesNot()
		{
			byte[] data = Enumerable.Range(0, 10000).Select(i => (byte)i).ToArray();
			byte[] signature = Sign(data);
			// 128 bytes is the length of one 1024-bit RSA signature. Flipping one bit of byte 5000
			// below must make verification fail.
			Assert.Equal(128, signature.Length);
			Assert.True(PackageReader.Verify(signature, data, File.OpenRead("rsa-public.pem")));

			data[5000] ^= 1;
			Assert.False(PackageReader.Verify(signature, data, File.OpenRead("rsa-public.pem")));
		}

		[Fact]
		public void StreamShorterThanSignatureDoesNotVerify()
		{
			Verifier verifier = new Verifier();
			verifier.LoadPublicKey(File.OpenRead("rsa-public.pem"));
			// 100 zeroed bytes are fewer than one signature needs, and the verifier is expected to
			// return false rather than throw.
			Assert.False(verifier.Verify(new MemoryStream(new byte[100])));
		}
	}
}
