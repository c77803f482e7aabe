using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace MihomoLauncher.Services
{
	public static class SiteChecker
	{
		public static Task<bool> IsAvailableAsync(string url, int timeoutSeconds, CancellationToken ct, IWebProxy proxy) => throw new NotImplementedException();
	}
}
