using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MihomoLauncher.Services
{
    /// <summary>
    /// Значки плиток: файл значка правила (абсолютный путь или относительно папки программы),
    /// иначе скачанный значок сайта или значок exe программы.
    /// </summary>
    public static class IconLoader
    {
        /// <summary>
        /// The image at path (relative paths under baseDir, default the install root, then among the
        /// bundled icons); of an .ico, the frame closest above size. null when it can't be read.
        /// </summary>
        public static ImageSource Load(string path, string baseDir, int size)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                string p = path.Trim();
                if (!Path.IsPathRooted(p))
                {
                    string local = Path.Combine(baseDir ?? VersionInfo.InstallRoot, p.Replace('/', Path.DirectorySeparatorChar));
                    p = File.Exists(local) ? local : IconBundle.ResolveBundled(p);
                }
                if (p == null || !File.Exists(p)) return null;
                var decoder = BitmapDecoder.Create(new Uri(p), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                var frames = decoder.Frames.OrderBy(f => f.PixelWidth).ToList();
                BitmapSource frame = frames.FirstOrDefault(f => f.PixelWidth >= size) ?? frames.LastOrDefault();
                frame?.Freeze();
                return frame;
            }
            catch { return null; }
        }

        /// <summary>The rule's downloaded site icon, else its first program's own icon; null when neither exists.</summary>
        public static ImageSource Fallback(AppEntry entry)
        {
            var site = Load(IconFetcher.SiteIconPath(IconFetcher.SiteHostFor(entry)), null, 32);
            if (site != null) return site;
            var prog = entry?.Programs?.FirstOrDefault(p => p != null && !string.IsNullOrWhiteSpace(p.Path) && File.Exists(p.Path.Trim()));
            if (prog == null) return null;
            try
            {
                using (var icon = System.Drawing.Icon.ExtractAssociatedIcon(prog.Path.Trim()))
                {
                    if (icon == null) return null;
                    var img = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    img.Freeze();
                    return img;
                }
            }
            catch { return null; }
        }

        /// <summary>A bitmap under 32 px looks blurred on a tile; drawings are always sharp.</summary>
        public static bool IsSharp(ImageSource source) => source is not BitmapSource b || b.PixelWidth >= 32;
    }
}
