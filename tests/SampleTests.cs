using System.IO;
using System.Linq;
using MovieMaker.Bll.Services;
using MovieMaker.Common.Factory;
using MovieMaker.Common.Model;
using MovieMaker.Common.Utls;
using MovieMaker.Models.JsonModels;
using MovieMaker.Models.Model.ProjectManagementModel;
using Xunit;

namespace MovieMaker.TemplateModule.Tests
{
    /// <summary>
    /// Job 8: the photo-album sample that ships with the program, as DoNextAdpter takes it.
    /// </summary>
    public class SampleTests
    {
        [Fact]
        public void AlbumSample_HasOneSlotPerSubClip_WithPlaceholdersThatResolve()
        {
            var album = new TemplateRepository(new ListLog()).GetAllTpls().Single(t => t.Name == "Album");
            var project = SerializerFactory.GetSerilizer(SerializerProviderType.Newtonsoft, null).DeSerialize<ProjectManagementModel>(album.ProjectFile);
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
