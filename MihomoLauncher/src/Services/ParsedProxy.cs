/*
 * One parse result read by the config builder: entries with Ok false are skipped, and IsProvider
 * chooses between inline proxy lines and a provider URL, which is re-fetched every 172800 s by
 * default.
 */
using System.Collections.Generic;

namespace MihomoLauncher.Services
{
	public class ParsedProxy
	{
		public bool Ok { get; set; }
		public bool IsProvider { get; set; }
		public string Error { get; set; } = "";
		public string ProxyName { get; set; } = "";
		public string Server { get; set; } = "";
		public List<string> ProxyYamlLines { get; set; } = new List<string>();
		public string ProviderUrl { get; set; } = "";
		public int ProviderIntervalSeconds { get; set; } = 172800;
	}
}
