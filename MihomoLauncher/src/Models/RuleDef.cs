namespace MihomoLauncher.Models
{
    /// <summary>Одно правило mihomo: TYPE,VALUE,TARGET.</summary>
    public class RuleDef
    {
        public RuleDef(string type, string value, string target)
        {
            Type = type;
            Value = value;
            Target = target;
        }

        public string Type { get; set; }
        public string Value { get; set; }
        public string Target { get; set; }
    }
}
