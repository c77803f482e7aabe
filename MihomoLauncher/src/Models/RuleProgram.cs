using System.Xml.Serialization;

namespace MihomoLauncher.Models
{
    /// <summary>Программа правила: exe или приложение Microsoft Store (Aumid).</summary>
    public class RuleProgram
    {
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
        public string Arguments { get; set; } = "";
        public string Aumid { get; set; } = "";
        public bool Launch { get; set; }

        [XmlIgnore]
        public bool IsStoreApp => !string.IsNullOrEmpty(Aumid);
    }
}
