/*
 * Builds the main firmware update package from a kernel image, a ramdisk and a boot params file,
 * after checking that all three exist and a version is set. The archive holds an executable
 * autorun script, a Lua-syntax autorun.config, an optional boarddetect.lua, and each payload file
 * next to a detached signature. The key is loaded twice from the same source. The Package copy
 * signs the whole archive on Close. The Signer copy signs each payload file on its own, so
 * AddSignedPayloadFile only works after that key setup.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace CALDEZO.Packager
{
    public class FirmwarePackager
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

		private FileInfo ramdisk = new FileInfo("ramdisk");
		public FileInfo Ramdisk {
			get {
				return ramdisk;
			}
			set {
				ramdisk = value;
			}
		}

		private FileInfo bootparams = new FileInfo("params");
		public FileInfo Params {
			get {
				return bootparams;
			}
			set {
				bootparams = value;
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

		private bool forceVersion;

		public bool ForceVersion {
			get {
				return forceVersion;
			}
			set {
				forceVersion = value;
			}
		}

		private bool deleteOldKernels = true;

		public bool DeleteOldKernels {
			get {
				return deleteOldKernels;
			}
			set {
				deleteOldKernels = value;
			}
		}

		private string kernelDir;

		public string KernelDir {
			get {
				return kernelDir;
			}
			set {
				kernelDir = value;
			}
		}

		/// <summary>
		/// Used by AddSignedPayloadFile; it holds no key until Package loads one.
		/// </summary>
		private Signer signer = new Signer();

		public FirmwarePackager()
		{
		}

		public void Package(FileInfo packageFile)
		{
			if (!Image.Exists)
				throw new FileNotFoundException("Kernel image not found", Image.Name);
			if (!Ramdisk.Exists)
				throw new FileNotFoundException("Ramdisk not found", Ramdisk.Name);
			if (!Params.Exists)
				throw new FileNotFoundException("Boot params not found", Params.Name);
			if (String.IsNullOrEmpty(Version))
				throw new InvalidOperationException("Version not set");

			using Stream output = packageFile.Open(FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
			Package pkg = new Package(output);
			pkg.LoadPrivateKey(PrivateKey);

			// Same key choice as Package.LoadPrivateKey: the given file, otherwise the embedded
			// rsa-private.pem, so the archive signature and the per-file signatures come from one
			// key.
			if (PrivateKey != null) {
				using (Stream s = PrivateKey.OpenRead())
					signer.LoadPrivateKey(s);
			} else {
				using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("CALDEZO.Packager.rsa-private.pem"))
					signer.LoadPrivateKey(s);
			}
            
			using (Stream autorunStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CALDEZO.Packager.main-os-autorun"))
				pkg.Add(autorunStream, "autorun", true);

			StringBuilder contents = new StringBuilder();
			contents.Append("name=\"main\"\n");
			contents.Append("version=\"" + Version + "\"\n");

			// A set KernelDir is written as a literal. Otherwise the config requires the
			// boarddetect module and picks the directory at run time: issue 0 gives the USB path
			// and every other value gives the flash path.
			if (KernelDir != null) {
				contents.Append("kernel_dir=\"" + KernelDir + "\"\n");
			} else {
				contents.Append("local boarddetect = require \"boarddetect\"\n");
				contents.Append("if boarddetect.issue == 0 then\n");
				contents.Append("  kernel_dir=\"/media/usb0/caldezo-kernels\"\n");
				contents.Append("elseif boarddetect.issue == 1 then\n");
				contents.Append("  kernel_dir=\"/mnt/flash/kernels\"\n");
				contents.Append("else\n");
				contents.Append("  kernel_dir=\"/mnt/flash/kernels\"\n");
				contents.Append("end\n");
			}
			// Each flag is written only when true; when false its key is left out rather than
			// written as false.
			if (ForceVersion) {
				contents.Append("override_max_ver=true\n");
			}
			if (DeleteOldKernels) {
				contents.Append("delete_old_kernels=true\n");
			}

			// Payload paths use the source files' names. For an image named uImage-3.2 this writes
			// payload["uImage"]="payload/uImage-3.2" and payload/uImage-3.2.sha1.rsa, which match
			// the entries AddSignedPayloadFile creates below.
			contents.Append("payload={}\n");
			contents.Append("payload[\"uImage\"]=\"payload/" + Image.Name + "\"\n");
			contents.Append("payload[\"uImage.sha1.rsa\"]=\"payload/" + Image.Name + ".sha1.rsa\"\n");
			contents.Append("payload[\"ramdisk\"]=\"payload/" + Ramdisk.Name + "\"\n");
			contents.Append("payload[\"ramdisk.sha1.rsa\"]=\"payload/" + Ramdisk.Name + ".sha1.rsa\"\n");
			contents.Append("payload[\"params\"]=\"payload/" + Params.Name + "\"\n");
			contents.Append("payload[\"params.sha1.rsa\"]=\"payload/" + Params.Name + ".sha1.rsa\"\n");
            
			// Encoding.ASCII turns any non-ASCII character in Version or KernelDir into '?'.
			using (MemoryStream stream = new MemoryStream(Encoding.ASCII.GetBytes(contents.ToString())))
				pkg.Add(stream, "autorun.config");

			// boarddetect.lua is packed only when the generated config requires it, that is when
			// KernelDir is null.
			if (KernelDir == null) {
				using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CALDEZO.Packager.boarddetect.lua"))
					pkg.Add(stream, "boarddetect.lua");
			}

			pkg.AddDir("payload");

			AddSignedPayloadFile(pkg, Image, Image.Name);
			AddSignedPayloadFile(pkg, Ramdisk, Ramdisk.Name);
			AddSignedPayloadFile(pkg, Params, Params.Name);

			pkg.Close();
		}

		/// <summary>
		/// Adds the file under payload/, then a companion entry nameInArchive.sha1.rsa holding the
		/// Signer's SHA-1/RSA signature of the file's bytes; the file is read twice, once by the
		/// archive and once for signing.
		/// </summary>
		private void AddSignedPayloadFile(Package package, FileInfo file, string nameInArchive)
		{
			package.Add(file, "payload/" + nameInArchive);

			byte[] signature;

			using (Stream inputStream = file.OpenRead())
				signature = signer.Sign(inputStream);

			using (MemoryStream outputStream = new MemoryStream(signature))
				package.Add(outputStream, "payload/" + nameInArchive + ".sha1.rsa");
		}
	}
}
