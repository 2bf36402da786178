/*
 * Round-trips one hand-built project through the Newtonsoft serializer and through Clone, a
 * template and a caption list through the Xml serializer, and checks that DeSerialize answers
 * missing or malformed files with null. Project builds the sample and AssertSameProject checks a
 * copy of it field by field, so both must change together.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MovieMaker.Common.Factory;
using MovieMaker.Common.Model;
using MovieMaker.Models.JsonModels;
using MovieMaker.Models.Model.ProjectManagementModel;
using MovieMaker.Models.Model.Templates;
using Xunit;

namespace MovieMaker.TemplateModule.Tests
{
    /// <summary>
    /// The project, template and caption files: each serializer brings subclasses and collections
    /// back as they were.
    /// </summary>
    public class SerializerTests
    {
        private static ProjectManagementModel Project()
        {
            // The sample mixes derived clip types in one list, an AddMultClipContent holding a
            // SubClip and an AlertClip, plus a filter whose property dictionary holds a string.
            var project = new ProjectManagementModel { Name = "p", TplType = "photoalbum" };
            var log = new OperationLog();
            var album = new AddMultClipContent { ID = "m", Repeat = "2" };
            // Profile is filled through a nested initializer, so Width is set on the SubClip's
            // existing Profile object rather than a new one.
            album.SubClips.Add(new AddMultClipContent.SubClip { ID = "s", TrackIn = "5", Profile = { Width = 640 } });
            log._videos.Add(album);
            log._videos.Add(new AlertClip { ID = "a", IndexOld = 3 });
            log._filters.Add(new AddFilterContent { ID = "f", Property = new Dictionary<object, object> { { "resource", "x.html" } } });
            project._OperationLogs.Add(log);
            return project;
        }

        private static void AssertSameProject(ProjectManagementModel copy)
        {
            Assert.Equal("photoalbum", copy.TplType);
            var videos = copy._OperationLogs.Single()._videos;
            // IsType demands the exact runtime type, so a copy that came back as a base clip type
            // fails here.
            var album = Assert.IsType<AddMultClipContent>(videos[0]);
            Assert.Equal("2", album.Repeat);
            var sub = Assert.IsType<AddMultClipContent.SubClip>(album.SubClips.Single());
            Assert.Equal(640, sub.Profile.Width);
            Assert.Equal(3, Assert.IsType<AlertClip>(videos[1]).IndexOld);
            // The value is compared through ToString, so the check holds whatever object type the
            // deserializer gives it.
            Assert.Equal("x.html", copy._OperationLogs.Single()._filters.Single().Property["resource"].ToString());
        }

        [Fact]
        public void Project_RoundTripsWithItsSubclasses()
        {
            using (var files = new TestFiles())
            {
                var serializer = SerializerFactory.GetSerializer(SerializerProviderType.Newtonsoft, new ListLog());
                string path = Path.Combine(files.Folder, "p.mmm");

                Assert.True(serializer.Serialize(Project(), path));
                AssertSameProject(serializer.DeSerialize<ProjectManagementModel>(path));
            }
        }

        [Fact]
        public void Clone_IsADeepCopy()
        {
            var project = Project();
            var copy = (ProjectManagementModel)project.Clone();
            // Clearing the original's videos after cloning must leave the copy whole, which a copy
            // sharing the same lists would not.
            project._OperationLogs.Single()._videos.Clear();

            AssertSameProject(copy);
        }

        [Fact]
        public void Xml_RoundTripsTemplatesAndTexts()
        {
            using (var files = new TestFiles())
            {
                var serializer = SerializerFactory.GetSerializer(SerializerProviderType.Xml, new ListLog());
                var entity = new TemplateXmlEntity { Name = "t" };
                entity.Stages.Add(new StageModel { Name = "s", Clips = { new ClipNode { ID = "c", Texts = { new Text { ClipID = "c", FontSize = 12.5 } } } } });
                string xml = Path.Combine(files.Folder, "t.xml");
                // The caption list goes to a file named TextsXml, without an extension.
                string texts = Path.Combine(files.Folder, "TextsXml");

                Assert.True(serializer.Serialize(entity, xml));
                Assert.True(serializer.Serialize(new List<Text> { new Text { FontContent = "Hello" } }, texts));

                var clip = serializer.DeSerialize<TemplateXmlEntity>(xml).Stages.Single().Clips.Single();
                // Html was never set on the clip; it is expected back as an empty string, not
                // null.
                Assert.Equal("", clip.Html);
                Assert.Equal(12.5, clip.Texts.Single().FontSize);
                Assert.Equal("Hello", serializer.DeSerialize<List<Text>>(texts).Single().FontContent);
            }
        }

        [Fact]
        public void DeSerialize_GivesNullForMissingOrBrokenFiles_AndLogsWhy()
        {
            using (var files = new TestFiles())
            {
                var log = new ListLog();
                var serializer = SerializerFactory.GetSerializer(SerializerProviderType.Newtonsoft, log);

                Assert.Null(serializer.DeSerialize<ProjectManagementModel>(Path.Combine(files.Folder, "none.json")));
                Assert.Null(serializer.DeSerialize<ProjectManagementModel>(files.Write("bad.json", "{ broken")));
                // Each failure, the missing file and the broken JSON, adds exactly one log line.
                Assert.Equal(2, log.Lines.Count);
            }
        }
    }
}
