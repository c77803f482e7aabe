using System.Collections.Generic;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using Xunit;

namespace MihomoLauncher.Tests
{
    public class MihomoConfigBuilderTests
    {
        [Fact]
        public void ArmedConfigRejectsKillSwitchRuleOnly()
        {
            var armed = new AppEntry
            {
                RequiresVpn = true,
                KillSwitch = true,
                CheckUrl = "https://check.example.org/ping",
                Programs = { new RuleProgram { Path = "C:/Apps/app.exe" } },
                Sites = { new RuleSite { Url = "https://www.example.com/", RuleItems = { "IP-CIDR,203.0.113.0/24", "DOMAIN-SUFFIX,cdn.example.net" } } },
            };
            var open = new AppEntry { RequiresVpn = true, Programs = { new RuleProgram { Path = "C:/Apps/other.exe" } } };

            string yaml = MihomoConfigBuilder.BuildArmed(new AppConfig { Apps = new List<AppEntry> { armed, open } }).Replace("\r", "");

            Assert.Contains("  - PROCESS-NAME,app.exe,REJECT\n", yaml);
            Assert.Contains("  - DOMAIN-SUFFIX,www.example.com,REJECT\n", yaml);
            Assert.Contains("  - IP-CIDR,203.0.113.0/24,REJECT,no-resolve\n", yaml);
            Assert.Contains("  - DOMAIN-SUFFIX,cdn.example.net,REJECT\n", yaml);
            Assert.Contains("  - DOMAIN-SUFFIX,check.example.org,REJECT\n", yaml);
            Assert.DoesNotContain("other.exe", yaml);
        }
    }
}
