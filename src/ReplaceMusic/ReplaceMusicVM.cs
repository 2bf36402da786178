using System;
using System.IO;
using System.Linq;
using MovieMaker.Common.Utls;
using MovieMaker.Communication;
using MovieMaker.Communication.ITF;
using MovieMaker.Infrastructure.Interfaces;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Models;
using MovieMaker.Models.JsonModels;
using MovieMaker.Models.Model.EnumType;
using MovieMaker.Models.Model.ProjectManagementModel;

namespace MovieMaker.TemplateModule.ReplaceMusic
{
    /// <summary>
    /// Replaces the project's background music: the default audio clip points at the new file,
    /// cut to the project's length, and the player gets the matching AddClip or AlterClip.
    /// </summary>
    public class ReplaceMusicVM : IDisposable
    {
        private OperationLogs m_logs;
        private readonly int m_totalProgress;
        private readonly ILog m_logger;
        private readonly IUserOperateData m_userOperateData;
        private readonly IFileOpration m_fileOpration;
        private readonly IPCContainer m_ipcContainer;

        public ReplaceMusicVM(OperationLogs logs, int totalProgress, ILog logger, IUserOperateData userOperateData, IFileOpration fileOpration, IPCContainer ipcContainer)
        {
            m_logs = logs;
            m_totalProgress = totalProgress;
            m_logger = logger;
            m_userOperateData = userOperateData;
            m_fileOpration = fileOpration;
            m_ipcContainer = ipcContainer;
        }

        public string MusicFile { get; set; }

        /// <summary>
        /// The audio files that the dialog offers.
        /// </summary>
        public string Filter => "Audio files (*.mp3;*.wav;*.wma;*.m4a;*.aac;*.flac;*.ogg)|*.mp3;*.wav;*.wma;*.m4a;*.aac;*.flac;*.ogg";

        /// <summary>
        /// Points the background audio at MusicFile; true when the player took it.
        /// </summary>
        public bool Replace()
        {
            var log = m_logs?.FirstOrDefault();
            if (log == null || !File.Exists(MusicFile))
            {
                return false;
            }
            var audio = log._DefaultAudio ?? log._Audios.FirstOrDefault();
            bool isNew = audio == null;
            if (isNew)
            {
                audio = new AudioClipContent
                {
                    ClipData = new AddClipContent { ID = Guid.NewGuid().ToString("N"), TrackID = "AudioTrack0", Type = ClipType.audio.ToString(), MltService = "avformat" }
                };
                log._Audios.Add(audio);
            }
            log._DefaultAudio = audio;

            var info = new FileInfo(MusicFile);
            var clip = audio.ClipData;
            clip.RawModel = new MaterialModel
            {
                ID = MD5Utl.GetMD5String(MusicFile),
                FileName = info.Name,
                DisplayName = info.Name,
                FileFormat = info.Extension,
                FileSize = info.Length,
                SourceFileAddress = MusicFile,
                PreviewPath = MusicFile,
                _Type = MaterialType.Music,
                Category = MediaType.Musics,
                FpsLength = m_totalProgress + 1
            };
            clip.Resource = MusicFile;
            clip.Title = info.Name;
            clip.In = "0";
            // m_totalProgress is the last frame's number.
            clip.Out = m_totalProgress.ToString();
            clip.BeginTime = 0;
            clip.EndTime = m_totalProgress;

            // A new clip is added to the editor's audio track; an existing one is altered.
            var command = isNew ? m_ipcContainer.BuildCommand(MovieCommand.AddClip, clip) : m_ipcContainer.BuildCommand(MovieCommand.AlterClip, clip.ToAlterClip(clip.In, clip.Out, clip.Index));
            bool result = m_ipcContainer.Send(EPort.PlayWindow, command, 60000).ToBoolean();
            m_logger.Log(LogType.Info, string.Format("replace music {0}: {1}", result, command));
            if (result)
            {
                m_userOperateData.SourceMateriaOperate(OperateCommand.Import, info.Name, info.Extension, info.Length.ToString(), "", m_totalProgress, "Replace music", clip.RawModel);
            }
            return result;
        }

        public void Dispose()
        {
            m_logs = null;
        }
    }
}
