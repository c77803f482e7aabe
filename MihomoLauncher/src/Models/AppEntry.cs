using System;
using System.Collections.Generic;

namespace MihomoLauncher.Models
{
    /// <summary>Правило: плитка со своими программами и сайтами, которым может быть нужен VPN.</summary>
    public class AppEntry
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "";
        public bool RequiresVpn { get; set; }
        public bool KillSwitch { get; set; }
        public string CheckUrl { get; set; } = "";
        public string IconPath { get; set; } = "";
        public List<RuleProgram> Programs { get; set; } = new List<RuleProgram>();
        public List<RuleSite> Sites { get; set; } = new List<RuleSite>();
        public List<string> DisabledVpnSlotIds { get; set; } = new List<string>();

        // Поля конфигов версии 11 и старше; AppConfigStore переносит их и очищает.
        public string ForcedVpnSlotId { get; set; } = "";
        public bool ForceConnect { get; set; }
        public string Path { get; set; } = "";
        public string Arguments { get; set; } = "";
        public string Aumid { get; set; } = "";
        public string ClashRuleUrl { get; set; } = "";
        public List<string> RuleItems { get; set; } = new List<string>();
        public string RuleFetchedUtc { get; set; } = "";
        public AppEntryKind Kind { get; set; }
        public bool LegacyIsUrl { get; set; }
    }
}
