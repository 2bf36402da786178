/*
 * Checks ThumbManager's copies of imported pictures, and the string extensions that turn a
 * character position into a line number and back.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using MovieMaker.Bll.Services;
using MovieMaker.TemplateModule.Utls;
using Xunit;

namespace MovieMaker.TemplateModule.Tests
{
    /// <summary>
    /// Thumbnails for imports, and the line arithmetic of the caption editor.
    /// </summary>
    public class HelperTests
    {
        [Fact]
        public void ThumbManager_WritesAPngCopy_OrNothingForAFileThatIsNoImage()
        {
            using (var files = new TestFiles())
            {
                var thumbs = new ThumbManager(new ListLog(), Path.Combine(files.Folder, "thumbs"));
                string source = Path.Combine(files.Folder, "photo.jpg");
                using (var image = new Bitmap(40, 30))
                {
                    image.Save(source, ImageFormat.Jpeg);
                }

                string copy = thumbs.GetThumbTem(source, ImageFormat.Png);
                Assert.StartsWith(Path.Combine(files.Folder, "thumbs"), copy);
                // Image.FromFile keeps the file open until it is disposed, so the copy is read
                // inside using before TestFiles removes the folder.
                using (var image = Image.FromFile(copy))
                {
                    Assert.Equal(ImageFormat.Png, image.RawFormat);
                    Assert.Equal(40, image.Width);
                }
                // A text file gives an empty string rather than null or an exception.
                Assert.Equal("", thumbs.GetThumbTem(files.Write("notes.txt", "text"), ImageFormat.Png));
            }
        }

        [Fact]
        public void LineIndexes_MatchTheTextBoxOnes()
        {
            string text = "ab\r\ncde\r\n\r\nf";

            Assert.Equal(0, text.GetLineIndexFromCharacterIndex(0));
            Assert.Equal(0, text.GetLineIndexFromCharacterIndex(3));
            Assert.Equal(1, text.GetLineIndexFromCharacterIndex(4));
            Assert.Equal(3, text.GetLineIndexFromCharacterIndex(text.Length));
            Assert.Equal(0, text.GetCharacterIndexFromLineIndex(0));
            Assert.Equal(4, text.GetCharacterIndexFromLineIndex(1));
            Assert.Equal(11, text.GetCharacterIndexFromLineIndex(3));
            Assert.Throws<System.ArgumentOutOfRangeException>(() => text.GetCharacterIndexFromLineIndex(4));
        }
    }
}
