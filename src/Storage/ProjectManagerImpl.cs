/*
 * Opens, repairs and saves the editor's projects. Each project is a compressed archive that holds
 * a serialized C# project model, a C++ project file named project.xml, and the HTML and svg images
 * of its text items. Opening unpacks the archive into a temporary folder, deserializes the model
 * and moves its files into a per-project folder under the recent-projects cache. Verify and
 * RestoreProject then point missing resources at copies under the config, cache or images folders,
 * flag missing materials and move text and animation filters onto tracks. Saving asks the C++ side
 * over IPC to write project.xml into m_saveDir, serializes the model beside it, writes a
 * .projconfig recent record, then moves the files to a temporary folder and compresses them to the
 * chosen path. Auto-save writes a clone of the current project under the Backup cache folder and
 * prunes older backups and their recent records.
 */
using MovieMaker.Communication;
using MovieMaker.Communication.ITF;
using MovieMaker.Infrastructure.Interfaces;
using MovieMaker.Common;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Models;
using MovieMaker.Models.JsonModels;
using MovieMaker.Models.Model.EnumType;
using MovieMaker.Models.Model.ProjectManagementModel;
using MovieMaker.Common.Base;
using MovieMaker.Common.Factory;
using MovieMaker.Common.Model;
using MovieMaker.Common.Utls;
using MovieMaker.TemplateModule.Storage.ProjectData;
using MovieMaker.TemplateModule.Storage.ProjectVersion;
using MovieMaker.Models.Model;
using System;
using System.Configuration;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using MovieMaker.TemplateModule.Storage.Extensions;
using CsharpProjectModel = MovieMaker.Models.Model.ProjectManagementModel.ProjectManagementModel;

namespace MovieMaker.TemplateModule.Storage
{
    /// <summary>
    /// Concrete project manager built on AbsProjectManager. It supplies the core create, open,
    /// delete and save steps and the auto-save logic, and keeps the inherited CurrentProject,
    /// Saved, Changed and AutoSaved flags in step with what it writes.
    /// </summary>
    public class ProjectManagerImpl : AbsProjectManager
    {
        /// <summary>
        /// File import helper used to rebuild a material's preview and thumbnail; its VideoTypeList
        /// and ImageTypeList decide how a missing thumbnail is regenerated.
        /// </summary>
        IFileOpration m_fileOpration = null;
        /// <summary>
        /// Thumbnail service passed through to the file import helper whenever previews or
        /// thumbnails are rebuilt.
        /// </summary>
        IThumb m_thumbService = null;
        /// <summary>
        /// IPC channel to the C++ side. SaveProjectCore builds a SAVE_PROJECT command on it and
        /// waits for the reply before it writes any C# file.
        /// </summary>
        IPCContainer m_ipcContainer;
        /// <summary>
        /// Template generator, used only by SaveAsTemplate and only when the IsTpl app setting is
        /// "1".
        /// </summary>
        IVideoTemplateService m_videoTemplateService;
        /// <summary>
        /// Maps a clip's stored rotate and flip state to an operation command when older projects
        /// are opened. The ?. in ConvertClipAttributeRotate lets this be null, in which case every
        /// clip takes the rotation-only branch.
        /// </summary>
        IRotateFlipStateManager m_rotateFlipStateManager;
        /// <summary>
        /// Created in the constructor. It stamps the current version on each save, and on open it
        /// decides whether ElementPropertyRecovery has to run.
        /// </summary>
        ProjectVersionManage _ProjectVersionManage;
        /// <summary>
        /// Extension of a normal project's serialized model, and therefore of the archive the user
        /// saves.
        /// </summary>
        readonly string CsharpProjectExtName = ".mmm";
        /// <summary>
        /// Used in place of .mmm for projects whose Type is "Movie Template", both for the model
        /// file and for the archive name.
        /// </summary>
        readonly string CsharpTplProjectExtName = ".tpl";
        /// <summary>
        /// The C++ project is always stored as CppProjectName plus this extension. OpenProjectCore
        /// renames other names to that form so that saves and opens agree.
        /// </summary>
        readonly string CppProjectExtName = ".xml";
        readonly string CppProjectName = "project";
        /// <summary>
        /// Extension of the recent-project record written by SaveRecent. DeleteRecentProject uses
        /// it to find records and to decide which cache folders are still live.
        /// </summary>
        readonly string RecentProjectExtName = ".projconfig";
        readonly string DefaultMaterial = "hhhhhh";
        readonly string DefaultMusic = "mmmmmm";

        /// <summary>
        /// Maps a thumbnail folder to true once creating it has failed, so GetThumbPath falls back
        /// to the thumbnail cache without trying again. A folder with no entry reads as false and
        /// is tried.
        /// </summary>
        Dictionary<string, bool> dicErrorPath = new Dictionary<string, bool>();

        /// <summary>
        /// Only stores the injected services. Loger and UserOptLoger are inherited members, and the
        /// version manager is created here rather than injected.
        /// </summary>
        public ProjectManagerImpl(ILog in_loger, MovieMaker.Infrastructure.Interfaces.IUserOperateData in_userOperateData,
            IFileOpration in_fileOpration, IThumb in_thumbService
            , IPCContainer in_ipcContainer
            , IVideoTemplateService in_videoTemplateService
            , IRotateFlipStateManager in_rotateFlipStateManager):base()
        {
            Loger = in_loger;
            UserOptLoger = in_userOperateData;
            m_fileOpration = in_fileOpration;
            m_thumbService = in_thumbService;
            m_ipcContainer = in_ipcContainer;
            m_videoTemplateService = in_videoTemplateService;
            _ProjectVersionManage = new ProjectVersionManage();
            m_rotateFlipStateManager = in_rotateFlipStateManager;
        }
               
        /// <summary>
        /// create project, set current project
        /// </summary>
        /// <param name="newProject">new project model</param>
        protected override void CreateProjectCore(CsharpProjectModel newProject)
        {
            // Only switches CurrentProject to the new model. No folder or file is created until
            // the first save.
            CurrentProject = newProject;
        }

        /// <summary>
        /// Unpacks a project archive into a fresh folder under ProjectTempCachPath. It returns the
        /// first top-level .mmm file found there, else the first .tpl file, else the archive path
        /// itself when unpacking fails or neither kind is present.
        /// </summary>
        protected override string GetCsharpProject(string projectFile)
        {
            string csharpProject = projectFile;
            string name = Path.GetFileNameWithoutExtension(projectFile);
            string desDir = PathUtils.ProjectTempCachPath;
            // The "n" format gives 32 hex digits with no hyphens. Each open therefore gets its own
            // folder, and files from an earlier open cannot be picked up.
            string tarCsharpProject = Path.Combine(desDir, Guid.NewGuid().ToString("n"));
            if (!Directory.Exists(tarCsharpProject))
            {
                Directory.CreateDirectory(tarCsharpProject);
            }
            Exception exception;
            // On failure the exception is dropped and csharpProject keeps the input path, so the
            // caller receives the archive path back.
            if (CompressUtl.DeCompressMulti(projectFile, tarCsharpProject, out exception))
            {
                string[] csharpFiles = Directory.GetFiles(tarCsharpProject, "*" + CsharpProjectExtName, SearchOption.TopDirectoryOnly);
                if (csharpFiles == null || csharpFiles.Length == 0)
                {
                    csharpFiles = Directory.GetFiles(tarCsharpProject, "*" + CsharpTplProjectExtName);
                }
                if (csharpFiles != null && csharpFiles.Length != 0)
                {
                    // When several files match, the first entry returned by Directory.GetFiles
                    // wins. That order is not guaranteed to be sorted.
                    csharpProject = csharpFiles[0];
                }
            }
            return csharpProject;
        }
        #region CheckFile
        /// <summary>
        /// Relocates a path into the application's own Configs folder. The path is split on
        /// "Configs", and only when the word occurs exactly once is the tail appended to
        /// ConfigAppPath. For example, "D:\old\Configs\images\a.png" gives the parts "D:\old\" and
        /// "\images\a.png", so the candidate is ConfigAppPath + "\images\a.png".
        /// </summary>
        private string ReplaceSystemResourceFile(string srcFile)
        {
            string desFile = srcFile;
            string[] desFileArr = desFile.Split(new string[] { "Configs" }, StringSplitOptions.None);
            if (desFileArr != null && desFileArr.Length == 2 )
            {
                string configPath = PathUtils.ConfigAppPath + desFileArr[desFileArr.Length - 1];

                // The candidate replaces the input only if that file exists. Otherwise, and for
                // paths without "Configs" or with it twice, the input is returned unchanged.
                // Callers check for null before calling.
                if (File.Exists(configPath))
                {
                    desFile = configPath;
                }
            }
           
            return desFile;
        }

        /// <summary>
        /// Repairs one clip resource that may carry a numeric prefix before a colon. When the file
        /// is missing, it also replaces every occurrence of the old resource string in content,
        /// which CheckProject fills with the text of the C++ project file.
        /// </summary>
        private void ReplaceClipResource(AddClipContent clipContent, ref string content)
        {
            string resource = clipContent.Resource;
            string xInfo = "";
            string[] xInfoArr = resource.Split(':');
            // Example: "12.5:D:\a.png" splits into "12.5", "D" and "\a.png". The first part parses
            // as a number, so xInfo becomes "12.5" and resource becomes "D:\a.png". For a plain
            // "D:\a.png" the first part "D" does not parse, and no prefix is taken.
            if (xInfoArr != null && xInfoArr.Length >= 2)
            {
                double xv = 0;
                if (double.TryParse(xInfoArr[0], out xv))
                {
                    xInfo = xInfoArr[0];
                    resource = resource.Replace(xInfo + ":", "");
                }
            }
            if (!string.IsNullOrEmpty(resource) && !File.Exists(resource) )
            {
                string source = clipContent.Resource;
                string destPath = ReplaceSystemResourceFile(resource);
                if (File.Exists(destPath))
                {
                    // The numeric prefix and its colon are put back in front of the relocated
                    // path, so the clip keeps the same "x:path" form it was read with.
                    clipContent.Resource = (xInfo + (!string.IsNullOrEmpty(xInfo) ? ":" : "")) + destPath;
                    // An empty content string skips the text replacement. ConvertToClip relies on
                    // this by passing an empty string, so only the clip object is updated.
                    if (!string.IsNullOrEmpty(content))
                    {
                        content = content?.Replace(source, clipContent.Resource);
                    }
                   
                }
            }
        }

        /// <summary>
        /// 如果工程的资源文件不存在，则替换
        /// </summary>
        /// <param name="project">project</param>
        public void ReplaceProjectResources(CsharpProjectModel project)
        {
            // Verify calls this only after finding an operation log, so FirstOrDefault is non-null
            // here. Only that first log is repaired.
            OperationLog producLog = project._OperationLogs.FirstOrDefault();
            var videos = producLog._videos;

            var oldTracks = producLog._videoTracks;

            var audios = producLog._Audios;
            
            var newTracks = producLog.Tracks;

            var filters = producLog._filters;

            var transitions = producLog._transitions;

            //轨道
            oldTracks?.ForEach((vt) =>
            {
                // Each pass relocates the model's file paths in place through the MaterialModel
                // overload. Lists that are null are skipped by ?.
                ReplaceSystemResourceFile(vt.RawModel);
            });
            //过渡
            transitions?.ForEach((t) =>
            {
                ReplaceSystemResourceFile(t.RawModel);
            });
            //滤镜
            filters?.ForEach((f)=> {
                ReplaceSystemResourceFile(f.RawModel);
            });
            //音频
            audios?.ForEach((a) => {
                // Audio entries carry an AddClipContent in ClipData, so the clip overload repairs
                // both its resource and its raw model.
                ReplaceSystemResourceFile(a.ClipData);
            });
            //新轨道
            if (newTracks!=null)
            {
                // The new-style tracks are repaired segment by segment. Track.Segments itself is
                // not null-checked.
                foreach (AddTrackContent track in newTracks)
                {
                    track.Segments.ForEach((s) => {
                        if (s.RawModel._Type == MaterialType.Text)
                        {
                            // Text segments go through ReplaceTextResourceFile first, because it
                            // may fill an empty SourceFileAddress. The general pass that follows
                            // then sees that address.
                            ReplaceTextResourceFile(s);
                        }
                        ReplaceSystemResourceFile(s);
                    });
                }
            }

            //clip
            if (videos != null) {
                foreach (var clip in videos)
                {
                    // For a multi-clip, only its sub clips are repaired. The container clip and
                    // its effect filters are left as they are.
                    if (clip is AddMultClipContent addMultClipContent)
                    {
                        foreach (AddMultClipContent.SubClip subClip in addMultClipContent.SubClips)
                        {
                            ReplaceSystemResourceFile(subClip);
                        }
                    }
                    else
                    {
                        // Single clips get their own paths repaired, then their effect filters
                        // through ReplaceEffectResourceFilters.
                        ReplaceSystemResourceFile(clip);

                        if (clip.EffectIds != null)
                        {
                            ReplaceEffectResourceFilters(clip.EffectIds);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// 检查滤镜资源文件是否存在
        /// </summary>
        /// <param name="filterContents"></param>
        public void ReplaceEffectResourceFilters(List<AddFilterContent> filterContents)
        {
            // For each filter, repairs the paths of its material model, then repairs the resource,
            // imagepath and parameterjson entries of its property bag. The bag is worked on as a
            // copy in which keys and values are converted with ToString.
            foreach (var filterContent in filterContents)
            {
                ReplaceEffectFilterResourceFile(filterContent.RawModel);

                var property = filterContent.Property.ToDictionary(x=>x.Key.ToString(),x=>x.Value.ToString());
                ReplaceEffectFilter(property, filterContent.RawModel.ID);
                // The repaired paths go back into the filter itself.
                foreach (var item in property)
                {
                    filterContent.Property[item.Key] = item.Value;
                }
            }
        }

        /// <summary>
        /// 检查滤镜模型属性中资源文件是否存在
        /// </summary>
        /// <param name="materialModel"></param>
        public void ReplaceEffectFilterResourceFile(MaterialModel materialModel)
        {
            // Relocates a filter material by file name rather than by the Configs split. Previews
            // and thumbnails are looked up in LocalConfigsPath\images, and the source file in
            // LocalConfigsPath\<material ID>. Each path changes only if the candidate file exists.
            if (materialModel == null)
            {
                return;
            }
            if (materialModel.PreviewPath != null && !File.Exists(materialModel.PreviewPath))
            {
                // Example: a missing PreviewPath of "E:\x\images\blur.png" is replaced by
                // LocalConfigsPath\images\blur.png, provided that file is there.
                var replacePath = Path.Combine(PathUtils.LocalConfigsPath + "\\images", Path.GetFileName(materialModel.PreviewPath));

                if (File.Exists(replacePath))
                {
                    materialModel.PreviewPath = replacePath;
                }
            }

            if (materialModel.ThumImagePath != null && !File.Exists(materialModel.ThumImagePath))
            {
                var replacePath = Path.Combine(PathUtils.LocalConfigsPath + "\\images", Path.GetFileName(materialModel.ThumImagePath));
                if (File.Exists(replacePath))
                {
                    materialModel.ThumImagePath = replacePath;
                }
            }

            if (materialModel.SourceFileAddress != null && !File.Exists(materialModel.SourceFileAddress))
            {
                var replacePath = Path.Combine(PathUtils.LocalConfigsPath +"\\"+ materialModel.ID, Path.GetFileName(materialModel.SourceFileAddress));
                if (File.Exists(replacePath))
                {
                    materialModel.SourceFileAddress = replacePath;
                }
            }

            if (materialModel.EffectJson!=null)
            {
                // EffectJson is repaired with the same per-ID folder rules. The dictionary is
                // changed in place, so the model sees the new values.
                ReplaceEffectFilter(materialModel.EffectJson, materialModel.ID);
            }
        }

        public void ReplaceEffectFilter(Dictionary<string, string> property, string materialId)
        {
            if (property.TryGetValue("resource", out string resource))
            {
                if (!File.Exists(resource))
                {
                    // Example: with materialId "fx01", a missing "D:\old\fx\mask.png" becomes
                    // LocalConfigsPath\fx01\mask.png.
                    property["resource"] = Path.Combine(PathUtils.LocalConfigsPath +"\\"+ materialId, Path.GetFileName(resource));
                }
            }

            if (property.TryGetValue("imagepath", out string imagepath))
            {
                if (!File.Exists(imagepath))
                {
                    property["imagepath"] = Path.Combine(PathUtils.LocalConfigsPath + "\\" + materialId, Path.GetFileName(imagepath));
                }
            }

            if (property.TryGetValue("parameterjson", out string parameterjson))
            {
                if (!File.Exists(parameterjson))
                {
                    property["parameterjson"] = Path.Combine(PathUtils.LocalConfigsPath + "\\" + materialId, Path.GetFileName(parameterjson));
                }
            }
        }

        /// <summary>
        /// Repairs a text clip. A missing resource is moved by file name into TempFilesCachPath,
        /// which is where OpenProjectCore puts the unpacked HTML files. If the raw model has no
        /// source address, one is then derived from its relocated thumbnail.
        /// </summary>
        public void ReplaceTextResourceFile(MovieMaker.Models.JsonModels.AddClipContent addClipContent)
        {
            string source = addClipContent.Resource;
            if (source!=null)
            {
                if (!File.Exists(source) )
                {
                    // An empty string passes the null check and fails File.Exists. This guard
                    // stops it from being turned into the bare cache folder path.
                    if (!string.IsNullOrEmpty(source))
                    {
                        source = Path.Combine(PathUtils.TempFilesCachPath, Path.GetFileName(source));
                        addClipContent.Resource = source;
                    }
                   
                }
            }
            
            // ReplaceProjectResources has already read RawModel._Type before calling, so RawModel
            // is non-null on that path. A model that already has a source address is left alone.
            MaterialModel materialModel = addClipContent.RawModel;
            if ( !string.IsNullOrWhiteSpace(materialModel.SourceFileAddress) )
            {
                return;
            }
            if ( materialModel.ThumImagePath != null)
            {
                string destPath = ReplaceSystemResourceFile(materialModel.ThumImagePath);
                if (File.Exists(destPath))
                {
                    materialModel.ThumImagePath = destPath;
                    string imgName = Path.GetFileName(destPath);
                    // The name must contain a dot after its first character. The source then gets
                    // the same folder and base name with .xml. For example,
                    // ConfigAppPath\Text\title01.png yields ConfigAppPath\Text\title01.xml.
                    if (imgName!=null  && imgName.IndexOf('.')>0)
                    {
                        materialModel.SourceFileAddress = Path.GetFileNameWithoutExtension(destPath);
                        materialModel.SourceFileAddress += ".xml";
                        materialModel.SourceFileAddress = destPath.Replace(imgName, materialModel.SourceFileAddress);
                    }
                }
            }
        }

        /// <summary>
        /// Applies the Configs relocation to each of the eight path properties of a material. A
        /// property changes only when its file is missing and the relocated file exists. Null
        /// properties and a null model are skipped.
        /// </summary>
        public void ReplaceSystemResourceFile(MaterialModel materialModel)
        {
            if (materialModel == null)
            {
                return;
            }
            if (materialModel.PreviewPath != null && !File.Exists(materialModel.PreviewPath))
            {
                string destPath = ReplaceSystemResourceFile(materialModel.PreviewPath);
                if (File.Exists(destPath))
                {
                    materialModel.PreviewPath = destPath;
                }
            }

            if (materialModel.ThumImagePath != null && !File.Exists(materialModel.ThumImagePath))
            {
                string destPath = ReplaceSystemResourceFile(materialModel.ThumImagePath);
                if (File.Exists(destPath))
                {
                    materialModel.ThumImagePath = destPath;
                }
            }

            if (materialModel.SourceFileAddress != null && !File.Exists(materialModel.SourceFileAddress))
            {
                string destPath = ReplaceSystemResourceFile(materialModel.SourceFileAddress);
                if (File.Exists(destPath))
                {
                    materialModel.SourceFileAddress = destPath;
                }
            }

            if (materialModel.EditUrl != null && !File.Exists(materialModel.EditUrl))
            {
                string destPath = ReplaceSystemResourceFile(materialModel.EditUrl);
                if (File.Exists(destPath))
                {
                    materialModel.EditUrl = destPath;
                }
            }

            if (materialModel.FullScreenUrl != null && !File.Exists(materialModel.FullScreenUrl))
            {
                string destPath = ReplaceSystemResourceFile(materialModel.FullScreenUrl);
                if (File.Exists(destPath))
                {
                    materialModel.FullScreenUrl = destPath;
                }
            }

            if (materialModel.PlayUrl != null && !File.Exists(materialModel.PlayUrl))
            {
                string destPath = ReplaceSystemResourceFile(materialModel.PlayUrl);
                if (File.Exists(destPath))
                {
                    materialModel.PlayUrl = destPath;
                }
            }

            if (materialModel.TextVideoPath != null && !File.Exists(materialModel.TextVideoPath))
            {
                string destPath = ReplaceSystemResourceFile(materialModel.TextVideoPath);
                if (File.Exists(destPath))
                {
                    materialModel.TextVideoPath = destPath;
                }
            }

            if (materialModel.MaterialPath!=null && !File.Exists(materialModel.MaterialPath))
            {
                string destPath = ReplaceSystemResourceFile(materialModel.MaterialPath);
                if (File.Exists(destPath))
                {
                    materialModel.MaterialPath = destPath;
                }
            }
        }

        /// <summary>
        /// Reads the clip's resource through GetResources but writes the relocated path straight to
        /// Resource. It then repairs the clip's raw model as well.
        /// </summary>
        public void ReplaceSystemResourceFile(AddClipContent clipContent)
        {
            string resourceFile = clipContent.GetResources();
            if (resourceFile!=null && !File.Exists(resourceFile))
            {
                string destPath = ReplaceSystemResourceFile(resourceFile);
                if (File.Exists(destPath))
                {
                    clipContent.Resource = destPath;
                }
            }
            ReplaceSystemResourceFile(clipContent.RawModel);
        }

        /// <summary>
        /// Last step of Verify. It relocates the model's XmlFile, adjusts template resources, then
        /// rewrites clip and audio resource paths both in the model and in the text of the C++
        /// project file. It runs after CheckProjectMaterialNotFound, so the IsNotFound flags used
        /// by the template steps are already set.
        /// </summary>
        private void CheckProject(CsharpProjectModel project)
        {
            string xmlFile = project.XmlFile;
            if (! string.IsNullOrEmpty(xmlFile))
            {
                xmlFile = ReplaceSystemResourceFile(xmlFile);
                if (File.Exists(xmlFile))
                {
                    project.XmlFile = xmlFile;
                }
            }
            OperationLog producLog = project._OperationLogs.FirstOrDefault();

            // The project type is compared as an exact string here, as it is in the rest of this
            // class.
            if (project.Type == "Movie Template")
            {
                //模板，资源替换为zips路径
                CheckTemplateResourcesExist(producLog._videos, project.TplType);
                CheckTemplateMaterial(producLog, project.Type);
            }
            var videos = producLog._videos;

            var audios = producLog._Audios;
            
            // OpenProjectCore returns before Verify when CppProjectSavePath does not exist, so the
            // file is there to read. Any IO error still surfaces in Verify's catch.
            string content = File.ReadAllText(project.CppProjectSavePath, Encoding.UTF8);
            foreach (AddClipContent clip in videos) {
                if (clip is AddMultClipContent addMultClipContent)
                {
                    foreach (AddMultClipContent.SubClip subClip in addMultClipContent.SubClips)
                    {
                        ReplaceClipResource(subClip, ref content);
                    }
                }
                else
                {
                    ReplaceClipResource(clip, ref content);
                }

            }
            foreach (AudioClipContent clip in audios)
            {
                ReplaceClipResource(clip.ClipData, ref content);
            }
            if (!string.IsNullOrEmpty(content))
            {
                // The file is written back even when nothing changed. Empty text is not written.
                File.WriteAllText(project.CppProjectSavePath, content, Encoding.UTF8);
            }
        }

        /// <summary>
        /// Gathers the raw models of sub clips inside multi-clips only. It picks those flagged
        /// missing whose paths are not both inside the template folders, logs them, then gives each
        /// a placeholder through CheckProjectResourceFile in parallel.
        /// </summary>
        private void CheckTemplateMaterial(OperationLog operationLog , string projectType)
        {
            List<AddClipContent> materials = operationLog._videos;

            List<MaterialModel> materialList = new List<MaterialModel>();
            materials.ForEach(mClip =>
            {
                if (mClip is AddMultClipContent)
                {
                    (mClip as AddMultClipContent).SubClips.ForEach(subClip =>
                    {
                        materialList.Add(subClip.RawModel);
                    });
                }
            });

            // IsNotFound is tested first, so the path tests run only for flagged models. A flagged
            // model passes if its preview lies outside Configs\TplMaterial or its thumbnail lies
            // outside Configs\TP.
            List<MaterialModel> notFoundList = materialList.Where(n=>n.IsNotFound 
                && (n.PreviewPath.IndexOf("Configs\\TplMaterial")<0 || n.ThumImagePath.IndexOf("Configs\\TP")<0 )).ToList();

            ResourcesNotFoundWriteLogs(notFoundList);
            // Runs on thread-pool threads. Each call walks the shared video clip list and changes
            // only the clips whose raw model ID matches its own material.
            Parallel.ForEach(notFoundList, (t) =>
            {
                CheckProjectResourceFile(operationLog, t, projectType);
            });
        }
        
        /// <summary>
        /// write not found files to log file
        /// </summary>
        /// <param name="notFoundList">The not found list. </param>
        public void ResourcesNotFoundWriteLogs(List<MaterialModel> notFoundList)
        {
            // Writes one Info line of the form "not found files: id1|path1,id2|path2". A null or
            // empty list logs nothing.
            if (notFoundList == null || notFoundList.Count() <= 0)
            {
                return;
            }

            List<string> notFoundFiles = notFoundList.Select(f=>(f.ID +"|"+f.SourceFileAddress) ).ToList();

            string filesString = string.Join(",", notFoundFiles);
            Loger?.Log(LogType.Info, "not found files: " + filesString);
        }

        /// <summary>
        /// 检查模板工程的每一个资源是否存在
        /// </summary>
        /// <param name="videos"></param>
        private void CheckTemplateResourcesExist(TrackVideos videos, string projectTplType)
        {
            // Candidates are video clips flagged missing. For a "photoalbum" template the list is
            // replaced by the flagged sub clips of the first clip, which is cast to a multi-clip.
            List<AddClipContent> mExistClips = videos.Where(v=> v.RawModel.IsNotFound).ToList();
            if (projectTplType== "photoalbum")
            {
                mExistClips = ((videos.FirstOrDefault() as AddMultClipContent).SubClips.Where(sc=>sc.RawModel.IsNotFound).Select(s => s as AddClipContent)).ToList();
            }
            mExistClips.ForEach(v =>
            {
                string resource = v.RawModel.PreviewPath;

                string sourceFile = v.RawModel.SourceFileAddress;

                // A return inside the ForEach lambda skips only this clip.
                if (sourceFile==null || resource == null)
                {
                    return;
                }

                // A relative source starting with "Configs" is rebuilt from the preview path. For
                // example, preview "C:\App\Configs\TplMaterial\t1\a.jpg" with source
                // "Configs\old\a.jpg" gives the source "Configs\TplMaterial\t1\a.jpg". The match
                // must lie after position 0.
                int resIndex = resource.IndexOf("Configs\\TplMaterial");
                if (sourceFile.IndexOf("Configs") == 0 && resIndex>0 )
                {
                    v.RawModel.SourceFileAddress = resource.Substring(resIndex);
                }
            });

            
        }


        /// <summary>
        /// openProjectPath is the archive the user chose and becomes SavePath. projectPath is the
        /// unpacked model file, and its folder is searched for the sibling files. Those files are
        /// moved into the recent-projects cache before the model is verified and restored. It
        /// returns null, leaving CurrentProject unchanged, when either project file is missing
        /// afterwards.
        /// </summary>
        protected override CsharpProjectModel OpenProjectCore(string openProjectPath, string projectPath)
        {
            ISerializer s = SerializerFactory.GetSerializer(SerializerProviderType.DataContract, Loger);

            if (s == null)
            {
                throw new NullReferenceException("serilizer");
            }

            string projectDir = Path.GetDirectoryName(projectPath);

            Loger?.Log(LogType.Info, "loading csharp project file[" + projectPath + "] start");

            CsharpProjectModel projectDataModel = s.DeSerialize<CsharpProjectModel>(projectPath);

            Loger?.Log(LogType.Info, "loading csharp project file[" + projectPath + "] complete");

            if (projectDataModel == null)
            {
                throw new NullReferenceException("open project file[" + projectPath + "] fail");
            }
            projectDataModel.SavePath = openProjectPath;

            // The cache folder keeps the name of the folder recorded for the C++ file. For
            // example, "D:\cache\recent\abc123\project.xml" gives RecentProjectsCachePath\abc123.
            // Saving places project.xml in a folder named after the project Id, so this normally
            // recovers that folder.
            string saveDir = Path.GetDirectoryName(projectDataModel.CppProjectSavePath);

            DirectoryInfo dir = new DirectoryInfo(saveDir);

            string projectDirName = dir.Name;

            saveDir = Path.Combine(PathUtils.RecentProjectsCachePath, projectDirName);

            if (!Directory.Exists(saveDir))
            {
                Directory.CreateDirectory(saveDir);
                Loger?.Log(LogType.Info, "create project directory[" + saveDir + "] success");
            }
            // The model file keeps the extension it was opened with, so a .tpl stays a .tpl in the
            // cache.
            string csharpExtName = (CsharpProjectExtName);//后缀
            //判断是否tpl模板工程
            if (Path.GetExtension(projectPath) == CsharpTplProjectExtName)
            {
                csharpExtName = CsharpTplProjectExtName;
            }

            projectDataModel.CsharpProjectSavePath = Path.Combine(saveDir, Path.GetFileName(projectDataModel.CsharpProjectSavePath));

            projectDataModel.CppProjectSavePath = Path.Combine(saveDir, Path.GetFileName(projectDataModel.CppProjectSavePath));

            // A C++ file saved under any other base name is renamed to CppProjectName with its
            // extension kept, for example "mine.xml" to "project.xml".
            if (Path.GetFileNameWithoutExtension(projectDataModel.CppProjectSavePath) != CppProjectName)
            {
                projectDataModel.CppProjectSavePath = Path.Combine(saveDir, CppProjectName + Path.GetExtension(projectDataModel.CppProjectSavePath));
            }

            // The archive stores the model as Name plus extension, so this is normally projectPath
            // itself, and the unpacked file is moved into the cache folder.
            string csharpProject = Path.Combine(projectDir, projectDataModel.Name + csharpExtName);

            MoveFile(csharpProject, projectDataModel.CsharpProjectSavePath);

            // The C++ file is looked for first as Name plus extension, then as CppProjectName plus
            // extension, because the archive normally holds project.xml.
            string cppProject = Path.Combine(projectDir, projectDataModel.Name + Path.GetExtension(projectDataModel.CppProjectSavePath));

            if (!File.Exists(cppProject))
            {
                cppProject = Path.Combine(projectDir, CppProjectName + Path.GetExtension(projectDataModel.CppProjectSavePath));
            }

            MoveFile(cppProject, projectDataModel.CppProjectSavePath);

            // Unpacked HTML files go to TempFilesCachPath, where text clips and ProjectFileAllMove
            // look for them by item ID.
            string[] htmlFiles = Directory.GetFiles(projectDir, "*.html");

            for (int i = 0; i < htmlFiles.Length; i++)
            {
                string newFileName = Path.GetFileName(htmlFiles[i]);

                string desFile = Path.Combine(PathUtils.TempFilesCachPath, newFileName);

                MoveFile(htmlFiles[i], desFile);
            }

            // Only PNG files ending in "_svg.png" are text images. Other PNGs in the archive stay
            // in the unpacked folder.
            string[] pngsNeedMove = Directory.GetFiles(projectDir, "*.png").Where(t => t.EndsWith("_svg.png")).ToArray();

            for (int i = 0; i < pngsNeedMove.Count(); i++)
            {
                string desFile = Path.Combine(PathUtils.TempFilesCachPath, Path.GetFileName(pngsNeedMove[i]));
                MoveFile(pngsNeedMove[i], desFile);
            }

            if (!File.Exists(projectDataModel.CppProjectSavePath))
            {
                Loger?.Log(LogType.Error, "open project failed，C++ project file：" + projectDataModel.CppProjectSavePath + " not exist");
                return null;
            }

            if (!File.Exists(projectDataModel.CsharpProjectSavePath))
            {

                Loger?.Log(LogType.Error, "open project failed，C# project file：" + projectDataModel.CsharpProjectSavePath + " not exist");
                return null;
            }
            // Verify and RestoreProject change the model in place. Verify logs its failures
            // instead of throwing, so a project with broken resources still opens.
            Verify(projectDataModel);

            RestoreProject(projectDataModel);

            if (projectDataModel != null)
            {
                // Saved true and Changed false mark the project as matching its file.
                // AutoSaveProject will not back it up until Changed is set again.
                CurrentProject = projectDataModel;
                Saved = true;
                Changed = false;
            }
            return projectDataModel;
        }


        /// <summary>
        /// 检查工程文件的有效性
        /// </summary>
        /// <param name="model">工程</param>
        private void Verify(CsharpProjectModel model)
        {
            // Returns at once when the project has no operation log, which is what lets the later
            // steps use FirstOrDefault without a check.
            OperationLog operation = model._OperationLogs.LastOrDefault();
            if (operation == null)
            {
                return;
            }

            // The order matters. Paths are repaired first so the existence checks see the repaired
            // paths. The flags they set are then read by CheckProject. An exception in any step
            // skips the rest and is logged as Fatal, while opening goes on.
            try
            {
                //替换预览，模板，模板缩略图等资源文件
                ReplaceProjectResources(model);
                //检查预览，模板文件是否存在
                CheckProjectMaterialNotFound(model);

				ConvertProject(model);
				
                //update bllroot.xml path
                CheckProject(model);
            }
            catch (Exception e)
            {
                Loger?.Log(LogType.Fatal, "open project replace project resource fail", e);
            }
        }

        /// <summary>
        /// 查找工程中的预览，模板是否存在
        /// </summary>
        /// <param name="projectManagement">项目数据</param>
        private void CheckProjectMaterialNotFound(CsharpProjectModel projectManagement)
        {
            // Checks the project's material list by source file first, then each operation log.
            // Normal projects are checked by raw model, and templates by each clip's resource.
            bool isTpl = (projectManagement.Type == "Movie Template");
            //查看bllroot中的material是否存在
            CheckMaterialNotFound(projectManagement.MaterialModelList);

            OperationLogs operationLogs = projectManagement._OperationLogs;
            if (operationLogs == null || operationLogs.Count <= 0)
            {
                return;
            }
            foreach (OperationLog operationLog in operationLogs)
            {
                if (!isTpl)
                {
                    CheckProjectMaterialNotFound(operationLog);
                }
                else
                {
                    CheckTemplateMaterialNotFound(operationLog);
                }

            }
        }

        /// <summary>
        /// CheckProjectMaterialNotFound
        /// </summary>
        /// <param name="operationLog"></param>
        private void CheckProjectMaterialNotFound(OperationLog operationLog)
        {
            // Normal projects are judged by each raw model's source file across track segments,
            // audios and videos.
            List<MaterialModel> materials = operationLog.GetTracksRawModels();
            CheckMaterialNotFound(materials);

            materials = operationLog.GetAudiosRawModels();
            CheckMaterialNotFound(materials);

            materials = operationLog.GetVideosRawModels();
            CheckMaterialNotFound(materials);
        }

        /// <summary>
        /// CheckTemplateMaterialNotFound
        /// </summary>
        /// <param name="operationLog"></param>
        private void CheckTemplateMaterialNotFound(OperationLog operationLog)
        {
            // Templates are judged by clip resources, with sub clips of multi-clips checked as
            // well.
            List<AddClipContent> materials = operationLog.GetTracksClipModels();
            CheckMaterialNotFound(materials);

            materials = operationLog.GetAudiosClipModels();
            CheckMaterialNotFound(materials);
            materials = operationLog.GetVideosClipModels();
            CheckMaterialNotFound(materials);
            materials = operationLog.GetSubClipModels();
            CheckMaterialNotFound(materials);
        }

        /// <summary>
        /// CheckMaterialNotFound
        /// </summary>
        /// <param name="materialModels"></param>
        private void CheckMaterialNotFound(List<AddClipContent> materialModels)
        {
            // A clip counts as missing only when both its resource and its raw model's source file
            // are absent. A missing resource with an existing source clears the flag. Resources
            // containing the fixed desktop path tested here keep their current flag.
            if (materialModels == null || materialModels.Count <= 0)
            {
                return;
            }
            materialModels.ForEach(item =>
            {
                string resource = item.GetResources();
                if (resource.IndexOf("\\Users\\devuser\\Desktop")>0)
                {
                    return;
                }
                item.RawModel.IsNotFound = !File.Exists(resource);
                if (item.RawModel.IsNotFound)
                {
                    item.RawModel.IsNotFound = !File.Exists(item.RawModel.SourceFileAddress);
                }
            });
        }

        /// <summary>
        /// CheckMaterialNotFound
        /// </summary>
        /// <param name="materialModels">material list</param>
        private void CheckMaterialNotFound(List<MaterialModel> materialModels)
        {
            // Flags a material whose source file is missing. A material whose preview or thumbnail
            // already points at a placeholder image set by MediaNotFound or MusicNotFound is
            // flagged too, even when its source file exists.
            if (materialModels == null || materialModels.Count <= 0)
            {
                return;
            }
            materialModels.ForEach(item =>
            {
                item.IsNotFound = !File.Exists(item.SourceFileAddress);
                if (!item.IsNotFound && IsCheckImageNotFound(item) )
                {
                    item.IsNotFound = true;
                }
            });
        }

        /// <summary>
        /// Recognises the placeholder images by name. IndexOf must be greater than 0, so a path
        /// that starts with the folder name itself does not match.
        /// </summary>
        private bool IsCheckImageNotFound( MaterialModel modelItem)
        {
            if (modelItem == null)
                return false;

            if (modelItem.PreviewPath != null && modelItem.PreviewPath.IndexOf("Images\\not found.png")>0)
            {
                return true;
            }
            if (modelItem.ThumImagePath != null && modelItem.ThumImagePath.IndexOf("Images\\not found.png") > 0)
            {
                return true;
            }
            if (modelItem.ThumImagePath != null && modelItem.ThumImagePath.IndexOf("Images\\audio not found.png") > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        ///  convert clip attr
        /// </summary>
        /// <param name="clipContent"></param>
        private void ConvertClipAttributeRotate(AddClipContent clipContent)
        {
            // When the stored state matches a rotate or flip command, the states are dropped and
            // the rotation is kept as one fix_rotate_x value of 360 minus the command angle.
            // Otherwise only the fix_rotate_x entry survives in the rotate filter, and other
            // properties are cleared.
            if( clipContent.AttributeInfo?.CurrentState!=null)
            {
                OperationCmd operationCmd = m_rotateFlipStateManager?.Match(clipContent.AttributeInfo.CurrentState)?.FirstOrDefault();

                if (operationCmd != null)//翻转
                {
                    // Example: a command angle of 90 gives 270. An angle of 360 gives 0 and an
                    // angle of 0 gives 360, and both remove the rotate filter altogether.
                    int angle = 360 - operationCmd.Angle;
                    clipContent.AttributeInfo.CurrentState = null;
                    clipContent.AttributeInfo.OriginalState = null;
                    if (angle == 0 || angle == 360)
                    {
                        clipContent.AttributeInfo.FilterRotate = null;
                    }

                    if (clipContent.AttributeInfo.FilterRotate != null)
                    {
                        string x = "transition.fix_rotate_x";
                        clipContent.AttributeInfo.FilterRotate.Property.Clear();
                        clipContent.AttributeInfo.FilterRotate.Property.Add(x, string.Format("{0}", angle));
                    }

                }
                else
                { 
                    //只有旋转效果
                    string x = "transition.fix_rotate_x";
                    // The ?? false covers a null FilterRotate, which leaves the clip unchanged.
                    if (clipContent.AttributeInfo.FilterRotate?.Property.ContainsKey(x) ?? false)
                    {
                        var p = clipContent.AttributeInfo.FilterRotate.Property[x];
                        clipContent.AttributeInfo.FilterRotate.Property.Clear();
                        clipContent.AttributeInfo.FilterRotate.Property.Add(x, p);
                    }
                }   
            }
        }

        /// <summary>
        /// convert
        /// </summary>
        /// <param name="projectDataModel"></param>
        private void ConvertProject(CsharpProjectModel projectDataModel)
        {
            // Tracks is created even for templates, before the early return, because later steps
            // and ProjectFileAllMove iterate it without a null check.
            OperationLog operationLog = projectDataModel._OperationLogs.FirstOrDefault();
            if (operationLog.Tracks == null)
            {
                operationLog.Tracks = new VideoTracks();
            }
            //模板工程不做迁移
            if (projectDataModel.Type == "Movie Template")
            {
                return;
            }
            // For normal projects, each video clip has its rotation converted and its crop filter
            // restored. Its text and animation filters are then moved onto tracks as clips.
            var videos = operationLog._videos;

            var trackIndexList = new List<int>();

            //旋转数据转换
            foreach (var clip in videos)
            {
                ConvertClipAttributeRotate(clip);

                RecoverCropFilter(clip);

                // ToList takes a copy, so removing filters from EffectIds inside the loop below
                // does not disturb this enumeration.
                var filters = clip.EffectIds?.Where(t => t.RawModel._Type == MaterialType.Text || t.RawModel._Type == MaterialType.Animation).ToList();
                if (filters?.Count > 0)
                {
                    foreach (var filterContent in filters)
                    {
                        //迁移到轨道
                        int trackIndex = filterContent.TrackIndex + 1;
                        // Track levels are 1-based while TrackIndex is 0-based. A filter with
                        // TrackIndex 0 goes to Level 1, named "Track1", and the track is created
                        // when absent.
                        var track = operationLog.Tracks.FirstOrDefault(t => t.Level == trackIndex);
                        if (track == null)
                        {
                            //新建轨道                        
                            track = new AddTrackContent(TrackType.Video, string.Format("Track{0}", trackIndex), false) { Level = trackIndex };
                            operationLog.Tracks.Add(track);
                        }

                        AddClipContent newClip = ConvertToClip(filterContent);
                        // A filter that gives no clip stays where it is.
                        if (newClip == null)
                        {
                            continue;
                        }
                        //添加到轨道
                        track.Segments.Add(newClip);
                        //删除此filter
                        clip.EffectIds.RemoveAll(k => k.ID == filterContent.ID);
                        //从滤镜列表中删除此filter
                        operationLog._filters.RemoveAll(k => k.ID == filterContent.ID);
                    }
                }

            }

            // Fills gaps so that levels 1 to the highest level all exist. Example: levels {2, 5}
            // give 3 still needed. Levels 1, 3 and 4 are added in turn, and the loop ends when the
            // count reaches 5. New tracks are appended, so the list is not sorted by level.
            if (operationLog.Tracks.Count > 0)
            {

                int maxTrackIndex = operationLog.Tracks.Max(t => t.Level);


                int needAddTrackCount = maxTrackIndex - operationLog.Tracks.Count;
                int trackIndex = 0;
                //添加轨道
                while (needAddTrackCount > 0)
                {
                    int tIndex = trackIndex + 1;
                    var track = operationLog.Tracks.FirstOrDefault(t => t.Level == tIndex);
                    if (track == null)
                    {
                        track = new AddTrackContent(TrackType.Video, string.Format("Track{0}", tIndex), false) { Level = tIndex };
                        operationLog.Tracks.Add(track);
                    }

                    needAddTrackCount = maxTrackIndex - operationLog.Tracks.Count;

                    trackIndex++;
                }
            }
        }

        /// <summary>
        /// Marks the first effect whose ID ends in "crop" as a native filter. Later crop effects on
        /// the same clip are left as they are.
        /// </summary>
        private void RecoverCropFilter(AddClipContent clipContent)
        {
            if ( clipContent.EffectIds == null || clipContent.EffectIds.Count==0)
            {
                return;
            }

            var filter = clipContent.EffectIds.FirstOrDefault(t => t.ID.EndsWith("crop"));
            if (filter!=null )
            {
                filter.FilterType = FilterType.Native.ToString();
            }
        }

        /// <summary>
        ///  convert filter content to clip
        /// </summary>
        /// <param name="filterContent"></param>
        /// <returns></returns>
        private AddClipContent ConvertToClip(AddFilterContent filterContent)
        {   
            // In and Out are parsed as numbers and truncated, and the span is inclusive. Example:
            // In "100.0" and Out "249.6" give begin 100, end 249 and duration 150, so the new clip
            // runs from In 0 to Out 149 after a blank of 100. A value that does not parse throws,
            // which Verify catches.
            int beginTime = (int)double.Parse(filterContent.In);
            int endTime = (int)double.Parse(filterContent.Out);
            int duration = endTime - beginTime + 1;

            int videoIn = 0;//默认从0开始
            int videoOut = duration - 1;//默认在素材中的结束位置
            // An animation already carries its own clip, which is returned after its resource is
            // repaired. The timing computed above is not applied to it.
            if (filterContent is AnimationModel)
            {
                var animationModel = (filterContent as AnimationModel);
                var content = animationModel.ClipContent;
                if (!File.Exists(content.Resource))
                {
                    string resource = "";
                    ReplaceClipResource(content, ref resource);
                }             
                return content;
            }
            if (filterContent.Property.ContainsKey("resource")) {
                string mltResource = filterContent.Property["resource"].ToString();
                if (!string.IsNullOrEmpty(mltResource))
                {
                    // The text resource is looked up by file name in TempFilesCachPath, where
                    // OpenProjectCore put the unpacked HTML files.
                    mltResource = Path.Combine(PathUtils.TempFilesCachPath, Path.GetFileName(mltResource));
                }
                AddClipContent clipContent = new AddClipContent()
                {
                    ID = filterContent.ID,
                    BlankLength = beginTime.ToString(),
                    In = videoIn.ToString(),
                    Out = videoOut.ToString(),
                    Resource = mltResource,
                    RawModel = filterContent.RawModel,
                    Title = filterContent.Title,
                    MltService = "text",
                    Index = -1,
                    TrackID = string.Format("Track{0}", filterContent.TrackIndex + 1),
                    BeginTime = beginTime,
                    EndTime = endTime,
                    Type = ClipType.Video.ToString(),
                    
                };
                return clipContent;
            }

            // Null is returned when the filter has no "resource" property; the caller then keeps
            // the filter.
            return null;
        }

        private string GetThumbPath(string thumbPath)
        {
            //判断路径是否能创建
            string path = PathUtils.ThumbCachePath;
            // Returns the requested thumbnail path when its folder exists or can be created.
            // Otherwise it returns the same file name under ThumbCachePath. A folder that failed
            // once is remembered in dicErrorPath and goes straight to the fallback.
            string dir = Path.GetDirectoryName(thumbPath);
            dicErrorPath.TryGetValue(dir, out var canNotCreate);
            if (canNotCreate==false)
            {
                if (!Directory.Exists(dir))
                {
                    try
                    {
                        Directory.CreateDirectory(dir);
                        dicErrorPath[dir] = false;
                    }
                    catch
                    {
                        dicErrorPath[dir] = true;
                        //创建失败采用默认路径
                        thumbPath = Path.Combine(path, Path.GetFileName(thumbPath));
                    }
                }
                else
                {
                    dicErrorPath[dir] = false;
                }
            }
            else
            {
                thumbPath = Path.Combine(path, Path.GetFileName(thumbPath));
            }
            return thumbPath;
        }

        /// <summary>
        /// Runs after Verify on the last operation log. It rebuilds the material list, logs missing
        /// materials and relinks graffiti clips to their list entries. It then gives each material
        /// a placeholder or regenerated previews, and finally updates element properties when the
        /// stored version is outdated.
        /// </summary>
        private void RestoreProject(CsharpProjectModel model)
        {
            OperationLog operationLog = model._OperationLogs.LastOrDefault();

            if (operationLog == null)
            {
                return;
            }

            AddToMaterialModelList(model);

            //1.修复文件关联信息
            //检查所有素材是否notfound
            List<MaterialModel> notFoundList = model.MaterialModelList.Where(f => f.IsNotFound).ToList();

            //写log                
            ResourcesNotFoundWriteLogs(notFoundList);

            RestoreMaterialModel(operationLog, model.MaterialModelList);

            // Runs on thread-pool threads. A call may import the source file or extract a frame,
            // so a project with many materials does this work concurrently.
            Parallel.ForEach(model.MaterialModelList, (t) =>
            {
                CheckProjectResourceFile(operationLog, t, model.Type);
            });


            // SaveProjectCore stamps the current version on every save. The version decides
            // whether effect element properties are recovered for the project's aspect ratio.
            if (_ProjectVersionManage.CheckNeedUpdateVersion(model.Version))
            {
                //interpolation 替换效果xmd的个性化属性
                new ElementPropertyRecovery().UpdateElementsProperty(operationLog, model.AspectRatio);
            }
        }

        /// <summary>
        /// RestoreMaterialModel
        /// </summary>
        /// <param name="operationLog"></param>
        /// <param name="materialModelList"></param>
        private void RestoreMaterialModel(OperationLog operationLog, List<MaterialModel> materialModelList)
        {

            // A graffiti clip whose resource matches neither the preview nor the source of the
            // list material with its ID takes that list material and shows its preview. IDs match
            // because AddToMaterialModelList has just recomputed them from source paths.
            if (materialModelList == null || !materialModelList.Any())
            {
                return;
            }
            foreach ( var item in operationLog._videos)
            {
                if (item.RawModel._Type == MaterialType.Graffiti) {
                    string resource = item.GetResources();
                    MaterialModel materialModel = materialModelList.FirstOrDefault(m => m.ID == item.RawModel.ID);
                    if (materialModel != null && materialModel.PreviewPath != resource && materialModel.SourceFileAddress!=resource )
                    {
                        item.RawModel = materialModel;
                        item.SetResources(materialModel.PreviewPath);
                    }
                }
            }
        }
       
        /// <summary>
        /// AddToMaterialModelList
        /// </summary>
        /// <param name="model"></param>
        private void AddToMaterialModelList(CsharpProjectModel model)
        {
            // Recomputes each material ID as the MD5 of its source path, so the same file gives
            // the same ID everywhere. Entries already in the list are all kept. User graffiti
            // video clips (not placeholders) and user music are added only when their ID is new.
            OperationLog operationLog = model?._OperationLogs?.LastOrDefault();
            if (operationLog == null)
            {
                return;
            }
            List<MaterialModel> fModels = new List<MaterialModel>();

            foreach (var item in model.MaterialModelList)
            {
                if ( !string.IsNullOrEmpty(item.SourceFileAddress))
                {
                    // Materials with an empty source keep their stored ID.
                    item.ID = MD5Utl.GetMD5String(item.SourceFileAddress);
                }
                fModels.Add(item);
            }

            foreach (MaterialModel item in operationLog._videos
                .Where(clip=>!clip.RawModel.IsSystem && clip.RawModel._Type == 
                MaterialType.Graffiti && !clip.PlaceholderMedia).Select(clip => clip.RawModel))
            {
                if (!string.IsNullOrEmpty(item.SourceFileAddress))
                {
                    // The IDs are changed on the clips' own raw model objects, which are then
                    // shared with the list. Later fixes to list entries therefore reach those
                    // clips too.
                    item.ID = MD5Utl.GetMD5String(item.SourceFileAddress);
                }
                if (!fModels.Any(t => t.ID == item.ID))
                {
                    fModels.Add(item);
                }
            }
            foreach (MaterialModel item in operationLog._Audios
                .Where(clip => !clip.ClipData.RawModel.IsSystem && clip.ClipData.RawModel._Type == MaterialType.Music).Select(clip => clip.ClipData.RawModel))
            {
                if (!string.IsNullOrEmpty(item.SourceFileAddress))
                {
                    item.ID = MD5Utl.GetMD5String(item.SourceFileAddress);
                }
                if (!fModels.Any(t => t.ID == item.ID))
                {
                    fModels.Add(item);
                }
            }
            // The list is refilled in place, so other holders of the same list object see the new
            // contents.
            model.MaterialModelList.Clear();
            model.MaterialModelList.AddRange(fModels);
        }

        /// <summary>
        /// media material not found
        /// </summary>
        /// <param name="material">media material model</param>
        /// <param name="operation"></param>
        /// <param name="projectType"></param>
        private void MediaNotFound(MaterialModel material, OperationLog operation, string projectType)
        {
            // Points a missing video or picture material and its flagged clips at the "not found"
            // image, and switches those clips to the freeimage service. Template clips keep their
            // resource and the material's category becomes Pictures, while other projects show the
            // placeholder as the resource.
            string old = material.SourceFileAddress;
            string defaultFile = Path.Combine(PathUtils.ImagesAppPath, "not found.png");
            string redBgFile = Path.Combine(PathUtils.ImagesAppPath, "red_bg.png");

            material.PreviewPath = defaultFile;
            material.Category = projectType=="Movie Template" ? MediaType.Pictures : material.Category;
            material.ThumImagePath = defaultFile;
            material.NotFoundThumImage = redBgFile;

            operation._videos.ForEach(clipContent =>
            {
                if (clipContent.RawModel.ID == material.ID && clipContent.RawModel.IsNotFound)
                {
                    clipContent.RawModel.PreviewPath = material.PreviewPath;
                    clipContent.RawModel.ThumImagePath = material.ThumImagePath;
                    clipContent.MltService = "freeimage";
                    string resource= projectType == "Movie Template" ? clipContent.Resource : defaultFile;
                    clipContent.SetResources(resource);
                }
            });
        }
        /// <summary>
        /// music material not found
        /// </summary>
        /// <param name="material">music material model</param>
        /// <param name="operation"></param>
        private void MusicNotFound(MaterialModel material, OperationLog operation)
        {
            // Turns a missing music material and its flagged audio clips into still-image clips
            // showing the audio placeholder. The clip Type is set to Video and the service to
            // freeimage.
            string defaultFile = Path.Combine(PathUtils.ImagesAppPath, "audio not found.png");
            string redBgFile = Path.Combine(PathUtils.ImagesAppPath, "red_bg.png");
            material.NotFoundThumImage = redBgFile;
            material.ThumImagePath = defaultFile;
            material.PreviewPath = defaultFile;

            operation._Audios.ForEach(clipContent =>
            {
                if (clipContent.ClipData.RawModel.ID == material.ID && clipContent.ClipData.RawModel.IsNotFound)
                {
                    clipContent.ClipData.RawModel.NotFoundThumImage = material.NotFoundThumImage;
                    clipContent.ClipData.RawModel.ThumImagePath = material.ThumImagePath;
                    clipContent.ClipData.RawModel.PreviewPath = material.PreviewPath;
                    clipContent.ClipData.Resource = material.ThumImagePath;
                    clipContent.ClipData.Type = ClipType.Video.ToString();
                    clipContent.ClipData.MltService = "freeimage";
                }
            });
        }

        /// <summary>
        /// CheckProjectResourceFile
        /// </summary>
        /// <param name="operation"></param>
        /// <param name="material"></param>
        private void CheckProjectResourceFile(OperationLog operation, MaterialModel material, string projectType)
        {
            // Materials without a source are skipped. Missing ones get a placeholder by type, and
            // types other than graffiti and music are left as they are. Found ones have a missing
            // preview or thumbnail regenerated, and the new paths are pushed to the video clips
            // with the same ID.
            if (string.IsNullOrEmpty(material.SourceFileAddress))
            {
                return;
            }
            if (material.IsNotFound)
            {
                if (material._Type == MaterialType.Graffiti)
                {
                    MediaNotFound(material, operation, projectType);
                }
                else if (material._Type == MaterialType.Music)
                {
                    MusicNotFound(material, operation);
                }
                return;
            }

            bool isUpdate = false;
            string previewPath = "";
            string thumImagePath = "";
            // When the preview was missing and the thumbnail is missing too, the thumbnail takes
            // the preview path. The next check then only regenerates it if that path still does
            // not exist.
            if (!File.Exists(material.PreviewPath))
            {
                isUpdate = true;
                RecoveryPreview(material);
                previewPath = material.PreviewPath;
                if (!File.Exists(material.ThumImagePath))
                {
                    material.ThumImagePath = previewPath;
                }
                thumImagePath = material.ThumImagePath;
            }

            if (!File.Exists(material.ThumImagePath))
            {
                isUpdate = true;
                RecoveryThumb(material);
                previewPath = material.PreviewPath;
                thumImagePath = material.ThumImagePath;
            }

            if (isUpdate)
            {
                operation._videos.ForEach(clipContent =>
                {
                    if (clipContent.RawModel.ID == material.ID)
                    {
                        clipContent.RawModel.PreviewPath = previewPath;
                        clipContent.RawModel.ThumImagePath = thumImagePath;
                        // The clip's resource is set to the preview path, so a clip shows whatever
                        // preview was recovered.
                        clipContent.SetResources(previewPath);
                    }
                });
            }
        }

        /// <summary>
        /// Recoveries the preview. 
        /// </summary>
        /// <param name="material">The material.</param>
        private void RecoveryPreview(MaterialModel material)
        {
            // Imports the source file again to produce fresh preview files, then moves them to the
            // paths already recorded on the material. The material's paths stay the same, and
            // nothing happens when the import returns null.
            MaterialModel model = m_fileOpration.GetModelByFileImport(material.SourceFileAddress, m_thumbService, 0);

            if (model != null)
            {
                ReNameFile(model.PreviewPath, material.PreviewPath);
                ReNameFile(model.ThumImagePath, material.ThumImagePath);
            }
        }

        /// <summary>
        /// The extension is taken from the recorded preview before a missing preview is replaced by
        /// the source file. Video thumbnails grab the picture at half of FpsLength, and image
        /// thumbnails are a generated preview moved into place. Other extensions produce nothing.
        /// </summary>
        private void RecoveryThumb(MaterialModel material)
        {
            string path = PathUtils.ThumbCachePath;
            string ext = Path.GetExtension(material.PreviewPath);
            if (!File.Exists(material.PreviewPath))
            {
                material.PreviewPath = material.SourceFileAddress;
            }
            // A thumbnail whose folder no longer exists is redirected to ThumbCachePath with the
            // same file name.
            if (!Directory.Exists(Path.GetDirectoryName(material.ThumImagePath)))
            {
                material.ThumImagePath = Path.Combine(path, Path.GetFileName(material.ThumImagePath));
            }
            if (m_fileOpration.VideoTypeList.Contains(ext, StringComparer.OrdinalIgnoreCase)) // 素材为视频
            {
                m_fileOpration.GetCurrentPicture(material.PreviewPath, material.ThumImagePath, material.FpsLength / 2);
            }
            else if (m_fileOpration.ImageTypeList.Contains(ext, StringComparer.OrdinalIgnoreCase)) // 素材为图片
            {
                string tempFile;
                string tarFile = m_fileOpration.GetPicturePreviewPath(material.PreviewPath, m_thumbService, out tempFile);
                ReNameFile(tarFile, material.ThumImagePath);
            }
        }

        private void ReNameFile(string srcFileName, string destFileName)
        {
            // Moves only when the source exists and the target does not, so existing files are
            // never overwritten. Errors are swallowed without logging.
            if (File.Exists(srcFileName) && !File.Exists(destFileName))
            {
                try
                {
                    File.Move(srcFileName, destFileName);
                }
                catch (Exception) { }
            }
        }

        private void DeleteFile(string[] paths)
        {
            // Deletes the listed paths that exist. An exception goes to the caller, which stops
            // the remaining deletions.
            for (int i = 0; i < paths.Length; i++)
            {
                if (File.Exists(paths[i]))
                {
                    File.Delete(paths[i]);
                }
            }
        }

        /// <summary>
        /// 删除最近工程缓存目录中的工程文件和临时html文件
        /// </summary>
        protected override void DeleteProjectFile(CsharpProjectModel project)
        {
            // The project argument is not used. This clears .mmm and .tpl files from every
            // recent-project folder and every HTML file in the temp cache, but keeps the
            // .projconfig records, C++ files and images. The first exception ends the sweep and is
            // logged.
            try
            {
                if (Directory.Exists(PathUtils.RecentProjectsCachePath))
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(PathUtils.RecentProjectsCachePath);

                    var dirs = dirInfo.GetDirectories();
                    for (int i = 0; i < dirs.Length; i++)
                    {
                        DeleteFile(Directory.GetFiles(dirs[i].FullName, "*" + CsharpProjectExtName));
                        DeleteFile(Directory.GetFiles(dirs[i].FullName, "*" + CsharpTplProjectExtName));
                    }
                }
                if (Directory.Exists(PathUtils.TempFilesCachPath))
                {
                    DeleteFile(Directory.GetFiles(PathUtils.TempFilesCachPath, "*.html"));
                }
            }
            catch (Exception ex)
            {
                Loger.Log(LogType.Fatal, ex.Message);
            }
        }

        /// <summary>
        /// 验证保存工程的扩展名是否正确
        /// </summary>
        /// <param name="savePath">需要保存的路径</param>
        private string VerifyFileExtension(string savePath)
        {
            // Appends .tpl or .mmm when the path lacks it, judged by CurrentProject's type rather
            // than by the project being saved. Example: "D:\p\Trip" for a normal project becomes
            // "D:\p\Trip.mmm".
            string saveFile = savePath;
            if (CurrentProject.Type == "Movie Template") //模板
            {
                if (!saveFile.EndsWith(CsharpTplProjectExtName))
                {
                    saveFile = savePath + CsharpTplProjectExtName;
                }
            }
            else if (!saveFile.EndsWith(CsharpProjectExtName))
            {
                saveFile = savePath + CsharpProjectExtName;
            }

            return saveFile;
        }

        /// <summary>
        /// Order of a save: prepare m_saveDir, have the C++ side write project.xml there, and
        /// serialize the model beside it. Then copy the display image, write the recent record and
        /// generate a template if configured. Finally compress everything to the save path and
        /// delete files left from the previous save. Each step needs the files the earlier ones
        /// wrote.
        /// </summary>
        protected override void SaveProjectCore(string savePath, CsharpProjectModel project, EPort in_ePort, bool isAutoSave)
        {
            Loger?.Log(LogType.Info, "start save project[" + savePath + "]");
            savePath = VerifyFileExtension(savePath);
            Loger?.Log(LogType.Info, "check project file extension [" + savePath + "]");
            //查看该文件目录是否存在
            string saveFile = Path.GetFileNameWithoutExtension(savePath);
            // The project name is the save file name without extension, which OpenProjectCore
            // later uses to find the model inside the archive.
            project.SavePath = savePath;
            project.Name = saveFile;
            project.Version = _ProjectVersionManage.GetCurrentVersion();
            //初始化路径
            string[] srcRecentFiles = InitSaveDir(project.Id);

            // InitSaveDir has set m_saveDir to RecentProjectsCachePath\<Id>. srcRecentFiles is the
            // folder's content before this save, deleted at the end.
            string csharpProjFileName = string.Empty;
            if (project.Type == "Movie Template") //模板项目
            {
                csharpProjFileName = saveFile + CsharpTplProjectExtName;
            }
            else
            {
                csharpProjFileName = saveFile + CsharpProjectExtName;//项目
            }
            project.CsharpProjectSavePath = Path.Combine(m_saveDir, csharpProjFileName);
            var desFile = Path.Combine(m_saveDir, CppProjectName + CppProjectExtName);
            ProjectContent content = new ProjectContent
            {
                FileName = desFile
            };

            // The command carries only the target file name, and the C++ side writes the file
            // itself. A false reply throws, and SaveProject and AutoSaveProject catch and log the
            // exception.
            CommandModel cmd = m_ipcContainer.BuildCommand(MovieCommand.SAVE_PROJECT, content, false);

            if (!m_ipcContainer.Send(in_ePort, cmd, 60000).ToBoolean())
            {
                throw new Exception("Failed to save C + + Project[" + desFile + "]");
            }

            // A successful reply without the file on disk is also treated as a failure.
            if (!File.Exists(desFile))
            {
                throw new ArgumentNullException("Save C++ Project Error,file[" + desFile + "] is null");
            }
            else
            {
                project.CppProjectSavePath = desFile;
                Loger?.Log(LogType.Info, "save c++ project file [" + desFile + "] success");
            }
            //校验数据
            VerifyProjectData(project, desFile);

            // VerifyProjectData only logs mismatches between the model and the C++ file, so the
            // save goes on either way.
            ISerializer s = MovieMaker.Common.Factory.SerializerFactory.GetSerializer(SerializerProviderType.DataContract, Loger);

            if (s == null)
            {
                throw new NullReferenceException("serilizer");
            }
            // The model is serialized after CppProjectSavePath is set, so the stored model records
            // the cache path of project.xml.
            s.Serialize(project, project.CsharpProjectSavePath);
            if (!File.Exists(project.CsharpProjectSavePath))
            {
                throw new ArgumentNullException("Save csharp Project Error,file[" + project.CsharpProjectSavePath + "] is null");
            }

            Loger?.Log(LogType.Info, "save csharp project file [" + project.CsharpProjectSavePath + "] success");

            // The first video clip's thumbnail becomes the project's display image, copied into
            // m_saveDir with overwrite.
            var firstClip = project._OperationLogs.FirstOrDefault()._videos.FirstOrDefault();

            if (firstClip != null && firstClip.RawModel != null)
            {
                string imagePath = firstClip.RawModel.ThumImagePath;

                if (File.Exists(imagePath))
                {
                    string fileName = Path.GetFileName(imagePath);

                    string desPath = Path.Combine(m_saveDir, fileName);

                    try
                    {
                        File.Copy(imagePath, desPath, true);
                    }
                    catch (Exception ex)
                    {
                        Loger?.Log(LogType.Fatal, "copy diaplay image[" + imagePath + "] to [" + desPath + "] fail", ex);
                    }

                    project.DisplayImg = desPath;
                }
            }

            string recentProjectFile = string.Empty;

            //触发成功后存放当前工程信息
            try
            {
                // Must run while the model file is still in m_saveDir, because SaveRecent reads
                // its size and write time.
                recentProjectFile = SaveRecent(project, isAutoSave);
            }
            catch (Exception ex)
            {
                Loger?.Log(LogType.Fatal, "save recent project file fail", ex);
            }

            Loger?.Log(LogType.Info, "save recent project file " + (string.IsNullOrEmpty(recentProjectFile) ? "fail" : "success"));

            // For a manual save a missing recent record is only logged. An auto-save without one
            // fails.
            if (string.IsNullOrEmpty(recentProjectFile) && isAutoSave)
            {
                throw new ArgumentNullException("save recent project fail");                
            }

            // The template is generated from the two project files, so before ProjectFileAllMove
            // moves them away.
            this.SaveAsTemplate(project);

            //保证项目相关文件置入目标保存路径，并压缩工程
            bool isMoveSuccess = ProjectFileAllMove(project);

            // Deletes the previous save's leftovers but spares the display image and the new
            // recent record, which both live in m_saveDir.
            DeleteRecentFiles(srcRecentFiles, project.DisplayImg, recentProjectFile);

            Loger?.Log(LogType.Info, "save project[" + savePath + "] end");


            // Backups older than now are removed only after a manual save whose archive was
            // written. Templates and projects have separate backup folders.
            if (!isAutoSave && isMoveSuccess)
            {
                string backupProjectDir = (project.Type == "Movie Template") ? "Template" : "Project";

                DeleteAutoSaveProject(DateTime.UtcNow, backupProjectDir);
            }
        }

        /// <summary>
        /// Loads the C++ file with external resolution turned off and checks that its text filter
        /// IDs and composition transition IDs exist in the model. It returns false after logging
        /// the missing IDs, for example " t1 t7". A load or query exception is logged and still
        /// yields true.
        /// </summary>
        private bool VerifyProjectData(CsharpProjectModel project, string cppProjectFile)
        {
            try
            {
                OperationLog log = project._OperationLogs[0];
                XmlDocument xd = new XmlDocument();
                xd.XmlResolver = null;
                xd.Load(cppProjectFile);
                StringBuilder builder = new StringBuilder();
                //校验字幕xml
                VerifyText(log, xd, ref builder);
                //校验转场id
                VerifyTransition(log, xd, ref builder);

                if (builder.Length > 0)
                {
                    Loger?.Log(LogType.Info, project.Name + " verify project fail." + builder.ToString());
                    return false;
                }
            }
            catch (Exception ex)
            {

                Loger?.Log(LogType.Error, project.Name + " verify project exception", ex);
            }

            return true;
        }

        /// <summary>
        /// VerifyText
        /// </summary>
        /// <param name="log"></param>
        /// <param name="xmlDocument"></param>
        private void VerifyText(OperationLog log, XmlDocument xmlDocument, ref StringBuilder builder)
        {
            // Filter IDs in the C++ file are matched against track segment IDs, since
            // ConvertToClip gives a converted text clip its filter's ID.
            XmlNodeList nodeList = xmlDocument.SelectNodes("/MovieMaker/Filters/Filter/ID");
            foreach (XmlNode node in nodeList)
            {
                string ID = node.InnerText;
                if (!log.Tracks.Exists(k=>k.Segments.Exists(t=>t.ID == ID)))
                {
                    builder.Append(" ").Append(ID);
                }

            }
        }
        /// <summary>
        ///  VerifyTransition
        /// </summary>
        /// <param name="log"></param>
        /// <param name="xmlDocument"></param>
        private void VerifyTransition(OperationLog log, XmlDocument xmlDocument, ref StringBuilder builder)
        {
            // Only transitions under composition tracks are checked, against the model's
            // transition list by ID.
            XmlNodeList nodes = xmlDocument.SelectNodes("/MovieMaker/Tracks[@type='composition']/Track/Transitions/Transition/ID");
            foreach (XmlNode node in nodes)
            {
                string ID = node.InnerText;
                if (!log._transitions.Exists(t => t.ID == ID))
                {
                    builder.Append(" ").Append(ID);
                }
            }
        }

        /// <summary>
        /// save to template
        /// </summary>
        /// <param name="project"></param>
        private void SaveAsTemplate(CsharpProjectModel project)
        {
            //仅打开处理
            const string IS_TPL = "IsTpl";
            
            // Template generation only happens when the application config has IsTpl set to "1".
            // It runs within the save, while the project files are still in place; its errors
            // are logged by the service and not seen here.
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            // The setting is read from the executable's own config file on each save. The template
            // name is "tpl_" followed by the local time to four fractional-second digits.
            if (config.AppSettings.Settings.AllKeys.Contains(IS_TPL) && config.AppSettings.Settings[IS_TPL].Value == "1")
            {
                // OpenTplPath is called only when GenerateTemplate reports success.
                var service = m_videoTemplateService;
                //生成模板
                if (service.GenerateTemplate("tpl_" + DateTime.Now.ToString("yyyyMMddHHmmssffff"), project))
                {
                    service.OpenTplPath();
                }
            }
        }


        /// <summary>
        /// 将保存的工程目录文件复制到临时目录，压缩后生成工程文件，临时目录删除
        /// </summary>
        /// <param name="project"></param>
        private bool ProjectFileAllMove(CsharpProjectModel project)
        {
            // Moves the model and project.xml from m_saveDir into ProjectTempCachPath\<Id> and
            // copies the text HTML and svg files in beside them. It then compresses that folder's
            // top-level files into the save folder and deletes the temporary folder. The return
            // value is the compression result.
            if (project == null)
                return false;
            // Template handling is chosen by the SavePath extension here, not by the project Type.
            bool istpl = project.SavePath.EndsWith(CsharpTplProjectExtName);
            //创建临时目录
            string tempSaveDir = Path.Combine(PathUtils.ProjectTempCachPath, project.Id);
            if (!Directory.Exists(tempSaveDir))
            {
                Directory.CreateDirectory(tempSaveDir);
            }
            string desProjectDir = Path.GetDirectoryName(project.SavePath);
            if (File.Exists(project.CsharpProjectSavePath))
            {
                // The model is stored under the save file's name, for example "Trip.mmm", which is
                // what OpenProjectCore expects to find as Name plus extension.
                string tempCsharpSavePath = Path.Combine(tempSaveDir, Path.GetFileName(project.SavePath));
                MoveFile(project.CsharpProjectSavePath, tempCsharpSavePath);
            }
            if (File.Exists(project.CppProjectSavePath))
            {
                string tempCppSavePath = Path.Combine(tempSaveDir, Path.GetFileName(project.CppProjectSavePath));
                MoveFile(project.CppProjectSavePath, tempCppSavePath);
            }
            string webSourceFile = "";
            string fullscreenWebSourceFile = "";
            string svgFile = string.Empty;
            string tempWebDesFile = "";
            string tempFullScreenWebDesFile = "";
            string tempSVGFile = string.Empty;
            //模板工程包含滤镜的html文件，其他工程包含轨道的html文件
            if (istpl)
            {
                // Templates keep text items as webvfxfilter filters, so their files are found by
                // filter ID. Other projects use text segments on tracks.
                foreach (AddFilterContent filterContent in project._OperationLogs.FirstOrDefault()._filters)
                {

                    if (filterContent.Title == "webvfxfilter")
                    {
                        if (filterContent.RawModel != null && filterContent.RawModel._Type == MaterialType.Text)
                        {
                            webSourceFile = Path.Combine(PathUtils.TempFilesCachPath, filterContent.ID + ".HTML");
                            fullscreenWebSourceFile = Path.Combine(PathUtils.TempFilesCachPath, filterContent.ID + "_fullscreen.HTML");
                            svgFile = Path.Combine(PathUtils.TempFilesCachPath, filterContent.ID + "_svg.png");
                            if (File.Exists(webSourceFile))
                            {                                
                                // Copies clear the read-only attribute so the temporary folder can
                                // be deleted afterwards.
                                tempWebDesFile = Path.Combine(tempSaveDir, filterContent.ID + ".HTML");
                                try
                                {
                                    File.Copy(webSourceFile, tempWebDesFile, true);
                                    File.SetAttributes(tempWebDesFile, FileAttributes.Normal);
                                }
                                catch (Exception ex)
                                {
                                    Loger.Log(LogType.Fatal, "copy " + webSourceFile + " to " + tempWebDesFile + " fail.", ex);
                                }
                            }
                            if (File.Exists(fullscreenWebSourceFile))
                            {
                                tempFullScreenWebDesFile = Path.Combine(tempSaveDir, filterContent.ID + "_fullscreen.HTML");
                                try
                                {
                                    File.Copy(fullscreenWebSourceFile, tempFullScreenWebDesFile, true);
                                    File.SetAttributes(tempFullScreenWebDesFile, FileAttributes.Normal);
                                }
                                catch (Exception ex)
                                {
                                    Loger.Log(LogType.Fatal, "copy " + fullscreenWebSourceFile + " to " + tempFullScreenWebDesFile + " fail.", ex);
                                }
                            }
                            // The text's svg image goes into the archive too; opening moves it back.
                            if (File.Exists(svgFile))
                            {
                                tempSVGFile = Path.Combine(tempSaveDir, Path.GetFileName(svgFile));
                                try
                                {
                                    File.Copy(svgFile, tempSVGFile, true);
                                }
                                catch (Exception ex)
                                {
                                    Loger.Log(LogType.Fatal, "copy " + svgFile + " to " + tempSVGFile + " fail.", ex);
                                }
                            }
                        }
                    }

                }
            }
            else
            {
                // Text segments name their files by clip ID, in the same form OpenProjectCore
                // moves back to TempFilesCachPath.
                foreach (AddTrackContent addTrackContent in project._OperationLogs.FirstOrDefault().Tracks)
                {
                    foreach (AddClipContent addClipContent in addTrackContent.Segments)
                    {
                        if (addClipContent.RawModel != null && addClipContent.RawModel._Type == MaterialType.Text)
                        {
                            webSourceFile = Path.Combine(PathUtils.TempFilesCachPath, addClipContent.ID + ".HTML");
                            fullscreenWebSourceFile = Path.Combine(PathUtils.TempFilesCachPath, addClipContent.ID + "_fullscreen.HTML");
                            svgFile = Path.Combine(PathUtils.TempFilesCachPath, addClipContent.ID + "_svg.png");
                            if (File.Exists(webSourceFile))
                            {
                                tempWebDesFile = Path.Combine(tempSaveDir, addClipContent.ID + ".HTML");
                                try
                                {
                                    File.Copy(webSourceFile, tempWebDesFile, true);
                                    File.SetAttributes(tempWebDesFile, FileAttributes.Normal);
                                }
                                catch (Exception ex)
                                {
                                    Loger.Log(LogType.Fatal, "copy " + webSourceFile + " to " + tempWebDesFile + " fail.", ex);
                                }
                            }
                            if (File.Exists(fullscreenWebSourceFile))
                            {
                                tempFullScreenWebDesFile = Path.Combine(tempSaveDir, addClipContent.ID + "_fullscreen.HTML");
                                try
                                {
                                    File.Copy(fullscreenWebSourceFile, tempFullScreenWebDesFile, true);
                                    File.SetAttributes(tempFullScreenWebDesFile, FileAttributes.Normal);
                                }
                                catch (Exception ex)
                                {
                                    Loger.Log(LogType.Fatal, "copy " + fullscreenWebSourceFile + " to " + tempFullScreenWebDesFile + " fail.", ex);
                                }
                            }
                            // The text's svg image goes into the archive too; opening moves it back.
                            if (File.Exists(svgFile))
                            {
                                tempSVGFile = Path.Combine(tempSaveDir, Path.GetFileName(svgFile));
                                try
                                {
                                    File.Copy(svgFile, tempSVGFile, true);
                                }
                                catch (Exception ex)
                                {
                                    Loger.Log(LogType.Fatal, "copy " + svgFile + " to " + tempSVGFile + " fail.", ex);
                                }
                            }
                        }
                    }
                }

            }
           
            // Only the top-level files of the temporary folder go into the archive.
            string[] files = Directory.GetFiles(tempSaveDir);

            // The archive is named after the model file, which is normally the file name of
            // SavePath, so it lands at the path the user chose.
            string  desProject = Path.Combine(desProjectDir, Path.GetFileName(project.CsharpProjectSavePath));

            bool result = CompressUtl.CompressMulti(files, desProject);

            Loger?.Log(LogType.Info, "compress " + desProject + " " + (result ? "success" : "fail"));

            // The temporary folder, including the moved project files, is removed whether or not
            // compression succeeded.
            try
            {
                //删除存储的临时目录
                Directory.Delete(tempSaveDir, true);
            }
            catch (Exception ex)
            {
                Loger?.Log(LogType.Fatal, "delete project temp directory " + tempSaveDir + " fail", ex);
            }
            return result;
        }
        /// <summary>
        /// Copies with overwrite, then deletes the source. A missing source is ignored, and a
        /// failed copy keeps the source. Both steps only log their failures and never throw.
        /// </summary>
        private void MoveFile(string sourceFile,string desFile)
        {
            if (File.Exists(sourceFile))
            {                
                try
                {
                    File.Copy(sourceFile, desFile, true);
                }
                catch (Exception ex)
                {
                    Loger?.Log(LogType.Fatal, "copy " + sourceFile + " to " + desFile + " fail.", ex);
                    return;
                }
                try
                {
                    File.Delete(sourceFile);
                }
                catch (Exception ex)
                {
                    Loger?.Log(LogType.Fatal, "delete " + sourceFile + " fail.", ex);
                }
            }
        }
        /// <summary>
        /// need save directory
        /// </summary>
        private string m_saveDir = "";

        /// <summary>
        /// Ensures the cache folder and the per-Id folder exist. For an existing folder it returns
        /// a snapshot of its entries and clears read-only on its files so they can be overwritten
        /// or deleted. A newly created folder yields null.
        /// </summary>
        private string[] InitSaveDir(string dirName)
        {
            if (!Directory.Exists(PathUtils.RecentProjectsCachePath))
            {
                Directory.CreateDirectory(PathUtils.RecentProjectsCachePath);
            }
            string[] srcFiles = null;
            m_saveDir = Path.Combine(PathUtils.RecentProjectsCachePath, dirName);

            if (Directory.Exists(m_saveDir))
            {
                srcFiles = Directory.GetFileSystemEntries(m_saveDir);
                foreach (string file in srcFiles)
                {
                    if (File.Exists(file))
                    {
                        FileInfo fInfo = new FileInfo(file);
                        if (fInfo.Attributes.ToString().IndexOf("ReadOnly") != -1)
                        {
                            // Setting Normal clears every other attribute of the file as well as
                            // read-only.
                            fInfo.Attributes = FileAttributes.Normal;
                        }
                    }
                }
            }
            else
            {
                Directory.CreateDirectory(m_saveDir);
            }

            return srcFiles;
        }

        private void DeleteRecentFiles(string[] srcRecentFiles,string displayImage,string recentProjectFile)
        {
            // Deletes the snapshot taken before the save, except the display image and the recent
            // record, compared by exact path. Each failure is logged and the loop goes on.
            if (srcRecentFiles == null || srcRecentFiles.Length == 0)
            {
                return;
            }
            foreach (var item in srcRecentFiles)
            {
                if (!string.Equals(item, displayImage) && !string.Equals(item,recentProjectFile))
                {
                    try
                    {
                        File.Delete(item);
                        Loger?.Log(LogType.Info, "delete recent file[" + item + "] success");

                    }
                    catch (Exception ex)
                    {
                        Loger?.Log(LogType.Fatal, "delete recent file[" + item + "] fail.", ex);
                    }
                }
            }
        }

        private string SaveRecent(CsharpProjectModel projectModel, bool isAutoSave)
        {
            // Despite its name this is a file path. For example, SavePath "D:\p\Trip.mmm" gives
            // m_saveDir\Trip.projconfig, which is the name DeleteRecentProject later looks for.
            string saveDir = Path.Combine(m_saveDir, Path.GetFileNameWithoutExtension(projectModel.SavePath) + RecentProjectExtName);

            ISerializer s = SerializerFactory.GetSerializer(SerializerProviderType.DataContract, Loger);

            if (s == null)
            {
                throw new NullReferenceException("serilizer");
            }
            // Reads the model file that SaveProjectCore has just written into m_saveDir, before
            // ProjectFileAllMove moves it.
            FileInfo fInfo = FileSystem.GetFileInfo(projectModel.CsharpProjectSavePath);

            RecentProjectModel model = new RecentProjectModel()
            {
                CppSavePath = projectModel.CppProjectSavePath,
                CreateTime = projectModel.CreationTime,
                CsharpSavePath = projectModel.CsharpProjectSavePath,
                DisplayImg = projectModel.DisplayImg,
                SavePath = projectModel.SavePath,
                Name = projectModel.Name,
                Version = projectModel.Version,
                LastEditTime = fInfo.LastWriteTime,
                Size = fInfo.Length,
                Type = projectModel.Type,
                IsAutoSave = isAutoSave
            };
           

            s.Serialize(model, saveDir);
            // An empty return means no record was written. SaveProjectCore treats that as fatal
            // only for auto-saves.
            if (!File.Exists(saveDir))
            {
                return string.Empty;
            }
            return saveDir;
        }

        public bool SaveProject(CsharpProjectModel projectModel, EPort in_ePort, bool isAutoSave)
        {
            // Refuses while AutoSaved or isSaving is set, and AutoSaveProject returns early on the
            // same flags.
            if (projectModel == null || AutoSaved || isSaving)
            {
                return false;
            }
            // The model's current SavePath is the target. VerifyFileExtension may still append the
            // extension.
            string oldSavePath = projectModel.SavePath;
            bool result = false;
            //保存
            try
            {
                if (projectModel == null)
                {
                    Loger?.Log(LogType.Info, "SaveProject fail the project is null");
                    return false;
                }
                // Any exception from the save is logged, and the call then returns false.
                SaveProjectCore(oldSavePath, projectModel, in_ePort, isAutoSave);
                AutoSaved = true;
                result = true;
            }
            catch (Exception ex)
            {
                Loger?.Log(LogType.Fatal, ex.Message, ex);
            }

            Loger.Log(LogType.Info, string.Format("project auto save({0}) file({1})", result, oldSavePath));
            return result;
        }

        /// <summary>
        /// AutoSaveProject
        /// </summary>
        /// <param name="in_ePort">The in ePort.</param>
        public override void AutoSaveProject(EPort in_ePort)
        {
            // Backs up only a changed project, and only when no save is running and AutoSaved is
            // clear.
            if (!Changed || AutoSaved || isSaving)
            {
                return;
            }

            string dir = Path.Combine(PathUtils.CachePath, "Backup", "Project");
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            //create save file
            //如果未保存过，则以未命名保存
            string name = "unnamed";
            //复制一份new工程，防止备份的时候因为工程该变导致备份工程错误
            CsharpProjectModel project = CurrentProject.Clone() as CsharpProjectModel;

            // The clone is what SaveProjectCore rewrites (paths, name, version), so the open
            // project's own paths are untouched.
            if (project == null)
            {
                return;
            }

            // A project saved before keeps its model file name, while one never saved is backed up
            // as "unnamed".
            if (Saved && CurrentProject != null && !string.IsNullOrEmpty(project.CsharpProjectSavePath))
            {
                name = Path.GetFileNameWithoutExtension(project.CsharpProjectSavePath);
            }

            // A null anywhere in the chain compares unequal to 0, so only an existing, empty video
            // list stops the backup.
            if (project._OperationLogs?.FirstOrDefault()?._videos?.Count == 0)
            {
                return;
            }

            // The time uses spaces instead of colons, which are not allowed in Windows file names.
            // Example: "Trip-" followed by the date and "HH mm ss" and then ".mmm".
            string fileName = name + "-" + DateTime.Now.ToString("yyyy-MM-dd HH mm ss") + CsharpProjectExtName;

            string file = Path.Combine(dir, fileName);
            bool result = false;

            DateTime autoSaveTime = DateTime.UtcNow;

            try
            {
                if (project == null)
                {
                    Loger?.Log(LogType.Info, "SaveProject fail the project is null");
                    return;
                }
                // The time is taken just before the save starts, so the pruning below removes
                // older backups but not the one being written now.
                autoSaveTime = DateTime.UtcNow; 
                Loger?.Log(LogType.Info, "start auto save project file[" + file + "]");
                SaveProjectCore(file, project, in_ePort, true);
                Loger?.Log(LogType.Info, "auto save project file[" + file + "] success");

                AutoSaved = true;
                result = true;
            }
            catch (Exception ex)
            {
                Loger?.Log(LogType.Fatal, ex.Message, ex);
            }

            // Prunes only after a successful backup, so a failed backup leaves the older backups
            // in place.
            if (result)
            {
                //删除自动保存的
                DeleteAutoSaveProject(autoSaveTime,"Project");
            }
        }

        /// <summary>
        /// 重置备份工程信息
        /// </summary>
        /// <param name="pModel">备份工程模型</param>
        /// <param name="isAutoSave">是否另存</param>
        public override void ResetProject(CsharpProjectModel pModel, bool isAutoSave)
        {
            // Clears the three save paths and marks the project unsaved and changed. The next
            // auto-save therefore runs and names its backup "unnamed".
            if (isAutoSave)//另存
            {
                pModel.SavePath = string.Empty;
                pModel.CsharpProjectSavePath = string.Empty;
                pModel.CppProjectSavePath = string.Empty;
                Saved = false;
                Changed = true;
            }
        }

        /// <summary>
        /// delete auto save project file
        /// </summary>
        public override void DeleteAutoSaveProject(string backupProject = "Project")
        {
            //删除当前时间之前的
            DeleteAutoSaveProject(DateTime.UtcNow, backupProject);
        }

        /// <summary>
        /// Deletes each backup in Backup\&lt;backupProject&gt; last written before time, removing
        /// its matching recent record first. A failure on one file is logged and the rest go on.
        /// </summary>
        private void DeleteAutoSaveProject(DateTime time,string backupProject="Project")
        {
            string dir = Path.Combine(PathUtils.CachePath, "Backup", backupProject);
            if (!Directory.Exists(dir))
            {
                return;
            }
            try
            {
                string[] files = Directory.GetFiles(dir);
                if (files != null && files.Length != 0)
                {
                    foreach (var file in files)
                    {
                        FileInfo fileInfo = new FileInfo(file);
                        if (fileInfo.Exists && fileInfo.LastWriteTimeUtc < time)
                        {
                            //删除recent project
                            DeleteRecentProject(file, time);
                            try
                            {
                                File.Delete(file);
                                Loger?.Log(LogType.Info, "delete auto save project file[" + file + "] success");

                            }
                            catch (Exception ex)
                            {
                                Loger.Log(LogType.Error, "Delete auto save project file fail.", ex);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Loger.Log(LogType.Error, "Delete auto save project file fail.", ex);
            }
        }

        /// <summary>
        /// 删除与工程文件同名的最近工程记录
        /// </summary>
        /// <param name="projectFile"></param>
        private bool DeleteRecentProject(string projectFile, DateTime time)
        {
            //删除最近文件
            bool result = false;
            // The backup's recent record shares its base name, because SaveRecent names records
            // after SavePath. For example, "unnamed-<time>.mmm" pairs with
            // "unnamed-<time>.projconfig".
            string fileName = Path.GetFileNameWithoutExtension(projectFile);
            string dir = PathUtils.RecentProjectsCachePath;

            string[] dirs = Directory.GetDirectories(dir);
            //先删除空的目录
            if (dirs != null && dirs.Length != 0)
            {
                // Before searching, removes every recent-project folder that is empty or holds no
                // .projconfig record. Folders in use keep their record and survive.
                foreach (var item in dirs)
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(item);
                    if (dirInfo?.GetFiles()?.Length == 0 || !Array.Exists(dirInfo.GetFiles(), (t) => string.Equals(Path.GetExtension(t.Name), RecentProjectExtName)))
                    {
                        Loger?.Log(LogType.Info, "delete empty recent project[" + item + "]");
                        try
                        {
                            dirInfo.Delete(true);
                        }
                        catch (Exception ex)
                        {
                            Loger?.Log(LogType.Error, "delete recent project[" + item + "] fail", ex);
                        }
                    }
                }
            }

            // Searches all subfolders and deletes the first record with the same base name. The
            // result is true only if a record was deleted.
            string[] files = Directory.GetFiles(dir, "*" + RecentProjectExtName, SearchOption.AllDirectories);

            if (files != null && files.Length != 0)
            {
                string saveFile = string.Empty;

                foreach (var file in files)
                {
                    string name = Path.GetFileNameWithoutExtension(file);
                    if (fileName == name)
                    {
                        saveFile = file;
                        break;
                    }
                }

                if (!string.IsNullOrEmpty(saveFile))
                {
                    Loger?.Log(LogType.Info, "start delete recent project " + saveFile);
                    try
                    {
                        File.Delete(saveFile);
                        result = true;
                        Loger?.Log(LogType.Info, "delete recent project " + saveFile + " success");

                    }
                    catch (Exception ex)
                    {
                        Loger.Log(LogType.Error, "delete recent project fail.", ex);
                    }
                }
            }

            return result;
        }
        #endregion
    }
}
