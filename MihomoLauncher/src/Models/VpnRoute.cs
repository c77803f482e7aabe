namespace MihomoLauncher.Models
{
    /// <summary>Через какой вариант сейчас идёт программа.</summary>
    public class VpnRoute
    {
        public string AppName { get; set; } = "";
        public string ProxyName { get; set; } = "";
        public int SlotNumber { get; set; }
        public string SlotName { get; set; } = "";
        public string Target { get; set; } = "";
        public bool NodeUp { get; set; }
    }
}
