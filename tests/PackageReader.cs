/*
 * Splits a package byte array from its end: the last 128 bytes are the signature, the four bytes
 * before them hold the payload size, the four before those hold the metadata size, and the rest is
 * the xz payload followed by the xz metadata. The payload is unpacked as a tar archive into
 * contents and modes keyed by entry name. Verify checks the signature over the compressed payload
 * only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CALDEZO.Packager;
using ICSharpCode.SharpZipLib.Tar;
using SharpCompress.Compressors.Xz;
using Xunit;

namespace CALDEZO.Packager.Tests
{
	// Reads a package back: payload, metadata, sizes and signature as Package.Close lays them out.
	public class PackageReader
	{
		public byte[] Payload;
		public byte[] Signature;
		public int MetadataSize;
		public byte[] Metadata;
		public Dictionary<string, int> Modes = new Dictionary<string, int>();
		public Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();

		public PackageReader(byte[] package)
		{
			int n = package.Length;
			Signature = package[(n - 128)..];
			int payloadSize = BitConverter.ToInt32(package, n - 132);
			MetadataSize = BitConverter.ToInt32(package, n - 136);
			// For a 1000-byte package, the signature is bytes 872 to 999, the sizes sit at 868 and
			// 864, and payload plus metadata must total 864.
			Assert.Equal(n - 136, payloadSize + MetadataSize);
			Payload = package[..payloadSize];
			if (MetadataSize > 0)
				Metadata = Decompress(package[payloadSize..(payloadSize + MetadataSize)]);

			using (TarInputStream tar = new TarInputStream(new MemoryStream(Decompress(Payload)), Encoding.ASCII)) {
				TarEntry entry;
				while ((entry = tar.GetNextEntry()) != null) {
					MemoryStream data = new MemoryStream();
					tar.CopyEntryContents(data);
					Modes[entry.Name] = entry.TarHeader.Mode;
					Files[entry.Name] = data.ToArray();
				}
			}
		}

		public PackageReader(FileInfo package)
			: this(File.ReadAllBytes(package.FullName))
		{
		}

		public static byte[] Decompress(byte[] xz)
		{
			MemoryStream output = new MemoryStream();
			using (XZStream stream = new XZStream(new MemoryStream(xz)))
				stream.CopyTo(output);
			return output.ToArray();
		}

		public static bool Verify(byte[] signature, byte[] data, Stream publicKey)
		{
			Verifier verifier = new Verifier();
			verifier.LoadPublicKey(publicKey);
			// The verifier reads the signature and the signed data as one stream, with the
			// signature first.
			return verifier.Verify(new MemoryStream(signature.Concat(data).ToArray()));
		}

		public bool Verify(Stream publicKey)
		{
			return Verify(Signature, Payload, publicKey);
		}
	}
}
