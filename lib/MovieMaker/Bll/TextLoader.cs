using System.IO;
using System.Linq;
using MovieMaker.Common.Utls;
using MovieMaker.Infrastructure.Interfaces;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Models;

namespace MovieMaker.Bll.Services
{
    /// <summary>
    /// Loads text materials: a text-template folder holds the effect page (.html) and its
    /// thumbnail (.png); the folder above it names the kind of text.
    /// </summary>
    public class TextLoader
    {
        private readonly ILog m_logger;
        private readonly IFileOpration m_fileOpration;

        public TextLoader(ILog logger, IFileOpration fileOpration)
        {
            m_logger = logger;
            m_fileOpration = fileOpration;
        }

        /// <summary>
        /// The text material of the folder; null when it holds no page.
        /// </summary>
        public MaterialModel LoadSingleMaterial(string folder)
        {
            if (!Directory.Exists(folder))
            {
                m_logger?.Log(LogType.Warn, "text folder [" + folder + "] not found");
                return null;
            }
            string html = Directory.GetFiles(folder, "*.html").FirstOrDefault(f => !f.EndsWith("_customize.html"));
            if (html == null)
            {
                return null;
            }
            string name = Path.GetFileName(folder);
            string thumb = Path.ChangeExtension(html, ".png");
            return new MaterialModel
            {
                ID = MD5Utl.GetMD5String(html),
                FileName = Path.GetFileName(html),
                DisplayName = name,
                FileFormat = ".html",
                FileSize = new FileInfo(html).Length,
                _Type = MaterialType.Text,
                TextType = Path.GetFileName(Path.GetDirectoryName(folder)),
                EffectName = name,
                IsSystem = true,
                PreviewPath = html,
                SourceFileAddress = html,
                MaterialPath = folder,
                ThumImagePath = File.Exists(thumb) ? thumb : null
            };
        }
    }
}
