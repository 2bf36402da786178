using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using MovieMaker.Models.Model.ResourceUpdateModels;

namespace MovieMaker.Models.Model.Templates
{
    /// <summary>
    /// One template of the picker, with the absolute paths of its files.
    /// </summary>
    public class TemplateModel : INotifyPropertyChanged
    {
        private bool m_enable = true;
        private bool m_isDownload;
        private bool m_isDownloading;
        private int m_dnldProgress;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; set; }

        /// <summary>
        /// The preview page.
        /// </summary>
        public string URL { get; set; }

        public string Image { get; set; }

        public string TpCatelog { get; set; }

        /// <summary>
        /// False when the template needs a newer version of the program.
        /// </summary>
        public bool Enable
        {
            get { return m_enable; }
            set { m_enable = value; Notify(); }
        }

        /// <summary>
        /// True for a catalog template that is downloaded on demand.
        /// </summary>
        public bool IsNewTp { get; set; }

        public bool IsDownload
        {
            get { return m_isDownload; }
            set { m_isDownload = value; Notify(); }
        }

        public bool IsDownloading
        {
            get { return m_isDownloading; }
            set { m_isDownloading = value; Notify(); }
        }

        public int DnldProgress
        {
            get { return m_dnldProgress; }
            set { m_dnldProgress = value; Notify(); }
        }

        /// <summary>
        /// The C# project of the template.
        /// </summary>
        public string ProjectFile { get; set; }

        /// <summary>
        /// The template's XML descriptor.
        /// </summary>
        public string BinFile { get; set; }

        public string CppProjectFile { get; set; }

        public string BgMusic { get; set; }

        public List<StageModel> Stages { get; set; } = new List<StageModel>();

        public ClientCategoryFile ElementModel { get; set; }

        /// <summary>
        /// Reloads the stages from the template's XML descriptor. Each clip's placeholder, or the
        /// template's where the clip names none, is made absolute in the template's folder; Html
        /// stays as written.
        /// </summary>
        public void RefreshStage()
        {
            if (!File.Exists(BinFile))
            {
                return;
            }
            Stages = TemplateXmlEntity.Load(BinFile).Stages;
        }

        private void Notify([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    public class StageModel
    {
        public string Name { get; set; }

        public List<ClipNode> Clips { get; set; } = new List<ClipNode>();
    }

    /// <summary>
    /// One slot of a template.
    /// </summary>
    public class ClipNode
    {
        public string ID { get; set; }

        public int Index { get; set; }

        public bool CanReplace { get; set; } = true;

        public bool CanEditText { get; set; }

        public string NullFile { get; set; }

        /// <summary>
        /// Length as "mm:ss".
        /// </summary>
        public string Time { get; set; }

        /// <summary>
        /// The text effect's page; "" when the slot has none.
        /// </summary>
        public string Html { get; set; } = "";

        public string EffectIDs { get; set; }

        public string FontBgImg { get; set; }

        public string FontContentBgImg { get; set; }

        public string FontInitBgImg { get; set; }

        public string FontEditType { get; set; }

        public string UpdateFontReplayId { get; set; }

        public string FontContent { get; set; }

        public List<Text> Texts { get; set; } = new List<Text>();
    }

    /// <summary>
    /// One editable caption of a slot.
    /// </summary>
    public class Text
    {
        public string ClipID { get; set; }

        public double Angle { get; set; }

        public double FontSize { get; set; }

        public string FontColor { get; set; }

        public string FontContent { get; set; }

        public string FontFamily { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public bool IsBold { get; set; }

        public bool IsShadow { get; set; }

        public bool IsWrap { get; set; }

        public double MarginLeftForImage { get; set; }

        public double MarginTopForImage { get; set; }

        public double MaxFontSize { get; set; }

        public double MinFontSize { get; set; }

        public double WholeScaleForEdit { get; set; } = 1;

        public string TextAlignment { get; set; }

        public string MarginToEdit { get; set; }
    }

    /// <summary>
    /// The template descriptor, written as &lt;name&gt;.xml beside the template's files; its
    /// file names are relative to that folder.
    /// </summary>
    [XmlRoot("Template")]
    public class TemplateXmlEntity
    {
        public string Name { get; set; }

        public string BinFile { get; set; }

        public string CppFile { get; set; }

        public string CsharpFile { get; set; }

        public string BgMusic { get; set; }

        public string Image { get; set; }

        public string NullFile { get; set; }

        public List<StageModel> Stages { get; set; } = new List<StageModel>();

        /// <summary>
        /// Reads a descriptor. Each clip's placeholder, or the template's where the clip names
        /// none, is made absolute in the descriptor's folder.
        /// </summary>
        public static TemplateXmlEntity Load(string xmlFile)
        {
            TemplateXmlEntity entity;
            using (var stream = File.OpenRead(xmlFile))
            {
                entity = (TemplateXmlEntity)new XmlSerializer(typeof(TemplateXmlEntity)).Deserialize(stream);
            }
            string dir = Path.GetDirectoryName(Path.GetFullPath(xmlFile));
            foreach (var clip in entity.Stages.SelectMany(stage => stage.Clips))
            {
                string nullFile = clip.NullFile ?? entity.NullFile;
                clip.NullFile = string.IsNullOrEmpty(nullFile) ? nullFile : Path.Combine(dir, nullFile);
            }
            return entity;
        }
    }
}
