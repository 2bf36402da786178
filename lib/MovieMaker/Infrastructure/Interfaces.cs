using System.Collections.Generic;
using MovieMaker.Common;
using MovieMaker.Models;
using MovieMaker.Models.Model.EnumType;

namespace MovieMaker.Infrastructure.Interfaces
{
    /// <summary>
    /// Makes thumbnails under the thumbnail cache.
    /// </summary>
    public interface IThumb
    {
        /// <summary>
        /// A copy of the image in the format, or "" on failure.
        /// </summary>
        string GetThumbTem(string file, System.Drawing.Imaging.ImageFormat format);
    }

    /// <summary>
    /// The user-operation log.
    /// </summary>
    public interface IUserOperateData
    {
        void GeneralOperate(string operate, string content, bool flag);

        void SourceMateriaOperate(OperateCommand cmd, string displayName, string fileFormat, string fileSize, string resolution, int fpsLength, string description, MaterialModel model);

        void MeterialOperate(UserOperateLogType type, string name, OperateCommand cmd, string description);
    }

    /// <summary>
    /// File dialogs and media import.
    /// </summary>
    public interface IFileOpration
    {
        List<string> ImageTypeList { get; }

        List<string> VideoTypeList { get; }

        /// <summary>
        /// The chosen path, or null when cancelled.
        /// </summary>
        string SaveFileByCommDialog(string fileName, string filter, string title, string initialDirectory = null, string defaultExt = null);

        /// <summary>
        /// The file as a material; null when it can't be imported.
        /// </summary>
        MaterialModel GetModelByFileImport(string path, IThumb thumb, int frame = 0);

        List<string> GetFilesWithoutAudioAndGifAndTif(bool multi);

        List<string> GetFilesWithoutAudioAndGif(bool multi);

        void GetCurrentPicture(string source, string target, int frame);

        void GetCurrentPicture(EPort port, string source, string target, int frame);

        /// <summary>
        /// A preview image of the file; tempFile is a temporary file made for it, or null.
        /// </summary>
        string GetPicturePreviewPath(string source, IThumb thumb, out string tempFile);
    }

    public interface IRotateFlipStateManager
    {
        /// <summary>
        /// The rotate commands that a stored state stands for; none for an unknown state.
        /// </summary>
        IEnumerable<OperationCmd> Match(object state);
    }

    public interface ISkinManger
    {
        string CurrentSkin { get; }
    }
}
