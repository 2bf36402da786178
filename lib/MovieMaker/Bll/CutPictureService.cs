/*
 * Asks the engine over IPC to snap single frames of a video, one PNG per frame position, into a
 * folder named by the caller's key under the thumbnail cache. Each new picture is then shrunk to
 * the given width. Pictures already in the folder are returned as they are, without another engine
 * call.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using MovieMaker.Common.Utls;
using MovieMaker.Communication;
using MovieMaker.Communication.ITF;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Models.JsonModels;

namespace MovieMaker.Bll.Services
{
    /// <summary>
    /// Frame thumbnails of a video, made by the engine into a cache folder per video.
    /// </summary>
    public class CutPictureService
    {
        private readonly IPCContainer m_ipc;
        private readonly EPort m_port;
        private readonly ILog m_logger;

        public CutPictureService(IPCContainer ipc, EPort port, ILog logger)
        {
            m_ipc = ipc;
            m_port = port;
            m_logger = logger;
        }

        /// <summary>
        /// One picture per frame position, scaled to the width; frame to path for the pictures
        /// that exist. Pictures made before are reused.
        /// </summary>
        public Dictionary<int, string> GetPics(string key, string file, List<int> positions, int width)
        {
            var result = new Dictionary<int, string>();
            string folder = Path.Combine(PathUtils.ThumbCachePath, key);
            Directory.CreateDirectory(folder);
            foreach (int position in positions)
            {
                string outFile = Path.Combine(folder, position + ".png");
                if (!File.Exists(outFile))
                {
                    var content = new SnapPicContent { FileName = file, OutFile = outFile, Position = position, Profile = "hdv_720_25p" };
                    // Success is decided by whether the picture exists on disk after the call, not
                    // by the engine's reply.
                    m_ipc.Send(m_port, m_ipc.BuildCommand(MovieCommand.SNAPPIC, content, true), 10000);
                    if (!File.Exists(outFile))
                    {
                        m_logger?.Log(LogType.Warn, "no picture of [" + file + "] at " + position);
                        // A failed position is left out of the result, so callers must not expect
                        // one entry per requested position.
                        continue;
                    }
                    Scale(outFile, width);
                }
                result[position] = outFile;
            }
            return result;
        }

        private static void Scale(string file, int width)
        {
            Bitmap scaled;
            using (var image = Image.FromFile(file))
            {
                // Pictures are only ever shrunk, and the height keeps the aspect ratio: 1280×720
                // scaled to width 160 gives 720*160/1280 = 90. The height never drops below 1.
                if (image.Width <= width)
                {
                    return;
                }
                scaled = new Bitmap(image, width, System.Math.Max(1, image.Height * width / image.Width));
            }
            // Image.FromFile keeps the file locked until it is disposed, so the source is closed
            // before the scaled copy overwrites it.
            using (scaled)
            {
                scaled.Save(file, ImageFormat.Png);
            }
        }
    }
}
