/*
 * Runs the firmware, bootloader and network packagers end to end in a temporary directory and
 * reads each package back with PackageReader. The tests check signatures, entry names, modes, and
 * the generated autorun.config or network.config text. xUnit makes a new instance for each test,
 * so each test gets its own directory, which Dispose deletes with everything in it. Output always
 * names the same out.pkg, so a test that packages twice overwrites the file and reads only the
 * latest package.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using CALDEZO.Packager;
using Xunit;

namespace CALDEZO.Packager.Tests
{
	public class PackagerTests : IDisposable
	{
		private DirectoryInfo dir = Directory.CreateTempSubdirectory();

		public void Dispose()
		{
			dir.Delete(true);
		}

		private FileInfo Write(string name, string contents)
		{
			string path = Path.Combine(dir.FullName, name);
			File.WriteAllText(path, contents);
			return new FileInfo(path);
		}

		private FileInfo Output()
		{
			return new FileInfo(Path.Combine(dir.FullName, "out.pkg"));
		}

		/// <summary>
		/// Returns a firmware packager with all three input files written and a version set, so
		/// each test changes only what it checks.
		/// </summary>
		private FirmwarePackager Firmware()
		{
			FirmwarePackager packager = new FirmwarePackager();
			packager.Image = Write("zImage", "kernel");
			packager.Ramdisk = Write("initrd", "ramdisk");
			packager.Params = Write("cmdline", "console=ttyS0");
			packager.Version = "2.1";
			return packager;
		}

		[Fact]
		public void FirmwarePackageIsSignedWithItsKey()
		{
			// A fresh 1024-bit key gives 128-byte signatures, which is the size PackageReader cuts
			// from the end of the package.
			RSA rsa = RSA.Create(1024);
			FirmwarePackager packager = Firmware();
			packager.PrivateKey = Write("key.pem", rsa.ExportRSAPrivateKeyPem());
			packager.Package(Output());

			PackageReader package = new PackageReader(Output());
			// This is a factory, so each of the four verifications gets its own key stream.
			Func<Stream> publicKey = () => new MemoryStream(Encoding.ASCII.GetBytes(rsa.ExportSubjectPublicKeyInfoPem()));
			Assert.True(package.Verify(publicKey()));
			// Each of the three inputs is expected under payload/ with a signature file beside it,
			// after autorun, its config and boarddetect.lua.
			Assert.Equal(new[] { "autorun", "autorun.config", "boarddetect.lua", "payload/",
				"payload/zImage", "payload/zImage.sha1.rsa", "payload/initrd", "payload/initrd.sha1.rsa",
				"payload/cmdline", "payload/cmdline.sha1.rsa" }, package.Files.Keys);
			Assert.Equal(Convert.ToInt32("755", 8), package.Modes["autorun"]);
			foreach (string name in new[] { "zImage", "initrd", "cmdline" })
				Assert.True(PackageReader.Verify(package.Files["payload/" + name + ".sha1.rsa"], package.Files["payload/" + name], publicKey()));
			// Without KernelDir, the config picks the kernel directory from boarddetect.issue at
			// run time. The payload keys uImage, ramdisk and params map to the zImage, initrd and
			// cmdline entries.
			Assert.Equal("name=\"main\"\n" +
				"version=\"2.1\"\n" +
				"local boarddetect = require \"boarddetect\"\n" +
				"if boarddetect.issue == 0 then\n" +
				"  kernel_dir=\"/media/usb0/caldezo-kernels\"\n" +
				"elseif boarddetect.issue == 1 then\n" +
				"  kernel_dir=\"/mnt/flash/kernels\"\n" +
				"else\n" +
				"  kernel_dir=\"/mnt/flash/kernels\"\n" +
				"end\n" +
				"delete_old_kernels=true\n" +
				"payload={}\n" +
				"payload[\"uImage\"]=\"payload/zImage\"\n" +
				"payload[\"uImage.sha1.rsa\"]=\"payload/zImage.sha1.rsa\"\n" +
				"payload[\"ramdisk\"]=\"payload/initrd\"\n" +
				"payload[\"ramdisk.sha1.rsa\"]=\"payload/initrd.sha1.rsa\"\n" +
				"payload[\"params\"]=\"payload/cmdline\"\n" +
				"payload[\"params.sha1.rsa\"]=\"payload/cmdline.sha1.rsa\"\n",
				Encoding.ASCII.GetString(package.Files["autorun.config"]));
		}

		[Fact]
		public void FirmwareOptionsChangeAutorunConfig()
		{
			FirmwarePackager packager = Firmware();
			// A set KernelDir replaces the boarddetect branch with one kernel_dir line, and
			// boarddetect.lua is then left out. ForceVersion adds override_max_ver, and a false
			// DeleteOldKernels drops its line.
			packager.KernelDir = "/boot/kernels";
			packager.ForceVersion = true;
			packager.DeleteOldKernels = false;
			packager.Package(Output());

			PackageReader package = new PackageReader(Output());
			string config = Encoding.ASCII.GetString(package.Files["autorun.config"]);
			Assert.StartsWith("name=\"main\"\nversion=\"2.1\"\nkernel_dir=\"/boot/kernels\"\noverride_max_ver=true\npayload={}\n", config);
			Assert.DoesNotContain("delete_old_kernels", config);
			Assert.DoesNotContain("boarddetect.lua", package.Files.Keys);
		}

		[Fact]
		public void FirmwareNeedsItsFilesAndVersion()
		{
			FirmwarePackager packager = Firmware();
			// A missing input file makes packaging fail with FileNotFoundException, while a null
			// Version makes it fail with InvalidOperationException.
			packager.Ramdisk = new FileInfo(Path.Combine(dir.FullName, "missing"));
			Assert.Throws<FileNotFoundException>(() => packager.Package(Output()));

			packager = Firmware();
			packager.Version = null;
			Assert.Throws<InvalidOperationException>(() => packager.Package(Output()));
		}

		[Fact]
		public void BootloaderPackageHoldsImage()
		{
			// No PrivateKey is set here, so the package must verify against rsa-public.pem.
			BootloaderPackager packager = new BootloaderPackager();
			packager.Image = Write("uImage", "bootloader kernel");
			packager.Version = "1.5";
			packager.Package(Output());

			PackageReader package = new PackageReader(Output());
			Assert.True(package.Verify(File.OpenRead("rsa-public.pem")));
			// Unlike the firmware and network packages, the bootloader's autorun is expected to
			// have no execute bits.
			Assert.Equal(Convert.ToInt32("644", 8), package.Modes["autorun"]);
			Assert.Equal("name=\"bootloader\"\nversion=\"1.5\"\n", Encoding.ASCII.GetString(package.Files["autorun.config"]));
			Assert.Equal("bootloader kernel", Encoding.ASCII.GetString(package.Files["payload/uImage"]));

			packager.Image = new FileInfo(Path.Combine(dir.FullName, "missing"));
			Assert.Throws<FileNotFoundException>(() => packager.Package(Output()));
		}

		private PackageReader Network(NetworkConfig config)
		{
			new NetworkPackager().Package(config, Output());
			return new PackageReader(Output());
		}

		[Fact]
		public void NetworkPackageHoldsStaticConfigAndItsXml()
		{
			NetworkConfig config = new NetworkConfig();
			config.mDNS = true;
			config.NTPServers = new[] { "ntp1.test", "ntp2.test" };
			config.IPAddress = IPAddress.Parse("10.1.2.3");
			config.Netmask = IPAddress.Parse("255.255.255.0");
			config.Broadcast = IPAddress.Parse("10.1.2.255");
			config.Gateway = IPAddress.Parse("10.1.2.1");
			config.Routes = new[] { Route("10.2.0.0", "255.255.0.0", "10.1.2.2"), Route("10.3.0.0", "255.255.0.0", "10.1.2.4") };

			PackageReader package = Network(config);
			Assert.True(package.Verify(File.OpenRead("rsa-public.pem")));
			Assert.Equal(Convert.ToInt32("755", 8), package.Modes["autorun"]);
			// A static setup gives dhcp=false and fallback none, and each NTP server and each
			// route becomes its own Lua table entry with a trailing comma.
			Assert.Equal("mdns=true\n" +
				"ntp={servers={\n" +
				"    \"ntp1.test\",\n" +
				"    \"ntp2.test\",\n" +
				"}}\n" +
				"dhcp=false\n" +
				"fallback=\"none\"\n" +
				"static={\n" +
				"  ip=\"10.1.2.3\",\n" +
				"  netmask=\"255.255.255.0\",\n" +
				"  broadcast=\"10.1.2.255\",\n" +
				"  gateway=\"10.1.2.1\",\n" +
				"  routes={\n" +
				"    { ip=\"10.2.0.0\", netmask=\"255.255.0.0\", gateway=\"10.1.2.2\" },\n" +
				"    { ip=\"10.3.0.0\", netmask=\"255.255.0.0\", gateway=\"10.1.2.4\" },\n" +
				"  },\n" +
				"}\n", Encoding.ASCII.GetString(package.Files["payload/network.config"]));

			// The metadata holds the config as XML, and reading it back must give the same
			// ToString text.
			NetworkConfig read = NetworkConfig.FromXml(new MemoryStream(package.Metadata));
			Assert.Equal(config.ToString(), read.ToString());
		}

		[Fact]
		public void NetworkDhcpFallback()
		{
			NetworkConfig config = new NetworkConfig();
			config.DHCP = true;
			config.IPv4ALL = true;
			// With DHCP on, IPv4ALL chooses the autoip fallback; with it off and an address and
			// netmask set, the fallback is static. The same config object is reused, so the second
			// package overwrites the first out.pkg.
			Assert.Contains("fallback=\"autoip\"\n", Encoding.ASCII.GetString(Network(config).Files["payload/network.config"]));

			config.IPv4ALL = false;
			config.IPAddress = IPAddress.Parse("10.1.2.3");
			config.Netmask = IPAddress.Parse("255.255.255.0");
			Assert.Contains("fallback=\"static\"\n", Encoding.ASCII.GetString(Network(config).Files["payload/network.config"]));
		}

		private static StaticRoute Route(string address, string mask, string gateway)
		{
			StaticRoute route = new StaticRoute();
			route.NetworkAddress = IPAddress.Parse(address);
			route.NetworkMask = IPAddress.Parse(mask);
			route.Gateway = IPAddress.Parse(gateway);
			return route;
		}

		private static NetworkConfig FromXml(string xml)
		{
			return NetworkConfig.FromXml(new MemoryStream(Encoding.UTF8.GetBytes(xml)));
		}

		[Fact]
		public void NetworkConfigReadsXmlAndRefusesDtd()
		{
			NetworkConfig config = FromXml("<NetworkConfig><DHCP>true</DHCP><IPAddress>10.0.0.5</IPAddress>" +
				"<Routes><Route><NetworkAddress>10.9.0.0</NetworkAddress><NetworkMask>255.255.0.0</NetworkMask><Gateway>10.0.0.1</Gateway></Route></Routes>" +
				"</NetworkConfig>");
			Assert.True(config.DHCP);
			Assert.Equal(IPAddress.Parse("10.0.0.5"), config.IPAddress);
			// A route's ToString shows network/mask->gateway.
			Assert.Equal("10.9.0.0/255.255.0.0->10.0.0.1", config.Routes.Single().ToString());

			// A document with a DTD and an entity is expected to be refused with an
			// InvalidOperationException that wraps an XmlException, so no config is returned.
			Exception refused = Assert.Throws<InvalidOperationException>(() => FromXml("<!DOCTYPE NetworkConfig [<!ENTITY x \"true\">]><NetworkConfig><NTP>&x;</NTP></NetworkConfig>"));
			Assert.IsType<XmlException>(refused.InnerException);
		}
	}
}
