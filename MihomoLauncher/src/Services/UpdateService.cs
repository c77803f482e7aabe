using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using MihomoLauncher.Models;

namespace MihomoLauncher.Services
{
    public class UpdateCheckResult
    {
        public UpdateManifest Remote { get; set; }
        public bool AppUpdate { get; set; }
        public bool MihomoUpdate { get; set; }
        public bool GeoUpdate { get; set; }
        public string LocalApp { get; set; }
        public string LocalMihomo { get; set; }
        public string RemoteApp { get; set; }
        public string RemoteMihomo { get; set; }
        public string LocalGeo { get; set; }
        public string RemoteGeo { get; set; }
        public string MihomoZipUrl { get; set; }   // как скачать ядро
        public string MihomoZipDigest { get; set; } // "sha256:…" архива из релиза GitHub; пусто — не известна
        public bool Any { get { return AppUpdate || MihomoUpdate || GeoUpdate; } }
    }

    public class MihomoSource
    {
        public string Version { get; set; }
        public string ZipUrl { get; set; }
        public string Digest { get; set; }
    }

    public static class UpdateService
    {
        // База геолокации, которую читает GeoIpService; её версия — рядом, в GeoLite2-City.version.
        private static string GeoPath => Path.Combine(VersionInfo.DataUserDir, "maxmind", "GeoLite2-City.mmdb");
        private static string GeoVersionPath => Path.ChangeExtension(GeoPath, ".version");

        public static async Task<UpdateCheckResult> CheckAsync(CancellationToken ct)
        {
            UpdateManifest m = await ReadManifestAsync(ct).ConfigureAwait(false);
            MihomoSource mihomo = await ResolveMihomoSourceAsync(ct).ConfigureAwait(false);
            if (m == null && mihomo == null) return null;

            var r = new UpdateCheckResult
            {
                Remote = m,
                LocalApp = VersionInfo.AppVersion.ToString(3),
                LocalMihomo = VersionInfo.MihomoVersion(AppConfigStore.Load().MihomoExePath),
                LocalGeo = File.Exists(GeoVersionPath) ? File.ReadAllText(GeoVersionPath).Trim() : "",
            };
            if (m != null)
            {
                r.RemoteApp = m.AppVersion;
                r.RemoteGeo = m.GeoVersion;
                r.AppUpdate = Version.TryParse(m.AppVersion, out Version remote) && remote > VersionInfo.AppVersion;
                r.GeoUpdate = !string.IsNullOrEmpty(m.GeoVersion) && m.GeoVersion != r.LocalGeo;
            }
            if (mihomo != null)
            {
                r.RemoteMihomo = mihomo.Version;
                r.MihomoZipUrl = mihomo.ZipUrl;
                r.MihomoZipDigest = mihomo.Digest;
                r.MihomoUpdate = r.LocalMihomo.Length > 0 && mihomo.Version != r.LocalMihomo;
            }
            return r;
        }

        /// <summary>Последний релиз mihomo с GitHub (mihomo= в update.txt), иначе — из манифеста; null — никто не ответил.</summary>
        public static async Task<MihomoSource> ResolveMihomoSourceAsync(CancellationToken ct)
        {
            try
            {
                var release = await ReadJsonAsync<GitHubRelease>(Setting("mihomo"), ct).ConfigureAwait(false);
                string asset = "mihomo-windows-amd64-" + release.TagName + ".zip";
                var zip = release.Assets.First(a => a.Name == asset);
                return new MihomoSource { Version = release.TagName, ZipUrl = zip.Url, Digest = zip.Digest };
            }
            catch (Exception ex)
            {
                Log.Error("update.github", ex);
            }
            UpdateManifest m = await ReadManifestAsync(ct).ConfigureAwait(false);
            if (m == null || string.IsNullOrEmpty(m.MihomoVersion) || string.IsNullOrEmpty(m.MihomoZipUrl)) return null;
            return new MihomoSource { Version = m.MihomoVersion, ZipUrl = m.MihomoZipUrl };
        }

        public static async Task UpdateMihomoAsync(AppConfig cfg, string version, string zipUrl, string digest, Action<int> percent, CancellationToken ct)
        {
            string zip = Path.GetTempFileName();
            try
            {
                using (var file = File.Create(zip))
                    await DownloadAsync(zipUrl, file, percent, ct).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(digest))
                    using (var sha = SHA256.Create())
                    using (var file = File.OpenRead(zip))
                        if (!string.Equals(digest, "sha256:" + BitConverter.ToString(sha.ComputeHash(file)).Replace("-", ""), StringComparison.OrdinalIgnoreCase))
                            throw new Exception("архив не совпадает с контрольной суммой релиза");

                MihomoSetup.EndTask(); // остановить движок, иначе его exe занят
                string exe = cfg.MihomoExePath.Trim();
                Directory.CreateDirectory(Path.GetDirectoryName(exe));
                using (ZipArchive archive = ZipFile.OpenRead(zip))
                {
                    ZipArchiveEntry entry = archive.Entries.FirstOrDefault(e => e.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
                    if (entry == null) throw new Exception("в архиве нет .exe");
                    entry.ExtractToFile(exe, true);
                }
                File.WriteAllText(VersionInfo.MihomoVersionPath(exe), version);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                throw new Exception("Не удалось установить mihomo " + version + ": " + ex.Message, ex);
            }
            finally
            {
                File.Delete(zip);
            }
        }

        public static async Task UpdateGeoAsync(string version, Action<int> percent, CancellationToken ct)
        {
            UpdateManifest m = await ReadManifestAsync(ct).ConfigureAwait(false);
            if (m == null) throw new Exception("Сервер обновлений не ответил.");

            Directory.CreateDirectory(Path.GetDirectoryName(GeoPath));
            string tmp = GeoPath + ".download";
            try
            {
                using (var file = File.Create(tmp))
                    await DownloadAsync(m.GeoUrl, file, percent, ct).ConfigureAwait(false);
                File.Copy(tmp, GeoPath, true);
            }
            finally
            {
                File.Delete(tmp);
            }
            File.WriteAllText(GeoVersionPath, version);
        }

        /// <summary>Скачивает и распаковывает новую версию и запускает её апдейтер (--apply-update); дальше программу надо закрыть.</summary>
        public static async Task StartAppUpdateAsync(Action<string> status, Action<int> percent, CancellationToken ct)
        {
            UpdateManifest m = await ReadManifestAsync(ct).ConfigureAwait(false);
            if (m == null) throw new Exception("Сервер обновлений не ответил.");

            string zip = Path.GetTempFileName();
            string dir = Path.Combine(Path.GetTempPath(), "MihomoLauncher-update-" + Guid.NewGuid().ToString("N"));
            try
            {
                status?.Invoke("Скачиваю лаунчер " + m.AppVersion + "…");
                using (var file = File.Create(zip))
                    await DownloadAsync(m.AppZipUrl, file, percent, ct).ConfigureAwait(false);

                status?.Invoke("Распаковываю…");
                percent?.Invoke(-1);
                ZipFile.ExtractToDirectory(zip, dir);
            }
            finally
            {
                File.Delete(zip);
            }

            status?.Invoke("Запускаю установку обновления…");
            string installRoot = AppContext.BaseDirectory.TrimEnd('\\'); // '\' перед кавычкой экранировал бы её
            Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(dir, "MihomoLauncher.exe"),
                Arguments = "--apply-update " + Process.GetCurrentProcess().Id + " \"" + installRoot + "\" \"" + dir + "\"",
                UseShellExecute = true,
                WorkingDirectory = dir
            });
        }

        // Data\update.txt рядом с exe: строки key=value, '#' — комментарий; "" — ключа нет.
        private static string Setting(string key)
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Data", "update.txt");
            if (!File.Exists(path)) return "";
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (!line.TrimStart().StartsWith("#") && eq > 0 && line.Substring(0, eq).Trim() == key)
                    return line.Substring(eq + 1).Trim();
            }
            return "";
        }

        // Манифест с manifest= в update.txt; null — не задан или не прочитан.
        private static async Task<UpdateManifest> ReadManifestAsync(CancellationToken ct)
        {
            string url = Setting("manifest");
            if (url.Length == 0) return null;
            try
            {
                return await ReadJsonAsync<UpdateManifest>(url, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error("update.manifest", ex);
                return null;
            }
        }

        private static async Task<T> ReadJsonAsync<T>(string url, CancellationToken ct)
        {
            using (var ms = new MemoryStream())
            {
                await DownloadAsync(url, ms, null, ct).ConfigureAwait(false);
                ms.Position = 0;
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
            }
        }

        // Единственный загрузчик: percent — 0..100 по Content-Length (если сервер его прислал).
        private static async Task DownloadAsync(string url, Stream to, Action<int> percent, CancellationToken ct)
        {
            using (var http = new HttpClient())
            {
                http.DefaultRequestHeaders.UserAgent.ParseAdd("MihomoLauncher/" + VersionInfo.AppVersion.ToString(3)); // API GitHub без него отвечает 403
                using (HttpResponseMessage resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode)
                        throw new HttpRequestException("Сервер ответил " + (int)resp.StatusCode + " на " + url);
                    long total = resp.Content.Headers.ContentLength ?? -1;
                    using (Stream from = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    {
                        var buf = new byte[81920];
                        long done = 0;
                        int read, last = -1;
                        while ((read = await from.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
                        {
                            await to.WriteAsync(buf, 0, read, ct).ConfigureAwait(false);
                            done += read;
                            int pct = total > 0 ? (int)(done * 100 / total) : -1;
                            if (pct >= 0 && pct != last) { last = pct; percent?.Invoke(pct); }
                        }
                    }
                }
            }
        }

        // Ответ api.github.com/repos/…/releases/latest (нужные поля).
        [DataContract(Namespace = "")]
        private class GitHubRelease
        {
            [DataMember(Name = "tag_name")] public string TagName { get; set; }
            [DataMember(Name = "assets")] public GitHubAsset[] Assets { get; set; }
        }

        [DataContract(Namespace = "")]
        private class GitHubAsset
        {
            [DataMember(Name = "name")] public string Name { get; set; }
            [DataMember(Name = "browser_download_url")] public string Url { get; set; }
            [DataMember(Name = "digest")] public string Digest { get; set; }
        }
    }
}
