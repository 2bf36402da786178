/*
 * Exports the latest operation log of a project as a template folder when the IsTpl app setting is
 * "1". GenerateTemplate checks its input and recreates a folder named after the template under the
 * cache's TmpTpl directory. ConvertToTplXmlEntity copies the background music, the first clip's
 * thumbnail and the effect pages into that folder while building per-clip nodes. Both project save
 * files are then copied beside them and the entity is written as XML; any exception is logged and
 * reported as false. SavePath records the folder last written, which OpenTplPath opens in
 * Explorer.
 */
using MovieMaker.Bll.Services;
using MovieMaker.Common.Factory;
using MovieMaker.Common.Model;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Models.Model.ProjectManagementModel;
using MovieMaker.Models.Model.Templates;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;

using MovieMaker.Common.Utls;
namespace MovieMaker.TemplateModule.Storage
{
    public class VideoTemplateService : IVideoTemplateService
    {
        private readonly ILog m_logger;

        public string SavePath
        {
            private set;
            get;
        }

        public VideoTemplateService(ILog in_logger)
        {
            m_logger = in_logger;
        }

        public void OpenTplPath()
        {
            ProcessStartInfo info = new ProcessStartInfo();
            info.UseShellExecute = true;
            info.WorkingDirectory = Environment.CurrentDirectory;
            info.FileName = "explorer.exe";
            // SavePath is null until a generation reaches serialization, so before then Explorer
            // is started with no folder argument.
            info.Arguments = SavePath;
            // With shell execution the runas verb asks for elevation; a refused prompt or a failed
            // start is only logged.
            info.Verb = "runas";
            Process p = null;
            try
            {
                p = Process.Start(info);
            }
            catch (Exception ex)
            {
                m_logger.Log(LogType.Error, ex.Message, ex);
            }
            finally
            {
                // Close releases this process handle only; the Explorer window stays open.
                if (p != null)
                    p.Close();
            }
        }
        public bool GenerateTemplate(string tpName, ProjectManagementModel pModel)
        {
            try
            {
                // Any value other than "1", including a missing setting, turns export off.
                var isTplConfig = ConfigurationManager.AppSettings.Get("IsTpl");
                if (string.IsNullOrEmpty(isTplConfig) || isTplConfig != "1")
                    return false;
                if (string.IsNullOrEmpty(tpName))
                    return false;
                if (pModel == null)
                    return false;
                // Only the last operation log is exported, and it must hold at least one video
                // clip.
                var opLog = pModel._OperationLogs.LastOrDefault();
                if (opLog == null||opLog._videos==null||opLog._videos.Count==0)
                    return false;
                var tmpTPlPath = Path.Combine(PathUtils.CachePath, "TmpTpl");
                if (!Directory.Exists(tmpTPlPath))
                    Directory.CreateDirectory(tmpTPlPath);
                tmpTPlPath = Path.Combine(tmpTPlPath, tpName);
                // A folder already there for this name is deleted with its contents, so exporting
                // the same name again replaces the earlier output.
                if (Directory.Exists(tmpTPlPath))
                    Directory.Delete(tmpTPlPath,true);
                Directory.CreateDirectory(tmpTPlPath);

                var tplEntity = ConvertToTplXmlEntity(pModel, tmpTPlPath, tpName);
                if (tplEntity == null)
                    return false;
                tplEntity.Name = tpName;
                tplEntity.BinFile = tpName + ".xml";
                // The template refers to the project files by file name only; they are copied next
                // to the XML below.
                tplEntity.CppFile = Path.GetFileName(pModel.CppProjectSavePath);
                tplEntity.CsharpFile = Path.GetFileName(pModel.CsharpProjectSavePath);

                var cppSavePath = Path.Combine(tmpTPlPath, tplEntity.CppFile);
                var cSharpSavePath = Path.Combine(tmpTPlPath, tplEntity.CsharpFile);
                File.Copy(pModel.CppProjectSavePath, cppSavePath, true);
                File.Copy(pModel.CsharpProjectSavePath, cSharpSavePath, true);

                var serializer = SerializerFactory.GetSerializer( SerializerProviderType.Xml,m_logger);
                if (serializer == null)
                    return false;
                var filePath = Path.Combine(tmpTPlPath, tplEntity.BinFile);

                // SavePath is set before serializing, so it points at this folder even if
                // Serialize returns false.
                SavePath = tmpTPlPath;
                return serializer.Serialize(tplEntity, filePath);
            }
            catch (Exception ex)
            {
                m_logger.Log(LogType.Error, ex.Message, ex);
                return false;
            }
        }

        TemplateXmlEntity ConvertToTplXmlEntity(ProjectManagementModel pModel, string saveDir, string tpName)
        {
            TemplateXmlEntity tpl = new TemplateXmlEntity();

            //背景音乐
            var audios = pModel._OperationLogs.LastOrDefault()._Audios;
            // Only the first audio clip becomes background music. If its preview file is missing
            // the whole export stops, leaving behind the folder created so far.
            if (audios != null && audios.Count != 0)
            {
                var firstAudio = audios.FirstOrDefault();
                if (firstAudio != null)
                {
                    var sourceFile = firstAudio.ClipData.RawModel.PreviewPath;
                    if (!File.Exists(sourceFile))
                    {
                        m_logger.Log(LogType.Warn, "Background music file does not exist", null);
                        return null;
                    }
                    var fileName = Path.GetFileName(sourceFile);
                    var targetFile = Path.Combine(saveDir, fileName);
                    File.Copy(sourceFile, targetFile, true);
                    tpl.BgMusic = fileName;

                }
            }

            var vidClips = pModel._OperationLogs.LastOrDefault()._videos;
            if (vidClips == null || vidClips.Count == 0)
                return null;

            //获取第一个素材的缩略图
            var thumbnail = vidClips.FirstOrDefault().RawModel.ThumImagePath;
            // The first video's thumbnail is copied under the template name plus its own
            // extension, e.g. "Intro" and "thumb.png" give "Intro.png". That name is used for both
            // Image and NullFile.
            if (!File.Exists(thumbnail))
            {
                m_logger.Log(LogType.Warn, "Failed to get thumbnail of the first clip, file does not exist", null);
                return null;
            }
            var ext = Path.GetExtension(thumbnail);
            var thumFileName = Path.Combine(saveDir, tpName + ext);
            File.Copy(thumbnail, thumFileName, true);
            var thumbName = Path.GetFileName(thumFileName);
            tpl.Image = thumbName;

            tpl.NullFile = thumbName;

            List<ClipNode> clipNodes = new List<ClipNode>();
            vidClips.ForEach(c =>
            {
                // In and Out are frame counts held as strings, and integer division drops partial
                // seconds. If FramesPerSecond were 25, In 0 and Out 95 would give 3 s.
                var usedSeconds = (int.Parse(c.Out) - int.Parse(c.In)) / PlayManager.FramesPerSecond;

                TimeSpan ts = new TimeSpan(0,0,usedSeconds);
                var min = (int)ts.TotalMinutes;
                var sec = ts.Seconds;
                // Only minutes and seconds are formatted, so a clip of an hour or more counts on
                // in minutes, e.g. 3725 s is shown as "62:05".
                var timeStr = string.Format("{0:00}:{1:00}", min, sec);
                ClipNode clip = new ClipNode
                {
                    Index = c.Index,
                    ID = c.ID,
                    Time = timeStr
                };
                if (c.EffectIds.Count != 0)
                {
                    
                    // EffectIDs lists the IDs of all the clip's effects, comma separated, not only
                    // the image ones handled below.
                    clip.EffectIDs = string.Join(",", c.EffectIds.Select(n => n.ID));
                    var imgFilters = c.EffectIds.Where(n => n.RawModel._Type == MovieMaker.Models.MaterialType.Img).ToList();
                    if (imgFilters != null && imgFilters.Count != 0)
                    {
                        imgFilters.ForEach(t =>
                        {
                            // An image effect with a non-empty TextType marks the clip as not
                            // replaceable. It also makes the clip's own preview file its NullFile,
                            // overriding the thumbnail name set above.
                            if (t.RawModel.TextType != "")
                            {
                                clip.CanReplace = false;
                                var sFile = Path.GetFileName(c.RawModel.PreviewPath);
                                var savedFile = Path.Combine(saveDir, sFile);
                                File.Copy(c.RawModel.PreviewPath, savedFile, true);

                                clip.NullFile = sFile;
                            }
                            // Each image effect's resource page is copied, and clip.Html ends up
                            // naming the last one processed.
                            var srcHtml = t.Property["resource"].ToString();
                            string htmlPath = Path.GetFileName(srcHtml);
                            string targetPath = Path.Combine(saveDir, htmlPath);
                            // Overwritten, as two clips may use the same effect page.
                            File.Copy(srcHtml, targetPath, true);

                            var html = Path.GetFileNameWithoutExtension(srcHtml);
                            // The customize page is found by inserting "_customize" after the base
                            // name, e.g. page.html becomes page_customize.html, in the same folder.
                            var customizeHtml = Path.Combine(Path.GetDirectoryName(srcHtml), html + "_customize" + Path.GetExtension(srcHtml));
                            var targetCustomizeHtml = Path.Combine(saveDir, Path.GetFileName(customizeHtml));
                            // The customize page must exist beside the source page. A missing one
                            // makes File.Copy throw, which fails the whole export through the
                            // catch in GenerateTemplate.
                            File.Copy(customizeHtml, targetCustomizeHtml, true);

                            clip.Html = htmlPath;
                        });
                    }

                }
                clipNodes.Add(clip);
            });


            // All clips go into a single stage with a fixed name.
            StageModel stage = new StageModel { Clips = clipNodes, Name = "阶段1" };
            tpl.Stages.Add(stage);
            return tpl;
        }

    }
}
