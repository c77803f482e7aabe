/*
 * Loads, saves and migrates the launcher's XML settings (AppConfig). The settings live in the
 * DataUser folder, or at a custom location named in a one-line pointer file. Load first copies
 * settings from the older LocalApplicationData folder when there is neither a pointer nor a
 * DataUser config. It then deserializes the file, upgrades configs older than
 * AppConfig.CurrentVersion through MigrateOrReset, and turns leftover legacy Path/Arguments/Url
 * fields into Programs and Sites lists. Writes go through Save, which stamps the current version
 * and writes through a temporary file. The resolved config path is cached in a static field that
 * ConfigPath, SetConfigPath, Load and Save all share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using MihomoLauncher.Models;

namespace MihomoLauncher.Services;

public static class AppConfigStore
{
    /// <summary>
    /// Older storage root, %LocalAppData%\MihomoLauncher; it is read only by the legacy migration
    /// and the legacy work-dir check below.
    /// </summary>
    private static readonly string ConfigDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MihomoLauncher");

    /// <summary>
    /// Resolved config path: null until ConfigPath is first read, then reused for the life of the
    /// process and replaced only by SetConfigPath.
    /// </summary>
    private static string _configPathCache;

    /// <summary>Папка пользовательских данных DataUser (см. VersionInfo).</summary>
    public static string DataUserDir => VersionInfo.DataUserDir;

    /// <summary>Рабочая папка mihomo по умолчанию: ~/.config/mihomo.</summary>
    public static readonly string DefaultMihomoWorkDir =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".config", "mihomo");

    /// <summary>
    /// A work dir equal to this old location is treated as unset. Load clears it and MigrateOrReset
    /// does not carry it over, so ResolveMihomoWorkDir falls back to DefaultMihomoWorkDir.
    /// </summary>
    private static readonly string LegacyMihomoWorkDir =
        Path.Combine(ConfigDir, "mihomo");

    /// <summary>
    /// Config file and icon folder in the old storage root, used only as sources for
    /// MigrateLegacyUserDataIfNeeded.
    /// </summary>
    private static string LegacyConfigPath => Path.Combine(ConfigDir, "config.xml");
    private static string LegacyIconsDir => Path.Combine(ConfigDir, "icons");

    public static string DefaultConfigPath => Path.Combine(DataUserDir, "config.xml");

    /// <summary>Текстовый файл: одна строка — путь к актуальному config.xml (можно убрать → пересоздастся дефолтный в DataUser).</summary>
    private static string ConfigPointerPath => Path.Combine(DataUserDir, "config-location.txt");

    /// <summary>
    /// The pointer file wins when it holds non-whitespace text. That text is trimmed but not
    /// checked, so a pointer to a missing file still yields that path, and Load then writes
    /// defaults there. An empty pointer falls back to DefaultConfigPath, and so does one that can't
    /// be read.
    /// </summary>
    public static string ConfigPath
    {
        get
        {
            if (_configPathCache != null)
                return _configPathCache;
            // Read errors are swallowed, so a locked or unreadable pointer degrades to the default
            // path instead of failing the property.
            try
            {
                if (File.Exists(ConfigPointerPath))
                {
                    var p = (File.ReadAllText(ConfigPointerPath) ?? "").Trim();
                    if (p.Length > 0)
                    {
                        _configPathCache = p;
                        return p;
                    }
                }
            }
            catch
            {
            }
            _configPathCache = DefaultConfigPath;
            return _configPathCache;
        }
    }

    /// <summary>
    /// Repoints the config location. Empty input, or the default path compared case-insensitively,
    /// deletes the pointer file; any other path is written into it. Returns false with the
    /// exception message on any I/O error, and true otherwise.
    /// </summary>
    public static bool SetConfigPath(string newPath, out string error)
    {
        error = "";
        // Captured before the cache changes, so the copy step below still knows where the current
        // file lives.
        var old = ConfigPath;
        newPath = (newPath ?? "").Trim();
        try
        {
            Directory.CreateDirectory(DataUserDir);
            if (newPath.Length == 0 || string.Equals(newPath, DefaultConfigPath, StringComparison.OrdinalIgnoreCase))
            {
                if (File.Exists(ConfigPointerPath))
                    File.Delete(ConfigPointerPath);
                _configPathCache = DefaultConfigPath;
            }
            else
            {
                // Example: moving from DataUser\config.xml to D:\cfg\my.xml creates D:\cfg, writes
                // the pointer and copies the file, unless D:\cfg\my.xml already exists, in which
                // case that existing file is kept and used.
                var dir = Path.GetDirectoryName(newPath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigPointerPath, newPath);
                _configPathCache = newPath;
            }
            // Если файл не переехал сам — перенос конфига
            if (!string.Equals(old, _configPathCache, StringComparison.OrdinalIgnoreCase)
                && File.Exists(old) && !File.Exists(_configPathCache))
                File.Copy(old, _configPathCache);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
        return true;
    }

    public static string IconsDir => Path.Combine(DataUserDir, "icons");

    /// <summary>mihomo-windows-amd64.exe в DataUser (если не задан путь вручную).</summary>
    public static string DefaultMihomoExeTarget =>
        Path.Combine(DataUserDir, "mihomo-windows-amd64.exe");

    /// <summary>
    /// An empty or whitespace MihomoWorkDir means "use the default", which is why defaults and
    /// migrations store "" rather than a real path.
    /// </summary>
    public static string ResolveMihomoWorkDir(AppConfig cfg)
    {
        if (cfg != null && !string.IsNullOrWhiteSpace(cfg.MihomoWorkDir))
            return cfg.MihomoWorkDir;
        return DefaultMihomoWorkDir;
    }

    /// <summary>
    /// Trailing backslashes are stripped from both sides, so a path with and without a final
    /// backslash match; case is ignored.
    /// </summary>
    private static bool IsLegacyWorkDir(string dir)
    {
        return !string.IsNullOrWhiteSpace(dir) &&
               string.Equals(
                   dir.TrimEnd('\\'),
                   LegacyMihomoWorkDir.TrimEnd('\\'),
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A missing file produces defaults and saves them. An older Version is migrated and saved, and
    /// a current file is patched and saved only if something changed. A file that fails to load is
    /// copied aside as "&lt;path&gt;.unreadable", and defaults are returned without saving.
    /// </summary>
    public static AppConfig Load()
    {
        EnsureDirs();
        // Must run before ConfigPath is checked, so copied legacy settings are found instead of
        // being replaced by fresh defaults.
        MigrateLegacyUserDataIfNeeded();

        if (!File.Exists(ConfigPath))
        {
            // Первый запуск: подставляем дефолты и сразу записываем config.xml.
            var defaults = CreateDefaults();
            Save(defaults);
            return defaults;
        }

        try
        {
            var ser = new XmlSerializer(typeof(AppConfig));
            AppConfig cfg;
            using (var fs = File.OpenRead(ConfigPath))
                cfg = (AppConfig)ser.Deserialize(fs);

            // Old files go through MigrateOrReset, which builds a default config and copies over
            // only selected fields; every other setting reverts to its default.
            if (cfg.Version < AppConfig.CurrentVersion)
            {
                // Старый формат (<=11): запоминаем состояние, переводим «принудительно» в «разрешено».
                var m = MigrateOrReset(cfg);
                Save(m);
                return m;
            }

            // Guards against a null Apps list so that NormalizeRules and callers can iterate it.
            if (cfg.Apps == null)
                cfg.Apps = new List<AppEntry>();

            // dirty records whether cleanup changed anything, so an already-current file is not
            // rewritten on every start.
            var dirty = false;
            if (IsLegacyWorkDir(cfg.MihomoWorkDir))
            {
                cfg.MihomoWorkDir = "";
                dirty = true;
            }

            if (NormalizeRules(cfg.Apps))
                dirty = true;

            if (dirty)
                Save(cfg);

            return cfg;
        }
        catch (Exception ex)
        {
            // Logging is wrapped so that a logging failure cannot stop the fallback below.
            try { Log.Error("AppConfigStore.Load", ex); } catch { }
            try
            {
                // Overwrites any earlier .unreadable copy, so only the latest failed file is kept.
                var bad = ConfigPath + ".unreadable";
                if (File.Exists(ConfigPath))
                    File.Copy(ConfigPath, bad, true);
            }
            catch { }
            // Defaults are returned without Save, so the broken file stays in place until the next
            // Save replaces it.
            return CreateDefaults();
        }
    }

    /// <summary>
    /// Serializes to "&lt;ConfigPath&gt;.tmp", then deletes the existing file and moves the temp
    /// file into place, so a serialization error leaves the previous config untouched. Errors while
    /// creating the folder are ignored; errors while writing reach the caller.
    /// </summary>
    public static void Save(AppConfig config)
    {
        EnsureDirs();
        try
        {
            var dir = Path.GetDirectoryName(ConfigPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
        }
        catch { }

        config.Version = AppConfig.CurrentVersion;
        var ser = new XmlSerializer(typeof(AppConfig));
        var tmp = ConfigPath + ".tmp";
        using (var fs = File.Create(tmp))
            ser.Serialize(fs, config);
        if (File.Exists(ConfigPath))
            File.Delete(ConfigPath);
        File.Move(tmp, ConfigPath);
    }

    /// <summary>Глубокая копия через XmlSerializer — так же конфиг пишется на диск.</summary>
    public static T Clone<T>(T value)
    {
        // Round-trips through XmlSerializer, so only members that this serializer writes are
        // copied; any other member takes whatever the type's constructor sets.
        var ser = new XmlSerializer(typeof(T));
        using (var ms = new MemoryStream())
        {
            ser.Serialize(ms, value);
            ms.Position = 0;
            return (T)ser.Deserialize(ms);
        }
    }

    /// <summary>
    /// Copies an icon into IconsDir under a new 32-hex-digit GUID name with the original extension,
    /// so repeated imports of the same file do not overwrite each other. Returns the stored path,
    /// or "" when the source is empty or missing.
    /// </summary>
    public static string CopyIconToStore(string sourcePath)
    {
        if (string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath))
            return "";
        Directory.CreateDirectory(IconsDir);
        var ext = Path.GetExtension(sourcePath);
        var dst = Path.Combine(IconsDir, Guid.NewGuid().ToString("N") + ext);
        File.Copy(sourcePath, dst, true);
        return dst;
    }

    /// <summary>
    /// Перевод конфигов старых версий (&lt; 12) в версию 12.
    /// </summary>
    private static AppConfig MigrateOrReset(AppConfig old)
    {
        // Starts from defaults and keeps each old value only when it is set: non-empty strings, a
        // positive MixedPort and non-empty lists. A legacy work dir is dropped.
        var fresh = CreateDefaults();
        if (old != null)
        {
            if (!string.IsNullOrEmpty(old.MihomoExePath))
                fresh.MihomoExePath = old.MihomoExePath;
            if (!string.IsNullOrEmpty(old.MihomoWorkDir) && !IsLegacyWorkDir(old.MihomoWorkDir))
                fresh.MihomoWorkDir = old.MihomoWorkDir;
            if (!string.IsNullOrEmpty(old.MihomoApiAddr))
                fresh.MihomoApiAddr = old.MihomoApiAddr;
            if (!string.IsNullOrEmpty(old.MihomoSecret))
                fresh.MihomoSecret = old.MihomoSecret;
            if (old.MixedPort > 0)
                fresh.MixedPort = old.MixedPort;
            if (old.VpnSlots != null && old.VpnSlots.Count > 0)
                fresh.VpnSlots = old.VpnSlots;
            if (old.Apps != null && old.Apps.Count > 0)
                fresh.Apps = old.Apps;
        }

        // Версия 12: «принудительно подключать слот» заменено на список разрешённых VPN для каждого приложения.
        // Приложения, которые ставились под одно VPN, переносим в режим: разрешён только этот слот.
        TranslateForcedToAllowed(fresh.VpnSlots, fresh.Apps);
        NormalizeRules(fresh.Apps);
        return fresh;
    }

    /// <summary>
    /// For each app whose ForcedVpnSlotId names an existing slot and has no disabled list yet,
    /// every other slot is disabled, leaving only the forced one allowed. Example: slots A, B, C
    /// with ForcedVpnSlotId B gives DisabledVpnSlotIds [A, C]. The forced fields are then cleared
    /// on every non-null app, so a forced id naming a slot that no longer exists is simply lost.
    /// </summary>
    private static void TranslateForcedToAllowed(List<VpnSlot> slots, List<AppEntry> apps)
    {
        if (apps == null) return;
        var slotIds = (slots ?? new List<VpnSlot>()).Where(s => s != null).Select(s => s.Id).ToList();
        foreach (var a in apps)
        {
            if (a == null) continue;
            if (!string.IsNullOrEmpty(a.ForcedVpnSlotId) && slotIds.Contains(a.ForcedVpnSlotId))
            {
                if (a.DisabledVpnSlotIds == null || a.DisabledVpnSlotIds.Count == 0)
                    a.DisabledVpnSlotIds = slotIds.Where(id => id != a.ForcedVpnSlotId).ToList();
            }
            a.ForcedVpnSlotId = "";
            a.ForceConnect = false;
        }
    }

    /// <summary>Перенести старые поля Path/Url/ClashRuleUrl в новые списки.</summary>
    private static bool NormalizeRules(List<AppEntry> apps)
    {
        // Returns true when any entry was touched; Load uses this to decide whether to save.
        if (apps == null)
            return false;
        var changed = false;
        foreach (var a in apps)
        {
            if (a == null)
                continue;
            if (a.Programs == null)
                a.Programs = new List<RuleProgram>();
            if (a.Sites == null)
                a.Sites = new List<RuleSite>();

            // Entries that already hold new-style rules only get leftover legacy fields cleared,
            // and they count as changed only if one of those fields held a value.
            if (a.Programs.Count > 0 || a.Sites.Count > 0)
            {
                if (ClearLegacy(a))
                    changed = true;
                continue;
            }

            var url = a.LegacyIsUrl ? a.Path.Trim() : a.Kind == AppEntryKind.Link ? a.Path.Trim() : ExtractUrl(a.Arguments);
            if (!string.IsNullOrEmpty(url))
            {
                a.Sites.Add(new RuleSite
                {
                    Url = url,
                    ClashRuleUrl = a.ClashRuleUrl ?? "",
                    RuleItems = a.RuleItems ?? new List<string>(),
                    RuleFetchedUtc = a.RuleFetchedUtc ?? "",
                    Launch = true,
                });
                // CheckUrl is filled only when it is blank, so a check address the user set is
                // kept.
                if (string.IsNullOrWhiteSpace(a.CheckUrl))
                    a.CheckUrl = url;
            }
            else if (!string.IsNullOrEmpty(a.Path) || !string.IsNullOrEmpty(a.Aumid))
            {
                // With no URL found, a path or store-app id becomes a single program entry that
                // takes the rule's name.
                a.Programs.Add(new RuleProgram
                {
                    Name = a.Name,
                    Path = a.Path ?? "",
                    Arguments = a.Arguments ?? "",
                    Aumid = a.Aumid ?? "",
                    Launch = true,
                });
            }

            // Every entry that reaches this point counts as changed, whether or not anything was
            // converted.
            ClearLegacy(a);
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Resets each legacy field and sets Kind to Program. Returns true only if something actually
    /// changed, so already-clean entries don't trigger a save.
    /// </summary>
    private static bool ClearLegacy(AppEntry a)
    {
        var d = false;
        if (!string.IsNullOrEmpty(a.Path)) { a.Path = ""; d = true; }
        if (!string.IsNullOrEmpty(a.Arguments)) { a.Arguments = ""; d = true; }
        if (!string.IsNullOrEmpty(a.Aumid)) { a.Aumid = ""; d = true; }
        if (!string.IsNullOrEmpty(a.ClashRuleUrl)) { a.ClashRuleUrl = ""; d = true; }
        if (a.RuleItems != null && a.RuleItems.Count > 0) { a.RuleItems = new List<string>(); d = true; }
        if (!string.IsNullOrEmpty(a.RuleFetchedUtc)) { a.RuleFetchedUtc = ""; d = true; }
        if (a.Kind != AppEntryKind.Program) { a.Kind = AppEntryKind.Program; d = true; }
        return d;
    }

    private static string ExtractUrl(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";
        foreach (var t in text.Split(new[] { ' ', '\t', '"' }, StringSplitOptions.RemoveEmptyEntries))
            if (t.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || t.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return t;
        return "";
    }

    /// <summary>
    /// Creates only the DataUser folder; a custom config folder is created by Save or
    /// SetConfigPath.
    /// </summary>
    private static void EnsureDirs()
    {
        Directory.CreateDirectory(DataUserDir);
    }

    /// <summary>Один раз: копируем config.xml и иконки из %LocalAppData%\MihomoLauncher в DataUser.</summary>
    private static void MigrateLegacyUserDataIfNeeded()
    {
        // Copies only when there is no pointer file, no DataUser config.xml and an old config
        // exists. Once the copy lands, the DataUser check stops this from running again.
        try
        {
            // Указатель на свой файл конфига — пользователь настроил, мигрировать не нужно
            if (File.Exists(ConfigPointerPath))
                return;
            // Уже есть основной config в DataUser — ничего не трогаем
            if (File.Exists(DefaultConfigPath))
                return;
            if (!File.Exists(LegacyConfigPath))
                return;

            Directory.CreateDirectory(DataUserDir);
            // Overwrite is off, so a file that appears between the check and the copy raises an
            // error, which is logged and ends the migration.
            File.Copy(LegacyConfigPath, DefaultConfigPath, false);
            if (Directory.Exists(LegacyIconsDir))
            {
                Directory.CreateDirectory(IconsDir);
                foreach (var f in Directory.GetFiles(LegacyIconsDir))
                {
                    var dest = Path.Combine(IconsDir, Path.GetFileName(f));
                    // Icons already in DataUser are kept; only file names that are missing there
                    // get copied.
                    if (!File.Exists(dest))
                        File.Copy(f, dest, false);
                }
            }

            try { Log.Info("Перенёс настройки из %LocalAppData%\\MihomoLauncher в DataUser."); }
            catch { }
        }
        catch (Exception ex)
        {
            try { Log.Error("MigrateLegacyUserData", ex); }
            catch { }
        }
    }

    /// <summary>
    /// Points the exe at DataUser and leaves the work dir empty, so ResolveMihomoWorkDir supplies
    /// ~/.config/mihomo.
    /// </summary>
    private static AppConfig CreateDefaults()
    {
        return new AppConfig
        {
            MihomoExePath = DefaultMihomoExeTarget,
            MihomoWorkDir = "",
            VpnSlots = new List<VpnSlot>(),
            Apps = new List<AppEntry>(),
        };
    }

}
