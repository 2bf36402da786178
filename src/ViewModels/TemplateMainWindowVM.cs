/*
 * View model for the template picker window. It loads the repository's templates into an "All"
 * group plus one group per catalog, downloads templates that are not yet local, and turns a chosen
 * template and the user's picked media files into a project in the template editor. The Next
 * command deserializes the template's project and sends photo-album templates to DoNextAdpter and
 * all others down the clip path. Both paths fill the template's Track0 slots in order inside a
 * LoadRawData worker, drive the player process over IPC port Port5, and create the
 * TemplateEditWindow on the UI dispatcher. When the editor closes, the picker window is either
 * closed or shown again.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using MovieMaker.MVVM;
using MovieMaker.Common.Base;
using MovieMaker.Common.Factory;
using MovieMaker.Common.Model;
using MovieMaker.Infrastructure;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Infrastructure.Interfaces;
using MovieMaker.Bll.Interfaces;
using MovieMaker.Bll.Services;
using MovieMaker.DependencyInjection;
using MovieMaker.Models;
using MovieMaker.Models.Base;
using MovieMaker.Models.Interfaces;
using MovieMaker.Models.JsonModels;
using MovieMaker.Models.Model;
using MovieMaker.Models.Model.EnumType;
using MovieMaker.Models.Model.ProjectManagementModel;
using MovieMaker.Models.Model.ResourceUpdateModels;
using MovieMaker.UICommon;
using MovieMaker.Common.Utls;
using System.Drawing;
using System.Drawing.Imaging;
using MovieMaker.Common.WebService;
using System.ComponentModel;
using System.Text;
using MovieMaker.UICommon.Dialog;
using MovieMaker.Communication;
using System.Threading.Tasks;
using System.Xml;
using MovieMaker.Models.Model.Templates;
using MovieMaker.GAService.ITF;
using MovieMaker.GAService.Models.Template;
using System.Reflection;
using GalaSoft.MvvmLight.Messaging;

namespace MovieMaker.TemplateModule.ViewModels
{
    /// <summary>
    /// Services are resolved from Application.Current in the constructor. View must be assigned
    /// before any template is used, because both import paths read View.Owner and then hide, close
    /// or re-show View.
    /// </summary>
    public class TemplateMainWindowVM : ViewModelBase
    {
        #region 视图Model定义
        #region public
        public ICommand SearchCmd { get; private set; }
        public ICommand PlayPreviewCmd { get; private set; }
        public ICommand NextCmd { get; private set; }
        public ICommand CmdDownload { get; private set; }
        /// <summary>
        /// Enabled only for a template that is neither downloaded nor downloading, so a second
        /// double-click on a template that is already downloading does nothing.
        /// </summary>
        public ICommand CmdDoubleClickDnld { get; private set; }

        //GoogleAnalytics
        private IGAService _gAService;

        private TpGroup _currentSelected;
        /// <summary>
        /// The bound template group; LoadData sets it to the "All" group. Assigning the same group
        /// again raises no change notification.
        /// </summary>
        public TpGroup CurrentSelected
        {
            get { return _currentSelected; }
            set
            {
                if (value == _currentSelected)
                    return;
                _currentSelected = value;

                OnPropertyChanged(() => CurrentSelected);
            }
        }

        private string _searchTxt;
        /// <summary>
        /// Holds only the text; DoSearch broadcasts it, and this view model does no filtering
        /// itself.
        /// </summary>
        public string SearchTxt
        {
            get { return _searchTxt; }
            set {
                if (value == _searchTxt)
                    return;
                _searchTxt = value;

                OnPropertyChanged(() => SearchTxt);
            }
        }

        /// <summary>
        /// The first entry is always the "All" group built by LoadData; the catalog groups follow
        /// in the order of each catalog's first appearance.
        /// </summary>
        public ObservableCollection<TpGroup> TemplateItems { get; protected set; }
        private IWebService webService;
        private Visibility _searchResult;
        /// <summary>
        /// Starts as Collapsed in the constructor; nothing else in this class changes it.
        /// </summary>
        public Visibility SearchResult
        {
            get { return _searchResult; }
            set {
                if (value == _searchResult)
                    return;
                _searchResult = value;

                OnPropertyChanged(() => SearchResult);
            }
        }
        #endregion
        #endregion

        #region protected/internal
        private ILog m_logger;
        private IThumb m_IThumb;
        private IUserOperateData m_userOperateData;
        private ITemplateRepository m_templateRepository;
        protected UICommon.Dialog.IDialogService m_dialogService;
        private IFileOpration m_fileOpration;
        private Communication.ITF.IPCContainer m_ipcContainer;
        /// <summary>
        /// Every IPC start, send and stop in this class goes through this one port, so both import
        /// paths share the same player connection.
        /// </summary>
        private EPort m_ePort = EPort.Port5;

        private MovieMaker.TemplateModule.Storage.IProjectManager _projectManager;

        #endregion

        public Window View { get; set; }

        #region 公开函数
        /// <summary>
        /// The service lookups and command creation run before LoadData, because LoadData uses the
        /// template repository and fills TemplateItems, which must already exist. Opening the
        /// picker also records a button-click behavior event, when the analytics service resolves.
        /// </summary>
        public TemplateMainWindowVM(MovieMaker.TemplateModule.Storage.IProjectManager projectManager)
        {
            _projectManager = projectManager;

            m_logger = Application.Current.GetService<ILog>();
            m_IThumb = Application.Current.GetService<IThumb>();
            m_userOperateData = Application.Current.GetService<IUserOperateData>();
            m_templateRepository = Application.Current.GetService<ITemplateRepository>();
            m_dialogService = Application.Current.GetService<UICommon.Dialog.IDialogService>();
            m_fileOpration = Application.Current.GetService<IFileOpration>();
            m_ipcContainer = Application.Current.GetService<Communication.ITF.IPCContainer>();
            SearchCmd = new CommandBase(DoSearch);
            PlayPreviewCmd = new CommandBase(DoPlayPreviewCmd);
            NextCmd = new CommandBase(DoNextCmd);
            CmdDownload = new CommandBase(DoDownload);
            CmdDoubleClickDnld = new CommandBase(DoDoubleClickDnld, CanDoubleClickDnldExecute);
            TemplateItems = new ObservableCollection<TpGroup>();
            SearchResult = Visibility.Collapsed;
            webService = new HttpWebService(m_logger);
            _gAService = Application.Current.GetService<IGAService>();

            LoadData();
            RecodeMovieTemplate();
        }

        // ga
        private void RecodeMovieTemplate()
        {
            // The null-conditional call skips recording when no IGAService is registered.
            _gAService?.RecordBehavior(new MovieTemplateBtnClick());
        }

        #endregion

        #region 函数
        private void DoSearch(object obj)
        {
            // Sends the current search text under the token "Tpl_Token_DoSearch" to any messenger
            // receiver registered for that token; nothing is sent back.
            Messenger.Default.Send(SearchTxt, "Tpl_Token_DoSearch");
        }


        /// <summary>
        /// Points a template's own material at its placeholder file. For a placeholder
        /// ".../Intro/bg.jpg" the preview becomes ConfigAppPath\TplMaterial\Intro\bg.webm, taken
        /// from the folder and base name, and the thumbnail becomes bg.png in the placeholder's own
        /// folder. The model is changed in place.
        /// </summary>
        private void ReplaceMaterialModel(MaterialModel model, string resourceFile)
        {
            var fileInfo = new FileInfo(resourceFile);
            var fileFolderName = fileInfo.Directory.Name;
            string fileName = Path.GetFileNameWithoutExtension(resourceFile);

            string replaceMovie = Path.Combine(PathUtils.ConfigAppPath, "TplMaterial", fileFolderName, fileName + ".webm");
            model.PreviewPath = replaceMovie;

            string replaceImage = Path.Combine(fileInfo.DirectoryName, fileName + ".png");
            model.ThumImagePath = replaceImage;
        }

        /// <summary>
        /// Same path rewrite as ReplaceMaterialModel, used by the photo-album path. In addition,
        /// the material is marked as a video when the placeholder's own extension is in
        /// VideoTypeList; otherwise its type and category stay as they were.
        /// </summary>
        private void ReplaceMaterialModelOf3D(MaterialModel model, string resourceFile)
        {
            var fileInfo = new FileInfo(resourceFile);
            var fileFolderName = fileInfo.Directory.Name;
            string fileName = Path.GetFileNameWithoutExtension(resourceFile);

            string replaceMovie = Path.Combine(PathUtils.ConfigAppPath, "TplMaterial", fileFolderName, fileName + ".webm");
            model.PreviewPath = replaceMovie;

            string replaceImage = Path.Combine(fileInfo.DirectoryName, fileName + ".png");
            model.ThumImagePath = replaceImage;

            string extension = Path.GetExtension(resourceFile);
            if (m_fileOpration.VideoTypeList.Contains(extension))
            {
                model._Type = MaterialType.Video;
                model.Category = MediaType.Videos;
            }
        }

        /// <summary>
        /// Sets IsDownloading before starting, which makes CanDoubleClickDnldExecute return false
        /// for this template until DnldFile's finally clears it.
        /// </summary>
        private void DoDoubleClickDnld(object obj)
        {
            if (obj is MovieMaker.Models.Model.Templates.TemplateModel tm)
            {
                tm.IsDownloading = true;
                DnldElement(tm);
            }
        }

        private bool CanDoubleClickDnldExecute(object obj)
        {
            if (obj is MovieMaker.Models.Model.Templates.TemplateModel tm)
            {
                return (!tm.IsDownload) && (!tm.IsDownloading);
            }

            return false;
        }

        /// <summary>
        /// Returns the path to give the player: a temporary rewritten copy, or the original path
        /// when the document has fewer than two top-level nodes or anything throws. The caller
        /// compares the result with its input to decide whether to delete the copy.
        /// </summary>
        private string ReplaceTransitions(string cppProjectFile)
        {
            try
            {
                var document = new XmlDocument();
                document.Load(cppProjectFile);
                if (document.ChildNodes.Count < 2)
                {
                    return cppProjectFile;
                }

                // Only the first Tracks element whose type attribute is "composition" is searched,
                // and within it only the Transitions of its first Track.
                var tracks = document.ChildNodes[1].SelectNodes("Tracks");
                XmlElement transitions = null;
                foreach (XmlElement track in tracks)
                {
                    // A Tracks element without a type attribute makes this indexer return null and
                    // throw; the catch below then returns the original path.
                    if (track.Attributes["type"].InnerText == "composition")
                    {
                        transitions = track.SelectSingleNode("Track")?.SelectSingleNode("Transitions") as XmlElement;
                        break;
                    }
                }

                if (transitions != null)
                {
                    foreach (var transition in transitions.ChildNodes)
                    {
                        var effect = ((XmlElement)transition).SelectSingleNode("Effect");
                        if (effect != null)
                        {
                            var effectName = effect.SelectSingleNode("EffectName");
                            if (effectName != null && effectName.InnerText == "webvfxtransition")
                            {
                                foreach (XmlElement prop in effect.ChildNodes)
                                {
                                    if (prop.Name == "Property")
                                    {
                                        if (prop.Attributes["name"]?.InnerText == "resource")
                                        {
                                            var pString = prop.InnerText;
                                            // The test is "> 0", so a resource value that begins
                                            // with the shader page name is not rewritten; only
                                            // names found later in the value, such as after a
                                            // folder path, are replaced.
                                            if (pString.IndexOf("transition-shader-glslio.html") > 0)
                                            {
                                                prop.InnerText = pString.Replace("transition-shader-glslio.html", "transition.json");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // A GUID name keeps temporary copies from separate imports from overwriting each
                // other.
                // The copy is handed back only once it is written; a failure keeps the original.
                string tempFile = Path.Combine(MovieMaker.Common.Utls.PathUtils.TempFilesCachPath, Guid.NewGuid().ToString("n") + Path.GetExtension(cppProjectFile));
                using (var fs = System.IO.File.Create(tempFile))
                {
                    // The copy is written as UTF-8 without a byte order mark and with "\n" line
                    // endings, whatever the original file used.
                    var encoding = new System.Text.UTF8Encoding(false);
                    using (var streamWriter = new System.IO.StreamWriter(fs, encoding))
                    {
                        streamWriter.NewLine = "\n";
                        document.Save(streamWriter);
                    }
                }
                cppProjectFile = tempFile;
            }
            catch (Exception ex)
            {
                m_logger.Log(LogType.Error, "Replace transition-shader-glslio.html fail.", ex);
            }

            return cppProjectFile;
        }

        /// <summary>
        /// 判断模板类型，进入相应的视图
        /// </summary>
        /// <param name="obj"></param>
        private void DoNextCmd(object obj)
        {
            var data = obj as MovieMaker.Models.Model.Templates.TemplateModel;

            if (data == null)
            {
                return;
            }

            // A "Using template" entry is logged before any check, so it is written even when the
            // template later fails to load; the "End using" entry is written only on the full
            // path.
            m_userOperateData.MeterialOperate(UserOperateLogType.Template, data.Name, OperateCommand.Use, "Using template-" + data.Name);

            if (!data.Enable) // 新模板，需要升级
            {
                FeedBackView view = new FeedBackView();
                view.ShowDialog();
                return;
            }

            ISerializer s = SerializerFactory.GetSerializer(SerializerProviderType.Newtonsoft, m_logger);

            if (s == null)
            {
                ShowDialog("Failed to load template.");
                return;
            }

            // A null result is reported as "download first" only for a new template that is not
            // downloaded yet; every other null result gets the generic load failure.
            ProjectManagementModel model = s.DeSerialize<ProjectManagementModel>(data.ProjectFile);
            if (model == null)
            {
                if (data.IsNewTp && !data.IsDownload)
                {
                    // 下载新模板
                    ShowDialog("Please download this template first.");
                    return;
                }
                ShowDialog("Failed to load project. ");
                return;
            }

            try
            {
                // The project is stamped with the running assembly's version; a failure here is
                // only logged and loading goes on.
                model.Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            catch (Exception ex)
            {
                m_logger.Log(LogType.Error, "set template version fail.", ex);
            }
            model.XmlFile = data.BinFile;
            if (model.TplType == "photoalbum")
            {
                DoNextAdpter(model, data);
                return;
            }

            // Only the first operation log is used. The rewrite below swaps every ".mp4"
            // substring, not only a trailing extension, in the clip resource and the three
            // raw-model paths.
            var project = model._OperationLogs[0]._videos;

            // 替换模板文件中的 .mp4 后缀为 .webm;
            foreach (var sc in project)
            {
                try
                {
                    var res = sc.Resource;
                    res = res.Replace(".mp4", ".webm");
                    sc.Resource = res;
                    sc.RawModel.FileName = sc.RawModel.FileName.Replace(".mp4", ".webm");
                    sc.RawModel.PreviewPath = sc.RawModel.PreviewPath.Replace(".mp4", ".webm");
                    sc.RawModel.SourceFileAddress = sc.RawModel.SourceFileAddress.Replace(".mp4", ".webm");
                }
                catch (Exception exp)
                {
                    // A clip that throws, for example on a null path, is logged and left partly
                    // rewritten, and the loop moves on to the next clip.
                    m_logger.Log(LogType.Warn, data.ProjectFile + " replace .mp4 to .webm fail", exp);
                }
            }

            // The player connection on Port5 must be up before any files are picked; if it cannot
            // start, the command ends silently.
            if (!m_ipcContainer.Start(m_ePort))
            {
                return;
            }

            // These are the user's files to import, in the order they are given; an empty or null
            // list ends the command with no message.
            var files = m_fileOpration.GetFilesWithoutAudioAndGif(true);
            if (files == null || files.Count == 0)
            {
                //没有可用文件
                return;
            }
            Console.WriteLine("模板导入开始:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff"));
            var tpEditVm = new TemplateEditViewModel();
            tpEditVm.ProjectModel = model;

            var clips = model._OperationLogs.FirstOrDefault()._videos;
            // clipCount counts only Track0 clips and caps how many files are consumed, while the
            // check below compares the slot view models against all clips on every track.
            var clipCount = clips.Count(a => a.TrackID == "Track0");
            Console.WriteLine("模板导入开始1:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff"));
            List<ClipViewModel> clipVms = new List<ClipViewModel>();
            tpEditVm.Stages = data.Stages.ToStageViewModel(m_logger, m_IThumb, m_userOperateData, m_dialogService, m_fileOpration, m_ipcContainer);
            foreach (var stage in tpEditVm.Stages)
            {
                clipVms.AddRange(stage.Clips);
            }
            // Slots and clips are matched by position from here on, so clipVms[i] must describe
            // clips[i]; a count mismatch stops the import.
            if (clipVms.Count != clips.Count)
            {
                ShowDialog("Failed to load template.");
                return;
            }
            Console.WriteLine("模板导入开始2:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff"));
            int timeLen = int.MaxValue;
            int tempTime = 0;
            for (int i = 0; i < clips.Count; i++)
            {
                // Each Track0 slot keeps its original template clip in TpContentInfo. The worker
                // later reads its In and Out to size the slot and to build the replacement clip.
                if (clips[i].TrackID == "Track0")
                {
                    // 保存原有的切片
                    clipVms[i].TpContentInfo = clips[i];
                    if (clipVms[i].BoxModel.CanReplace)
                    {
                        tempTime = int.Parse(clips[i].Out) - int.Parse(clips[i].In) + 1;
                        if (tempTime < timeLen)
                        {
                            timeLen = tempTime;
                        }
                    }
                }
            }
            Console.WriteLine("模板导入开始3:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff"));
            //进度条
            var loaddlg = new MovieMaker.UICommon.LoadRawData();
            // The progress maximum is the Track0 slot count, the most files the worker will
            // consume.
            loaddlg.SetMaxnum(clipCount);
            List<string> filteredFile = new List<string>();
            List<object> contents = new List<object>();
            bool canceled = false;
            TemplateEditWindow window = null;
            StringBuilder errorFiles = new StringBuilder();
            string lastFile = "";
            var thumbService = new ThumbManager(m_logger, PathUtils.ThumbCachePath);
            Console.WriteLine("模板导入开始4:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff"));
            // Runs on the BackgroundWorker. The locals declared above are shared with the code
            // after ShowDialog: canceled, window, filteredFile, errorFiles and contents. Any UI
            // work inside goes through the dispatcher, as in ShowDialog and the window creation at
            // the end.
            loaddlg.DoWork(delegate (object ss, DoWorkEventArgs ee)
            {
                var worker = ss as BackgroundWorker;
                //从模板工程创建切片对象，导入视频素材进切片对象，修改工程文件引用，添加切片对象
                //count 已经替换的文件个数
                int count = 0;

                for (var i = 0; i < files.Count; i++)
                {
                    // The non-short-circuit "|" checks both flags. Setting canceled lets the code
                    // after the dialog tell a cancel from a finished run.
                    if (worker.CancellationPending | canceled)
                    {
                        canceled = true;
                        return;
                    }
                    // count is the index of the next slot to fill. Once every Track0 slot is
                    // filled, the remaining files are ignored.
                    if (count >= clipCount)
                    {
                        break;
                    }
                    MovieMaker.Models.MaterialModel item = null;
                    Console.WriteLine("模板导入开始获取素材文件属性开始:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff"));
                    item = m_fileOpration.GetModelByFileImport(files[i], thumbService);
                    Console.WriteLine("模板导入开始获取素材文件属性结束:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff"));
                    if (item == null)
                    {
                        errorFiles.AppendLine(files[i]);
                        continue;
                    }
                    // Slot length in frames is Out - In + 1. With In 0 and Out 124 the slot needs
                    // 125 frames, so a 100-frame video is set aside as too short and the next file
                    // is tried for the same slot; pictures are never too short.
                    var info = clipVms[count].TpContentInfo;
                    int len = int.Parse(info.Out) - int.Parse(info.In) + 1;
                    if (clipVms[count].BoxModel.CanReplace && item.Category != MediaType.Pictures && item.FpsLength < len)
                    {
                        filteredFile.Add(files[i]);
                        continue;
                    }
                    else if (!clipVms[count].BoxModel.CanReplace)
                    {
                        // A fixed slot takes its placeholder instead of the user's file.
                        // Decrementing i makes the loop offer the same file again to the next
                        // slot.
                        i--;
                        item = clipVms[count].TpContentInfo.RawModel;
                        var replaceFile = clipVms[count].BoxModel.NullFile;
                        ReplaceMaterialModel(item, replaceFile);
                    }
                    else
                    {
                        m_userOperateData.SourceMateriaOperate(OperateCommand.Import, item.DisplayName, item.FileFormat, item.FileSize.ToString(), item.Width.ToString() + "*" + item.Height.ToString(), item.FpsLength, data.Name + "-Template import material", item);
                    }

                    Console.WriteLine("模板导入开始替换工程切片开始:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff"));
                    //替换工程切片数据
                    try
                    {
                        // A null clip means the slot's caption page or one of its copies is
                        // missing. The worker returns before creating the window, so the command
                        // ends after the dialog.
                        var tempclip = ReplaceClip(item, clipVms[count], count);
                        if (tempclip == null)
                        {
                            // The slot's caption page or one of its copies is missing.
                            ShowDialog("Failed to load template.");
                            return;
                        }
                        tpEditVm.ImportVideos.Add(tempclip);
                        //保存切片中的内容
                        clipVms[count].ContentInfo = tempclip;

                        //替换模板挖空切片
                        if (clipVms[count].BoxModel.CanReplace)
                        {
                            // Only user-fillable slots go into the batch sent to the player; fixed
                            // slots are recorded in the editor model but not sent.
                            contents.Add(tempclip);
                        }
                    }
                    catch (Exception ex)
                    {
                        m_logger.Log(LogType.Warn, ex.StackTrace, ex);
                        ShowDialog("Failed to load project. ");
                        return;
                    }

                    Console.WriteLine("模板导入开始替换工程切片结束:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff"));
                    //显示缩略图
                    if (clipVms[count].BoxModel.CanReplace)
                    {
                        clipVms[count].IsUserImport = true;
                        lastFile = Path.GetFileName(item.SourceFileAddress);
                        // Progress is reported with the file index i, not the slot index, and the
                        // shown name is the imported file's name.
                        worker.ReportProgress(i, lastFile);
                    }
                    count++;
                }
                Console.WriteLine("模板导入开始处理导入的文件少于模板中的文件开始:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff"));
                //导入的素材文件少于模板中的文件
                if (count < clipVms.Count)
                {
                    // Slots left over when the files run out take the template's own material,
                    // pointed at the slot's NullFile placeholder. Progress here repeats the last
                    // imported file name.
                    for (int i = count; i < clipVms.Count; i++)
                    {
                        MovieMaker.Models.MaterialModel item = clipVms[i].TpContentInfo.RawModel;
                        var defaultFile = clipVms[i].NullFile;
                        ReplaceMaterialModel(item, defaultFile);
                        var tempclip = ReplaceClip(item, clipVms[i], i);
                        if (tempclip == null)
                        {
                            ShowDialog("Failed to load template.");
                            return;
                        }
                        tpEditVm.ImportVideos.Add(tempclip);
                        //保存切片中的内容
                        clipVms[i].ContentInfo = tempclip;
                        Console.WriteLine("模板导入开始默认素材ReportProgress开始:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff"));
                        worker.ReportProgress(i, lastFile);
                        Console.WriteLine("模板导入开始默认素材ReportProgress开始:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff"));
                    }
                }
                Console.WriteLine("模板导入开始处理导入的文件少于模板中的文件结束:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff"));
                Console.WriteLine("模板导入加载模板工程开始:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff"));
                if (worker.CancellationPending | canceled)
                {
                    canceled = true;
                    return;
                }
                //工程加载
                var  fileName = ReplaceTransitions(data.CppProjectFile);
                ProjectContent pc = new ProjectContent { FileName = fileName };
                var content = m_ipcContainer.BuildCommand(MovieCommand.OpenProject, pc);
                var o = m_ipcContainer.Send(m_ePort, content).ToBoolean();
                if (fileName != data.CppProjectFile)
                {
                    try
                    {
                        File.Delete(fileName);
                    }
                    catch
                    {
                        m_logger.Log(LogType.Error, "Replace transition-shader-glslio.html delete temp MTMM.mmp fail.");
                    }
                    
                }

                if (!o)
                {
                    ShowDialog("Failed to load project. ");
                    return;
                }
                Console.WriteLine("模板导入加载模板工程结束:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff"));
                Console.WriteLine("模板导入加处理背景开始:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff"));
                //背景音乐
                if (!string.IsNullOrEmpty(data.BgMusic) && File.Exists(data.BgMusic))
                {
                    var audioInfo = ReplaceBGMPath(model._OperationLogs.FirstOrDefault()._Audios.FirstOrDefault(), data.BgMusic);
                    if (audioInfo != null)
                    {
                        contents.Add(audioInfo);
                        if (model._OperationLogs.FirstOrDefault()._DefaultAudio == null)
                        {
                            var audioOrg = model._OperationLogs.FirstOrDefault()._Audios.FirstOrDefault();
                            audioOrg.ClipData.Resource = data.BgMusic;
                            model._OperationLogs.FirstOrDefault()._DefaultAudio = audioOrg;
                        }
                    }
                }

                if (worker.CancellationPending | canceled)
                {
                    canceled = true;
                    return;
                }

                if (contents.Count > 0)
                {
                    // All replaced clips and the music change go to the player in one
                    // MultiCommand; if the player reports failure, the editor is not created.
                    var ja = new JsonActionBase(MovieCommand.MultiCommand)
                    {
                        Content = contents
                    };
                    CommandModel cm1 = m_ipcContainer.BuildMultActionCommand(new List<IAction>() { ja });
                    o = m_ipcContainer.Send(m_ePort, cm1).ToBoolean();
                    cm1 = null;
                    ja = null;
                    if (!o)
                    {
                        ShowDialog("Failed to load template.");
                        return;
                    }
                }
                if (canceled) { return; }
                Console.WriteLine("模板导入加处理背景结束:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff"));
                Console.WriteLine("模板显示:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff"));
                // The editor window must be created on the UI thread, so Invoke blocks the worker
                // until it exists. A non-null window is the signal to the code after ShowDialog
                // that loading succeeded.
                Application.Current.Dispatcher.Invoke(
                    new Action(
                          delegate
                          {
                              window = new TemplateEditWindow(tpEditVm,_projectManager);
                              window.Owner = View.Owner;

                              window.isupdate = 1;

                          }));
            });
            loaddlg.ShowDialog();
            // A cancel, or any worker path that returned early after its own error dialog, leaves
            // window null and ends the command here.
            if (canceled || window == null)
            {
                return;
            }
            var sb = new StringBuilder();
            // Files that were too short and files that could not be read are reported together in
            // one dialog before the editor opens.
            if (filteredFile.Count != 0 || errorFiles.Length != 0)
            {
                sb.AppendLine("These files cannot be imported.");

                sb.AppendLine(
@"The file format or file extension is unsupported, or the
file is corrupted or is too short.");

                if (filteredFile.Count != 0)
                {
                    sb.AppendLine(string.Join(Environment.NewLine, filteredFile));
                }

                if (errorFiles.Length != 0)
                {
                    sb.AppendLine(errorFiles.ToString());
                    errorFiles.Clear();
                }
            }

            if (sb.Length != 0)
            {
                ShowDialog(sb.ToString());
            }

            View?.Hide();

            // The picker hides while the editor runs modally. Its dialog result decides below
            // whether the picker closes or is shown again.
            var r = window.ShowDialog();

            // Free memory
            clips.Clear();
            clips = null;
            // The slot view models are disposed and every large reference is dropped. The collect,
            // wait for finalizers, collect sequence also reclaims objects freed by the finalizers
            // that ran in between.
            clipVms.ForEach(a =>
            {
                a.Dispose();
            });
            clipVms.Clear();
            clipVms = null;
            loaddlg.Owner = null;
            loaddlg = null;

            tpEditVm = null;
            window.Dispose();
            window = null;
            model = null;

            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            m_userOperateData.MeterialOperate(UserOperateLogType.Template, data.Name, OperateCommand.Use, "End using template-" + data.Name);

            if (r.HasValue && r.Value == true)
            {
                View.Close();
            }
            else
            {
                View.ShowDialog();
            }
        }

        /// <summary>
        /// Builds the AlterClip that puts the imported material into a slot. Slot In 50 and Out 174
        /// give In "0" and Out "124", so the source is played from its first frame for the slot's
        /// 125 frames. Type, times and effect ids are copied from TpContentInfo, which must be an
        /// AddClipContent.
        /// </summary>
        private AddClipContent ReplaceClip(MaterialModel item, ClipViewModel clipVm, int clipIndex)
        {
            // Pictures are decoded by the "freeimage" service and everything else by "avformat".
            string mltService = item.Category == MediaType.Pictures ? "freeimage" : "avformat";
            var alterClip = new AlertClip()
            {
                ID = clipVm.TpContentInfo.ID,
                In = "0",
                Out = (int.Parse(clipVm.TpContentInfo.Out) - int.Parse(clipVm.TpContentInfo.In)).ToString(),
                Index = clipIndex,
                MltService = mltService,
                Resource = item.PreviewPath,
                Title = item.DisplayName,
                Type = (clipVm.TpContentInfo as AddClipContent).Type,
                TrackID = clipVm.TpContentInfo.TrackID,
                BeginTime = (clipVm.TpContentInfo as AddClipContent).BeginTime,
                EndTime = (clipVm.TpContentInfo as AddClipContent).EndTime,
                RawModel = item,
                IndexOld = clipIndex
            };
            alterClip.EffectIds = (clipVm.TpContentInfo as AddClipContent).EffectIds;

            // A slot with a caption page needs that page and its "_customize" and "_fullscreen"
            // copies beside it. For "cap.html" these are cap_customize.html and
            // cap_fullscreen.html. Each is copied over any same-named file in TempFilesCachPath,
            // and the first one missing makes the method return null.
            if (!string.IsNullOrEmpty(clipVm.BoxModel.Html))
            {
                if (!File.Exists(clipVm.BoxModel.Html))
                {
                    return null;
                }
                string htmlName = Path.GetFileName(clipVm.BoxModel.Html);
                string htmlTarget = Path.Combine(PathUtils.TempFilesCachPath, htmlName);
                File.Copy(clipVm.BoxModel.Html, htmlTarget, true);

                string htmlBaseName = Path.GetFileNameWithoutExtension(clipVm.BoxModel.Html);
                // The copies sit beside the page, with "_customize" or "_fullscreen" after its name.
                string htmlFolder = Path.GetDirectoryName(clipVm.BoxModel.Html);
                string htmlExtension = Path.GetExtension(clipVm.BoxModel.Html);
                string relatedHtml = Path.Combine(htmlFolder, htmlBaseName + "_customize" + htmlExtension);
                if (!File.Exists(relatedHtml))
                {
                    return null;
                }
                string customizeTarget = Path.Combine(PathUtils.TempFilesCachPath, Path.GetFileName(relatedHtml));
                File.Copy(relatedHtml, customizeTarget, true);

                relatedHtml = Path.Combine(htmlFolder, htmlBaseName + "_fullscreen" + htmlExtension);
                if (!File.Exists(relatedHtml))
                {
                    return null;
                }
                string fullscreenTarget = Path.Combine(PathUtils.TempFilesCachPath, Path.GetFileName(relatedHtml));
                File.Copy(relatedHtml, fullscreenTarget, true);
            }

            return alterClip;
        }

        /// <summary>
        /// Points the audio clip at the new music file, changing audioInfo itself, and wraps the
        /// resulting AlterClip in a JsonActionBase action. A null audio clip gives a null action.
        /// </summary>
        private IAction ReplaceBgMusicPath(AudioClipContent audioInfo, string bgMusicPath)
        {
            IAction action = null;
            if (audioInfo == null)
            {
                return action;
            }
            audioInfo.ClipData.Resource = bgMusicPath;
            var alterClip = audioInfo.ClipData.ToAlterClip(audioInfo.ClipData.In, audioInfo.ClipData.Out, audioInfo.ClipData.Index);
            action = new JsonActionBase(MovieCommand.AlterClip, alterClip);
            return action;
        }

        /// <summary>
        /// Same change as ReplaceBgMusicPath but returns the bare AlterClip, so the caller can add
        /// it to a MultiCommand batch. In, Out and Index are kept from the template's clip.
        /// </summary>
        private AlertClip ReplaceBGMPath(AudioClipContent audioInfo, string bgMusicPath)
        {
            if (audioInfo == null)
            {
                return null;
            }
            audioInfo.ClipData.Resource = bgMusicPath;
            return audioInfo.ClipData.ToAlterClip(audioInfo.ClipData.In, audioInfo.ClipData.Out, audioInfo.ClipData.Index);
        }

        /// <summary>
        /// Dispatcher.Invoke runs the dialog on the UI thread and waits for that call to return, so
        /// workers can call this directly.
        /// </summary>
        private void ShowDialog(string msg)
        {
            Application.Current.Dispatcher.Invoke(
                new Action(
                      delegate
                      {
                          m_dialogService.ShowMessageDialog(new DialogOptions()
                          {
                              DialogTitle = "Error",
                              Buttons = ButtonType.OK,
                              DialogMessage = msg
                          });
                      }));
        }

        /// <summary>
        /// The preview window gets NextCmd, so the template can be started from the preview with
        /// the same checks as the Next command.
        /// </summary>
        private void DoPlayPreviewCmd(object obj)
        {
            var tpl = obj as MovieMaker.Models.Model.Templates.TemplateModel;
            if (tpl == null)
            {
                return;
            }
            TemplatePreviewWindow previewWindow = new TemplatePreviewWindow(NextCmd, tpl);
            previewWindow.ShowDialog();
        }

        /// <summary>
        /// Returns the path of a downscaled PNG copy when the image is larger than 1920x1080, or an
        /// empty string when it already fits. The scale follows the longer side: 3840x1600 gives
        /// rate 2 and 1920x800, and a 1200x2160 portrait gives rate 2 and 600x1080.
        /// </summary>
        public String CheckFile(String filePath)
        {
            String imgFilePath = "";
            double width;
            double height;
            using (Image image = Image.FromFile(filePath))
            {
                width = image.Width;
                height = image.Height;
            }
            if (width > 1920 || height > 1080)
            {
                if (width > height)
                {
                    double rate = width / 1920;
                    width = width / rate;
                    height = height / rate;
                }
                else
                {
                    double rate = height / 1080;
                    width = width / rate;
                    height = height / rate;
                }
                using (Bitmap map = (Bitmap)Image.FromFile(filePath))
                using (Image newImage = map.GetThumbnailImage((int)width, (int)height, null, IntPtr.Zero))
                {
                    // Each resized copy gets a new GUID name under CachePath\UserImgs, so repeated
                    // calls never overwrite one another.
                    imgFilePath = Path.Combine(PathUtils.CachePath, "UserImgs", string.Format("{0}.png", Guid.NewGuid()));
                    newImage.Save(imgFilePath, ImageFormat.Png);
                }
            }

            return imgFilePath;
        }

        /// <summary>
        /// Like ReplaceBGMPath, but ToAlterClip receives the literal Out "589" instead of the
        /// clip's own Out. DoNextAdpter then trims it to the page length.
        /// </summary>
        private ContentBase ReplaceBgMusicPath2(AudioClipContent audioInfo, string bgMusicPath)
        {
            if (audioInfo == null)
            {
                return null;
            }
            audioInfo.ClipData.Resource = bgMusicPath;
            return audioInfo.ClipData.ToAlterClip(audioInfo.ClipData.In, "589", audioInfo.ClipData.Index);
        }

        /// <summary>
        /// Changes the slot's own template SubClip in place and returns the same object. It swaps
        /// in the material, sets "image"/"freeimage" or "video"/"avformat" by category, and copies
        /// the material's size into the clip profile.
        /// </summary>
        private AddMultClipContent.SubClip ReplaceSubClip(MaterialModel item, ClipViewModel clipViewModel)
        {
            string type = item.Category == MediaType.Pictures ? "image" : "video";
            string mlt = item.Category == MediaType.Pictures ? "freeimage" : "avformat";
            var temp = clipViewModel.TpContentInfo as AddMultClipContent.SubClip;
            temp.RawModel = item;
            temp.Resource = item.PreviewPath;
            temp.Type = type;
            temp.MltService = mlt;
            temp.Profile.Width = item.Width;
            temp.Profile.Height = item.Height;
            return temp;
        }

        #endregion

        #region 数据加载
        /// <summary>
        /// The "All" group is added first with every template, then one group per TpCatelog in
        /// GroupBy's first-seen order, so a template appears in "All" and in its catalog group.
        /// </summary>
        private void LoadData()
        {
            var tpItems = m_templateRepository.GetAllTpls();
            var tpGroup = tpItems?.GroupBy(it => it.TpCatelog);
            var allgroup = new TpGroup() { GroupName = "All" };
            tpItems?.ForEach(it => allgroup.Items.Add(it));
            TemplateItems.Add(allgroup);
            foreach (var g in tpGroup)
            {
                var tmp = new TpGroup() { GroupName = g.Key };
                g?.ToList()?.ForEach(it => tmp.Items.Add(it));
                TemplateItems.Add(tmp);
            }

            CurrentSelected = TemplateItems.FirstOrDefault();
        }

        public void ReloadElems(IEnumerable<ClientCategoryFile> datas)
        {

        }

        /// <summary>
        /// Marks the template as downloading and starts the download without waiting; DnldFile
        /// reports the outcome through the template's own properties.
        /// </summary>
        private void DoDownload(object obj)
        {
            var template = obj as MovieMaker.Models.Model.Templates.TemplateModel;
            template.IsDownloading = true;
            DnldElement(template);
        }

        #endregion
        #region 下载
        /// <summary>
        /// async void: the caller cannot await or observe the download, and completion is seen only
        /// through the model's IsDownload, Enable and DnldProgress.
        /// </summary>
        public async void DnldElement(MovieMaker.Models.Model.Templates.TemplateModel modelProxy)
        {
            await DnldFile(modelProxy);
        }

        /// <summary>
        /// Runs on a thread pool task and waits there for the HTTP download. On success it unpacks
        /// the archive to CachePath\ElementsDirectory\RelativePath, copies any Resource folder to
        /// TplMaterialCachPath\Title, deletes the archive, and registers the template with the
        /// repository. The task result is always true; success shows only in IsDownload.
        /// </summary>
        private Task<bool> DnldFile(MovieMaker.Models.Model.Templates.TemplateModel modelProxy)
        {
            var clientElem = modelProxy.ElementModel;
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    var task = webService.RequestDownLoadAsync(clientElem.DownloadUrl, clientElem.ElemStorePath, (total, progress) =>
                    {
                        // The progress callback writes DnldProgress from the download's thread; it
                        // is set to 100 only after unpacking and registration finish.
                        modelProxy.DnldProgress = progress;
                    });
                    task.Wait();
                    if (task.Result && File.Exists(clientElem.ElemStorePath))
                    {
                        var elementDecompressPath = Path.Combine(Path.Combine(PathUtils.CachePath, "ElementsDirectory"), clientElem.RelativePath);
                        CompressUtl.DeCompressDirectory(clientElem.ElemStorePath, elementDecompressPath);
                        var pathResource = elementDecompressPath + "\\Resource";
                        if (Directory.Exists(pathResource))
                        {
                            var pathResourceTo = Path.Combine(PathUtils.TplMaterialCachPath, clientElem.Title);
                            //文件迁移
                            FileSystem.CopyFolder(pathResource, pathResourceTo, m_logger);
                        }
                        if (File.Exists(clientElem.ElemStorePath))
                        {
                            File.Delete(clientElem.ElemStorePath);
                        }
                        clientElem.IsDownloaded = true;
                        // An empty message under UpdateMaterialStore tells any listener that the
                        // store changed, and is sent before this template is marked downloaded and
                        // enabled.
                        Messenger.Default.Send("", MessageTokenType.UpdateMaterialStore);

                        modelProxy.IsDownload = true;
                        modelProxy.Enable = true;
                        m_templateRepository.LoadDnldTpl(modelProxy);

                        modelProxy.DnldProgress = 100;
                    }
                    else
                    {
                        modelProxy.IsDownload = false;
                    }
                }
                catch (Exception e)
                {
                    m_logger.Log(LogType.Warn, e.Message, null);
                    modelProxy.IsDownload = false;
                }
                finally
                {
                    // Cleared in finally, so a failed or thrown download makes the template
                    // available again for double-click download.
                    modelProxy.IsDownloading = false;
                }

                return true;
            });
        }
        #endregion

        /// <summary>
        /// Photo-album import: the template's first video clip must be an AddMultClipContent, and
        /// its Track0 sub-clips are the slots. Unlike the clip path, this one stops the IPC
        /// connection on its early exits and after the editor closes, and re-enables the template
        /// module in the player first.
        /// </summary>
        private void DoNextAdpter(ProjectManagementModel pModel, MovieMaker.Models.Model.Templates.TemplateModel tplData)
        {

            tplData.RefreshStage();
            if (!m_ipcContainer.Start(m_ePort))
            {
                return;
            }

            // A template whose first clip is not a multi-clip cannot be filled, so the player
            // connection is stopped again before returning.
            var multi = pModel._OperationLogs.FirstOrDefault()._videos.FirstOrDefault() as AddMultClipContent;
            if (multi == null)
            {
                m_ipcContainer.Stop(m_ePort);
                return;
            }
            var files = m_fileOpration.GetFilesWithoutAudioAndGifAndTif(true);
            if (files == null || files.Count <= 0)
            {
                m_ipcContainer.Stop(m_ePort);
                return;
            }
            var tpEditVm = new TemplateEditViewModel();
            tpEditVm.ProjectModel = pModel;
            tpEditVm.AddMultContent = multi;
            var clipCount = multi.SubClips.Count(a => a.TrackID == "Track0");
            List<ClipViewModel> clipVms = new List<ClipViewModel>();
            tpEditVm.Stages = tplData.Stages.ToStageViewModel(m_logger, m_IThumb, m_userOperateData, m_dialogService, m_fileOpration, m_ipcContainer);
            foreach (var stage in tpEditVm.Stages)
            {
                clipVms.AddRange(stage.Clips);
            }
            // Here the slot count must equal the Track0 sub-clip count, and slots are paired with
            // SubClips by position over the first clipCount entries.
            if (clipVms.Count != clipCount)
            {
                ShowDialog("Failed to load template.");
                return;
            }
            int timeLen = int.MaxValue;
            int tempTime = 0;
            for (int i = 0; i < clipCount; i++)
            {
                if (multi.SubClips[i].TrackID == "Track0")
                {
                    // 保存原有的切片
                    clipVms[i].TpContentInfo = multi.SubClips[i];
                    if (clipVms[i].BoxModel.CanReplace)
                    {
                        tempTime = int.Parse(multi.SubClips[i].Out) - int.Parse(multi.SubClips[i].In) + 1;
                        if (tempTime < timeLen)
                        {
                            timeLen = tempTime;
                        }
                    }
                }
            }
            //进度条
            var loaddlg = new MovieMaker.UICommon.LoadRawData();
            loaddlg.SetMaxnum(clipCount);
            List<string> filteredFile = new List<string>();
            List<AddMultClipContent.SubClip> acts = new List<AddMultClipContent.SubClip>();
            bool canceled = false;
            TemplateEditWindow window = null;
            StringBuilder errorFiles = new StringBuilder();
            string lastFile = "";
            var thumbService = new ThumbManager(m_logger, PathUtils.ThumbCachePath);
            // Same slot-filling loop as the clip path, but images are first converted to PNG
            // working copies, every slot also gets a cut background image, and the sub-clips are
            // collected in acts for one AlterMultiClip command.
            loaddlg.DoWork(delegate (object ss, DoWorkEventArgs ee)
            {
                var worker = ss as BackgroundWorker;
                //从模板工程创建切片对象，导入视频素材进切片对象，修改工程文件引用，添加切片对象
                //count 已经替换的文件个数
                int count = 0;
                string originPath = "";
                string sourceFile = "";

                for (var i = 0; i < files.Count; i++)
                {
                    // originPath is reset per file so a path left over from the previous file is
                    // never reused.
                    originPath = "";

                    if (worker.CancellationPending | canceled)
                    {
                        canceled = true;
                        return;
                    }
                    if (count >= clipCount)
                    {
                        break;
                    }
                    MovieMaker.Models.MaterialModel item = null;
                    var extension = Path.GetExtension(files[i]);
                    // Image extensions are compared ignoring case. Every image except .gif is
                    // converted to a PNG under UserImgs; a .gif, or a conversion that returns an
                    // empty path, falls back to the original file below.
                    if (m_fileOpration.ImageTypeList.Contains(extension, StringComparer.OrdinalIgnoreCase))
                    {
                        if (extension.ToLower() != ".gif")
                        {
                            originPath = (new ThumbManager("UserImgs")).GetThumbTem(files[i], ImageFormat.Png);
                        }
                    }
                    else
                    {
                        sourceFile = files[i];
                        originPath = files[i];
                    }
                    if (originPath == "")
                    {
                        sourceFile = files[i];
                        originPath = files[i];
                    }
                    item = m_fileOpration.GetModelByFileImport(originPath, thumbService);
                    if (item == null)
                    {
                        errorFiles.AppendLine(files[i]);
                        continue;
                    }
                    var info = clipVms[count].TpContentInfo;
                    int len = int.Parse(info.Out) - int.Parse(info.In) + 1;
                    if (clipVms[count].BoxModel.CanReplace && item.Category != MediaType.Pictures && item.FpsLength < len)
                    {
                        filteredFile.Add(files[i]);
                        continue;
                    }
                    else
                    {
                        if (!clipVms[count].BoxModel.CanReplace)
                        {
                            // A fixed slot does not use the file, so a PNG made for it is deleted.
                            // i is decremented so the same file is offered to the next slot.
                            if (originPath != "" && originPath != files[i])
                            {
                                File.Delete(originPath);
                                originPath = sourceFile;
                            }
                            i--;
                            item = clipVms[count].TpContentInfo.RawModel;
                            var replaceFile = clipVms[count].BoxModel.NullFile;
                            //template import
                            ReplaceMaterialModelOf3D(item, replaceFile);
                        }
                    }

                    //替换工程切片数据
                    var subClip = ReplaceSubClip(item, clipVms[count]);
                    //替换切片
                    tpEditVm.ImportVideos.Add(subClip);
                    clipVms[count].ContentInfo = subClip;

                    clipVms[2].OffsetFrame = 25;
                    clipVms[3].OffsetFrame = 50;
                    acts.Add(subClip);

                    //显示缩略图
                    if (clipVms[count].BoxModel.CanReplace)
                    {
                        clipVms[count].IsUserImport = true;
                        lastFile = Path.GetFileName(item.SourceFileAddress);
                        worker.ReportProgress(i, files[i]);
                        sourceFile = files[i];
                    }

                    string type = item.Category == MediaType.Pictures ? "image" : "video";
                    // The cut background uses the sub-clip's id and the material's preview path,
                    // with "image" or "video" chosen by category.
                    clipVms[count].InitCutBgImg(subClip.ID, item.PreviewPath, type);

                    m_userOperateData.SourceMateriaOperate(OperateCommand.Import, item.DisplayName, item.FileFormat, item.FileSize.ToString(),
                        item.Width.ToString() + "*" + item.Height.ToString(), item.FpsLength, "Template import material", item);
                    count++;
                }
                //导入的素材文件少于模板中的文件
                if (count < clipVms.Count)
                {
                    // Leftover slots get the template's own material on its placeholder, and their
                    // cut background is built from the thumbnail image.
                    for (int i = count; i < clipVms.Count; i++)
                    {
                        MovieMaker.Models.MaterialModel item = clipVms[i].TpContentInfo.RawModel;
                        ReplaceMaterialModelOf3D(item, clipVms[i].NullFile);
                        //替换切片
                        var temp = ReplaceSubClip(item, clipVms[i]);
                        tpEditVm.ImportVideos.Add(temp);
                        clipVms[i].ContentInfo = temp;

                        worker.ReportProgress(i, sourceFile);
                        string type = "image";
                        clipVms[i].CutBgImg(temp.ID, item.ThumImagePath, type, 2);
                    }
                }
                if (worker.CancellationPending | canceled)
                {
                    canceled = true;
                    return;
                }
                //工程加载
                //播放器加载
                ProjectContent pc = new ProjectContent { FileName = tplData.CppProjectFile };
                var content = m_ipcContainer.BuildCommand(MovieCommand.OpenProject, pc);
                var o = m_ipcContainer.Send(m_ePort, content).ToBoolean();

                if (!o)
                {
                    ShowDialog("Failed to load project. ");
                    return;
                }

                //背景音乐
                if (!string.IsNullOrEmpty(tplData.BgMusic) && File.Exists(tplData.BgMusic))
                {
                    var lastSubClip = multi.SubClips.LastOrDefault();
                    var endTime = lastSubClip.EndTime;
                    var audioInfo = ReplaceBgMusicPath2(pModel._OperationLogs.FirstOrDefault()._Audios.FirstOrDefault(), tplData.BgMusic);
                    if (audioInfo != null)
                    {
                        // The music is cut to the page length: with In 0, Out 589 and a last
                        // sub-clip EndTime of 400, Out becomes "400". A failed AlterClip send is
                        // only printed, and loading continues.
                        var outTime = int.Parse(audioInfo.Out);
                        var inTime = int.Parse(audioInfo.In);
                        // 把背景音乐的时长截取成和页面部分一样
                        if (outTime - inTime > endTime) { audioInfo.Out = (endTime - inTime).ToString(); }

                        var cm1 = m_ipcContainer.BuildCommand(MovieCommand.AlterClip, audioInfo);
                        if (!m_ipcContainer.Send(m_ePort, cm1).ToBoolean())
                        {
                            Console.WriteLine(">> 背景音乐处理失败");
                        }
                        if (pModel._OperationLogs.FirstOrDefault()._DefaultAudio == null)
                        {
                            var audioOrg = pModel._OperationLogs.FirstOrDefault()._Audios.FirstOrDefault();
                            audioOrg.ClipData.Resource = tplData.BgMusic;
                            pModel._OperationLogs.FirstOrDefault()._DefaultAudio = audioOrg;
                        }
                    }
                }
                if (worker.CancellationPending | canceled)
                {
                    canceled = true;
                    return;
                }
                // The multi-clip's resource is made absolute under CachePath before all replaced
                // sub-clips in acts are sent in one AlterMultiClip command.
                multi.Resource = Path.Combine(PathUtils.CachePath, multi.Resource);
                AlterMultiClipContent alter = new AlterMultiClipContent(multi, 0, acts);
                CommandModel cm = m_ipcContainer.BuildCommand(MovieCommand.AlterMultiClip, alter);
                o = m_ipcContainer.Send(m_ePort, cm).ToBoolean();
                if (!o)
                {
                    ShowDialog("Failed to load template.");
                    return;
                }
                if (canceled) { return; }

                Application.Current.Dispatcher.Invoke(
                    new Action(
                          delegate
                          {
                              window = new TemplateEditWindow(tpEditVm, _projectManager);
                              window.Owner = View.Owner;

                              window.isupdate = 1;

                          }));
            });
            loaddlg.ShowDialog();
            if (canceled || window == null)
            {
                return;
            }
            var sb = new StringBuilder();
            if (filteredFile.Count != 0 || errorFiles.Length != 0)
            {
                sb.AppendLine("These files cannot be imported.");

                sb.AppendLine(
@"The file format or file extension is unsupported, or the
file is corrupted or is too short.");

                if (filteredFile.Count != 0)
                {
                    sb.AppendLine(string.Join(Environment.NewLine, filteredFile));
                }

                if (errorFiles.Length != 0)
                {
                    sb.AppendLine(errorFiles.ToString());
                    errorFiles.Clear();
                }
            }

            if (sb.Length != 0)
            {
                ShowDialog(sb.ToString());
            }

            View?.Hide();
            var r = window.ShowDialog();

            // After the editor closes, the player is told to re-enable the template module, and
            // the Port5 connection started at the top of this method is stopped.
            var cmd = m_ipcContainer.BuildCommand(MovieCommand.SetTemplateModuleEnabled, null, true);
            m_ipcContainer.Send(m_ePort, cmd);
            m_ipcContainer.Stop(m_ePort);

            clipVms.ForEach(a =>
            {
                a.Dispose();
            });
            clipVms.Clear();
            clipVms = null;
            loaddlg.Owner = null;
            loaddlg = null;

            tpEditVm = null;
            window.Dispose();
            window = null;
            pModel = null;

            // The same release sequence as the clip path: disposed slots and dropped references,
            // then collect, wait for finalizers, and collect again.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            m_userOperateData.MeterialOperate(UserOperateLogType.Template, tplData.Name, OperateCommand.Use, "End using template-" + tplData.Name);

            if (r.HasValue && r.Value == true)
            {
                View.Close();
            }
            else
            {
                View.ShowDialog();
            }
        }
    }
}
