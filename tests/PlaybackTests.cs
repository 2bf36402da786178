/*
 * Drives PlayManager over the PlayWindow port of an EngineStub holding one clip, checking status,
 * frame and progress through pause, seek, step, stop and a run to the end, then checks that
 * CacheStack collapses frames pushed while its handler is busy.
 */
using System.Collections.Generic;
using System.Threading;
using MovieMaker.Bll.Services;
using MovieMaker.Common.Cache;
using MovieMaker.Communication;
using MovieMaker.Models.JsonModels;
using MovieMaker.Models.Model;
using MovieMaker.Models.Model.EnumType;
using MovieMaker.Stubs;
using Xunit;

namespace MovieMaker.TemplateModule.Tests
{
    /// <summary>
    /// The editor's playback through the play manager, with the engine stand-in behind it.
    /// </summary>
    public class PlaybackTests
    {
        [Fact]
        public void PlayManager_ReportsStatusAndProgress_ForPlayPauseAndSeek()
        {
            var engine = new EngineStub();
            // The timeline the editor sent: 250 frames, ten seconds.
            engine.Send(EPort.PlayWindow, engine.BuildCommand(MovieCommand.AddClip, new AddClipContent { ID = "clip1", TrackID = "Track0", EndTime = 249 }));
            var player = new PlayManager(EPort.PlayWindow, engine, new ListLog(), 0, 640, 360, "atsc_450p_25");
            var statuses = new List<PlayStatus>();
            var progress = new List<PlayProgressInfo>();
            player.OnPlayStatusChanged += (s, e) => statuses.Add(e);
            // Progress events may arrive from another thread while playing, so the list is filled
            // under a lock.
            player.OnPlayProgressChanged += (s, e) => { lock (progress) { progress.Add(e); } };
            Assert.Equal(PlayStatus.Ready, player.Status);

            player.RePlay(640, 360, 0, false);
            Assert.Equal(PlayStatus.Pause, player.Status);
            // EngineStub answers GetLength with the highest clip EndTime plus one, here 250; the
            // player is expected to report 249, the last frame's index.
            Assert.Equal(249, player.TotalFrameNo);

            player.Play(0);
            // 300 ms of play must move past frame 0, and after Pause the frame must stay put for
            // another 100 ms.
            Thread.Sleep(300);
            player.Pause();
            int paused = player.CurrentFrameNo;
            Assert.InRange(paused, 1, 249);
            Thread.Sleep(100);
            Assert.Equal(paused, player.CurrentFrameNo);

            player.Seek(110);
            var last = progress[progress.Count - 1];
            Assert.Equal(110, last.CurrentFrameNo);
            // The time strings are seconds plus leftover frames at 25 per second: 110 = 4 × 25 +
            // 10 and 249 = 9 × 25 + 24.
            Assert.Equal("00:00:04.10", last.CurrentTimeStr);
            Assert.Equal("00:00:09.24", last.TotalTimeStr);

            player.Next();
            Assert.Equal(111, player.CurrentFrameNo);
            player.Seek(1000);
            Assert.Equal(249, player.CurrentFrameNo);
            // Seek and Next raise no status change; only RePlay (Pause), Play and Pause do, and a
            // seek past the end is held at 249.
            Assert.Equal(new List<PlayStatus> { PlayStatus.Pause, PlayStatus.Play, PlayStatus.Pause }, statuses);

            player.Play(0);
            Thread.Sleep(100);
            player.Stop();
            Assert.Equal(PlayStatus.Stop, player.Status);
            // Stop returns to frame 0, unlike the run to the end in the next test.
            Assert.Equal(0, player.CurrentFrameNo);
        }

        [Fact]
        public void PlayManager_StopsAtTheLastFrame()
        {
            var engine = new EngineStub();
            engine.Send(EPort.PlayWindow, engine.BuildCommand(MovieCommand.AddClip, new AddClipContent { ID = "clip1", TrackID = "Track0", EndTime = 4 }));
            var player = new PlayManager(EPort.PlayWindow, engine, new ListLog(), 0, 640, 360, "atsc_450p_25");
            player.RePlay(640, 360, 0, true);
            Assert.Equal(PlayStatus.Play, player.Status);
            Assert.True(SpinWait.SpinUntil(() => player.Status == PlayStatus.Stop, 5000));
            // The clip ends at frame 4, so the player stops there and keeps frame 4 rather than
            // rewinding.
            Assert.Equal(4, player.CurrentFrameNo);
        }

        [Fact]
        public void CacheStack_CollapsesPushesMadeWhileBusy_IntoTheLatest()
        {
            var seen = new List<int>();
            var started = new ManualResetEventSlim();
            var gate = new ManualResetEventSlim();
            var done = new ManualResetEventSlim();
            var cache = new CacheStack<int>(frame =>
            {
                started.Set();
                gate.Wait();
                lock (seen)
                {
                    seen.Add(frame);
                }
                if (frame == 3)
                {
                    done.Set();
                }
            });

            cache.Push(1);
            Assert.True(started.Wait(5000));
            // The handler signals started and then blocks on gate, so 2 and 3 are both pushed
            // while 1 is still being handled.
            cache.Push(2);
            cache.Push(3);
            gate.Set();

            Assert.True(done.Wait(5000));
            // 2 is never handled: the later push of 3 took its place.
            Assert.Equal(new List<int> { 1, 3 }, seen);
        }
    }
}
