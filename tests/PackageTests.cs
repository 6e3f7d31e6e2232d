/*
 * Builds packages with Package directly into memory and reads them back with PackageReader to
 * check the signature, the metadata, the tar entry order and the modes.
 */
using System;
using System.IO;
using System.Text;
using CALDEZO.Packager;
using Xunit;

namespace CALDEZO.Packager.Tests
{
	public class PackageTests
	{
		[Fact]
		public void PackageIsSignedXzTarWithMetadata()
		{
			string file = Path.GetTempFileName();
			File.WriteAllText(file, "file contents");
			byte[] metadata = Encoding.ASCII.GetBytes("<metadata/>");
			MemoryStream output = new MemoryStream();
			try {
				Package pkg = new Package(output);
				// A null path loads a key that the test then expects rsa-public.pem to verify.
				pkg.LoadPrivateKey(null);
				pkg.AddDir("payload");
				pkg.Add(new FileInfo(file), "payload/file");
				// The true flag is expected to give this entry mode 755, the same as the
				// directory, while the added file gets 644.
				pkg.Add(new MemoryStream(new byte[] { 1, 2, 3 }), "run", true);
				pkg.Metadata = metadata;
				pkg.Close();
			} finally {
				File.Delete(file);
			}

			PackageReader package = new PackageReader(output.ToArray());
			Assert.True(package.Verify(File.OpenRead("rsa-public.pem")));
			Assert.Equal(metadata, package.Metadata);
			Assert.Equal(new[] { "payload/", "payload/file", "run" }, package.Files.Keys);
			Assert.Equal(Convert.ToInt32("755", 8), package.Modes["payload/"]);
			Assert.Equal(Convert.ToInt32("644", 8), package.Modes["payload/file"]);
			Assert.Equal(Convert.ToInt32("755", 8), package.Modes["run"]);
			Assert.Equal("file contents", Encoding.ASCII.GetString(package.Files["payload/file"]));
			Assert.Equal(new byte[] { 1, 2, 3 }, package.Files["run"]);
		}

		[Fact]
		public void PackageWithoutMetadataHasMetadataSizeZero()
		{
			MemoryStream output = new MemoryStream();
			Package pkg = new Package(output);
			pkg.LoadPrivateKey(null);
			pkg.AddDir("payload");
			pkg.Close();

			PackageReader package = new PackageReader(output.ToArray());
			// With no Metadata set, the reader expects a size of zero and skips decompressing
			// metadata.
			Assert.Equal(0, package.MetadataSize);
		}

		[Fact]
		public void MissingPrivateKeyFileThrows()
		{
			Package pkg = new Package(new MemoryStream());
			// A key path that does not exist is expected to throw ArgumentException rather than
			// FileNotFoundException.
			Assert.Throws<ArgumentException>(() => pkg.LoadPrivateKey(new FileInfo("missing.pem")));
		}
	}
}
