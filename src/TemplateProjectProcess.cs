/*
 * Runs a background auto-save for the template editor and keeps one backup of the template being
 * edited. Start resolves nothing itself: services come from the application container when the
 * singleton is first built, and Start supplies the project manager and the editor view model. A
 * loop wakes every 20 seconds and, if the template has unsaved changes, builds a fresh project
 * model and saves it to a timestamped .tpl file in the cache backup folder, replacing the previous
 * "Template" auto-save. Photo-album templates also get their background images and a texts XML
 * file copied into the project's recent-projects folder. Stop ends the loop and deletes the
 * auto-save.
 */
using MovieMaker.Bll.Services;
using MovieMaker.Common;
using MovieMaker.Common.Base;
using MovieMaker.Common.Factory;
using MovieMaker.Common.Model;
using MovieMaker.Common.Utls;
using MovieMaker.Communication;
using MovieMaker.Communication.ITF;
using MovieMaker.DependencyInjection;
using MovieMaker.Infrastructure.Interfaces;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Models.JsonModels;
using MovieMaker.Models.Model.ProjectManagementModel;
using MovieMaker.Models.Model.Templates;
using MovieMaker.TemplateModule.Storage;
using MovieMaker.TemplateModule.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace MovieMaker.TemplateModule
{
    public class TemplateProjectProcess
    {
        /// <summary>
        /// Guards first creation of the shared instance; it is static so every caller locks the
        /// same object.
        /// </summary>
        private static object lockObj = new object();
        private static TemplateProjectProcess instance = null;
        private ILog m_logger;
        private IProjectManager m_projectManager;
        private IUserOperateData m_userOperateData;
        private IRotateFlipStateManager m_rotateFlipStateManager;
        private IFileOpration m_fileOpration;
        private IPCContainer m_ipcContainer;
        /// <summary>
        /// The running loop and its cancellation source; both are null while no loop runs, and
        /// Start relies on that to launch a new one.
        /// </summary>
        private Task task;
        private CancellationTokenSource tokenSource;
        /// <summary>
        /// Private so that Instance is the only way to get an object. Services are read from
        /// Application.Current, so the first Instance call must come after the application's
        /// services are registered. The project manager is not resolved here and arrives only
        /// through Start.
        /// </summary>
        private TemplateProjectProcess()
        {
            m_logger = DependencyInjection.ApplicationServiceExtensions.GetService<ILog>(Application.Current);
            m_userOperateData = DependencyInjection.ApplicationServiceExtensions.GetService<IUserOperateData>(Application.Current);
            m_rotateFlipStateManager = DependencyInjection.ApplicationServiceExtensions.GetService<IRotateFlipStateManager>(Application.Current);
            m_fileOpration = DependencyInjection.ApplicationServiceExtensions.GetService<IFileOpration>(Application.Current);
            m_ipcContainer = DependencyInjection.ApplicationServiceExtensions.GetService<IPCContainer>(Application.Current);
        }

        public static TemplateProjectProcess Instance
        {
            get
            {
                // Double-checked locking: the outer check skips the lock once the instance exists,
                // and the inner check stops two threads that both passed the outer check from each
                // building one.
                if (instance == null)
                {
                    lock (lockObj)
                    {
                        if (instance == null)
                        {
                            instance = new TemplateProjectProcess();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Any earlier loop is stopped first, so at most one loop serves one view model at a time.
        /// Stop depends on the project manager stored here, so Start must come before Stop.
        /// </summary>
        public void Start(TemplateEditViewModel templateEditVM, IProjectManager projectManager)
        {
            m_projectManager = projectManager;
            StopThread();
            // StopThread always leaves both fields null, so these checks pass and a new source and
            // task are made on each call.
            if (tokenSource == null)
            {
                tokenSource = new CancellationTokenSource();
            }
            if (task == null)
            {
                var token = tokenSource.Token;
                // The view model travels as the task state object and is cast back inside; a null
                // or wrong-typed argument makes the task end without starting a loop.
                task = Task.Factory.StartNew(param =>
                {
                    var templateData = param as TemplateEditViewModel;
                    if (templateData != null)
                    {
                        RunThread(templateData, token);
                    }
                }, templateEditVM, token);
            }

        }

        /// <summary>
        /// Takes the token captured at Start, not the field, because StopThread replaces the field
        /// with null.
        /// </summary>
        private async void RunThread(object templateData, CancellationToken token)
        {
            var templateEditVM = templateData as TemplateEditViewModel;
            if (templateEditVM == null)
            {
                return;
            }
            // The loop ends when the source it was started with is cancelled, so a later Start
            // that installs a new source ends an older loop.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Cancelling the token ends the 20-second wait early with
                    // TaskCanceledException, which is swallowed so the check below can end the
                    // loop without saving.
                    await Task.Delay(20000, token);
                }
                catch (TaskCanceledException)
                {
                }

                if (!token.IsCancellationRequested)
                {
                    AutoSaveTemplateProject(templateEditVM);
                }
            }
        }

        /// <summary>
        /// Cancels the loop and waits up to 100 ms for the task. A task still running is not
        /// disposed, and any error from waiting or disposing is only logged. Task is cleared in
        /// finally so the next Start can create a new one.
        /// </summary>
        private void StopThread()
        {
            if (tokenSource != null)
            {
                tokenSource.Cancel();
                tokenSource = null;
            }
            if (task != null)
            {
                try
                {
                    task.Wait(100);
                    if (task.Status != TaskStatus.Running)
                    {
                        task.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    m_logger.Log(LogFactory.LogType.Error, ex.StackTrace, ex);
                }
                finally
                {
                    task = null;
                }
            }
        }

        /// <summary>
        /// Removes the "Template" auto-save after stopping, so no backup outlives a normal close.
        /// </summary>
        public void Stop()
        {
            StopThread();
            this.m_projectManager.DeleteAutoSaveProject("Template");
        }


        /// <summary>
        /// Saves only when the editor reports changes not yet auto-saved; once a save succeeds,
        /// AutoSaved stays true and later passes do nothing until the editor resets it. A cloned
        /// project model supplies the template type and id.
        /// </summary>
        private void AutoSaveTemplateProject(TemplateEditViewModel templateEditVM)
        {
            if (templateEditVM == null || !templateEditVM.Changed || templateEditVM.AutoSaved)
            {
                return;
            }

            var projectModel = templateEditVM.ProjectModel.Clone() as ProjectManagementModel;
            var templateBackFolder = Path.Combine(PathUtils.CachePath, "Backup", "Template");
            if (!Directory.Exists(templateBackFolder))
            {
                Directory.CreateDirectory(templateBackFolder);
            }
            // The name is "unnamed-" plus the local time in yyyy-MM-dd HH mm ss form plus ".tpl";
            // spaces replace colons, which are not allowed in Windows file names.
            var projectName = "unnamed" + "-" + DateTime.Now.ToString("yyyy-MM-dd HH mm ss") + ".tpl";
            var projectSavePath = Path.Combine(templateBackFolder, projectName);
            ProjectManagerImpl project = null;
            ObservableCollection<StageViewModel> stages = null;
            // An empty type counts as "normal". A type that is neither "normal" nor "photoalbum"
            // builds no project, so nothing is saved or deleted.
            if (string.IsNullOrEmpty(projectModel.TplType) || projectModel.TplType == "normal")
            {
                try
                {
                    project = GetNormalProject(templateEditVM, projectSavePath, projectModel.Id);
                }
                catch (Exception ex)
                {
                    m_logger.Log(LogFactory.LogType.Warn, "create normal template project fail.", ex);
                }
            }
            else if (projectModel.TplType == "photoalbum")
            {
                try
                {
                    project = Get3DProject(templateEditVM, projectSavePath, projectModel.Id, out stages);
                }
                catch (Exception ex)
                {
                    m_logger.Log(LogFactory.LogType.Warn, "create 3d template project fail.", ex);
                }
            }
            // Building the project can throw and is only logged, so project stays null and
            // AutoSaved stays false. The next pass tries again, and the previous backup stays.
            if (project != null)
            {
                // The old auto-save is deleted only once a new project exists, just before saving,
                // so at most one "Template" auto-save is kept.
                m_projectManager.DeleteAutoSaveProject("Template");
                var result = SaveProject(project);
                // The operation is recorded whether or not the save succeeded; only a successful
                // save marks the view model as auto-saved.
                m_userOperateData.GeneralOperate("SaveProject", "SaveProject:" + project.CurrentProject.SavePath, false);
                if (result)
                {
                    templateEditVM.AutoSaved = true;
                }

                if (projectModel.TplType == "photoalbum")
                {
                    // The image and text copy is done only when the recent-projects folder named
                    // by the project id exists.
                    var autoSavePathonTemp = Path.Combine(PathUtils.RecentProjectsCachePath, project.CurrentProject.Id);
                    if (Directory.Exists(autoSavePathonTemp))
                    {
                        // This runs on the auto-save loop, where an error must not escape.
                        try
                        {
                            Copy3D(project.CurrentProject.Id, stages);
                        }
                        catch (Exception ex)
                        {
                            m_logger.Log(LogFactory.LogType.Warn, "copy 3d template files fail.", ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a new model instead of saving the editor's own: imported videos come from the
        /// view model, while audios, filters and the default audio are copied from the first
        /// operation log of the editor's model.
        /// </summary>
        private ProjectManagerImpl GetNormalProject(TemplateEditViewModel templateEditVM, string projectSavePath, string id)
        {
            var projectModel = new ProjectManagementModel();
            var operationLog = new OperationLog();
            operationLog._videos.AddRange(templateEditVM.ImportVideos);
            if (templateEditVM.ProjectModel != null)
            {
                var originModel = templateEditVM.ProjectModel._OperationLogs.FirstOrDefault();
                if (originModel._Audios != null)
                {
                    operationLog._Audios.AddRange(originModel._Audios);
                }
                if (originModel._filters != null)
                {
                    operationLog._filters.AddRange(originModel._filters);
                }
                if (originModel._DefaultAudio != null)
                {
                    operationLog._DefaultAudio = originModel._DefaultAudio;
                }
            }
            projectModel._OperationLogs.Add(operationLog);

            projectModel.TplType = "normal";
            projectModel.Type = "Movie Template";
            projectModel.XmlFile = templateEditVM.ProjectModel.XmlFile;

            var project = new ProjectManagerImpl(m_logger, m_userOperateData, m_fileOpration, new ThumbManager(m_logger, PathUtils.ThumbCachePath), m_ipcContainer, new VideoTemplateService(m_logger), m_rotateFlipStateManager);
            project.CurrentProject = projectModel;
            project.CurrentProject.SavePath = projectSavePath;
            // An empty id leaves the new model's own Id in place instead of the editor's id.
            if (!string.IsNullOrEmpty(id))
            {
                project.CurrentProject.Id = id;
            }
            return project;
        }

        /// <summary>
        /// Returns the manager's result so the caller can decide whether to set AutoSaved.
        /// </summary>
        private bool SaveProject(ProjectManagerImpl project)
        {
            return project.SaveProject(project.CurrentProject, EPort.Player, true);
        }

        /// <summary>
        /// Builds a photo-album project whose single video entry is a new AddMultClipContent with
        /// the editor's field values. Its sub-clip list holds the same items as the editor's, not
        /// copies. The editor's stages are also returned for the later file copy.
        /// </summary>
        private ProjectManagerImpl Get3DProject(TemplateEditViewModel templateEditVM, string projectSavePath, string projectId, out ObservableCollection<StageViewModel> stages)
        {
            var subClip = new AddMultClipContent
            {
                Out = templateEditVM.AddMultContent.Out,
                In = templateEditVM.AddMultContent.In,
                MltService = templateEditVM.AddMultContent.MltService,
                Property = templateEditVM.AddMultContent.Property,
                Length = templateEditVM.AddMultContent.Length,
                Title = templateEditVM.AddMultContent.Title,
                Repeat = templateEditVM.AddMultContent.Repeat,
                RepeatHead = templateEditVM.AddMultContent.RepeatHead,
                RepeatTail = templateEditVM.AddMultContent.RepeatTail,
                Resource = templateEditVM.AddMultContent.Resource,
                TrackID = templateEditVM.AddMultContent.TrackID,
                TransitionId = templateEditVM.AddMultContent.TransitionId,
                Type = templateEditVM.AddMultContent.Type,
                AttributeInfo = templateEditVM.AddMultContent.AttributeInfo,
                BlankLen = templateEditVM.AddMultContent.BlankLen,
                BlankLength = templateEditVM.AddMultContent.BlankLength,
                FilterContent = templateEditVM.AddMultContent.FilterContent,
                ID = templateEditVM.AddMultContent.ID,
                BeginTime = templateEditVM.AddMultContent.BeginTime,
                EndTime = templateEditVM.AddMultContent.EndTime,
            };
            //添加SubClips和第0次图片数据
            foreach (var item in templateEditVM.AddMultContent.SubClips)
            {
                subClip.SubClips.Add(item);
            }
            stages = templateEditVM.Stages;
            // A clip with a non-empty OldImgSource sets the thumbnail path of the sub-clip at the
            // clip's index j within its stage.
            for (int i = 0; i < stages.Count; i++)
            {
                for (int j = 0; j < stages[i].Clips.Count; j++)
                {
                    if (stages[i].Clips[j].OldImgSource != "")
                    {
                        subClip.SubClips[j].RawModel.ThumImagePath = stages[i].Clips[j].OldImgSource;
                    }
                }
            }

            //制作新的projectModel
            var projectModel = new ProjectManagementModel();
            projectModel.Id = projectId;

            var operationLog = new OperationLog();
            // The first sub-clip's raw model stands for the whole entry; with no sub-clips
            // FirstOrDefault gives null, this line throws, and the caller logs a warning and saves
            // nothing.
            subClip.RawModel = subClip.SubClips.FirstOrDefault().RawModel;
            operationLog._videos.Add(subClip);
            if (templateEditVM.ProjectModel != null)
            {
                var originModel = templateEditVM.ProjectModel._OperationLogs.FirstOrDefault();
                if (originModel._Audios != null)
                {
                    operationLog._Audios.AddRange(originModel._Audios);
                }
                if (originModel._filters != null)
                {
                    operationLog._filters.AddRange(originModel._filters);
                }
                if (originModel._DefaultAudio != null)
                {
                    operationLog._DefaultAudio = originModel._DefaultAudio;
                }
            }
            projectModel._OperationLogs.Add(operationLog);

            projectModel.TplType = "photoalbum";
            projectModel.Type = "Movie Template";
            projectModel.XmlFile = templateEditVM.ProjectModel.XmlFile;

            var project = new ProjectManagerImpl(m_logger, m_userOperateData, m_fileOpration, new ThumbManager(m_logger, PathUtils.ThumbCachePath), m_ipcContainer, new VideoTemplateService(m_logger), m_rotateFlipStateManager);
            project.CurrentProject = projectModel;
            project.CurrentProject.SavePath = projectSavePath;
            return project;
        }

        /// <summary>
        /// Both source folders come from the first clip of the first stage: the cache path is
        /// joined to its BoxModel.Html by plain concatenation, then "3dphoto/pic" for backgrounds
        /// and "3dphotoalbum/pic" for font backgrounds. Images go into the project's
        /// recent-projects folder, and the texts are written to a TextsXml file there.
        /// </summary>
        private void Copy3D(string projectId, ObservableCollection<StageViewModel> stages)
        {
            var sourceBg = Path.Combine(PathUtils.CachePath + stages[0].Clips[0].BoxModel.Html, "3dphoto", "pic");
            var sourcePlayPath = Path.Combine(PathUtils.CachePath + stages[0].Clips[0].BoxModel.Html, "3dphotoalbum", "pic");
            var projectPath = Path.Combine(PathUtils.RecentProjectsCachePath, projectId);
            CopyBackgroundImgToProject(sourceBg, sourcePlayPath, projectPath, stages);

            var textFilePath = Path.Combine(PathUtils.RecentProjectsCachePath, projectId, "TextsXml");
            CreateTextXmlFile(textFilePath, stages);
        }

        /// <summary>
        /// Only clips with a non-empty Html are copied. Each such clip brings its font background
        /// image, named by FontBgImg, and a background named by its box index plus one, so Index 2
        /// maps to bg_3.png.
        /// </summary>
        private void CopyBackgroundImgToProject(string sourceBgPath, string sourcePlayPath, string projectPath, ObservableCollection<StageViewModel> stages)
        {
            int index = 0;
            for (var i = 0; i < stages.Count; i++)
            {
                for (var j = 0; j < stages[i].Clips.Count; j++)
                {
                    if (stages[i].Clips[j].BoxModel.Html != "")
                    {
                        index = stages[i].Clips[j].BoxModel.Index + 1;
                        var sourceFontBgPath = Path.Combine(sourcePlayPath, stages[i].Clips[j].BoxModel.FontBgImg);
                        var projectFontBgPath = Path.Combine(projectPath, stages[i].Clips[j].BoxModel.FontBgImg);
                        // The target is deleted first because File.Copy without overwrite throws
                        // when the destination exists. If the source is missing, the target stays
                        // deleted.
                        File.Delete(projectFontBgPath);
                        if (File.Exists(sourceFontBgPath))
                        {
                            File.Copy(sourceFontBgPath, projectFontBgPath);
                        }

                        var sourceBgImg = Path.Combine(sourceBgPath, string.Format("bg_{0}.png", index));
                        var projectBgImg = Path.Combine(projectPath, string.Format("bg_{0}.png", index));
                        File.Delete(projectBgImg);
                        if (File.Exists(sourceBgImg))
                        {
                            File.Copy(sourceBgImg, projectBgImg);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gathers the Text items of every clip that has a BoxModel, in stage then clip order, into
        /// one list and writes it as XML at path; if the factory returns no serializer, nothing is
        /// written.
        /// </summary>
        private void CreateTextXmlFile(string path, ObservableCollection<StageViewModel> stages)
        {
            var texts = new List<Text>();
            for (var i = 0; i < stages.Count; i++)
            {
                for (var j = 0; j < stages[i].Clips.Count; j++)
                {
                    if (stages[i].Clips[j].BoxModel != null)
                    {
                        texts.AddRange(stages[i].Clips[j].BoxModel.Texts);
                    }
                }
            }
            var textSerializer = SerializerFactory.GetSerializer(SerializerProviderType.Xml, m_logger);
            if (textSerializer != null)
            {
                textSerializer.Serialize(texts, path);
            }
        }
    }
}
