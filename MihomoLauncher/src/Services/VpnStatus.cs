using System.Collections.Generic;
using MihomoLauncher.Models;

namespace MihomoLauncher.Services
{
    /// <summary>Какие программы сейчас идут через какие варианты (показывает окно настроек).</summary>
    public static class VpnStatus
    {
        public static IReadOnlyList<VpnRoute> Routes { get; private set; } = new List<VpnRoute>();

        public static void Clear()
        {
            Routes = new List<VpnRoute>();
        }

        public static void SetRoutes(List<VpnRoute> routes)
        {
            Routes = new List<VpnRoute>(routes ?? new List<VpnRoute>());
        }
    }
}
