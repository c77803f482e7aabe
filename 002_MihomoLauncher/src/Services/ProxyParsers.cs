using System;
using MihomoLauncher.Models;

namespace MihomoLauncher.Services
{
	public static class ProxyParsers
	{
		public static ParsedProxy Parse(VpnSlot slot, int index) => throw new NotImplementedException();
	}
}
