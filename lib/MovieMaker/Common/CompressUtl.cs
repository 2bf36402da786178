using System;
using System.IO;
using System.IO.Compression;

namespace MovieMaker.Common.Utls
{
    /// <summary>
    /// Zip archives; .mmm and .tpl projects are such archives.
    /// </summary>
    public static class CompressUtl
    {
        /// <summary>
        /// Puts the files, by file name, into a new archive.
        /// </summary>
        public static bool CompressMulti(string[] files, string archive)
        {
            try
            {
                if (File.Exists(archive))
                {
                    File.Delete(archive);
                }
                using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
                {
                    foreach (string file in files)
                    {
                        zip.CreateEntryFromFile(file, Path.GetFileName(file));
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Unpacks an archive into the folder, overwriting files that exist.
        /// </summary>
        public static bool DeCompressMulti(string archive, string targetDir, out Exception exception)
        {
            exception = null;
            try
            {
                Directory.CreateDirectory(targetDir);
                using (var zip = ZipFile.OpenRead(archive))
                {
                    foreach (var entry in zip.Entries)
                    {
                        string path = Path.Combine(targetDir, entry.FullName);
                        if (entry.FullName.EndsWith("/"))
                        {
                            Directory.CreateDirectory(path);
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        entry.ExtractToFile(path, true);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                return false;
            }
        }

        /// <summary>
        /// Unpacks a whole folder out of an archive.
        /// </summary>
        public static bool DeCompressDirectory(string archive, string targetDir)
        {
            return DeCompressMulti(archive, targetDir, out _);
        }
    }
}
