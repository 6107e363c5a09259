using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace MihomoLauncher.Services
{
    public class StoreApp
    {
        public string Name { get; set; } = "";
        /// <summary>PackageFamilyName!AppId — what explorer starts the app by.</summary>
        public string Aumid { get; set; } = "";
        /// <summary>The app's exe inside its package folder; "" when the manifest names none.</summary>
        public string Exe { get; set; } = "";
        public string Family { get; set; } = "";
    }

    /// <summary>
    /// Приложения Microsoft Store, которые видны в меню «Пуск» (PowerShell: Get-StartApps,
    /// Get-AppxPackage и манифест пакета).
    /// </summary>
    public static class StoreApps
    {
        private const string Script =
            "$ErrorActionPreference='SilentlyContinue';" +
            "$start=@{};Get-StartApps|ForEach-Object{$start[$_.AppID]=$_.Name};" +
            "$out=@(Get-AppxPackage|Where-Object{-not $_.IsFramework}|ForEach-Object{$p=$_;$m=Get-AppxPackageManifest $p;" +
            "foreach($a in @($m.Package.Applications.Application)){if(-not $a){continue};$id=$p.PackageFamilyName+'!'+$a.Id;" +
            "if(-not $start.ContainsKey($id)){continue};" +
            "[pscustomobject]@{Name=$start[$id];Aumid=$id;Family=$p.PackageFamilyName;" +
            "Exe=$(if($a.Executable){Join-Path $p.InstallLocation $a.Executable}else{''})}}});" +
            "ConvertTo-Json -InputObject $out -Compress";

        public static List<StoreApp> Query()
        {
            var list = new List<StoreApp>();
            var psi = new ProcessStartInfo("powershell.exe",
                "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(Script)))
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8
            };
            string json;
            using (var p = Process.Start(psi))
            {
                json = p.StandardOutput.ReadToEnd();
                p.WaitForExit(60000);
            }
            if (string.IsNullOrWhiteSpace(json)) return list;
            foreach (var o in TorvelioApi.ParseJson(json) as List<object> ?? new List<object>())
            {
                var app = new StoreApp
                {
                    Name = TorvelioApi.Str(o, "Name"), Aumid = TorvelioApi.Str(o, "Aumid"),
                    Family = TorvelioApi.Str(o, "Family"), Exe = TorvelioApi.Str(o, "Exe"),
                };
                if (app.Aumid.Length > 0) list.Add(app);
            }
            return list;
        }

        /// <summary>
        /// The package family of an exe under ...\WindowsApps\&lt;Name_Version_Arch_Resource_Publisher&gt;\…:
        /// "Name_Publisher"; "" for any other path.
        /// </summary>
        public static string FamilyFromPath(string path)
        {
            var parts = (path ?? "").Split('\\', '/');
            int i = Array.FindIndex(parts, s => s.Equals("WindowsApps", StringComparison.OrdinalIgnoreCase));
            if (i < 0 || i + 1 >= parts.Length) return "";
            var f = parts[i + 1].Split('_');
            return f.Length >= 5 ? f[0] + "_" + f[f.Length - 1] : "";
        }
    }
}
