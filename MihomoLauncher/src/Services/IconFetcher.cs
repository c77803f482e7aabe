using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MihomoLauncher.Models;

namespace MihomoLauncher.Services;

public static class IconFetcher
{
    /// <summary>Правилам без иконки и без программы скачивает favicon.ico адреса проверки в IconsDir.
    /// True, если хоть один IconPath изменился.</summary>
    public static async Task<bool> EnsureAsync(List<AppEntry> apps, CancellationToken ct)
    {
        bool changed = false;
        using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
        {
            foreach (var app in apps ?? new List<AppEntry>())
            {
                if (app == null)
                    continue;
                if (!string.IsNullOrEmpty(app.IconPath) && File.Exists(app.IconPath))
                    continue;
                if ((app.Programs ?? new List<RuleProgram>()).Any(p => p != null && !string.IsNullOrEmpty(p.Path)))
                    continue;

                try
                {
                    var uri = new Uri(MihomoConfigBuilder.ResolveCheckUrl(app));
                    using (var resp = await http.GetAsync(uri.Scheme + "://" + uri.Authority + "/favicon.ico", ct).ConfigureAwait(false))
                    {
                        if (!resp.IsSuccessStatusCode)
                            continue;
                        var bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        if (bytes.Length == 0)
                            continue;
                        Directory.CreateDirectory(AppConfigStore.IconsDir);
                        var dst = Path.Combine(AppConfigStore.IconsDir, uri.Host + ".ico");
                        File.WriteAllBytes(dst, bytes);
                        app.IconPath = dst;
                        changed = true;
                    }
                }
                catch { }
            }
        }
        return changed;
    }
}
