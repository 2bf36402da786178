/*
 * Edits up to two lines of caption text for one comic-book template clip, drawing them onto the
 * clip's background picture as a preview and mirroring them into WPF labels. The constructor
 * resolves the clip's picture folders and loads two private font files. It then seeds the editor
 * from the clip's saved texts, or from the template's default content split on commas, and runs
 * the text-changed handler once. Each text change keeps the first two lines and redraws the
 * picture for the clip ID through SetText. ShowLableText then shortens any line wider than its
 * label and writes the result back to the editor. OK saves the drawn picture as PNG and stores the
 * editor lines on the clip, while Close only resets isUpdateText.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MovieMaker.Common.Utls;
using MovieMaker.DependencyInjection;
using MovieMaker.Infrastructure.Interfaces;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using MovieMaker.TemplateModule.ViewModels;

namespace MovieMaker.TemplateModule
{
    /// <summary>
    /// ComicBookText
    /// </summary>
    public partial class TPComicBookTextWindow : Window
    {
        /// <summary>
        /// The clip being edited; its ID picks the drawing layout and label set, and its BoxModel
        /// names the background files.
        /// </summary>
        public ClipViewModel ClipVm { get; private set; }
        /// <summary>
        /// Set to 1 by every text change and back to 0 by the close button; OK leaves it as it is.
        /// </summary>
        public int isUpdateText = 0;
        private string imgUrl = "";
        /// <summary>
        /// Relative folder for the picture that text is drawn on and saved to; the constructor
        /// prefixes it with the clip's cache folder.
        /// </summary>
        private string PlayBgPath3d = @"3dphotoalbum\pic";
        /// <summary>
        /// Relative folder for the backdrop shown behind the preview, made absolute in the
        /// constructor the same way.
        /// </summary>
        private string bgPath3d = @"3dphoto\pic";
        private ILog m_logger;
        private ISkinManger m_skinManger;
        /// <summary>
        /// Holds the font loaded from TREKKER2.TTF; only Families[0] is read, for drawing and for
        /// labels.
        /// </summary>
        private PrivateFontCollection privateFonts0 = new PrivateFontCollection();
        /// <summary>
        /// Holds the font loaded from COMIC.TTF, read the same way through Families[0].
        /// </summary>
        private PrivateFontCollection privateFonts1 = new PrivateFontCollection();
        /// <summary>
        /// Turns a private font's family name into a WPF FontFamily for the labels.
        /// </summary>
        System.Windows.Media.FontFamilyConverter con = new System.Windows.Media.FontFamilyConverter();
        /// <summary>
        /// Caret position remembered while a line is shortened and restored after the editor text
        /// is rewritten; 0 means nothing to restore.
        /// </summary>
        private int selectStart = 0;

        public TPComicBookTextWindow()
        {
            this.InitializeComponent();
            m_logger = Application.Current.GetService<ILog>();
            m_skinManger = Application.Current.GetService<ISkinManger>();
            // Ties the editor to the main window so it stays in front of it.
            this.Owner = Application.Current.MainWindow;
        }

        public TPComicBookTextWindow(ClipViewModel clipVm) : this()
        {
            // Fonts must be loaded before anything draws, because SetText reads Families[0] from
            // both collections.
            InitFontFamily();

            // CachePath and the clip's Html are joined by plain concatenation, then the relative
            // folder is appended with Path.Combine.
            PlayBgPath3d = Path.Combine(PathUtils.CachePath + clipVm.BoxModel.Html, PlayBgPath3d);
            bgPath3d = Path.Combine(PathUtils.CachePath + clipVm.BoxModel.Html, bgPath3d);


            m_logger.Log(LogType.Info, "TpComicBookText PlayBgPath3d:" + PlayBgPath3d, null);
            m_logger.Log(LogType.Info, "TpComicBookText bgPath3d:" + bgPath3d, null);
            m_logger.Log(LogType.Info, "TpComicBookText clipVm.OldImgSource:" + clipVm.OldImgSource, null);

            if (clipVm.OldImgSource != "")
            {
                imgUrl = clipVm.OldImgSource;
            }
            else
            {
                imgUrl = clipVm.ImgSource.ToString().Replace("file:///", "");
            }

            // The editor takes a System.Drawing font, like the System.Drawing colours SetSkin
            // gives it.
            t_memoEdit.Font = new System.Drawing.Font("ArialMT", 16);


            ClipVm = clipVm;
            // Loads the backgrounds before the handler below draws text on top of them.
            setImg();
            // A clip with no saved texts gets the template's default caption, so the block below
            // always has texts to load.
            if (clipVm.Texts == null)
            {
                InitText();
            }

            if (clipVm.Texts != null)
            {
                for (int i = 0; i < clipVm.Texts.Count; i++)
                {
                    // Each text is followed by CRLF, so the editor ends with an empty line; Texts
                    // ["A", "B"] give "A\r\nB\r\n", which the handler splits into "A", "B", "" and
                    // keeps "A", "B".
                    t_memoEdit.Text += clipVm.Texts[i] + "\r\n";
                }
                // Called directly so the picture and labels reflect the loaded text before the
                // user types anything.
                t_memoEdit_TextChanged(null, null);
            }

            SetSkin();
            // Shows the panel named cefplayDockPanel in place of playDockPanel.
            playDockPanel.Visibility = Visibility.Hidden;
            cefplayDockPanel.Visibility = Visibility.Visible;
        }

        public void InitFontFamily()
        {
            // Both font files live in the FontFamily folder under the application path, joined by
            // concatenation with a leading backslash.
            privateFonts0.AddFontFile(PathUtils.AppPath + "\\FontFamily\\TREKKER2.TTF");
            privateFonts1.AddFontFile(PathUtils.AppPath + "\\FontFamily\\COMIC.TTF");
        }

        /// <summary>
        /// Gives each preview label the family name of one of the two private fonts; the lbl3d1
        /// labels and lbl3d8s take the TREKKER2 face, the rest the COMIC face.
        /// </summary>
        public void SetLableFontFamily()
        {
            lbl3d1.FontFamily = (System.Windows.Media.FontFamily)con.ConvertFromString(privateFonts0.Families[0].Name);
            lbl3d1_1.FontFamily = (System.Windows.Media.FontFamily)con.ConvertFromString(privateFonts0.Families[0].Name);
            lbl3d1s.FontFamily = (System.Windows.Media.FontFamily)con.ConvertFromString(privateFonts0.Families[0].Name);
            lbl3d1s_1.FontFamily = (System.Windows.Media.FontFamily)con.ConvertFromString(privateFonts0.Families[0].Name);
            lbl3d2.FontFamily = (System.Windows.Media.FontFamily)con.ConvertFromString(privateFonts1.Families[0].Name);
            lbl3d4.FontFamily = (System.Windows.Media.FontFamily)con.ConvertFromString(privateFonts1.Families[0].Name);
            lbl3d5.FontFamily = (System.Windows.Media.FontFamily)con.ConvertFromString(privateFonts1.Families[0].Name);
            lbl3d5s.FontFamily = (System.Windows.Media.FontFamily)con.ConvertFromString(privateFonts1.Families[0].Name);
            lbl3d5.FontFamily = (System.Windows.Media.FontFamily)con.ConvertFromString(privateFonts1.Families[0].Name);
            lbl3d8.FontFamily = (System.Windows.Media.FontFamily)con.ConvertFromString(privateFonts1.Families[0].Name);
            lbl3d8s.FontFamily = (System.Windows.Media.FontFamily)con.ConvertFromString(privateFonts0.Families[0].Name);

        }

        /// <summary>
        /// 更新替换文字的值
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void t_memoEdit_TextChanged(object sender, System.EventArgs e)
        {
            // Splits on CRLF only; Regex.Split returns at least one element even for empty text,
            // so text[0] always exists further on.
            string[] lines = Regex.Split(t_memoEdit.Text, "\r\n", RegexOptions.IgnoreCase);
            List<string> shownLines = new List<string>();
            for (int i = 0; i < lines.Length; i++)
            {
                shownLines.Add(lines[i]);
                // Stops after the second line, so at most two lines reach the picture and labels;
                // "a\r\nb\r\nc" gives "a", "b".
                if (i == 1)
                    break;
            }
            // The picture is drawn from the split lines before ShowLableText shortens any of them.
            SetText(shownLines);

            isUpdateText = 1;

            // Each clip ID has its own labels: Clip0, Clip4 and Clip6/Clip7 show two lines, Clip1
            // and Clip3 one, and other IDs update no labels.
            if (ClipVm.ID == "Clip0")
            {
                ShowLableText(lbl3d1, lbl3d1_1, shownLines, lbl3d1s, lbl3d1s_1, 2);
            }
            else if (ClipVm.ID == "Clip1")
            {
                ShowLableText(lbl3d2, null, shownLines, null, null, 1);
            }
            else if (ClipVm.ID == "Clip3")
            {
                ShowLableText(lbl3d4, null, shownLines, null, null, 1);
            }
            if (ClipVm.ID == "Clip4")
            {
                ShowLableText(lbl3d5, null, shownLines, lbl3d5s, null, 2);
            }
            if (ClipVm.ID == "Clip7" || ClipVm.ID == "Clip6")
            {
                ShowLableText(lbl3d8, null, shownLines, lbl3d8s, null, 2);
            }
        }

        /// <summary>
        /// Redraws the clip's clean background with the given lines at fixed pixel positions,
        /// sizes, colours and rotations per clip ID; text must hold one or two lines.
        /// </summary>
        public void SetText(List<string> text)
        {
            if (ClipVm.ID == "Clip0")
            {
                // The background is reloaded before every redraw, so text from the previous
                // keystroke is not left on the picture; the previous picture is released.
                var oldImage = playPanel.Image;
                playPanel.Image = System.Drawing.Image.FromFile(Path.Combine(PlayBgPath3d, ClipVm.BoxModel.FontContentBgImg));
                oldImage?.Dispose();

                Graphics graphics = Graphics.FromImage(playPanel.Image);
                SolidBrush f_color = new SolidBrush(System.Drawing.Color.FromArgb(221, 50, 16));
                SolidBrush shadow_color = new SolidBrush(System.Drawing.Color.FromArgb(48, 52, 49));

                Font f_font = new System.Drawing.Font(privateFonts0.Families[0], 56, GraphicsUnit.Pixel);
                // The rotation turns about the image origin, not the rectangle, so the rectangles
                // are positions in the rotated frame.
                graphics.RotateTransform(-10);
                // The shadow is drawn first, 5 pixels left of and 4 pixels below the main text, so
                // the red text lands on top of it.
                graphics.DrawString(text[0], f_font, shadow_color, new System.Drawing.Rectangle(670, 364, 480, 90));
                graphics.DrawString(text[0], f_font, f_color, new System.Drawing.Rectangle(675, 360, 480, 90));
                if (text.Count == 2)
                {
                    // A new Graphics starts with no transform, so it applies its own -10 degree
                    // rotation for the larger second line.
                    Graphics graphics2 = Graphics.FromImage(playPanel.Image);
                    f_font.Dispose();
                    f_font = new System.Drawing.Font(privateFonts0.Families[0], 68, GraphicsUnit.Pixel);
                    graphics2.RotateTransform(-10);
                    graphics2.DrawString(text[1], f_font, shadow_color, new System.Drawing.Rectangle(800, 434, 230, 90));
                    graphics2.DrawString(text[1], f_font, f_color, new System.Drawing.Rectangle(805, 430, 230, 90));
                    graphics2.Dispose();
                }
                // Each redraw releases its GDI objects.
                graphics.Dispose();
                f_font.Dispose();
                f_color.Dispose();
                shadow_color.Dispose();
                playPanel.Refresh();
            }
            if (ClipVm.ID == "Clip1")
            {
                // Clip1 and Clip3 draw only the first line, in bold COMIC, through WriteImgText,
                // which also disposes the brush created here.
                WriteImgText(text[0], new SolidBrush(System.Drawing.Color.FromArgb(49, 37, 55)), privateFonts1.Families[0], 36, -8, new System.Drawing.Rectangle(165, 230, 420, 50), true);
            }
            if (ClipVm.ID == "Clip3")
            {
                WriteImgText(text[0], new SolidBrush(System.Drawing.Color.FromArgb(53, 25, 2)), privateFonts1.Families[0], 46, 1, new System.Drawing.Rectangle(100, 160, 360, 70), true);
            }
            if (ClipVm.ID == "Clip4")
            {
                // Reloads the clean background as in the Clip0 branch, so earlier text does not
                // remain.
                var oldImage = playPanel.Image;
                playPanel.Image = System.Drawing.Image.FromFile(Path.Combine(PlayBgPath3d, ClipVm.BoxModel.FontContentBgImg));
                oldImage?.Dispose();
                Graphics graphics = Graphics.FromImage(playPanel.Image);
                SolidBrush f_color = new SolidBrush(System.Drawing.Color.FromArgb(53, 25, 2));
                System.Drawing.FontStyle fontStyle = System.Drawing.FontStyle.Regular;
                fontStyle |= System.Drawing.FontStyle.Bold;
                Font f_font = new System.Drawing.Font(privateFonts1.Families[0], 36, fontStyle, GraphicsUnit.Pixel);
                graphics.RotateTransform(1);
                graphics.DrawString(text[0], f_font, f_color, new System.Drawing.Rectangle(450, 115, 110, 50));
                playPanel.Refresh();
                // The second line uses a larger regular COMIC font in a pale colour, below and to
                // the left of the first.
                if (text.Count == 2)
                {
                    Graphics graphics2 = Graphics.FromImage(playPanel.Image);
                    f_color.Dispose();
                    f_font.Dispose();
                    f_color = new SolidBrush(System.Drawing.Color.FromArgb(251, 241, 193));
                    f_font = new System.Drawing.Font(privateFonts1.Families[0], 58, GraphicsUnit.Pixel);
                    graphics2.RotateTransform(1);
                    graphics2.DrawString(text[1], f_font, f_color, new System.Drawing.Rectangle(240, 160, 395, 70));
                    graphics2.Dispose();
                    playPanel.Refresh();
                }
                graphics.Dispose();
                f_font.Dispose();
                f_color.Dispose();
            }
            if (ClipVm.ID == "Clip7" || ClipVm.ID == "Clip6")
            {
                var oldImage = playPanel.Image;
                playPanel.Image = System.Drawing.Image.FromFile(Path.Combine(PlayBgPath3d, ClipVm.BoxModel.FontContentBgImg));
                oldImage?.Dispose();
                Graphics graphics = Graphics.FromImage(playPanel.Image);
                SolidBrush f_color = new SolidBrush(System.Drawing.Color.FromArgb(28, 28, 29));
                System.Drawing.FontStyle fontStyle = System.Drawing.FontStyle.Regular;
                fontStyle |= System.Drawing.FontStyle.Bold;
                Font f_font = new System.Drawing.Font(privateFonts1.Families[0], 54, fontStyle, GraphicsUnit.Pixel);
                graphics.RotateTransform(6);
                graphics.DrawString(text[0], f_font, f_color, new System.Drawing.Rectangle(710, 10, 400, 70));
                playPanel.Refresh();
                if (text.Count == 2)
                {
                    Graphics graphics2 = Graphics.FromImage(playPanel.Image);
                    f_color.Dispose();
                    f_font.Dispose();
                    f_color = new SolidBrush(System.Drawing.Color.FromArgb(255, 255, 255));
                    // For Clip6 and Clip7 the second line switches to the TREKKER2 face at 72
                    // pixels, white and still bold.
                    f_font = new System.Drawing.Font(privateFonts0.Families[0], 72, fontStyle, GraphicsUnit.Pixel);

                    graphics2.RotateTransform(6);
                    graphics2.DrawString(text[1], f_font, f_color, new System.Drawing.Rectangle(690, 95, 610, 90));
                    graphics2.Dispose();
                    playPanel.Refresh();
                }
                graphics.Dispose();
                f_font.Dispose();
                f_color.Dispose();
            }
        }

        /// <summary>
        /// Fits lines into labels: a line wider than its label loses its last character, one per
        /// call, and goes to the label and its optional background twin. The second line is handled
        /// only when textNum is 2. The editor text is then rewritten from the result.
        /// </summary>
        public List<string> ShowLableText(Label lable1, Label lablebg1, List<string> text, Label lable2, Label lablebg2, int textNum)
        {
            // chectext is the caller's list itself, so shortening a line here also changes the
            // caller's list.
            List<string> chectext = text;
            if (IsTextTrimmed(lable1, chectext[0]))
            {
                chectext[0] = chectext[0].Substring(0, chectext[0].Length - 1);
                if (t_memoEdit.SelectionStart != 0)
                {
                    // Remembers the caret and moves it back one if it lies past the shortened
                    // line; typing a 12th character with the caret at 12 trims the line to 11, so
                    // 11 is kept.
                    selectStart = t_memoEdit.SelectionStart;
                    if (selectStart > chectext[0].Length)
                    {
                        selectStart = t_memoEdit.SelectionStart - 1;
                    }
                }
            }
            lable1.Content = chectext[0];
            if (lablebg1 != null)
            {
                lablebg1.Content = chectext[0];
            }
            if (textNum == 2)
            {
                if (chectext.Count >= 2)
                {
                    if (IsTextTrimmed(lable2, chectext[1]))
                    {
                        chectext[1] = chectext[1].Substring(0, chectext[1].Length - 1);
                        if (t_memoEdit.SelectionStart != 0)
                        {
                            selectStart = t_memoEdit.SelectionStart;
                            // The caret index counts the first line and the CRLF separator, so it
                            // is compared with the two lines joined.
                            if (selectStart > (chectext[0] + "\r\n" + chectext[1]).Length)
                            {
                                selectStart = t_memoEdit.SelectionStart - 1;
                            }
                        }
                    }
                    lable2.Content = chectext[1];
                    if (lablebg2 != null)
                    {
                        lablebg2.Content = chectext[1];
                    }
                }
                else if (chectext[0] == "")
                {
                    lable1.Content = "";
                    if (lablebg1 != null)
                    {
                        lablebg1.Content = "";
                    }
                    if (lable2 != null)
                    {
                        lable2.Content = "";
                        if (lablebg2 != null)
                        {
                            lablebg2.Content = "";
                        }
                    }
                }
            }

            // Rewriting the editor drops any third or later lines and applies the trims made
            // above.
            if (chectext.Count >= 2)
            {
                t_memoEdit.Text = chectext[0] + "\r\n" + chectext[1];
            }
            else
            {
                t_memoEdit.Text = chectext[0];
            }

            // When the caret sits at 0 after the rewrite, a remembered position is restored once
            // and then cleared.
            if (t_memoEdit.SelectionStart == 0 && selectStart != 0)
            {
                t_memoEdit.SelectionStart = selectStart;
                selectStart = 0;
            }

            return chectext;
        }


        private void SetSkin()
        {
            // Only the darkskin and lighterskin names, in any case, change the editor colours;
            // other skins leave them unchanged.
            if (m_skinManger.CurrentSkin.Equals("darkskin", System.StringComparison.OrdinalIgnoreCase))
            {
                t_memoEdit.ForeColor = System.Drawing.ColorTranslator.FromHtml("#F7F7F7");
                t_memoEdit.BackColor = System.Drawing.ColorTranslator.FromHtml("#0f1014");
            }
            else if (m_skinManger.CurrentSkin.Equals("lighterskin", System.StringComparison.OrdinalIgnoreCase))
            {
                t_memoEdit.ForeColor = System.Drawing.ColorTranslator.FromHtml("#545965");
                t_memoEdit.BackColor = System.Drawing.ColorTranslator.FromHtml("#e2e2e2");
            }
        }

        /// <summary>
        /// 保存图片
        /// </summary>
        public void SaveText()
        {
            // Writes the drawn picture as PNG under the FontBgImg name, separate from the
            // FontContentBgImg background it is redrawn from, so the clean background file is not
            // overwritten.
            playPanel.Image.Save(Path.Combine(PlayBgPath3d, ClipVm.BoxModel.FontBgImg), System.Drawing.Imaging.ImageFormat.Png);
        }

        /// <summary>
        /// Fills Texts from the template's default content split on commas; "Title,Sub" becomes
        /// "Title" and "Sub".
        /// </summary>
        public void InitText()
        {
            List<string> tempText = new List<string>();
            string[] parts = Regex.Split(ClipVm.BoxModel.FontContent, ",", RegexOptions.IgnoreCase);
            for (int i = 0; i < parts.Length; i++)
            {
                tempText.Add(parts[i]);
            }
            ClipVm.Texts = tempText;
        }

        public void setImg()
        {
            // Index counts from 0 while backdrop names count from 1, so Index 0 loads bg_1.png.
            int num = ClipVm.Index + 1;
            playPanel.Image = System.Drawing.Image.FromFile(Path.Combine(PlayBgPath3d, ClipVm.BoxModel.FontContentBgImg));
            bg3d.Source = GetImage(Path.Combine(bgPath3d, string.Format("bg_{0}.png", num)));
        }

        public static ImageSource GetImage(string imagePath)
        {
            return ImageSourceUtil.GetImageSource(imagePath);
        }

        /// <summary>
        /// Reloads the clean background and draws one string with the given brush, font family,
        /// pixel size, rotation in degrees and rectangle. It then disposes the brush it was handed,
        /// so callers must pass a brush they no longer need.
        /// </summary>
        public void WriteImgText(string text, System.Drawing.SolidBrush solidBrush, System.Drawing.FontFamily fontFamily, int fontSize, int rotateTransform, System.Drawing.Rectangle rec, bool isBlod)
        {
            var oldImage = playPanel.Image;
            playPanel.Image = System.Drawing.Image.FromFile(Path.Combine(PlayBgPath3d, ClipVm.BoxModel.FontContentBgImg));
            oldImage?.Dispose();
            Graphics graphics = Graphics.FromImage(playPanel.Image);
            SolidBrush f_color = solidBrush;
            Font f_font;
            System.Drawing.FontStyle fontStyle = System.Drawing.FontStyle.Regular;
            // isBlod only adds Bold to the style; both branches otherwise build the same font.
            if (isBlod)
            {
                fontStyle |= System.Drawing.FontStyle.Bold;
                f_font = new System.Drawing.Font(fontFamily, fontSize, fontStyle, GraphicsUnit.Pixel);
            }
            else
            {
                f_font = new System.Drawing.Font(fontFamily, fontSize, fontStyle, GraphicsUnit.Pixel);
            }

            graphics.RotateTransform(rotateTransform);
            graphics.DrawString(text, f_font, f_color, rec);
            graphics.Dispose();
            f_font.Dispose();
            f_color.Dispose();
            playPanel.Refresh();
        }

        /// <summary>
        /// Measures text in the TextBlock's font and reports whether it is wider than two rows;
        /// with rowWidth 150, text up to 300 wide counts as fitting.
        /// </summary>
        private bool IsTextTrimmed(TextBlock textBlock, string text,double rowWidth)
        {
            var formattedText = new FormattedText(
                text,
                System.Threading.Thread.CurrentThread.CurrentCulture,
                textBlock.FlowDirection,
                new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch),
                textBlock.FontSize,
                textBlock.Foreground);

            return formattedText.Width > (rowWidth) * 2;
        }

        private bool IsTextTrimmed(Label lable, string text)
        {
            var formattedText = new FormattedText(
                text,
                System.Threading.Thread.CurrentThread.CurrentCulture,
                lable.FlowDirection,
                new Typeface(lable.FontFamily, lable.FontStyle, lable.FontWeight, lable.FontStretch),
                lable.FontSize,
                lable.Foreground);

            // Keeps a 2-unit margin, so a label 200 wide trims text measuring over 198; a label
            // whose Width is unset (NaN) never trims, since any comparison with NaN is false.
            return formattedText.Width > lable.Width - 2;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Saves the picture first, then clears and refills the clip's existing Texts list, so
            // any other holder of that list sees the new lines.
            SaveText();
            if (ClipVm.Texts == null)
            {
                ClipVm.Texts = new List<string>();
            }
            string[] lines = Regex.Split(t_memoEdit.Text, "\r\n", RegexOptions.IgnoreCase);
            ClipVm.Texts.Clear();

            for (int i = 0; i < lines.Length; i++)
            {
                ClipVm.Texts.Add(lines[i]);
            }

            this.Close();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closes without saving the picture or copying the editor lines to the clip.
            isUpdateText = 0;
            this.Close();
        }

        private void headerRow_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                // DragMove needs the left button held; any exception it throws is swallowed, so a
                // failed drag leaves the window where it is.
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
    }
}
