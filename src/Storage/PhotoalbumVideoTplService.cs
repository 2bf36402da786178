/*
 * Exports the current project as a photo-album video template into the folder
 * CachePath/TmpTpl/<tpName>. The export runs only when the IsTpl app setting is "1" and the
 * project's last operation log holds videos. It saves a copy of the project marked as a template
 * and builds a TemplateXmlEntity from that log, copying the background music, preview image and
 * effect resources beside it. The entity is then serialized to <tpName>.xml. SavePath remembers
 * the folder so OpenTplPath can show it in Explorer afterwards.
 */
using MovieMaker.Common.Base;
using MovieMaker.Common.Factory;
using MovieMaker.Common.Model;
using MovieMaker.Bll.Services;
using MovieMaker.Common.Utls;
using MovieMaker.Infrastructure;
using MovieMaker.Infrastructure.Interfaces;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Models.JsonModels;
using MovieMaker.Models.Model.ProjectManagementModel;
using MovieMaker.Models.Model.Templates;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace MovieMaker.TemplateModule.Storage
{
    public class PhotoalbumVideoTplService : IVideoTemplateService
    {
        /// <summary>
        /// Stays null until a conversion succeeds; it is set just before serialization.
        /// </summary>
        public string SavePath { get; private set; }

        private ILog m_logger;
        private IUserOperateData m_userOperateData;

        /// <summary>
        /// The logger is used without null checks in the catch blocks and warnings, so it must be
        /// non-null.
        /// </summary>
        public PhotoalbumVideoTplService(ILog in_logger, IUserOperateData in_userOperateData) : base()
        {
            m_logger = in_logger;
            m_userOperateData = in_userOperateData;
        }

        public bool GenerateTemplate(string tpName, ProjectManagementModel pModel)
        {
            // Only the overload taking a project manager is supported.
            throw new NotSupportedException("GenerateTemplate");
        }

        /// <summary>
        /// Every rejected precondition returns false without logging; exceptions are logged and
        /// also give false.
        /// </summary>
        public bool GenerateTemplate(string tpName, IProjectManager projectManager, EPort in_ePort)
        {
            if (projectManager == null)
            {
                return false;
            }

            try
            {
                // Any value other than exactly "1", including a missing setting, disables export.
                string isTpl = ConfigurationManager.AppSettings.Get("IsTpl");
                if (string.IsNullOrEmpty(isTpl) || isTpl != "1")
                {
                    return false;
                }

                if (string.IsNullOrEmpty(tpName))
                {
                    return false;
                }

                if (projectManager.CurrentProject == null)
                {
                    return false;
                }

                // This is the same last log that ConvertToTplXmlEntity reads.
                var lastLog = projectManager.CurrentProject._OperationLogs.LastOrDefault();

                if (lastLog == null || lastLog._videos == null || lastLog._videos.Count == 0)
                {
                    return false;
                }
                //创建保存到的文件夹
                string tempPath = Path.Combine(PathUtils.CachePath, "TmpTpl");
                if (!Directory.Exists(tempPath))
                {
                    Directory.CreateDirectory(tempPath);
                }

                tempPath = Path.Combine(tempPath, tpName);
                // A previous export under the same template name is deleted entirely, so a
                // re-export starts from an empty folder.
                if (Directory.Exists(tempPath))
                {
                    Directory.Delete(tempPath, true);
                }
                Directory.CreateDirectory(tempPath);

                string saveFile = Path.Combine(tempPath, "3dphotoalbum.mmm");
                if (File.Exists(saveFile))
                {
                    File.Delete(saveFile);
                }
                // The handle from File.Create is closed at once, so the empty file is not held
                // open when SaveProject writes to it.
                File.Create(saveFile).Close();
                // The saved copy is marked as a template; the user's project gets its type back
                // once it is written.
                string type = projectManager.CurrentProject.Type;
                projectManager.CurrentProject.Type = "Movie Template";
                // SaveProject catches its own exceptions and returns a bool, so the next line
                // still runs and restores the type whatever the outcome.
                projectManager.SaveProject(saveFile, in_ePort);
                projectManager.CurrentProject.Type = type;
                m_userOperateData.GeneralOperate("SaveProject", $"SaveProject:{saveFile}", false);

                //生成Xml的实体
                TemplateXmlEntity tplXmlModel = ConvertToTplXmlEntity(projectManager.CurrentProject, tempPath, tpName);
                if (tplXmlModel == null)
                {
                    return false;
                }
                // Name and the file names are set here after conversion. For tpName "Spring",
                // BinFile becomes "Spring.xml", while the C++ and C# entries keep only the file
                // names of the project's save paths.
                tplXmlModel.Name = tpName;
                tplXmlModel.BinFile = tpName + ".xml";
                tplXmlModel.CppFile = Path.GetFileName(projectManager.CurrentProject.CppProjectSavePath);
                tplXmlModel.CsharpFile = Path.GetFileName(projectManager.CurrentProject.CsharpProjectSavePath);

                //获取序列化的工厂
                ISerializer serializer = SerializerFactory.GetSerializer(SerializerProviderType.Xml, m_logger);
                if (serializer == null)
                {
                    return false;
                }

                //序列化xml文件
                string savePath = Path.Combine(tempPath, tplXmlModel.BinFile);
                SavePath = tempPath;
                // The serializer's result is the method's result.
                return serializer.Serialize(tplXmlModel, savePath);
            }
            catch (Exception ex)
            {
                m_logger.Log(LogType.Error, ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Copies referenced media into saveDir and returns null when the music or thumbnail file
        /// is missing, or when the first video entry is not a multi-clip.
        /// </summary>
        private TemplateXmlEntity ConvertToTplXmlEntity(ProjectManagementModel pModel, string saveDir, string tpName)
        {
            TemplateXmlEntity tplXml = new TemplateXmlEntity();

            //背景音乐
            var bgMusics = pModel._OperationLogs.LastOrDefault()._Audios;
            if (bgMusics != null && bgMusics.Count > 0)
            {
                // Only the first audio clip is exported; its file is copied under its own name.
                AudioClipContent clip = bgMusics.FirstOrDefault();
                if (clip != null)
                {
                    string previewPath = clip.ClipData.RawModel.PreviewPath;
                    if (!File.Exists(previewPath))
                    {
                        m_logger.Log(LogType.Warn, "Background music file does not exist");
                        return null;
                    }

                    string bgMusicFileName = Path.GetFileName(previewPath);
                    string currentPath = Path.Combine(saveDir, bgMusicFileName);
                    File.Copy(previewPath, currentPath, true);
                    tplXml.BgMusic = bgMusicFileName;
                }
            }

            //视频文件
            var addVideoLogs = pModel._OperationLogs.LastOrDefault()._videos;
            if (addVideoLogs == null || addVideoLogs.Count == 0)
            {
                return null;
            }

            // Only the first entry of the videos list is considered, and it must be an
            // AddMultClipContent.
            if (!(addVideoLogs.FirstOrDefault() is AddMultClipContent multVideo))
            {
                return null;
            }

            //获取视频的缩略图为模板的预览图
            string thumPath = multVideo.SubClips.FirstOrDefault().ClipData.RawModel.ThumImagePath;
            if (!File.Exists(thumPath))
            {
                m_logger.Log(LogType.Warn, "Failed to get thumbnail of the first clip, file does not exist");
                return null;
            }

            string ext = Path.GetExtension(thumPath);
            string currentImagePath = Path.Combine(saveDir, tpName + ext);
            File.Copy(thumPath, currentImagePath, true);
            string previewImage = Path.GetFileName(currentImagePath);
            tplXml.Image = previewImage;
            tplXml.NullFile = previewImage;//预览图为空时的绘图

            List<ClipNode> clipNodes = new List<ClipNode>();

            multVideo.SubClips.ForEach(_ =>
            {
                // In and Out are frame numbers at 25 frames per second; e.g. In "0" and Out "1875"
                // give 75 seconds, written as "01:15". An hour or more counts on in minutes, and a
                // non-numeric value throws and aborts the export.
                int seconds = (int.Parse(_.Out) - int.Parse(_.In)) / PlayManager.FramesPerSecond;
                TimeSpan time = new TimeSpan(0, 0, seconds);
                int mins = (int)time.TotalMinutes, secds = time.Seconds;
                string mmss = $"{mins:00}:{secds:00}";

                ClipNode clip = new ClipNode()
                {
                    Index = _.Index,
                    ID = _.ID,
                    Time = mmss
                };

                if (_.EffectIds.Count != 0)
                {
                    // Effect IDs are comma-joined, e.g. IDs "a" and "b" give "a,b".
                    clip.EffectIDs = string.Join(",", _.EffectIds.Select(n => n.ID));

                    var customEffect = _.EffectIds.Where(n => n.RawModel._Type == MovieMaker.Models.MaterialType.Template).ToList();

                    //模板编辑的效果
                    if (customEffect != null && customEffect.Count != 0)
                    {
                        customEffect.ForEach(t =>
                        {
                            // A template effect with a text type makes the clip non-replaceable
                            // and copies the clip's own preview file in as its NullFile.
                            if (t.RawModel.TextType != "")
                            {
                                clip.CanReplace = false;

                                string thumImagePath = Path.GetFileName(_.RawModel.PreviewPath);
                                string currenttmbPath = Path.Combine(saveDir, thumImagePath);
                                File.Copy(_.RawModel.PreviewPath, currenttmbPath, true);

                                clip.NullFile = thumImagePath;
                            }

                            // Each template effect's resource file and its companion named with a
                            // "_customize" suffix (e.g. "fx.html" and "fx_customize.html") must
                            // both exist. Otherwise File.Copy throws and GenerateTemplate returns
                            // false. With several such effects, Html ends up as the last one's
                            // name.
                            string resourceFile = t.Property["resource"].ToString();
                            var fileName = Path.GetFileName(resourceFile);
                            string currentPathFile = Path.Combine(saveDir, fileName);
                            // Overwritten, as two clips may use the same resource file.
                            File.Copy(resourceFile, currentPathFile, true);

                            var bakFile = Path.GetFileNameWithoutExtension(resourceFile);
                            var cusResourceFile = Path.Combine(Path.GetDirectoryName(resourceFile), bakFile + "_customize" + Path.GetExtension(resourceFile));
                            var currentcusResourceFile = Path.Combine(saveDir, Path.GetFileName(cusResourceFile));
                            File.Copy(cusResourceFile, currentcusResourceFile, true);

                            clip.Html = fileName;
                        });
                    }
                }

                clipNodes.Add(clip);
            });

            // All clips go into a single stage named "Scenario 1".
            StageModel stageModel = new StageModel()
            {
                Clips = clipNodes,
                Name = "Scenario 1"
            };

            tplXml.Stages.Add(stageModel);
            return tplXml;
        }

        public void OpenTplPath()
        {
            // Opens SavePath in Explorer through the shell with the runas verb; a start failure is
            // logged, not thrown.
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.UseShellExecute = true;
            psi.WorkingDirectory = Environment.CurrentDirectory;
            psi.FileName = "explorer.exe";
            psi.Arguments = $"\"{SavePath}\"";
            psi.Verb = "runas";
            Process ps = null;
            try
            {
                ps = Process.Start(psi);
            }
            catch (Exception ex)
            {
                m_logger.Log(LogType.Error, ex.Message, ex);
            }
            finally
            {
                if (ps != null)
                {
                    // Close only releases this Process object's resources; the Explorer window
                    // stays open.
                    ps.Close();
                }
            }
        }
    }
}
