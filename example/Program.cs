/*
 * Command-line front end that picks a packager by the first argument, fills it from the remaining
 * arguments and writes the package to the path in the second argument, printing that path on
 * success. Exit code 0 means written, 2 means an unknown command or too few arguments, and 1 means
 * any other failure, reported by its message.
 */
using System;
using System.IO;
using CALDEZO.Packager;

namespace CALDEZO.Packager.Example
{
	public class Program
	{
		private const string Usage = "usage: firmware OUT.pkg VERSION IMAGE RAMDISK PARAMS [KERNEL_DIR]\n" +
			"       bootloader OUT.pkg VERSION IMAGE\n" +
			"       network OUT.pkg CONFIG.xml";

		public static int Main(string[] args)
		{
			try {
				// This is read before the command is checked, so a call with fewer than two
				// arguments of any kind ends in the usage text.
				FileInfo output = new FileInfo(args[1]);
				if (args[0] == "firmware") {
					FirmwarePackager firmware = new FirmwarePackager();
					firmware.Version = args[2];
					firmware.Image = new FileInfo(args[3]);
					firmware.Ramdisk = new FileInfo(args[4]);
					firmware.Params = new FileInfo(args[5]);
					if (args.Length > 6)
						firmware.KernelDir = args[6];
					firmware.Package(output);
				} else if (args[0] == "bootloader") {
					BootloaderPackager bootloader = new BootloaderPackager();
					bootloader.Version = args[2];
					bootloader.Image = new FileInfo(args[3]);
					bootloader.Package(output);
				} else if (args[0] == "network") {
					NetworkConfig config;
					using (Stream stream = File.OpenRead(args[2]))
						config = NetworkConfig.FromXml(stream);
					new NetworkPackager().Package(config, output);
				} else {
					Console.Error.WriteLine(Usage);
					return 2;
				}
				Console.WriteLine(output.FullName);
				return 0;
			} catch (IndexOutOfRangeException) {
				Console.Error.WriteLine(Usage);
				return 2;
			} catch (Exception e) {
				Console.Error.WriteLine(e.Message);
				return 1;
			}
		}
	}
}
