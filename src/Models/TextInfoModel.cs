/*
 * Exposes one template Text item as a bindable model for an editor. TransformText copies the
 * Text's values straight into the backing fields and keeps a reference to that same Text. Views
 * then read and change the values through properties whose setters all go through SetProperty from
 * ViewModelBase. TransformTextInfo writes the edited content and font size back into the kept Text
 * and returns that instance, so a model must come from TransformText before it is converted back.
 */
using MovieMaker.MVVM;
using MovieMaker.Models.Model.Templates;
using System.Windows;

namespace MovieMaker.TemplateModule.Models
{
    public class TextInfoModel:ViewModelBase
    {
        /// <summary>
        /// Filled from Text.MarginLeftForImage, and with marginTopForImage it seeds marginToImage;
        /// the two setters are separate, so later changes to one do not update the other.
        /// </summary>
        private double marginLeftForImage;
        private double marginTopForImage;
        private double fontWidth;
        private double fontHeight;
        private double angle;
        private bool isBold;
        private string fontFamily;
        private string fontColor;
        /// <summary>
        /// Filled from Text.TextAlignment and held as a string.
        /// </summary>
        private string fontAlignment;
        private bool isWrap;
        private bool isShadow;
        private string fontContent;
        /// <summary>
        /// Copied from Text.WholeScaleForEdit.
        /// </summary>
        private double scaleForEdit;
        private double maxFontSize;
        private double minFontSize;
        /// <summary>
        /// Filled from Text.FontSize, and besides fontContent the only value that TransformTextInfo
        /// writes back.
        /// </summary>
        private double curFontSize;
        private string marginToEdit;
        /// <summary>
        /// Built as Thickness(left, top, 0, 0); with offsets 40 and 25 it becomes Thickness(40, 25,
        /// 0, 0), so right and bottom start at zero.
        /// </summary>
        private Thickness marginToImage;
        /// <summary>
        /// The same Text instance passed to TransformText, kept so changes can be written back into
        /// it; it stays null for a model made with the parameterless constructor.
        /// </summary>
        private Text text;

        #region Model的影响的字段
        /// <summary>
        /// 切片的顶点坐标以及尺寸
        /// </summary>
        public double MarginLeftForImage { get => marginLeftForImage; set => SetProperty(ref marginLeftForImage, value); }
        public double MarginTopForImage { get => marginTopForImage; set => SetProperty(ref marginTopForImage, value); }
        /// <summary>
        /// 文本宽度
        /// </summary>
        public double FontWidth { get => fontWidth; set => SetProperty(ref fontWidth, value); }
        /// <summary>
        /// 文本高度
        /// </summary>
        public double FontHeight { get => fontHeight; set => SetProperty(ref fontHeight, value); }
        /// <summary>
        /// 旋转角度
        /// </summary>
        public double Angle { get => angle; set => SetProperty(ref angle, value); }
        /// <summary>
        /// 是否粗体
        /// </summary>
        public bool IsBold { get => isBold; set => SetProperty(ref isBold, value); }
        /// <summary>
        /// 字体
        /// </summary>
        public string FontFamily { get => fontFamily; set => SetProperty(ref fontFamily, value); }
        /// <summary>
        /// 文本颜色
        /// </summary>
        public string FontColor { get => fontColor; set => SetProperty(ref fontColor, value); }
        /// <summary>
        /// 水平对齐
        /// </summary>
        public string FontAlignment { get => fontAlignment; set => SetProperty(ref fontAlignment, value); }
        /// <summary>
        /// 文本自动换行
        /// </summary>
        public bool IsWrap { get => isWrap; set => SetProperty(ref isWrap, value); }
        /// <summary>
        /// 是否显示阴影
        /// </summary>
        public bool IsShadow { get => isShadow; set => SetProperty(ref isShadow, value); }
        /// <summary>
        /// 文本内容
        /// </summary>
        public string FontContent { get => fontContent; set => SetProperty(ref fontContent, value); }
        /// <summary>
        /// 缩放以适应当前预览程序
        /// </summary>
        public double ScaleForEdit { get => scaleForEdit; set => SetProperty(ref scaleForEdit, value); }
        /// <summary>
        /// 文本缩放最大倍数
        /// </summary>
        public double MaxFontSize { get => maxFontSize; set => SetProperty(ref maxFontSize, value); }
        /// <summary>
        /// 文本缩放最小倍数
        /// </summary>
        public double MinFontSize { get => minFontSize; set => SetProperty(ref minFontSize, value); }
        /// <summary>
        /// 文本大小
        /// </summary>
        public double CurFontSize { get => curFontSize; set => SetProperty(ref curFontSize, value); }
        /// <summary>
        /// 文本偏移量
        /// </summary>
        public string MarginToEdit { get => marginToEdit; set => SetProperty(ref marginToEdit, value); }
        #endregion

        #region 可修改的属性
        /// <summary>
        /// 设置文本切片的偏移量
        /// </summary>
        public Thickness MarginToImage { get => marginToImage; set => SetProperty(ref marginToImage, value); }
        #endregion

        /// <summary>
        /// Leaves every field at its default, including text, so calling TransformTextInfo on such
        /// a model throws NullReferenceException when it reaches text.
        /// </summary>
        public TextInfoModel()
        {

        }
        /// <summary>
        /// 将Text转为TextInfoModel
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static TextInfoModel TransformText(Text text)
        {

            // The object initializer assigns backing fields rather than properties, so the copying
            // does not go through SetProperty.
            TextInfoModel textInfoModel = new TextInfoModel()
            {
                angle = text.Angle,
                curFontSize = text.FontSize,
                fontColor = text.FontColor,
                fontContent = text.FontContent,
                fontFamily = text.FontFamily,
                fontHeight = text.Height,
                fontWidth = text.Width,
                isBold = text.IsBold,
                isShadow = text.IsShadow,
                isWrap = text.IsWrap,
                marginLeftForImage = text.MarginLeftForImage,
                marginTopForImage = text.MarginTopForImage,
                maxFontSize = text.MaxFontSize,
                minFontSize = text.MinFontSize,
                scaleForEdit = text.WholeScaleForEdit,
                fontAlignment=text.TextAlignment,
                marginToEdit = text.MarginToEdit,
                marginToImage = new Thickness(text.MarginLeftForImage,text.MarginTopForImage,0,0),
                text = text
            };

            return textInfoModel;
        }

        /// <summary>
        /// 将TextInfoModel转为Text
        /// </summary>
        /// <param name="textInfo"></param>
        /// <returns></returns>
        public static Text TransformTextInfo(TextInfoModel textInfo)
        {
            // Changes the original Text in place; angle, colour, margins and the other edited
            // values are not copied back, so only content and size edits reach the template.
            textInfo.text.FontContent = textInfo.FontContent;
            textInfo.text.FontSize = textInfo.curFontSize;
            // Returns the same instance that was given to TransformText, not a new Text.
            return textInfo.text;
        }
    }
}
