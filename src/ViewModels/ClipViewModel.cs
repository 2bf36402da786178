/*
 * Backs one replaceable clip slot of a template editor: it holds the slot's timeline data,
 * thumbnail and UI flags, and runs the import, text-edit and trim commands for it. The public
 * constructor copies the slot's flags from a ClipNode. SetTpEditVm has to be called before any
 * command runs, because the commands read TplEditVm. An import turns the picked file into a
 * MaterialModel through IFileOpration and sends an alter command to the template service over
 * IPCContainer. When the reply reads true, the values are mirrored into TplEditVm.ImportVideos and
 * AfterHandler tells the owner. Photo-album slots then render a background image through SNAPPIC
 * commands, with the service's consumer stopped around the render.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Input;
using MovieMaker.Bll.Interfaces;
using MovieMaker.Bll.Services;
using MovieMaker.Communication;
using MovieMaker.Communication.ITF;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Models;
using MovieMaker.Models.Base;
using MovieMaker.Models.JsonModels;
using MovieMaker.Models.Model;
using MovieMaker.Models.Model.EnumType;
using MovieMaker.Models.Model.Templates;
using MovieMaker.MVVM;
using MovieMaker.UICommon.Dialog;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using MovieMaker.Infrastructure.Interfaces;
using MovieMaker.Common.Utls;
using System.Drawing;
using System.Drawing.Imaging;

namespace MovieMaker.TemplateModule.ViewModels
{
    public class ClipViewModel : ViewModelBase
    {
        #region property

        /// <summary>
        /// Counts background renders in flight across all slots. CutBgImg sends STOPCONSUMER on
        /// each increment but sends STARTCONSUMER only when the count drops back to zero, so
        /// overlapping renders restart the consumer once, after the last one.
        /// </summary>
        private static int snapCount;
        /// <summary>
        /// Guards snapCount. Being static, this one lock is shared by every instance.
        /// </summary>
        private static object lockSnapCount = new object();
        /// <summary>
        /// Set by SetTpEditVm. The commands read ProjectModel.TplType, ImportVideos, AddMultContent
        /// and Changed from it, so it must be set before they run.
        /// </summary>
        public TemplateEditViewModel TplEditVm { get; private set; }


        /// <summary>
        /// Source node read by the full constructor. Its Html decides HasTextEffect and also serves
        /// as the folder prefix for every background snapshot path.
        /// </summary>
        public MovieMaker.Models.Model.Templates.ClipNode BoxModel { get; private set; }


        public int OffsetFrame { get; set; }

        public Action<ClipViewModel, ClipViewModel, bool> DropCompleted = null;


        /// <summary>
        /// Raised after a successful import, text edit or trim. The string is empty except for "1",
        /// sent when the photo-album text window reports isUpdateText == 1.
        /// </summary>
        public Action<ClipViewModel, string> AfterHandler;
        /// <summary>
        /// Fires on every assignment to Checked, including assignments that don't change the value.
        /// </summary>
        public Action<ClipViewModel> CheckedChanged;
        public Action<ClipViewModel> EditTextHandler = null;


        /// <summary>
        /// Assigning the same value still raises CheckedChanged, so listeners hear every selection
        /// attempt. A real change also sets Opacity to 0.5 when checked and back to 1 when cleared.
        /// </summary>
        public bool Checked
        {
            get => _checked;
            set
            {
                if (_checked == value)
                {
                    CheckedChanged?.Invoke(this);
                    return;
                }
                Opacity = value ? 0.5 : 1;
                _checked = value;
                OnPropertyChanged(() => Checked);
                CheckedChanged?.Invoke(this);
            }
        }

        public bool HasTextEffect
        {
            get => _hasTextEffect;
            set
            {
                if (value == _hasTextEffect)
                {
                    return;
                }

                _hasTextEffect = value;
                OnPropertyChanged(() => HasTextEffect);
            }
        }

        public object Type { get; set; }

        /// <summary>
        /// Zero-based slot position. Background file names use Index + 1, so the slot at index 0
        /// writes 1.png and bg_1.png.
        /// </summary>
        public int Index
        {
            get => _index;
            set
            {
                if (value == _index)
                {
                    return;
                }

                _index = value;
                OnPropertyChanged(() => Index);
            }
        }

        /// <summary>
        /// A new clip also refreshes ImgSource from its thumbnail through SetImg.
        /// </summary>
        public AddClipContent ContentInfo
        {
            get { return _contentInfo; }
            set
            {
                if (value == null)
                {
                    return;
                }

                // Null is ignored, so the slot never loses its content through this setter.
                if (value == _contentInfo)
                {
                    return;
                }

                _contentInfo = value;
                OnPropertyChanged(() => ContentInfo);

                SetImg(_contentInfo);
            }
        }

        /// <summary>
        /// Points ImgSource at the raw model's thumbnail. When RawModel is null or the file is
        /// absent, File.Exists returns false and the previous image stays.
        /// </summary>
        public void SetImg(ContentBase model)
        {
            var thumbnailPath = model.RawModel?.ThumImagePath;
            if (!File.Exists(thumbnailPath))
            {
                return;
            }

            ImgSource = new Uri(thumbnailPath);
        }

        /// <summary>
        /// Template-side content of the slot; its ID, In, Out and TrackID drive the import
        /// commands. Unlike ContentInfo, it raises no property change and only refreshes the
        /// thumbnail.
        /// </summary>
        public ContentBase TpContentInfo
        {
            get { return _tpContentInfo; }
            set
            {
                if (value == null)
                {
                    return;
                }

                if (value == _tpContentInfo)
                {
                    return;
                }

                _tpContentInfo = value;

                SetImg(_tpContentInfo);
            }
        }


        public object ImgSource
        {
            get { return _imgSource; }
            set
            {
                if (value == _imgSource)
                {
                    return;
                }

                _imgSource = value;
                OnPropertyChanged(() => ImgSource);
            }
        }

        public List<string> Texts
        {
            get { return _texts; }
            set
            {
                if (Equals(value, _texts))
                {
                    return;
                }

                _texts = value;
            }
        }



        public ICommand ImportCmd { get; private set; }
        public ICommand EditTextCmd { get; private set; }

        public ICommand TrimCmd { get; private set; }

        public string ID { get; set; }

        public string NullFile { get; set; }

        /// <summary>
        /// Optional. When it is set and playing, both import commands and StopConsumer pause it
        /// first.
        /// </summary>
        public IPlay PlayManager { get; set; }

        public bool CanReplace
        {
            get { return _canReplace; }
            set
            {
                if (_canReplace == value)
                {
                    return;
                }

                _canReplace = value;
                OnPropertyChanged(() => CanReplace);
            }

        }

        public string OldImgSource = "";

        public double Opacity
        {
            get { return _opacity; }
            set
            {
                if (value == _opacity)
                {
                    return;
                }

                _opacity = value;
                OnPropertyChanged(() => Opacity);
            }
        }


        /// <summary>
        /// Reads true only when trimming is allowed and the slot holds user-imported material. The
        /// setter stores only the first flag, which is why the IsUserImport setter raises CanTrim's
        /// change as well.
        /// </summary>
        public bool CanTrim
        {
            get { return _canTrim && IsUserImport; }
            set
            {
                if (value == _canTrim)
                {
                    return;
                }

                _canTrim = value;
                OnPropertyChanged(() => CanTrim);
            }
        }

        /// <summary>
        /// Raises changes for CanTrim and HasTextEffect rather than for itself, since the CanTrim
        /// getter depends on this flag.
        /// </summary>
        public bool IsUserImport
        {
            get => _isUserImport;
            set
            {
                if (value == _isUserImport)
                {
                    return;
                }

                _isUserImport = value;
                OnPropertyChanged(() => CanTrim);
                OnPropertyChanged(() => HasTextEffect);
            }
        }

        /// <summary>
        /// Stored as a frame count in text. The getter parses it and formats it through
        /// ConvertToString, so a null or non-numeric value throws when read.
        /// </summary>
        public string Time
        {
            get
            {
                return ConvertToString(double.Parse(this._time));
            }
            set
            {
                if (value == this._time)
                {
                    return;
                }

                this._time = value;
                OnPropertyChanged(() => Time);
            }
        }

        /// <summary>
        /// Turns a frame count into a short duration with one decimal, in the largest unit that
        /// reaches 1. With FramesPerSecond at 25, for example, 4500 frames are 180 s and give "3m",
        /// while 90 frames are 3.6 s and give "3.6s".
        /// </summary>
        public string ConvertToString(double time)
        {
            var oTimeSpan = TimeSpan.FromSeconds(time / MovieMaker.Bll.Services.PlayManager.FramesPerSecond);

            if (oTimeSpan.TotalHours >= 1)
            {
                var res = Math.Round(oTimeSpan.TotalHours, 1);
                return $"{res}h";

            }
            if (oTimeSpan.TotalMinutes >= 1)
            {
                return $"{Math.Round(oTimeSpan.TotalMinutes, 1)}m";
            }

            return $"{Math.Round(oTimeSpan.TotalSeconds, 1)}s";
        }







        /// <summary>
        /// Relative folder for background snapshots. The full constructor prefixes it with
        /// BoxModel.Html, and the snapshot paths then prepend PathUtils.CachePath, giving CachePath
        /// + Html + \3dphoto\pic\.
        /// </summary>
        private string Bg3dPath = @"\3dphoto\pic\";

        public bool CanEditText
        {
            get => _canEditText;
            set
            {
                if (value == _canEditText)
                {
                    return;
                }

                _canEditText = value;
                OnPropertyChanged(() => CanEditText);
            }
        }

        #endregion
        #region Private Data
        /// <summary>
        /// Kept so that StartConsumer can wait for a stop that is still pending.
        /// </summary>
        Task stopConsumerTask;
        Task startConsumerTask;
        #endregion
        #region Constructor

        /// <summary>
        /// Copies the node's flags into the view-model. Text editing is allowed only when the node
        /// has Html and also permits it. CanTrim starts from CanReplace, but its getter also needs
        /// IsUserImport.
        /// </summary>
        public ClipViewModel(ClipNode model, ILog in_logger
            , IThumb in_thumbService
            , IUserOperateData in_userOperateData
            , IDialogService in_dialogService
            , IFileOpration in_fileOpration
            , IPCContainer in_ipcContainer) : this(in_logger, in_thumbService, in_userOperateData, in_dialogService, in_fileOpration, in_ipcContainer)
        {
            BoxModel = model;
            HasTextEffect = !string.IsNullOrEmpty(BoxModel.Html);
            Index = BoxModel.Index;
            ID = BoxModel.ID;
            NullFile = model.NullFile;
            CanReplace = BoxModel.CanReplace;
            CanTrim = BoxModel.CanReplace;
            Time = BoxModel.Time;
            CanEditText = HasTextEffect && model.CanEditText;
            // Prefixing here once makes every later snapshot path relative to the template's Html
            // folder.
            Bg3dPath = BoxModel.Html + Bg3dPath;
        }

        /// <summary>
        /// Stores the services, targets the template port for IPC and wires the three commands.
        /// Opacity starts at 1, so an unchecked slot is fully opaque.
        /// </summary>
        protected ClipViewModel(ILog in_logger
            , IThumb in_thumbService
            , IUserOperateData in_userOperateData
            , IDialogService in_dialogService
            , IFileOpration in_fileOpration
            , IPCContainer in_ipcContainer)
        {
            m_logger = in_logger;
            m_thumbService = in_thumbService;
            m_userOperateData = in_userOperateData;
            m_dialogService = in_dialogService;
            m_fileOpration = in_fileOpration;
            m_ipcContainer = in_ipcContainer;
            // Alter and consumer commands go to this port; snapshots are sent to EPort.PlayManager
            // instead.
            m_ePort = EPort.Template;
            Opacity = 1;
            ImportCmd = new CommandBase(CmdImport);
            EditTextCmd = new CommandBase(CmdEditText);
            TrimCmd = new CommandBase(CmdTrim);
        }

        #endregion
        /// <summary>
        /// Photo-album import. It finds the sub-clip of TplEditVm.AddMultContent whose ID matches
        /// TpContentInfo and rewrites its source, type, service and profile size from the picked
        /// material. It returns silently when no sub-clip matches.
        /// </summary>
        private void CmdImportAdpter(MaterialModel item)
        {

            // Pictures map to type image with the freeimage service; every other category is
            // treated as video with avformat.
            var subCliptype = item.Category == MediaType.Pictures ? "image" : "video";
            var mltservice = item.Category == MediaType.Pictures ? "freeimage" : "avformat";
            var sel = TplEditVm.AddMultContent.SubClips.FirstOrDefault(a => a.ID == TpContentInfo.ID);
            if (sel == null)
            {
                return;
            }
            sel.RawModel = item;
            sel.Resource = item.PreviewPath;
            sel.Type = subCliptype;
            sel.MltService = mltservice;
            sel.Profile.Width = item.Width;
            sel.Profile.Height = item.Height;

            var alter = new AlterMultiClipContent(TplEditVm.AddMultContent, 0, new List<AddMultClipContent.SubClip>() { sel });

            // The matching ImportVideos entry takes the sub-clip's values here, before the command
            // is sent to the service.
            TplEditVm.ImportVideos.Update(s => s.ID == ContentInfo.ID, (AddClipContent s, AddClipContent upVal) =>
            {
                s.In = upVal.In;
                s.Out = upVal.Out;
                s.Index = upVal.Index;
                s.MltService = upVal.MltService;
                s.Resource = upVal.Resource;
                s.Title = upVal.Title;
                s.Type = upVal.Type;
                s.TrackID = upVal.TrackID;
                s.RawModel = upVal.RawModel;
            }, sel);

            var commandModel = m_ipcContainer.BuildCommand(MovieCommand.ALTERTPLMULTICLIP, alter);
            m_logger.Log(LogType.Debug, "start execute 3d template clip import command");
            // Waits up to 60000 ms. Only a reply that ToBoolean reads as true counts as success.
            var result = m_ipcContainer.Send(m_ePort, commandModel,60000).ToBoolean();
            m_logger.Log(LogType.Debug, $"execute 3d template clip import command {result}.{commandModel}");
            if (!result)
            {
                m_logger.Log(LogType.Fatal, "json return false,json info:" + commandModel);
                m_dialogService.ShowMessageDialog(new DialogOptions()
                {
                    DialogTitle = "Error",
                    Buttons = ButtonType.OK,
                    DialogMessage = "Failed to import material.",
                });
                return;
            }
            // On success the thumbnail refreshes, the slot is marked as user material and the
            // background snapshot starts in the background with StartPosition 2.
            SetImg(ContentInfo);
            IsUserImport = true;
            System.GC.Collect();
            CutBgImg(TpContentInfo.ID, item.PreviewPath, subCliptype, 2);
            AfterHandler?.Invoke(this, "");
        }

        /// <summary>
        /// 替换时切图
        /// </summary>
        public void CutBgImg()
        {
            // Uses the current clip's material as the source and picks image or video from its
            // category, as CmdImportAdpter does.
            var subCliptype = this.ContentInfo.RawModel.Category == MediaType.Pictures ? "image" : "video";
            CutBgImg(TpContentInfo.ID, this.ContentInfo.RawModel.PreviewPath, subCliptype, 2);
        }
        /// <summary>
        /// 导入文件时直接切图
        /// </summary>
        public void CutBgImg(string clipId, string sourceFileAddress, string subCliptype, int StartPosition = 2)
        {
            // Runs off the calling thread. The slot's image snapshot is taken first, then the
            // background render. Edit and replace stay disabled until both finish, and replace
            // then gets back the state it had.
            bool canReplace = this.CanReplace;
            // The first task writes the slot's own snapshot and hands the file name and start
            // position to the continuation through the Tuple; the continuation then renders the
            // background. An empty name means the slot can't edit text, and nothing is written.
            Task.Factory.StartNew<Tuple<string, int>>(() =>
            {
                var xmlFileName = "";
                // startPosition stays 0, so the background render always uses position 0.
                // StartPosition only applies to the video source snapshot.
                var startPosition = 0;
                // Only text-editable slots get images. For Index 2 the name is "3", which gives
                // 3.png here and bg_3.png in the continuation.
                if (this.CanEditText)
                {
                    xmlFileName = (this.Index + 1).ToString();
                }
                if (xmlFileName != "")
                {
                    this.CanEditText = false;
                    this.CanReplace = false;
                    // Images are cropped locally by CaptureImage. The 10 by 10 size is passed in,
                    // but CaptureImage recomputes width and height from the source.
                    if (subCliptype != "video")
                    {
                        CaptureImage(sourceFileAddress, 0, 0, Path.Combine(PathUtils.CachePath + Bg3dPath, xmlFileName + ".png"), 10, 10);
                    }
                    else
                    {
                        // Videos are snapped by the play-manager process at StartPosition. Plain
                        // concatenation gives the same path as Path.Combine because Bg3dPath ends
                        // in a backslash.
                        var snapCommand = new SnapPicContent
                        {
                            FileName = sourceFileAddress,
                            OutFile = PathUtils.CachePath + Bg3dPath + xmlFileName + ".png",
                            Position = StartPosition,
                            Profile = "hdv_720_25p"
                        };

                        var cm = m_ipcContainer.BuildCommand(MovieCommand.SNAPPIC, snapCommand, true);

                        m_ipcContainer.Send(EPort.PlayManager, cm,60000);
                    }
                }
                return new Tuple<string, int>(xmlFileName, startPosition);
            }).ContinueWith(t =>
            {
                // A failed snapshot is logged, and the slot gets edit and replace back.
                if (t.IsFaulted)
                {
                    m_logger.Log(LogType.Error, t.Exception.Message, t.Exception);
                    this.CanEditText = true;
                    this.CanReplace = canReplace;
                }
                else
                {
                    var xmlFileName = t.Result.Item1;
                    var startPosition = t.Result.Item2;
                    if (xmlFileName != "")
                    {
                        // The increment and the STOPCONSUMER send happen under the lock, so the
                        // consumer is told to stop before this background render is sent.
                        lock (lockSnapCount)
                            {
                                snapCount++;
                                var cm = m_ipcContainer.BuildCommand(MovieCommand.STOPCONSUMER, "");
                                m_ipcContainer.Send(m_ePort, cm,60000);
                            }
                        // Renders the template's per-slot XML, 3d_bg_N.xml under CachePath + Html,
                        // into bg_N.png next to the slot image.
                        SnapPicContent command = new SnapPicContent()
                        {
                            FileName = Path.Combine(PathUtils.CachePath + BoxModel.Html, "3d_bg_" + xmlFileName + ".xml"),
                            OutFile = Path.Combine(PathUtils.CachePath + Bg3dPath, "bg_" + xmlFileName + ".png"),
                            Position = startPosition,
                            Profile = "hdv_720_25p"
                        };

                        var cm1 = m_ipcContainer.BuildCommand(MovieCommand.SNAPPIC, command, true);

                        // Sent outside the lock, so renders from several slots can be in flight at
                        // the same time.
                        m_ipcContainer.Send(EPort.PlayManager, cm1,60000);
                        // Only the render that finishes last sends STARTCONSUMER. With two in
                        // flight, the first decrement leaves 1, and the second reaches 0 and
                        // restarts the consumer.
                        lock (lockSnapCount)
                        {
                            snapCount--;
                            if (snapCount == 0)
                            {
                                var cm = m_ipcContainer.BuildCommand(MovieCommand.STARTCONSUMER, "");
                                m_ipcContainer.Send(m_ePort, cm,60000);
                            }
                        }
                        this.CanEditText = true;
                        this.CanReplace = canReplace;
                    }
                }
            });
        }

        /// <summary>
        /// 加载时切图
        /// </summary>
        public void InitCutBgImg(string clipId, string sourceFileAddress, string subCliptype)
        {
            // Load-time version of CutBgImg. It writes the same slot and background snapshots, but
            // on the calling thread, with no snapCount and no consumer stop or start. The video
            // snap always uses position 2.
            var xmlFileName = "";
            var startPosition = 0;
            bool canReplace = this.CanReplace;
            if (this.CanEditText)
            {
                xmlFileName = (this.Index + 1).ToString();
            }
            if (xmlFileName != "")
            {
                this.CanEditText = false;
                this.CanReplace = false;
                if (subCliptype != "video")
                {
                    // Asks for 1280 by 720, but CaptureImage derives its own size from the source.
                    CaptureImage(sourceFileAddress, 0, 0, Path.Combine(PathUtils.CachePath + Bg3dPath, xmlFileName + ".png"), 1280, 720);
                }
                else
                {
                    var snapCommand = new SnapPicContent
                    {
                        FileName = sourceFileAddress,
                        OutFile = Path.Combine(PathUtils.CachePath + Bg3dPath, xmlFileName + ".png"),
                        Position = 2,
                        Profile = "hdv_720_25p"
                    };

                    var cm = m_ipcContainer.BuildCommand(MovieCommand.SNAPPIC, snapCommand, true);

                    m_ipcContainer.Send(EPort.PlayManager, cm,60000);
                }
            }
            // Uses the same condition as the block above, so a slot without text editing gets no
            // background either.
            if (xmlFileName != "")
            {
                SnapPicContent command = new SnapPicContent()
                {
                    FileName = Path.Combine(PathUtils.CachePath + BoxModel.Html, "3d_bg_" + xmlFileName + ".xml"),
                    OutFile = Path.Combine(PathUtils.CachePath + Bg3dPath, "bg_" + xmlFileName + ".png"),
                    Position = startPosition,
                    Profile = "hdv_720_25p"
                };

                var cm1 = m_ipcContainer.BuildCommand(MovieCommand.SNAPPIC, command, true);

                m_ipcContainer.Send(EPort.PlayManager, cm1,60000);
                this.CanEditText = true;
                this.CanReplace = canReplace;
            }
        }

        /// <summary>
        /// Crops the top-left region of the source to a width-to-height ratio of 1.77 and saves it
        /// as a 24-bit PNG; the width and height passed in are overwritten. The full width is kept
        /// when the source is tall enough, otherwise the full height. For example, 1920x1200 gives
        /// height 1085, while 1920x1000 caps the height at 1000 and gives width 1770.
        /// </summary>
        public void CaptureImage(string fromImagePath, int offsetX, int offsetY, string toImagePath, int width, int height)
        {
            // The using block keeps the source file open only until the crop is saved.
            using (Image iSourceImage = Image.FromFile(fromImagePath))
            {
                width = iSourceImage.Width;
                height = int.Parse((width / 1.77).ToString("0"));
                if (iSourceImage.Height < height)
                {
                    height = iSourceImage.Height;
                    width = int.Parse((height * 1.77).ToString("0"));
                }
                using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
                {
                    using (Graphics gr = Graphics.FromImage(bitmap))
                    {
                        // The source and destination rectangles are the same size at origin 0,0,
                        // so the crop is copied without scaling.
                        gr.DrawImage(iSourceImage, new Rectangle(0, 0, width, height), new Rectangle(0, 0, width, height), GraphicsUnit.Pixel);
                        // Copies through a GDI bitmap handle before saving the PNG; the handle is
                        // deleted afterwards.
                        IntPtr hBitmap = bitmap.GetHbitmap();
                        using (Bitmap tempImage = Bitmap.FromHbitmap(hBitmap))
                        {
                            tempImage.Save(toImagePath, ImageFormat.Png);
                            tempImage.Dispose();
                            gr.Dispose();

                            bitmap.Dispose();
                        }
                        Win32.DeleteObject(hBitmap);
                    }
                }
            }
        }
        /// <summary>
        /// Imports a given path without a file picker. It rejects unreadable files and material
        /// shorter than the slot. Only photo-album templates go on to CmdImportAdpter; other
        /// template types stop after the checks.
        /// </summary>
        public void CmdImportPhotoalbum(string path)
        {
            if (this.PlayManager != null && this.PlayManager.Status == PlayStatus.Play)
            {
                this.PlayManager.Pause();
            }
            Checked = true;
            // Slot length in frames with both ends counted: In 0 and Out 124 give 125.
            var tpTimeLength = int.Parse(TpContentInfo.Out) - int.Parse(TpContentInfo.In) + 1;
            var thumbManager = new ThumbManager(m_logger, PathUtils.ThumbCachePath);
            var files = m_fileOpration.GetModelByFileImport(path, thumbManager);
            if (files == null)
            {
                m_dialogService.ShowMessageDialog(new DialogOptions()
                {
                    DialogTitle = "Error",
                    Buttons = ButtonType.OK,
                    DialogMessage = "Can't import this file. There's a problem with the file format.",
                });
                return;
            }
            // Unlike CmdImport, this length check applies to pictures too.
            if (files.FpsLength < tpTimeLength)
            {
                string tips = string.Format("Slice duration cannot be less than {0} seconds.", tpTimeLength / MovieMaker.Bll.Services.PlayManager.FramesPerSecond);
                this.m_dialogService.ShowMessageDialog(new DialogOptions()
                {
                    DialogTitle = "Error",
                    Buttons = ButtonType.OK,
                    DialogMessage = tips,
                });
                return;
            }
            if (TplEditVm.ProjectModel.TplType == "photoalbum")
            {
                CmdImportAdpter(files);
            }
        }
        /// <summary>
        /// Bound to ImportCmd. It pauses playback, selects the slot, lets the user pick one file
        /// and replaces the slot's material with it. Picking no file or several files ends the
        /// command silently.
        /// </summary>
        private void CmdImport(object obj)
        {
            if (this.PlayManager != null && this.PlayManager.Status == PlayStatus.Play)
            {
                this.PlayManager.Pause();
            }
            Checked = true;
            var tpTimeLength = int.Parse(TpContentInfo.Out) - int.Parse(TpContentInfo.In) + 1;
            var multiFiles = new List<string>();
            if (TplEditVm.ProjectModel.TplType == "photoalbum")
            {
                multiFiles = m_fileOpration.GetFilesWithoutAudioAndGifAndTif(false);
            }
            else
            {
                multiFiles = m_fileOpration.GetFilesWithoutAudioAndGif(false);
            }
            if (multiFiles == null || multiFiles.Count != 1)
            {
                return;
            }
            ThumbManager thumbManager = new ThumbManager(m_logger, PathUtils.ThumbCachePath);
            var filePath = multiFiles.First();
            string extension = Path.GetExtension(filePath);
            // Still images other than GIF are replaced by the path GetThumbTem returns from the
            // UserImgs cache. An empty result keeps the original file.
            if (m_fileOpration.ImageTypeList.Contains(extension, StringComparer.OrdinalIgnoreCase) && extension.ToLower() != ".gif")
            {
                ThumbManager thumbmanager = new ThumbManager("UserImgs");
                string thumbpath = thumbmanager.GetThumbTem(filePath, ImageFormat.Png);
                if (thumbpath != "")
                {
                    filePath = thumbpath;
                }
            }
            m_logger.Log(LogType.Debug, "start load template clip file");
            var files = m_fileOpration.GetModelByFileImport(filePath, thumbManager);
            m_logger.Log(LogType.Debug, "load template clip file complete " + (files != null ? "success" : "fail"));
            if (files == null)
            {
                m_dialogService.ShowMessageDialog(new DialogOptions()
                {
                    DialogTitle = "Error",
                    Buttons = ButtonType.OK,
                    DialogMessage = "Can't import this file. There's a problem with the file format.",
                });
                return;
            }
            // Still images other than GIF skip the length check; everything else must be at least
            // as long as the slot.
            if (!m_fileOpration.ImageTypeList.Contains(extension, StringComparer.OrdinalIgnoreCase) || extension.ToLower() == ".gif")
            {
                if (files.FpsLength < tpTimeLength)
                {
                    string tips = string.Format("Slice duration cannot be less than {0} seconds.", tpTimeLength / MovieMaker.Bll.Services.PlayManager.FramesPerSecond);
                    this.m_dialogService.ShowMessageDialog(new DialogOptions()
                    {
                        DialogTitle = "Error",
                        Buttons = ButtonType.OK,
                        DialogMessage = tips,
                    });
                    return;
                }
            }

            // Photo albums go through the multi-clip path and skip the rest of this method. That
            // path does not set TplEditVm.Changed.
            if (TplEditVm.ProjectModel.TplType == "photoalbum")
            {
                CmdImportAdpter(files);
                CanTrim = files.Category == MediaType.Videos;
                this.m_userOperateData.SourceMateriaOperate(OperateCommand.Import, files.DisplayName, files.FileFormat, files.FileSize.ToString(), files.Width.ToString() + '*' + files.Height.ToString(), files.FpsLength, "Template import material", files);
                return;
            }
            // On this path the service name goes into MltService: pictures get freeimage and
            // everything else avformat.
            var subCliptype = files.Category == MediaType.Pictures ? "freeimage" : "avformat";
            // The new clip runs from 0 to Out - In of the template slot, so it keeps the slot's
            // length: In 50 and Out 174 give 0 to 124. TpContentInfo must be an AddClipContent for
            // the casts below to yield values.
            var model = new AlertClip
            {
                ID = TpContentInfo.ID,
                In = "0",
                Out = (int.Parse(TpContentInfo.Out) - int.Parse(TpContentInfo.In)).ToString(),
                Index = Index,
                MltService = subCliptype,
                Resource = files.PreviewPath,
                Title = files.DisplayName,
                Type = (TpContentInfo as AddClipContent).Type,
                TrackID = TpContentInfo.TrackID,
                BeginTime = (TpContentInfo as AddClipContent).BeginTime,
                EndTime = (TpContentInfo as AddClipContent).EndTime,
                RawModel = files,
                IndexOld = Index
            };
            m_logger.Log(LogType.Debug, "start execute clip import command");

            var commandModel = m_ipcContainer.BuildCommand(MovieCommand.ALTERCLIP, model);

            // Same 60000 ms wait as the album path; only a true reply continues.
            var result = m_ipcContainer.Send(m_ePort, commandModel,60000).ToBoolean();
            m_logger.Log(LogType.Debug, $"execute clip import command {result}.{commandModel}");
            if (!result)
            {
                m_dialogService.ShowMessageDialog(new DialogOptions()
                {
                    DialogTitle = "Error",
                    Buttons = ButtonType.OK,
                    DialogMessage = "Modify slice failed.",
                });
                return;
            }
            // The local list takes the new values only once the service has accepted them.
            TplEditVm.ImportVideos.Update(source => source.ID == ContentInfo.ID, (source, upVal) =>
            {
                source.In = upVal.In;
                source.Out = upVal.Out;
                source.Index = upVal.Index;
                source.MltService = upVal.MltService;
                source.Resource = upVal.Resource;
                source.Title = upVal.Title;
                source.Type = upVal.Type;
                source.TrackID = upVal.TrackID;
                source.RawModel = upVal.RawModel;
            }, model);
            // CanTrim is enabled only for video material, and it reads true only after
            // IsUserImport is set two lines below.
            CanTrim = files.Category == MediaType.Videos;
            SetImg(ContentInfo);
            IsUserImport = true;
            System.GC.Collect();
            this.m_userOperateData.SourceMateriaOperate(OperateCommand.Import, files.DisplayName, files.FileFormat, files.FileSize.ToString(), files.Width.ToString() + '*' + files.Height.ToString(), files.FpsLength, "Template import material", files);
            AfterHandler?.Invoke(this, "");
            // The project is marked edited last, after the usage record and AfterHandler.
            TplEditVm.Changed = true;
        }

        /// <summary>
        /// Runs in the background: it pauses playback and sends STOPCONSUMER on a worker thread,
        /// and keeps the task so StartConsumer can wait for it.
        /// </summary>
        private void StopConsumer()
        {
            stopConsumerTask = Task.Factory.StartNew(() =>
            {
                if (PlayManager?.Status == PlayStatus.Play)
                {
                    PlayManager.Pause();
                }
                m_logger.Log(LogType.Debug, "start stop template service consumer.");
                var cm = m_ipcContainer.BuildCommand(MovieCommand.STOPCONSUMER, "");
                var result = m_ipcContainer.Send(m_ePort, cm,60000);
                m_logger.Log(LogType.Debug, "stop template service consumer " + result + ".");
            });
        }

        /// <summary>
        /// Waits for any pending stop before sending STARTCONSUMER, so the start can't reach the
        /// service ahead of the stop.
        /// </summary>
        private void StartConsumer()
        {
            startConsumerTask = Task.Factory.StartNew(() =>
            {
                if (stopConsumerTask != null && !stopConsumerTask.IsCompleted)
                {
                    stopConsumerTask.Wait();
                }
                var cm = m_ipcContainer.BuildCommand(MovieCommand.STARTCONSUMER, "");
                m_ipcContainer.Send(m_ePort, cm,60000);
            });
        }

        /// <summary>
        /// Stops the consumer, shows a modal text editor and restarts the consumer in finally, so
        /// it restarts even when the dialog throws. Photo albums use TPPhotoTextWindow; other
        /// templates use TpTextTrimWindow constructed with 1.
        /// </summary>
        private void CmdEditText(object obj)
        {
            m_logger.Log(LogType.Debug, "start click text edit");
            StopConsumer();
            try
            {
                Checked = true;
                TPPhotoTextWindow textWindow = null;
                bool? result = null;
                if (TplEditVm.ProjectModel.TplType == "photoalbum")
                {
                    textWindow = new TPPhotoTextWindow(new TpPhotoTextEditVM(this, m_logger));
                    result = textWindow.ShowDialog();
                }
                else
                {
                    TpTextTrimWindow textWin = new TpTextTrimWindow(1, this);

                    result = textWin.ShowDialog();
                }
                // textWindow is set only for photo albums, and the TplType test comes first to
                // guard this read. An isUpdateText of 1 reports through AfterHandler with "1" and
                // leaves Changed unset.
                if (TplEditVm.ProjectModel.TplType == "photoalbum" && textWindow.isUpdateText == 1)
                {
                    AfterHandler?.Invoke(this, "1");
                    return;
                }
                if (result == true)
                {
                    AfterHandler?.Invoke(this, "");
                    TplEditVm.Changed = true;
                }
            }
            catch (Exception ex)
            {
                m_logger.Log(LogType.Error, ex.StackTrace, ex);
            }
            finally
            {
                StartConsumer();
            }
            m_logger.Log(LogType.Debug, "click text edit end");
        }
        /// <summary>
        /// Follows the same stop, dialog, start pattern as CmdEditText, with TpTextTrimWindow
        /// constructed with 0. Only an explicit true DialogResult notifies AfterHandler and marks
        /// the project changed.
        /// </summary>
        private void CmdTrim(object obj)
        {
            m_logger.Log(LogType.Debug, "start click trim edit");
            Checked = true;
            StopConsumer();
            try
            {
                TpTextTrimWindow textWin = new TpTextTrimWindow(0, this);
                textWin.ShowDialog();
                if (textWin.DialogResult.HasValue)
                {
                    if (textWin.DialogResult.Value)
                    {
                        AfterHandler?.Invoke(this, "");
                        TplEditVm.Changed = true;
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.Log(LogType.Error, "template trim window exception", ex);
            }
            finally
            {
                StartConsumer();
            }
            m_logger.Log(LogType.Debug, "click trim edit end");
        }

        /// <summary>
        /// Must run after ContentInfo has been set, since it reads ContentInfo.RawModel.Category.
        /// CanTrim then reads true only for video material that was also user-imported.
        /// </summary>
        public void SetTpEditVm(TemplateEditViewModel tpEditVm)
        {
            TplEditVm = tpEditVm;
            CanTrim = ContentInfo.RawModel.Category == MediaType.Videos;
        }

        #region Private Fields
        private ILog m_logger;
        private IThumb m_thumbService;
        private IUserOperateData m_userOperateData;
        private IDialogService m_dialogService;
        private IFileOpration m_fileOpration;
        private IPCContainer m_ipcContainer;
        EPort m_ePort;
        #endregion

        #region property define
        private bool _hasTextEffect;
        private AddClipContent _contentInfo;
        private ContentBase _tpContentInfo;
        private int _index;
        private object _imgSource;
        private bool _checked;
        private bool _canReplace;
        private bool _canTrim;
        private bool _canEditText;
        private string _time;
        private bool _isUserImport;
        private double _opacity;
        private List<string> _texts;
        #endregion

        /// <summary>
        /// Clears the delegates and references this object holds, including the owner's callbacks
        /// and the editor view-model.
        /// </summary>
        public override void Dispose()
        {
            AfterHandler = null;
            BoxModel = null;
            CheckedChanged = null;
            ContentInfo = null;
            DropCompleted = null;
            EditTextHandler = null;
            ImgSource = null;
            PlayManager = null;
            TpContentInfo = null;
            TplEditVm = null;
        }
    }
}
