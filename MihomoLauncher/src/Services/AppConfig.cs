/*
 * Holds the launcher's settings as an XML-serializable object with root element Config. Property
 * initializers supply defaults, so a new instance is usable before any values are read in. Version
 * is written as an XML attribute rather than an element.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using MihomoLauncher.Models;

namespace MihomoLauncher.Services
{
    [XmlRoot("Config")]
    public class AppConfig
    {
        /// <summary>
        /// Default for Version on every new instance. A deserialized file that carries a Version
        /// attribute overrides it, so the two values can differ.
        /// </summary>
        public const int CurrentVersion = 12;

        [XmlAttribute]
        public int Version { get; set; } = CurrentVersion;

        public string MihomoExePath { get; set; } = "";

        public string MihomoWorkDir { get; set; } = "";

        /// <summary>Адрес API mihomo: 127.0.0.1:9090.</summary>
        public string MihomoApiAddr { get; set; } = "127.0.0.1:9090";

        /// <summary>Токен (опц.)</summary>
        public string MihomoSecret { get; set; } = "";

        /// <summary>Порт mixed-inbound (socks+http на 127.0.0.1).</summary>
        public int MixedPort { get; set; } = 7890;

        public List<VpnSlot> VpnSlots { get; set; } = new List<VpnSlot>();

        public List<AppEntry> Apps { get; set; } = new List<AppEntry>();
    }
}
