using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace MihomoLauncher.Services
{
    /// <summary>
    /// Запуски самого exe движка: проверка конфига (-t) и версия (-v).
    /// </summary>
    public static class MihomoBinary
    {
        /// <summary>
        /// Lets the engine check a config without starting it: true accepted, false rejected (why
        /// holds the engine's words), null when no check could run (no exe, no start, no answer).
        /// testDir is the engine's home for the check, away from the live work dir.
        /// </summary>
        public static bool? TestConfig(string exePath, string configPath, string testDir, out string why)
        {
            why = "";
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath) || !File.Exists(configPath)) return null;
            try { Directory.CreateDirectory(testDir); } catch { }
            int? code = Run(exePath, "-t -d " + Quote(testDir) + " -f " + Quote(configPath), 30000, out string output);
            if (code == null) return null;
            if (code == 0) return true;
            why = ReasonOf(output);
            return false;
        }

        /// <summary>"1.19.25" from the engine's -v line; "" when it can't be read.</summary>
        public static string VersionOf(string exePath)
        {
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath)) return "";
            if (Run(exePath, "-v", 10000, out string output) == null) return "";
            var m = Regex.Match(output, @"\bv?(\d+\.\d+(?:\.\d+)*)");
            return m.Success ? m.Groups[1].Value : "";
        }

        // Exit code, or null when the process could not start or did not end in time.
        private static int? Run(string exe, string args, int timeoutMs, out string output)
        {
            output = "";
            try
            {
                var psi = new ProcessStartInfo(exe, args)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    WorkingDirectory = Path.GetDirectoryName(exe) ?? ""
                };
                using (var p = Process.Start(psi))
                {
                    if (p == null) return null;
                    var err = p.StandardError.ReadToEndAsync();
                    var outText = p.StandardOutput.ReadToEndAsync();
                    if (!p.WaitForExit(timeoutMs))
                    {
                        try { p.Kill(); } catch { }
                        return null;
                    }
                    output = outText.Result + err.Result;
                    return p.ExitCode;
                }
            }
            catch { return null; }
        }

        // The engine prints the reason as a log line (level=error msg="…") and then a closing
        // "… test failed" line: the message of the last msg= line, else the last line.
        private static string ReasonOf(string output)
        {
            var lines = (output ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                var m = Regex.Match(lines[i], "msg=\"(.*)\"");
                if (m.Success) return m.Groups[1].Value;
            }
            return lines.Length > 0 ? lines[lines.Length - 1].Trim() : "";
        }

        // Trailing backslashes are doubled so they don't escape the closing quote.
        private static string Quote(string value)
        {
            string v = value ?? "";
            int trailing = 0;
            while (trailing < v.Length && v[v.Length - 1 - trailing] == '\\') trailing++;
            return "\"" + v + new string('\\', trailing) + "\"";
        }
    }
}
