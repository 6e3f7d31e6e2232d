/*
 * Turns a NetworkConfig into a signed network package. The settings are rendered as Lua-style
 * assignments in payload/network.config, next to an executable embedded autorun script. The
 * config's XML form is stored as package metadata. Leaving the using block disposes the Package,
 * which runs Close and so compresses the metadata, signs the archive and writes the trailer.
 */
using System.Net;
using System.Reflection;
using System.Text;
using System.IO;
using System.Linq;

namespace CALDEZO.Packager {
	public class NetworkPackager {
		private FileInfo privateKey = null;

		public FileInfo PrivateKey {
			get {
				return privateKey;
			}
			set {
				privateKey = value;
			}
		}

		public NetworkPackager() {
		}

		public void Package(NetworkConfig config, FileInfo packageFile) {
			StringBuilder builder = new StringBuilder();

			builder.AppendFormat("mdns={0}\n", config.mDNS ? "true" : "false");

			// A server list replaces the boolean: when NTPServers is set, the NTP flag is ignored
			// and ntp becomes a table of quoted names.
			if (config.NTPServers != null) {
				builder.Append("ntp={servers={\n");
				foreach (string server in config.NTPServers)
					builder.AppendFormat("    \"{0}\",\n", server);
				builder.Append("}}\n");
			} else {
				builder.AppendFormat("ntp={0}\n", config.NTP ? "true" : "false");
			}

			builder.AppendFormat("dhcp={0}\n", config.DHCP ? "true" : "false");

			// With DHCP off the fallback is none. With DHCP on, IPv4ALL gives autoip even if an
			// address is set, and an address alone gives static.
			string fallback = "none";
			if (config.DHCP) {
				if (config.IPv4ALL) {
					fallback = "autoip";
				} else if (config.IPAddress != null) {
					fallback = "static";
				}
			}
			builder.AppendFormat("fallback=\"{0}\"\n", fallback);

			// The static block is written only when an IP address is set; netmask, broadcast,
			// gateway and routes are each optional inside it.
			if (config.IPAddress != null) {
				builder.Append("static={\n");
				builder.AppendFormat("  ip=\"{0}\",\n", config.IPAddress.ToString());
				if (config.Netmask != null)
					builder.AppendFormat("  netmask=\"{0}\",\n", config.Netmask.ToString());

				if (config.Broadcast != null)
					builder.AppendFormat("  broadcast=\"{0}\",\n", config.Broadcast.ToString());

				if (config.Gateway != null)
					builder.AppendFormat("  gateway=\"{0}\",\n", config.Gateway.ToString());

				if (config.Routes != null) {
					builder.Append("  routes={\n");
					foreach (StaticRoute route in config.Routes) {
						builder.AppendFormat("    {{ ip=\"{0}\", netmask=\"{1}\", gateway=\"{2}\" }},\n",
							route.NetworkAddress, route.NetworkMask, route.Gateway);
					}
					builder.Append("  },\n");
				}

				builder.Append("}\n");
			}

			byte[] metadata = Encoding.ASCII.GetBytes(config.ToString());

			using (var pkg = new Package(packageFile)) {
				pkg.LoadPrivateKey(PrivateKey);

				using (var autorunStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CALDEZO.Packager.network-autorun"))
					pkg.Add(autorunStream, "autorun", true);

				pkg.AddDir("payload");

				using (var configStream = new MemoryStream(Encoding.ASCII.GetBytes(builder.ToString())))
					pkg.Add(configStream, "payload/network.config");

				// Must be set inside the using block, because Close reads Metadata during
				// disposal.
				pkg.Metadata = metadata;
			}
		}
	}
}
