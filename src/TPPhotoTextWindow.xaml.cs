/*
 * Lets the user edit a template photo's text layers and turns them into a PNG. The window uses a
 * TpPhotoTextEditVM as its data context. While the user types, the text-changed handler shrinks or
 * grows a sizing TextBlock's font until it fits its fixed box, and stores the result as the
 * current text's CurFontSize. On OK, ExportImageStructure rebuilds gridForSave from the background
 * and the text models. The grid is then scaled back to the source image size, rendered to
 * BuildImgPath, and the texts are copied into ClipVm.BoxModel.Texts. isUpdateText tells the caller
 * whether the text was edited.
 */
namespace MovieMaker.TemplateModule
{
    using MovieMaker.Common.Utls;
    using MovieMaker.DependencyInjection;
    using MovieMaker.Infrastructure.Interfaces;
    using MovieMaker.LogFactory;
    using MovieMaker.LogFactory.ITF;
    using MovieMaker.TemplateModule.Models;
    using MovieMaker.TemplateModule.ViewModels;
    using System;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Effects;
    using System.Windows.Media.Imaging;
    using System.Windows.Documents;

    /// <summary>
    /// TPPhotoTextWindow.xaml 的交互逻辑
    /// </summary>
    public partial class TPPhotoTextWindow
    {
        private ILog m_logger;
        private IUserOperateData m_userOperateData;
        /// <summary>
        /// Set to 1 by t_memoEdit_TextChanged on any change, and reset to 0 by cancel or by a
        /// failed OK. A successful OK leaves it as it was.
        /// </summary>
        public int isUpdateText = 0;//是否更改文字内容.0为不更新，1为更新
        /// <summary>
        /// 保存图片字符串属性
        /// </summary>
        public ClipViewModel ClipVm { get; private set; }

        /// <summary>
        /// Assigned only by the second constructor. Handlers dereference it without a null check,
        /// so with the parameterless constructor their try blocks end in a logged error.
        /// </summary>
        public TpPhotoTextEditVM ViewModel { get; set; }

        /// <summary>
        /// Logger and operation service are resolved here, before any handler can run. Owning the
        /// main window keeps this window above it and minimizes it along with it.
        /// </summary>
        public TPPhotoTextWindow()
        {
            InitializeComponent();
            m_logger = Application.Current.GetService<ILog>();
            m_userOperateData = Application.Current.GetService<IUserOperateData>();
            this.Owner = Application.Current.MainWindow;
        }

        /// <summary>
        /// Chaining to this() loads the XAML and resolves the logger first, so the catch below has
        /// a logger to use.
        /// </summary>
        public TPPhotoTextWindow(TpPhotoTextEditVM viewModel)
            : this()
        {
            try
            {
                ViewModel = viewModel;
                this.DataContext = this.ViewModel;
            }
            catch (Exception ex)
            {
                m_logger.Log(LogType.Error, ex.StackTrace, ex);
            }
        }

        /// <summary>
        /// 获取文字方向
        /// </summary>
        /// <param name="textAlignment"></param>
        /// <returns></returns>
        private TextAlignment GetTextAlignment(string textAlignment)
        {
            TextAlignment alignment = TextAlignment.Center;
            // Matching ignores case, so "Right" gives Right while an unknown value such as "top"
            // falls back to Center. A null string throws at ToLower, which ExportImageStructure
            // logs and rethrows.
            switch (textAlignment.ToLower())
            {
                case "left":
                    alignment = TextAlignment.Left;
                    break;
                case "center":
                    alignment = TextAlignment.Center;
                    break;
                case "justify":
                    alignment = TextAlignment.Justify;
                    break;
                case "right":
                    alignment = TextAlignment.Right;
                    break;
                default:
                    alignment = TextAlignment.Center;
                    break;
            }
            return alignment;
        }

        /// <summary>
        /// 导出图片信息
        /// </summary>
        private void ExportImageStructure()
        {
            try
            {
                // 原图像高度/保存区域高度
                var ratio = this.ViewModel.ContentBgImgHeight / this.gridForSave.Height;
                // The grid is rebuilt from scratch so it holds only the background and the current
                // text layers.
                this.gridForSave.Children.Clear();
                //背景图片
                Image img = new Image();
                img.Source = ImageSourceUtil.GetImageSource(this.ViewModel.ContentBgImg);
                // Children added later draw on top, so the background goes in first, under every
                // text.
                this.gridForSave.Children.Add(img);
                foreach (var textModel in this.ViewModel.TextInfos)
                {
                    TextBlock tb = new TextBlock();
                    tb.Text = textModel.FontContent;
                    // An unparsable color string throws here; the catch rethrows it and the whole
                    // export is aborted.
                    tb.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(textModel.FontColor));
                    tb.TextAlignment = GetTextAlignment(textModel.FontAlignment);
                    tb.FontSize = textModel.CurFontSize;
                    // The font family name is used as a key into the window's resources. A missing
                    // key yields a null Style, and the block keeps its default look.
                    tb.Style = (Style)this.Resources[textModel.FontFamily];
                    // Left/Top alignment makes the Margin act as an absolute offset from the
                    // grid's top-left corner.
                    tb.HorizontalAlignment = HorizontalAlignment.Left;
                    tb.VerticalAlignment = VerticalAlignment.Top;
                    if (textModel.IsBold)
                    {
                        tb.FontWeight = FontWeights.Bold;
                    }
                    if (textModel.IsWrap)
                    {
                        tb.TextWrapping = TextWrapping.Wrap;
                    }
                    if (textModel.IsShadow)//阴影
                    {
                        var dse = new DropShadowEffect();
                        dse.Color = (Color)ColorConverter.ConvertFromString("#303431");
                        dse.BlurRadius = 1;
                        dse.ShadowDepth = 9;
                        dse.Direction = 220;
                        tb.Effect = dse;
                    }
                    tb.Width = textModel.FontWidth;
                    tb.Height = textModel.FontHeight;
                    // Margins are converted from image units to grid units and truncated to four
                    // decimals through roundNum. Example: image 1080 high, grid 540 gives a ratio
                    // of 2, so a 300 margin becomes 150; 100 / 3 becomes 33.3333.
                    var textBlockActualMarginLeft = Math.Truncate(textModel.MarginLeftForImage / ratio * roundNum) / roundNum;
                    var textBlockActualMarginRight = 0.00;
                    // Width stays in image units, so the block can pass the grid's right edge.
                    // Example: grid 500, left 450, width 100 gives -50, which widens the layout
                    // slot by the overflow.
                    var textBlockRightRelativeParent = this.gridForSave.Width - (textBlockActualMarginLeft + textModel.FontWidth);
                    if (textBlockRightRelativeParent < 0)
                    {
                        textBlockActualMarginRight = textBlockRightRelativeParent;
                    }
                    tb.Margin = new Thickness(textBlockActualMarginLeft, Math.Truncate(textModel.MarginTopForImage / ratio * roundNum) / roundNum, textBlockActualMarginRight, 0.00);
                    // Both transforms pivot on the top-left corner. The scale is about 1/ratio
                    // (0.5 in the example), so width, height and font size, kept in image units,
                    // shrink at render time to match the converted margins.
                    TransformGroup tg = new TransformGroup();
                    RotateTransform rt = new RotateTransform(textModel.Angle);//旋转角度设置  
                    tg.Children.Add(rt);
                    ScaleTransform st = new ScaleTransform((Math.Truncate(gridForSave.Height / this.ViewModel.ContentBgImgHeight * roundNum) / roundNum), Math.Truncate(gridForSave.Height / this.ViewModel.ContentBgImgHeight * roundNum) / roundNum, 0, 0);//缩放倍数  
                    tg.Children.Add(st);
                    tb.RenderTransform = tg;
                    this.gridForSave.Children.Add(tb);
                }
                m_userOperateData.GeneralOperate("3DTemplate Text", "3DTemplate Text", false);
                // Forces measure and arrange of the new children before btnOK_Click applies its
                // scale and renders the grid.
                this.gridForSave.UpdateLayout();
            }
            catch (Exception ex)
            {
                m_logger.Log(LogType.Error, ex.StackTrace, ex);
                // The rethrow reaches btnOK_Click's catch, so no PNG is written and the box
                // model's texts are left untouched.
                throw ex;
            }
        }

        /// <summary>
        /// OK按钮事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                m_logger.Log(LogType.Info, "begin Bulid Image", null);
                this.ExportImageStructure();
                m_logger.Log(LogType.Info, "Bulid Image finished", null);
                var st = new ScaleTransform();
                // This scale is the inverse of the per-text scale, 1080 / 540 = 2 in the example.
                // It enlarges the grid to image size, so each text ends up at roughly net scale 1
                // with its original pixel size.
                st.ScaleX = Math.Truncate(ViewModel.ContentBgImgHeight / this.gridForSave.Height * roundNum) / roundNum;
                st.ScaleY = Math.Truncate(ViewModel.ContentBgImgHeight / this.gridForSave.Height * roundNum) / roundNum;
                st.CenterX = 0;
                st.CenterY = 0;
                this.gridForSave.RenderTransform = st;

                gridForSave.UpdateLayout();
                // At 96 DPI one device-independent unit equals one pixel, so the PNG matches the
                // image size. A non-integer width or height text makes int.Parse throw. The error
                // is then logged before the image file is opened, and the texts below are not
                // copied.
                var rtb = new RenderTargetBitmap(int.Parse(ViewModel.ContentBgImgWidth.ToString()), int.Parse(ViewModel.ContentBgImgHeight.ToString()), 96, 96, PixelFormats.Pbgra32);
                rtb.Render(gridForSave);
                // FileMode.Create overwrites any existing file at BuildImgPath.
                using (var fs = new FileStream(ViewModel.BuildImgPath, FileMode.Create))
                {
                    var bme = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    bme.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
                    bme.Save(fs);
                }

                // Runs only after the PNG is saved; the texts are cleared and re-added so the box
                // model mirrors the edited list exactly.
                ViewModel.ClipVm.BoxModel.Texts.Clear();

                foreach (TextInfoModel item in ViewModel.TextInfos)
                {
                    ViewModel.ClipVm.BoxModel.Texts.Add(TextInfoModel.TransformTextInfo(item));
                }
                m_logger.Log(LogType.Info, "save Image finished", null);
            }
            catch (Exception ex)
            {
                m_logger.Log(LogType.Error, ex.StackTrace, ex);
                // The caller then takes nothing as saved.
                isUpdateText = 0;
            }
            // Reached on both success and failure, so the window always closes after OK.
            Close();
        }

        /// <summary>
        /// 取消按钮事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Cancel writes no image and drops the change flag.
            isUpdateText = 0;
            Close();
        }

        /// <summary>
        /// 移动窗口grid事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void headerRow_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            try
            {
                // DragMove throws InvalidOperationException unless the left button is down, so the
                // check avoids that.
                if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                {
                    this.DragMove();
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                m_logger.Log(LogType.Error, ex.StackTrace, ex);
            }
        }

        /// <summary>
        /// 文字选择改变事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Loads the newly selected text's stored size into the sizing block, so later
                // TextChanged measurements start from that text's size. A null CurrentTextInfo
                // ends in a logged error.
                this.txtblkFontAutoSize.FontSize = this.ViewModel.CurrentTextInfo.CurFontSize;
            }
            catch (Exception ex)
            {
                m_logger.Log(LogType.Error, ex.StackTrace, ex);
            }
        }
        /// <summary>
        /// Scale factor for truncating ratios and margins to four decimal places.
        /// </summary>
        private int roundNum = 10000;


        /// <summary>
        /// 屏蔽右键菜单
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void t_memoEdit_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Marking the event handled stops the default text box context menu from appearing.
            e.Handled = true;
        }

        /// <summary>
        /// 右键菜单：剪切
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CutCommandBinding_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            string strCopyContent = t_memoEdit.SelectedText;
            // An empty selection does nothing. Clipboard access can fail while another process
            // holds the clipboard, which is why only that step is guarded.
            if (!string.IsNullOrEmpty(strCopyContent))
            {
                try
                {
                    Clipboard.SetDataObject(strCopyContent);
                    t_memoEdit.SelectedText = string.Empty;
                }
                catch (Exception ex)
                {
                    m_logger.Log(LogType.Error, ex.StackTrace, ex);
                }
            }
        }

        /// <summary>
        /// 右键菜单：撤销
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UndoCommandBinding_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
        }

        private void btnFontSizeInfo_Click(object sender, RoutedEventArgs e)
        {
            
            // Shows the current text's font size limits and its present size.
            MessageBox.Show(string.Format("最大字号:{0} 最小字号:{1}  当前字号:{2}", ViewModel.CurrentTextInfo.MaxFontSize, ViewModel.CurrentTextInfo.MinFontSize, ViewModel.CurrentTextInfo.CurFontSize));
        }


        /// <summary>
        /// 自动修改文字大小
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void t_memoEdit_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // 判断是否为用户输入, 不是则不处理
                if (!t_memoEdit.IsFocused)
                {
                    return;
                }
                // When the sizing block shows no text, the stored size resets to the maximum.
                if (txtblkFontAutoSize.Text == "")
                {
                    this.ViewModel.CurrentTextInfo.CurFontSize = this.ViewModel.CurrentTextInfo.MaxFontSize;
                }
                Int32 stepLength = 0;
                if (e.Changes.Count > 0)
                {
                    isUpdateText = 1;
                    // Layout is refreshed so ActualWidth and ActualHeight reflect the new text
                    // before they are compared with the fixed box.
                    this.txtblkFontAutoSize.UpdateLayout();
                    // Only the first change in the batch is measured.
                    TextChange text = e.Changes.ToList().First();
                    Int32 lenAdd = text.AddedLength;
                    Int32 lenOffset = text.Offset;
                    Int32 lenRemoved = text.RemovedLength;

                    // Net growth decides the branch. A replacement of equal length gives 0, so
                    // neither loop runs, but the size is still stored below.
                    stepLength = lenAdd - lenRemoved;
                    if (stepLength > 0)
                    {
                        // Shrinks by 2 while the rendered text overflows the box, clamping at the
                        // minimum. Example: min 12, size 13 becomes 12 (11 clamped up), and the
                        // next pass stops because the size equals the minimum.
                        while (txtblkFontAutoSize.Height < txtblkFontAutoSize.ActualHeight || txtblkFontAutoSize.Width < txtblkFontAutoSize.ActualWidth)
                        {
                            if (txtblkFontAutoSize.FontSize == this.ViewModel.CurrentTextInfo.MinFontSize)
                            {
                                break;
                            }
                            double fontSize = txtblkFontAutoSize.FontSize - 2;
                            txtblkFontAutoSize.FontSize = fontSize < this.ViewModel.CurrentTextInfo.MinFontSize ? this.ViewModel.CurrentTextInfo.MinFontSize : fontSize;
                            txtblkFontAutoSize.UpdateLayout();
                        }
                    }
                    if (stepLength < 0)
                    {
                        if (txtblkFontAutoSize.FontSize <= this.ViewModel.CurrentTextInfo.MaxFontSize)
                        {
                            while (true)
                            {
                                txtblkFontAutoSize.FontSize = (txtblkFontAutoSize.FontSize + 1);
                                if (txtblkFontAutoSize.FontSize - 1 == this.ViewModel.CurrentTextInfo.MaxFontSize) break;
                                txtblkFontAutoSize.UpdateLayout();
                                //自动换行时，以文字高度为准
                                if (!this.ViewModel.CurrentTextInfo.IsWrap && txtblkFontAutoSize.Width == txtblkFontAutoSize.ActualWidth) continue;
                                // Breaks for non-wrapping text once its width changed, or for
                                // wrapping text once its height differs. The step back of 1 after
                                // the loop returns to the last size that fit.
                                if (this.ViewModel.CurrentTextInfo.IsWrap == false || txtblkFontAutoSize.Height != txtblkFontAutoSize.ActualHeight) break;
                            }
                            txtblkFontAutoSize.FontSize = txtblkFontAutoSize.FontSize - 1;
                        }
                    }
                    // The fitted size is stored on the model, so the export later renders the text
                    // at exactly this size.
                    this.ViewModel.CurrentTextInfo.CurFontSize = txtblkFontAutoSize.FontSize;
                    m_logger.Log(LogType.Info, string.Format("MaxFontSize:{0} MinFontSize:{1} CurrentFontSize:{2}", this.ViewModel.CurrentTextInfo.MaxFontSize, this.ViewModel.CurrentTextInfo.MinFontSize, this.ViewModel.CurrentTextInfo.CurFontSize), null);
                }
            }
            catch (Exception ex)
            {
                m_logger.Log(LogType.Error, ex.StackTrace, ex);
            }
        }
    }
}
