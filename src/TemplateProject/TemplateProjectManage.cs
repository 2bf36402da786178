/*
 * Opens a saved template project in a modal template editor while an external engine, reached over
 * the Final IPC port, renders it. OpenProject loads the project model and sends photo-album
 * projects to OpenPhotoalbum and all others to OpenNormal. Both paths start the port and rebuild
 * stage and clip view models from the template definition. They then rewrite the engine's mlt
 * project file on disk, ask the engine to open it, and show the editor. Failures after the port
 * has started send the template-close command and stop the port, so the engine is not left in a
 * template session.
 */
using MovieMaker.Bll.Interfaces;
using MovieMaker.Bll.Services;
using MovieMaker.Common.Utls;
using MovieMaker.Communication;
using MovieMaker.Communication.ITF;
using MovieMaker.DependencyInjection;
using MovieMaker.Infrastructure.Interfaces;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Models;
using MovieMaker.Models.Interfaces;
using MovieMaker.Models.JsonModels;
using MovieMaker.Models.Model.ProjectManagementModel;
using MovieMaker.Models.Model.Templates;
using MovieMaker.TemplateModule.Storage;
using MovieMaker.TemplateModule.Utls;
using MovieMaker.TemplateModule.ViewModels;
using MovieMaker.UICommon;
using MovieMaker.UICommon.Dialog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Xml;
using System.Xml.XPath;
using Models = MovieMaker.Models.Model;
using TplModels = MovieMaker.Models.Model.Templates;

namespace MovieMaker.TemplateModule.TemplateProject
{
    /// <summary>
    /// Works with one project per OpenProject call. The engine port is shared process-wide through
    /// the IPC container, so the open paths start it and stop it again around each editor session.
    /// </summary>
    public class TemplateProjectManage
    {
        private ILog _Logger;
        private IProjectManager _ProjectManager;
        private IPCContainer _IPCContainer;
        private IDialogService _DialogService;
        private IThumb _Thumb;
        private ITemplateRepository _TemplateRepository;
        private IUserOperateData _UserOperateData;
        private IFileOpration _FileOperation;
        /// <summary>
        /// Used only by ShowMsg, so that error dialogs raised on the background loader thread still
        /// appear on the thread that built this object.
        /// </summary>
        private SynchronizationContext _Context;

        public TemplateProjectManage(IProjectManager projectManager = null)
        {
            // Captures the constructing thread's context so that ShowMsg can marshal dialogs back
            // to it, including calls made from the background loader in OpenNormal. Construct
            // this object on the UI thread.
            _Context = SynchronizationContext.Current;
            // All collaborators are resolved from the running WPF application, so this constructor
            // needs Application.Current to be set up with these services.
            _Logger = Application.Current.GetService<ILog>();
            _IPCContainer = Application.Current.GetService<IPCContainer>();
            _DialogService = Application.Current.GetService<IDialogService>();
            _Thumb = Application.Current.GetService<IThumb>();
            _TemplateRepository = Application.Current.GetService<ITemplateRepository>();
            _UserOperateData = Application.Current.GetService<IUserOperateData>();
            _FileOperation = Application.Current.GetService<IFileOpration>();
            // When no project manager is injected, a default one is assembled from the services
            // resolved above plus a new VideoTemplateService.
            if (projectManager == null)
            {
                var rotateFlipStateManager = Application.Current.GetService<IRotateFlipStateManager>();
                projectManager = new ProjectManagerImpl(_Logger, _UserOperateData, _FileOperation, _Thumb, _IPCContainer,
                    new VideoTemplateService(_Logger), rotateFlipStateManager);
            }


            _ProjectManager = projectManager;
        }

        public void OpenProject(string projectFile, bool isAutoSave, Window owner)
        {
            // A null model means the project file could not be read or resolved; the user gets a
            // message and no port is started.
            ProjectManagementModel t = _ProjectManager.OpenProject(projectFile);
            if (t == null)
            {
                ShowMsg($"Cannot open object {Path.GetFileNameWithoutExtension(projectFile)}.{Environment.NewLine}It has been moved or is missing.");
                return;
            }
            // Clears the manager's current project before either open path builds its editor, so
            // nothing from an earlier project is carried into the new session.
            _ProjectManager.CurrentProject = null;
            // Only the exact lowercase string "photoalbum" takes the photo-album path; any other
            // TplType, including null, opens as a normal template.
            if (t.TplType == "photoalbum")
            {
                OpenPhotoalbum(t, isAutoSave, owner);
            }
            else
            {
                OpenNormal(t, isAutoSave, owner);
            }
        }

        /// <summary>
        /// 替换资源文件无效路径
        /// </summary>
        /// <param name="list"></param>
        /// <param name="projectFilePath"></param>
        private void ReplaceMediaInvalidPath(List<IAction> list, string projectFilePath)
        {
            // Returns without touching the file when the mlt project is missing or no clip is
            // flagged as not found, so the file on disk is only rewritten when there is something
            // to repair.
            if (!File.Exists(projectFilePath)) return;
            var notfoundClips = list.Select(r => r.Content as AlertClip).Where(c => c.RawModel.IsNotFound);
            if (notfoundClips == null || notfoundClips.Count() <= 0) return;
            var xmlDoc = new XmlDocument();
            xmlDoc.Load(projectFilePath);
            // Only top-level producer elements are searched; UpdateNotFoundXmlNode pairs each one
            // with the playlist element that directly follows it.
            XmlNodeList producers = xmlDoc.SelectNodes("mlt/producer");
            foreach (var c in notfoundClips)
            {
                UpdateNotFoundXmlNode(producers, c);
            }
            xmlDoc.Save(projectFilePath);
        }

        /// <summary>
        /// Finds the producer whose next sibling is a playlist whose id equals the clip ID. It
        /// points that producer's resource property at the clip's new file and sets the matching
        /// mlt_service. For example, a clip with ID "p3" updates the producer just before playlist
        /// id "p3". Only the first match is changed, because of the break.
        /// </summary>
        private void UpdateNotFoundXmlNode(XmlNodeList producerNodeList, AlertClip alertClip)
        {
            foreach (XmlElement p in producerNodeList)
            {
                var pl = p.NextSibling as XmlElement;
                // Producers that are not directly followed by a playlist element are skipped.
                if (pl == null || pl.Name != "playlist") continue;
                if (pl.Attributes["id"].Value != alertClip.ID) continue;
                XmlNodeList nds = p.ChildNodes;
                var node = nds.SelectSingleNode(n => n.Attributes["name"].InnerText == "resource");
                node.InnerText = alertClip.Resource;
                //修改类型
                var mltServiceNode = nds.SelectSingleNode(n => n.Attributes["name"].InnerText == "mlt_service");
                // Uses the same service rule as ReplaceClip: pictures are read by freeimage, every
                // other media type by avformat.
                mltServiceNode.InnerText = alertClip.RawModel.Category == MediaType.Pictures ? "freeimage" : "avformat";

                break;
            }
        }
        /// <summary>
        /// 替换转场资源
        /// </summary>
        /// <param name="pModel"></param>
        /// <param name="cppProjectFile"></param>
        private void ReplaceTransitions(ProjectManagementModel pModel, string cppProjectFile)
        {
            try
            {
                bool isReplace = true;
                // Version gate, traced: empty or missing version → rewrite. "5.9" → rewrite.
                // "6.0.2" → v1=6, v2=0 → rewrite. "6.1" or "7.0" → skip. A single segment such as
                // "7" has no minor part, so it is rewritten. Non-numeric parts parse as 0.
                if (!string.IsNullOrEmpty(pModel.Version))
                {
                    string[] version_nums = pModel.Version.Split('.');
                    int vs = version_nums.Length;
                    if (vs > 1)
                    {
                        int v1 = 0;
                        int v2 = 0;
                        int.TryParse(version_nums[0], out v1);
                        int.TryParse(version_nums[1], out v2);
                        if (v1 >= 6)
                        {
                            isReplace = false;
                            if (v1 == 6 && v2 == 0)
                            {
                                isReplace = true;
                            }

                        }
                    }
                }
                if (!isReplace) return;
                //先读取文件
                XmlDocument cppProjectXmlDoc = new XmlDocument();
                // A file that cannot be loaded as XML is logged and left untouched, rather than
                // being overwritten.
                try
                {
                    cppProjectXmlDoc.Load(cppProjectFile);
                }
                catch (Exception e)
                {
                    _Logger?.Log(LogFactory.LogType.Error, "open mlt xml file fail.", e);
                    return;
                }
                XmlNode mlt = cppProjectXmlDoc.SelectSingleNode("mlt");
                if (mlt != null)
                {
                    XmlNode tractor = mlt.SelectSingleNode("tractor ");
                    if (tractor != null)
                    {
                        XmlNodeList transNodes = tractor.SelectNodes("transition");
                        foreach (XmlElement t in transNodes)
                        {
                            XmlAttribute title = t.Attributes["title"];
                            if (title != null)
                                if (title.InnerText == "webvfxtransition")
                                {
                                    foreach (XmlElement p in t.ChildNodes)
                                    {
                                        if (p.Name == "property")
                                        {
                                            XmlAttribute name = p.Attributes["name"];
                                            if (name != null)
                                            {
                                                if (name.InnerText == "resource")
                                                {
                                                    var value = p.InnerText;
                                                    // Requires the marker to appear after the first
                                                    // character. For example,
                                                    // "/res/transition-shader-glslio.html" becomes
                                                    // "/res/transition.json", but a value that is
                                                    // exactly the marker name is left as is.
                                                    if (value.IndexOf("transition-shader-glslio.html") > 0)
                                                    {
                                                        p.InnerText = value.Replace("transition-shader-glslio.html", "transition.json");
                                                    }
                                                }
                                            }

                                        }
                                    }
                                }
                        }
                    }
                }
                //保存xml
                cppProjectXmlDoc.Save(cppProjectFile);
            }
            catch (Exception e)
            {
                _Logger.Log(LogFactory.LogType.Error, "Replace transition-shader-glslio.html fail.", e);
            }
        }

        private void OpenPhotoalbum(ProjectManagementModel pModel, bool isAutoSave, Window window)
        {
            // If the engine port cannot be started, the method returns without any message to the
            // user.
            bool rs = _IPCContainer.Start(EPort.Final);
            if (!rs) return;
            if (!File.Exists(pModel.XmlFile))
            {
                ShowMsg("File Not Found.");
                CloseFinalPort();
                return;
            }
            // Only the first video of the first operation log is used, and it must be a multi-clip
            // container. Otherwise nothing opens, and the port is closed again.
            var operateLog = pModel._OperationLogs.FirstOrDefault();
            var container = operateLog._videos.FirstOrDefault() as AddMultClipContent;
            if (container == null)
            {
                CloseFinalPort();
                return;
            }
            var tpEditVm = new TemplateEditViewModel();
            tpEditVm.ProjectModel = pModel;
            tpEditVm.AddMultContent = container;
            // The template definition is read from the project's own XML file. Each template clip
            // must have a sub-clip with the same ID in the project's container, or the whole open
            // is abandoned.
            var tpModel = _TemplateRepository.ConvertModelFromXml(pModel.XmlFile);
            foreach (StageModel s in tpModel.Stages)
            {
                var svm = new StageViewModel(s.Name);
                foreach (var clip in s.Clips)
                {
                    var sub = container.SubClips.FirstOrDefault(a => a.ID == clip.ID);
                    if (sub == null)
                    {
                        CloseFinalPort();
                        return;
                    }
                    tpEditVm.ImportVideos.Add(sub);
                    // Layout and text settings come from the template clip. Identity and
                    // placeholder thumbnail come from the project's matching sub-clip.
                    var cvm = new ClipViewModel(
                        new ClipNode()
                        {
                            CanReplace = clip.CanReplace,
                            ID = sub.ID,
                            Index = clip.Index,
                            NullFile = sub.RawModel.ThumImagePath,
                            Html = clip.Html,
                            FontBgImg = clip.FontBgImg,
                            FontEditType = clip.FontEditType,
                            FontContentBgImg = clip.FontContentBgImg,
                            FontInitBgImg = clip.FontInitBgImg,
                            UpdateFontReplayId = clip.UpdateFontReplayId,
                            FontContent = clip.FontContent,
                            Time = clip.Time,
                            Texts = clip.Texts
                        }, _Logger, _Thumb, _UserOperateData, _DialogService, _FileOperation, _IPCContainer);
                    cvm.IsUserImport = true;
                    cvm.TpContentInfo = sub;
                    cvm.ContentInfo = sub;
                    cvm.SetTpEditVm(tpEditVm);
                    svm.Clips.Add(cvm);
                }
                tpEditVm.Stages.Add(svm);
            }
            // The container takes the raw media model of its first sub-clip, so the editor has a
            // representative media item for it.
            tpEditVm.AddMultContent.RawModel = tpEditVm.AddMultContent.SubClips.FirstOrDefault().RawModel;
            // The mlt file is patched before the engine is asked to open it, because the engine
            // reads it from disk.
            ReplaceTransitions(pModel, pModel.CppProjectSavePath);
            //打开cpp project
            var projectContent = new ProjectContent
            {
                FileName = pModel.CppProjectSavePath
            };
            var cmdProject = _IPCContainer.BuildCommand(MovieCommand.OpenProject, projectContent, false);
            // Waits up to 60000 for the engine's reply. A false reply shows an error and closes
            // the port.
            var resultProject = _IPCContainer.Send(EPort.Final, cmdProject, 60000).ToBoolean();
            if (!resultProject)
            {
                ShowMsg("Failed to load project. ");
                CloseFinalPort();
                return;
            }
            var win = new TemplateEditWindow(tpEditVm, _ProjectManager)
            {
                isupdate = isAutoSave == true ? 1 : 0,
                Owner = window,
            };
            // Blocks until the editor closes. Only then is the engine told the template session
            // ended and the port stopped.
            win.ShowDialog();

            CommandModel cmd_normal_close = _IPCContainer.BuildCommand(MovieCommand.NormalProjectTemplateClose);
            _IPCContainer.Send(EPort.Final, cmd_normal_close);
            _IPCContainer.Stop(EPort.Final);
        }

        private void OpenNormal(ProjectManagementModel model, bool isAutoSave, Window owner)
        {
            bool rs = _IPCContainer.Start(EPort.Final);
            if (!rs)
            {
                // Unlike the later failures, the port never started here, so there is nothing to
                // close.
                _Logger.Log(LogFactory.LogType.Info, $"9102 open failed.", null);
                return;
            }
            var tpls = _TemplateRepository.GetAllTpls();
            if (tpls == null || tpls.Count == 0)
            {
                _Logger.Log(LogFactory.LogType.Info, $"not find normal template clip.", null);
                CloseFinalPort();
                return;
            }
            if (string.IsNullOrEmpty(model.XmlFile) || !File.Exists(model.XmlFile))
            {
                _Logger.Log(LogFactory.LogType.Info, $"current open normal template file not exsit.", null);
                CloseFinalPort();
                return;
            }
            TplModels.TemplateModel tpModel = null;
            // Matches the project to an installed template by file name alone. For example, a
            // project XmlFile of "C:\p\wedding.bin" matches a template whose BinFile is
            // "D:\tpl\wedding.bin". Templates whose bin file is missing are skipped, and the first
            // match wins.
            foreach (var t in tpls)
            {
                if (t == null) continue;
                if (string.IsNullOrEmpty(t.BinFile)) continue;
                if (!File.Exists(t.BinFile)) continue;
                var mt = Path.GetFileName(model.XmlFile);
                var st = Path.GetFileName(t.BinFile);
                if (mt == st)
                {
                    _Logger.Log(LogFactory.LogType.Info, $"normal template file {st}.", null);
                    tpModel = t;
                    break;
                }
            }
            if (tpModel == null)
            {
                _Logger.Log(LogFactory.LogType.Info, $"normal template not find {model.Name}.", null);
                CloseFinalPort();
                return;
            }
            var tpEditVm = new TemplateEditViewModel();

            tpEditVm.ProjectModel = model;
            // Clips are taken from the first operation log. Only videos on "Track0" count as
            // template clips for loading.
            TrackVideos tpVidieos = model._OperationLogs.FirstOrDefault()._videos;
            int clipCount = tpVidieos.Count(a => a.TrackID == "Track0");
            List<ClipViewModel> clipVms = new List<ClipViewModel>();
            // Stages from the template are pruned to the clips that still exist in the project by
            // ID, and stages left empty are removed. This lets the flattened clip list line up
            // with the project's videos.
            tpEditVm.Stages = tpModel.Stages.ToStageViewModel(_Logger, _Thumb, _UserOperateData, _DialogService, _FileOperation, _IPCContainer);
            List<StageViewModel> removestages = new List<StageViewModel>();
            foreach (var v in tpEditVm.Stages)
            {
                v.Clips.RemoveAll(t => !tpVidieos.Exists(k => k.ID == t.ID));
                if (v.Clips.Count == 0)
                {
                    removestages.Add(v);
                }
            }
            foreach (var v in removestages)
            {
                tpEditVm.Stages.Remove(v);
            }
            foreach (var v in tpEditVm.Stages)
            {
                clipVms.AddRange(v.Clips);
            }
            // Pairs clips by position. The i-th video, when it is on Track0, is given to the i-th
            // flattened clip, so the Track0 videos are expected to come in the same order as the
            // stage clips.
            for (int i = 0; i < tpVidieos.Count; i++)
            {
                if (tpVidieos[i].TrackID == "Track0")
                {
                    clipVms[i].TpContentInfo = tpVidieos[i];
                }
            }
            var ld = new LoadRawData();
            // The loader dialog's progress range is the number of Track0 clips.
            ld.SetMaxnum(clipCount);
            List<string> notexits = new List<string>();
            List<IAction> acts = new List<IAction>();
            bool canceled = false;
            TemplateEditWindow window = null;
            StringBuilder loadMsg = new StringBuilder();
            string lastFile = "";
            var thumbManager = new ThumbManager(_Logger, PathUtils.ThumbCachePath);
            // Runs on a background worker hosted by the loader dialog. Any early return leaves
            // window null, which the code after ld.ShowDialog treats as a failed load.
            ld.DoWork(
              (ss, ee) =>
              {
                  BackgroundWorker worker = ss as BackgroundWorker;

                  for (int i = 0; i < clipCount; i++)
                  {
                      // Cancellation is checked before each clip, after the loop, and after the
                      // engine opens the project. The shared canceled flag stays set, so later
                      // checks also stop.
                      if (worker.CancellationPending || canceled)
                      {
                          canceled = true;
                          return;
                      }

                      var m = tpVidieos[i].RawModel;

                      // ReplaceClip returns null when the clip's text-effect page or its
                      // _customize companion is missing, and the template then fails to load.
                      var cvm = ReplaceClip(m, clipVms[i], i);
                      if (cvm == null)
                      {
                          ShowMsg("Failed to load template.");
                          return;
                      }
                      tpEditVm.ImportVideos.Add(cvm);
                      clipVms[i].ContentInfo = cvm;
                      // Each replacement is queued as a TemplateChangeClip action. They are sent
                      // to the engine together, as one command, after the project is open.
                      JsonActionBase ac = new JsonActionBase(MovieCommand.TemplateChangeClip, cvm);
                      acts.Add(ac);

                      // Progress is reported only for clips the user can replace, with the media
                      // file name as the progress state.
                      if (clipVms[i].BoxModel.CanReplace)
                      {
                          clipVms[i].IsUserImport = true;
                          lastFile = System.IO.Path.GetFileName(m.PreviewPath);
                          worker.ReportProgress(i, lastFile);
                      }
                  }
                  if (worker.CancellationPending || canceled)
                  {
                      canceled = true;
                      return;
                  }
                  //加载工程
                  ReplaceMediaInvalidPath(acts, model.CppProjectSavePath);
                  ReplaceTransitions(model, model.CppProjectSavePath);
                  var projectContent = new ProjectContent
                  {
                      FileName = model.CppProjectSavePath
                  };
                  var cmdProject = _IPCContainer.BuildCommand(MovieCommand.OpenProject, projectContent, false);
                  var resultProject = _IPCContainer.Send(EPort.Final, cmdProject, 60000).ToBoolean();
                  if (!resultProject)
                  {
                      ShowMsg("Failed to load project. ");
                      return;
                  }
                  if (worker.CancellationPending || canceled)
                  {
                      canceled = true;
                      return;
                  }
                  //替换素材图片
                  if (acts.Count > 0)
                  {
                      CommandModel cmd = _IPCContainer.BuildMultActionCommand(acts, false);
                      bool rs2 = _IPCContainer.Send(EPort.Final, cmd, 60000).ToBoolean();
                      if (!rs2)
                      {
                          ShowMsg("Failed to load template.");
                          return;
                      }
                  }
                  if (canceled) return;
                  // The editor window is a WPF object, so it is created on the dispatcher thread.
                  // Invoke blocks the worker until that creation has finished.
                  Application.Current.Dispatcher.Invoke(() =>
                  {
                      window = new TemplateEditWindow(tpEditVm, _ProjectManager);
                      window.Owner = owner;
                      window.isupdate = isAutoSave == true ? 1 : 0;
                  });
              }
             );
            ld.ShowDialog();
            // Cancellation and every failure inside the worker reach this point with window null,
            // so the port is closed here instead of after the editor.
            if (canceled || window == null)
            {
                CloseFinalPort();
                return;
            }
            // Collects warnings about files that could not be imported and shows them before the
            // editor opens.
            StringBuilder warningMessage = new StringBuilder();
            if (notexits.Count != 0 || loadMsg.Length != 0)
            {
                warningMessage.AppendLine("These files cannot be imported.");
                warningMessage.AppendLine("The file format or file extension is unsupported, or the\r\nfile is corrupted or is too short.");
                if (notexits.Count != 0)
                    warningMessage.AppendLine(string.Join(Environment.NewLine, notexits.ToArray()));
                if (loadMsg.Length != 0)
                {
                    warningMessage.AppendLine(loadMsg.ToString());
                    loadMsg.Clear();
                }
            }

            if (warningMessage.Length != 0) ShowMsg(warningMessage.ToString());
            // Blocks until the editor is closed. After that, the engine session is ended, and clip
            // view models and the window are disposed.
            window.ShowDialog();
            CloseFinalPort();
            tpVidieos.Clear();
            tpVidieos = null;
            clipVms.ForEach(a => a.Dispose());
            clipVms.Clear();
            clipVms = null;
            ld.Owner = null;
            ld = null;
            tpEditVm = null;
            window.Dispose();
            window = null;
            model = null;
            // Collect, wait for finalizers, then collect again, so objects freed by finalizers
            // from the closed editor are also reclaimed.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }

        /// <summary>
        /// Builds the replacement clip that the engine will load in place of a template slot. It
        /// copies ID, in/out points, type, track and effect IDs from the slot's template content,
        /// and takes resource, title and raw model from the chosen media. When the slot has a
        /// text-effect page, that page and its _customize companion are staged in the temp cache
        /// first.
        /// </summary>
        private AddClipContent ReplaceClip(MaterialModel item, ClipViewModel clipVm, int clipIndex)
        {
            var service = item.Category == MediaType.Pictures ? "freeimage" : "avformat";
            var acc = new AlertClip
            {
                ID = clipVm.TpContentInfo.ID,
                In = clipVm.TpContentInfo.In,
                Out = clipVm.TpContentInfo.Out,
                Index = clipIndex,
                MltService = service,
                Resource = item.PreviewPath,
                Title = item.DisplayName,
                Type = (clipVm.TpContentInfo as AddClipContent).Type,
                TrackID = clipVm.TpContentInfo.TrackID,
                RawModel = item,
                IndexOld = clipIndex,
                EffectIds = (clipVm.TpContentInfo as AddClipContent).EffectIds
            };
            // Slots without an Html page skip the file staging and always return a clip.
            if (!string.IsNullOrEmpty(clipVm.BoxModel.Html))
            {
                //check file not found
                if (!File.Exists(clipVm.BoxModel.Html)) return null;

                var file = Path.GetFileName(clipVm.BoxModel.Html);
                var newFile = Path.Combine(PathUtils.TempFilesCachPath, file);

                // An existing cached copy is kept, so an already staged page is not overwritten.
                if (!File.Exists(newFile)) File.Copy(clipVm.BoxModel.Html, newFile, true);

                var name = Path.GetFileNameWithoutExtension(clipVm.BoxModel.Html);
                // Derives the companion path beside the page. For example, "fx/title.html" gives
                // "fx/title_customize.html".
                var customizeFilePath = Path.Combine(Path.GetDirectoryName(clipVm.BoxModel.Html), $"{name}_customize{Path.GetExtension(clipVm.BoxModel.Html)}");
                // The page itself may already have been copied to the cache when this check fails.
                if (!File.Exists(customizeFilePath)) return null;

                var customizeTo = Path.Combine(PathUtils.TempFilesCachPath, Path.GetFileName(customizeFilePath));
                if (!File.Exists(customizeTo)) File.Copy(customizeFilePath, customizeTo, true);
            }

            return acc;
        }

        /// <summary>
        /// Tells the engine the template session ended, then stops the port it runs on.
        /// </summary>
        private void CloseFinalPort()
        {
            // Waits up to 60000 for the close reply before stopping the port. The reply is not
            // checked.
            _IPCContainer.Send(EPort.Final, _IPCContainer.BuildCommand(MovieCommand.NormalProjectTemplateClose), 60000);
            _IPCContainer.Stop(EPort.Final);
        }

        /// <summary>
        /// Shows an error dialog on the captured context. Send is synchronous, so a caller on the
        /// loader thread waits until the user dismisses the dialog.
        /// </summary>
        private void ShowMsg(string msg)
        {
            _Context.Send(message =>
            {
                _DialogService.ShowMessageDialog(new DialogOptions
                {
                    DialogTitle = "Error",
                    Buttons = ButtonType.OK,
                    DialogMessage = message.ToString()
                });
            }, msg);
        }
    }
}
