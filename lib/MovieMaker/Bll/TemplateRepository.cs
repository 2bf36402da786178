/*
 * Builds the template list from two sources: every descriptor found by walking the templates
 * folder, then the catalog file of downloadable templates, appended after the local ones.
 * ConvertModelFromXml turns one descriptor into a TemplateModel, with paths resolved against the
 * descriptor's folder. LoadDnldTpl uses it to copy the file fields of an unpacked download onto a
 * catalog model. The catalog is read lazily, only when GetAllTpls enumerates it. An unreadable
 * descriptor or catalog is logged and skipped instead of failing the whole list.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using MovieMaker.Bll.Interfaces;
using MovieMaker.Common.Utls;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Models.Model.ResourceUpdateModels;
using MovieMaker.Models.Model.Templates;

namespace MovieMaker.Bll.Services
{
    /// <summary>
    /// Templates on disk: a folder &lt;name&gt; holding &lt;name&gt;.xml and the files it names,
    /// under the templates folder (grouped by the folder above it) or, once downloaded, under the
    /// cache's ElementsDirectory. The catalog file in the templates folder lists the templates
    /// that can be downloaded.
    /// </summary>
    public class TemplateRepository : ITemplateRepository
    {
        public const string CatalogFileName = "catalog.xml";

        private readonly ILog m_logger;
        private readonly string m_templatesPath;

        public TemplateRepository(ILog logger) : this(logger, PathUtils.TemplatesPath)
        {
        }

        public TemplateRepository(ILog logger, string templatesPath)
        {
            m_logger = logger;
            m_templatesPath = templatesPath;
        }

        /// <summary>
        /// Downloaded templates are unpacked under this root, each one in the folder given by its
        /// catalog entry's RelativePath.
        /// </summary>
        public static string ElementsDirectory => Path.Combine(PathUtils.CachePath, "ElementsDirectory");

        public List<TemplateModel> GetAllTpls()
        {
            var result = new List<TemplateModel>();
            if (Directory.Exists(m_templatesPath))
            {
                // Folders at every depth are scanned, but only those holding an xml named after
                // the folder itself count, e.g. Beach\Beach.xml.
                foreach (string dir in Directory.GetDirectories(m_templatesPath, "*", SearchOption.AllDirectories))
                {
                    string xml = Path.Combine(dir, Path.GetFileName(dir) + ".xml");
                    if (!File.Exists(xml))
                    {
                        continue;
                    }
                    var model = ConvertModelFromXml(xml);
                    if (model == null)
                    {
                        continue;
                    }
                    string parent = Path.GetDirectoryName(dir);
                    // A template directly in the templates folder gets "Other"; otherwise it gets
                    // the name of the folder above it, so templates\Travel\Beach gives "Travel".
                    // Full paths without a trailing separator are compared case-insensitively, so
                    // the check holds however the path was written.
                    model.TpCatelog = string.Equals(Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(m_templatesPath).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
                        ? "Other"
                        : Path.GetFileName(parent);
                    result.Add(model);
                }
            }
            result.AddRange(ReadCatalog());
            return result;
        }

        /// <summary>
        /// Fills a downloaded template's files and stages from the folder it was unpacked to.
        /// </summary>
        public void LoadDnldTpl(TemplateModel model)
        {
            // Needs model.ElementModel to be set, as it is on catalog models. A missing folder or
            // descriptor only logs a warning and leaves the model unchanged.
            string xml = FindXml(Path.Combine(ElementsDirectory, model.ElementModel.RelativePath));
            var loaded = xml == null ? null : ConvertModelFromXml(xml);
            if (loaded == null)
            {
                m_logger?.Log(LogType.Warn, "downloaded template [" + model.Name + "] not found");
                return;
            }
            // Only file and stage fields are copied; the name, category, Enable and catalog entry
            // stay as the catalog gave them.
            model.BinFile = loaded.BinFile;
            model.ProjectFile = loaded.ProjectFile;
            model.CppProjectFile = loaded.CppProjectFile;
            model.BgMusic = loaded.BgMusic;
            model.Image = loaded.Image;
            model.URL = loaded.URL;
            model.Stages = loaded.Stages;
            model.IsDownload = true;
        }

        /// <summary>
        /// Reads one template descriptor, with the paths of its files made absolute; null when it
        /// can't be read.
        /// </summary>
        public TemplateModel ConvertModelFromXml(string xmlFile)
        {
            try
            {
                var entity = TemplateXmlEntity.Load(xmlFile);
                string dir = Path.GetDirectoryName(Path.GetFullPath(xmlFile));
                foreach (var clip in entity.Stages.SelectMany(s => s.Clips))
                {
                    // Clip pages are rewritten in place on the loaded entity, whose stages are
                    // then handed on to the model.
                    clip.Html = Absolute(dir, clip.Html);
                }
                // A preview.html next to the descriptor is used as the URL when it exists;
                // otherwise the image path serves as the preview.
                string preview = Path.Combine(dir, "preview.html");
                return new TemplateModel
                {
                    Name = entity.Name,
                    BinFile = Path.GetFullPath(xmlFile),
                    ProjectFile = Absolute(dir, entity.CsharpFile),
                    CppProjectFile = Absolute(dir, entity.CppFile),
                    BgMusic = Absolute(dir, entity.BgMusic),
                    Image = Absolute(dir, entity.Image),
                    URL = File.Exists(preview) ? preview : Absolute(dir, entity.Image),
                    Stages = entity.Stages,
                    IsDownload = true
                };
            }
            catch (Exception ex)
            {
                m_logger?.Log(LogType.Error, "read template [" + xmlFile + "] fail", ex);
                return null;
            }
        }

        /// <summary>
        /// The catalog's templates: the ones already unpacked are loaded, the others wait for a
        /// download. Relative download and preview URLs are taken from the TemplateServer setting.
        /// </summary>
        private IEnumerable<TemplateModel> ReadCatalog()
        {
            string catalog = Path.Combine(m_templatesPath, CatalogFileName);
            if (!File.Exists(catalog))
            {
                yield break;
            }
            List<ClientCategoryFile> entries;
            try
            {
                using (var stream = File.OpenRead(catalog))
                {
                    // The catalog is a list of ClientCategoryFile under a root element named
                    // Catalog.
                    entries = (List<ClientCategoryFile>)new XmlSerializer(typeof(List<ClientCategoryFile>), new XmlRootAttribute("Catalog")).Deserialize(stream);
                }
            }
            catch (Exception ex)
            {
                m_logger?.Log(LogType.Error, "read catalog [" + catalog + "] fail", ex);
                yield break;
            }
            string server = ConfigurationManager.AppSettings["TemplateServer"];
            // Compared with each entry's MinVersion to set Enable: an entry with no MinVersion is
            // enabled, and one needing 2.1 is disabled on an application of version 2.0.
            Version appVersion = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
            foreach (var entry in entries)
            {
                entry.DownloadUrl = FromServer(server, entry.DownloadUrl);
                entry.PreviewUrl = FromServer(server, entry.PreviewUrl);
                if (string.IsNullOrEmpty(entry.ElemStorePath))
                {
                    // Without a stored path, the download goes to <RelativePath>.zip in the temp
                    // files cache.
                    entry.ElemStorePath = Path.Combine(PathUtils.TempFilesCachPath, entry.RelativePath + ".zip");
                }
                var model = new TemplateModel
                {
                    Name = entry.Title,
                    TpCatelog = entry.Catelog,
                    Image = Absolute(m_templatesPath, entry.Image),
                    URL = entry.PreviewUrl,
                    IsNewTp = true,
                    Enable = string.IsNullOrEmpty(entry.MinVersion) || appVersion >= new Version(entry.MinVersion),
                    ElementModel = entry
                };
                // An entry already unpacked under ElementsDirectory is marked downloaded and
                // filled in at once.
                if (FindXml(Path.Combine(ElementsDirectory, entry.RelativePath)) != null)
                {
                    entry.IsDownloaded = true;
                    LoadDnldTpl(model);
                }
                yield return model;
            }
        }

        /// <summary>
        /// Takes a relative catalog URL from the template server's address.
        /// </summary>
        private static string FromServer(string server, string url)
        {
            // Absolute URLs, empty values and a missing TemplateServer setting all pass through
            // unchanged.
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(server) || Uri.IsWellFormedUriString(url, UriKind.Absolute))
            {
                return url;
            }
            // Uses standard relative resolution, so a server address without a trailing '/' loses
            // its last path segment.
            return new Uri(new Uri(server), url).ToString();
        }

        private static string FindXml(string dir)
        {
            if (!Directory.Exists(dir))
            {
                return null;
            }
            // Prefers an xml named after its own folder at any depth, as in the local layout.
            // Otherwise it takes the first xml directly in the folder, or null if there is none.
            return Directory.GetFiles(dir, "*.xml", SearchOption.AllDirectories)
                .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == Path.GetFileName(Path.GetDirectoryName(f)))
                ?? Directory.GetFiles(dir, "*.xml").FirstOrDefault();
        }

        private static string Absolute(string dir, string file)
        {
            // A null or empty file stays as it is, and an already absolute file comes back
            // unchanged from Path.Combine.
            return string.IsNullOrEmpty(file) ? file : Path.Combine(dir, file);
        }
    }
}
