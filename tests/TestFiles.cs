/*
 * Provides per-test scratch files and a log sink. TestFiles creates a unique temporary folder,
 * writes text or blank PNG files into it and deletes it on dispose. ListLog records each log call
 * as one line for the assertions to inspect.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;

namespace MovieMaker.TemplateModule.Tests
{
    /// <summary>
    /// A fresh temporary folder and the files the tests need in it.
    /// </summary>
    internal sealed class TestFiles : IDisposable
    {
        public TestFiles()
        {
            // The GUID in N format has no hyphens and keeps instances from sharing a folder.
            Folder = Path.Combine(Path.GetTempPath(), "mmtests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
        }

        public string Folder { get; }

        public string Write(string name, string text)
        {
            string path = Path.Combine(Folder, name);
            // Creating the parent folder first lets names such as effects/page.html include
            // subfolders.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public string Png(string name, int width = 32, int height = 18)
        {
            string path = Path.Combine(Folder, name);
            // The bitmap is blank and 32 by 18 pixels unless other sizes are passed.
            using (var image = new Bitmap(width, height))
            {
                image.Save(path, ImageFormat.Png);
            }
            return path;
        }

        public void Dispose()
        {
            try
            {
                // An IOException while deleting is swallowed, so cleanup does not fail the test.
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Keeps what is logged, for the assertions.
    /// </summary>
    internal sealed class ListLog : ILog
    {
        public System.Collections.Generic.List<string> Lines { get; } = new System.Collections.Generic.List<string>();

        public void Log(LogType type, string message, Exception ex = null)
        {
            // Locking lets Log be called from several threads without corrupting the list.
            lock (Lines)
            {
                Lines.Add(type + " " + message);
            }
        }
    }
}
