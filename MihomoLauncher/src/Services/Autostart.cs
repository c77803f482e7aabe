/*
 * Manages start-with-Windows through the current user's Run registry value named MihomoLauncher,
 * which holds the quoted path of the running exe. Enable, Disable and SyncIfEnabled also remove
 * other Run values and Startup-folder shortcuts that point to an exe whose path contains
 * MihomoLauncher. Every registry and file step swallows its own exceptions, so these public calls
 * do not throw. IsEnabled reports false whenever the registry can't be read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MihomoLauncher.Services;

/// <summary>
/// Автозапуск Windows. Канонический механизм — ключ реестра
/// HKCU\Software\Microsoft\Windows\CurrentVersion\Run\MihomoLauncher со значением
/// "path\to\MihomoLauncher.exe". Работа со .lnk через WScript.Shell оставлена только
/// как вспомогательная мера (удаление старого lnk, который мог добавляться другой версией).
/// </summary>
public static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "MihomoLauncher";

    /// <summary>
    /// Prefers the main module's file name, then the entry assembly's location, and returns "" if
    /// both fail. An empty result makes PathsEqual false, so IsEnabled then reports off.
    /// </summary>
    public static string CurrentExePath()
    {
        try
        {
            var m = Process.GetCurrentProcess().MainModule;
            var fn = m?.FileName;
            if (!string.IsNullOrEmpty(fn))
                return fn;
        }
        catch { }
        try
        {
            return Assembly.GetEntryAssembly()?.Location ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>Фактическое состояние по реестру (источник истины).</summary>
    public static bool IsEnabled()
    {
        // Enabled means the value exists and, with quotes removed, resolves to this exe. A value
        // left by a copy in another folder counts as off.
        try
        {
            using (var rk = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                var val = rk?.GetValue(ValueName) as string;
                return !string.IsNullOrEmpty(val) && PathsEqual(StripQuotes(val), CurrentExePath());
            }
        }
        catch { return false; }
    }

    /// <summary>Включить: пишем в Run путь текущего exe и подчищаем старые .lnk и чужие записи.</summary>
    public static void Enable()
    {
        // Stale values are swept first, including the own value if it points elsewhere; the value
        // is then rewritten with the current path.
        RemoveStaleRunEntries();
        try
        {
            // The path is quoted so that a path containing spaces is read as a single command;
            // StripQuotes undoes this when reading.
            using (var rk = Registry.CurrentUser.CreateSubKey(RunKey))
                rk?.SetValue(ValueName, "\"" + CurrentExePath() + "\"");
        }
        catch { }
        CleanStartupShortcuts();
    }

    /// <summary>Выключить: удалить свои записи в Run и все lnk автозапуска.</summary>
    public static void Disable()
    {
        try
        {
            // The key is opened writable; a missing key or value leaves nothing to delete.
            using (var rk = Registry.CurrentUser.OpenSubKey(RunKey, true))
            {
                if (rk != null && rk.GetValue(ValueName) != null)
                    rk.DeleteValue(ValueName, false);
            }
        }
        catch { }
        // After the own value is gone, the sweep also removes matching entries stored under other
        // names.
        RemoveStaleRunEntries();
        CleanStartupShortcuts();
    }

    /// <summary>При запуске: если своя запись реестра есть, но указывает не на этот exe — переписать на текущий; подчистить мусор.</summary>
    public static void SyncIfEnabled()
    {
        // Does nothing unless the own value exists, so a disabled autostart stays disabled.
        // Example: the value says D:\Old\MihomoLauncher.exe while the app runs from C:\App, so
        // Enable rewrites it to the C:\App path.
        try
        {
            string val;
            using (var rk = Registry.CurrentUser.OpenSubKey(RunKey))
                val = rk?.GetValue(ValueName) as string;
            if (string.IsNullOrEmpty(val))
                return;
            var exe = CurrentExePath();
            var target = StripQuotes(val);
            if (!PathsEqual(target, exe))
                Enable(); // переписать на текущий путь
            else
            {
                RemoveStaleRunEntries();
                CleanStartupShortcuts();
            }
        }
        catch { }
    }

    /// <summary>Удалить любые записи в Run, ссылающиеся на MihomoLauncher.exe, кроме нашей корректной.</summary>
    private static void RemoveStaleRunEntries()
    {
        try
        {
            using (var rk = Registry.CurrentUser.OpenSubKey(RunKey, true))
            {
                if (rk == null)
                    return;
                var exe = CurrentExePath();
                foreach (var name in rk.GetValueNames())
                {
                    var v = rk.GetValue(name) as string;
                    if (string.IsNullOrEmpty(v))
                        continue;
                    var target = StripQuotes(v);
                    // Candidates are values whose unquoted target contains "MihomoLauncher" and
                    // ends in .exe. Of these, only the own-named value that points at this exe is
                    // kept, so copies in other folders and entries under other names are deleted.
                    if (target.IndexOf(ValueName, StringComparison.OrdinalIgnoreCase) >= 0
                        && target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        var isReg = string.Equals(name, ValueName, StringComparison.OrdinalIgnoreCase) && PathsEqual(target, exe);
                        if (!isReg)
                        {
                            try { rk.DeleteValue(name, false); } catch { }
                        }
                    }
                }
            }
        }
        catch { }
    }

    /// <summary>Удалить все .lnk в Startup, указывающие на наш .exe (вспомогательная мера: lnk могли добавлять старые сборки).</summary>
    private static void CleanStartupShortcuts()
    {
        try
        {
            var startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            if (!Directory.Exists(startup))
                return;

            foreach (var lnk in Directory.GetFiles(startup, "*.lnk"))
            {
                // A shortcut is deleted when its target contains MihomoLauncher and ends in .exe,
                // or when its own file name contains MihomoLauncher even if the target can't be
                // read.
                var target = ResolveShortcutTarget(lnk);
                var isOurs = !string.IsNullOrEmpty(target)
                    && target.IndexOf(ValueName, StringComparison.OrdinalIgnoreCase) >= 0
                    && target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
                if (isOurs || Path.GetFileNameWithoutExtension(lnk).IndexOf(ValueName, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    try { File.Delete(lnk); } catch { }
                }
            }
        }
        catch { }
    }

    /// <summary>Цель ярлыка через WScript.Shell (IDispatch).</summary>
    private static string ResolveShortcutTarget(string lnkPath)
    {
        // Uses WScript.Shell late-bound by ProgID. CreateShortcut on an existing .lnk only loads
        // it, and TargetPath is read back. Both COM objects are released in finally, and any
        // failure returns "".
        object shell = null;
        object lnk = null;
        try
        {
            var t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null)
                return "";
            shell = Activator.CreateInstance(t);
            lnk = t.InvokeMember(
                "CreateShortcut",
                BindingFlags.InvokeMethod,
                null,
                shell,
                new object[] { lnkPath });
            if (lnk == null)
                return "";
            var lt = lnk.GetType();
            var target = lt.InvokeMember(
                "TargetPath",
                BindingFlags.GetProperty,
                null,
                lnk,
                null) as string;
            return target ?? "";
        }
        catch { return ""; }
        finally
        {
            try
            {
                if (lnk != null) Marshal.FinalReleaseComObject(lnk);
            }
            catch { }
            try
            {
                if (shell != null) Marshal.FinalReleaseComObject(shell);
            }
            catch { }
        }
    }

    /// <summary>Если значение реестра вида "\"path\" аргументы" — вытащить путь в кавычках.</summary>
    private static string StripQuotes(string s)
    {
        // Example: "\"C:\A B\MihomoLauncher.exe\" --min" gives C:\A B\MihomoLauncher.exe. Unquoted
        // input comes back trimmed with any arguments still attached, and an opening quote with no
        // closing one leaves the string unchanged.
        s = (s ?? "").Trim();
        if (s.StartsWith("\""))
        {
            var end = s.IndexOf('"', 1);
            if (end > 0)
                return s.Substring(1, end - 1);
        }
        return s;
    }

    /// <summary>
    /// Empty input on either side counts as different. Both paths go through GetFullPath and
    /// trailing-backslash trimming and are compared ignoring case; if that normalization throws, it
    /// falls back to a plain case-insensitive compare.
    /// </summary>
    private static bool PathsEqual(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            return false;
        try
        {
            return string.Equals(
                Path.GetFullPath(a).TrimEnd('\\'),
                Path.GetFullPath(b).TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
