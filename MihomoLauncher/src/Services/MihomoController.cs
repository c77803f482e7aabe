/*
 * Wraps the Mihomo engine's HTTP control API and its config file, using the same defaults for the
 * API address and mixed port as the config builder, so it reaches the listener that config
 * describes. Every call builds its own short-lived client that carries the shared secret, and
 * network errors come back as false or "" rather than exceptions. To apply a new config, call
 * WriteConfig first, then ReloadAsync, which points the engine at that same ConfigPath.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MihomoLauncher.Services
{
	public class MihomoController
	{
		private readonly string _apiAddr;
		private readonly string _secret;
		private readonly int _mixedPort;
		private readonly string _workDir;

		public MihomoController(AppConfig cfg)
		{
			_apiAddr = string.IsNullOrWhiteSpace(cfg.MihomoApiAddr) ? "127.0.0.1:9090" : cfg.MihomoApiAddr.Trim();
			// A null secret becomes "", so NewClient then sends no Authorization header at all.
			_secret = cfg.MihomoSecret ?? "";
			_mixedPort = cfg.MixedPort > 0 ? cfg.MixedPort : 7890;
			_workDir = AppConfigStore.ResolveMihomoWorkDir(cfg);
		}

		public string WorkDir { get { return _workDir; } }
		public string ConfigPath { get { return System.IO.Path.Combine(_workDir, "config.yaml"); } }

		/// <summary>Proxy that routes traffic through the running mixed-port listener.</summary>
		public IWebProxy MixedPortProxy { get { return new WebProxy("http://127.0.0.1:" + _mixedPort.ToString()); } }

		private string ApiBase { get { return "http://" + _apiAddr; } }

		/// <summary>
		/// Each call gets a fresh client that its caller disposes; the bearer token has to match
		/// the "secret:" value written into the config, or the API rejects the request.
		/// </summary>
		private HttpClient NewClient(int timeoutSeconds)
		{
			var c = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
			if (!string.IsNullOrEmpty(_secret))
			{
				c.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _secret);
			}
			return c;
		}

		public async Task<bool> IsApiReachableAsync(CancellationToken ct = default(CancellationToken))
		{
			try
			{
				using (HttpClient http = NewClient(3))
				using (HttpResponseMessage resp = await http.GetAsync(ApiBase + "/version", ct).ConfigureAwait(false))
				{
					// Any success status counts as reachable; timeouts (3 s) and connection errors
					// fall into the catch and return false.
					return resp.IsSuccessStatusCode;
				}
			}
			catch
			{
				return false;
			}
		}

		/// <summary>Mihomo version string from /version, or "" if unreachable.</summary>
		public async Task<string> GetVersionAsync(CancellationToken ct = default(CancellationToken))
		{
			try
			{
				using (HttpClient http = NewClient(3))
				using (HttpResponseMessage resp = await http.GetAsync(ApiBase + "/version", ct).ConfigureAwait(false))
				{
					if (!resp.IsSuccessStatusCode) return "";
					string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
					// The regex takes the quoted value of the "version" field; a reachable API
					// whose body doesn't match gives "?", which keeps it apart from ""
					// (unreachable).
					Match m = Regex.Match(body, "\"version\"\\s*:\\s*\"([^\"]+)\"");
					return m.Success ? m.Groups[1].Value : "?";
				}
			}
			catch
			{
				return "";
			}
		}

		public async Task<bool> WaitApiReachableAsync(int timeoutSeconds, CancellationToken ct = default(CancellationToken))
		{
			// Polls every 400 ms until the deadline. Each probe can take up to 3 s, so a wait of
			// 10 s may end about 13 s after the start.
			DateTime deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
			while (DateTime.UtcNow < deadline)
			{
				if (ct.IsCancellationRequested) return false;
				if (await IsApiReachableAsync(ct).ConfigureAwait(false))
					return true;
				// Cancellation during the pause returns false instead of throwing.
				try { await Task.Delay(400, ct).ConfigureAwait(false); }
				catch (OperationCanceledException) { return false; }
			}
			return false;
		}

		public void WriteConfig(string yaml)
		{
			System.IO.Directory.CreateDirectory(_workDir);
			string path = ConfigPath;
			// The full text goes to a side file before the existing config is deleted and
			// replaced. It is encoded as UTF-8 with no byte order mark.
			string tmp = path + ".tmp";
			var noBom = new UTF8Encoding(false);
			System.IO.File.WriteAllText(tmp, yaml, noBom);
			if (System.IO.File.Exists(path))
			{
				// File.Move does not overwrite an existing file.
				System.IO.File.Delete(path);
			}
			System.IO.File.Move(tmp, path);
		}

		/// <summary>Ask Mihomo to reload its config from the previously written file.</summary>
		public async Task<bool> ReloadAsync(CancellationToken ct = default(CancellationToken))
		{
			try
			{
				// Backslashes and quotes are escaped to embed the path in a JSON string;
				// C:\w\config.yaml becomes C:\\w\\config.yaml.
				string escaped = ConfigPath.Replace("\\", "\\\\").Replace("\"", "\\\"");
				string body = "{\"path\":\"" + escaped + "\"}";
				using (HttpClient http = NewClient(10))
				using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
				using (HttpResponseMessage resp = await http.PutAsync(ApiBase + "/configs?force=true", content, ct).ConfigureAwait(false))
				{
					return resp.IsSuccessStatusCode;
				}
			}
			catch
			{
				return false;
			}
		}

		/// <summary>Force an immediate re-fetch of one proxy-provider (PUT /providers/proxies/{name}).</summary>
		public async Task<bool> RefreshProviderAsync(string providerName, CancellationToken ct = default(CancellationToken))
		{
			// A blank name returns false without sending a request.
			if (string.IsNullOrWhiteSpace(providerName)) return false;
			try
			{
				using (HttpClient http = NewClient(30))
				using (HttpResponseMessage resp = await http.PutAsync(ApiBase + "/providers/proxies/" + Uri.EscapeDataString(providerName), null, ct).ConfigureAwait(false))
				{
					return resp.IsSuccessStatusCode;
				}
			}
			catch
			{
				return false;
			}
		}

		// GET /proxies/{name}/delay against several targets, since a single probe host may be
		// blocked. A node that passes ANY of these is observably up.
		private static readonly string[] NodeProbeUrls =
		{
			"http://cp.cloudflare.com/generate_204",
			"https://www.gstatic.com/generate_204",
			"https://www.google.com/generate_204",
			"http://www.msftconnecttest.com/connecttest.txt",
		};

		/// <summary>True if a proxy node passes the delay check against any probe target.</summary>
		public async Task<bool> IsNodeUpAsync(string proxyName, CancellationToken ct = default(CancellationToken))
		{
			if (string.IsNullOrWhiteSpace(proxyName)) return false;
			// Targets are tried in order, stopping at the first success. Mihomo gets 3000 ms per
			// probe, and the client waits 6 s.
			foreach (string target in NodeProbeUrls)
			{
				if (ct.IsCancellationRequested) return false;
				try
				{
					string url = ApiBase + "/proxies/" + Uri.EscapeDataString(proxyName)
						+ "/delay?timeout=3000&url=" + Uri.EscapeDataString(target);
					using (HttpClient http = NewClient(6))
					using (HttpResponseMessage resp = await http.GetAsync(url, ct).ConfigureAwait(false))
					{
						if (resp.IsSuccessStatusCode) return true;
						// blocked, timed out or no proxy alive for this probe -> next target
					}
				}
				catch
				{
					// next target
				}
			}
			// Reached when every target failed or cancellation was seen before a probe.
			return false;
		}
	}
}
