/*
 * Starts an uninstall from the folder holding this executable: it runs a launcher with an
 * uninstall argument, or a batch script under Data if no launcher is found, swallowing any
 * exception.
 */
using System;
using System.Diagnostics;
using System.IO;

internal static class UninstallLauncher
{
    [STAThread]
    private static void Main()
    {
        try
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            string launcher = Path.Combine(root, "Mihomo Launcher.exe");
            // The spaced file name is tried first; the unspaced one only when it is absent.
            if (!File.Exists(launcher))
            {
                launcher = Path.Combine(root, "MihomoLauncher.exe");
            }
            // Neither name exists, so the script runs and Main returns.
            if (!File.Exists(launcher))
            {
                string shell = Path.Combine(root, "Data", "uninstall.bat");
                var shellStart = new ProcessStartInfo(shell);
                shellStart.UseShellExecute = true;
                shellStart.WorkingDirectory = root;
                Process.Start(shellStart);
                return;
            }

            var start = new ProcessStartInfo(launcher);
            start.UseShellExecute = true;
            start.Arguments = "--uninstall";
            start.WorkingDirectory = root;
            Process.Start(start);
        }
        catch
        {
        }
    }
}
