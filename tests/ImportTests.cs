/*
 * Imports a small video from the TestData folder beside the test binaries and expects its frame
 * count and size, then tries a file that only has a video's extension.
 */
using System;
using System.IO;
using MovieMaker.Infrastructure;
using MovieMaker.Models;
using MovieMaker.Stubs;
using Xunit;

namespace MovieMaker.TemplateModule.Tests
{
    /// <summary>
    /// A video imported into a slot is read for its length and size.
    /// </summary>
    public class ImportTests
    {
        [Fact]
        public void Video_IsReadForFramesAndSize_AndAFileThatIsNoVideoIsRefused()
        {
            using (var files = new TestFiles())
            {
                var import = new FileOpration(new ListLog(), new EngineStub());
                string video = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData", "clip.mp4");

                var model = import.GetModelByFileImport(video, null);
                Assert.Equal(MediaType.Videos, model.Category);
                // 50 frames and 64 by 48 pixels are the values the sample clip is expected to
                // carry.
                Assert.Equal(50, model.FpsLength);
                Assert.Equal(64, model.Width);
                Assert.Equal(48, model.Height);

                // A text file named .mp4 gives null, not an exception.
                Assert.Null(import.GetModelByFileImport(files.Write("broken.mp4", "no video"), null));
            }
        }
    }
}
