/*
 * Names the processes and services that hold a file open, using the Windows Restart Manager API.
 * Describe calls Holders and joins its distinct labels with commas; any exception becomes an empty
 * string. Holders opens a session and registers the single path. It calls RmGetList once to learn
 * the needed count and again with an array of that size, then ends the session in finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace MihomoLauncher.Services
{
    // === Диспетчер перезапуска («Restart Manager») — чтобы перечислить замки
    //     на замененных файлах: «занят сервисом «X» (и N процессами)», а не сухое
    //     «другой процесс». Молчание при провале — обновление и без этого шло,
    //     объяснение там только желательно ===
    public static class FileHolders
    {
        /// <summary>
        /// Session key length in characters; the builder gets one more slot for the terminator.
        /// </summary>
        private const int CchRmSessionKey = 32;
        /// <summary>
        /// Win32 ERROR_MORE_DATA, which the first RmGetList call returns when holders exist but no
        /// array was passed.
        /// </summary>
        private const int ErrorMoreData = 234;

        // === Что занято файлом, человеческим языком: «сервисом «X» (name.exe)».
        //     Не получилось — пустая строка; диагностика не должна
        //     орудием падать в обновлении ===
        public static string Describe(string path)
        {
            try
            {
                // Labels are compared ignoring case, so several processes of one service give a
                // single entry.
                return string.Join(", ", Holders(path).Distinct(StringComparer.OrdinalIgnoreCase));
            }
            catch { return ""; }
        }

        // === Держатели замка: «сервисом «X» (name.exe)», имя приложения —
        //     или имя процесса, если описания нет ===
        private static List<string> Holders(string path)
        {
            var result = new List<string>();
            uint handle;
            var key = new StringBuilder(CchRmSessionKey + 1);
            // If no session can be opened, the result is an empty list; nothing was created, so
            // nothing needs ending.
            if (RmStartSession(out handle, 0, key) != 0) return result;
            try
            {
                if (RmRegisterResources(handle, 1, new[] { path }, 0, null, 0, null) != 0)
                    return result;
                uint needed = 0;
                uint count = 0;
                uint reasons = 0;
                var err = RmGetList(handle, out needed, ref count, null, ref reasons);
                // Any other result, including success with zero needed, means there is nothing to
                // report.
                if (err != ErrorMoreData || needed == 0) return result;

                var apps = new RmProcessInfo[needed];
                // On input count is the array capacity, on output the number filled. If more
                // holders appear between the two calls, the second call fails and an empty list is
                // returned.
                count = needed;
                if (RmGetList(handle, out needed, ref count, apps, ref reasons) != 0)
                    return result;

                for (int i = 0; i < count; i++)
                {
                    string app = (apps[i].strAppName ?? "").Trim();
                    string svc = (apps[i].strServiceShortName ?? "").Trim();
                    string exe = "";
                    try
                    {
                        // The process name comes from the live process; if it has already exited,
                        // exe stays empty.
                        using (var p = Process.GetProcessById(apps[i].Process.dwProcessId))
                            exe = p.ProcessName + ".exe";
                    }
                    catch { /* процесс уже мог исчезнуть */ }
                    // A service name comes first, then the application name, then the exe name. An
                    // application "Editor" held by x.exe becomes "Editor (x.exe)", and a label
                    // equal to the exe name gets no suffix.
                    string label = svc.Length > 0
                        ? Loc.T("Upd_HolderService", svc)
                        : app.Length > 0 ? app : exe;
                    if (exe.Length > 0 && !label.Equals(exe, StringComparison.OrdinalIgnoreCase))
                        label = label + " (" + exe + ")";
                    if (label.Length > 0) result.Add(label);
                }
            }
            finally { RmEndSession(handle); }
            return result;
        }

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags,
            StringBuilder strSessionKey);
        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint pSessionHandle);
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles,
            string[] rgsFilenames, uint nApplications, RmUniqueProcess[] rgApplications,
            uint nServices, string[] rgsServiceNames);
        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded,
            ref uint pnProcInfo, [In, Out] RmProcessInfo[] rgAffectedApps, ref uint lpdwRebootReasons);

        /// <summary>
        /// A process id together with its start time, as Restart Manager uses to identify a
        /// process.
        /// </summary>
        private struct RmUniqueProcess
        {
            public int dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        /// <summary>
        /// Sequential Unicode layout that must match RM_PROCESS_INFO; the names are fixed inline
        /// buffers of 256 and 64 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RmProcessInfo
        {
            public RmUniqueProcess Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string strAppName;       // CCH_RM_MAX_APP_NAME + 1
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string strServiceShortName; // CCH_RM_MAX_SVC_NAME + 1
            public int ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bRestartable;
        }
    }
}
