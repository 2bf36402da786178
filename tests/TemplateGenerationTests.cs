/*
 * Checks that VideoTemplateService and PhotoalbumVideoTplService turn a saved project into a
 * template folder, and that TemplateRepository then lists that folder. The static Project helper
 * builds the shared fixture inside a TestFiles folder: one operation log with background music and
 * two video clips. The second clip carries a text effect whose page sits beside a customize
 * variant, and the project is saved with the DataContract serializer. Generation writes into a
 * cache folder named after the template, which the first test copies into a category folder and
 * reads back through the repository. Other tests cover a page shared by two clips or two album
 * slots, and a missing music file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MovieMaker.Bll.Services;
using MovieMaker.Common.Factory;
using MovieMaker.Common.Model;
using MovieMaker.Common.Utls;
using MovieMaker.Infrastructure;
using MovieMaker.Models;
using MovieMaker.Models.JsonModels;
using MovieMaker.Models.Model.ProjectManagementModel;
using MovieMaker.TemplateModule.Storage;
using Xunit;

namespace MovieMaker.TemplateModule.Tests
{
    /// <summary>
    /// A saved project becomes a template, which the repository then lists.
    /// </summary>
    public class TemplateGenerationTests
    {
        /// <summary>
        /// A project of two clips, the second with a text effect, and background music.
        /// </summary>
        internal static ProjectManagementModel Project(TestFiles files, bool withMusic = true)
        {
            // Only the page path goes into the effect's resource property. The customize variant
            // is written beside it in the same folder, and the generation test expects both to be
            // copied.
            string page = files.Write("effects/page.html", "<div class=\"caption\">Hi</div>");
            files.Write("effects/page_customize.html", "<div class=\"caption\">Hi</div>");
            var log = new OperationLog();
            // The audio clip always points at music.mp3, but the file exists only when withMusic
            // is true, which lets GenerateTemplate_FailsWithoutTheMusicFile reuse this fixture.
            log._Audios.Add(new AudioClipContent
            {
                ClipData = new AddClipContent { RawModel = new MaterialModel { PreviewPath = Path.Combine(files.Folder, "music.mp3") } }
            });
            if (withMusic)
            {
                files.Write("music.mp3", "music");
            }
            // Clip c1 has no effects and runs from 0 to 250; c2, added below, runs from 0 to 125
            // and carries the text effect.
            log._videos.Add(new AddClipContent
            {
                ID = "c1", In = "0", Out = "250", Index = 0,
                RawModel = new MaterialModel { ThumImagePath = files.Png("thumb.png"), PreviewPath = files.Png("a.png") }
            });
            var text = new AddFilterContent
            {
                ID = "t1",
                RawModel = new MaterialModel { _Type = MaterialType.Img, TextType = "Title" },
                Property = new Dictionary<object, object> { { "resource", page } }
            };
            log._videos.Add(new AddClipContent
            {
                ID = "c2", In = "0", Out = "125", Index = 1,
                RawModel = new MaterialModel { ThumImagePath = files.Png("thumb2.png"), PreviewPath = files.Png("b.png") },
                EffectIds = new List<AddFilterContent> { text }
            });
            // CppProjectSavePath names a real file written here, while Holiday.mmm is only created
            // by the Serialize call below.
            var project = new ProjectManagementModel
            {
                CppProjectSavePath = files.Write("project.xml", "<MovieMaker />"),
                CsharpProjectSavePath = Path.Combine(files.Folder, "Holiday.mmm")
            };
            project._OperationLogs.Add(log);
            // Written as SaveProjectCore writes it.
            SerializerFactory.GetSerializer(SerializerProviderType.DataContract, null).Serialize(project, project.CsharpProjectSavePath);
            return project;
        }

        [Fact]
        public void GenerateTemplate_WritesDescriptorAndCopiesFiles_AndRepositoryListsIt()
        {
            using (var files = new TestFiles())
            {
                var service = new VideoTemplateService(new ListLog());

                // Project writes its files into the temporary folder, but the template is
                // generated into a folder under PathUtils.CachePath.
                Assert.True(service.GenerateTemplate("tpl_generated", Project(files)));

                string dir = Path.Combine(PathUtils.CachePath, "TmpTpl", "tpl_generated");
                Assert.Equal(dir, service.SavePath);
                // The list covers the xml and png named after the template, the music, both
                // project files, the page with its customize variant and c2's preview b.png; c1's
                // a.png is not checked.
                foreach (string name in new[] { "tpl_generated.xml", "tpl_generated.png", "music.mp3", "project.xml", "Holiday.mmm", "page.html", "page_customize.html", "b.png" })
                {
                    Assert.True(File.Exists(Path.Combine(dir, name)), name);
                }

                // The repository reads the template from a category folder of the templates folder.
                string templates = Path.Combine(files.Folder, "Templates");
                // The parent folder name, Travel, becomes the template's category, as the
                // assertion on TpCatelog shows.
                FileSystem.CopyFolder(dir, Path.Combine(templates, "Travel", "tpl_generated"), null);
                var model = new TemplateRepository(new ListLog(), templates).GetAllTpls().Single();

                Assert.Equal("tpl_generated", model.Name);
                Assert.Equal("Travel", model.TpCatelog);
                // DoNextCmd reads the template's project with the Newtonsoft provider.
                var copy = SerializerFactory.GetSerializer(SerializerProviderType.Newtonsoft, null).DeSerialize<ProjectManagementModel>(model.ProjectFile);
                Assert.Equal(new[] { "c1", "c2" }, copy._OperationLogs.Single()._videos.Select(v => v.ID));
                Assert.True(File.Exists(model.CppProjectFile));
                Assert.True(File.Exists(model.BgMusic));
                var clips = model.Stages.Single().Clips;
                Assert.Equal(new[] { "c1", "c2" }, clips.Select(c => c.ID));
                // The assertions expect c1, whose Out is 250, to show 00:10 and to be replaceable
                // with an existing placeholder file. c2 has the text effect, is not replaceable,
                // and uses its own copied preview b.png as NullFile.
                Assert.Equal("00:10", clips[0].Time);
                Assert.True(clips[0].CanReplace);
                Assert.True(File.Exists(clips[0].NullFile));
                Assert.False(clips[1].CanReplace);
                Assert.Equal(Path.Combine(templates, "Travel", "tpl_generated", "b.png"), clips[1].NullFile);
                Assert.True(File.Exists(clips[1].Html));
            }
        }

        [Fact]
        public void GenerateTemplate_CopiesAPageThatTwoClipsShare()
        {
            using (var files = new TestFiles())
            {
                var project = Project(files);
                var videos = project._OperationLogs.Single()._videos;
                // c3 reuses c2's material and effect list, so two clips reference the same page
                // and generation must still succeed.
                videos.Add(new AddClipContent { ID = "c3", In = "0", Out = "125", Index = 2, RawModel = videos[1].RawModel, EffectIds = videos[1].EffectIds });

                Assert.True(new VideoTemplateService(new ListLog()).GenerateTemplate("tpl_shared", project));
            }
        }

        [Fact]
        public void GenerateTemplate_ForAnAlbum_CopiesAPageThatTwoSlotsShare()
        {
            using (var files = new TestFiles())
            {
                string page = files.Write("effects/page.html", "<div class=\"caption\">Hi</div>");
                files.Write("effects/page_customize.html", "<div class=\"caption\">Hi</div>");
                // Each of the two sub clips gets its own thumbnail and preview but a filter whose
                // resource is the same page, so copying must cope with one page referenced twice.
                var album = new AddMultClipContent();
                for (int i = 1; i <= 2; i++)
                {
                    album.SubClips.Add(new AddMultClipContent.SubClip
                    {
                        ID = "s" + i, In = "0", Out = "125", Index = i - 1,
                        RawModel = new MaterialModel { ThumImagePath = files.Png("thumb" + i + ".png"), PreviewPath = files.Png("p" + i + ".png") },
                        EffectIds = new List<AddFilterContent>
                        {
                            new AddFilterContent
                            {
                                ID = "t" + i,
                                RawModel = new MaterialModel { _Type = MaterialType.Template, TextType = "Title" },
                                Property = new Dictionary<object, object> { { "resource", page } }
                            }
                        }
                    });
                }
                var log = new OperationLog();
                log._videos.Add(album);
                // The album service takes a StoredProject wrapper instead of a bare model, and its
                // CurrentProject holds the single operation log containing the album.
                var manager = new StoredProject { Loger = new ListLog(), CurrentProject = new ProjectManagementModel() };
                manager.CurrentProject._OperationLogs.Add(log);
                var service = new PhotoalbumVideoTplService(new ListLog(), new UserOperateData(new ListLog()));

                Assert.True(service.GenerateTemplate("tpl_album", manager, EPort.PlayWindow));
                // The album template's project is saved as 3dphotoalbum.mmm, and the customize
                // page next to the shared page must also be present in the save folder.
                Assert.True(File.Exists(Path.Combine(service.SavePath, "3dphotoalbum.mmm")));
                Assert.True(File.Exists(Path.Combine(service.SavePath, "page_customize.html")));
            }
        }

        [Fact]
        public void GenerateTemplate_FailsWithoutTheMusicFile()
        {
            using (var files = new TestFiles())
            {
                var log = new ListLog();

                // With no music.mp3 on disk, generation is expected to return false and log a Warn
                // line, without throwing.
                Assert.False(new VideoTemplateService(log).GenerateTemplate("tpl_nomusic", Project(files, withMusic: false)));
                Assert.Contains(log.Lines, l => l.StartsWith("Warn"));
            }
        }
    }
}
