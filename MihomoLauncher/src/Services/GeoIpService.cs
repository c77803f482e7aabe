using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using MaxMind.GeoIP2;
using MaxMind.GeoIP2.Responses;

namespace MihomoLauncher.Services
{
	public class GeoIpResult
	{
		public string Display { get; set; } = "";
	}

	public static class GeoIpService
	{
		/// <summary>GeoLite2 City database; UpdateApplier moves a user's copy here.</summary>
		private static string DatabasePath => Path.Combine(VersionInfo.DataUserDir, "maxmind", "GeoLite2-City.mmdb");

		/// <summary>
		/// "Страна, Город" (Russian names where the database has them, else English; the country alone
		/// when there is no city) for an IP or a host name. No database, unknown address or any failure → null.
		/// </summary>
		public static async Task<GeoIpResult> LookupHostAsync(string host)
		{
			try
			{
				string path = DatabasePath;
				if (string.IsNullOrWhiteSpace(host) || !File.Exists(path)) return null;

				IPAddress ip;
				if (!IPAddress.TryParse(host.Trim(), out ip))
				{
					IPAddress[] all = await Dns.GetHostAddressesAsync(host.Trim()).ConfigureAwait(false);
					ip = all.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? all.FirstOrDefault();
					if (ip == null) return null;
				}

				return await Task.Run(() =>
				{
					using (var reader = new DatabaseReader(path, new[] { "ru", "en" }))
					{
						CityResponse city;
						if (!reader.TryCity(ip, out city) || city == null) return null;
						string country = city.Country?.Name ?? "";
						if (country.Length == 0) return null;
						string town = city.City?.Name ?? "";
						return new GeoIpResult { Display = town.Length > 0 ? country + ", " + town : country };
					}
				}).ConfigureAwait(false);
			}
			catch
			{
				return null;
			}
		}
	}
}
