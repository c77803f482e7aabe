using System;
using System.Collections.Generic;

namespace MihomoLauncher.Services
{
	public static class RdpClients
	{
		public static IEnumerable<string> ActivePeerCidrs() => throw new NotImplementedException();
	}
}
