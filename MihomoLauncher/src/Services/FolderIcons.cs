/*
 * Gives the launcher's root folder and its Data and DataUser subfolders custom Explorer icons by
 * writing a desktop.ini into each, then removes a fixed list of help and uninstall files from the
 * root. For each folder that exists, TrySetFolderIcon brings the ini text, its Hidden and System
 * attributes and the folder's ReadOnly flag to the wanted state. It logs and calls NotifyShell
 * only when one of those had to change, so Explorer refreshes. Errors inside each step are caught
 * and logged or ignored, so Apply can be rerun at any time.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace MihomoLauncher.Services
{
    /// <summary>
    /// Кастомные иконки папок (desktop.ini) в корне лаунчера.
    /// </summary>
    public static class FolderIcons
    {
        private const int SHCNE_UPDATEDIR = 0x1000;
        private const int SHCNE_UPDATEITEM = 0x2000;
        private const uint SHCNF_PATHW = 0x0005;
        private const uint SHCNF_FLUSHNOWAIT = 0x2000;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern void SHChangeNotify(int eventId, uint flags,
            [MarshalAs(UnmanagedType.LPWStr)] string item1, IntPtr item2);

        public static void Apply(string installRoot = null)
        {
            // Trailing backslashes are stripped so "C:\App\" and "C:\App" build the same child
            // paths.
            string root = (installRoot ?? VersionInfo.InstallRoot).TrimEnd('\\');
            string dataDir = Path.Combine(root, "Data");
            string userDataDir = Path.Combine(root, "DataUser");

            TrySetFolderIcon(dataDir, "data.ico");
            // IconResource paths are relative to the folder holding the desktop.ini, so DataUser
            // reaches the sibling Data folder through ".." and the root reaches down into Data.
            TrySetFolderIcon(userDataDir, "..\\Data\\user_data.ico");
            TrySetFolderIcon(root, "Data\\fox.ico");

            // help.* и uninstall.* из корня убираем.
            foreach (var name in new[] { "help.exe", "help.lnk", "uninstall.lnk", "help.bat", "uninstall.bat" })
                TryDelete(Path.Combine(root, name));
        }

        private static void TrySetFolderIcon(string folder, string iconResource)
        {
            try
            {
                if (!Directory.Exists(folder)) return;
                string ini = Path.Combine(folder, "desktop.ini");
                string content =
                    "[.ShellClassInfo]\r\nIconResource=" + iconResource + ",0\r\n" +
                    "[ViewState]\r\nMode=\r\nVid=\r\nFolderType=Generic\r\n";

                bool changed = false;
                string existing = null;
                // A read failure leaves existing null, which counts as different and forces a
                // rewrite.
                try { if (File.Exists(ini)) existing = File.ReadAllText(ini); } catch { }
                if (existing != content)
                {
                    // The Hidden and System bits are cleared first because overwriting a hidden
                    // file fails with an access error.
                    if (File.Exists(ini)) File.SetAttributes(ini, FileAttributes.Normal);
                    File.WriteAllText(ini, content);
                    changed = true;
                }
                FileAttributes attrs = File.GetAttributes(ini);
                if ((attrs & (FileAttributes.Hidden | FileAttributes.System)) !=
                    (FileAttributes.Hidden | FileAttributes.System))
                {
                    // This sets exactly Hidden and System, so any other attribute the file
                    // carried, such as Archive, is dropped.
                    File.SetAttributes(ini, FileAttributes.Hidden | FileAttributes.System);
                    changed = true;
                }
                var dir = new DirectoryInfo(folder);
                // Explorer reads desktop.ini only for a folder marked ReadOnly or System, so this
                // bit is what makes the icon appear.
                if ((dir.Attributes & FileAttributes.ReadOnly) == 0)
                {
                    dir.Attributes |= FileAttributes.ReadOnly;
                    changed = true;
                }

                // Skipping the log and shell notification when nothing changed keeps repeated
                // calls quiet.
                if (changed)
                {
                    Log.Info("Иконка папки восстановлена: " + folder);
                    NotifyShell(folder);
                }
            }
            catch (Exception ex) { try { Log.Error("FolderIcons.icon", ex); } catch { } }
        }

        private static void NotifyShell(string folder)
        {
            try
            {
                SHChangeNotify(SHCNE_UPDATEITEM, SHCNF_PATHW | SHCNF_FLUSHNOWAIT, folder, IntPtr.Zero);
                SHChangeNotify(SHCNE_UPDATEDIR, SHCNF_PATHW | SHCNF_FLUSHNOWAIT, folder, IntPtr.Zero);
                // Родительский каталог тоже просим перечитать — иначе проводник не сразу
                // подхватывает атрибут «папка со своей иконкой» у самой папки.
                string parent = Path.GetDirectoryName(folder.TrimEnd('\\'));
                // A drive root has no parent, so only the folder itself is refreshed in that case.
                if (!string.IsNullOrEmpty(parent))
                    SHChangeNotify(SHCNE_UPDATEDIR, SHCNF_PATHW | SHCNF_FLUSHNOWAIT, parent, IntPtr.Zero);
            }
            catch { }
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
