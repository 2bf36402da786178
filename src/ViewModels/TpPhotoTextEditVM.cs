/*
 * Prepares the text-editing state for one photo clip. It builds cache file paths from the clip's
 * box model, reads the pixel size of the content background image, and turns each of the box
 * model's texts into an editable text entry, with the first one selected. All setup runs in the
 * constructor, which logs any failure instead of rethrowing it, so the view model can exist with
 * only some of its values set. Disposing empties the text list and then drops it.
 */
using MovieMaker.MVVM;
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using MovieMaker.Models.Model.Templates;
using Text = MovieMaker.Models.Model.Templates.Text;
using MovieMaker.TemplateModule.Models;
using System.Windows.Media.Effects;
using MovieMaker.Common.Utls;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;

namespace MovieMaker.TemplateModule.ViewModels
{
    public class TpPhotoTextEditVM : ViewModelBase
    {
        private string bgImagePath;

        private ObservableCollection<TextInfoModel> textInfos;

        private TextInfoModel currentTextInfo;
        private ILog m_logger = null;

        public ClipViewModel ClipVm { get; private set; }

        public string BgImagePath
        {
            get { return bgImagePath; }
            set { this.SetProperty(ref bgImagePath, value, "BgImagePath"); }
        }
        public string ContentBgImg { get; private set; }

        public string BuildImgPath { get; private set; }

        public ObservableCollection<TextInfoModel> TextInfos
        {
            get
            {
                return this.textInfos;
            }
            set
            {
                this.SetProperty(ref textInfos, value, "TextInfos");
            }
        }

        public TextInfoModel CurrentTextInfo
        {
            get
            {
                return currentTextInfo;
            }
            set
            {
                this.SetProperty(ref currentTextInfo, value, "CurrentTextInfo");
            }
        }

        public double ContentBgImgWidth { get; private set; }

        public double ContentBgImgHeight { get; private set; }

        public TpPhotoTextEditVM(ClipViewModel clipVM, ILog in_logger)
        {
            m_logger = in_logger;
            try
            {
                textInfos = new ObservableCollection<TextInfoModel>();
                ClipVm = clipVM;
                // Clip indexes count from zero and the file names count from one, so the clip at
                // index 2 uses bg_3.png. The cache root and the box model's Html are joined by
                // plain string concatenation, not as separate path parts.
                BgImagePath = Path.Combine(PathUtils.CachePath + clipVM.BoxModel.Html, "3dphoto\\pic", string.Format("bg_{0}.png", ClipVm.Index + 1));
                ContentBgImg = Path.Combine(PathUtils.CachePath + clipVM.BoxModel.Html, "3dphotoalbum\\pic", ClipVm.BoxModel.FontContentBgImg);
                if (string.IsNullOrWhiteSpace(ContentBgImg) || !File.Exists(ContentBgImg))
                {
                    // The constructor's own handler catches this exception, so when the image is
                    // missing, BuildImgPath stays null and no texts are loaded.
                    throw new ArgumentException("FontContentBgImg Error");
                }

                // Only the size is read; the image is released at once so its file stays free.
                using (var image = new Bitmap(ContentBgImg))
                {
                    ContentBgImgWidth = image.Width;
                    ContentBgImgHeight = image.Height;
                }

                BuildImgPath = Path.Combine(PathUtils.CachePath + clipVM.BoxModel.Html, "3dphotoalbum\\pic", ClipVm.BoxModel.FontBgImg);

                InitiaTextInfo();
            }
            catch (Exception ex)
            {
                m_logger.Log(LogType.Debug, ex.StackTrace, ex);
            }
        }

        private void InitiaTextInfo()
        {
            try
            {
                if (ClipVm?.BoxModel?.Texts != null && ClipVm.BoxModel.Texts.Count > 0)
                {
                    foreach (var text in ClipVm.BoxModel.Texts)
                    {
                        // Entries keep the order of the box model's text list.
                        textInfos.Add(TextInfoModel.TransformText(text));
                    }
                }

                if (textInfos.Count > 0)
                {
                    // The field is set directly rather than through the property, so no change
                    // notification is raised for this first selection.
                    currentTextInfo = textInfos.FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                m_logger.Log(LogType.Debug, ex.StackTrace, ex);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Clearing first makes anything holding this same collection instance see it
                // empty, and setting it to null then raises a change notification for TextInfos.
                TextInfos.Clear();
                TextInfos = null;
            }

            base.Dispose(disposing);
        }
    }
}
