/*
 * Copies the icon files compiled into the application's WPF resources out to a folder under local
 * application data, then maps resource paths to those copies. EnumerateBundled lists resource keys
 * under ico/, and EnsureExtracted writes each one once, named by file name alone. ResolveBundled
 * uses the same file-name rule to find the copy. Because folders are flattened, two icons with the
 * same file name share one copy, and the first one written stays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Windows;

namespace MihomoLauncher.Services
{
    public static class IconBundle
    {
        public static readonly string BundledDir = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "MihomoLauncher", "bundled-icons");

        /// <summary>Extract icons from the app's WPF resources to disk once.</summary>
        public static void EnsureExtracted()
        {
            try
            {
                foreach (string rel in EnumerateBundled())
                {
                    string fileName = Path.GetFileName(rel.Replace('\\', '/'));
                    if (string.IsNullOrEmpty(fileName)) continue;
                    string dest = Path.Combine(BundledDir, fileName);
                    // An existing copy is never overwritten, so a changed resource with the same
                    // name keeps the older file on disk.
                    if (File.Exists(dest)) continue;

                    Directory.CreateDirectory(BundledDir);
                    var uri = new Uri("pack://application:,,,/" + rel, UriKind.Absolute);
                    System.Windows.Resources.StreamResourceInfo info;
                    // A resource that cannot be opened is skipped and the loop moves on to the
                    // next key.
                    try { info = System.Windows.Application.GetResourceStream(uri); } catch { continue; }
                    if (info == null) continue;
                    using (var src = info.Stream)
                    using (var dst = File.Create(dest))
                    {
                        src.CopyTo(dst);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Map a relative URL pack path (e.g. "ico/foo.png") to an absolute disk path if exists.
        /// </summary>
        public static string ResolveBundled(string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath)) return null;
            // Only the file name is used, matching how EnsureExtracted names copies; null means no
            // copy exists yet.
            string name = Path.GetFileName(relativePath.Replace('\\', '/'));
            if (string.IsNullOrEmpty(name)) return null;
            string p = Path.Combine(BundledDir, name);
            return File.Exists(p) ? p : null;
        }

        private static IEnumerable<string> EnumerateBundled()
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            // The WPF build places resources in a stream named after the assembly with the
            // .g.resources suffix.
            string resName = asm.GetName().Name + ".g.resources";
            System.IO.Stream stream;
            try { stream = asm.GetManifestResourceStream(resName); } catch { yield break; }
            if (stream == null) yield break;
            // The stream and reader are disposed when enumeration finishes or the caller stops
            // early.
            using (stream)
            using (var reader = new ResourceReader(stream))
            {
                foreach (System.Collections.DictionaryEntry kv in reader)
                {
                    string key = kv.Key as string;
                    if (string.IsNullOrEmpty(key)) continue;
                    if (key.StartsWith("ico/", StringComparison.OrdinalIgnoreCase)
                        || key.StartsWith("ico\\", StringComparison.OrdinalIgnoreCase))
                    {
                        yield return key;
                    }
                }
            }
        }
    }
}
