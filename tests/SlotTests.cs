/*
 * Builds the editor's slot view models from StageModel lists, runs a slot's background snapshot
 * into failure, and checks the clip helpers: how a resource path is read and replaced, and what
 * OperationLog's lookups return for empty and filled logs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MovieMaker.Models;
using MovieMaker.Models.JsonModels;
using MovieMaker.Models.Model.ProjectManagementModel;
using MovieMaker.Models.Model.Templates;
using MovieMaker.Stubs;
using MovieMaker.TemplateModule.Storage.Extensions;
using Xunit;

namespace MovieMaker.TemplateModule.Tests
{
    /// <summary>
    /// The editor's slots, and the clip rules that storage rests on.
    /// </summary>
    public class SlotTests
    {
        [Fact]
        public void ToStageViewModel_MakesOneStageAndOneClipPerSlot_InOrder()
        {
            var stages = new List<StageModel>
            {
                new StageModel { Name = "One", Clips = { new ClipNode { ID = "a", Index = 0, Time = "100" }, new ClipNode { ID = "b", Index = 1, Time = "1500", CanReplace = false } } },
                new StageModel { Name = "Two", Clips = { new ClipNode { ID = "c", Index = 2, Time = "90000", Html = "page.html", CanEditText = true } } }
            };

            var vms = stages.ToStageViewModel(new ListLog(), null, null, null, null, null);

            Assert.Equal(new[] { "One", "Two" }, vms.Select(s => s.Name));
            var clips = vms.SelectMany(s => s.Clips).ToList();
            Assert.Equal(new[] { "a", "b", "c" }, clips.Select(c => c.ID));
            // The expected labels fit Time read as frames at 25 per second, shown in the largest
            // whole unit: 100 → 4 s, 1500 → 60 s = 1m, 90000 → 3600 s = 1h.
            Assert.Equal(new[] { "4s", "1m", "1h" }, clips.Select(c => c.Time));
            // CanReplace is false only where the node sets it so.
            Assert.Equal(new[] { true, false, true }, clips.Select(c => c.CanReplace));
            Assert.Equal(new[] { false, false, true }, clips.Select(c => c.CanEditText));
        }

        [Fact]
        public void BackgroundSnapshot_GivesTheSlotItsEditStateBack_AlsoWhenItFails()
        {
            var stages = new List<StageModel>
            {
                new StageModel { Name = "One", Clips = { new ClipNode { ID = "a", Index = 0, Html = "page", CanEditText = true, CanReplace = false } } }
            };
            var log = new ListLog();
            var slot = stages.ToStageViewModel(log, null, null, null, null, new EngineStub()).Single().Clips.Single();

            // A snapshot from a video must leave the slot's CanEditText and CanReplace as the node
            // set them.
            slot.InitCutBgImg("a", "clip.mp4", "video");
            Assert.True(slot.CanEditText);
            Assert.False(slot.CanReplace);

            // A picture that cannot be read faults the snapshot, which is logged before the slot
            // gets its state back.
            slot.CutBgImg("a", "missing.png", "image", 2);
            // The snapshot finishes on another thread, so the test waits up to five seconds for
            // both the error line and the restored state.
            Assert.True(SpinWait.SpinUntil(() => Logged(log, "Error") && slot.CanEditText, 5000));
            Assert.False(slot.CanReplace);
        }

        private static bool Logged(ListLog log, string type)
        {
            // Lines is read under a lock on the list because the snapshot may log to it while the
            // test polls.
            lock (log.Lines)
            {
                return log.Lines.Any(l => l.StartsWith(type));
            }
        }

        [Fact]
        public void Resources_KeepTheTimewarpSpeed_AndReplacePlainClipsWhole()
        {
            var warp = new AddClipContent { MltService = "timewarp", Resource = "2.0:C:\\a.mp4" };
            // A timewarp resource is speed, colon, path; only the first colon splits, so the
            // drive's colon stays in the path.
            Assert.Equal("C:\\a.mp4", warp.GetResources());
            warp.SetResources("D:\\b.mp4");
            // Setting keeps the speed prefix "2.0:" and swaps only the path.
            Assert.Equal("2.0:D:\\b.mp4", warp.Resource);

            var plain = new AddClipContent { MltService = "avformat", Resource = "C:\\a.mp4" };
            Assert.Equal("C:\\a.mp4", plain.GetResources());
            plain.SetResources("D:\\b.mp4");
            Assert.Equal("D:\\b.mp4", plain.Resource);

            var empty = new AddClipContent { MltService = "avformat", Resource = "" };
            empty.SetResources("D:\\b.mp4");
            // An empty resource is left empty rather than given the new path.
            Assert.Equal("", empty.Resource);
        }

        [Fact]
        public void OperationLogHelpers_ReturnNullForEmptyParts_AndListSubClipsBeforeTheirAlbum()
        {
            var log = new OperationLog();
            // An empty log gives null from these three lookups but an empty sequence for tracks.
            Assert.Null(log.GetVideosRawModels());
            Assert.Null(log.GetAudiosClipModels());
            Assert.Null(log.GetSubClipModels());
            Assert.Empty(log.GetTracksRawModels());

            var photo = new MaterialModel { ID = "p" };
            var sub = new AddMultClipContent.SubClip { ID = "s", RawModel = photo };
            var album = new AddMultClipContent { ID = "m", RawModel = new MaterialModel { ID = "album" } };
            album.SubClips.Add(sub);
            var plain = new AddClipContent { ID = "v", RawModel = new MaterialModel { ID = "video" } };
            log._videos.Add(album);
            log._videos.Add(plain);
            var track = new AddTrackContent();
            track.Segments.Add(plain);
            log.Tracks.Add(track);
            log.Tracks.Add(new AddTrackContent());

            // The sub-clip is listed before the album that holds it, then the plain clip: s, m, v.
            Assert.Equal(new[] { "s", "m", "v" }, log.GetSubClipModels().Select(c => c.ID));
            // Only sub-clips' raw models are returned, so just the photo.
            Assert.Equal(new[] { photo }, log.GetSubClipsRawModels());
            Assert.Equal(new[] { "album", "video" }, log.GetVideosRawModels().Select(m => m.ID));
            // Track lookups read each track's Segments; the second track has none and adds
            // nothing.
            Assert.Equal(new[] { "video" }, log.GetTracksRawModels().Select(m => m.ID));
            Assert.Equal(new[] { "v" }, log.GetTracksClipModels().Select(c => c.ID));
        }
    }
}
