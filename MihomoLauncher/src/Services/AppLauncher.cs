/*
 * Starts what a rule lists. Programs go through the shell, and store apps go through explorer with
 * a shell:AppsFolder URI. Site URLs go to their registered handler. Launch drops null entries and
 * sites with blank URLs, picks what to start from the Launch flags with a fallback when nothing is
 * ticked, and succeeds if at least one start works. Failures come back as messages instead of
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MihomoLauncher.Models;

namespace MihomoLauncher.Services;

public static class AppLauncher
{
    /// <summary>Правило = список программ + список сайтов; у каждого есть своя галочка запуска.</summary>
    public static (bool Ok, string Error) Launch(AppEntry rule)
    {
        if (rule == null)
            return (false, "Пусто");

        var programs = rule.Programs ?? new List<RuleProgram>();
        var sites = rule.Sites ?? new List<RuleSite>();
        var validPrograms = new List<RuleProgram>();
        foreach (var p in programs)
            if (p != null) validPrograms.Add(p);
        var validSites = new List<RuleSite>();
        foreach (var s in sites)
            if (s != null && !string.IsNullOrWhiteSpace(s.Url)) validSites.Add(s);

        var programsToLaunch = new List<RuleProgram>();
        foreach (var p in validPrograms)
            if (p.Launch) programsToLaunch.Add(p);
        var sitesToLaunch = new List<RuleSite>();
        foreach (var s in validSites)
            if (s.Launch) sitesToLaunch.Add(s);

        // Обратная совместимость: если ничего не отмечено, запускаем все программы, а если их нет — все сайты.
        if (programsToLaunch.Count == 0 && sitesToLaunch.Count == 0)
        {
            // Example: two programs and one site with nothing ticked starts both programs and
            // skips the site. A rule with no programs starts every site that has a URL.
            if (validPrograms.Count > 0)
                programsToLaunch = validPrograms;
            else
                sitesToLaunch = validSites;
        }

        if (programsToLaunch.Count == 0 && sitesToLaunch.Count == 0)
            return (false, "В правиле нет ни программы, ни сайта для запуска.");

        var errors = new List<string>();
        var anyOk = false;
        foreach (var prog in programsToLaunch)
        {
            var (ok, err) = LaunchProgram(prog);
            if (ok) anyOk = true;
            else errors.Add(err);
        }

        foreach (var site in sitesToLaunch)
        {
            var (ok, err) = OpenUrl(site.Url);
            if (ok) anyOk = true;
            else errors.Add(err);
        }

        // Partial success counts as success, and the errors from the other starts are dropped.
        // Only when every start fails are the distinct messages joined with "; ".
        if (anyOk)
            return (true, null);
        return (false, string.Join("; ", errors.Distinct()));
    }

    /// <summary>
    /// Store apps are started by Aumid, and their Path and Arguments are ignored. Desktop entries
    /// go through the shell, so documents and shortcuts also open, and the working directory is set
    /// to the entry's folder when that folder exists.
    /// </summary>
    private static (bool, string) LaunchProgram(RuleProgram prog)
    {
        try
        {
            if (prog.IsStoreApp)
            {
                var uri = "shell:AppsFolder\\" + prog.Aumid;
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = uri,
                    UseShellExecute = true,
                });
                return (true, null);
            }

            if (string.IsNullOrWhiteSpace(prog.Path))
                return (false, "Путь не задан");

            var psi = new ProcessStartInfo
            {
                FileName = prog.Path,
                Arguments = prog.Arguments ?? "",
                UseShellExecute = true,
            };

            try
            {
                // A failure to work out the folder only loses the working directory; the launch
                // itself goes ahead.
                var dir = Path.GetDirectoryName(prog.Path);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    psi.WorkingDirectory = dir;
            }
            catch { }

            Process.Start(psi);
            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    private static (bool, string) OpenUrl(string url)
    {
        try
        {
            // UseShellExecute hands the URL to whatever application the system has registered for
            // it.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true,
            });
            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
}
