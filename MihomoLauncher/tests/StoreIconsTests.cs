using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using Xunit;

namespace MihomoLauncher.Tests
{
    public class StoreIconsTests
    {
        [Theory]
        [InlineData(@"C:\Program Files\WindowsApps\Microsoft.WindowsTerminal_1.21.2361.0_x64__8wekyb3d8bbwe\WindowsTerminal.exe", "Microsoft.WindowsTerminal_8wekyb3d8bbwe")]
        [InlineData(@"C:\Program Files\WindowsApps\Microsoft.Paint_11.2410.28.0_neutral_~_8wekyb3d8bbwe\PaintApp\mspaint.exe", "Microsoft.Paint_8wekyb3d8bbwe")]
        [InlineData(@"C:\Program Files\Telegram\Telegram.exe", "")]
        public void FamilyFromPathReadsThePackageFolder(string path, string family)
        {
            Assert.Equal(family, StoreApps.FamilyFromPath(path));
        }

        [Fact]
        public async Task SiteRuleGetsFaviconProgramRuleIsLeftAlone()
        {
            var icon = new byte[] { 0, 0, 1, 0, 42 };
            using (var server = new TestServer(r => r.Path == "/favicon.ico" ? (200, icon) : (404, null)))
            {
                var site = new AppEntry { CheckUrl = server.Url + "watch?v=1" };
                var prog = new AppEntry
                {
                    Programs = new List<RuleProgram> { new RuleProgram { Path = @"C:\Apps\app.exe" } },
                    Sites = new List<RuleSite> { new RuleSite { Url = server.Url } },
                };

                Assert.True(await IconFetcher.EnsureAsync(new List<AppEntry> { site, prog }, CancellationToken.None));

                Assert.Equal(Path.GetFullPath(AppConfigStore.IconsDir), Path.GetDirectoryName(Path.GetFullPath(site.IconPath)));
                Assert.Equal(icon, File.ReadAllBytes(site.IconPath));
                Assert.Equal("", prog.IconPath);
                Assert.Single(server.Requests);
            }
        }

        [Fact]
        public async Task MissingFaviconLeavesRuleAsItWas()
        {
            using (var server = new TestServer(r => (404, null)))
            {
                var site = new AppEntry { Sites = new List<RuleSite> { new RuleSite { Url = server.Url } } };

                Assert.False(await IconFetcher.EnsureAsync(new List<AppEntry> { site }, CancellationToken.None));

                Assert.Equal("", site.IconPath);
            }
        }
    }
}
