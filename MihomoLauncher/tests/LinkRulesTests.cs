using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using Xunit;

namespace MihomoLauncher.Tests
{
    public class LinkRulesTests
    {
        [Fact]
        public async Task RefreshKeepsKnownRulesAndBuildAddsNoResolveOnce()
        {
            using (var server = new TestServer(r => (200, TestServer.Text(
                "# YouTube\npayload:\n  - DOMAIN-SUFFIX,googlevideo.com\n  - IP-CIDR,203.0.113.0/24,no-resolve\n" +
                "  - USER-AGENT,YouTube*\n  # comment\n"))))
            {
                var site = new RuleSite { Url = "https://www.youtube.com/", ClashRuleUrl = server.Url + "YouTube.yaml" };
                Assert.True(ClashRuleService.ShouldRefresh(site));

                await ClashRuleService.RefreshAsync(site, 5);

                Assert.Equal(new[] { "DOMAIN-SUFFIX,googlevideo.com", "IP-CIDR,203.0.113.0/24" }, site.RuleItems);
                Assert.NotEqual("", site.RuleFetchedUtc);
                Assert.False(ClashRuleService.ShouldRefresh(site));

                var rules = new List<RuleDef>();
                MihomoConfigBuilder.AddAppRules(rules, new AppEntry { Sites = { site } }, "DIRECT");
                string yaml = MihomoConfigBuilder.Build(new AppConfig(), new List<ParsedProxy>(), rules);
                var ip = yaml.Split('\n').Where(l => l.Contains("203.0.113.0/24")).ToList();
                Assert.Single(ip);
                Assert.EndsWith(",no-resolve", ip[0].TrimEnd());

                site.RuleFetchedUtc = DateTime.UtcNow.AddHours(-49).ToString("o");
                Assert.True(ClashRuleService.ShouldRefresh(site));
                site.RuleFetchedUtc = "не дата";
                Assert.True(ClashRuleService.ShouldRefresh(site));
                Assert.False(ClashRuleService.ShouldRefresh(new RuleSite { Url = "https://x.com/" }));
            }
        }

        [Fact]
        public async Task FailedOrEmptyDownloadLeavesSiteAsItWas()
        {
            using (var server = new TestServer(r => r.Path == "/empty.list"
                ? (200, TestServer.Text("# nothing\nUSER-AGENT,x\n"))
                : (404, TestServer.Text("no"))))
            {
                foreach (string path in new[] { "missing.yaml", "empty.list" })
                {
                    var site = new RuleSite { ClashRuleUrl = server.Url + path, RuleItems = { "DOMAIN,old.example" }, RuleFetchedUtc = "x" };
                    await Assert.ThrowsAnyAsync<Exception>(() => ClashRuleService.RefreshAsync(site, 5));
                    Assert.Equal(new[] { "DOMAIN,old.example" }, site.RuleItems);
                    Assert.Equal("x", site.RuleFetchedUtc);
                }
            }
        }

        [Fact]
        public void CatalogReadsShippedFileUnlessDataUserHasOne()
        {
            string user = Path.Combine(VersionInfo.DataUserDir, "blackmatrix7+www.txt");
            File.Delete(user);

            var all = BlackMatrixCatalog.All().ToList();
            var yt = all.Single(s => s.Name == "YouTube");
            Assert.Equal("https://raw.githubusercontent.com/blackmatrix7/ios_rule_script/master/rule/Clash/YouTube/YouTube.yaml", yt.ClashUrl);
            Assert.Equal("https://www.youtube.com/", yt.CheckUrl);
            Assert.Equal(all.Select(s => s.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase), all.Select(s => s.Name));

            Directory.CreateDirectory(VersionInfo.DataUserDir);
            File.WriteAllText(user, "# mine\nZoom zoom.us # video\n\nBing www.bing.com\n");
            try
            {
                Assert.Equal(new[] { "Bing|https://www.bing.com/", "Zoom|https://zoom.us/" },
                    BlackMatrixCatalog.All().Select(s => s.Name + "|" + s.CheckUrl));
            }
            finally { File.Delete(user); }
        }
    }
}
