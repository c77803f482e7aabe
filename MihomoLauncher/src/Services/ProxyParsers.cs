using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MihomoLauncher.Models;

namespace MihomoLauncher.Services
{
	/// <summary>Turns a VPN slot into what MihomoConfigBuilder writes: lines under "proxies:" or a provider.</summary>
	public static class ProxyParsers
	{
		/// <summary>Never throws: a bad slot gives Ok = false and a Russian Error.</summary>
		public static ParsedProxy Parse(VpnSlot slot, int index)
		{
			var p = new ParsedProxy();
			try
			{
				if (slot == null) return Fail(p, "вариант не задан");
				p.ProxyName = MakeName(slot, index);
				string value = (slot.Value ?? "").Trim();
				if (value.Length == 0) return Fail(p, "не указано значение (путь, ссылка или URL)");
				switch (slot.Kind)
				{
					case VpnSlotKind.WireGuardConf: return ParseWireGuard(p, value);
					case VpnSlotKind.Vless: return ParseVless(p, value);
					case VpnSlotKind.ClashSub: return ParseSub(p, value, slot.UpdateIntervalHours);
					default: return Fail(p, "неизвестный тип варианта");
				}
			}
			catch (Exception ex)
			{
				return Fail(p, "ошибка разбора: " + ex.Message);
			}
		}

		private static ParsedProxy Fail(ParsedProxy p, string error)
		{
			p.Ok = false;
			p.Error = error;
			p.ProxyYamlLines.Clear();
			return p;
		}

		// Slot number plus its Id: the connect and reconnect flows number the same slot differently,
		// so the index alone could give two slots one name. Only [A-Za-z0-9_-] — it is a YAML name,
		// a rule target and a provider file name.
		private static string MakeName(VpnSlot slot, int index)
		{
			var sb = new StringBuilder("vpn" + index.ToString());
			string id = slot.Id ?? "";
			if (id.Length > 0) sb.Append('_');
			foreach (char c in id)
			{
				bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_';
				sb.Append(ok ? c : '_');
			}
			return sb.ToString();
		}

		// Single-quoted YAML scalar: nothing inside is special except the quote itself.
		private static string Q(string s)
		{
			return "'" + (s ?? "").Replace("'", "''") + "'";
		}

		private static ParsedProxy ParseWireGuard(ParsedProxy p, string path)
		{
			if (!File.Exists(path)) return Fail(p, "файл .conf не найден: " + path);

			var iface = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			var peer = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			var allowed = new List<string>();
			Dictionary<string, string> section = null;
			bool peerSeen = false;
			foreach (string raw in File.ReadAllLines(path))
			{
				string line = raw.Trim();
				if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";")) continue;
				if (line.StartsWith("["))
				{
					string head = line.Trim('[', ']', ' ');
					if (head.Equals("Interface", StringComparison.OrdinalIgnoreCase)) section = iface;
					else if (head.Equals("Peer", StringComparison.OrdinalIgnoreCase) && !peerSeen) { section = peer; peerSeen = true; }
					else section = null; // only the first [Peer] is used
					continue;
				}
				int eq = line.IndexOf('=');
				if (section == null || eq <= 0) continue;
				string key = line.Substring(0, eq).Trim();
				string val = line.Substring(eq + 1).Trim();
				if (section == peer && key.Equals("AllowedIPs", StringComparison.OrdinalIgnoreCase))
					allowed.AddRange(val.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0));
				else if (section == iface && key.Equals("Address", StringComparison.OrdinalIgnoreCase) && iface.ContainsKey(key))
					iface[key] += "," + val;
				else
					section[key] = val;
			}

			string privateKey = Get(iface, "PrivateKey");
			string address = Get(iface, "Address");
			string publicKey = Get(peer, "PublicKey");
			string endpoint = Get(peer, "Endpoint");
			if (privateKey.Length == 0) return Fail(p, "в .conf нет PrivateKey в [Interface]");
			if (address.Length == 0) return Fail(p, "в .conf нет Address в [Interface]");
			if (publicKey.Length == 0) return Fail(p, "в .conf нет PublicKey в [Peer]");
			if (endpoint.Length == 0) return Fail(p, "в .conf нет Endpoint в [Peer]");

			string ip = "", ipv6 = "";
			foreach (string part in address.Split(','))
			{
				string a = part.Trim();
				int slash = a.IndexOf('/');
				if (slash >= 0) a = a.Substring(0, slash);
				if (!IPAddress.TryParse(a, out IPAddress addr)) continue;
				if (addr.AddressFamily == AddressFamily.InterNetwork && ip.Length == 0) ip = a;
				else if (addr.AddressFamily == AddressFamily.InterNetworkV6 && ipv6.Length == 0) ipv6 = a;
			}
			if (ip.Length == 0 && ipv6.Length == 0) return Fail(p, "в Address нет IP-адреса: " + address);

			string host, portText;
			if (endpoint.StartsWith("["))
			{
				int close = endpoint.IndexOf(']');
				if (close < 0) return Fail(p, "неверный Endpoint: " + endpoint);
				host = endpoint.Substring(1, close - 1);
				string rest = endpoint.Substring(close + 1);
				portText = rest.StartsWith(":") ? rest.Substring(1) : "";
			}
			else
			{
				int colon = endpoint.LastIndexOf(':');
				host = colon >= 0 ? endpoint.Substring(0, colon) : endpoint;
				portText = colon >= 0 ? endpoint.Substring(colon + 1) : "";
			}
			host = host.Trim();
			if (host.Length == 0) return Fail(p, "в Endpoint нет адреса сервера: " + endpoint);
			if (!int.TryParse(portText.Trim(), out int port)) return Fail(p, "порт в Endpoint не число: " + endpoint);

			// Without AllowedIPs send everything through the tunnel, as a full-tunnel .conf does.
			if (allowed.Count == 0) allowed.AddRange(new[] { "0.0.0.0/0", "::/0" });

			var lines = p.ProxyYamlLines;
			lines.Add("  - name: " + p.ProxyName);
			lines.Add("    type: wireguard");
			lines.Add("    server: " + Q(host));
			lines.Add("    port: " + port.ToString());
			if (ip.Length > 0) lines.Add("    ip: " + Q(ip));
			if (ipv6.Length > 0) lines.Add("    ipv6: " + Q(ipv6));
			lines.Add("    private-key: " + Q(privateKey));
			lines.Add("    public-key: " + Q(publicKey));
			string psk = Get(peer, "PresharedKey");
			if (psk.Length > 0) lines.Add("    pre-shared-key: " + Q(psk));
			lines.Add("    allowed-ips: [" + string.Join(", ", allowed.Select(Q)) + "]");
			if (int.TryParse(Get(iface, "MTU"), out int mtu)) lines.Add("    mtu: " + mtu.ToString());
			lines.Add("    udp: true");

			p.Server = host;
			p.Ok = true;
			return p;
		}

		private static string Get(Dictionary<string, string> d, string key)
		{
			return d.TryGetValue(key, out string v) ? (v ?? "").Trim() : "";
		}

		private static ParsedProxy ParseVless(ParsedProxy p, string link)
		{
			const string scheme = "vless://";
			if (!link.StartsWith(scheme, StringComparison.OrdinalIgnoreCase)) return Fail(p, "ссылка должна начинаться с vless://");
			string rest = link.Substring(scheme.Length);
			int hash = rest.IndexOf('#');
			if (hash >= 0) rest = rest.Substring(0, hash); // label: the slot has its own name
			string query = "";
			int qm = rest.IndexOf('?');
			if (qm >= 0)
			{
				query = rest.Substring(qm + 1);
				rest = rest.Substring(0, qm);
			}
			rest = rest.TrimEnd('/');

			int at = rest.LastIndexOf('@');
			string uuid = at > 0 ? Uri.UnescapeDataString(rest.Substring(0, at)).Trim() : "";
			if (uuid.Length == 0) return Fail(p, "в ссылке нет UUID");
			string hostPort = rest.Substring(at + 1);

			string host, portText;
			if (hostPort.StartsWith("["))
			{
				int close = hostPort.IndexOf(']');
				host = close > 0 ? hostPort.Substring(1, close - 1) : "";
				string tail = close > 0 ? hostPort.Substring(close + 1) : "";
				portText = tail.StartsWith(":") ? tail.Substring(1) : "";
			}
			else
			{
				int colon = hostPort.LastIndexOf(':');
				host = colon >= 0 ? hostPort.Substring(0, colon) : hostPort;
				portText = colon >= 0 ? hostPort.Substring(colon + 1) : "";
			}
			host = Uri.UnescapeDataString(host).Trim();
			if (host.Length == 0) return Fail(p, "в ссылке нет адреса сервера");
			if (portText.Length == 0) return Fail(p, "в ссылке нет порта");
			if (!int.TryParse(portText, out int port)) return Fail(p, "порт в ссылке не число: " + portText);

			var prm = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (string pair in query.Split('&'))
			{
				if (pair.Length == 0) continue;
				int eq = pair.IndexOf('=');
				string k = Uri.UnescapeDataString(eq >= 0 ? pair.Substring(0, eq) : pair);
				string v = eq >= 0 ? Uri.UnescapeDataString(pair.Substring(eq + 1)) : "";
				prm[k] = v;
			}

			string network = Get(prm, "type");
			if (network.Length == 0) network = "tcp";
			string security = Get(prm, "security").ToLowerInvariant();

			var lines = p.ProxyYamlLines;
			lines.Add("  - name: " + p.ProxyName);
			lines.Add("    type: vless");
			lines.Add("    server: " + Q(host));
			lines.Add("    port: " + port.ToString());
			lines.Add("    uuid: " + Q(uuid));
			lines.Add("    udp: true");
			lines.Add("    network: " + Q(network));
			if (security == "tls" || security == "reality") lines.Add("    tls: true");
			AddIfGiven(lines, "    servername: ", Get(prm, "sni"));
			AddIfGiven(lines, "    client-fingerprint: ", Get(prm, "fp"));
			AddIfGiven(lines, "    flow: ", Get(prm, "flow"));
			if (security == "reality")
			{
				lines.Add("    reality-opts:");
				lines.Add("      public-key: " + Q(Get(prm, "pbk")));
				lines.Add("      short-id: " + Q(Get(prm, "sid")));
			}
			if (network.Equals("ws", StringComparison.OrdinalIgnoreCase))
			{
				lines.Add("    ws-opts:");
				AddIfGiven(lines, "      path: ", Get(prm, "path"));
				string wsHost = Get(prm, "host");
				if (wsHost.Length > 0)
				{
					lines.Add("      headers:");
					lines.Add("        Host: " + Q(wsHost));
				}
			}
			if (network.Equals("grpc", StringComparison.OrdinalIgnoreCase))
			{
				lines.Add("    grpc-opts:");
				lines.Add("      grpc-service-name: " + Q(Get(prm, "serviceName")));
			}

			p.Server = host;
			p.Ok = true;
			return p;
		}

		private static void AddIfGiven(List<string> lines, string prefix, string value)
		{
			if (!string.IsNullOrEmpty(value)) lines.Add(prefix + Q(value));
		}

		private static ParsedProxy ParseSub(ParsedProxy p, string url, int hours)
		{
			if (!(url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
				return Fail(p, "URL подписки должен начинаться с http:// или https://");
			p.IsProvider = true;
			p.ProviderUrl = url;
			p.ProviderIntervalSeconds = (hours > 0 ? hours : 48) * 3600;
			p.Ok = true;
			return p;
		}
	}
}
