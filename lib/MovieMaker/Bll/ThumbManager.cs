using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using MovieMaker.Common.Utls;
using MovieMaker.Infrastructure.Interfaces;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;

namespace MovieMaker.Bll.Services
{
    /// <summary>
    /// Writes image copies under the thumbnail cache.
    /// </summary>
    public class ThumbManager : IThumb
    {
        private readonly ILog m_logger;
        private readonly string m_cachePath;

        public ThumbManager(ILog logger, string cachePath)
        {
            m_logger = logger;
            m_cachePath = cachePath;
        }

        /// <summary>
        /// Thumbnails go to this subfolder of the thumbnail cache.
        /// </summary>
        public ThumbManager(string subFolder) : this(null, Path.Combine(PathUtils.ThumbCachePath, subFolder))
        {
        }

        /// <summary>
        /// Writes the image as a copy in the format and returns its path, or "" on failure.
        /// </summary>
        public string GetThumbTem(string file, ImageFormat format)
        {
            try
            {
                Directory.CreateDirectory(m_cachePath);
                string target = Path.Combine(m_cachePath, MD5Utl.GetMD5String(file + DateTime.Now.Ticks) + "." + format.ToString().ToLowerInvariant());
                using (var image = Image.FromFile(file))
                {
                    image.Save(target, format);
                }
                return target;
            }
            catch (Exception ex)
            {
                m_logger?.Log(LogType.Error, "thumbnail of [" + file + "] fail", ex);
                return "";
            }
        }
    }
}
