using System;

namespace MihomoLauncher.Models
{
    /// <summary>VPN-вариант: WireGuard .conf, VLESS-ссылка или Clash-подписка.</summary>
    public class VpnSlot
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "";
        public VpnSlotKind Kind { get; set; }
        public string Value { get; set; } = "";
        public bool Enabled { get; set; } = true;
        public int UpdateIntervalHours { get; set; } = 48;
    }
}
