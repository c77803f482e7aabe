using System.IO;
using MihomoLauncher.Services;
using Xunit;

namespace MihomoLauncher.Tests
{
    public class AppConfigStoreTests
    {
        [Fact]
        public void FirstLoadWritesDefaultConfig()
        {
            File.Delete(AppConfigStore.ConfigPath);

            var cfg = AppConfigStore.Load();

            Assert.Equal(AppConfigStore.DefaultConfigPath, AppConfigStore.ConfigPath);
            Assert.True(File.Exists(AppConfigStore.ConfigPath));
            Assert.Equal(AppConfigStore.DefaultMihomoExeTarget, cfg.MihomoExePath);
            Assert.Equal("127.0.0.1:9090", cfg.MihomoApiAddr);
            Assert.Contains("Version=\"12\"", File.ReadAllText(AppConfigStore.ConfigPath));
        }

        [Fact]
        public void Version11ConfigIsMigratedAndSaved()
        {
            Directory.CreateDirectory(AppConfigStore.DataUserDir);
            File.WriteAllText(AppConfigStore.ConfigPath,
                "<?xml version=\"1.0\"?>\n<Config Version=\"11\">\n<MixedPort>7891</MixedPort>\n<VpnSlots>" +
                "<VpnSlot><Id>a</Id><Name>A</Name></VpnSlot><VpnSlot><Id>b</Id><Name>B</Name></VpnSlot><VpnSlot><Id>c</Id><Name>C</Name></VpnSlot>" +
                "</VpnSlots>\n<Apps><AppEntry><Id>yt</Id><Name>YouTube</Name><RequiresVpn>true</RequiresVpn>" +
                "<ForcedVpnSlotId>b</ForcedVpnSlotId><ForceConnect>true</ForceConnect>" +
                "<Path>C:\\Chrome\\chrome.exe</Path><Arguments>--app=x https://www.youtube.com/</Arguments>" +
                "</AppEntry></Apps>\n</Config>");

            var cfg = AppConfigStore.Load();

            var app = Assert.Single(cfg.Apps);
            Assert.Equal(7891, cfg.MixedPort);
            Assert.Equal(new[] { "a", "c" }, app.DisabledVpnSlotIds);
            Assert.Equal("https://www.youtube.com/", Assert.Single(app.Sites).Url);
            Assert.Equal("https://www.youtube.com/", app.CheckUrl);
            Assert.Equal("", app.ForcedVpnSlotId);
            Assert.False(app.ForceConnect);
            Assert.Equal("", app.Path);
            Assert.Equal("", app.Arguments);
            Assert.Contains("Version=\"12\"", File.ReadAllText(AppConfigStore.ConfigPath));
        }
    }
}
