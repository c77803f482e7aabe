using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MihomoLauncher.Models;

namespace MihomoLauncher.Services
{
	public static class MihomoConfigBuilder
	{
		private const string HealthCheckUrl = "https://www.gstatic.com/generate_204";

		// Common private/special ranges the TUN route must never swallow, whatever the user wants routed.
		private static IEnumerable<string> TunRouteExcludes(AppConfig cfg)
		{
			var list = new List<string>
			{
				"10.0.0.0/8",
				"172.16.0.0/12",
				"192.168.0.0/16",
				"100.64.0.0/10",
				"169.254.0.0/16",
				"fc00::/7",
				"fe80::/10",
			};
			if (!RdpClientIsRouted(cfg))
			{
				try
				{
					list.AddRange(RdpClients.ActivePeerCidrs());
				}
				catch
				{
				}
			}
			return list.Distinct();
		}

		// True when the user routes mstsc/msrdc through VPN — don't exclude the peer from TUN
		// or that connection would bypass the VPN it was meant to use.
		private static bool RdpClientIsRouted(AppConfig cfg)
		{
			var rdp = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "mstsc.exe", "msrdc.exe" };
			foreach (AppEntry a in (cfg?.Apps ?? new List<AppEntry>()).Where(a => a != null && a.RequiresVpn))
			{
				foreach (RuleProgram p in a.Programs ?? new List<RuleProgram>())
				{
					if (p != null && rdp.Contains(ProcessImageName(p)))
						return true;
				}
			}
			return false;
		}

		/// <summary>Base config: no proxy nodes, no rules except fallback DIRECT (global-only routing).</summary>
		public static string BuildBase(AppConfig cfg)
		{
			return Build(cfg, new List<ParsedProxy>(), new List<RuleDef>());
		}

		/// <summary>
		/// Config without VPN nodes in which every rule of each VPN-requiring kill-switch app
		/// targets REJECT, so that app's traffic is dropped instead of going out DIRECT.
		/// </summary>
		public static string BuildArmed(AppConfig cfg)
		{
			List<RuleDef> rules = new List<RuleDef>();
			foreach (AppEntry a in (cfg.Apps ?? new List<AppEntry>()).Where(a => a != null && a.RequiresVpn && a.KillSwitch))
				AddAppRules(rules, a, "REJECT");
			return Build(cfg, new List<ParsedProxy>(), rules);
		}

		/// <summary>
		/// Rules for one application from the left column, down to its leaf rows (see RuleDef):
		/// - PROCESS-NAME for each program,
		/// - DOMAIN-SUFFIX for each site's own host,
		/// - plus that site's own sub-rules (e.g. IP-CIDR), in tree order.
		/// </summary>
		public static void AddAppRules(List<RuleDef> rules, AppEntry app, string target)
		{
			if (app == null || string.IsNullOrEmpty(target)) return;
			var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			void AddRule(string type, string value)
			{
				if (string.IsNullOrEmpty(type) || string.IsNullOrEmpty(value)) return;
				var key = type + "|" + value;
				if (!seen.Add(key)) return;
				rules.Add(new RuleDef(type, value, target));
			}

			foreach (RuleProgram prog in app.Programs ?? new List<RuleProgram>())
			{
				string img = ProcessImageName(prog);
				if (!string.IsNullOrEmpty(img)) AddRule("PROCESS-NAME", img);
			}
			foreach (RuleSite site in app.Sites ?? new List<RuleSite>())
			{
				if (site == null) continue;
				AddRule("DOMAIN-SUFFIX", HostOf(site.Url));
				foreach (string item in site.RuleItems ?? new List<string>())
				{
					if (string.IsNullOrWhiteSpace(item)) continue;
					int comma = item.IndexOf(',');
					if (comma <= 0 || comma >= item.Length - 1) continue;
					AddRule(item.Substring(0, comma).Trim(), item.Substring(comma + 1).Trim());
				}
			}
			AddRule("DOMAIN-SUFFIX", HostOf(ResolveCheckUrl(app)));
		}

		/// <summary>Which URL an app's "Check" button pings: the explicit field first, else its first site.</summary>
		public static string ResolveCheckUrl(AppEntry app)
		{
			if (app == null) return "";
			if (!string.IsNullOrWhiteSpace(app.CheckUrl)) return app.CheckUrl.Trim();
			var first = (app.Sites ?? new List<RuleSite>()).FirstOrDefault(s => s != null && !string.IsNullOrWhiteSpace(s.Url));
			return first?.Url?.Trim() ?? "";
		}

		public static string HostOf(string url)
		{
			if (string.IsNullOrWhiteSpace(url)) return "";
			try { return new Uri(url).Host; } catch { return ""; }
		}

		private static string ProcessImageName(RuleProgram prog)
		{
			if (prog == null || string.IsNullOrEmpty(prog.Path)) return "";
			try { return System.IO.Path.GetFileName(prog.Path); }
			catch { return ""; }
		}

		private static bool IsUrl(string s)
		{
			return !string.IsNullOrEmpty(s) && (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
		}

		private static string ExtractUrl(string text)
		{
			if (string.IsNullOrWhiteSpace(text)) return "";
			foreach (string tok in text.Split(new[] { ' ', '\t', '"' }, StringSplitOptions.RemoveEmptyEntries))
			{
				if (IsUrl(tok))
					return tok;
			}
			return "";
		}

		/// <summary>
		/// Proxies: manual nodes go into "proxies:", provider URLs get a "url-test" group.
		/// Rules: the given rules in order, then fallback DIRECT.
		/// </summary>
		public static string Build(AppConfig cfg, List<ParsedProxy> proxies, List<RuleDef> rules)
		{
			proxies = proxies ?? new List<ParsedProxy>();
			rules = rules ?? new List<RuleDef>();

			string api = string.IsNullOrWhiteSpace(cfg.MihomoApiAddr) ? "127.0.0.1:9090" : cfg.MihomoApiAddr.Trim();
			int mixed = cfg.MixedPort > 0 ? cfg.MixedPort : 7890;

			var sb = new StringBuilder();
			sb.AppendLine("# Generated by MihomoLauncher — do not edit by hand.");
			sb.AppendLine("mixed-port: " + mixed.ToString());
			sb.AppendLine("allow-lan: false");
			sb.AppendLine("mode: rule");
			sb.AppendLine("log-level: warning");
			sb.AppendLine("find-process-mode: always");
			sb.AppendLine("external-controller: " + api);
			if (!string.IsNullOrEmpty(cfg.MihomoSecret))
			{
				sb.AppendLine("secret: \"" + cfg.MihomoSecret.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
			}
			sb.AppendLine();

			// TUN — the actual mechanism. Per-process rule routing via the Mixed port (System
			// Proxy) only worked for apps that honour the system proxy. TUN captures traffic at
			// kernel level, so PROCESS-NAME -> VPN/DIRECT works for any application.
			sb.AppendLine("tun:");
			sb.AppendLine("  enable: true");
			sb.AppendLine("  stack: mixed");
			sb.AppendLine("  auto-route: true");
			sb.AppendLine("  auto-detect-interface: true");
			sb.AppendLine("  strict-route: false");
			sb.AppendLine("  dns-hijack:");
			sb.AppendLine("    - any:53");
			sb.AppendLine("  route-exclude-address:");
			foreach (string cidr in TunRouteExcludes(cfg))
			{
				sb.AppendLine("    - " + cidr);
			}
			sb.AppendLine();

			sb.AppendLine("dns:");
			sb.AppendLine("  enable: true");
			sb.AppendLine("  ipv6: false");
			sb.AppendLine("  enhanced-mode: fake-ip");
			sb.AppendLine("  fake-ip-range: 198.18.0.1/16");
			sb.AppendLine("  nameserver:");
			sb.AppendLine("    - https://1.1.1.1/dns-query");
			sb.AppendLine("    - https://8.8.8.8/dns-query");
			sb.AppendLine();


			var manual = new List<ParsedProxy>();
			var provs = new List<ParsedProxy>();
			foreach (ParsedProxy p in proxies)
			{
				if (p == null || !p.Ok) continue;
				if (p.IsProvider) provs.Add(p); else manual.Add(p);
			}

			if (manual.Count > 0)
			{
				sb.AppendLine("proxies:");
				foreach (ParsedProxy p in manual)
					foreach (string line in p.ProxyYamlLines)
						sb.AppendLine(line);
				sb.AppendLine();
			}

			if (provs.Count > 0)
			{
				sb.AppendLine("proxy-providers:");
				foreach (ParsedProxy p in provs)
				{
					sb.AppendLine("  " + p.ProxyName + "_prov:");
					sb.AppendLine("    type: http");
					sb.AppendLine("    url: \"" + p.ProviderUrl.Replace("\"", "\\\"") + "\"");
					sb.AppendLine("    path: ./providers/" + p.ProxyName + ".yaml");
					sb.AppendLine("    interval: " + (p.ProviderIntervalSeconds > 0 ? p.ProviderIntervalSeconds : 172800).ToString());
					sb.AppendLine("    health-check:");
					sb.AppendLine("      enable: true");
					sb.AppendLine("      url: " + HealthCheckUrl);
					sb.AppendLine("      interval: 300");
				}
				sb.AppendLine();
			}

			if (provs.Count > 0)
			{
				sb.AppendLine("proxy-groups:");
				foreach (ParsedProxy p in provs)
				{
					sb.AppendLine("  - name: " + p.ProxyName);
					sb.AppendLine("    type: url-test");
					sb.AppendLine("    url: " + HealthCheckUrl);
					sb.AppendLine("    interval: 300");
					sb.AppendLine("    use:");
					sb.AppendLine("      - " + p.ProxyName + "_prov");
				}
				sb.AppendLine();
			}

			sb.AppendLine("rules:");
			foreach (RuleDef rule in rules)
			{
				if (rule == null || string.IsNullOrEmpty(rule.Type) || string.IsNullOrEmpty(rule.Target)) continue;
				string noResolve = rule.Type.StartsWith("IP-CIDR", StringComparison.OrdinalIgnoreCase) ? ",no-resolve" : "";
				sb.AppendLine("  - " + rule.Type + "," + rule.Value + "," + rule.Target + noResolve);
			}
			sb.AppendLine("  - MATCH,DIRECT");

			return sb.ToString();
		}
	}
}
