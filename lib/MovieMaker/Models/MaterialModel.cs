using System.Collections.Generic;
using System.IO;

namespace MovieMaker.Models
{
    public enum MaterialType
    {
        Video,
        Img,
        Music,
        Text,
        Filter,
        Element,
        Animation,
        Graffiti,
        Template
    }

    public enum MediaType
    {
        Videos,
        Pictures,
        Musics
    }

    /// <summary>
    /// A media item of the project: a user's file, or a system material such as a text effect.
    /// </summary>
    public class MaterialModel
    {
        public string ID { get; set; }

        public string FileName { get; set; }

        public string DisplayName { get; set; }

        public string FileFormat { get; set; }

        public long FileSize { get; set; }

        public string ThumImagePath { get; set; }

        public string PreviewPath { get; set; }

        public string SourceFileAddress { get; set; }

        public string NotFoundThumImage { get; set; }

        public string EditUrl { get; set; }

        public string FullScreenUrl { get; set; }

        public string PlayUrl { get; set; }

        public string TextVideoPath { get; set; }

        public string MaterialPath { get; set; }

        public string EffectName { get; set; }

        /// <summary>
        /// Kind of text effect; empty for anything that is not a text.
        /// </summary>
        public string TextType { get; set; } = "";

        public MaterialType _Type { get; set; }

        public MediaType Category { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        /// <summary>
        /// Length in frames.
        /// </summary>
        public int FpsLength { get; set; }

        public bool IsNotFound { get; set; }

        public bool IsSystem { get; set; }

        public Dictionary<string, string> EffectJson { get; set; } = new Dictionary<string, string>();

        public override string ToString()
        {
            return DisplayName ?? Path.GetFileName(SourceFileAddress ?? "");
        }
    }
}
