namespace MihomoLauncher.Models
{
    /// <summary>Порядок совпадает с комбобоксом EditSlotDialog.</summary>
    public enum VpnSlotKind
    {
        WireGuardConf,
        Vless,
        ClashSub,
    }
}
