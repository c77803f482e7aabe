namespace MihomoLauncher.Services
{
	using System;
	using System.Net;
	using System.Net.Http;
	using System.Threading;
	using System.Threading.Tasks;

	public static class NetworkCheck
	{
		private const string ProbeUrl = "https://www.youtube.com/";

		/// <summary>
		/// Runs once per process and changes TLS settings for every request. If Tls13 is rejected,
		/// only Tls12 is set.
		/// </summary>
		static NetworkCheck()
		{
			try
			{
				// TLS 1.2 + 1.3 on .NET Framework (avoids SSL/TLS handshake failures).
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls13 | SecurityProtocolType.Tls12;
			}
			catch
			{
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			}
		}

		/// <summary>
		/// True when this PC can open YouTube without using a VPN/proxy.
		/// Any HTTP response below 500 (including 403 geoblock) means the network path to YouTube works.
		/// </summary>
		public static async Task<bool> IsYouTubeReachableAsync(int timeoutSeconds = 7, CancellationToken ct = default(CancellationToken))
		{
			// No proxy, so the check measures the direct path. Redirects are not followed, so a
			// 3xx counts as reachable.
			var handler = new HttpClientHandler
			{
				AllowAutoRedirect = false,
				UseProxy = false,
			};

			using (var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(timeoutSeconds) })
			{
				http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 MihomoLauncher/1.0");

				try
				{
					using (var req = new HttpRequestMessage(HttpMethod.Get, ProbeUrl))
					using (HttpResponseMessage resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
					{
						int code = (int)resp.StatusCode;
						// Responding at all = TLS + TCP reached YouTube (even if blocked by IP/geo).
						return code >= 200 && code < 500;
					}
				}
				catch
				{
					return false;
				}
			}
		}
	}
}
