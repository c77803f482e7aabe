using System.Collections.Generic;

namespace MihomoLauncher.Models
{
    /// <summary>Сайт правила и, если он из шаблона, его Clash-список доменов.</summary>
    public class RuleSite
    {
        public string Url { get; set; } = "";
        public string ClashRuleUrl { get; set; } = "";

        /// <summary>Строки вида "TYPE,VALUE".</summary>
        public List<string> RuleItems { get; set; } = new List<string>();

        /// <summary>Когда RuleItems скачаны: UTC, ISO 8601.</summary>
        public string RuleFetchedUtc { get; set; } = "";
        public bool Launch { get; set; }
    }
}
