/*
 * Runs two editor steps against temporary files: saving caption lines into a template's page, and
 * giving a template without music a music clip through ReplaceMusicVM with an EngineStub behind
 * it. Each test builds its files inside a TestFiles scope, so they are gone when the test ends.
 */
using System.Collections.Generic;
using System.IO;
using MovieMaker.Infrastructure;
using MovieMaker.Models.Model.ProjectManagementModel;
using MovieMaker.PropertyEditModule.Components.FontPropertyEdit;
using MovieMaker.Stubs;
using MovieMaker.TemplateModule.ReplaceMusic;
using Xunit;

namespace MovieMaker.TemplateModule.Tests
{
    /// <summary>
    /// Captions and music that the editor changes.
    /// </summary>
    public class EditorTests
    {
        [Fact]
        public void CaptionEdit_IsSavedIntoThePage_AndTheFullscreenCopyThatTheExportReads()
        {
            using (var files = new TestFiles())
            {
                const string page = "<div class=\"caption\" style=\"left:10px;\">Old</div>";
                string html = files.Write("t_0.HTML", page);
                // The fullscreen copy has the page's name plus "_fullscreen" and the same content,
                // yet Save is given only the page's path.
                string fullscreen = files.Write("t_0_fullscreen.HTML", page);

                // The CRLF between the two lines is expected back as a single <br/> in the div's
                // text.
                CaptionPage.Save(new List<string> { "Hello\r\nworld" }, html);

                Assert.Contains(">Hello<br/>world</div>", File.ReadAllText(html));
                Assert.Contains(">Hello<br/>world</div>", File.ReadAllText(fullscreen));
            }
        }

        [Fact]
        public void Music_ForATemplateWithoutMusic_IsOneClipOnTheAudioTrack_RunningToTheLastFrame()
        {
            using (var files = new TestFiles())
            {
                var logs = new OperationLogs { new OperationLog() };
                var log = new ListLog();
                // The 249 given here comes back on the clip twice, as the string Out and as the
                // integer EndTime.
                var vm = new ReplaceMusicVM(logs, 249, log, new UserOperateData(log), new FileOpration(log, null), new EngineStub())
                {
                    MusicFile = files.Write("music.mp3", "mp3")
                };

                Assert.True(vm.Replace());

                var clip = Assert.Single(logs[0]._Audios).ClipData;
                // The one audio clip must be the very object the default audio holds, not an equal
                // copy.
                Assert.Same(logs[0]._DefaultAudio.ClipData, clip);
                Assert.Equal("AudioTrack0", clip.TrackID);
                Assert.Equal("249", clip.Out);
                Assert.Equal(249, clip.EndTime);
            }
        }
    }
}
