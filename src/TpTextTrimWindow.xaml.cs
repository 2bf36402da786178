/*
 * Edits one template clip in one of two modes: picking a fixed-length frame range from the source
 * (trim, index 0) or editing the clip's text effect over a still background (text, index 1). The
 * clip constructor builds a batch of timeline actions (clear, add track, add clip, add filters)
 * and sends it to the engine on a background task. The Loaded handler waits on that task and
 * replays the preview only if the batch succeeded. StartPosition and EndPosition are static state
 * written by track building, block dragging and Adapter, and read by OK when it saves the range.
 * Every frame-to-pixel conversion goes through OneFrameLen, which is derived from the thumbnail
 * canvas width and a frame count.
 */
using MovieMaker.Bll.Interfaces;
using MovieMaker.Bll.Services;
using MovieMaker.Communication;
using MovieMaker.Communication.ITF;
using MovieMaker.Common.Base;
using MovieMaker.Common.Utls;
using MovieMaker.DependencyInjection;
using MovieMaker.Infrastructure.Interfaces;
using MovieMaker.Models;
using MovieMaker.Models.Interfaces;
using MovieMaker.Models.JsonModels;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Models.Model.EnumType;
using MovieMaker.PropertyEditModule.Components.FontPropertyEdit;
using MovieMaker.TemplateModule.Utls;
using MovieMaker.TemplateModule.ViewModels;
using MovieMaker.UICommon.Dialog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MovieMaker.Controls;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MovieMaker.TemplateModule
{
    public partial class TpTextTrimWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// First and last frame of the chosen range, both inclusive. Because they are static, every
        /// instance of the window shares them. The parameterless constructor resets StartPosition
        /// to 0, and the clip constructor derives EndPosition as StartPosition + BlockFrames - 1.
        /// </summary>
        static int EndPosition = 0;
        static int StartPosition = 0;

        /// <summary>
        /// listbox选择项
        /// </summary>
        private int _selectedIndex = -1;

        /// <summary>
        /// Volume changes and seeks are not applied directly from UI events. They are passed to
        /// these queues, which call VolumChangedHandler and SeekHandler. The volume handler
        /// therefore marshals its button updates back through the Dispatcher.
        /// </summary>
        private EventQueue m_volumSetEventQueue;
        private EventQueue m_seekEventQueue;

        /// <summary>
        /// 移动块缩略图的宽度
        /// </summary>
        private int _blockFrames;

        /// <summary>
        /// 每帧的长度
        /// </summary>
        private double _oneFrameLen;

        private int _dragThumbWidth;
        private double _sliderThumbWidth;
        private int m_playHandle;

        /// <summary>
        /// Extra width added to borderStart and borderEnd every time they are sized, after
        /// clamping. It makes the shaded borders extend under the edges of the selection block.
        /// </summary>
        private readonly int thumbColorWidth = 10;

        private double _sliderWidth;

        /// <summary>
        /// Player bound to playPanel's window handle. It is created in the parameterless
        /// constructor, so it is non-null for the whole life of the window unless construction
        /// throws.
        /// </summary>
        public IPlay PlayManager { get; private set; }
        /// <summary>
        /// Filter actions sent to the engine by InitTrack. The text filter stored here is rebased
        /// to start at "0", so its In and Out are relative to the clip and are not source frames.
        /// UpdateTxtFilter finds it here by ID.
        /// </summary>
        public List<AddFilterContent> FilterInfo { get; private set; } = new List<AddFilterContent>();

        /// <summary>
        /// 0:trim标签，1：文本编辑标签
        /// </summary>
        public int SelectedIndex
        {
            get { return _selectedIndex; }
            private set
            {
                // Only the field update depends on a change. The visibility switch below always
                // runs, so assigning the same index again still reapplies the panels.
                if (value != _selectedIndex)
                {
                    _selectedIndex = value;
                }

                // Index 0 shows the trim grid. Any other value shows the text grid and also hides
                // the step buttons and all volume controls.
                if (value == 0)
                {
                    gridTrim.Visibility = Visibility.Visible;
                    gridText.Visibility = Visibility.Collapsed;
                    lblTab.Content = "Trim";
                }
                else
                {
                    gridTrim.Visibility = Visibility.Collapsed;
                    gridText.Visibility = Visibility.Visible;
                    btnPlayBack.Visibility = Visibility.Collapsed;
                    btnPlayNext.Visibility = Visibility.Collapsed;
                    gridVolumSet.Visibility = Visibility.Collapsed;
                    sliderVolum.Visibility = Visibility.Collapsed;
                    lblVolumValue.Visibility = Visibility.Collapsed;
                }
            }
        }


        public ClipViewModel ClipVm { get; private set; }

        public int DragThumbWidth
        {
            get { return _dragThumbWidth; }
            set
            {
                if (value == _dragThumbWidth)
                {
                    return;
                }

                _dragThumbWidth = value;
                OnPropertyChanged("DragThumbWidth");
            }
        }

        public double SliderThumbWidth
        {
            get { return _sliderThumbWidth; }
            set
            {
                // The value is clamped to the canvas width. Before layout ActualWidth is 0, so the
                // 250 assigned in the constructor is stored as 0. The usable width arrives later
                // through OneFrameLen * BlockFrames.
                if (_sliderThumbWidth == value)
                {
                    return;
                }

                double v = value;
                if (v > canvasImg.ActualWidth)
                {
                    v = canvasImg.ActualWidth;
                }
                _sliderThumbWidth = v;
                OnPropertyChanged("SliderThumbWidth");
            }
        }

        public double OneFrameLen
        {
            get { return _oneFrameLen; }
            set
            {
                if (value == _oneFrameLen)
                {
                    return;
                }

                // Changing the pixel-per-frame scale always resizes the selection block. For
                // example, a 1200 px canvas over 300 frames gives 4 px per frame, and with
                // BlockFrames 50 the block becomes 200 px wide.
                _oneFrameLen = value;
                SliderThumbWidth = _oneFrameLen * BlockFrames;
            }
        }

        public int BlockFrames
        {
            get { return _blockFrames; }
            set
            {
                if (_blockFrames == value)
                {
                    return;
                }
                _blockFrames = value;
                // Without a player, only the frame count is stored and the widths are left alone.
                // The divisor here is TotalFrameNo + 1, while the size and load handlers use
                // RawModel.FpsLength. For example, TotalFrameNo 299 on a 1200 px canvas gives 4 px
                // per frame.
                if (PlayManager != null)
                {
                    int totalFrameNo = PlayManager.TotalFrameNo + 1;
                    double canvasActualWidth = canvasImg.ActualWidth;
                    OneFrameLen = canvasActualWidth / totalFrameNo;
                    SliderThumbWidth = OneFrameLen * _blockFrames;
                }
            }
        }

        public PlayInfoViewModel PlayInfoVM { get; set; }

        public double SliderWidth
        {
            get { return _sliderWidth; }
            set
            {
                if (value != _sliderWidth)
                {
                    // Width of the playhead marker. SliderALeft is its left edge and is always
                    // offset by half this width, so the marker's centre sits on the frame
                    // position.
                    _sliderWidth = value;
                    OnPropertyChanged("SliderWidth");
                }
            }
        }

        private double _sliderALeft;
        /// <summary>
        /// Left edge of the playhead marker in canvas pixels. It is frame * OneFrameLen -
        /// SliderWidth / 2. For example, frame 25 at 4 px per frame gives 95.
        /// </summary>
        public double SliderALeft
        {
            get { return _sliderALeft; }
            set
            {
                if (value != _sliderALeft)
                {
                    _sliderALeft = value;
                    OnPropertyChanged("SliderALeft");
                }
            }
        }

        /// <summary>
        /// Background image path used in text mode. GetHtmlBgImage and the background task write
        /// it, and the Closed handler deletes the file.
        /// </summary>
        private string bgmPath = string.Empty;
        readonly int PicWidth = 120;
        /// <summary>
        /// StartPosition recorded when the text tab was last shown, with -1 meaning never. When it
        /// matches and the background file already exists, the background images are not
        /// regenerated.
        /// </summary>
        private int m_lastBgImgPosition = -1;

        /// <summary>
        /// HTML file the text items are loaded from and saved back to. LoadHtml sets it from the
        /// first text effect's ID.
        /// </summary>
        private string editHTMLPath = string.Empty;

        /// <summary>
        /// Text-type effects collected by InitTrack. Every text-editing path uses only the first
        /// one.
        /// </summary>
        private List<AddFilterContent> m_txtFilter = new List<AddFilterContent>();

        public TpTextTrimWindow()
        {
            this.InitializeComponent();

            // The owner is the single active window, or null when none is active. SingleOrDefault
            // throws if more than one window reports itself active.
            Owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(w => w.IsActive);
            // The window is its own DataContext, so bindings resolve against properties such as
            // SliderThumbWidth and SliderALeft, which raise PropertyChanged.
            this.DataContext = this;

            // The port, logger and IPC container must be resolved before the PlayManager below,
            // because its constructor receives them.
            m_ePort = EPort.Material;
            m_logger = Application.Current.GetService<ILog>();
            m_userOperateData = Application.Current.GetService<IUserOperateData>();
            m_dialogService = Application.Current.GetService<IDialogService>();
            m_fileOpration = Application.Current.GetService<IFileOpration>();
            m_ipcContainer = Application.Current.GetService<IPCContainer>();

            DragThumbWidth = 13;
            SliderThumbWidth = 250;

            StartPosition = 0;

            // A 10 px marker starts at -5, which puts its centre exactly on frame 0.
            SliderWidth = 10;
            SliderALeft = -SliderWidth / 2;

            FilterInfo = new List<AddFilterContent>();
            // The player renders into playPanel through its window handle. Its initial size comes
            // from playPanel's Width and Height, not ActualWidth.
            m_playHandle = (int)playPanel.Handle;
            PlayManager = new PlayManager(m_ePort, m_ipcContainer, m_logger, m_playHandle, playPanel.Width, playPanel.Height, "atsc_450p_25");
            PlayManager.OnPlayStatusChanged += PlayManager_OnPlayStatusChanged;
            PlayInfoVM = new PlayInfoViewModel(PlayManager);
            // Progress callbacks are run through Dispatcher.Invoke because they update a bound
            // property from the player's notification.
            PlayInfoVM.ProgressChanged = progressValue =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    // Stop, frame 0 or a window not yet loaded all snap the playhead to frame 0
                    // instead of using OneFrameLen, which may still be 0 before layout.
                    if (PlayManager.Status == PlayStatus.Stop || progressValue == 0 || !this.IsLoaded)
                    {
                        SliderALeft = -SliderWidth / 2;
                        return;
                    }

                    // While the user is dragging the marker, progress reports do not move it, so
                    // the marker does not jump back under the mouse. For example, progress 25 at 4
                    // px per frame gives 100 - 5 = 95.
                    if (!sliderA.IsDragging)
                    {
                        SliderALeft = progressValue * _oneFrameLen - SliderWidth / 2;
                    }
                });
            };

            // On close, playback stops, the engine's multi-timeline is cleared and the background
            // image is deleted.
            this.Closed += TpTextTrimWindow_Closed;
            Loaded += TpTextTrimWindow_Loaded;

            // Each queue wraps the handler that finally calls the player. The marker drag and the
            // seek handler both end in PlayManager.Seek.
            m_sliderADragEventQueue = new EventQueue(SliderADragHandler,30);
            m_volumSetEventQueue = new EventQueue(VolumChangedHandler, 20);
            m_seekEventQueue = new EventQueue(SeekHandler, 50);
        }

        /// <summary>
        /// Runs after the parameterless constructor, so the player and services already exist. Any
        /// exception here, including int.Parse on a malformed In or Out, is logged and leaves the
        /// window only partly set up.
        /// </summary>
        public TpTextTrimWindow(int selectedIndex, ClipViewModel clipVm) : this()
        {
            try
            {
                ClipVm = clipVm;

                // The range is inclusive, hence the + 1. For example, In "10" and Out "59" give 50
                // frames, and EndPosition becomes 0 + 50 - 1 = 49.
                BlockFrames = int.Parse(clipVm.TpContentInfo.Out) - int.Parse(clipVm.TpContentInfo.In) + 1;
                EndPosition = StartPosition + BlockFrames - 1;

                // SelectedIndex must be set before InitTrack, which reads it to choose the clip
                // range and the mode.
                SelectedIndex = selectedIndex;

                //获取背景图片数据

                if (selectedIndex == 1)
                {
                    // The background frame is extracted off the UI thread. GetBackgroundImage
                    // returns an empty string when the clip has no text effect or the cached image
                    // is still valid, and File.Exists then fails, so the current background is
                    // kept.
                    Task.Factory.StartNew(() =>
                    {
                        return GetBackgroundImage();
                    }).ContinueWith(t =>
                    {
                        // Only an existing file is handed to the canvas, and that assignment is
                        // posted to the UI thread with BeginInvoke.
                        if (t.IsCompleted && System.IO.File.Exists(t.Result))
                        {
                            bgmPath = t.Result;
                            Dispatcher.BeginInvoke(new Action(() =>
                           {
                               diagramCanvas.SetBackgroundImg(bgmPath);
                           }));
                        }
                    });
                }

                // InitTrack returns null after it has already shown an error and closed the
                // window, which happens when the clip has no template editor. In that case nothing
                // is sent and no mode wiring happens.
                var actions = InitTrack();
                if (actions != null && actions.Count > 0)
                {
                    // The whole batch goes out in one call with a 60-second timeout. The Loaded
                    // handler blocks its worker on this task and replays only when it returns
                    // true. On failure, an error dialog is shown on the UI thread and the window
                    // closes.
                    initTrackTask = Task.Factory.StartNew(() =>
                    {
                        var command = m_ipcContainer.BuildMultActionCommand(actions, false);
                        string sResult = m_ipcContainer.Send(m_ePort, command, 1000 * 60);
                        bool bResult = sResult.ToBoolean();
                        if (!bResult)
                        {
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                m_dialogService.ShowMessageDialog(new DialogOptions()
                                {
                                    DialogTitle = "Error",
                                    Buttons = ButtonType.OK,
                                    DialogMessage = "Failed to clear project."
                                });
                                this.Close();
                            }));
                        }
                        return bResult;
                    });

                    // Only trim mode follows canvas resizes, which rescale frames to pixels and
                    // rebuild the thumbnail strip.
                    if (selectedIndex == 0)
                    {
                        this.canvasImg.SizeChanged += CanvasImg_SizeChanged;
                    }

                    if (selectedIndex == 1)
                    {
                        // Text mode wiring: a canvas selection or a font-manager selection fills
                        // txt_Edit. Edits in txt_Edit flow back to the font manager only while it
                        // has focus, because the focus handlers attach and detach TextChanged.
                        fontEditManagement = new FontEditManagement(m_logger);
                        this.diagramCanvas.SelectionChanged += DiagramCanvas_SelectionChanged;
                        this.fontEditManagement.TextSelectionChanged += FontEditManagement_TextSelectionChanged;

                        this.txt_Edit.GotFocus += Txt_Edit_GotFocus;
                        this.txt_Edit.LostFocus += Txt_Edit_LostFocus;

                        // Canvas bounds are set before the HTML items are loaded into it.
                        SetBound();
                        LoadHtml();
                    }
                }

            }
            catch (Exception ex)
            {
                m_logger.Log(LogType.Error, ex.Message, ex);
            }
        }

        /// <summary>
        /// Logs when the window content is first rendered, with millisecond resolution.
        /// </summary>
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            System.Console.WriteLine(">>>>text trim content render time " + DateTime.Now.ToString("HH:mm:ss.fff"));
        }
        #region 字幕编辑部分

        private FontEditManagement fontEditManagement;

        /// <summary>
        /// TextChanged is detached around the assignment, so replacing the text programmatically is
        /// not replayed into the font manager as a user edit.
        /// </summary>
        private void FontEditManagement_TextSelectionChanged(object sender, EventArgs e)
        {
            this.txt_Edit.TextChanged -= Txt_Edit_TextChanged;
            this.txt_Edit.Text = this.fontEditManagement.SelectItem?.TextContent;
            this.txt_Edit.TextChanged += this.Txt_Edit_TextChanged;
        }

        /// <summary>
        /// Once the box loses focus, no text or selection changes are forwarded, so programmatic
        /// updates leave the font items alone.
        /// </summary>
        private void Txt_Edit_LostFocus(object sender, RoutedEventArgs e)
        {
            this.txt_Edit.SelectionChanged -= this.Txt_Edit_SelectionChanged;
            this.txt_Edit.TextChanged -= this.Txt_Edit_TextChanged;
        }

        /// <summary>
        /// TextChanged is removed before it is added, because the selection handlers may already
        /// have reattached it. Adding it twice would apply every edit twice.
        /// </summary>
        private void Txt_Edit_GotFocus(object sender, RoutedEventArgs e)
        {
            this.txt_Edit.SelectionChanged += this.Txt_Edit_SelectionChanged;

            this.txt_Edit.TextChanged -= this.Txt_Edit_TextChanged;
            this.txt_Edit.TextChanged += this.Txt_Edit_TextChanged;
        }

        private void Txt_Edit_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // Only the first change in the event is forwarded. When there is no selected item,
                // text is null, the line lookup throws and the exception is logged.
                var change = e.Changes.FirstOrDefault();
                if (change != null)
                {
                    string text = this.fontEditManagement.SelectItem?.TextContent;

                    int line = text.GetLineIndexFromCharacterIndex(change.Offset);
                    int charactorOffset = change.Offset - text.GetCharacterIndexFromLineIndex(line);

                    // Removal is applied before insertion. A replacement such as typing over a
                    // selection therefore reaches the font manager as a delete followed by an add
                    // at the same line and column.
                    if (change.RemovedLength > 0)
                    {
                        int endLine = text.GetLineIndexFromCharacterIndex(change.Offset + change.RemovedLength);
                        int endCharactorOffset = change.Offset + change.RemovedLength - text.GetCharacterIndexFromLineIndex(endLine);

                        this.fontEditManagement.RemoveText(line, charactorOffset, endLine, endCharactorOffset);
                    }
                    if (change.AddedLength > 0)
                    {
                        // The inserted characters are read from txt_Edit, because its Text already
                        // contains the change at Offset with AddedLength characters.
                        string text2add = this.txt_Edit.Text.Substring(change.Offset, change.AddedLength);
                        this.fontEditManagement.AddText(line, charactorOffset, text2add);
                    }
                }
                
            }
            catch (Exception ex)
            {
                this.m_logger.Log(LogType.Error, ex.Message, ex);
            }
        }

        private void Txt_Edit_SelectionChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                // The selection's start and end are converted to line index and column within
                // txt_Edit. The font manager selects the same span inside its item.
                int startLine = txt_Edit.GetLineIndexFromCharacterIndex(txt_Edit.SelectionStart);
                int startCharactorOffset = txt_Edit.SelectionStart - txt_Edit.GetCharacterIndexFromLineIndex(startLine);
                int endLine = txt_Edit.GetLineIndexFromCharacterIndex(txt_Edit.SelectionStart + txt_Edit.SelectionLength);
                int endCharactorOffset = txt_Edit.SelectionStart + txt_Edit.SelectionLength - txt_Edit.GetCharacterIndexFromLineIndex(endLine);

                // The null check covers trim mode, where fontEditManagement is never created.
                this.fontEditManagement?.SetSelectionText(startLine, startCharactorOffset, endLine, endCharactorOffset);    
            }
            catch (Exception ex)
            {
                this.m_logger.Log(LogType.Error, ex.Message, ex);
            }
        }


        private void DiagramCanvas_SelectionChanged(object sender, MovieMaker.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                // Only text items are handled. Other canvas selections leave txt_Edit unchanged.
                if (e.SelectItem is FontCanvasItem fontItem)
                {
                    // Same detach-assign-reattach pattern as the font manager handler, so loading
                    // the item's text is not sent back as an edit.
                    this.txt_Edit.TextChanged -= this.Txt_Edit_TextChanged;
                    this.fontEditManagement.SetSelectionItem(e.SelectItem as FontCanvasItem);
                    this.txt_Edit.Text = this.fontEditManagement.SelectItem?.TextContent;
                    this.txt_Edit.TextChanged += this.Txt_Edit_TextChanged;
                }
            }
            catch (Exception ex)
            {
                this.m_logger.Log(LogType.Error, ex.Message, ex);
            }
        }
        #endregion
        private string GetBackgroundImage()
        {
            string bgPath = string.Empty;
            // Only the first text-type effect matters. Its ID names the cached background image.
            var filterInfo = this.ClipVm?.ContentInfo?.EffectIds?.FirstOrDefault(t => t.RawModel._Type == MaterialType.Text);
            if (filterInfo != null)
            {
                bgPath = Path.Combine( PathUtils.TempFilesCachPath, filterInfo.ID + ".jpg");
                // Returns empty when bgmPath already exists and m_lastBgImgPosition equals
                // StartPosition, so the caller keeps the existing background.
                if (File.Exists(bgmPath) && m_lastBgImgPosition == StartPosition)
                {
                    return string.Empty;
                }
                // A clip without a preview path gets a copy of ClipVm.NullFile. Otherwise the
                // frame at the clip's In point is extracted from the preview.
                if (ClipVm.ContentInfo.RawModel.PreviewPath == null)
                {
                    File.Copy(ClipVm.NullFile, bgPath, true);
                }
                else
                {
                    m_fileOpration.GetCurrentPicture(m_ePort, ClipVm.ContentInfo.RawModel.PreviewPath, bgPath, int.Parse(ClipVm.ContentInfo.In));
                }
            }

            return bgPath;
        }

        private void GetHtmlBgImage()
        {
            try
            {
                // Same extraction as GetBackgroundImage, but driven by m_txtFilter and writing
                // straight into bgmPath. Exceptions are logged instead of propagating.
                var filterInfo = m_txtFilter?.FirstOrDefault();
                if (filterInfo == null)
                {
                    return;
                }
                bgmPath = Path.Combine(PathUtils.TempFilesCachPath, filterInfo.ID + ".jpg");
                if (System.IO.File.Exists(bgmPath) && m_lastBgImgPosition == StartPosition)
                {
                    return;
                }
                if (ClipVm.ContentInfo.RawModel.PreviewPath == null)
                {
                    System.IO.File.Copy(ClipVm.NullFile, bgmPath, true);
                }
                else
                {
                    m_fileOpration.GetCurrentPicture(m_ePort, ClipVm.ContentInfo.RawModel.PreviewPath, bgmPath, int.Parse(ClipVm.ContentInfo.In));
                }
            }
            catch (System.Exception ex)
            {
                m_logger.Log(LogType.Error, ex.Message, ex);
            }
        }

        private void SliderADragHandler(object obj, object args)
        {
            if (args == null)
                return;
            // Arguments arrive boxed from the drag queue, and the value is always an int frame
            // number.
            var seekPosition = (int)args;
            PlayManager.Seek(seekPosition);
        }
        private void CanvasImg_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Size changes before Loaded are ignored. The Loaded handler performs the first layout
            // itself.
            if (!this.IsLoaded)
            {
                return;
            }

            if (PlayManager == null)
                return;

            // The scale uses the full source length. For example, 1200 px over 300 frames gives 4
            // px per frame.
            int totalFrameNo = ClipVm.ContentInfo.RawModel.FpsLength;
            double canvasActualWidth = canvasImg.ActualWidth;
            // With StartPosition 20 and BlockFrames 50 at 4 px per frame, borderStart becomes 80 +
            // 10 = 90. borderEnd becomes 1200 - 80 - 200 = 920, plus 10, giving 930.
            OneFrameLen = canvasActualWidth / totalFrameNo;

            //设置左边块边宽度
            borderStart.Width = StartPosition * OneFrameLen + thumbColorWidth;

            //调整右边块大小
            double borderEndWidth = canvasActualWidth - StartPosition * OneFrameLen - BlockFrames * OneFrameLen;

            // The right border is clamped to the range 0 to the canvas width before the
            // thumbColorWidth padding is added.
            if (borderEndWidth < 0)
            {
                borderEndWidth = 0;
            }
            if (borderEndWidth > canvasActualWidth)
            {
                borderEndWidth = canvasActualWidth;
            }
            borderEnd.Width = borderEndWidth + thumbColorWidth;

            Canvas.SetLeft(thumbSliderBlock, StartPosition * OneFrameLen);

            // Scrolls so the left edge of the block is in view. The thumbnail strip is then
            // rebuilt for the new width.
            scrlTrim.ScrollToHorizontalOffset(StartPosition * OneFrameLen);
            GetThumbs();
        }

        private void TpTextTrimWindow_Closed(object sender, EventArgs e)
        {
            // Playback is stopped first so the engine is idle when the clear command arrives. The
            // clear command is sent asynchronously and its result is not awaited.
            if (PlayManager != null && PlayManager.Status != PlayStatus.Stop)
            {
                PlayManager.Stop();
            }
            var cmd = m_ipcContainer.BuildCommand(MovieCommand.ClearMultTimeLine, null, true);
            m_ipcContainer.SendAsync(m_ePort, cmd, null);
            try
            {
                // Deleting the background image is best effort. A failure is only written to the
                // console.
                if (System.IO.File.Exists(bgmPath))
                {
                    System.IO.File.Delete(bgmPath);
                }
            }
            catch (System.Exception)
            {
                Console.WriteLine("删除文件异常：{0}", bgmPath);

            }
        }

        private Task<bool> initTrackTask;

        private void TpTextTrimWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The panel size is captured on the UI thread and passed in as a tuple. The worker
            // waits for the timeline batch and replays only when it succeeded, then mutes the
            // preview.
            Task.Factory.StartNew((param) =>
            {
                var inParam = param as Tuple<int, int>;
                initTrackTask?.Wait();
                if (initTrackTask?.Result == true)
                {
                    PlayManager.RePlay(inParam.Item1, inParam.Item2, 0, false);
                    PlayManager.SetVolume(0);
                }
            }, Tuple.Create(playPanel.Width, playPanel.Height));
            
            try
            {
                /*trim 标签*/
                if (SelectedIndex == 0)
                {
                    // Initial trim layout: the scale is computed from the canvas width that layout
                    // has already measured.
                    int totalFrameNo = ClipVm.ContentInfo.RawModel.FpsLength;
                    double canvasActualWidth = canvasImg.ActualWidth;
                    OneFrameLen = canvasActualWidth / totalFrameNo;

                    // Inclusive length of the current clip range, used only for the minimum-width
                    // check below.
                    int clipFrameCount = int.Parse(ClipVm.ContentInfo.Out) - int.Parse(ClipVm.ContentInfo.In) + 1;
                    //当滑块宽度小余1像素时，重新计算canvas的宽度,解决缩略图不显示问题
                    if (OneFrameLen * clipFrameCount < 1)
                    {
                        // When the block would be under 1 px, the canvas is widened to FpsLength /
                        // clipFrameCount using integer division. For example, 90000 frames on 1000
                        // px with a 10-frame clip gives a 0.11 px block, so the canvas becomes
                        // 9000 px. CanvasImg_SizeChanged then recomputes the scale.
                        canvasImg.Width = totalFrameNo / clipFrameCount;
                    }

                    //设置左边块边宽度
                    borderStart.Width = 0;

                    //调整右边块大小
                    double borderEndWidth = canvasImg.ActualWidth - borderStart.Width - SliderThumbWidth;

                    // The right border is clamped to zero when the block fills the canvas. The
                    // block starts at the left edge, so borderStart is 0.
                    if (borderEndWidth < 0)
                    {
                        borderEndWidth = 0;
                    }
                    borderEnd.Width = borderEndWidth + thumbColorWidth;

                    // Resets the range to start at frame 0, overriding what InitTrack set from the
                    // text filter. Adapter then moves it back to the clip's saved In point.
                    StartPosition = 0;
                    EndPosition = StartPosition + BlockFrames - 1;

                    GetThumbs();

                    Adapter();
                }

                // Applies the mode's panels and block position now that the window is loaded.
                // SelectionChanged does nothing before that.
                SelectionChanged(SelectedIndex);

            }
            catch (Exception ex)
            {
                m_logger.Log(LogType.Error, ex.Message, ex);
            }
        }

        private List<IAction> InitTrack()
        {
            // Without a template editor there is nowhere to save. The window closes immediately,
            // and null tells the constructor to skip every engine call.
            if (ClipVm.TplEditVm == null)
            {
                m_dialogService.ShowMessageDialog(new DialogOptions()
                {
                    DialogTitle = "Error",
                    Buttons = ButtonType.OK,
                    DialogMessage = "Failed to trim. "
                });
                this.Close();
                return null;
            }


            // The batch always starts by clearing the timeline and adding one track. The clip and
            // its filters follow in that order.
            var actions = new List<IAction>();

            var clearTimeLine = new JsonActionBase(MovieCommand.ClearTimeLine);
            actions.Add(clearTimeLine);

            var addTrack = new AddTrackContent(TrackType.normal, "Track0", true);
            var addTrackCommand = new JsonActionBase(MovieCommand.AddTrack, addTrack);
            actions.Add(addTrackCommand);

            //根据contentinfo 组装动作
            //trim in out
            string inTime = "0";
            // Trim mode previews the whole source so any range can be picked. For example,
            // FpsLength 300 gives In "0" and Out "299".
            string outTime = (ClipVm.ContentInfo.RawModel.FpsLength - 1).ToString();

            //text
            if (SelectedIndex == 1)
            {
                // Text mode previews only the clip's current range.
                inTime = ClipVm.ContentInfo.In;
                outTime = ClipVm.ContentInfo.Out;
            }

            if (SelectedIndex == 0)
            {
                //文本和图片初始时 设置为全部in out
                var fileType = Path.GetExtension(ClipVm.ContentInfo.RawModel.SourceFileAddress).ToLower();
                // Still images in trim mode use the template's own In and Out instead of the full
                // source length.
                if (m_fileOpration.ImageTypeList.Contains(fileType))
                {
                    inTime = ClipVm.TpContentInfo.In;
                    outTime = ClipVm.TpContentInfo.Out;
                }
            }

            // The clip takes the ID, resource and track of ContentInfo with the In and Out chosen
            // above, at index 0.
            var addClipInfo = new AddClipContent()
            {
                ID = ClipVm.ContentInfo.ID,
                In = inTime,
                Out = outTime,
                Index = 0,
                MltService = ClipVm.ContentInfo.MltService,
                Resource = ClipVm.ContentInfo.Resource,
                Title = ClipVm.ContentInfo.Title,
                Type = ClipVm.ContentInfo.Type,
                TrackID = ClipVm.ContentInfo.TrackID,
                RawModel = ClipVm.ContentInfo.RawModel
            };

            var addClip = new JsonActionBase(MovieCommand.AddClip, addClipInfo);
            actions.Add(addClip);

            //添加滤镜动作到集合
            var addFilterInfos = (ClipVm.TpContentInfo as AddClipContent).EffectIds;
            // Effects are split by type. Filter types are re-added across the whole source, text
            // types are collected into m_txtFilter, and any other type is not sent.
            if (addFilterInfos != null && addFilterInfos.Count != 0)
            {
                List<AddFilterContent> findEffects = new List<AddFilterContent>();
                addFilterInfos.ForEach(a =>
                {
                    if (a.RawModel._Type == MaterialType.Filter)
                    {
                        findEffects.Add(a);
                    }
                    else if (a.RawModel._Type == MaterialType.Text)
                    {
                        m_txtFilter.Add(a);
                    }
                });

                // Each filter is rebuilt to span 0 to FpsLength - 1, so it covers the full-length
                // preview.
                findEffects.ForEach(a =>
                {
                    //转换
                    var addFilterInfo = new AddFilterContent()
                    {
                        ID = a.ID,
                        In = "0",
                        Out = (ClipVm.ContentInfo.RawModel.FpsLength - 1).ToString(),
                        Title = a.RawModel.EffectName,
                        TrackID = a.TrackID,
                        Property = a.Property,
                        Index = 0
                    };

                    var addFilter = new JsonActionBase(MovieCommand.AddFilter, addFilterInfo);
                    FilterInfo.Add(addFilterInfo);
                    actions.Add(addFilter);
                });

                // The text filter's original In and Out are kept in m_txtFilterIn and
                // m_txtFilterOut for the final save. The copy sent here is rebased to the preview
                // range. For example, clip In 100 and Out 149 give a filter from "0" to "49", and
                // StartPosition and EndPosition become 100 and 149.
                m_txtFilter.ForEach(a =>
                {
                    //转换
                    m_txtFilterIn = a.In;
                    m_txtFilterOut = a.Out;
                    StartPosition = int.Parse(ClipVm.ContentInfo.In);
                    EndPosition = int.Parse(ClipVm.ContentInfo.Out);
                    var addFilterInfo = new AddFilterContent()
                    {
                        ID = a.ID,
                        In = "0",
                        Out = (int.Parse(ClipVm.ContentInfo.Out) - int.Parse(ClipVm.ContentInfo.In)).ToString(),
                        Title = a.RawModel.EffectName,
                        TrackID = a.TrackID,
                        Property = a.Property,
                        Index = -1
                    };

                    var addFilter = new JsonActionBase(MovieCommand.AddFilter, addFilterInfo);
                    FilterInfo.Add(addFilterInfo);
                    actions.Add(addFilter);
                });
            }

            return actions;
        }

        private void PlayManager_OnPlayStatusChanged(object sender, PlayStatus e)
        {
            // Whenever playback pauses or stops, the text editor is shown again. ShowTextEditView
            // does nothing outside text mode.
            switch (e)
            {
                case PlayStatus.Pause:
                case PlayStatus.Stop:
                    ShowTextEditView();
                    break;
            }
        }

        private void SeekHandler( object sender ,object arg)
        {
            if(PlayManager == null)
            {
                return;
            }
            // The argument is a boxed frame number supplied by the seek queue.
            var seekPosition = (int)arg;
            PlayManager.Seek(seekPosition);
        }
        #region 公共代码
        /// <summary>
        /// Property changed event
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Property changed
        /// </summary>
        /// <param name="name">Property name</param>
        protected void OnPropertyChanged(string name)
        {
            // Raises change notification for the bindings. The name must match the property
            // exactly.
            if (PropertyChanged != null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion


        private void Photoalbum()
        {
            // Pauses first so the preview stops before the range is written and the window closes.
            if (PlayManager != null && PlayManager.Status != PlayStatus.Stop)
            {
                PlayManager.Pause();
            }

            List<IAction> actions = new List<IAction>();
            // Sent when In or Out differs; a range that keeps both unchanged is not sent.
            if (ClipVm.ContentInfo.In != StartPosition.ToString() || ClipVm.ContentInfo.Out != EndPosition.ToString())
            {
                // ContentInfo is updated in place, so the clip view model reflects the new range
                // even before the engine confirms it.
                ClipVm.ContentInfo.In = StartPosition.ToString();
                ClipVm.ContentInfo.Out = EndPosition.ToString();
                //更新
                var alertInfo = new AlterMultiClipContent(ClipVm.TplEditVm.AddMultContent, 0, new List<AddMultClipContent.SubClip>() { ClipVm.ContentInfo as AddMultClipContent.SubClip });
                actions.Add(new JsonActionBase(MovieCommand.AlterMultClip, alertInfo));

                //截取图片 重新设置缩略图
                var extention = System.IO.Path.GetExtension(ClipVm.ContentInfo.RawModel.PreviewPath);
                // Only video sources get a new thumbnail taken at the new start frame. Still
                // images keep theirs.
                if (m_fileOpration.VideoTypeList.Contains(extention, StringComparer.OrdinalIgnoreCase))
                {
                    var cutpicService = new CutPictureService(m_ipcContainer, m_ePort, m_logger);
                    // Pictures are cached under the MD5 of the resource path. The result is
                    // indexed by frame number, so the single requested frame is read back with
                    // StartPosition as the key.
                    var cutpicResult = cutpicService.GetPics(MD5Utl.GetMD5String(ClipVm.ContentInfo.Resource), ClipVm.ContentInfo.Resource, new List<int>() { StartPosition }, 120);
                    if (cutpicResult != null && cutpicResult.Count != 0)
                    {
                        ClipVm.ContentInfo.RawModel.ThumImagePath = cutpicResult[StartPosition];
                        ClipVm.SetImg(ClipVm.ContentInfo);
                        ClipVm.CutBgImg(ClipVm.ContentInfo.ID, ClipVm.ContentInfo.Resource, ((AddMultClipContent.SubClip)ClipVm.ContentInfo).Type, StartPosition);
                    }
                }
            }


            // The command is sent even when the range is unchanged and the action list is empty.
            // The engine's reply becomes the DialogResult, and the window always closes.
            var command = m_ipcContainer.BuildMultActionCommand(actions, false);
            try
            {
                string sResult = m_ipcContainer.Send(m_ePort, command, 1000 * 60);
                var result = sResult.ToBoolean();
                if (!result)
                {
                    m_logger.Log(LogType.Info, string.Format("Fail：tptrim form json:{0}", command), null);
                }
                m_logger.Log(LogType.Info, string.Format("tptrim form json:{0}", command), null);
                DialogResult = result;
            }
            catch (Exception ex)
            {
                DialogResult = false;
                m_logger.Log(LogType.Error, string.Format("tptrim form json:{0}", command), ex);
            }
            finally
            {
                Close();
            }

        }
        private EventQueue m_sliderADragEventQueue;
        private IPCContainer m_ipcContainer;
        private EPort m_ePort;
        private ILog m_logger;
        private IUserOperateData m_userOperateData;
        private IDialogService m_dialogService;
        private IFileOpration m_fileOpration;
        /// <summary>
        /// Original source In and Out of the text filter, captured in InitTrack and written back
        /// into it by OK before the AlertFilter action is sent.
        /// </summary>
        private string m_txtFilterIn;
        private string m_txtFilterOut;

        /// <summary>
        /// The mute button restores m_lastVolum only when it is non-zero. Otherwise unmuting is
        /// ignored.
        /// </summary>
        private double m_lastVolum; //静音前保存下当前音量
        private bool m_isMute; //是否是静音

        /// <summary>
        /// Set by UpdateTxtFilter. OK reads it to decide whether the text filter must be saved.
        /// </summary>
        private bool m_txtFilterChanged;

        /// <summary>
        /// ok函数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // OK collects up to two changes, the text filter and the clip range, into one
            // MutilAction. It sends them to the KeyDataBase port, not the Material port the
            // preview uses, and then closes.
            m_logger.Log(LogType.Info, "start save text or trim edit");
            // Saves the HTML and marks the filter changed without sending it to the preview engine
            // (isUpdate is false), because the window is about to close.
            if (SelectedIndex == 1)
            {
                this.UpdateTextContent(false);
            }
            List<IAction> actions = new List<IAction>();

            // The filter gets its original source In and Out back before saving, undoing the
            // "0"-based copy used for the preview.
            if (m_txtFilterChanged)
            {
                //字幕有改变
                var filterInfo = m_txtFilter?.FirstOrDefault();
                filterInfo.In = m_txtFilterIn;
                filterInfo.Out = m_txtFilterOut;
                m_logger.Log(LogType.Info, string.Format("Main rail In:{0},Out:{1}", filterInfo.In, filterInfo.Out));
                actions.Add(new JsonActionBase(MovieCommand.AlertFilter, filterInfo.ToAlterContent()));
                m_userOperateData.GeneralOperate("Template Text", "Template Text", false);
            }

            // Same rule as Photoalbum: the trim is saved when either bound differs.
            if (ClipVm.ContentInfo.In != StartPosition.ToString() || ClipVm.ContentInfo.Out != EndPosition.ToString())
            {
                // ContentInfo is updated in place before the engine is asked, so the view model
                // carries the new range even if the save fails.
                ClipVm.ContentInfo.In = StartPosition.ToString();
                ClipVm.ContentInfo.Out = EndPosition.ToString();
                // A project whose TplType equals "photoalbum" is saved as a multi-clip alteration
                // of the template content. Every other type is saved as a single clip alteration
                // with the new In and Out.
                if (ClipVm.TplEditVm.ProjectModel.TplType == "photoalbum")
                {
                    var alertInfo = new AlterMultiClipContent(ClipVm.TplEditVm.AddMultContent, 0, new List<AddMultClipContent.SubClip>() { ClipVm.ContentInfo as AddMultClipContent.SubClip });
                    actions.Add(new JsonActionBase(MovieCommand.AlterMultClip, alertInfo));
                }
                else
                {
                    actions.Add(new JsonActionBase(MovieCommand.AlertClip, ClipVm.ContentInfo.ToAlterClip(StartPosition.ToString(), EndPosition.ToString(), ClipVm.ContentInfo.Index)));
                }

                //截取图片 重新设置缩略图
                var extention = System.IO.Path.GetExtension(ClipVm.ContentInfo.RawModel.PreviewPath);
                // Video sources get a new thumbnail from the new start frame. Only "photoalbum"
                // projects also cut a new background image.
                if (m_fileOpration.VideoTypeList.Contains(extention, StringComparer.OrdinalIgnoreCase))
                {
                    var cutpicService = new CutPictureService(m_ipcContainer, EPort.Material, m_logger);
                    var cutpicResult = cutpicService.GetPics(MD5Utl.GetMD5String(ClipVm.ContentInfo.Resource), ClipVm.ContentInfo.Resource, new List<int>() { StartPosition }, 120);
                    if (cutpicResult != null && cutpicResult.Count != 0)
                    {
                        ClipVm.ContentInfo.RawModel.ThumImagePath = cutpicResult[StartPosition];
                        ClipVm.SetImg(ClipVm.ContentInfo);
                        if (ClipVm.TplEditVm.ProjectModel.TplType == "photoalbum")
                        {
                            ClipVm.CutBgImg(ClipVm.ContentInfo.ID, ClipVm.ContentInfo.Resource, ((AddMultClipContent.SubClip)ClipVm.ContentInfo).Type, StartPosition);
                        }
                    }
                }

                m_userOperateData.GeneralOperate("Template Trim", "Template Trim", false);
            }

            // Each action's Content is unwrapped and placed in one MutilAction, so the engine
            // receives a single combined command.
            List<object> content = new List<object>();
            for (int i = 0; i < actions.Count; i++)
            {
                content.Add(actions[i].Content);
            }
            var multiAction = new JsonActionBase(MovieCommand.MutilAction) { Content = content };
            var command = m_ipcContainer.BuildMultActionCommand(new List<IAction>() { multiAction }, false);
            try
            {
                m_logger.Log(LogType.Info, "template text or trim start command");
                // Sent with a 60-second timeout. Any exception sets DialogResult to false, and
                // Close runs in every case.
                string sResult = m_ipcContainer.Send(EPort.KeyDataBase, command, 1000 * 60);
                var result = sResult.ToBoolean();
                m_logger.Log(LogType.Info, $"template text or trim command end[{(result ? "success" : "fail")}] {command}");
                DialogResult = result;
            }
            catch (Exception ex)
            {
                DialogResult = false;
                m_logger.Log(LogType.Error, string.Format("tptrim form json:{0}", command), ex);
            }
            finally
            {
                Close();
            }

            m_logger.Log(LogType.Info, "save text or trim edit end");
        }

        private void pBarPro_MouseMove(object sender, MouseEventArgs e)
        {

        }

        /// <summary>
        /// 声音设置
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnVolumSet_Click(object sender, RoutedEventArgs e)
        {
            // Mute toggles through the slider. Setting Value raises ValueChanged, which routes
            // through the volume queue, and VolumChangedHandler performs the actual SetVolume.
            if (PlayManager == null)
                return;
            // Unmuting only works when a non-zero volume was saved. Otherwise the state stays
            // muted and the buttons are unchanged.
            if (m_isMute)   //静音状态下
            {
                if (m_lastVolum != 0)
                {
                    m_isMute = false;//只是修改状态
                    this.sliderVolum.Value = m_lastVolum;
                    btnVolumSet.Visibility = Visibility.Visible;
                    btnMuteVolumSet.Visibility = Visibility.Collapsed;
                }
            }
            else//当不是静音状态
            {
                // Muting sets the flag before moving the slider to 0, so the handler sees m_isMute
                // and saves the previous slider value.
                m_isMute = true;
                btnMuteVolumSet.Visibility = Visibility.Visible;
                btnVolumSet.Visibility = Visibility.Collapsed;
                this.sliderVolum.Value = 0;
            }
        }

        /// <summary>
        /// 声音滑动条
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void sliderVolum_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // ValueChanged can fire before the constructor has created the queue, which happens
            // after InitializeComponent. Those early changes are marked handled and dropped.
            if (m_volumSetEventQueue == null)
            {
                e.Handled = true;
                return;
            }
            // The slider and its event args are passed through the queue. VolumChangedHandler
            // reads NewValue and OldValue from them.
            m_volumSetEventQueue.OnHandler(this.sliderVolum, e);
        }

        private void VolumChangedHandler(object sender ,object arg)
        {
            if (PlayManager == null)
                return;

            // Any argument that is not the slider's event args is ignored.
            var e = arg as RoutedPropertyChangedEventArgs<double>;
            if (e == null)
                return;

            var value = e.NewValue;
            m_lastVolum = value;

            // The slider value is treated as a percentage. For example, 50 becomes a player volume
            // of 0.5. If the player rejects the value, the mute state and buttons are left
            // unchanged.
            var volum = value / 100.0; // 商务要求百分比需按照100%取
            if (!PlayManager.SetVolume(volum))
                return;

            // Reaching 0 always switches to the muted buttons.
            if (m_lastVolum == 0)
            {
                // When mute was set by the button, OldValue is saved as the restore volume. For
                // example, mute at 60 stores 60, so the next unmute restores 60 instead of 0.
                if (m_isMute)
                {
                    m_lastVolum = e.OldValue;//>0静音再调整音量
                }

                // The button visibility is updated through the Dispatcher because this handler is
                // called by the volume queue.
                this.Dispatcher.Invoke(() =>
                {
                    btnMuteVolumSet.Visibility = Visibility.Visible;
                    btnVolumSet.Visibility = Visibility.Collapsed;
                });
                m_isMute = true;
            }
            else if (m_lastVolum > 0)  // 静音状态下，
            {
                // Any positive volume while muted leaves mute, so dragging the slider up also
                // unmutes.
                if (m_isMute)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        btnVolumSet.Visibility = Visibility.Visible;
                        btnMuteVolumSet.Visibility = Visibility.Collapsed;
                    });
                    m_isMute = false;
                }
            }
        }

        private void thumbSliderBlock_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // Dragging the block pauses playback, so the preview does not run while the range
            // changes.
            if (PlayManager == null)
                return;
            if (PlayManager.Status == PlayStatus.Play)
            {
                PlayManager.Pause();
            }
            // The new left edge is the current left plus the drag delta, clamped to the range 0 to
            // canvas width minus block width, so the block never leaves the canvas.
            double offset = Canvas.GetLeft(thumbSliderBlock) + e.HorizontalChange;
            if (offset < 0)
            {
                offset = 0;
            }

            //最大值
            double maxOffset = canvasImg.ActualWidth - SliderThumbWidth;

            if (offset > maxOffset)
            {
                offset = maxOffset;
            }

            // Both shaded borders are resized so they always frame the block, with thumbColorWidth
            // padding on each side.
            borderStart.Width = offset + thumbColorWidth;

            //调整右边块大小
            double tempMoveTop = canvasImg.ActualWidth - SliderThumbWidth;
            double borderEndWidth = canvasImg.ActualWidth - offset - SliderThumbWidth;

            if (borderEndWidth < 0)
            {
                borderEndWidth = 0;
            }

            if (borderEndWidth > tempMoveTop)
            {
                borderEndWidth = tempMoveTop;
            }
            borderEnd.Width = borderEndWidth + thumbColorWidth;
            Canvas.SetLeft(thumbSliderBlock, offset);

            // The left edge is converted to a start frame by flooring. For example, 83 px at 4 px
            // per frame gives frame 20, and with BlockFrames 50 the end frame becomes 69.
            StartPosition = (int)Math.Floor(offset / OneFrameLen);
            EndPosition = StartPosition + BlockFrames - 1;

            //添加滚动事件
            if (e.HorizontalChange > 0 && scrlTrim.HorizontalOffset + scrlTrim.ActualWidth < offset + thumbColorWidth)  //右移
            {
                // The scroll view follows the block when it passes the visible right edge while
                // moving right, or the visible left edge while moving left.
                scrlTrim.ScrollToHorizontalOffset(scrlTrim.HorizontalOffset + e.HorizontalChange);
            }
            else if (e.HorizontalChange < 0 && scrlTrim.HorizontalOffset > offset)//左移
            {
                scrlTrim.ScrollToHorizontalOffset(scrlTrim.HorizontalOffset + e.HorizontalChange);
            }
        }

        private void thumbSliderBlock_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            // Recomputes the range from the block's final position with the same clamp and floor
            // as DragDelta.
            double offset = Canvas.GetLeft(thumbSliderBlock);
            if (offset < 0)
            {
                offset = 0;
            }

            //最大值
            double maxOffset = canvasImg.ActualWidth - SliderThumbWidth;

            if (offset > maxOffset)
            {
                offset = maxOffset;
            }

            StartPosition = (int)Math.Floor(offset / OneFrameLen);
            EndPosition = StartPosition + BlockFrames - 1;
        }

        /// <summary>
        /// 更新textfilter的开始时间
        /// </summary>
        private bool UpdateTxtFilterStartTime()
        {
            // Returns false when there is no text filter or it is missing from FilterInfo, and
            // true otherwise. The filter is re-sent only when its In or Out differs from the
            // current range. Adapter calls this only for a non-zero StartPosition, while the
            // stored filter starts at "0", so there the filter is always re-sent.
            if (m_txtFilter == null)
            {
                return false;
            }

            var sourceFind = m_txtFilter.FirstOrDefault();
            if (sourceFind == null)
            {
                return false;
            }

            var filterInfo = FilterInfo.FirstOrDefault(a => a.ID == sourceFind.ID);
            if (filterInfo == null)
            {
                return false;
            }

            if (filterInfo.In == StartPosition.ToString()
                 && filterInfo.Out == EndPosition.ToString())
            {
                return true;
            }
            UpdateTxtFilter();
            return true;
        }

        private void UpdateTextContent(bool isUpdate = true)
        {
            // Only reached in text mode, where fontEditManagement exists. It writes every text
            // item on the canvas to editHTMLPath before the filter is pointed at that file.
            this.fontEditManagement.SaveHtmlDocument(this.diagramCanvas.Children.OfType<FontCanvasItem>(), editHTMLPath);

            // isUpdate is false only from OK. The play button path passes true, so the preview
            // shows the edited text.
            UpdateTxtFilter(isUpdate);
        }

        private void GetThumbs()
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                // Runs on a worker thread. Image controls are created and added only inside
                // Dispatcher.Invoke.
                if (ClipVm.ContentInfo == null)
                {
                    return;
                }

                // A non-video source shows its single thumbnail image instead of a strip.
                var extention = Path.GetExtension(ClipVm.ContentInfo.RawModel.PreviewPath);
                if (!m_fileOpration.VideoTypeList.Contains(extention, StringComparer.OrdinalIgnoreCase))
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        this.stackImg.Children.Clear();

                        var imgSource = new System.Windows.Controls.Image();
                        imgSource.Width = PicWidth;
                        imgSource.Height = canvasImg.Height;
                        imgSource.Source = new BitmapImage(new Uri(ClipVm.ContentInfo.RawModel.ThumImagePath));
                        this.stackImg.Children.Add(imgSource);
                    });
                    GC.Collect();
                    return;
                }
                // The canvas is filled with 120 px tiles. For example, a 1200 px canvas needs 11
                // tiles, and at 4 px per frame each tile covers 30 frames.
                int picCount = (int)(canvasImg.ActualWidth / PicWidth + 1);
                double frameCount = PicWidth / OneFrameLen;

                int fpsCount = ClipVm.ContentInfo.RawModel.FpsLength - 1;
                var positionList = new List<int>();
                for (int i = 0; i < picCount; i++)
                {
                    // Tile i samples frame i * frameCount, clamped to the last frame. For example,
                    // with 300 frames the positions are 0, 30, up to 270, and then 300 clamped to
                    // 299.
                    int position = (int)(i * frameCount);
                    if (position > fpsCount)
                    {
                        position = fpsCount;
                    }
                    positionList.Add(position);
                }
                // The old strip is cleared before the frames are fetched, so no stale images stay
                // on screen while extraction runs.
                this.Dispatcher.Invoke(() =>
               {
                   this.stackImg.Children.Clear();
               });

                #region 截取图片
                GC.Collect();
                var cutpicService = new CutPictureService(m_ipcContainer, EPort.Material, m_logger);
                // Frames are extracted under the MD5 of the resource path. An empty or null result
                // leaves the strip cleared.
                var cutpicResult = cutpicService.GetPics(MD5Utl.GetMD5String(ClipVm.ContentInfo.Resource), ClipVm.ContentInfo.Resource, positionList, 120);
                #endregion
                if (cutpicResult == null || cutpicResult.Count == 0)
                {
                    return;
                }

                //进行排序
                var orderData = cutpicResult.OrderBy(t => t.Key).Select(n => n.Value).ToList();
                // Pictures are ordered by frame key before they are added, so the strip reads left
                // to right regardless of the result's enumeration order.
                try
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        orderData.ForEach(a =>
                        {
                            var imgSource = new System.Windows.Controls.Image();
                            imgSource.Width = PicWidth;
                            imgSource.Height = canvasImg.Height;
                            imgSource.Stretch = Stretch.Fill;
                            imgSource.Source = new BitmapImage(new Uri(a));
                            this.stackImg.Children.Add(imgSource);
                        });
                    });
                }
                catch (Exception ex)
                {
                    m_logger.Log(LogType.Error, ex.Message, ex);
                }
            });
        }

        /// <summary>
        /// 切换标签时滑块联动
        /// </summary>
        /// <param name="index"></param>
        private void SelectionChanged(int index)
        {
            // Does nothing before Loaded, because the canvas sizes and OneFrameLen are not valid
            // until then.
            if (!this.IsLoaded)
            {
                return;
            }
            if (PlayManager != null && PlayManager.Status == PlayStatus.Play)
            {
                PlayManager.Pause();
            }
            if (ClipVm == null)
            {
                return;
            }

            // Trim tab: the font editor is hidden and playback controls are re-enabled. The block
            // moves only when the range does not start at 0, using the same clamp and border math
            // as the drag handler.
            if (index == 0)  /*剪切标签*/
            {
                HideFontEdit();
                if (StartPosition != 0)
                {
                    double offset = 0;

                    offset = OneFrameLen * StartPosition;
                    if (offset < 0)
                    {
                        offset = 0;
                    }

                    //最大值
                    double maxOffset = canvasImg.ActualWidth - SliderThumbWidth;

                    if (offset > maxOffset)
                    {
                        offset = maxOffset;
                    }

                    borderStart.Width = offset + thumbColorWidth;

                    //调整右边块大小
                    double tempMoveTop = canvasImg.ActualWidth - SliderThumbWidth;
                    double borderEndWidth = canvasImg.ActualWidth - offset - SliderThumbWidth;

                    if (borderEndWidth < 0)
                    {
                        borderEndWidth = 0;
                    }

                    if (borderEndWidth > tempMoveTop)
                    {
                        borderEndWidth = tempMoveTop;
                    }
                    borderEnd.Width = borderEndWidth + thumbColorWidth;
                    Canvas.SetLeft(thumbSliderBlock, offset);

                    // Scrolls to the block only when the horizontal scrollbar is visible.
                    if (scrlTrim.HorizontalScrollBarVisibility == ScrollBarVisibility.Visible)
                    {
                        scrlTrim.ScrollToHorizontalOffset(offset);
                    }
                }
            }
            else   /*字幕标签*/
            {
                // Text tab: without a text effect there is nothing to edit. Otherwise the start
                // frame is recorded for the background cache check and the editor is shown.
                if (m_txtFilter?.FirstOrDefault() == null)
                {
                    return;
                }
                m_lastBgImgPosition = StartPosition;
                ShowFontEdit();
            }
        }

        private void ShowTextEditView()
        {
            if (SelectedIndex != 1)
            {
                return;
            }
            ShowFontEdit();
        }

        /// <summary>
        /// Points the text filter at the edited HTML file. It is sent to the engine only when
        /// isUpdate is true, but is always marked changed for the final save. A clip without a
        /// text effect has nothing to update.
        /// </summary>
        private void UpdateTxtFilter(bool isUpdate = true)
        {
            //更新
            var sourceFind = m_txtFilter?.FirstOrDefault();
            // A clip without a text effect returns early, before FilterInfo is searched.
            if (sourceFind == null)
            {
                return;
            }
            var filterInfo = FilterInfo.FirstOrDefault(a => a.ID == sourceFind.ID);

            //替换html信息
            var key = "resource";
            // The filter's "resource" property is replaced with the cached HTML path built from
            // the filter ID, which is the same file UpdateTextContent saves to.
            if (filterInfo.Property.Keys.Contains(key))
            {
                filterInfo.Property[key] = System.IO.Path.Combine(PathUtils.TempFilesCachPath, filterInfo.ID + ".HTML"); //resource的值可变化
            }
            var alertInfo = new JsonActionBase(MovieCommand.MutilAction);
            alertInfo.Content = new List<object>() { filterInfo.ToAlterContent() };
            var alertCmd = m_ipcContainer.BuildMultActionCommand(new List<IAction>() { alertInfo }, false);
            if (isUpdate)
            {
                m_ipcContainer.Send(EPort.Material, alertCmd, 1000 * 60);
            }
            // Set even when nothing was sent, so OK still saves the filter with its original
            // source range.
            m_txtFilterChanged = true;
            m_logger.Log(LogType.Info, "update Text Filter:" + alertCmd);
        }

        private void LoadHtml()
        {
            // Nothing loads when the clip has no text effect. The canvas then stays empty.
            var filterInfo = m_txtFilter?.FirstOrDefault();
            if (filterInfo == null)
            {
                return;
            }
            // The HTML path is derived from the first text filter's ID in the temp cache folder.
            // UpdateTextContent saves back to the same path.
            editHTMLPath = Path.Combine(PathUtils.TempFilesCachPath, filterInfo.ID + ".HTML");
            var currentChildren = this.diagramCanvas.Children.OfType<FontCanvasItem>();

            // Existing canvas text items are passed in alongside the file. The loaded items are
            // added, laid out, and the first one is selected.
            var items = this.fontEditManagement.LoadHtmlDocument(editHTMLPath, filterInfo.ID, currentChildren, false);
            this.diagramCanvas.AddRange(items);
            this.diagramCanvas.UpdateItemLayOut();
            this.diagramCanvas.SelectedItem = items?.FirstOrDefault();
        }

        private void SetBound()
        {
            // Only text mode sizes the editing canvas.
            if(SelectedIndex != 1)
            {
                return;
            }
            System.Drawing.Rectangle rect = new System.Drawing.Rectangle();
            rect.Width = (int)playDockPanel.ActualWidth;
            rect.Height = (int)playDockPanel.ActualHeight;

            m_logger.Log(LogType.Info, $"Before calculation rect.Width：{rect.Width}，rect.height:{rect.Height}");
            // The play area's pixel size is converted through WindowCalculation, and the result
            // becomes the canvas bounds. It runs at construction and on every window resize.
            var newRect = MovieMaker.UICommon.Utls.WindowCalculation.GetControlBounds(rect);
            m_logger.Log(LogType.Info, $"After calculation newRect.Width：{newRect.Width}，rect.height:{newRect.Height}");

            diagramCanvas.SetBounds(newRect.Width, newRect.Height);
            m_logger.Log(LogType.Info, $"this.playPanel.Width：{playPanel.Width}，this.playPanel.height:{playPanel.Height}");
        }

        private void ShowFontEdit()
        {
            // Status events may arrive on another thread, so the work runs directly when already
            // on the UI thread and through Invoke otherwise.
            if (this.Dispatcher.CheckAccess())
            {
                ShowFontEditAction();
            }
            else
            {
                this.Dispatcher.Invoke(ShowFontEditAction);
            }

        }
        private void ShowFontEditAction()
        {
            // Hidden, not Collapsed, keeps the play area's layout space while the text editor is
            // shown.
            if (playDockPanel.Visibility != Visibility.Hidden)
            {
                playDockPanel.Visibility = Visibility.Hidden;
            }
            // Playback controls are disabled while editing, so the preview cannot start under the
            // editor.
            SetPlaySectionEnable(false);
        }

        private void HideFontEdit()
        {
            if (playDockPanel.Visibility != Visibility.Visible)
            {
                playDockPanel.Visibility = Visibility.Visible;
            }
            SetPlaySectionEnable(true);
        }
        private void SetPlaySectionEnable(bool enable)
        {
            // Each control is assigned only when its state actually changes.
            if (btnPlayBack.IsEnabled != enable)
            {
                btnPlayBack.IsEnabled = enable;
            }
            if (btnPlayNext.IsEnabled != enable)
            {
                btnPlayNext.IsEnabled = enable;
            }
            if (btnVolumSet.IsEnabled != enable)
            {
                btnVolumSet.IsEnabled = enable;
            }
            if (sliderVolum.IsEnabled != enable)
            {
                sliderVolum.IsEnabled = enable;
            }
            if (pBarPro.IsEnabled != enable)
            {
                pBarPro.IsEnabled = enable;
            }
        }

        private void playPanel_SizeChanged(object sender, EventArgs e)
        {
            // Keeps the player's render size in step with the panel.
            if (PlayManager == null)
                return;
            PlayManager.ResizeWin(playPanel.Width, playPanel.Height);
        }

        /// <summary>
        /// 窗口自动调整滑块到位置
        /// </summary>
        private void Adapter()
        {
            // Moves the block to the clip's saved In point after the initial layout. At frame 0 it
            // returns early, because Loaded already placed the block there.
            if (ClipVm == null || ClipVm.ContentInfo == null)
                return;
            StartPosition = int.Parse(ClipVm.ContentInfo.In);
            // When the range does not start at 0, the end is also taken from the saved Out. The
            // text filter is re-synced and the player seeks to the start on a worker task.
            if (StartPosition == 0)
            {
                return;
            }
            EndPosition = int.Parse(ClipVm.ContentInfo.Out);

            //更新textfilter
            if (m_txtFilter != null && m_txtFilter.Count != 0)
            {
                UpdateTxtFilterStartTime();
            }
            if (PlayManager != null)
            {
                Task.Factory.StartNew(() =>
                {
                    PlayManager.Seek(StartPosition);
                });
            }

            #region moveblock  moveblock
            double offset = 0;

            // Same clamp and border math as the drag handler. For example, In "40" at 4 px per
            // frame puts the block at 160 px.
            offset = OneFrameLen * StartPosition;
            if (offset < 0)
            {
                offset = 0;
            }

            //最大值
            double maxOffset = canvasImg.ActualWidth - SliderThumbWidth;

            if (offset > maxOffset)
            {
                offset = maxOffset;
            }

            borderStart.Width = offset + thumbColorWidth;

            //调整右边块大小
            double tempMoveTop = canvasImg.ActualWidth - SliderThumbWidth;
            double borderEndWidth = canvasImg.ActualWidth - offset - SliderThumbWidth;

            if (borderEndWidth < 0)
            {
                borderEndWidth = 0;
            }

            if (borderEndWidth > tempMoveTop)
            {
                borderEndWidth = tempMoveTop;
            }
            borderEnd.Width = borderEndWidth + thumbColorWidth;
            Canvas.SetLeft(thumbSliderBlock, offset);
            #endregion
        }

        private void headerRow_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                // The borderless window is dragged by its header while the left button is held.
                // Any exception from DragMove is swallowed.
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    DragMove();
                    e.Handled = true;
                }
            }
            catch (Exception)
            {
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        #region 播放区处理
        private void btnPlay_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Trim mode ignores this handler. In text mode it switches between the editor and the
            // preview according to the playback state before the click is handled.
            if (PlayManager == null || SelectedIndex == 0) return;

            int i = PlayManager.CurrentFrameNo;
            switch (PlayManager.Status)
            {
                //播放
                case PlayStatus.Play:
                    ShowTextEditView();
                    break;
                //暂停
                case PlayStatus.Pause:
                    // Before playback resumes from pause or stop, the edited text is saved and
                    // pushed to the engine. The editor is then hidden so the rendered result
                    // shows.
                    UpdateTextContent();
                    HideFontEdit();
                    break;
                case PlayStatus.Stop:
                    UpdateTextContent();
                    HideFontEdit();
                    break;
            }
        }

        #region 进度条功能按钮
        /// <summary>
        /// 进度条拖动
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void sldProgress_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // The seek happens once, at the bar value where the drag ends.
            var value = (int)pBarPro.Value;

            PlayManager.Seek(value);
        }

        /// <summary>
        /// 对进度条拖动的同时对播放器进行实时操作
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void pBarPro_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // While the left button is held, the player seeks to the bar's value on every move,
            // but only when the frame actually changes, even during playback.
            if (PlayManager == null)
                return;
            if (e.LeftButton != MouseButtonState.Pressed) return;
            int off = (int)pBarPro.Value;
            if (PlayManager.CurrentFrameNo != off)
                PlayManager.Seek(off); //商务要求拖动时，正在播放也实时刷新
        }

        #endregion
        #endregion
        #region A标右移窗口自动移动
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The canvas bounds are recomputed from the new play area size.
            SetBound();
        }

        private void sliderA_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // A click without movement leaves the marker where it is.
            if (e.HorizontalChange == 0)
            {
                return;
            }

            // After a drag the marker snaps to the frame the player actually reached.
            var curIndex = PlayManager.CurrentFrameNo;
            int maxPosition = ClipVm.ContentInfo.RawModel.FpsLength - 1;
            if (curIndex == maxPosition)
            {
                // At the last frame, a drop past the end pins the marker to the canvas end and
                // seeks to that frame again. For example, 300 frames at 4 px per frame gives 1200
                // px, so SliderALeft becomes 1195.
                var offset = Canvas.GetLeft(sliderA) + e.HorizontalChange;
                double maxOffset = ClipVm.ContentInfo.RawModel.FpsLength * _oneFrameLen;
                if (offset >= maxOffset)
                {
                    SliderALeft = maxOffset - SliderWidth / 2;
                    //左移到最后一帧
                    PlayManager.Seek(curIndex);
                    return;
                }
                SliderALeft = curIndex * _oneFrameLen - SliderWidth / 2;
            }
            else
            {
                SliderALeft = curIndex * _oneFrameLen - SliderWidth / 2;
            }
        }

        private void sliderA_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // Three clamps guard the drag. Left of -SliderWidth/2 seeks to frame 0, past the
            // canvas width seeks to the last frame, and past the end of the last frame seeks there
            // and snaps to the player's current frame.
            int maxPosition = ClipVm.ContentInfo.RawModel.FpsLength - 1;
            var offset = Canvas.GetLeft(sliderA) + e.HorizontalChange;
            if (offset < -SliderWidth / 2)
            {
                m_sliderADragEventQueue.OnHandler(this, 0);

                SliderALeft = -SliderWidth / 2;
                e.Handled = true;
                return;
            }

            // The marker is pinned to the right edge of the last frame. For example, 300 frames at
            // 4 px per frame gives 300 * 4 - 5 = 1195.
            if (offset > canvasImg.ActualWidth - SliderWidth / 2)
            {
                m_sliderADragEventQueue.OnHandler(this, maxPosition);
                SliderALeft = (maxPosition + 1) * _oneFrameLen - SliderWidth / 2;
                e.Handled = true;
                return;
            }

            // The frame range can end before the canvas edge, for example when the canvas was
            // widened or the two scales differ.
            double maxOffset = (maxPosition + 1) * _oneFrameLen - SliderWidth / 2;
            if (offset > maxOffset)
            {
                m_sliderADragEventQueue.OnHandler(this, maxPosition);
                SliderALeft = PlayManager.CurrentFrameNo * _oneFrameLen - SliderWidth / 2;
                e.Handled = true;
                return;
            }
            double realOffset = offset;

            //保证A的绝对位置和position的对应
            int position = (int)((realOffset + SliderWidth / 2) / _oneFrameLen);

            // The marker follows the mouse exactly. The frame number sent to the queue is computed
            // from the marker's centre, so for example an offset of 95 gives (95 + 5) / 4 = frame
            // 25.
            SliderALeft = realOffset;

            m_sliderADragEventQueue.OnHandler(this, position);
        }
        #endregion

    }
}
