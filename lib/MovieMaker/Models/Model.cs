using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using MovieMaker.Models.JsonModels;
using MovieMaker.Models.Model.RatioModel;

namespace MovieMaker.Models.Model
{
    /// <summary>
    /// Where playback stands, in frames and as time strings.
    /// </summary>
    public class PlayProgressInfo : EventArgs
    {
        public int TotalFrameNo { get; set; }

        public int CurrentFrameNo { get; set; }

        public string CurrentTimeStr { get; set; }

        public string TotalTimeStr { get; set; }
    }

    public class ProgressModel
    {
        public int ProgressValue { get; set; }
    }

    /// <summary>
    /// The record of a recently saved project.
    /// </summary>
    public class RecentProjectModel
    {
        public string CppSavePath { get; set; }

        public DateTime CreateTime { get; set; }

        public string CsharpSavePath { get; set; }

        public string DisplayImg { get; set; }

        public string SavePath { get; set; }

        public string Name { get; set; }

        public string Version { get; set; }

        public DateTime LastEditTime { get; set; }

        public long Size { get; set; }

        public string Type { get; set; }

        public bool IsAutoSave { get; set; }
    }
}

namespace MovieMaker.Models.Model.EnumType
{
    public enum PlayStatus
    {
        Ready,
        Play,
        Pause,
        Stop
    }

    /// <summary>
    /// Track kinds, as the engine spells them.
    /// </summary>
    public enum TrackType
    {
        full,
        normal,
        video,
        Video,
        audio
    }

    /// <summary>
    /// Clip kinds, as the engine spells them.
    /// </summary>
    public enum ClipType
    {
        Video,
        audio
    }

    public enum FilterType
    {
        Native
    }

    public enum TransitionCategory
    {
        Mix
    }

    public enum OperateCommand
    {
        Import,
        Use
    }

    public enum UserOperateLogType
    {
        Template
    }

    public enum MessageTokenType
    {
        ShowBottomBar,
        UpdateMaterialStore
    }
}

namespace MovieMaker.Models.Model.FullScreen
{
    public class FullScreenBound
    {
        public int Width { get; set; }

        public int Height { get; set; }
    }
}

namespace MovieMaker.Models.Model.RatioModel
{
    /// <summary>
    /// Output resolution of a project.
    /// </summary>
    public class AspectRatioModel
    {
        public int ResolutionWidth { get; set; } = 1280;

        public int ResolutionHeight { get; set; } = 720;
    }
}

namespace MovieMaker.Models.Model.ResourceUpdateModels
{
    /// <summary>
    /// A downloadable template of the catalog, and where it goes once downloaded.
    /// </summary>
    public class ClientCategoryFile
    {
        public string Title { get; set; }

        public string Catelog { get; set; }

        public string DownloadUrl { get; set; }

        /// <summary>
        /// Folder under the cache's ElementsDirectory that the archive unpacks to.
        /// </summary>
        public string RelativePath { get; set; }

        /// <summary>
        /// Where the archive is downloaded to.
        /// </summary>
        public string ElemStorePath { get; set; }

        public string Image { get; set; }

        public string PreviewUrl { get; set; }

        /// <summary>
        /// The oldest program version that can use the template; empty for any.
        /// </summary>
        public string MinVersion { get; set; }

        public bool IsDownloaded { get; set; }
    }
}

namespace MovieMaker.Models.Model.ProjectManagementModel
{
    /// <summary>
    /// The C# project document: its files, its media and its timeline snapshots.
    /// </summary>
    public class ProjectManagementModel : ICloneable
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        public string Name { get; set; }

        public string Type { get; set; }

        public string TplType { get; set; }

        public string XmlFile { get; set; }

        public string SavePath { get; set; }

        public string CppProjectSavePath { get; set; }

        public string CsharpProjectSavePath { get; set; }

        public string Version { get; set; }

        public string DisplayImg { get; set; }

        public DateTime CreationTime { get; set; } = DateTime.Now;

        public List<MaterialModel> MaterialModelList { get; set; } = new List<MaterialModel>();

        public AspectRatioModel AspectRatio { get; set; } = new AspectRatioModel();

        public OperationLogs _OperationLogs { get; set; } = new OperationLogs();

        /// <summary>
        /// An independent deep copy.
        /// </summary>
        public object Clone()
        {
            var serializer = new DataContractSerializer(typeof(ProjectManagementModel));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, this);
                stream.Position = 0;
                return serializer.ReadObject(stream);
            }
        }
    }

    public class OperationLogs : List<OperationLog>
    {
    }

    /// <summary>
    /// One snapshot of the timeline.
    /// </summary>
    public class OperationLog
    {
        public TrackVideos _videos { get; set; } = new TrackVideos();

        public List<AudioClipContent> _Audios { get; set; } = new List<AudioClipContent>();

        public List<AddFilterContent> _filters { get; set; } = new List<AddFilterContent>();

        public AudioClipContent _DefaultAudio { get; set; }

        public VideoTracks Tracks { get; set; } = new VideoTracks();

        public List<AddClipContent> _videoTracks { get; set; } = new List<AddClipContent>();

        public List<AddTransitionContent> _transitions { get; set; } = new List<AddTransitionContent>();

        public List<AudioClipContent> _SeparationAudios { get; set; } = new List<AudioClipContent>();
    }
}
