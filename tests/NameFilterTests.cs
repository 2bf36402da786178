/*
 * Checks which items NameFilter lets through.
 */
using MovieMaker.Models.Model.Templates;
using Xunit;

namespace MovieMaker.TemplateModule.Tests
{
    public class NameFilterTests
    {
        [Fact]
        public void FilterItem_MatchesNameIgnoringCase_AndEmptyTextLetsAllThrough()
        {
            var filter = new NameFilter("BIRTH");
            // Upper-case BIRTH matches "Happy birthday", so case is ignored.
            Assert.True(filter.FilterItem(new TemplateModel { Name = "Happy birthday" }));
            Assert.False(filter.FilterItem(new TemplateModel { Name = "Wedding" }));
            // Anything that is not a TemplateModel is refused, even a string that contains the
            // text.
            Assert.False(filter.FilterItem("birthday"));

            filter.NameTxt = "";
            Assert.True(filter.FilterItem(new TemplateModel { Name = "Wedding" }));
        }
    }
}
