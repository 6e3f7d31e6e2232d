/*
 * Writes a signed package: a tar archive streamed through a StreamEncoder onto the output,
 * followed by a trailer. Callers load a key, add directories and files, then call Close. Close
 * finishes the tar and signs everything written so far with SHA-1/RSA. It then appends optional
 * compressed metadata, its length, the payload length and the signature. The output stream must be
 * readable and seekable, since Close rereads it from the start.
 */
using System;
using System.IO;
using System.Reflection;
using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.BZip2;
using OpenSSL.Crypto;
using OpenSSL.X509;
using OpenSSL.Core;
using CALDEZO.XZ;

namespace CALDEZO.Packager
{
	public class Package : IDisposable
	{
		private TarArchive archive;
		/// <summary>
		/// True only when this class opened the file itself; then Close and Dispose dispose the
		/// stream, while a caller-supplied stream stays open.
		/// </summary>
		private bool iOwnOutputStream;
		private FileInfo outputFile;
		private Stream outputStream;
		private StreamEncoder encodingStream;
		private byte[] metadata;
		/// <summary>
		/// Holds the raw PEM bytes until Close hands them to a Signer; LoadPrivateKey appends to
		/// it.
		/// </summary>
		private MemoryStream keyStream = new MemoryStream();

		public byte[] Metadata {
			get {
				return metadata;
			}
			set {
				metadata = value;
			}
		}

		public Package(string outputPath)
			: this(new FileInfo(outputPath))
		{
		}

		public Package(FileInfo outputFile)
		{
			this.outputFile = outputFile;
			this.outputStream = outputFile.Open(FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
			this.iOwnOutputStream = true;
			Init();
		}

		public Package(Stream outputStream)
		{
			this.outputStream = outputStream;
			Init();
		}

		private void Init()
		{
			encodingStream = new StreamEncoder(outputStream);

			archive = TarArchive.CreateOutputTarArchive(encodingStream);
		}

		/// <summary>
		/// Copies the key file, or the embedded rsa-private.pem when null, into keyStream and
		/// rewinds it; the key is not parsed until Close.
		/// </summary>
		public void LoadPrivateKey(FileInfo privateKey)
		{
			if (privateKey == null) {
				using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("CALDEZO.Packager.rsa-private.pem")) {
					byte[] buffer = new byte[4096];
					int l;
					while ((l = s.Read(buffer, 0, buffer.Length)) > 0)
						keyStream.Write(buffer, 0, l);
				}
			} else {
				if (!privateKey.Exists)
					throw new ArgumentException("Private key file does not exist", "privateKey");
				using (Stream s = privateKey.OpenRead()) {
					byte[] buffer = new byte[4096];
					int l;
					while ((l = s.Read(buffer, 0, buffer.Length)) > 0)
						keyStream.Write(buffer, 0, l);
				}
			}

			// Reset stream position for reading
			keyStream.Seek(0, SeekOrigin.Begin);
		}

		public void AddDir(string dirname)
		{
			TarEntry entry = TarEntry.CreateTarEntry(dirname + "/");
			entry.TarHeader.Mode = 493; // 0755
			entry.TarHeader.TypeFlag = TarHeader.LF_DIR;
			archive.WriteEntry(entry, false);
		}

		public void Add(Stream inputStream, string filename)
		{
			Add(inputStream, filename, false);
		}

		/// <summary>
		/// The input stream is closed here, and the temporary file is deleted in finally even if
		/// copying or adding fails.
		/// </summary>
		public void Add(Stream inputStream, string filename, bool executable)
		{
			// We need to know the entire size of the file, so we'll create a temporary one.
			FileInfo tempFile = new FileInfo(Path.GetTempFileName());
			try {
				byte[] buffer = new byte[4096];

				using (Stream outputStream = tempFile.OpenWrite()) {
					int len;
					while ((len = inputStream.Read(buffer, 0, buffer.Length)) > 0)
						outputStream.Write(buffer, 0, len);
				}

				inputStream.Close();

				Add(tempFile.FullName, filename, executable);
			} finally {
				if (tempFile.Exists)
					tempFile.Delete();
			}
		}

		public void Add(FileInfo inputFile, string filename)
		{
			Add(inputFile, filename, false);
		}

		public void Add(FileInfo inputFile, string filename, bool executable)
		{
			Add(inputFile.FullName, filename, executable);
		}

		public void Add(string inputPath, string filename)
		{
			Add(inputPath, filename, false);
		}

		public void Add(string inputPath, string filename, bool executable)
		{
			TarEntry entry = TarEntry.CreateEntryFromFile(inputPath);
			entry.Name = filename;
			// 493 is octal 0755 and 420 is octal 0644, so only executable entries get execute
			// bits; entry.Name replaces the temp or source path with the given archive name.
			entry.TarHeader.Mode = executable ? 493 : 420;
			archive.WriteEntry(entry, false);
		}

		/// <summary>
		/// Order matters: the archive is disposed, then a zero block is written through a new
		/// encoder, then the payload length is read from the position before any trailer bytes are
		/// appended.
		/// </summary>
		public void Close()
		{
			archive.Dispose();
			archive = null;

			// Write the trailing nulls of the tar file.
			// XZ complains if they're missing, although TAR seems to be OK without them...
			using (encodingStream = new StreamEncoder(outputStream)) {
				byte[] nulls = new byte[TarBuffer.BlockSize];
				encodingStream.Write(nulls, 0, nulls.Length);
			}
			encodingStream = null;

			// The length is the stream position, so it includes any bytes a caller-supplied stream
			// held before the package; the int cast limits it to 2 GB.
			int payloadSize = (int)outputStream.Position;

			// Sign the package
			outputStream.Seek(0, SeekOrigin.Begin);

			Signer signer = new Signer();
			signer.LoadPrivateKey(keyStream);
			// Sign reads to end of stream, so the signature covers offset 0 through payloadSize.
			byte[] sig = signer.Sign(outputStream);

			outputStream.Seek(0, SeekOrigin.End);

			// Trailer after the payload: compressed metadata, its 4-byte length, the 4-byte
			// payload length, then the signature. With no metadata only a zero length is written;
			// 300 compressed bytes would give 300 bytes, then 300, then payloadSize. BitConverter
			// uses the machine's byte order.
			if (metadata == null || metadata.Length == 0) {
				byte[] metadataSizeBytes = BitConverter.GetBytes(0);
				outputStream.Write(metadataSizeBytes, 0, metadataSizeBytes.Length);
			} else {
				// Note that we can be stored in an inconveniently small target, so compress it.
				byte[] compressedMetadata;
				using (MemoryStream s = new MemoryStream()) {
					using (encodingStream = new StreamEncoder(s)) {
						encodingStream.Write(metadata, 0, metadata.Length);
					}
					encodingStream = null;
					compressedMetadata = s.ToArray();
				}
				outputStream.Write(compressedMetadata, 0, compressedMetadata.Length);

				byte[] metadataSizeBytes = BitConverter.GetBytes(compressedMetadata.Length);
				outputStream.Write(metadataSizeBytes, 0, metadataSizeBytes.Length);
			}

			byte[] payloadSizeBytes = BitConverter.GetBytes(payloadSize);
			outputStream.Write(payloadSizeBytes, 0, payloadSizeBytes.Length);
			outputStream.Write(sig, 0, sig.Length);

			if (iOwnOutputStream) {
				outputStream.Dispose();
				outputStream = null;
			}
		}

		/// <summary>
		/// Finishes the package through Close, then releases the archive, encoder and owned stream
		/// if any are still held.
		/// </summary>
		public void Dispose()
		{
			Close();
			if (archive != null) {
				archive.Dispose();
				archive = null;
			}
			if (encodingStream != null) {
				encodingStream.Dispose();
				encodingStream = null;
			}
			if (iOwnOutputStream && outputStream != null) {
				outputStream.Dispose();
				outputStream = null;
			}
		}
	}
}
