/*
 * Starts the programs and web pages configured on an AppEntry rule and reports whether anything
 * started. Launch drops null entries and resolves each site's URL. It then picks what to start:
 * the flagged items, or else all programs, or else all sites. LaunchAll then starts each one
 * through the shell and collects the errors. The result counts as success when at least one item
 * started. LaunchImageNames applies a similar selection to programs only and returns the distinct
 * executable base names of the chosen non-store programs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MihomoLauncher.Models;

namespace MihomoLauncher.Services
{
    public static class AppLauncher
    {
        public static (bool ok, string error) Launch(AppEntry rule)
        {
            // A null rule fails at once with the Svc_Empty text rather than throwing.
            if (rule == null) return (false, Loc.T("Svc_Empty"));

            // Null Programs or Sites lists count as empty and null elements are dropped, so the
            // selection below never meets a null.
            var progs = (rule.Programs ?? new List<RuleProgram>()).Where(p => p != null).ToList();
            // Each site is paired with its resolved URL, and sites that resolve to blank are
            // dropped here. Such a site can be neither flagged nor part of the fallback.
            var urls = (rule.Sites ?? new List<RuleSite>())
                .Where(s => s != null)
                .Select(s => (site: s, url: LaunchUrl(rule, s)))
                .Where(x => !string.IsNullOrWhiteSpace(x.url))
                .ToList();

            // Отмеченные — «автозапуск»; если ничего не отмечено — все программы, а если их нет — все сайты.
            var progToRun = progs.Where(p => p.Launch).ToList();
            var urlsToLaunch = urls.Where(x => x.site.Launch).ToList();
            // The fallback applies only when nothing is flagged. With 2 unflagged programs and 3
            // unflagged sites, both programs run and no site opens. With 0 programs, every
            // resolvable site opens.
            if (progToRun.Count == 0 && urlsToLaunch.Count == 0)
            {
                if (progs.Count > 0)
                    progToRun = progs;
                else
                    urlsToLaunch = urls;
            }
            // This can still be empty only when there are no programs and no resolvable URLs.
            if (progToRun.Count == 0 && urlsToLaunch.Count == 0)
                return (false, Loc.T("Svc_RuleNothingToLaunch"));

            return LaunchAll(progToRun, urlsToLaunch.Select(x => x.url).ToList());
        }

        /// <summary>
        /// Unlike Launch, this counts any flagged site, even one whose URL would resolve to blank,
        /// and its fallback never turns to sites. A path of "C:\Apps\Tool.exe " yields "Tool". A
        /// path that makes GetFileNameWithoutExtension throw becomes "" and is dropped.
        /// </summary>
        public static List<string> LaunchImageNames(AppEntry rule)
        {
            var progs = (rule?.Programs ?? new List<RuleProgram>()).Where(p => p != null).ToList();
            var selected = progs.Where(p => p.Launch).ToList();
            bool anyUrlSel = (rule?.Sites ?? new List<RuleSite>()).Any(s => s != null && s.Launch);
            // Nothing is flagged at all, so every program is taken.
            if (selected.Count == 0 && !anyUrlSel)
                selected = progs;
            return selected
                .Where(p => !p.IsStoreApp && !string.IsNullOrWhiteSpace(p.Path))
                .Select(p => { try { return System.IO.Path.GetFileNameWithoutExtension(p.Path.Trim()); } catch { return ""; } })
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Programs are started first, then URLs. Every item is attempted even after an earlier
        /// failure.
        /// </summary>
        private static (bool ok, string error) LaunchAll(List<RuleProgram> progToRun, List<string> urls)
        {
            var errs = new List<string>();
            bool any = false;
            foreach (var prog in progToRun)
            {
                var r = LaunchProgram(prog);
                if (r.ok) any = true; else errs.Add(r.error);
            }
            foreach (var url in urls)
            {
                var ru = OpenUrl(url);
                if (ru.ok) any = true; else errs.Add(ru.error);
            }
            // On partial success the errors from the failed items are discarded.
            if (any) return (true, null);
            return (false, string.Join("; ", errs.Distinct()));
        }

        // Возвращает URL, который надо открыть для сайта с активной галкой.
        private static string LaunchUrl(AppEntry rule, RuleSite site)
        {
            // An explicit Url wins. The rule's CheckUrl is used only for a site with HasRuleList.
            if (!string.IsNullOrWhiteSpace(site.Url)) return site.Url.Trim();
            if (site.HasRuleList && !string.IsNullOrWhiteSpace(rule.CheckUrl))
                return rule.CheckUrl.Trim();
            return "";
        }

        private static (bool ok, string error) LaunchProgram(RuleProgram prog)
        {
            try
            {
                // A store app is opened by explorer through shell:AppsFolder plus its Aumid.
                // Success means only that Process.Start returned.
                if (prog.IsStoreApp)
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = "shell:AppsFolder\\" + prog.Aumid,
                        UseShellExecute = true,
                    });
                    return (true, null);
                }

                if (string.IsNullOrWhiteSpace(prog.Path))
                    return (false, Loc.T("Svc_PathNotSet"));

                // Для portable-приложений (Bravo, Wondershare ...) рабочая папка — по умолчанию берём папку самого exe,
                // иначе они иногда не находят свои ресурсы.
                var psi = new ProcessStartInfo
                {
                    FileName = prog.Path,
                    Arguments = prog.Arguments ?? "",
                    UseShellExecute = true,
                };
                // If the directory lookup throws or yields a missing folder, the launch still goes
                // ahead with the default working directory.
                try
                {
                    string dir = System.IO.Path.GetDirectoryName(prog.Path);
                    if (!string.IsNullOrEmpty(dir) && System.IO.Directory.Exists(dir))
                        psi.WorkingDirectory = dir;
                }
                catch { }
                // UseShellExecute lets the shell open the path by its file association. An
                // exception, such as a missing file, becomes the returned error text.
                Process.Start(psi);
                return (true, null);
            }
            catch (Exception ex) { return (false, ex.Message); }
        }

        /// <summary>
        /// The URL goes to the shell, which opens it with the default handler registered for its
        /// scheme. Any exception's message is returned as the error.
        /// </summary>
        private static (bool ok, string error) OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true,
                });
                return (true, null);
            }
            catch (Exception ex) { return (false, ex.Message); }
        }
    }
}
