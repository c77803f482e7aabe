using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace MihomoLauncher.Services
{
	public static class RdpClients
	{
		private static readonly string[] ClientNames = { "mstsc", "msrdc" };

		/// <summary>
		/// Remote IPv4 peers ("a.b.c.d/32") of established TCP connections owned by running
		/// Remote Desktop clients (mstsc.exe, msrdc.exe); none or a failure → empty.
		/// </summary>
		public static IEnumerable<string> ActivePeerCidrs()
		{
			var result = new List<string>();
			try
			{
				var pids = new HashSet<int>();
				foreach (string name in ClientNames)
				{
					foreach (Process p in Process.GetProcessesByName(name))
					{
						using (p) pids.Add(p.Id);
					}
				}
				if (pids.Count == 0) return result;

				string output;
				using (Process p = Process.Start(new ProcessStartInfo
				{
					FileName = "netstat.exe",
					Arguments = "-ano -p tcp",
					UseShellExecute = false,
					CreateNoWindow = true,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
				}))
				{
					if (p == null) return result;
					output = p.StandardOutput.ReadToEnd();
					p.WaitForExit(4000);
				}

				// "  TCP    192.168.1.5:50123    203.0.113.7:3389    ESTABLISHED    1234"
				foreach (string line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
				{
					string[] cols = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
					if (cols.Length < 5 || !string.Equals(cols[0], "TCP", StringComparison.OrdinalIgnoreCase)) continue;
					if (!string.Equals(cols[3], "ESTABLISHED", StringComparison.OrdinalIgnoreCase)) continue;
					int pid;
					if (!int.TryParse(cols[4], out pid) || !pids.Contains(pid)) continue;
					int colon = cols[2].LastIndexOf(':');
					IPAddress ip;
					if (colon <= 0 || !IPAddress.TryParse(cols[2].Substring(0, colon), out ip)) continue;
					if (ip.AddressFamily != AddressFamily.InterNetwork) continue;
					string cidr = ip + "/32";
					if (!result.Contains(cidr)) result.Add(cidr);
				}
			}
			catch
			{
				result.Clear();
			}
			return result;
		}
	}
}
