/*
 * Imports media files into MaterialModel records and runs the open and save dialogs.
 * GetModelByFileImport sorts a file by its lowercased extension: a picture gets its size from GDI+
 * and a thumbnail from the caller's IThumb, and a video gets its length and size from TagLib and a
 * PNG thumbnail through GetCurrentPicture. GetCurrentPicture converts a picture to PNG itself but
 * sends a SNAPPIC command over IPC for a video, using the port given at construction unless the
 * caller passes one. The open dialogs build their filter from the two extension lists, minus the
 * excluded types. Import failures are logged and return null rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using MovieMaker.Bll.Services;
using MovieMaker.Common.Utls;
using MovieMaker.Communication;
using MovieMaker.Communication.ITF;
using MovieMaker.Infrastructure.Interfaces;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Models;
using MovieMaker.Models.JsonModels;

namespace MovieMaker.Infrastructure
{
    /// <summary>
    /// File dialogs and media import. Pictures and videos are read here (videos with TagLibSharp);
    /// a video's frame pictures are asked of the engine.
    /// </summary>
    public class FileOpration : IFileOpration
    {
        /// <summary>
        /// An imported picture lasts five seconds.
        /// </summary>
        public const int ImageFrames = 125;

        private readonly ILog m_logger;
        private readonly IPCContainer m_ipc;
        private readonly EPort m_port;

        /// <summary>
        /// The port is used only by the three-argument GetCurrentPicture, which also serves video
        /// import; it defaults to EPort.Template.
        /// </summary>
        public FileOpration(ILog logger, IPCContainer ipc, EPort port = EPort.Template)
        {
            m_logger = logger;
            m_ipc = ipc;
            m_port = port;
        }

        /// <summary>
        /// List.Contains is case-sensitive, so every lookup in this class lowercases the extension
        /// before checking it.
        /// </summary>
        public List<string> ImageTypeList { get; } = new List<string> { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff" };

        public List<string> VideoTypeList { get; } = new List<string> { ".mp4", ".mov", ".avi", ".wmv", ".mkv", ".webm", ".flv", ".m4v", ".mpg", ".mpeg" };

        public string SaveFileByCommDialog(string fileName, string filter, string title, string initialDirectory = null, string defaultExt = null)
        {
            using (var dialog = new System.Windows.Forms.SaveFileDialog { FileName = fileName, Filter = filter, Title = title })
            {
                // The initial folder and default extension are set only when they are non-empty,
                // so otherwise the dialog keeps its own defaults.
                if (!string.IsNullOrEmpty(initialDirectory))
                {
                    dialog.InitialDirectory = initialDirectory;
                }
                if (!string.IsNullOrEmpty(defaultExt))
                {
                    dialog.DefaultExt = defaultExt;
                }
                return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.FileName : null;
            }
        }

        public List<string> GetFilesWithoutAudioAndGifAndTif(bool multi)
        {
            // Each wrapper only picks which extensions to drop from the combined list: this one
            // drops 3 of the 17, leaving 14 patterns.
            return OpenFiles(multi, ".gif", ".tif", ".tiff");
        }

        public List<string> GetFilesWithoutAudioAndGif(bool multi)
        {
            return OpenFiles(multi, ".gif");
        }

        public MaterialModel GetModelByFileImport(string path, IThumb thumb, int frame = 0)
        {
            try
            {
                // A missing file returns null without writing anything to the log.
                if (!File.Exists(path))
                {
                    return null;
                }
                string ext = Path.GetExtension(path).ToLowerInvariant();
                var info = new FileInfo(path);
                // The ID comes from the path, not the file contents, so re-importing the same path
                // yields the same ID and the same video thumbnail name.
                var model = new MaterialModel
                {
                    ID = MD5Utl.GetMD5String(path),
                    FileName = info.Name,
                    DisplayName = info.Name,
                    FileFormat = ext,
                    FileSize = info.Length,
                    SourceFileAddress = path,
                    PreviewPath = path
                };
                if (ImageTypeList.Contains(ext))
                {
                    // Disposing the image at once releases the lock GDI+ holds on a file opened
                    // with FromFile.
                    using (var image = Image.FromFile(path))
                    {
                        model.Width = image.Width;
                        model.Height = image.Height;
                    }
                    model._Type = MaterialType.Img;
                    model.Category = MediaType.Pictures;
                    model.FpsLength = ImageFrames;
                    // With no thumb, ThumImagePath stays null.
                    model.ThumImagePath = thumb?.GetThumbTem(path, ImageFormat.Png);
                    return model;
                }
                // A file in neither list, such as an audio file, returns null without being
                // logged.
                if (!VideoTypeList.Contains(ext))
                {
                    return null;
                }
                // Length, at 25 frames per second, and size are read from the file itself.
                using (var media = TagLib.File.Create(path))
                {
                    // The cast truncates: with FramesPerSecond at 25, a 4.5-second video gives
                    // 112.5 and is stored as 112 frames.
                    int frames = (int)(media.Properties.Duration.TotalSeconds * PlayManager.FramesPerSecond);
                    // A video whose length reads as zero is logged as a warning and rejected.
                    if (frames <= 0)
                    {
                        m_logger?.Log(LogType.Warn, "no length in [" + path + "]");
                        return null;
                    }
                    model.FpsLength = frames;
                    model.Width = media.Properties.VideoWidth;
                    model.Height = media.Properties.VideoHeight;
                }
                model._Type = MaterialType.Video;
                model.Category = MediaType.Videos;
                model.ThumImagePath = Path.Combine(PathUtils.ThumbCachePath, model.ID + ".png");
                // GetCurrentPicture catches and logs its own errors, so the model is still
                // returned even when the thumbnail is not made.
                GetCurrentPicture(path, model.ThumImagePath, frame);
                return model;
            }
            catch (Exception ex)
            {
                m_logger?.Log(LogType.Error, "import [" + path + "] fail", ex);
                return null;
            }
        }

        public void GetCurrentPicture(string source, string target, int frame)
        {
            GetCurrentPicture(m_port, source, target, frame);
        }

        /// <summary>
        /// Writes the frame of a video, or a copy of a picture, to target as PNG.
        /// </summary>
        public void GetCurrentPicture(EPort port, string source, string target, int frame)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // For a picture the frame number is ignored, and the PNG is written here rather
                // than by the engine.
                if (ImageTypeList.Contains(Path.GetExtension(source).ToLowerInvariant()))
                {
                    using (var image = Image.FromFile(source))
                    {
                        image.Save(target, ImageFormat.Png);
                    }
                    return;
                }
                // For a video the PNG is written by the engine on the given port. This method
                // sends the request and does not check for the output file.
                var content = new SnapPicContent { FileName = source, OutFile = target, Position = frame, Profile = "hdv_720_25p" };
                m_ipc.Send(port, m_ipc.BuildCommand(MovieCommand.SNAPPIC, content, true), 10000);
            }
            catch (Exception ex)
            {
                m_logger?.Log(LogType.Error, "picture of [" + source + "] fail", ex);
            }
        }

        public string GetPicturePreviewPath(string source, IThumb thumb, out string tempFile)
        {
            // The return value and tempFile are the same path, and both are null when thumb is
            // null.
            tempFile = thumb?.GetThumbTem(source, ImageFormat.Png);
            return tempFile;
        }

        private List<string> OpenFiles(bool multi, params string[] excluded)
        {
            // Except also drops duplicates. Each remaining extension becomes a pattern such as
            // *.mp4, and the patterns are joined with semicolons.
            var types = ImageTypeList.Concat(VideoTypeList).Except(excluded).Select(t => "*" + t);
            string pattern = string.Join(";", types);
            using (var dialog = new System.Windows.Forms.OpenFileDialog { Multiselect = multi, Filter = "Media files (" + pattern + ")|" + pattern })
            {
                // Cancelling returns an empty list, whereas SaveFileByCommDialog returns null.
                return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.FileNames.ToList() : new List<string>();
            }
        }
    }
}
