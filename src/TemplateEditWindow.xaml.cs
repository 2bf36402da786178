/*
 * Runs the editing window for a template project: a video preview rendered by a separate play
 * process over IPC into playPanel, a list of stages whose clips are bound to
 * TemplateEditViewModel, and commands to swap clip media by drag and drop, replace music, export
 * and save. The two-argument constructor is the real entry. It creates PlayManager, starts
 * TemplateProjectProcess, prepares photo album text backgrounds, and hooks every clip's selection,
 * replacement and drop events. Seeks go through seekCache and volume changes through an
 * EventQueue. Work branches on ProjectModel.TplType ("photoalbum" versus empty or "normal"), and
 * isupdate set to 1 makes the close buttons offer to save.
 */
using MovieMaker.Bll.Services;
using MovieMaker.Common.Base;
using MovieMaker.Common.Cache;
using MovieMaker.Common.Factory;
using MovieMaker.Common.Model;
using MovieMaker.Common.Utls;
using MovieMaker.Communication;
using MovieMaker.Communication.ITF;
using MovieMaker.DependencyInjection;
using MovieMaker.ExportModule;
using MovieMaker.GAService.ITF;
using MovieMaker.Infrastructure.Interfaces;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Models;
using MovieMaker.Models.Interfaces;
using MovieMaker.Models.JsonModels;
using MovieMaker.Models.Model;
using MovieMaker.Models.Model.EnumType;
using MovieMaker.Models.Model.FullScreen;
using MovieMaker.Models.Model.ProjectManagementModel;
using MovieMaker.Models.Model.ResourceUpdateModels;
using MovieMaker.Models.Model.Templates;
using MovieMaker.Permission;
using MovieMaker.TemplateModule.ReplaceMusic;
using MovieMaker.TemplateModule.Storage;
using MovieMaker.TemplateModule.ViewModels;
using MovieMaker.UICommon.Dialog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

using Point = System.Windows.Point;
using MovieMaker.Bll.Interfaces;

namespace MovieMaker.TemplateModule
{
    /// <summary>
    /// TemplateEditWindow.xaml 的交互逻辑
    /// </summary>
    public partial class TemplateEditWindow : Window
    {
        /// <summary>
        /// 拖拽的光标
        /// </summary>
        private bool m_isMoving;

        /// <summary>
        /// Set to false when a clip drag starts and to true when DropComplete runs on the UI
        /// thread.
        /// </summary>
        private bool m_dropComplete;
        /// <summary>
        /// Adorner layer of scrollViewer for the drag in progress. ListBoxItem_MouseMove sets it
        /// before DoDragDrop so ListStages_QueryContinueDrag can call Update on it, and
        /// DropComplete clears it back to null.
        /// </summary>
        private AdornerLayer mAdornerLayer;
        /// <summary>
        /// Visual for the dragged clip button, created fresh for each drag and removed from the
        /// layer in DropComplete.
        /// </summary>
        private DragDropAdorner m_adorner;
        /// <summary>
        /// Receives the current frame number from PlayManager_OnPlayProgressChanged, alongside the
        /// pBarPro slider value.
        /// </summary>
        public ProgressModel m_pBarModel = new ProgressModel();
        /// <summary>
        /// View model for the whole window and its DataContext; the second constructor sets it, and
        /// InitTplCreateInfo and InitTplCreateInfo2 replace it with a newly built one.
        /// </summary>
        private TemplateEditViewModel m_vm;

        /// <summary>
        /// play manager
        /// </summary>
        private IPlay PlayManager;

        /// <summary>
        /// Native handle of playPanel as an int, given to PlayManager so the play process draws its
        /// video into that panel.
        /// </summary>
        private int m_playHandle;
        /// <summary>
        /// Slider value changes are handed to this queue, which calls VolumChangedHandler; it is
        /// null until the second constructor creates it, and sliderVolum_ValueChanged drops events
        /// until then.
        /// </summary>
        private EventQueue m_volumSetEventQueue;
        /// <summary>
        /// 1 once the user changed something (a clip replaced or dragged, music replaced, or a
        /// project built in code). btnLast_Click and btnClose_Click then ask whether to save; only
        /// the first constructor sets it back to 0.
        /// </summary>
        public int isupdate = 0;
        /// <summary>
        /// Set to true when a save writes over the project the window was opened with instead of
        /// asking for a new path.
        /// </summary>
        private bool isUpdateOldProjectSave = false;
        private ILog m_logger;
        private IUserOperateData m_userOperateData;
        private IRotateFlipStateManager m_rotateFlipStateManager;
        private IThumb m_thumb;
        private IDialogService m_dialogService;
        private IFileOpration m_fileOpration;
        private IPCContainer m_ipcContainer;
        private IRegister m_register;
        private IGAService _gAService;
        private IProjectManager _projectManager;
        /// <summary>
        /// Its callback seeks the player to the pushed frame; clip selection, replacement, a normal
        /// clip swap and music replacement push frames here rather than calling Seek themselves.
        /// </summary>
        private CacheStack<int> seekCache;
        /// <summary>
        /// Number of progress reports held back since the last resync while the slider thumb and
        /// the player disagree after a drag; see PlayManager_OnPlayProgressChanged.
        /// </summary>
        private int count;
        /// <summary>
        /// Direction of the last slider drag: 1 when the thumb moved past the player's frame, -1
        /// when it moved before it, 0 when no correction is pending.
        /// </summary>
        private int moveParam = 0;
        /// <summary>
        /// Last volume on the slider's 0-100 scale; btnVolumSet_Click puts it back on the slider
        /// when unmuting.
        /// </summary>
        private double m_lastVolum = 0;
        /// <summary>
        /// True while the mute icon is shown; VolumChangedHandler and btnVolumSet_Click keep it and
        /// the two icon buttons in step.
        /// </summary>
        private bool m_isMute = false;
        /// <summary>
        /// Relative folder for the played text background images; for photo album projects the
        /// second constructor makes it absolute under the cache path.
        /// </summary>
        string PlayBgPath3d = "3dphotoalbum\\pic";
        /// <summary>
        /// Relative folder for the numbered bg_N.png backgrounds; rewritten together with
        /// PlayBgPath3d for photo album projects.
        /// </summary>
        string bgPath3d = "3dphoto\\pic";
        /// <summary>
        /// Image file used for every sub clip that InitTplCreateInfo and InitTplCreateInfo2 build.
        /// </summary>
        private string defaultPicPath = @"C:\Users\user\Desktop\new folder\02.jpg";
        /// <summary>
        /// Audio file that InitTplCreateInfo and InitTplCreateInfo2 add as the background track.
        /// </summary>
        private string defaultBgmPath = @"C:\MMK\SolreVio Movie Maker\bin\Release\Configs\TP\Family&Friends\Photo Album\bgsound.mp3";

        /// <summary>
        /// Log filled by the two Init methods and by each export with the composite video and audio
        /// clip; btnCreatePhotoTpl_Click puts it into the project it generates.
        /// </summary>
        private OperationLog m_log = new OperationLog();
        #region public

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="projectManager"></param>
        public TemplateEditWindow(IProjectManager projectManager)
        {
            // InitializeComponent comes first because the following steps use wfHost, listStages
            // and the window's designed size. This constructor only resolves services and sets up
            // the window; PlayManager and the view model come from the two-argument constructor.
            this.InitializeComponent();
            this._projectManager = projectManager;
            // Owning the window to the main window keeps it above the main window and ties their
            // minimize and close together.
            this.Owner = Application.Current.MainWindow;
            isupdate = 0;
            // Every service is taken from the application's container once here; save, swap,
            // import and the Init methods all reuse these fields.
            this.m_logger = Application.Current.GetService<ILog>();
            this.m_userOperateData = Application.Current.GetService<IUserOperateData>();
            this.m_rotateFlipStateManager = Application.Current.GetService<IRotateFlipStateManager>();
            this.m_thumb = Application.Current.GetService<IThumb>();
            this.m_dialogService = Application.Current.GetService<IDialogService>();
            this.m_fileOpration = Application.Current.GetService<IFileOpration>();
            this.m_ipcContainer = Application.Current.GetService<IPCContainer>();
            this.m_register = Application.Current.GetService<IRegister>();
            this._gAService = Application.Current.GetService<IGAService>();
            //每次播放窗口用的一个新的EXE进程，因此这里不需要在停止EXE进程中发停止播放命令了
            wfHost.SizeChanged += (s, e) =>
            {
                // Resizes before the two-argument constructor creates PlayManager are ignored;
                // later ones pass the host's new size, truncated to whole pixels, to the play
                // process.
                if (PlayManager != null)
                {
                    this.PlayManager.ResizeWin((int)e.NewSize.Width, (int)e.NewSize.Height);
                }
            };
            this.Closed += (s, e) =>
            {
                // This handler stops TemplateProjectProcess on close; TemplateEditWindow_Closed,
                // added by the other constructor, also runs and stops the player.
                TemplateProjectProcess.Instance.Stop();
            }; UseTheScrollViewerScrolling(listStages);

            // The window is shrunk to the current screen so it never opens larger than the
            // display; for example a 900-pixel-high design on a 768-pixel-high screen opens 768
            // high, while the width is left alone if it fits.
            System.Drawing.Size screenSize = ScreenUtil.GetCurrentScreenSize(Application.Current.MainWindow, true);
            if (screenSize.Height < this.Height)
            {
                this.Height = screenSize.Height;
            }
            if (screenSize.Width < this.Width)
            {
                this.Width = screenSize.Width;
            }
            m_logger.Log(LogType.Info, string.Format("width:{0} height:{1}", this.Width, this.Height));
        }

        /// <summary>
        /// Deletes a folder tree. Files are deleted one by one after clearing their read-only flag,
        /// because File.Delete refuses read-only files; subfolders are handled by recursion. A path
        /// that does not exist is a no-op.
        /// </summary>
        public void DeleteFile(string path)
        {
            if (Directory.Exists(path))//如果存在这个文件夹删除之 
            {
                foreach (string d in Directory.GetFileSystemEntries(path))
                {
                    if (File.Exists(d))
                    {
                        FileInfo fi = new FileInfo(d);
                        if (fi.IsReadOnly)
                            fi.IsReadOnly = false;
                        File.Delete(d); //直接删除其中的文件                        
                    }
                    else
                        DeleteFile(d); //递归删除子文件夹 
                }
                // By now the folder is empty; the recursive flag also removes anything still left
                // in it.
                Directory.Delete(path, true); //删除已空文件夹                 
            }
        }

        /// <summary>
        /// For each clip with Html, its text background (FontBgImg) in newPath and
        /// bg_&lt;Index+1&gt;.png in bgTextPath are replaced by the copies from sourcePath. If a
        /// source file is missing, the target stays deleted. Example: BoxModel.Index 0 uses
        /// bg_1.png.
        /// </summary>
        public void bgImgCopy3D(string sourcePath, string newPath, string bgTextPath)
        {
            int Index = 0;
            for (int j = 0; j < this.m_vm.Stages.Count; j++)
            {
                for (int i = 0; i < this.m_vm.Stages[j].Clips.Count; i++)
                {
                    // Clips with an empty Html have no text background to replace and are skipped.
                    if (this.m_vm.Stages[j].Clips[i].BoxModel.Html != "")
                    {
                        Index = this.m_vm.Stages[j].Clips[i].BoxModel.Index + 1;
                        // The targets are deleted first because File.Copy without the overwrite
                        // flag fails when the target exists; File.Delete does not fail when the
                        // file is already gone.
                        File.Delete(Path.Combine(newPath, this.m_vm.Stages[j].Clips[i].BoxModel.FontBgImg));
                        File.Delete(Path.Combine(bgTextPath, "bg_" + Index + ".png"));
                        string imgPath = System.IO.Path.Combine(sourcePath, this.m_vm.Stages[j].Clips[i].BoxModel.FontBgImg);
                        // Each copy is guarded separately, so one source image may be restored
                        // while the other target stays deleted.
                        if (System.IO.File.Exists(imgPath))
                        {
                            System.IO.File.Copy(imgPath, System.IO.Path.Combine(newPath, this.m_vm.Stages[j].Clips[i].BoxModel.FontBgImg));
                        }

                        imgPath = System.IO.Path.Combine(sourcePath, "bg_" + Index + ".png");
                        if (System.IO.File.Exists(imgPath))
                        {
                            System.IO.File.Copy(imgPath, System.IO.Path.Combine(bgTextPath, "bg_" + Index + ".png"));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies the current text backgrounds of every clip with non-empty Html into one project
        /// folder: FontBgImg from sourcePlayPath and bg_&lt;Index+1&gt;.png from sourceBgPath.
        /// Save3DPhotoProject calls it with bgPath3d and PlayBgPath3d, and the constructor's
        /// bgImgCopy3D later copies them back from that folder.
        /// </summary>
        public void bgImgCopy3DToProject(string sourceBgPath, string sourcePlayPath, string projectPath)
        {
            int Index = 0;
            for (int j = 0; j < this.m_vm.Stages.Count; j++)
            {
                for (int i = 0; i < this.m_vm.Stages[j].Clips.Count; i++)
                {
                    if (this.m_vm.Stages[j].Clips[i].BoxModel.Html != "")
                    {
                        Index = this.m_vm.Stages[j].Clips[i].BoxModel.Index + 1;
                        // Both targets are removed first so the copies below do not collide with
                        // files from an earlier save.
                        File.Delete(System.IO.Path.Combine(projectPath, this.m_vm.Stages[j].Clips[i].BoxModel.FontBgImg));
                        File.Delete(Path.Combine(projectPath, "bg_" + Index + ".png"));
                        System.IO.File.Copy(System.IO.Path.Combine(sourcePlayPath, this.m_vm.Stages[j].Clips[i].BoxModel.FontBgImg), System.IO.Path.Combine(projectPath, this.m_vm.Stages[j].Clips[i].BoxModel.FontBgImg));
                        System.IO.File.Copy(System.IO.Path.Combine(sourceBgPath, "bg_" + Index + ".png"), System.IO.Path.Combine(projectPath, "bg_" + Index + ".png"));
                    }
                }
            }
        }

        /// <summary>
        /// Builds the live editor: the player inside playPanel, the playback info model, the
        /// project process and, for photo albums, the text background images. It then binds the
        /// view and subscribes each clip's events. The template itself is loaded into the player
        /// only in the Loaded handler, on a worker thread.
        /// </summary>
        public TemplateEditWindow(TemplateEditViewModel tpEditVm, IProjectManager projectManager)
            : this(projectManager)
        {
            //主界面显示处理的句柄
            this.m_playHandle = playPanel.Handle.ToInt32();
            // The player is bound to the PlayWindow IPC port, the panel's native handle and its
            // current size.
            this.PlayManager = new PlayManager(EPort.PlayWindow, m_ipcContainer, m_logger, m_playHandle, playPanel.Width, playPanel.Height, "atsc_450p_25");
            // The playback info model needs the player before bindings are set, so it is attached
            // to the incoming view model here.
            tpEditVm.PlayInfoVM = new PlayInfoViewModel(this.PlayManager);
            // TemplateProjectProcess is started with this view model and project manager; it is
            // stopped when the window closes and before each save.
            TemplateProjectProcess.Instance.Start(tpEditVm, projectManager);
            this.m_vm = tpEditVm;
            // Photo album paths are rooted at the first clip of the first stage, so this branch
            // needs at least one stage holding at least one clip.
            if (m_vm.ProjectModel.TplType == "photoalbum")
            {
                // Cache path and Html are joined by plain concatenation, so the separator between
                // them must come from the values themselves; Path.Combine then appends the
                // relative folder.
                this.PlayBgPath3d = Path.Combine(PathUtils.CachePath + m_vm.Stages[0].Clips[0].BoxModel.Html, this.PlayBgPath3d);
                this.bgPath3d = Path.Combine(PathUtils.CachePath + m_vm.Stages[0].Clips[0].BoxModel.Html, this.bgPath3d);
                m_logger.Log(LogType.Debug, "PlayBgPath3d:" + this.PlayBgPath3d);

                m_logger.Log(LogType.Debug, "bgPath3d:" + this.bgPath3d);
                // An existing saved project restores its backgrounds and texts from the
                // recent-projects cache folder named by the project Id; a new project resets its
                // backgrounds instead.
                if (File.Exists(tpEditVm.ProjectModel.CppProjectSavePath))
                {
                    this.bgImgCopy3D(Path.Combine(PathUtils.RecentProjectsCachePath, tpEditVm.ProjectModel.Id), this.PlayBgPath3d, this.bgPath3d);
                    // Reads the TextsXml file that Save3DPhotoProject writes into the same folder
                    // through CreateTextXmlFile.
                    this.ReadTextXmlFile(Path.Combine(PathUtils.RecentProjectsCachePath, tpEditVm.ProjectModel.Id, "TextsXml"), this.m_vm.Stages);
                }
                else
                {
                    for (int j = 0; j < this.m_vm.Stages.Count; j++)
                    {
                        for (int i = 0; i < this.m_vm.Stages[j].Clips.Count; i++)
                        {
                            if (this.m_vm.Stages[j].Clips[i].BoxModel.Html != "")
                            {
                                // For a new project each clip's FontBgImg is replaced by a copy of
                                // FontInitBgImg, so every text background starts from the initial
                                // image.
                                File.Delete(Path.Combine(this.PlayBgPath3d, this.m_vm.Stages[j].Clips[i].BoxModel.FontBgImg));
                                File.Copy(Path.Combine(this.PlayBgPath3d, this.m_vm.Stages[j].Clips[i].BoxModel.FontInitBgImg), Path.Combine(this.PlayBgPath3d, this.m_vm.Stages[j].Clips[i].BoxModel.FontBgImg));
                            }
                        }
                    }
                }
            }
            // DataContext is set only after paths and texts are restored, so the first binding
            // pass already sees the restored values.
            this.DataContext = m_vm;
            // While a clip is dragged, each QueryContinueDrag refreshes the adorner layer.
            listStages.QueryContinueDrag += ListStages_QueryContinueDrag;
            this.Closed += this.TemplateEditWindow_Closed;

            // Slider events go through this queue instead of calling SetVolume for every tick.
            m_volumSetEventQueue = new EventQueue(this.VolumChangedHandler, 20);
            // Export stays disabled until the Loaded work below has replayed the template and
            // repaired missing clips.
            this.btnExport.IsEnabled = false;
            this.Loaded += new RoutedEventHandler((s, e) =>
            {
                loadingBorder.Visibility = Visibility.Visible;
                // Replay and the missing-clip repair both talk to the play process and run on a
                // worker thread; the overlay and the Export button are changed back through
                // Dispatcher.Invoke.
                Task.Factory.StartNew(() =>
                {
                    //播放模块加载模板工程
                    PlayManager.RePlay(playPanel.Width, playPanel.Height, 0, false);
                    //判断Timeline是否处于初始状态
                    UpdateNotFoundClips();
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        // Runs after both calls return, whether or not the repair succeeded.
                        loadingBorder.Visibility = Visibility.Collapsed;
                        btnExport.IsEnabled = true;
                    }));
                });
            });

            // The seek cache's callback is the only place those pushed frames reach the player.
            seekCache = new CacheStack<int>((int frame) =>
            {
                PlayManager.Seek(frame);
            });
            // 绑定事件
            if (m_vm != null && m_vm.Stages != null)
            {
                foreach (StageViewModel stage in m_vm.Stages)
                {
                    stage.Clips.ForEach((ClipViewModel a) =>
                    {
                        // Every clip shares the window's single PlayManager and view model.
                        a.PlayManager = this.PlayManager;
                        a.SetTpEditVm(this.m_vm);
                        // Events are hooked only for clips that have ContentInfo; clips without
                        // content get no selection seek, replacement or drop handling.
                        if (a.ContentInfo != null)
                        {
                            // 单个素材选中的播放处理
                            a.CheckedChanged += clipVm =>
                            {
                                // Deselection is ignored; only the clip that becomes checked moves
                                // the playhead.
                                if (!clipVm.Checked)
                                {
                                    return;
                                }

                                if (PlayManager != null)
                                {
                                    // The playhead goes to the clip's start plus its offset; for
                                    // example BeginTime 125 and OffsetFrame 10 give frame 135.
                                    var targetFrame = clipVm.ContentInfo.BeginTime + clipVm.OffsetFrame;
                                    seekCache.Push(targetFrame);
                                }
                            };

                            // 替换处理
                            a.AfterHandler += (clipVm, types) =>
                            {
                                if (PlayManager != null)
                                {
                                    var targetFrame = clipVm.ContentInfo.BeginTime + clipVm.OffsetFrame;
                                    // Photo album replacements also sync shared texts and text
                                    // backgrounds; other templates only mark the change and seek.
                                    if (clipVm.TplEditVm.ProjectModel.TplType == "photoalbum")
                                    {
                                        // A non-empty UpdateFontReplayId links clips that show the
                                        // same text. This lookup requires exactly one stage,
                                        // because SingleOrDefault throws when there are more, and
                                        // at most one other clip with that id.
                                        if (!string.IsNullOrEmpty(clipVm.BoxModel.UpdateFontReplayId))
                                        {
                                            var oldTxt = this.m_vm.Stages.Select(_stage => _stage).SingleOrDefault()
                                                .Clips.Where(clip => clip.BoxModel.ID != clipVm.BoxModel.ID && clip.BoxModel.UpdateFontReplayId == clipVm.BoxModel.UpdateFontReplayId)
                                                .SingleOrDefault();
                                            if (oldTxt != null)
                                            {
                                                // The linked clip is given the replaced clip's Texts
                                                // so both show the same content.
                                                oldTxt.BoxModel.Texts = clipVm.BoxModel.Texts;
                                            }

                                        }

                                        if (types != "")
                                        {
                                            string Index = "0";
                                            string imgPath = "file:///";
                                            imgPath += Path.Combine(PlayBgPath3d, clipVm.BoxModel.FontBgImg);
                                            Index = clipVm.BoxModel.UpdateFontReplayId;
                                            var filterContent = new Update3DBGContent("Scene_" + Index + "_TextBg", imgPath);

                                            var Updatecommand = m_ipcContainer.BuildCommand(MovieCommand.UpdateBG, filterContent);
                                            m_ipcContainer.Send(EPort.PlayWindow, Updatecommand);
                                        }
                                        // After the update the playhead and the shown progress
                                        // both move to the clip, and the project is marked
                                        // modified.
                                        seekCache.Push(targetFrame);
                                        m_vm.PlayInfoVM.PlayProgress = targetFrame;
                                        isupdate = 1;
                                    }
                                    else
                                    {
                                        // For other template types a replacement only marks the
                                        // project modified and queues the seek.
                                        isupdate = 1;
                                        seekCache.Push(targetFrame);
                                    }
                                }
                            };

                            // Photo albums swap media with ExchangeClipAdpter, which sends
                            // AlterMultiClip on the composite clip; other templates use
                            // ExchangeClip, which sends AlterClip.
                            a.DropCompleted += (sourceObj, destObj, allowExchange) =>
                            {
                                if (m_vm.ProjectModel.TplType == "photoalbum")
                                {
                                    ExchangeClipAdpter(sourceObj, destObj, allowExchange);
                                }
                                else
                                {
                                    ExchangeClip(sourceObj, destObj, allowExchange);
                                }
                            };
                        }
                    });
                }
            }
        }


        /// <summary>
        /// Saves by template type: empty or "normal" goes to SaveNormalProject, "photoalbum" to
        /// Save3DPhotoProject. Any other type, or a DataContext that is not a
        /// TemplateEditViewModel, saves nothing, and the window stays open.
        /// </summary>
        private void SaveProject()
        {
            var vm = this.DataContext as TemplateEditViewModel;
            if (vm == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(vm.ProjectModel.TplType) || vm.ProjectModel.TplType == "normal")
            {
                SaveNormalProject(vm);
                return;
            }

            if (vm.ProjectModel.TplType == "photoalbum")
            {
                Save3DPhotoProject(vm);
                return;
            }
        }
        /// <summary>
        /// 3D相册的保存
        /// </summary>
        /// <param name="vm"></param>
        private void Save3DPhotoProject(TemplateEditViewModel vm)
        {
            ObservableCollection<StageViewModel> Stages = vm.Stages;
            // Where a clip kept its OldImgSource, that path goes into the sub clip with the same
            // position. The inner index is the clip's position inside its stage, so this mapping
            // depends on the clip order matching AddMultContent.SubClips.
            for (int j = 0; j < Stages.Count; j++)
            {
                for (int i = 0; i < Stages[j].Clips.Count; i++)
                {
                    if (Stages[j].Clips[i].OldImgSource != "")
                    {
                        vm.AddMultContent.SubClips[i].RawModel.ThumImagePath = Stages[j].Clips[i].OldImgSource;
                    }
                }
            }
            // The saved project is built fresh with a single OperationLog. Its only video is the
            // composite AddMultContent; audios, filters and default audio come from the first log
            // of the loaded project.
            var projectManagementModel = new ProjectManagementModel();
            var OperationLog = new OperationLog();
            // The composite's RawModel is taken from its first sub clip, so at least one sub clip
            // must exist.
            vm.AddMultContent.RawModel = vm.AddMultContent.SubClips.FirstOrDefault().RawModel;
            OperationLog._videos.Add(vm.AddMultContent);
            if (vm.ProjectModel != null)
            {
                var log = vm.ProjectModel._OperationLogs.FirstOrDefault();
                if (log._Audios != null)
                {
                    // Audio entries are first pointed at their current Resource file when it
                    // exists; see CheckAudiosResourceSync.
                    List<AudioClipContent> audioClipContents = CheckAudiosResourceSync(log._Audios);
                    OperationLog._Audios.AddRange(audioClipContents);
                }

                if (log._filters != null)
                {
                    OperationLog._filters.AddRange(log._filters);
                }

                if (log._DefaultAudio != null)
                {
                    OperationLog._DefaultAudio = log._DefaultAudio;
                }
            }

            projectManagementModel._OperationLogs.Add(OperationLog);
            projectManagementModel.TplType = "photoalbum";
            projectManagementModel.Type = "Movie Template";
            projectManagementModel.XmlFile = vm.ProjectModel.XmlFile;
            // A separate ProjectManagerImpl with its own thumbnail manager and template service
            // performs the save, so the injected _projectManager is not used for it.
            var projectManager = new ProjectManagerImpl(m_logger, m_userOperateData, m_fileOpration,
                  new ThumbManager(m_logger, PathUtils.ThumbCachePath), m_ipcContainer,
                  new VideoTemplateService(m_logger), this.m_rotateFlipStateManager)
            {
                CurrentProject = projectManagementModel
            };
            // Without the saved project file the user picks a .tpl path. Cancelling the dialog
            // returns without saving and without closing; otherwise an empty file is created at
            // that path before saving.
            if (!File.Exists(m_vm.ProjectModel.CppProjectSavePath))
            {
                var savePath = this.m_fileOpration.SaveFileByCommDialog("", "Project File|*.tpl", "Save Project", "", ".tpl");
                if (string.IsNullOrEmpty(savePath))
                {
                    return;
                }
                File.Create(savePath).Close();
                projectManager.CurrentProject.SavePath = savePath;
            }
            else
            {
                // Saving an opened project reuses its SavePath and records that an existing
                // project was overwritten.
                projectManager.CurrentProject.SavePath = m_vm.ProjectModel.SavePath;
                this.isUpdateOldProjectSave = true;
            }

            // The project process is stopped before the save command goes to the PlayWindow port.
            TemplateProjectProcess.Instance.Stop();
            var isSuccess = projectManager.SaveProject(projectManager.CurrentProject.SavePath, EPort.PlayWindow);
            // Each save is recorded as a user operation with the path it wrote to.
            m_userOperateData.GeneralOperate("SaveProject", "SaveProject:" + projectManager.CurrentProject.SavePath, false);

            //保存textXml    
            //创建Text      
            if (Directory.Exists(Path.Combine(PathUtils.RecentProjectsCachePath, projectManager.CurrentProject.Id)))
            {
                // When the recent-projects cache folder for this project Id exists, the current
                // text backgrounds and a TextsXml file are written there; the second constructor
                // reads both back on the next open.
                this.bgImgCopy3DToProject(this.bgPath3d, PlayBgPath3d, Path.Combine(PathUtils.RecentProjectsCachePath, projectManager.CurrentProject.Id));
                this.CreateTextXmlFile(Path.Combine(PathUtils.RecentProjectsCachePath, projectManager.CurrentProject.Id, "TextsXml"), Stages);
            }

            // A failed save is only written to the console; the window closes in either case.
            if (!isSuccess)
            {
                System.Console.WriteLine(" >> 保存3D照片墙工程失败");
            }

            Close();
        }

        /// <summary>
        /// 创建Text
        /// </summary>
        /// <param name="path"></param>
        /// <param name="Stages"></param>
        public void CreateTextXmlFile(string path, ObservableCollection<StageViewModel> Stages)
        {
            // Gathers the Texts of every clip that has a BoxModel, across all stages, into one
            // list and writes it as XML to path. Clips with a null BoxModel are skipped, and if no
            // XML serializer is returned nothing is written.
            var Texts = new List<MovieMaker.Models.Model.Templates.Text>();
            for (int i = 0; i < Stages.Count; i++)
            {
                for (int j = 0; j < Stages[i].Clips.Count; j++)
                {
                    if (Stages[i].Clips[j].BoxModel != null)
                    {
                        Texts.AddRange(Stages[i].Clips[j].BoxModel.Texts);
                    }
                }
            }

            var serializer = SerializerFactory.GetSerializer(SerializerProviderType.Xml, m_logger);
            if (serializer != null)
            {
                serializer.Serialize(Texts, path);
            }
        }

        /// <summary>
        /// 创建Text
        /// </summary>
        /// <param name="path"></param>
        /// <param name="Stages"></param>
        public void ReadTextXmlFile(string path, ObservableCollection<StageViewModel> Stages)
        {
            // Reads a list written by CreateTextXmlFile and copies FontContent and FontSize onto
            // matching current texts. Texts without a match keep their values, and a missing
            // serializer or an empty list changes nothing.
            var serializer = SerializerFactory.GetSerializer(SerializerProviderType.Xml, m_logger);
            if (serializer != null)
            {
                List<MovieMaker.Models.Model.Templates.Text> Texts = serializer.DeSerialize<List<MovieMaker.Models.Model.Templates.Text>>(path);
                if (Texts != null && Texts.Count > 0)
                {
                    foreach (var stage in Stages)
                    {
                        foreach (var clip in stage.Clips)
                        {
                            foreach (var text in clip.BoxModel?.Texts)
                            {
                                // A saved entry matches on ClipID plus both image margins, and the
                                // first match wins; for example a saved entry for "Clip2" at 10/20
                                // updates only the current Clip2 text at 10/20.
                                var model = Texts.FirstOrDefault(t => t.ClipID == text.ClipID && t.MarginLeftForImage == text.MarginLeftForImage && t.MarginTopForImage == text.MarginTopForImage);
                                if (model != null)
                                {
                                    text.FontContent = model.FontContent;
                                    text.FontSize = model.FontSize;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For clips whose SourceFileAddress no longer exists, the address is cut down to the part
        /// of Resource starting at "Configs". For example "D:\app\Configs\TP\a.jpg" becomes
        /// "Configs\TP\a.jpg"; a Resource without "Configs" leaves the address unchanged.
        /// </summary>
        private void GetVideosHandle(TrackVideos clipContents)
        {
            // The filter is lazy and runs during the loop, testing each clip's address before that
            // clip is rewritten.
            var clipContentsPaths = clipContents.Where(s => !System.IO.File.Exists(s.RawModel.SourceFileAddress));
            foreach (var item in clipContentsPaths)
            {

                var materialModel = item.RawModel;
                string itemResource = item.Resource;
                int temp = itemResource.IndexOf("Configs");
                if (temp >= 0)
                {
                    materialModel.SourceFileAddress = itemResource.Substring(temp);
                }
            }


        }
        /// <summary>
        /// Saves a normal template the same way as a photo album, with these differences: the
        /// videos are the view model's ImportVideos, repaired by GetVideosHandle first; TplType is
        /// "normal"; and no text XML or background images are written. As before, the window closes
        /// after the save attempt.
        /// </summary>
        private void SaveNormalProject(TemplateEditViewModel vm)
        {


            var projectManagementModel = new ProjectManagementModel();
            var OperationLog = new OperationLog();
            // Addresses are repaired before the clips are added to the log, so the saved project
            // holds the repaired values.
            GetVideosHandle(vm.ImportVideos);
            OperationLog._videos.AddRange(vm.ImportVideos);
            if (vm.ProjectModel != null)
            {
                var firstLog = vm.ProjectModel._OperationLogs.FirstOrDefault();
                if (firstLog._Audios != null)
                {
                    List<AudioClipContent> audioClipContents = CheckAudiosResourceSync(firstLog._Audios);
                    OperationLog._Audios.AddRange(audioClipContents);
                }

                if (firstLog._filters != null)
                {
                    OperationLog._filters.AddRange(firstLog._filters);
                }

                if (firstLog._DefaultAudio != null)
                {
                    OperationLog._DefaultAudio =  firstLog._DefaultAudio;
                }
            }

            projectManagementModel._OperationLogs.Add(OperationLog);
            projectManagementModel.TplType = "normal";
            projectManagementModel.Type = "Movie Template";
            projectManagementModel.XmlFile = vm.ProjectModel.XmlFile;
            var projectManager = new ProjectManagerImpl(m_logger, m_userOperateData, m_fileOpration,
                new ThumbManager(m_logger, PathUtils.ThumbCachePath), m_ipcContainer,
                new VideoTemplateService(m_logger), this.m_rotateFlipStateManager)
            {
                CurrentProject = projectManagementModel
            };
            // No empty file is created here before saving, and cancelling the dialog returns with
            // the window still open.
            if (!File.Exists(m_vm.ProjectModel.CppProjectSavePath))
            {
                var savePath = this.m_fileOpration.SaveFileByCommDialog("", "Project File|*.tpl", "Save Project");
                if (string.IsNullOrEmpty(savePath))
                {
                    return;
                }

                projectManager.CurrentProject.SavePath = savePath;
            }
            else
            {
                projectManager.CurrentProject.SavePath = m_vm.ProjectModel.SavePath;
                // Keeping the loaded Id means the saved project carries the same identity as the
                // one that was opened.
                projectManager.CurrentProject.Id = m_vm.ProjectModel.Id;
                this.isUpdateOldProjectSave = true;
            }

            // As with photo albums, the project process is stopped before SaveProject talks to the
            // play port.
            TemplateProjectProcess.Instance.Stop();
            var isSuccess = projectManager.SaveProject(projectManager.CurrentProject.SavePath, EPort.PlayWindow);
            m_userOperateData.GeneralOperate("SaveProject", "SaveProject:" + projectManager.CurrentProject.SavePath, false);


            if (!isSuccess)
            {
                System.Console.WriteLine(">>保存普通模板工程失败");
            }
            Close();
        }

        /// <summary>
        /// Updates the list in place and returns that same list. An audio whose ClipData.Resource
        /// differs from its RawModel.SourceFileAddress, and whose Resource exists on disk, gets
        /// both SourceFileAddress and PreviewPath set to Resource; all other entries are left as
        /// they are.
        /// </summary>
        private List<AudioClipContent> CheckAudiosResourceSync(List<AudioClipContent> audioClips)
        {
            var findClipInfos = audioClips;
            foreach (var findClipInfo in findClipInfos)
            {

                var addClipInfo = findClipInfo.ClipData;
                var materialModel = addClipInfo.RawModel;
                if (addClipInfo.Resource != materialModel.SourceFileAddress && System.IO.File.Exists(addClipInfo.Resource))
                {
                    materialModel.SourceFileAddress = addClipInfo.Resource;
                    materialModel.PreviewPath = addClipInfo.Resource;
                }
            }
            return audioClips;
        }

        /// <summary>
        /// 播放状态改变的事件
        /// </summary>
        /// <param name="sender">the sender</param>
        /// <param name="e">event param</param>
        private void PlayManager_OnPlayStatusChanged(object sender, PlayStatus e)
        {
        }

        /// <summary>
        /// 播放进度改变的事件
        /// </summary>
        /// <param name="sender">the sender</param>
        /// <param name="e">event param</param>
        private void PlayManager_OnPlayProgressChanged(object sender, PlayProgressInfo e)
        {
            // Progress reports are marshalled to the UI thread with a blocking Invoke before the
            // slider and time texts are touched.
            this.Dispatcher.Invoke(new Action(() =>
            {
                //修改进度显示
                this.pBarPro.Maximum = e.TotalFrameNo;
                this.m_pBarModel.ProgressValue = e.CurrentFrameNo;
                string currentTime = e.CurrentTimeStr;
                string totalTime = e.TotalTimeStr;
                if (totalTime == "00:00:00.01")
                    totalTime = "00:00:00.00";//进度帧为1显示0
                // With no frames in total only the time texts are refreshed; the slider value and
                // the drag state stay as they are.
                if (e.TotalFrameNo == 0)
                {
                    this.txtCurrentTime.Text = currentTime;
                    this.txtTotalTime.Text = totalTime;
                    return;
                }

                // After a forward drag the thumb waits until the player catches up, so late
                // reports do not pull it back.
                if (moveParam > 0)
                {
                    // Example: the thumb is dragged to 500 while the player still reports 480.
                    // Each such report raises count, and once the gap of 20 is no more than count
                    // the thumb snaps to the reported frame and the drag state clears.
                    if (e.CurrentFrameNo >= pBarPro.Value)
                    {
                        pBarPro.Value = e.CurrentFrameNo;
                        moveParam = 0;
                    }
                    else
                    {
                        // Each held-back report raises count; once the player trails the thumb by
                        // count frames or less, the thumb follows it anyway.
                        count++;
                        if (pBarPro.Value - e.CurrentFrameNo <= count)
                        {
                            pBarPro.Value = e.CurrentFrameNo;
                            moveParam = 0;
                            count = 0;
                        }
                    }
                }
                else if (moveParam < 0)
                {
                    if (e.CurrentFrameNo <= pBarPro.Value)
                    {
                        pBarPro.Value = e.CurrentFrameNo;
                        moveParam = 0;
                    }
                    else
                    {
                        count++;
                        if (e.CurrentFrameNo - pBarPro.Value <= count)
                        {
                            pBarPro.Value = e.CurrentFrameNo;
                            moveParam = 0;
                            count = 0;
                        }
                    }
                }
                else
                {
                    // Without a pending drag correction the slider simply follows every report.
                    pBarPro.Value = e.CurrentFrameNo;
                }
                // Failures while setting the texts are written to the console and do not stop the
                // progress update.
                try
                {
                    this.txtCurrentTime.Text = currentTime;
                    this.txtTotalTime.Text = totalTime;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }));
        }



        /// <summary>
        /// Called by the volume EventQueue; the argument must be the slider's
        /// RoutedPropertyChangedEventArgs&lt;double&gt;, anything else is ignored.
        /// </summary>
        private void VolumChangedHandler(object sender, object arg)
        {
            if (PlayManager == null)
            {
                return;
            }

            var e = arg as RoutedPropertyChangedEventArgs<double>;
            if (e == null)
            {
                return;
            }

            var currentVolum = e.NewValue;
            // The new slider value is remembered first, so an unmute can later restore it.
            this.m_lastVolum = currentVolum;

            // C++接收的是0-1的浮点数表示的音量值，这里需要做一个转换
            var volum = currentVolum / 100;
            // The icons and the mute flag change only when the player accepts the volume; a
            // rejected SetVolume leaves them untouched.
            if (PlayManager.SetVolume(volum))
            {
                // At volume 0 the mute icon is shown. If the mute button caused the drop, the
                // previous value is kept: muting from 60 leaves m_lastVolum at 60, so the next
                // click restores 60. Dragging the slider to 0 by hand leaves m_lastVolum at 0, and
                // the button then cannot restore a level.
                if (this.m_lastVolum == 0)
                {
                    if (this.m_isMute)
                    {
                        this.m_lastVolum = e.OldValue;
                    }

                    // Visibility changes are made through Dispatcher.Invoke, so they run on the UI
                    // thread whichever thread the queue calls from.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        btnMuteVolumSet.Visibility = Visibility.Visible;
                        btnVolumSet.Visibility = Visibility.Collapsed;
                    }));
                    this.m_isMute = true;
                }
                else if (this.m_lastVolum > 0)
                {
                    // Raising the volume above 0 while muted brings back the normal icon and
                    // clears the flag.
                    if (this.m_isMute)
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            btnVolumSet.Visibility = Visibility.Visible;
                            btnMuteVolumSet.Visibility = Visibility.Collapsed;
                        }));
                        this.m_isMute = false;
                    }
                }
            }
        }

        /// <summary>
        /// Stops the player unless it is already in the Ready state, then forces a garbage
        /// collection once the window is gone.
        /// </summary>
        private void TemplateEditWindow_Closed(object sender, EventArgs e)
        {
            if (this.PlayManager != null && this.PlayManager.Status != PlayStatus.Ready)
            {
                this.PlayManager.Stop();
            }

            System.GC.Collect();
        }

        /// <summary>
        /// Runs repeatedly during DoDragDrop; it relies on mAdornerLayer having been set before the
        /// drag began.
        /// </summary>
        private void ListStages_QueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            mAdornerLayer.Update();
        }

        /// <summary>
        /// Swaps the media of two clips in a normal template. Adorner cleanup runs as one task and
        /// the swap as another, both posting UI work back to the Dispatcher. Each clip keeps its
        /// own slot length while taking the other clip's file and raw model, and the play process
        /// is then sent one AlterClip action for both clips.
        /// </summary>
        private void ExchangeClip(ClipViewModel source, ClipViewModel dest, bool allowExchange)
        {
            //隐藏adorner提高交互速度
            //鼠标已经释放，更新对应关系并处理文件
            //然后处理相关UI，隐藏adorner
            //这里不能把dest赋值给source，如果要这么做，应该用String2Clip
            //最后考虑追加其他属性，注意深拷贝
            Task.Run(() =>
            {
                DropComplete();
            });
            Task.Run(new Action(() =>
            {
                // A drop that is not allowed returns without swapping anything.
                if (!allowExchange)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                        }));
                    }));

                    return;
                }

                // A null source or destination also ends the swap with nothing changed.
                if (source == null || dest == null)
                {
                    return;
                }

                // Slot lengths come from the template's In and Out, counted inclusively: In "10"
                // and Out "84" give 75 frames, and after the swap In is "0" and Out is "74".
                int sourceRealLen = int.Parse(source.TpContentInfo.Out) - int.Parse(source.TpContentInfo.In) + 1;
                int destRealLen = int.Parse(dest.TpContentInfo.Out) - int.Parse(dest.TpContentInfo.In) + 1;

                string sourceResource = source.ContentInfo.Resource;
                MaterialModel sourceRawModel = source.ContentInfo.RawModel;

                string destResource = dest.ContentInfo.Resource;
                MaterialModel destRawModel = dest.ContentInfo.RawModel;

                source.ContentInfo.Resource = destResource;
                source.ContentInfo.In = "0";
                source.ContentInfo.Out = (sourceRealLen - 1).ToString();
                source.ContentInfo.RawModel = destRawModel;
                // Pictures are played through "freeimage", every other category through
                // "avformat".
                source.ContentInfo.MltService = source.ContentInfo.RawModel.Category == MediaType.Pictures ? "freeimage" : "avformat";

                dest.ContentInfo.Resource = sourceResource;
                dest.ContentInfo.In = "0";
                dest.ContentInfo.Out = (destRealLen - 1).ToString();
                dest.ContentInfo.RawModel = sourceRawModel;
                dest.ContentInfo.MltService = dest.ContentInfo.RawModel.Category == MediaType.Pictures ? "freeimage" : "avformat";

                // The UI-bound flags and thumbnails are updated with BeginInvoke, which does not
                // wait; the IPC send below continues on the worker thread.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Whether a clip counts as user-imported moves with its media, and only clips
                    // now holding videos can be trimmed.
                    var temp = source.IsUserImport;
                    source.IsUserImport = dest.IsUserImport;
                    dest.IsUserImport = temp;
                    source.CanTrim = source.ContentInfo.RawModel.Category == MediaType.Videos;
                    dest.CanTrim = dest.ContentInfo.RawModel.Category == MediaType.Videos;
                    source.SetImg(source.ContentInfo);
                    dest.SetImg(dest.ContentInfo);
                }));

                // 通知后台视频交换
                // 这里需要等待交换结果返回
                List<object> addMultClipContents = new List<object>();
                // Both changed clips go in a single multi-action command, each with its new In,
                // Out and Index.
                addMultClipContents.Add(source.ContentInfo.ToAlterClip(source.ContentInfo.In, source.ContentInfo.Out, source.ContentInfo.Index));
                addMultClipContents.Add(dest.ContentInfo.ToAlterClip(dest.ContentInfo.In, dest.ContentInfo.Out, dest.ContentInfo.Index));
                // The import list is synchronised before the command is sent.
                source.TplEditVm.ImportVideos.SynchronousData();
                JsonActionBase jsonActionBase = new JsonActionBase(MovieCommand.AlterClip)
                {
                    Content = addMultClipContents
                };
                var command = m_ipcContainer.BuildMultActionCommand(new List<IAction>() { jsonActionBase });
                m_logger.Log(LogType.Debug, "start execute changed command");
                // Send blocks until the play process answers; the reply is read as a boolean.
                var result = m_ipcContainer.Send(EPort.PlayWindow, command).ToBoolean();
                m_logger.Log(LogType.Debug, string.Format("execute changed command {0}. {1}", result.ToString(), command));
                // On success the playhead is queued to the source clip's start, the source is
                // selected (which also pushes a seek through CheckedChanged), and the view model
                // is marked changed.
                if (result)
                {
                    seekCache.Push(source.ContentInfo.BeginTime);
                    source.Checked = true;
                    m_vm.Changed = true;
                }

                // The moving flag is cleared here as well as in DropComplete, so another drag can
                // start.
                m_isMoving = false;
            }));
        }

        /// <summary>
        /// Runs on the Loaded worker thread and only for "Movie Template" projects. It gathers
        /// clips whose raw model is marked not found and whose Resource file is missing. Each one
        /// whose PreviewPath exists is re-imported from that file, and photo albums also have its
        /// background re-cut. All gathered clips are then sent in one AlterMultiClip, and a failure
        /// shows an error dialog.
        /// </summary>
        private void UpdateNotFoundClips()
        {
            if (m_vm.ProjectModel.Type != "Movie Template") return;
            List<ClipViewModel> allClipList = new List<ClipViewModel>();
            m_vm.Stages.ToList().ForEach(s =>
            {
                allClipList.AddRange(s.Clips);
            });
            // A clip is repaired only when both conditions hold: the raw model is flagged
            // IsNotFound and the Resource file is absent.
            List<ClipViewModel> notExistClip = allClipList.Where(c => c.ContentInfo.RawModel.IsNotFound && !File.Exists(c.ContentInfo.Resource)).ToList();
            if (notExistClip.Count() <= 0)
            {
                return;
            }

            // Each gathered ContentInfo is treated as an AddMultClipContent.SubClip.
            List<MovieMaker.Models.JsonModels.AddMultClipContent.SubClip> audioClips = new List<MovieMaker.Models.JsonModels.AddMultClipContent.SubClip>(notExistClip.Select(fc => fc.ContentInfo as MovieMaker.Models.JsonModels.AddMultClipContent.SubClip).ToList());
            foreach (var audioClip in audioClips)
            {
                // Clips whose PreviewPath is also missing are left unchanged but still go into the
                // command below.
                var fileExist = File.Exists(audioClip.RawModel.PreviewPath);
                if (fileExist)
                {
                    audioClip.Resource = audioClip.RawModel.PreviewPath;
                    UpdateNotFoundClip(audioClip, audioClip.RawModel.PreviewPath);
                    // Only photo albums regenerate the background of the matching clip view model
                    // after its file changes.
                    if (m_vm.ProjectModel.TplType == "photoalbum")
                    {
                        var currentClip = notExistClip.FirstOrDefault(fc => fc.ContentInfo.ID == audioClip.ID);
                        if (currentClip != null)
                        {
                            currentClip.CutBgImg();
                        }
                    }
                }
            }

            // The clips are sent as changes to the composite clip held in AddMultContent.
            var alterMultiClip = new AlterMultiClipContent(m_vm.AddMultContent, 0, audioClips);
            var commandModelAlert = m_ipcContainer.BuildCommand(MovieCommand.AlterMultiClip, alterMultiClip);
            // A refused command shows the error dialog on the UI thread through Dispatcher.Invoke,
            // because this runs on a worker.
            if (!m_ipcContainer.Send(EPort.PlayWindow, commandModelAlert).ToBoolean())
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    m_dialogService.ShowMessageDialog(new DialogOptions()
                    {
                        DialogTitle = "Error",
                        Buttons = ButtonType.OK,
                        DialogMessage = "Modify slice failed."
                    });
                }));
                return;
            }
        }

        /// <summary>
        /// Points a sub clip at sourcesFile and refreshes its category, type, MLT service and
        /// profile size from a fresh import of that file. For example a picture gives type "image"
        /// and service "freeimage", and anything else gives "video" and "avformat".
        /// </summary>
        private void UpdateNotFoundClip(AddMultClipContent.SubClip audioClip, string sourcesFile)
        {
            var thumbManager = new ThumbManager(m_logger, PathUtils.ThumbCachePath);
            // Importing the file is what yields the category, width and height used below.
            MaterialModel materialModel = m_fileOpration.GetModelByFileImport(sourcesFile, thumbManager, 0);
            var type = materialModel.Category == MediaType.Pictures ? "image" : "video";
            var mlt_service = materialModel.Category == MediaType.Pictures ? "freeimage" : "avformat";
            audioClip.RawModel.Category = materialModel.Category;
            audioClip.Resource = sourcesFile;
            audioClip.MltService = mlt_service;
            audioClip.Type = type;
            audioClip.Profile.Width = materialModel.Width;
            audioClip.Profile.Height = materialModel.Height;
        }

        /// <summary>
        /// Exchange3Ds the specified source.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="dest">The dest.</param>
        /// <param name="allowExchange">if set to <c>true</c> [allow exchange].</param>
        private void ExchangeClipAdpter(ClipViewModel source, ClipViewModel dest, bool allowExchange)
        {
            // Same swap as ExchangeClip, but for photo albums: it also moves profile size and
            // type, sends AlterMultiClip on the composite instead of AlterClip, and regenerates
            // both clips' text backgrounds afterwards.
            Task.Run(() =>
            {
                DropComplete();
            });
            Task.Run(new Action(() =>
            {
                // A refused drop shows "not long enough" on the UI thread and leaves both clips
                // unchanged.
                if (!allowExchange)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        m_dialogService.ShowMessageDialog(new DialogOptions()
                        {
                            DialogTitle = "Error",
                            Buttons = ButtonType.OK,
                            DialogMessage = "The slice is not long enough."
                        });
                    }));

                    return;
                }

                if (source == null || dest == null)
                {
                    return;
                }

                // Slot lengths are computed inclusively as in ExchangeClip; In "125" and Out "174"
                // give 50 frames, so the new Out is "49".
                int sourceRealLen = int.Parse(source.TpContentInfo.Out) - int.Parse(source.TpContentInfo.In) + 1;
                int destRealLen = int.Parse(dest.TpContentInfo.Out) - int.Parse(dest.TpContentInfo.In) + 1;

                string sourceResource = source.ContentInfo.Resource;
                MaterialModel sourceRawModel = source.ContentInfo.RawModel;

                string destResource = dest.ContentInfo.Resource;
                MaterialModel destRawModel = dest.ContentInfo.RawModel;

                source.ContentInfo.Resource = destResource;
                source.ContentInfo.In = "0";
                source.ContentInfo.Out = (sourceRealLen - 1).ToString();
                source.ContentInfo.RawModel = destRawModel;
                (source.ContentInfo as AddMultClipContent.SubClip).Profile.Width = destRawModel.Width;
                (source.ContentInfo as AddMultClipContent.SubClip).Profile.Height = destRawModel.Height;
                // The source sub clip takes the destination media's width, height, service and
                // image or video type.
                source.ContentInfo.MltService = source.ContentInfo.RawModel.Category == MediaType.Pictures ? "freeimage" : "avformat";
                (source.ContentInfo as AddMultClipContent.SubClip).Type = source.ContentInfo.RawModel.Category == MediaType.Pictures ? "image" : "video";
                // The destination receives the source's original media, captured before the source
                // was overwritten.
                dest.ContentInfo.Resource = sourceResource;
                dest.ContentInfo.In = "0";
                dest.ContentInfo.Out = (destRealLen - 1).ToString();
                dest.ContentInfo.RawModel = sourceRawModel;
                (dest.ContentInfo as AddMultClipContent.SubClip).Profile.Width = sourceRawModel.Width;
                (dest.ContentInfo as AddMultClipContent.SubClip).Profile.Height = sourceRawModel.Height;
                dest.ContentInfo.MltService = dest.ContentInfo.RawModel.Category == MediaType.Pictures ? "freeimage" : "avformat";
                (dest.ContentInfo as AddMultClipContent.SubClip).Type = dest.ContentInfo.RawModel.Category == MediaType.Pictures ? "image" : "video";
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    var temp = source.IsUserImport;
                    source.IsUserImport = dest.IsUserImport;
                    dest.IsUserImport = temp;
                    source.CanTrim = source.ContentInfo.RawModel.Category == MediaType.Videos;
                    dest.CanTrim = dest.ContentInfo.RawModel.Category == MediaType.Videos;
                    source.SetImg(source.ContentInfo);
                    dest.SetImg(dest.ContentInfo);
                }));

                // Both changed sub clips are sent together as one change to the composite clip.
                AlterMultiClipContent alterMultiClip = new AlterMultiClipContent(m_vm.AddMultContent, 0, new List<AddMultClipContent.SubClip>() { source.ContentInfo as AddMultClipContent.SubClip, dest.ContentInfo as AddMultClipContent.SubClip });
                m_logger.Log(LogType.Debug, "start execute changed command");

                var commandModelAlert = m_ipcContainer.BuildCommand(MovieCommand.AlterMultiClip, alterMultiClip);
                var result = m_ipcContainer.Send(EPort.PlayWindow, commandModelAlert).ToBoolean();
                m_logger.Log(LogType.Debug, string.Format("execute changed command {0}. {1}", result.ToString(), commandModelAlert));
                if (!result)
                {
                    // The dialog goes through the Dispatcher because this runs off the UI thread.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        m_dialogService.ShowMessageDialog(new DialogOptions()
                        {
                            DialogTitle = "Error",
                            Buttons = ButtonType.OK,
                            DialogMessage = "Modify slice failed."
                        });
                    }));
                    return;
                }
                // Unlike ExchangeClip, synchronisation, seeking and selection happen only after
                // the play process accepted the change, and the seek goes straight to PlayManager
                // without the cache.
                source.TplEditVm.ImportVideos.SynchronousData();
                // The player jumps to the start of the source clip.
                PlayManager.Seek(source.ContentInfo.BeginTime);
                source.Checked = true;
                m_isMoving = false;
                m_vm.Changed = true;

                // Both clips rebuild their background from the swapped media, using the template
                // clip ID, the new resource and its type.
                source.CutBgImg(source.TpContentInfo.ID, source.ContentInfo.Resource, (source.ContentInfo as AddMultClipContent.SubClip).Type, 2);
                dest.CutBgImg(dest.TpContentInfo.ID, dest.ContentInfo.Resource, (dest.ContentInfo as AddMultClipContent.SubClip).Type, 2);
            }));
        }

        /// <summary>
        /// Can be called from worker threads, so all work is posted to the UI thread. It may run
        /// twice for one drag, once from a swap task and once after DoDragDrop; the second run
        /// finds the layer already null and skips the removal.
        /// </summary>
        private void DropComplete()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The adorner is removed only while both it and the layer exist.
                if (m_adorner != null && this.mAdornerLayer != null)
                {
                    this.mAdornerLayer.Remove(m_adorner);
                }

                // Clearing the layer and the flags lets the next MouseMove start a new drag.
                this.mAdornerLayer = null;
                this.m_dropComplete = true;
                this.m_isMoving = false;
            }));
        }
        #endregion
        #region mouse & click



        /// <summary>
        /// Leaves the editor. Unmodified projects close at once. Otherwise the save dialog decides:
        /// no answer (null) cancels the close; OK calls SaveProject, which closes the window itself
        /// unless the user cancels its file dialog; Cancel closes without saving.
        /// </summary>
        private void btnLast_Click(object sender, RoutedEventArgs e)
        {
            System.GC.Collect();

            if (isupdate == 1)
            {
                bool? result = m_dialogService.ShowMessageDialog(new DialogOptions()
                {
                    DialogTitle = "Save the project",
                    Buttons = ButtonType.OKCancel,
                    DialogMessage = "The project has been modified. Do you want to save the changes?",
                });
                // A null answer means the dialog was dismissed, and the click is marked handled
                // with the window left open.
                if (result == null)
                {
                    e.Handled = true;
                    return;
                }
                if ((bool)result)
                {
                    this.SaveProject();
                }
                // At this point result is not null, so this branch runs only for Cancel.
                if (!(result ?? false))
                {
                    this.Close();
                }
            }
            else
            {
                this.Close();
            }
        }
        /// <summary>
        /// Tells the play process the largest screen bounds in a Fullscreen play-control command
        /// before the export dialog opens.
        /// </summary>
        private void SendFullScreenBound()
        {
            //发送全屏所需要的大小
            var screenSize = ScreenUtil.GetScreenMaxBound(m_logger);
            var bound = new FullScreenBound() { Width = screenSize.Width, Height = screenSize.Height };
            var commandModel = new CommandModel { IsPlayControl = true, IsBatchUpdate = false, IsTimeControl = false };
            commandModel.Add(MovieCommand.Fullscreen, bound);
            m_ipcContainer.Send(EPort.PlayWindow, commandModel);
        }
        /// <summary>
        /// Export runs in this order: pause; disable play controls; copy clip edits into the
        /// project log; send the full-screen text filters; stop following progress; send the normal
        /// text filters; open the export dialog. When that dialog closes, progress is followed
        /// again, the normal filters are resent, and after a successful export a prompt shows the
        /// output file name.
        /// </summary>
        private async void btnExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Cursor = System.Windows.Input.Cursors.Wait;
                // Any state other than Pause gets a pause request before export.
                if (PlayManager.Status != PlayStatus.Pause)
                {
                    PlayManager.Pause();
                }

                this.m_vm.PlayInfoVM.IsPlayEnable = false;
                this.m_vm.PlayInfoVM.IsPauseEnable = false;
                // The project log must hold the current clip edits because the export dialog works
                // from ProjectModel.
                this.UpdateImportVideos();

                //在导出之前先把文字更新进去
                loadingBorder.Visibility = Visibility.Visible;
                // Text filters are first pointed at their "_fullscreen" HTML files; the worker
                // sends the command and a continuation hides the overlay again.
                await Task.Factory.StartNew(() =>
                {
                    UpdateTextCommand(true);
                }).ContinueWith(k =>
                {

                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        loadingBorder.Visibility = Visibility.Collapsed;
                    }));
                });
                // export
                (this.m_vm.PlayInfoVM as PlayInfoViewModel).UnHookPlayProgressChanged();
                // With progress updates unhooked, the filters are switched back to their normal
                // HTML files before the export dialog opens.
                await Task.Factory.StartNew(() =>
                {
                    UpdateTextCommand(false);
                }).ContinueWith(k =>
                {

                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        loadingBorder.Visibility = Visibility.Collapsed;
                    }));
                });
                Cursor = System.Windows.Input.Cursors.Arrow;
                ProjectManagementModel ProjectModel = m_vm.ProjectModel;

                //获取总帧数 
                var currentdata = m_vm.ImportVideos.FirstOrDefault();
                // Photo albums take the raw model from the first sub clip of the first logged
                // composite; other templates take it from the first imported video. Either can end
                // as null, which passes a null material model.
                if (m_vm.ProjectModel.TplType == "photoalbum")
                {
                    currentdata = (m_vm.ProjectModel._OperationLogs.FirstOrDefault()._videos.FirstOrDefault() as AddMultClipContent)?.SubClips.FirstOrDefault();
                }
                // Each export adds the composite clip to m_log again.
                m_log._videos.Add(m_vm.AddMultContent);
                MaterialModel materialModel = currentdata?.RawModel;
                SendFullScreenBound();
                // The export dialog is given the total time text currently shown under the slider.
                var ExportView = new ExportFromWpf(EPort.PlayWindow, (txtTotalTime).Text, true, materialModel);
                ExportView.CurrentProject = ProjectModel;
                ExportView.Owner = this;
                // The callback runs when the export dialog finishes and restores the preview
                // state.
                ExportView.ShowDialog((result) =>
                {
                    (this.m_vm.PlayInfoVM as PlayInfoViewModel).HookPlayProgressChanged();
                    loadingBorder.Visibility = Visibility.Visible;
                    Task.Factory.StartNew(() =>
                    {
                        UpdateTextCommand(false);
                    }).ContinueWith(k =>
                    {

                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            loadingBorder.Visibility = Visibility.Collapsed;
                            // Only a successful export result opens the prompt with the exported
                            // file name.
                            if (ExportView.Result.GetValueOrDefault())
                            {
                                var win = new MovieMaker.ExportModule.Export_promptForm(ExportView.ViewModel.ExportFullName);
                                win.Owner = ExportView.Owner;

                                win.ShowDialog();
                            }
                        }));
                    });
                });
            }
            catch (Exception ex)
            {
                // Exceptions are logged with their stack trace; the finally block always
                // re-enables the play controls.
                m_logger.Log(LogType.Error, ex.StackTrace, ex);
            }
            finally
            {
                this.m_vm.PlayInfoVM.IsPlayEnable = true;
                this.m_vm.PlayInfoVM.IsPauseEnable = true;
            }


        }


        /// <summary>
        /// Copies every imported clip's editing state into the project's operation logs, through
        /// UpdateImportVideo.
        /// </summary>
        private void UpdateImportVideos()
        {
            this.m_vm.ImportVideos.ForEach(item => UpdateImportVideo(item));

        }
        /// <summary>
        /// Looks up the clip with the same ID in every OperationLog and copies the editable fields
        /// across, the raw model included. A sub clip that is not a top-level logged video is
        /// looked up among the SubClips of the log's first video; for example "Clip3" is found
        /// inside the composite rather than in _videos.
        /// </summary>
        private void UpdateImportVideo(AddClipContent upVal)
        {
            foreach (var val in this.m_vm.ProjectModel._OperationLogs)
            {
                var loggedClip = val._videos.FirstOrDefault(v => v.ID == upVal.ID);
                // The fallback requires the log's first video to be an AddMultClipContent.
                if (loggedClip == null && upVal is AddMultClipContent.SubClip)
                {
                    loggedClip = (val._videos.FirstOrDefault() as AddMultClipContent).SubClips.FirstOrDefault(s => s.ID == upVal.ID);
                }
                if (loggedClip != null)
                {
                    loggedClip.In = upVal.In;
                    loggedClip.Out = upVal.Out;
                    loggedClip.Index = upVal.Index;
                    loggedClip.MltService = upVal.MltService;
                    loggedClip.Resource = upVal.Resource;
                    loggedClip.Title = upVal.Title;
                    loggedClip.Type = upVal.Type;
                    loggedClip.TrackID = upVal.TrackID;
                    loggedClip.RawModel = upVal.RawModel;
                }
            }
        }
        /// <summary>
        /// 更新文字资源
        /// </summary>
        /// <param name="isFullScreen">是否是全屏</param>
        /// <returns></returns>
        public void UpdateTextCommand(bool isFullScreen)
        {
            // Sends every filter of the first operation log to the play process in one AlterFilter
            // action. Each filter's "resource" property becomes TempFilesCachPath plus its ID, the
            // optional suffix and ".HTML"; ID "abc_0" gives "abc_0_fullscreen.HTML" when
            // isFullScreen is true and "abc_0.HTML" otherwise.
            var effectList = this.m_vm.ProjectModel._OperationLogs.FirstOrDefault()?._filters;
            var FilterList = new CommandModel();
            var _fullscreen = isFullScreen ? "_fullscreen" : "";
            var previewContent = new List<object>();



            // The resource property is rewritten on the logged filter itself, so the log keeps the
            // last variant that was sent.
            foreach (var FilterLog in effectList)
            {
                if (FilterLog != null)
                {
                    FilterLog.Property["resource"] = Path.Combine(PathUtils.TempFilesCachPath, FilterLog.ID + _fullscreen + ".HTML");
                    previewContent.Add(FilterLog.ToAlterContent());
                }
            }

            // Nothing is sent when there are no non-null filters.
            if (previewContent.Count > 0)
            {

                var jsonActionBase = new JsonActionBase(MovieCommand.AlterFilter)
                {
                    Content = previewContent
                };

                var command = m_ipcContainer.BuildMultActionCommand(new List<IAction>() { jsonActionBase });

                m_ipcContainer.Send(EPort.PlayWindow, command);
            }
        }


        /// <summary>
        /// 音量小喇叭的点击事件，会隐藏和现实音量的控件
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">param</param>
        private void btnVolumSet_Click(object sender, RoutedEventArgs e)
        {
            // Without a player the button does nothing.
            if (PlayManager == null)
            {
                return;
            }

            if (this.m_isMute)
            {
                // Unmuting restores the remembered volume; if the remembered value is 0 the click
                // changes nothing and the icon stays muted.
                if (this.m_lastVolum != 0)
                {
                    this.m_isMute = false;
                    this.sliderVolum.Value = this.m_lastVolum;
                    btnVolumSet.Visibility = Visibility.Visible;
                    btnMuteVolumSet.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                // Muting sets the flag before moving the slider to 0. The resulting ValueChanged
                // reaches VolumChangedHandler through the queue, which then keeps the old level
                // for the next unmute.
                this.m_isMute = true;
                btnMuteVolumSet.Visibility = Visibility.Visible;
                btnVolumSet.Visibility = Visibility.Collapsed;
                this.sliderVolum.Value = 0.0f;
            }
        }

        /// <summary>
        /// 音量滑动条值改变
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">param</param>
        private void sliderVolum_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Slider changes are marked handled and dropped until the second constructor has
            // created the queue.
            if (this.m_volumSetEventQueue == null)
            {
                e.Handled = true;

                return;
            }

            // The queue decides when VolumChangedHandler runs for this event.
            this.m_volumSetEventQueue.OnHandler(sender, e);
        }

        #endregion mouse & click

        private void listTpls_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void ListBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing the button over the list clears the moving flag, so a drag that did not
            // start properly does not block the next one.
            this.m_isMoving = false;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Starts dragging a clip. It needs the left button held, no drag already running, a
        /// RadioButton source whose DataContext is a replaceable ClipViewModel, and an empty hit
        /// test at the pointer within that button. The call then pauses playback, shows the adorner
        /// and runs a blocking DoDragDrop.
        /// </summary>
        private void ListBoxItem_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                e.Handled = true;
                return;
            }
            //防止拖动时候重复进入，不知道为什么会造不再拖动状态。
            if (m_isMoving)
            {
                e.Handled = true;
                return;
            }

            var item = e.OriginalSource as RadioButton;
            if (item == null)
            {
                e.Handled = true;
                return;
            }

            var clip = (item.DataContext) as ClipViewModel;
            if (clip == null || !clip.CanReplace)
            {
                e.Handled = true;
                return;
            }

            Point relativePos = e.GetPosition(item);
            // The drag continues only when InputHitTest at the pointer inside the button returns
            // null.
            if (item.InputHitTest(relativePos) != null)
            {
                e.Handled = true;
                return;
            }

            m_isMoving = true;
            // Pausing runs on a worker thread so the IPC call does not hold up the start of the
            // drag.
            if (PlayManager.Status == PlayStatus.Play)
            {
                Task.Factory.StartNew(() =>
                {
                    PlayManager.Pause();
                });
            }
            //按border名称。
            Point pt = e.GetPosition(listStages);
            // The pointer must also hit listStages; otherwise the method returns with m_isMoving
            // still set, until the mouse-up handler clears it.
            if (VisualTreeHelper.HitTest(listStages, pt) == null)
            {
                return;
            }
            // The adorner is added to scrollViewer's layer, so it draws above the whole stage
            // list.
            m_adorner = new DragDropAdorner(item);
            mAdornerLayer = AdornerLayer.GetAdornerLayer(scrollViewer);
            mAdornerLayer.Add(m_adorner);
            m_dropComplete = false;
            //DoDragDrop没找到落点的话会直接弹出到stageView的drop事件处理,DragEventArgs.Effects反馈不是Move，会执行如下代码：
            //需要中断，此时鼠标确实释放了
            DragDrop.DoDragDrop(item, clip, DragDropEffects.Move);

            // DoDragDrop has returned by now, whether or not the drop hit a target, so the adorner
            // is removed here as well.
            DropComplete();
            // Any completed drag counts as a change, even one that swapped nothing.
            isupdate = 1;
        }

        /// <summary>
        /// sldProgress_DragCompleted
        /// 推动进度条改变完成 发送改变进度命令 
        /// </summary>
        /// <param name="sender">the sender</param>
        /// <param name="e">the param</param>
        private void sldProgress_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // The slider value is truncated to a whole frame before seeking.
            var dragValue = (int)this.pBarPro.Value;
            PlayManager.Seek(dragValue);
        }

        /// <summary>
        /// 推动滚动条时执行
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void pBarPro_MouseMove(object sender, MouseEventArgs e)
        {
            // While the left button is held on the slider, each move seeks live and records the
            // drag direction for the progress handler.
            if (this.PlayManager == null)
            {
                return;
            }

            if (e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            var dragValue = (int)this.pBarPro.Value;
            // When the thumb already sits on the player's frame, no correction is pending.
            if (dragValue == PlayManager.CurrentFrameNo)
            {
                this.moveParam = 0;

                return;
            }
            // Example: thumb at 300 and player at 250 give moveParam 1, so reports below 300 are
            // held back until the player catches up.
            this.moveParam = dragValue > PlayManager.CurrentFrameNo ? 1 : -1;
            this.PlayManager.Seek(dragValue);
        }

        private void playPanel_SizeChanged(object sender, EventArgs e)
        {
            // Panel resizes before the player exists or before the window has loaded are ignored.
            if (this.PlayManager == null || !IsLoaded)
            {
                return;
            }

            this.PlayManager.ResizeWin(playPanel.Width, playPanel.Height);
        }

        private void Thumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // The seek is skipped when the player already shows the dropped frame.
            var dragValue = (int)this.pBarPro.Value;
            if (PlayManager.CurrentFrameNo != dragValue)
            {
                PlayManager.Seek(dragValue);
            }

            // Writing the truncated value back leaves the thumb on a whole frame; 412.7 becomes
            // 412.
            this.pBarPro.Value = dragValue;
        }

        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {

        }

        /// <summary>
        /// Stops the PlayWindow IPC port, disposes the WinHost control and clears the bindings.
        /// </summary>
        public void Dispose()
        {
            m_ipcContainer.Stop(EPort.PlayWindow);
            WinHost.Dispose();
            WinHost = null;
            DataContext = null;
        }

        private void btnMin_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.SystemCommands.MinimizeWindow(this);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Same save prompt as btnLast_Click: a dismissed dialog keeps the window open, OK
            // saves through SaveProject, and Cancel closes without saving.
            if (isupdate == 1)
            {
                bool? result = m_dialogService.ShowMessageDialog(new DialogOptions()
                {
                    DialogTitle = "Save the project",
                    Buttons = ButtonType.OKCancel,
                    DialogMessage = "The project has been modified. Do you want to save the changes?",
                });
                if (result == null)
                {
                    e.Handled = true;
                    return;
                }
                if ((bool)result)
                {
                    this.SaveProject();
                }
                if (!(result ?? false))
                {
                    this.Close();
                }
            }
            else
            {
                this.Close();
            }
        }

        private void headerRow_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                // DragMove is valid only while the left button is down, so the call is guarded and
                // any exception it throws is ignored.
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    this.DragMove();
                    e.Handled = true;
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Generates a photo album template from m_log, the log filled by the Init methods and by
        /// exports, and opens the template folder when generation succeeds.
        /// </summary>
        private void btnCreatePhotoTpl_Click(object sender, RoutedEventArgs e)
        {
            var photoalbumService = new PhotoalbumVideoTplService(m_logger, m_userOperateData);
            var currentProject = new ProjectManagementModel() { TplType = "photoalbum" };
            currentProject._OperationLogs.Add(m_log);
            // The XML name is "tpl_" followed by the current local time, from the year down to
            // ten-thousandths of a second.
            var xmlFile = "tpl_" + DateTime.Now.ToString("yyyyMMddHHmmssffff");
            var currentProjectManager = new ProjectManagerImpl(m_logger, m_userOperateData, m_fileOpration,
             new ThumbManager(m_logger, PathUtils.ThumbCachePath), m_ipcContainer,
             new VideoTemplateService(m_logger), this.m_rotateFlipStateManager)
            {
                CurrentProject = currentProject
            };
            var isSuccess = photoalbumService.GenerateTemplate(xmlFile, currentProjectManager, EPort.PlayWindow);
            if (isSuccess)
            {
                photoalbumService.OpenTplPath();
            }
        }

        #region test create photoalbum
        /// <summary>
        /// Builds a photo album project in code. It starts the play port and stops if that fails,
        /// resets and creates the tracks, and adds a composite webvfx clip of seven image sub
        /// clips. It then adds background audio mixed with the video track, records everything in
        /// m_log, builds one stage of clip view models and replays from frame 0.
        /// </summary>
        public void InitTplCreateInfo()
        {
            if (!this.m_ipcContainer.Start(EPort.PlayWindow))
            {
                return;
            }
            // 读入模板工程信息
            //只读入关键信息：
            var resource = @"webvfx\photoalbum\3dphotoalbum\photoalbum.html";
            // The window's view model is replaced by a new empty one.
            m_vm = new TemplateEditViewModel();
            m_vm.AddMultContent = new AddMultClipContent()
            {
                In = "0",
                Out = "524",
                Length = "525",
                Title = "bigshow",
                Type = "composite",
                MltService = "webvfx",
                Resource = resource,
                BlankLen = "0",
                Repeat = "0",
                RepeatHead = "0",
                RepeatTail = "0",
                TrackID = "Track0",
                Index = 0,

            };
            // The player is created here because this path does not go through the second
            // constructor.
            this.m_playHandle = playPanel.Handle.ToInt32();
            this.PlayManager = new PlayManager(EPort.PlayWindow, m_ipcContainer, m_logger, m_playHandle, playPanel.Width, playPanel.Height, "atsc_450p_25");
            // InitTrack must run before any clip is added, since the commands below refer to
            // Track0 and AudioTrack0.
            InitTrack();

            //let's create a sequence of clips from files
            //add image file1
            m_vm.AddMultContent.SubClips = new List<AddMultClipContent.SubClip>();
            var thumbManager = new ThumbManager(m_logger, PathUtils.ThumbCachePath);
            // The sub clips lie back to back on Track0: 75 + 50 + 75 + 75 + 100 + 75 + 75 frames,
            // 525 in all, matching the composite's frames 0 to 524.
            m_vm.AddMultContent.SubClips.Add(new AddMultClipContent.SubClip()
            {
                ID = "Clip0",
                Resource = defaultPicPath,
                In = "0",
                Out = "74",
                TrackIn = "0",
                TrackOut = "74",
                Type = "image",
                TrackID = "Track0",
                MltService = "image",
                RawModel = m_fileOpration.GetModelByFileImport(defaultPicPath, thumbManager, 0),
            });
            m_vm.AddMultContent.SubClips.Add(new AddMultClipContent.SubClip()
            {
                ID = "Clip1",
                Resource = defaultPicPath,
                In = "0",
                Out = "49",
                TrackIn = "75",
                TrackOut = "124",
                Type = "image",
                TrackID = "Track0",
                MltService = "image",
                RawModel = m_fileOpration.GetModelByFileImport(defaultPicPath, thumbManager, 0),
            });
            m_vm.AddMultContent.SubClips.Add(new AddMultClipContent.SubClip()
            {
                ID = "Clip2",
                Resource = defaultPicPath,
                In = "0",
                Out = "74",
                TrackIn = "125",
                TrackOut = "199",
                Type = "image",
                TrackID = "Track0",
                MltService = "image",
                RawModel = m_fileOpration.GetModelByFileImport(defaultPicPath, thumbManager, 0),

            });
            m_vm.AddMultContent.SubClips.Add(new AddMultClipContent.SubClip()
            {
                ID = "Clip3",
                Resource = defaultPicPath,
                In = "0",
                Out = "74",
                TrackIn = "200",
                TrackOut = "274",
                Type = "image",
                TrackID = "Track0",
                MltService = "image",
                RawModel = m_fileOpration.GetModelByFileImport(defaultPicPath, thumbManager, 0),

            });
            m_vm.AddMultContent.SubClips.Add(new AddMultClipContent.SubClip()
            {
                ID = "Clip4",
                Resource = defaultPicPath,
                In = "0",
                Out = "99",
                TrackIn = "275",
                TrackOut = "374",
                Type = "image",
                TrackID = "Track0",
                MltService = "image",
                RawModel = m_fileOpration.GetModelByFileImport(defaultPicPath, thumbManager, 0),
            });
            m_vm.AddMultContent.SubClips.Add(new AddMultClipContent.SubClip()
            {
                ID = "Clip5",
                Resource = defaultPicPath,
                In = "0",
                Out = "74",
                TrackIn = "375",
                TrackOut = "449",
                Type = "image",
                TrackID = "Track0",
                MltService = "image",
                RawModel = m_fileOpration.GetModelByFileImport(defaultPicPath, thumbManager, 0),

            });
            m_vm.AddMultContent.SubClips.Add(new AddMultClipContent.SubClip()
            {
                ID = "Clip6",
                Resource = defaultPicPath,
                In = "0",
                Out = "74",
                TrackIn = "450",
                TrackOut = "524",
                Type = "image",
                TrackID = "Track0",
                MltService = "image",
                RawModel = m_fileOpration.GetModelByFileImport(defaultPicPath, thumbManager, 0),
            });

            try
            {

                // The composite takes its raw model from the first sub clip before the
                // AddMultiClip command is built; a failed send is only written to the console.
                m_vm.AddMultContent.RawModel = m_vm.AddMultContent.SubClips.FirstOrDefault().RawModel;
                CommandModel commandModel = this.m_ipcContainer.BuildCommand(MovieCommand.AddMultiClip, m_vm.AddMultContent);
                bool result = m_ipcContainer.Send(EPort.PlayWindow, commandModel).ToBoolean();
                System.Console.WriteLine(">> {0}", commandModel);
                if (!result)
                {
                    System.Console.WriteLine(">>失败");
                }

                // The audio clip covers the background file's full FpsLength on AudioTrack0.
                MaterialModel materialModel = m_fileOpration.GetModelByFileImport(defaultBgmPath, thumbManager, 0);
                AudioClipContent currentClipAduio = new AudioClipContent();
                List<IAction> actions = new List<IAction>();
                AddClipContent addClipContent = new AddClipContent
                {
                    In = "0",
                    Out = materialModel.FpsLength.ToString(),
                    Title = materialModel.EffectName,
                    Type = ClipType.audio.ToString(),
                    MltService = "avformat",
                    Resource = materialModel.PreviewPath,
                    TrackID = "AudioTrack0",
                    BlankLength = "0",
                    Index = 0,
                    RawModel = materialModel,
                    BeginTime = 0,
                    EndTime = materialModel.FpsLength,
                };
                JsonActionBase action = new JsonActionBase(MovieCommand.AddClip, addClipContent);
                actions.Add(action);

                // A mix transition between Track0 and AudioTrack0 over the same length, with start
                // and end both "0.5", goes in the same multi-action command as the audio clip.
                Dictionary<object, object> properties = new Dictionary<object, object>
                {
                    { "start", "0.5" },
                    { "end","0.5"},
                };
                AddTransitionContent content = new AddTransitionContent
                {
                    ID = Guid.NewGuid().ToString("n"),
                    In = "0",
                    Out = materialModel.FpsLength.ToString(),
                    Index_A = 0,
                    Index_B = 0,
                    TrackID_A = "Track0",
                    TrackID_B = "AudioTrack0",
                    TrackType = TransitionCategory.Mix,
                    Property = properties,
                    Title = "mix"
                };
                JsonActionBase jsonActionBase = new JsonActionBase(MovieCommand.AddTransition, content);
                actions.Add(jsonActionBase);
                commandModel = this.m_ipcContainer.BuildMultActionCommand(actions);
                this.m_ipcContainer.Send(EPort.PlayWindow, commandModel);
                currentClipAduio.ClipData = addClipContent;
                currentClipAduio.TranContent = content;
                // The audio clip and its transition are recorded together in m_log.
                m_log._Audios.Add(currentClipAduio);


                StageViewModel stageViewModel = new StageViewModel();
                stageViewModel.Name = " Scenario 1";

                m_log._videos.Add(m_vm.AddMultContent);
                foreach (var clips in m_vm.AddMultContent.SubClips)
                {
                    this.m_vm.ImportVideos.Add(clips);
                    // The label shows (Out - In) / FramesPerSecond whole seconds as mm:ss, rounded
                    // down. For example Clip4 with Out 99 would show "00:03" if FramesPerSecond
                    // were 25.
                    int second = (int.Parse(clips.Out) - int.Parse(clips.In)) / MovieMaker.Bll.Services.PlayManager.FramesPerSecond;
                    TimeSpan ts = new TimeSpan(0, 0, second);
                    int minute = ts.Minutes;
                    int s = ts.Seconds;
                    string outTime = string.Format("{0:00}:{1:00}", minute, s);
                    ClipViewModel clipViewModel = new ClipViewModel(new ClipNode()
                    {
                        CanReplace = true,
                        ID = clips.ID,
                        Index = 0,
                        NullFile = clips.RawModel?.ThumImagePath,
                        Time = outTime
                    }, m_logger, m_thumb, m_userOperateData, m_dialogService, m_fileOpration, m_ipcContainer);
                    clipViewModel.TpContentInfo = clips;
                    clipViewModel.ContentInfo = clips;
                    // A new ProjectModel is created on every pass, and the one from the last clip
                    // remains.
                    this.m_vm.ProjectModel = new ProjectManagementModel();
                    this.m_vm.ProjectModel.TplType = "photoalbum";
                    clipViewModel.SetTpEditVm(m_vm);
                    stageViewModel.Clips.Add(clipViewModel);
                }
                m_vm.Stages.Add(stageViewModel);
                m_vm.PlayInfoVM = new PlayInfoViewModel(PlayManager);
                this.DataContext = m_vm;
                // After binding, the player reloads from frame 0 and the project is marked
                // modified.
                this.PlayManager.RePlay(playPanel.Width, playPanel.Height, 0, false);
                isupdate = 1;
            }
            catch (Exception ex)
            {
                // Any failure is logged with its message; the view model may then be only partly
                // built.
                m_logger.Log(LogType.Error, ex.Message, ex);
            }
        }


        //test
        public void InitTplCreateInfo2()
        {
            // Same construction as InitTplCreateInfo with a different webvfx page and eight sub
            // clips over 590 frames. It also sends CreateTrack after the composite, sends the
            // audio clip and the mix transition as separate commands, and ignores exceptions
            // without logging them.
            if (!this.m_ipcContainer.Start(EPort.PlayWindow))
            {
                return;
            }
            // 读入模板工程信息
            //只读入关键信息：
            var resource = @"webvfx\photoalbum1\3dphotoalbum\photoalbum1.html";
            m_vm = new TemplateEditViewModel();
            // The composite spans frames 0 to 589, which is 590 frames.
            m_vm.AddMultContent = new AddMultClipContent()
            {
                In = "0",
                Out = "589",
                Length = "590",
                Title = "bigshow",
                Type = "composite",
                MltService = "webvfx",
                Resource = resource,
                BlankLen = "0",
                Repeat = "0",
                RepeatHead = "0",
                RepeatTail = "0",
                TrackID = "Track0",
                Index = 0,

            };

            this.m_playHandle = playPanel.Handle.ToInt32();
            this.PlayManager = new PlayManager(EPort.PlayWindow, m_ipcContainer, m_logger, m_playHandle, playPanel.Width, playPanel.Height, "atsc_450p_25");
            InitTrack();

            var thumbManager = new ThumbManager(m_logger, PathUtils.ThumbCachePath);
            //let's create a sequence of clips from files
            //add image file1
            m_vm.AddMultContent.SubClips = new List<AddMultClipContent.SubClip>();
            m_vm.AddMultContent.SubClips.Add(new AddMultClipContent.SubClip()
            {
                ID = "Clip0",
                Resource = defaultPicPath,
                In = "0",
                Out = "59",
                TrackIn = "0",
                TrackOut = "59",
                Type = "image",
                TrackID = "Track0",
                MltService = "image",
                RawModel = m_fileOpration.GetModelByFileImport(defaultPicPath, thumbManager, 0),
            });
            // This sub clip starts at In 60 rather than 0; its label therefore uses (124 - 60)
            // frames.
            m_vm.AddMultContent.SubClips.Add(new AddMultClipContent.SubClip()
            {
                ID = "Clip1",
                Resource = defaultPicPath,
                In = "60",
                Out = "124",
                TrackIn = "60",
                TrackOut = "124",
                Type = "image",
                TrackID = "Track0",
                MltService = "image",
                RawModel = m_fileOpration.GetModelByFileImport(defaultPicPath, thumbManager, 0),
            });
            m_vm.AddMultContent.SubClips.Add(new AddMultClipContent.SubClip()
            {
                ID = "Clip2",
                Resource = defaultPicPath,
                In = "0",
                Out = "49",
                TrackIn = "125",
                TrackOut = "174",
                Type = "image",
                TrackID = "Track0",
                MltService = "image",
                RawModel = m_fileOpration.GetModelByFileImport(defaultPicPath, thumbManager, 0),

            });
            m_vm.AddMultContent.SubClips.Add(new AddMultClipContent.SubClip()
            {
                ID = "Clip3",
                Resource = defaultPicPath,
                In = "0",
                Out = "74",
                TrackIn = "175",
                TrackOut = "249",
                Type = "image",
                TrackID = "Track0",
                MltService = "image",
                RawModel = m_fileOpration.GetModelByFileImport(defaultPicPath, thumbManager, 0),

            });
            m_vm.AddMultContent.SubClips.Add(new AddMultClipContent.SubClip()
            {
                ID = "Clip4",
                Resource = defaultPicPath,
                In = "0",
                Out = "54",
                TrackIn = "250",
                TrackOut = "304",
                Type = "image",
                TrackID = "Track0",
                MltService = "image",
                RawModel = m_fileOpration.GetModelByFileImport(defaultPicPath, thumbManager, 0),
            });
            m_vm.AddMultContent.SubClips.Add(new AddMultClipContent.SubClip()
            {
                ID = "Clip5",
                Resource = defaultPicPath,
                In = "0",
                Out = "59",
                TrackIn = "305",
                TrackOut = "364",
                Type = "image",
                TrackID = "Track0",
                MltService = "image",
                RawModel = m_fileOpration.GetModelByFileImport(defaultPicPath, thumbManager, 0),

            });
            m_vm.AddMultContent.SubClips.Add(new AddMultClipContent.SubClip()
            {
                ID = "Clip6",
                Resource = defaultPicPath,
                In = "0",
                Out = "49",
                TrackIn = "365",
                TrackOut = "414",
                Type = "image",
                TrackID = "Track0",
                MltService = "image",
                RawModel = m_fileOpration.GetModelByFileImport(defaultPicPath, thumbManager, 0),

            });
            m_vm.AddMultContent.SubClips.Add(new AddMultClipContent.SubClip()
            {
                ID = "Clip7",
                Resource = defaultPicPath,
                In = "0",
                Out = "174",
                TrackIn = "415",
                TrackOut = "589",
                Type = "image",
                TrackID = "Track0",
                MltService = "image",
                RawModel = m_fileOpration.GetModelByFileImport(defaultPicPath, thumbManager, 0),
            });
            try
            {
                m_vm.AddMultContent.RawModel = m_vm.AddMultContent.SubClips.FirstOrDefault().RawModel;
                CommandModel addMultcommandModel = this.m_ipcContainer.BuildCommand(MovieCommand.AddMultiClip, m_vm.AddMultContent);
                bool result = m_ipcContainer.Send(EPort.PlayWindow, addMultcommandModel).ToBoolean();
                System.Console.WriteLine(">> {0}", addMultcommandModel);
                if (!result)
                {
                    System.Console.WriteLine(">>失败");
                }

                // A CreateTrack command is sent between the composite and the audio clip.
                CommandModel commandModel = this.m_ipcContainer.BuildCommand(MovieCommand.CreateTrack);
                this.m_ipcContainer.Send(EPort.PlayWindow, commandModel);
                MaterialModel materialModel = m_fileOpration.GetModelByFileImport(defaultBgmPath, thumbManager, 0);
                AudioClipContent currentClipAduio = new AudioClipContent();
                List<IAction> actions = new List<IAction>();
                AddClipContent addClipContent = new AddClipContent
                {
                    In = "0",
                    Out = materialModel.FpsLength.ToString(),
                    Title = materialModel.EffectName,
                    Type = ClipType.audio.ToString(),
                    MltService = "avformat",
                    Resource = materialModel.PreviewPath,
                    TrackID = "AudioTrack0",
                    BlankLength = "0",
                    Index = 0,
                    RawModel = materialModel,
                    BeginTime = 0,
                    EndTime = materialModel.FpsLength,
                };
                JsonActionBase action = new JsonActionBase(MovieCommand.AddClip, addClipContent);
                actions.Add(action);
                addMultcommandModel = this.m_ipcContainer.BuildMultActionCommand(actions);
                this.m_ipcContainer.Send(EPort.PlayWindow, addMultcommandModel);

                // Clearing the list sends the transition alone in the next command.
                actions.Clear();
                //添加混音
                Dictionary<object, object> properties = new Dictionary<object, object>
                {
                    { "start", "0.5" },
                    { "end","0.5"},
                };
                AddTransitionContent content = new AddTransitionContent
                {
                    ID = Guid.NewGuid().ToString("n"),
                    In = "0",
                    Out = materialModel.FpsLength.ToString(),
                    Index_A = 0,
                    Index_B = 0,
                    TrackID_A = "Track0",
                    TrackID_B = "AudioTrack0",
                    TrackType = TransitionCategory.Mix,
                    Property = properties,
                    Title = "mix"
                };
                JsonActionBase jsonActionBase = new JsonActionBase(MovieCommand.AddTransition, content);
                actions.Add(jsonActionBase);
                addMultcommandModel = this.m_ipcContainer.BuildMultActionCommand(actions);
                this.m_ipcContainer.Send(EPort.PlayWindow, addMultcommandModel);
                currentClipAduio.ClipData = addClipContent;
                currentClipAduio.TranContent = content;
                m_log._Audios.Add(currentClipAduio);

                StageViewModel stageViewModel = new StageViewModel();
                stageViewModel.Name = " Scenario 1";
                // Unlike the first Init method, the composite is recorded in m_log only after the
                // audio has been sent.
                this.m_log._videos.Add(m_vm.AddMultContent);
                foreach (var clips in m_vm.AddMultContent.SubClips)
                {
                    this.m_vm.ImportVideos.Add(clips);
                    int second = (int.Parse(clips.Out) - int.Parse(clips.In)) / MovieMaker.Bll.Services.PlayManager.FramesPerSecond;
                    TimeSpan ts = new TimeSpan(0, 0, second);
                    int minute = ts.Minutes;
                    int s = ts.Seconds;
                    string outTime = string.Format("{0:00}:{1:00}", minute, s);
                    ClipViewModel clipViewModel = new ClipViewModel(new ClipNode()
                    {
                        CanReplace = true,
                        ID = clips.ID,
                        Index = 0,
                        NullFile = clips.RawModel.ThumImagePath,
                        Time = outTime
                    }, m_logger, m_thumb, m_userOperateData, m_dialogService, m_fileOpration, m_ipcContainer);
                    clipViewModel.TpContentInfo = clips;
                    clipViewModel.ContentInfo = clips;
                    this.m_vm.ProjectModel = new ProjectManagementModel();
                    this.m_vm.ProjectModel.TplType = "photoalbum";
                    clipViewModel.SetTpEditVm(this.m_vm);
                    stageViewModel.Clips.Add(clipViewModel);
                }
                m_vm.Stages.Add(stageViewModel);
                m_vm.PlayInfoVM = new PlayInfoViewModel(PlayManager);
                this.DataContext = m_vm;
                this.PlayManager.RePlay(playPanel.Width, playPanel.Height, 0, false);
                isupdate = 1;
            }
            catch (Exception ex)
            {
            }
        }


        /// <summary>
        /// Resets the play process's timeline and adds its three tracks in order: Track0, the main
        /// video track; AudioTrack0; and Track1. It then replays from frame 0 so the empty timeline
        /// is shown.
        /// </summary>
        void InitTrack()
        {

            CommandModel commandModel = this.m_ipcContainer.BuildCommand(MovieCommand.ResetBase);
            this.m_ipcContainer.Send(EPort.PlayWindow, commandModel);

            TrackType type = TrackType.full;
            // The IsVideOnly app setting must equal "1" to make Track0 a video-only track; a
            // missing or different value keeps it full.
            string IsVideOnly = ConfigurationManager.AppSettings["IsVideOnly"];
            if (!string.IsNullOrEmpty(IsVideOnly) && IsVideOnly == "1")
            {
                type = TrackType.video;
            }

            var videoTrack = new AddTrackContent(type, "Track0", true);
            commandModel = this.m_ipcContainer.BuildCommand(MovieCommand.AddTrack, videoTrack);
            this.m_ipcContainer.Send(EPort.PlayWindow, commandModel);


            // AudioTrack0 is the track that the background audio clip and the mix transition refer
            // to.
            var audioTrack = new AddTrackContent(TrackType.audio, "AudioTrack0", false);
            commandModel = this.m_ipcContainer.BuildCommand(MovieCommand.AddTrack, audioTrack);
            this.m_ipcContainer.Send(EPort.PlayWindow, commandModel);

            var subTitleTrack = new AddTrackContent(TrackType.full, "Track1", false);
            commandModel = this.m_ipcContainer.BuildCommand(MovieCommand.AddTrack, subTitleTrack);
            this.m_ipcContainer.Send(EPort.PlayWindow, commandModel);
            PlayManager.RePlay(playPanel.Width, playPanel.Height, 0, false);
        }

        /// <summary>
        /// 仅用于测试
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnTest_Click(object sender, RoutedEventArgs e)
        {
            // Points every sub clip of the composite at one fixed image with the service name
            // shown, then sends them all in a single AlterMultiClip command.
            var subClips = new List<AddMultClipContent.SubClip>();

            foreach (var item in m_vm.AddMultContent.SubClips)
            {
                item.Resource = @"C:\Users\user\Desktop\cc\pics\12.jpg";
                item.MltService = @"qiamge";
                subClips.Add(item);
                // 修改素材
            }
            var commandModelAlert = new AlterMultiClipContent(m_vm.AddMultContent, 0, subClips);
            var command = this.m_ipcContainer.BuildCommand(MovieCommand.AlterMultiClip, commandModelAlert);
            // send replace command
            this.m_ipcContainer.Send(EPort.PlayWindow, command).ToBoolean();
        }

        /// <summary>
        /// Reloads the project in the player from frame 0 at the panel's current size.
        /// </summary>
        private void replay_Click(object sender, RoutedEventArgs e)
        {
            this.PlayManager.RePlay(playPanel.Width, playPanel.Height, 0, false);
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            // Keyboard shortcuts. Escape closes directly, skipping the save prompt of the close
            // buttons. Space toggles play and pause, Left and Right call Back and Next, and Enter
            // stops.
            switch (e.Key)
            {
                case Key.Escape:
                    Close();
                    break;
                //空格进行暂停 继续
                case Key.Space:
                    CmdPlay(null);
                    break;
                case Key.Left:
                    PlayManager.Back();
                    break;
                case Key.Right:
                    PlayManager.Next();
                    break;
                case Key.Return:
                    PlayManager.Stop();
                    break;
            }
        }

        private void CmdPlay(object obj)
        {
            // Toggles playback: Play pauses, while Pause and Ready resume from the current frame;
            // any other state is only written to the console.
            switch (PlayManager.Status)
            {
                case PlayStatus.Play://播放
                    PlayManager.Pause();
                    break;
                case PlayStatus.Pause://暂停
                    PlayManager.Play(PlayManager.CurrentFrameNo);
                    break;
                case PlayStatus.Ready://准备
                    PlayManager.Play(PlayManager.CurrentFrameNo);
                    break;
                default:
                    System.Console.WriteLine("Play command error");
                    break;
            }
        }


        /// <summary>
        /// Pauses playback, then opens the music replacement dialog over the project's operation
        /// logs and total length. Confirming it queues a seek to frame 0 and marks the project
        /// modified; the dialog's view model is disposed whatever the answer.
        /// </summary>
        private void btnRepMusic_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.PlayManager.Status == PlayStatus.Play)
                {
                    this.PlayManager.Pause();
                }

                ReplaceMusicVM replaceMusicVM = new ReplaceMusicVM(m_vm.ProjectModel._OperationLogs, m_vm.PlayInfoVM.TotalProgress,
                    m_logger, m_userOperateData, m_fileOpration, m_ipcContainer);
                ReplaceMusicView replaceMusicView = new ReplaceMusicView(replaceMusicVM);
                replaceMusicView.Owner = this;
                // Only a true dialog result counts as a replacement.
                if (replaceMusicView.ShowDialog().GetValueOrDefault())
                {
                    this.seekCache.Push(0);
                    isupdate = 1;
                    this.m_vm.Changed = true;
                }

                replaceMusicVM.Dispose();
            }
            catch (Exception ex)
            {
                this.m_logger.Log(LogType.Error, ex.StackTrace, ex);
            }
        }


        /// <summary>
        /// Re-raises each PreviewMouseWheel on the element as a bubbling MouseWheel event carrying
        /// the same device, time and delta, so the wheel also reaches the element's ancestors such
        /// as an outer ScrollViewer. The constructor applies it to listStages.
        /// </summary>
        public void UseTheScrollViewerScrolling(FrameworkElement fElement)
        {
            fElement.PreviewMouseWheel += (sender, e) =>
            {
                MouseWheelEventArgs eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
                eventArg.RoutedEvent = MouseWheelEvent;
                eventArg.Source = sender;
                // The preview event is not marked handled, so the element's own wheel handling
                // still runs.
                fElement.RaiseEvent(eventArg);
            };
        }

        /// <summary>
        /// Attaches five webvfx text filters to ImportVideos items 0, 3, 8, 12 and 16, each over a
        /// fixed frame range, and adds them to the first operation log. ImportVideos must therefore
        /// hold at least 17 items.
        /// </summary>
        private void AddTextOurLove()
        {
            //添加绷带贴片
            var _filter = new Dictionary<object, object>();
            // The resource is a path under TempFiles named after the filter ID; UpdateTextCommand
            // later rewrites it to an absolute path in the temp cache.
            _filter.Add("mlt_service", "webvfx");
            _filter.Add("resource", "TempFiles\\7323ec81cfba45d399eb3c6b246f9714_0.HTML");
            var _content_filter = new AddFilterContent
            {
                ID = "7323ec81cfba45d399eb3c6b246f9714_0",
                In = "0",
                Out = "160",
                Title = "webvfxfilter",
                TrackID = "Track0",
                Property = _filter,
                Index = -1,
                BeginTime = 0,
                EndTime = 160,
                RawModel = new MovieMaker.Bll.Services.TextLoader(this.m_logger, this.m_fileOpration).LoadSingleMaterial("F:\\dev\\Myproject\\MovieMaker_main\\SolreVio Movie Maker\\bin\\Release\\Configs\\Templates\\Text\\Title\\Title16"),
            };
            // A new EffectIds list replaces whatever filters the clip held before.
            m_vm.ImportVideos[0].EffectIds = new List<AddFilterContent>();
            m_vm.ImportVideos[0].EffectIds.Add(_content_filter);
            // Without an operation log, the null-conditional call skips the log and the filter is
            // stored only on the clip.
            this.m_vm.ProjectModel._OperationLogs.FirstOrDefault()?._filters.Add(_content_filter);

            //添加绷带贴片
            var _filter1 = new Dictionary<object, object>();
            _filter1.Add("mlt_service", "webvfx");
            _filter1.Add("resource", "TempFiles\\3179ffbcfe1c4f80b25ca1e24e11c9c5_0.HTML");
            var _content_filter1 = new AddFilterContent
            {
                ID = "3179ffbcfe1c4f80b25ca1e24e11c9c5_0",
                In = "425",
                Out = "540",
                Title = "webvfxfilter",
                TrackID = "Track0",
                Property = _filter1,
                Index = -1,
                BeginTime = 425,
                EndTime = 540,
                RawModel = new MovieMaker.Bll.Services.TextLoader(this.m_logger, this.m_fileOpration).LoadSingleMaterial("F:\\dev\\Myproject\\MovieMaker_main\\SolreVio Movie Maker\\bin\\Release\\Configs\\Templates\\Text\\Caption\\Caption18"),
            };
            this.m_vm.ImportVideos[3].EffectIds = new List<AddFilterContent>();
            this.m_vm.ImportVideos[3].EffectIds.Add(_content_filter1);
            this.m_vm.ProjectModel._OperationLogs.FirstOrDefault()?._filters.Add(_content_filter1);

            //添加绷带贴片
            var _filter2 = new Dictionary<object, object>();
            _filter2.Add("mlt_service", "webvfx");
            _filter2.Add("resource", "TempFiles\\eebac94729d0417bbf1490f433492c42_0.HTML");
            var _content_filter2 = new AddFilterContent
            {
                ID = "eebac94729d0417bbf1490f433492c42_0",
                In = "1032",
                Out = "1148",
                Title = "webvfxfilter",
                TrackID = "Track0",
                Property = _filter2,
                Index = -1,
                BeginTime = 1032,
                EndTime = 1148,
                RawModel = new MovieMaker.Bll.Services.TextLoader(this.m_logger, this.m_fileOpration).LoadSingleMaterial("F:\\dev\\Myproject\\MovieMaker_main\\SolreVio Movie Maker\\bin\\Release\\Configs\\Templates\\Text\\Caption\\Caption19"),
            };
            this.m_vm.ImportVideos[8].EffectIds = new List<AddFilterContent>();
            this.m_vm.ImportVideos[8].EffectIds.Add(_content_filter2);
            this.m_vm.ProjectModel._OperationLogs.FirstOrDefault()?._filters.Add(_content_filter2);

            //添加绷带贴片
            var _filter3 = new Dictionary<object, object>();
            _filter3.Add("mlt_service", "webvfx");
            _filter3.Add("resource", "TempFiles\\3d6ba4b2c58d49b9901a1463c11759be_0.HTML");
            var _content_filter3 = new AddFilterContent
            {
                ID = "3d6ba4b2c58d49b9901a1463c11759be_0",
                In = "1523",
                Out = "1599",
                Title = "webvfxfilter",
                TrackID = "Track0",
                Property = _filter3,
                Index = -1,
                BeginTime = 1523,
                EndTime = 1599,
                RawModel = new MovieMaker.Bll.Services.TextLoader(this.m_logger, this.m_fileOpration).LoadSingleMaterial("F:\\dev\\Myproject\\MovieMaker_main\\SolreVio Movie Maker\\bin\\Release\\Configs\\Templates\\Text\\Caption\\Caption20"),
            };
            this.m_vm.ImportVideos[12].EffectIds = new List<AddFilterContent>();
            this.m_vm.ImportVideos[12].EffectIds.Add(_content_filter3);
            this.m_vm.ProjectModel._OperationLogs.FirstOrDefault()?._filters.Add(_content_filter3);

            var _filter4 = new Dictionary<object, object>();
            _filter4.Add("mlt_service", "webvfx");
            _filter4.Add("resource", "TempFiles\\f29779c3b4ee4fd1a8937d89337beaf8_0.HTML");
            var _content_filter4 = new AddFilterContent
            {
                ID = "f29779c3b4ee4fd1a8937d89337beaf8_0",
                In = "1979",
                Out = "2145",
                Title = "webvfxfilter",
                TrackID = "Track0",
                Property = _filter4,
                Index = -1,
                BeginTime = 1979,
                EndTime = 2145,
                RawModel = new MovieMaker.Bll.Services.TextLoader(this.m_logger, this.m_fileOpration).LoadSingleMaterial("F:\\dev\\Myproject\\MovieMaker_main\\SolreVio Movie Maker\\bin\\Release\\Configs\\Templates\\Text\\Credits\\Credits6"),
            };
            this.m_vm.ImportVideos[16].EffectIds = new List<AddFilterContent>();
            this.m_vm.ImportVideos[16].EffectIds.Add(_content_filter4);
            this.m_vm.ProjectModel._OperationLogs.FirstOrDefault()?._filters.Add(_content_filter4);
        }
        #endregion
    }
}
