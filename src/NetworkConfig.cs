/*
 * XML-serializable network settings: NetworkConfig holds mDNS, NTP and DHCP switches, addresses
 * and a list of StaticRoute entries. Each IP field is stored twice, as an IPAddress for code and
 * as a string for XmlSerializer. Setting either side updates the other, so the two stay in step.
 * FromXml and ToXml wrap XmlSerializer, and ToString returns the serialized XML text.
 */
using System;
using System.Net;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace CALDEZO.Packager {
	/// <summary>
	/// One static route: destination network, mask and gateway, each with a paired IPAddress and
	/// string property.
	/// </summary>
	[Serializable]
	public class StaticRoute {
		private IPAddress _networkAddress;
		private string _strNetworkAddress;
		private IPAddress _networkMask;
		private string _strNetworkMask;
		private IPAddress _gateway;
		private string _strGateway;

		[XmlIgnore]
		public IPAddress NetworkAddress {
			get { return _networkAddress; }
			set {
				_networkAddress = value;
				_strNetworkAddress = value != null ? value.ToString() : null;
			}
		}

		/// <summary>
		/// Serialized form of NetworkAddress. IPAddress.Parse throws FormatException on a malformed
		/// string, so a bad value fails during deserialization; null clears both fields.
		/// </summary>
		[XmlElement("NetworkAddress")]
		public string strNetworkAddress {
			get { return _strNetworkAddress; }
			set {
				_strNetworkAddress = value;
				_networkAddress = value != null ? IPAddress.Parse(value) : null;
			}
		}

		[XmlIgnore]
		public IPAddress NetworkMask {
			get { return _networkMask; }
			set {
				_networkMask = value;
				_strNetworkMask = value != null ? value.ToString() : null;
			}
		}

		[XmlElement("NetworkMask")]
		public string strNetworkMask {
			get { return _strNetworkMask; }
			set {
				_strNetworkMask = value;
				_networkMask = value != null ? IPAddress.Parse(value) : null;
			}
		}

		[XmlIgnore]
		public IPAddress Gateway {
			get { return _gateway; }
			set {
				_gateway = value;
				_strGateway = value != null ? value.ToString() : null;
			}
		}

		[XmlElement("Gateway")]
		public string strGateway {
			get { return _strGateway; }
			set {
				_strGateway = value;
				_gateway = value != null ? IPAddress.Parse(value) : null;
			}
		}

		public override string ToString() {
			return String.Format("{0}/{1}->{2}", NetworkAddress, NetworkMask, Gateway);
		}
	}

	[Serializable]
	public class NetworkConfig {
		public bool mDNS;

		public bool NTP;

		/// <summary>
		/// Each entry is written as a &lt;Server&gt; element inside &lt;NTPServers&gt;.
		/// </summary>
		[XmlArrayItem("Server")]
		public string[] NTPServers;

		public bool DHCP;

		/// <summary>
		/// When DHCP is on, makes NetworkPackager choose the autoip fallback, ahead of a static
		/// address.
		/// </summary>
		public bool IPv4ALL;

		private IPAddress _ipAddress;
		private string _strIPAddress;
		private IPAddress _netmask;
		private string _strNetmask;
		private IPAddress _broadcast;
		private string _strBroadcast;
		private IPAddress _gateway;
		private string _strGateway;

		[XmlArrayItem("Route")]
		public StaticRoute[] Routes;

		[XmlIgnore]
		public IPAddress IPAddress {
			get { return _ipAddress; }
			set {
				_ipAddress = value;
				_strIPAddress = value != null ? value.ToString() : null;
			}
		}

		[XmlElement("IPAddress")]
		public string strIPAddress {
			get { return _strIPAddress; }
			set {
				_strIPAddress = value;
				_ipAddress = value != null ? IPAddress.Parse(value) : null;
			}
		}

		[XmlIgnore]
		public IPAddress Netmask {
			get { return _netmask; }
			set {
				_netmask = value;
				_strNetmask = value != null ? value.ToString() : null;
			}
		}

		[XmlElement("Netmask")]
		public string strNetmask {
			get { return _strNetmask; }
			set {
				_strNetmask = value;
				_netmask = value != null ? IPAddress.Parse(value) : null;
			}
		}

		[XmlIgnore]
		public IPAddress Broadcast {
			get { return _broadcast; }
			set {
				_broadcast = value;
				_strBroadcast = value != null ? value.ToString() : null;
			}
		}

		[XmlElement("Broadcast")]
		public string strBroadcast {
			get { return _strBroadcast; }
			set {
				_strBroadcast = value;
				_broadcast = value != null ? IPAddress.Parse(value) : null;
			}
		}

		[XmlIgnore]
		public IPAddress Gateway {
			get { return _gateway; }
			set {
				_gateway = value;
				_strGateway = value != null ? value.ToString() : null;
			}
		}

		[XmlElement("Gateway")]
		public string strGateway {
			get { return _strGateway; }
			set {
				_strGateway = value;
				_gateway = value != null ? IPAddress.Parse(value) : null;
			}
		}

		/// <summary>
		/// DTD processing is prohibited and no resolver is set, so a document with a DOCTYPE raises
		/// an XmlException and no external entities are fetched.
		/// </summary>
		public static NetworkConfig FromXml(Stream source) {
			XmlSerializer ser = new XmlSerializer(typeof(NetworkConfig));
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.DtdProcessing = DtdProcessing.Prohibit;
			settings.XmlResolver = null;
			using (XmlReader reader = XmlReader.Create(source, settings))
				return (NetworkConfig)ser.Deserialize(reader);
		}

		/// <summary>
		/// The stream is not closed and is left positioned just after the written XML.
		/// </summary>
		public static void ToXml(Stream dest, NetworkConfig config) {
			XmlSerializer ser = new XmlSerializer(typeof(NetworkConfig));
			ser.Serialize(dest, config);
		}

		/// <summary>
		/// Serializes into memory and rewinds before reading, because ToXml leaves the position at
		/// the end; NetworkPackager stores this text as package metadata.
		/// </summary>
		public override string ToString() {
			MemoryStream stream = new MemoryStream();
			ToXml(stream, this);
			stream.Seek(0, SeekOrigin.Begin);
			StreamReader reader = new StreamReader(stream);
			return reader.ReadToEnd();
		}
	}
}
