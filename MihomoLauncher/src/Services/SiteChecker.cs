using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace MihomoLauncher.Services
{
	public static class SiteChecker
	{
		private const string BrowserUserAgent =
			"Mozilla/5.0 (Windows NT 10.0; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/124.0.0.0 Safari/537.36";

		/// <summary>
		/// True when the site answers below 400 (redirects followed), through <paramref name="proxy"/> if given.
		/// 4xx/5xx (a geo-blocked site answers 403 or 451), a timeout, a network error or cancellation → false.
		/// </summary>
		public static async Task<bool> IsAvailableAsync(string url, int timeoutSeconds, CancellationToken ct, IWebProxy proxy)
		{
			var handler = new HttpClientHandler
			{
				AllowAutoRedirect = true,
				UseProxy = proxy != null,
				Proxy = proxy,
			};

			using (var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(timeoutSeconds) })
			{
				http.DefaultRequestHeaders.UserAgent.ParseAdd(BrowserUserAgent);

				try
				{
					using (var req = new HttpRequestMessage(HttpMethod.Get, url))
					using (HttpResponseMessage resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
					{
						return (int)resp.StatusCode < 400;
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
