using System;
using System.Threading.Tasks;

namespace MihomoLauncher.Services
{
	public class GeoIpResult
	{
		public string Display { get; set; } = "";
	}

	public static class GeoIpService
	{
		public static Task<GeoIpResult> LookupHostAsync(string host) => throw new NotImplementedException();
	}
}
