using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using MihomoLauncher.Services;
using Xunit;

namespace MihomoLauncher.Tests
{
    public class UpdateServiceTests : IDisposable
    {
        private static readonly string SettingsPath = Path.Combine(AppContext.BaseDirectory, "Data", "update.txt");
        private readonly string _original = File.ReadAllText(SettingsPath);
        private readonly string _temp = Path.Combine(Path.GetTempPath(), "upd-test-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            File.WriteAllText(SettingsPath, _original);
            if (Directory.Exists(_temp)) Directory.Delete(_temp, true);
        }

        private static void Point(string manifest, string mihomo) =>
            File.WriteAllText(SettingsPath, "# test\nmanifest=" + manifest + "\nmihomo=" + mihomo + "\n");

        private static string Manifest(string app) =>
            "{\"app_version\":\"" + app + "\",\"mihomo_version\":\"v1.0.0-m\",\"mihomo_zip\":\"http://127.0.0.1:1/m.zip\"}";

        [Fact]
        public async Task CheckReportsAppUpdateOnlyForNewerVersion()
        {
            string app = "1.0.0";
            using (var server = new TestServer(r => r.Path == "/manifest" ? (200, TestServer.Text(Manifest(app))) : (404, null)))
            {
                Point(server.Url + "manifest", server.Url + "github");

                string next = new Version(VersionInfo.AppVersion.Major, VersionInfo.AppVersion.Minor + 1, 0).ToString();
                app = next;
                var newer = await UpdateService.CheckAsync(CancellationToken.None);
                app = VersionInfo.AppVersion.ToString();
                var same = await UpdateService.CheckAsync(CancellationToken.None);

                Assert.True(newer.AppUpdate);
                Assert.Equal(next, newer.RemoteApp);
                Assert.False(same.AppUpdate);
            }
        }

        [Fact]
        public async Task MihomoSourceComesFromGitHubElseFromManifest()
        {
            string release = "{\"tag_name\":\"v1.19.9\",\"assets\":[" +
                "{\"name\":\"mihomo-windows-amd64-compatible-v1.19.9.zip\",\"browser_download_url\":\"http://x/compatible.zip\"}," +
                "{\"name\":\"mihomo-windows-amd64-v1.19.9.zip\",\"browser_download_url\":\"http://x/amd64.zip\",\"size\":1,\"digest\":\"sha256:ab12\"}]}";
            using (var server = new TestServer(r =>
                r.Path == "/github" ? (200, TestServer.Text(release)) :
                r.Path == "/manifest" ? (200, TestServer.Text(Manifest("1.0.0"))) : (404, null)))
            {
                Point(server.Url + "manifest", server.Url + "github");
                var github = await UpdateService.ResolveMihomoSourceAsync(CancellationToken.None);
                Point(server.Url + "manifest", server.Url + "gone");
                var fallback = await UpdateService.ResolveMihomoSourceAsync(CancellationToken.None);
                Point("", "http://127.0.0.1:" + TestServer.FreePort() + "/");
                var none = await UpdateService.ResolveMihomoSourceAsync(CancellationToken.None);

                Assert.Equal("v1.19.9", github.Version);
                Assert.Equal("http://x/amd64.zip", github.ZipUrl);
                Assert.Equal("sha256:ab12", github.Digest);
                Assert.Equal("v1.0.0-m", fallback.Version);
                Assert.Equal("http://127.0.0.1:1/m.zip", fallback.ZipUrl);
                Assert.Null(none);
            }
        }

        [Fact]
        public async Task UpdateMihomoWritesExeAndVersionShownInTitle()
        {
            Directory.CreateDirectory(_temp);
            File.WriteAllText(Path.Combine(_temp, "mihomo-windows-amd64.exe"), "engine");
            string zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
            ZipFile.CreateFromDirectory(_temp, zip);
            byte[] zipBytes = File.ReadAllBytes(zip);
            File.Delete(zip);

            var cfg = AppConfigStore.Load();
            cfg.MihomoExePath = Path.Combine(_temp, "engine", "mihomo.exe");
            AppConfigStore.Save(cfg);
            int last = -1;
            string digest;
            using (var sha = System.Security.Cryptography.SHA256.Create())
                digest = "sha256:" + BitConverter.ToString(sha.ComputeHash(zipBytes)).Replace("-", "").ToLowerInvariant();
            using (var server = new TestServer(r => (200, zipBytes)))
            {
                await Assert.ThrowsAnyAsync<Exception>(() => UpdateService.UpdateMihomoAsync(cfg, "v1.19.9", server.Url + "m.zip", "sha256:" + new string('0', 64), null, CancellationToken.None));
                Assert.False(File.Exists(cfg.MihomoExePath));
                await UpdateService.UpdateMihomoAsync(cfg, "v1.19.9", server.Url + "m.zip", digest, p => last = p, CancellationToken.None);
            }

            Assert.Equal("engine", File.ReadAllText(cfg.MihomoExePath));
            Assert.Equal(100, last);
            Assert.EndsWith("mihomo v1.19.9", VersionInfo.TitleCaption);
        }

        [Fact]
        public async Task UpdateMihomoFailsInRussianWhenDownloadFails()
        {
            var cfg = new AppConfig { MihomoExePath = Path.Combine(_temp, "mihomo.exe") };
            string url = "http://127.0.0.1:" + TestServer.FreePort() + "/m.zip";

            var ex = await Assert.ThrowsAnyAsync<Exception>(() => UpdateService.UpdateMihomoAsync(cfg, "v2", url, null, null, CancellationToken.None));

            Assert.StartsWith("Не удалось установить mihomo v2", ex.Message);
            Assert.False(File.Exists(cfg.MihomoExePath));
        }

        [Fact]
        public async Task ApplierReplacesProgramAndKeepsDataUser()
        {
            string root = Path.Combine(_temp, "install"), src = Path.Combine(_temp, "src");
            Directory.CreateDirectory(Path.Combine(root, "Data"));
            Directory.CreateDirectory(Path.Combine(root, "DataUser"));
            Directory.CreateDirectory(Path.Combine(src, "Data"));
            File.WriteAllText(Path.Combine(root, "Data", "old.txt"), "old");
            File.WriteAllText(Path.Combine(root, "MihomoLauncher.exe"), "old");
            File.WriteAllText(Path.Combine(root, "DataUser", "config.xml"), "mine");
            File.WriteAllText(Path.Combine(src, "Data", "new.txt"), "new");
            File.WriteAllText(Path.Combine(src, "MihomoLauncher.exe"), "new");

            var opt = new UpdateApplier.Options { InstallRoot = root, SrcRoot = src };
            await Record.ExceptionAsync(() => UpdateApplier.RunAsync(opt, null, null, CancellationToken.None)); // запуск exe здесь не выйдет

            Assert.False(File.Exists(Path.Combine(root, "Data", "old.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(root, "Data", "new.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(root, "MihomoLauncher.exe")));
            Assert.Equal("mine", File.ReadAllText(Path.Combine(root, "DataUser", "config.xml")));
        }
    }
}
