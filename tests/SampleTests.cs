using System.IO;
using System.Linq;
using MovieMaker.Bll.Services;
using MovieMaker.Common.Factory;
using MovieMaker.Common.Model;
using MovieMaker.Common.Utls;
using MovieMaker.Models;
using MovieMaker.Models.JsonModels;
using MovieMaker.Models.Model.ProjectManagementModel;
using Xunit;

namespace MovieMaker.TemplateModule.Tests
{
    /// <summary>
    /// The samples that ship with the program: Holiday's caption, as DoNextCmd and the caption
    /// window take it, and the photo album, as DoNextAdpter takes it.
    /// </summary>
    public class SampleTests
    {
        [Fact]
        public void HolidaySample_FirstSlotHasItsCaptionPage_AndATextFilterOfThePagesName()
        {
            var holiday = new TemplateRepository(new ListLog()).GetAllTpls().Single(t => t.Name == "Holiday");
            var clips = holiday.Stages.SelectMany(s => s.Clips).ToList();
            Assert.True(clips[0].CanEditText);
            Assert.True(string.IsNullOrEmpty(clips[1].Html));

            // ReplaceClip refuses the slot unless the page and both its copies are there.
            string page = clips[0].Html;
            string name = Path.GetFileNameWithoutExtension(page);
            foreach (string file in new[] { page, page.Replace(name, name + "_customize"), page.Replace(name, name + "_fullscreen") })
            {
                Assert.True(File.Exists(file), file);
            }

            // The caption window and the export read the page under the text filter's ID.
            var log = SerializerFactory.GetSerializer(SerializerProviderType.Newtonsoft, null).DeSerialize<ProjectManagementModel>(holiday.ProjectFile)._OperationLogs.Single();
            var filter = log._videos[0].EffectIds.Single(f => f.RawModel._Type == MaterialType.Text);
            Assert.Equal(name, filter.ID);
            Assert.True(filter.Property.ContainsKey("resource"));
            Assert.Equal(name, log._filters.Single().ID);
            Assert.Empty(log._videos[1].EffectIds);
        }

        [Fact]
        public void AlbumSample_HasOneSlotPerSubClip_WithPlaceholdersThatResolve()
        {
            var album = new TemplateRepository(new ListLog()).GetAllTpls().Single(t => t.Name == "Album");
            var project = SerializerFactory.GetSerializer(SerializerProviderType.Newtonsoft, null).DeSerialize<ProjectManagementModel>(album.ProjectFile);
            Assert.Equal("photoalbum", project.TplType);
            var multi = Assert.IsType<AddMultClipContent>(project._OperationLogs.Single()._videos.Single());

            // DoNextAdpter reloads the stages before it fills the slots.
            album.RefreshStage();
            var clips = album.Stages.SelectMany(s => s.Clips).ToList();
            Assert.Equal(4, clips.Count);
            Assert.Equal(clips.Count, multi.SubClips.Count(c => c.TrackID == "Track0"));
            foreach (var clip in clips)
            {
                Assert.True(File.Exists(clip.NullFile), clip.NullFile);
                Assert.True(File.Exists(Path.Combine(PathUtils.TplMaterialCachPath, "Album", Path.GetFileNameWithoutExtension(clip.NullFile) + ".webm")));
            }
        }
    }
}
