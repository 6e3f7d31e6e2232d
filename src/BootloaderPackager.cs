/*
 * Builds a bootloader update package. It checks that the kernel image exists and that a version is
 * set, then writes a signed Package. The package holds the embedded autorun script, a generated
 * autorun.config with name and version, and the image under payload/uImage. Close must come last,
 * because it signs the archive and appends the trailer.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace CALDEZO.Packager
{
    public class BootloaderPackager
    {
		private FileInfo image = new FileInfo("uImage");
		public FileInfo Image {
			get {
				return image;
			}
			set {
				image = value;
			}
		}

		private FileInfo privateKey = null;
		public FileInfo PrivateKey {
			get {
				return privateKey;
			}
			set {
				privateKey = value;
			}
		}

		private string version;
		public string Version {
			get {
				return version;
			}
			set {
				version = value;
			}
		}

		public BootloaderPackager()
		{
		}

		public void Package(FileInfo packageFile)
		{
			// Both checks run before the output file is opened with FileMode.Create, so a missing
			// image or version leaves any existing package file untouched.
			if (!Image.Exists)
				throw new FileNotFoundException("Kernel image not found", Image.Name);
			if (String.IsNullOrEmpty(Version))
				throw new InvalidOperationException("Version not set");

			using Stream output = packageFile.Open(FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
			Package pkg = new Package(output);
			// A null PrivateKey makes Package fall back to its embedded rsa-private.pem, so no key
			// file is needed.
			pkg.LoadPrivateKey(PrivateKey);

			using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("CALDEZO.Packager.bootloader-autorun"))
				pkg.Add(s, "autorun");

			StringBuilder contents = new StringBuilder();
			contents.Append("name=\"bootloader\"\n");
			contents.Append("version=\"" + Version + "\"\n");

			using (MemoryStream stream = new MemoryStream(Encoding.ASCII.GetBytes(contents.ToString())))
				pkg.Add(stream, "autorun.config");

			// The directory entry is written before the file it contains, so the archive lists
			// payload/ ahead of payload/uImage.
			pkg.AddDir("payload");
			pkg.Add(Image, "payload/uImage");
			pkg.Close();
		}
	}
}
