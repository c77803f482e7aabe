using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using MihomoLauncher.Models;

namespace MihomoLauncher.Services;

public static class ClashRuleService
{
    private static readonly TimeSpan MaxAge = TimeSpan.FromHours(48);

    /// <summary>Типы, которые знает mihomo: незнакомый тип — и он откажется от всего конфига.</summary>
    private static readonly HashSet<string> KnownTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "DOMAIN", "DOMAIN-SUFFIX", "DOMAIN-KEYWORD", "IP-CIDR", "IP-CIDR6", "PROCESS-NAME",
    };

    /// <summary>Пора ли обновить список сайта: он пуст или скачан больше 48 часов назад (только у сайтов из шаблона).</summary>
    public static bool ShouldRefresh(RuleSite site)
    {
        if (site == null || string.IsNullOrWhiteSpace(site.ClashRuleUrl)) return false;
        if (site.RuleItems == null || site.RuleItems.Count == 0) return true;
        if (!DateTime.TryParse(site.RuleFetchedUtc, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime fetched))
            return true;
        return DateTime.UtcNow - fetched > MaxAge;
    }

    /// <summary>Скачивает ClashRuleUrl (YAML payload или .list) и кладёт в сайт строки "TYPE,VALUE".
    /// Ошибка скачивания или пустой список — исключение, сайт не меняется.</summary>
    public static async Task RefreshAsync(RuleSite site, int timeoutSeconds)
    {
        string text;
        using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) })
        using (HttpResponseMessage resp = await http.GetAsync(site.ClashRuleUrl).ConfigureAwait(false))
        {
            resp.EnsureSuccessStatusCode();
            text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        var items = new List<string>();
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            if (line.StartsWith("-")) line = line.Substring(1).Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            string[] parts = line.Split(',');
            if (parts.Length < 2 || !KnownTypes.Contains(parts[0].Trim())) continue;
            string value = parts[1].Trim();
            if (value.Length > 0) items.Add(parts[0].Trim().ToUpperInvariant() + "," + value);
        }
        if (items.Count == 0)
            throw new InvalidOperationException("В списке правил нет подходящих записей: " + site.ClashRuleUrl);

        site.RuleItems = items;
        site.RuleFetchedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
    }
}
