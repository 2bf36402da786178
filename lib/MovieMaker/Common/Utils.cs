using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;

namespace MovieMaker.Common.Utls
{
    public static class MD5Utl
    {
        /// <summary>
        /// The MD5 of the text's UTF-8 bytes as 32 lower-case hex digits.
        /// </summary>
        public static string GetMD5String(string text)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
                var sb = new StringBuilder();
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }

    public static class FileSystem
    {
        /// <summary>
        /// Copies a folder with its subfolders, overwriting files that exist.
        /// </summary>
        public static void CopyFolder(string from, string to, ILog logger)
        {
            try
            {
                Directory.CreateDirectory(to);
                foreach (string file in Directory.GetFiles(from))
                {
                    File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
                }
                foreach (string dir in Directory.GetDirectories(from))
                {
                    CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)), logger);
                }
            }
            catch (Exception ex)
            {
                logger?.Log(LogType.Error, "copy folder [" + from + "] to [" + to + "] fail", ex);
            }
        }

        public static FileInfo GetFileInfo(string path)
        {
            return File.Exists(path) ? new FileInfo(path) : null;
        }
    }

    public static class SystemWebBrowserUtil
    {
        /// <summary>
        /// Opens the URL in the user's browser.
        /// </summary>
        public static void Open(string url)
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }

    public static class ImageSourceUtil
    {
        /// <summary>
        /// Loads an image fully, so the file stays free; null when it can't be read.
        /// </summary>
        public static ImageSource GetImageSource(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            var image = new BitmapImage();
            using (var stream = File.OpenRead(path))
            {
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
            }
            image.Freeze();
            return image;
        }
    }

    public static class ScreenUtil
    {
        /// <summary>
        /// Size of the screen that shows the window, or its working area, in pixels.
        /// </summary>
        public static System.Drawing.Size GetCurrentScreenSize(Window window, bool workingArea)
        {
            var screen = window == null
                ? System.Windows.Forms.Screen.PrimaryScreen
                : System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(window).Handle);
            return workingArea ? screen.WorkingArea.Size : screen.Bounds.Size;
        }

        /// <summary>
        /// The largest screen's size, for full-screen playback.
        /// </summary>
        public static System.Drawing.Size GetScreenMaxBound(ILog logger)
        {
            var size = System.Drawing.Size.Empty;
            foreach (var screen in System.Windows.Forms.Screen.AllScreens)
            {
                if (screen.Bounds.Width * screen.Bounds.Height > size.Width * size.Height)
                {
                    size = screen.Bounds.Size;
                }
            }
            logger?.Log(LogType.Info, "screen max bound " + size);
            return size;
        }
    }
}
