using System;
using System.Configuration;
using System.IO;

namespace MovieMaker.Common.Utls
{
    /// <summary>
    /// The program's folders: the installation under AppPath, and one cache root that the
    /// CacheRoot setting can move. Each cache folder is created when it is first asked for.
    /// </summary>
    public static class PathUtils
    {
        public static string AppPath => AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

        public static string ConfigAppPath => Path.Combine(AppPath, "Configs");

        public static string ImagesAppPath => Path.Combine(ConfigAppPath, "images");

        /// <summary>
        /// The templates that ship with the program; the TemplatesFolder setting can move it.
        /// </summary>
        public static string TemplatesPath => Setting("TemplatesFolder", Path.Combine(ConfigAppPath, "Templates"));

        /// <summary>
        /// The cache root; it ends with a separator, since callers append relative paths to it.
        /// </summary>
        public static string CachePath
        {
            get
            {
                string root = Setting("CacheRoot", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MovieMaker"));
                Directory.CreateDirectory(root);
                return root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            }
        }

        public static string LocalConfigsPath => CacheFolder("Configs");

        public static string TempFilesCachPath => CacheFolder("Temp");

        public static string ThumbCachePath => CacheFolder("Thumbs");

        public static string ProjectTempCachPath => CacheFolder("ProjectTemp");

        public static string RecentProjectsCachePath => CacheFolder("RecentProjects");

        /// <summary>
        /// The templates' placeholder media, beside the program, where ReplaceMaterialModel reads them.
        /// </summary>
        public static string TplMaterialCachPath
        {
            get
            {
                string folder = Path.Combine(ConfigAppPath, "TplMaterial");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        private static string CacheFolder(string name)
        {
            string folder = Path.Combine(CachePath, name);
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string Setting(string key, string fallback)
        {
            string value = ConfigurationManager.AppSettings[key];
            if (string.IsNullOrWhiteSpace(value))
            {
                return fallback;
            }
            return Environment.ExpandEnvironmentVariables(Path.IsPathRooted(value) ? value : Path.Combine(AppPath, value));
        }
    }
}
