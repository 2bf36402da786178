namespace MovieMaker.GAService.ITF
{
    /// <summary>
    /// Usage analytics.
    /// </summary>
    public interface IGAService
    {
        void RecordBehavior(object behavior);
    }
}

namespace MovieMaker.GAService.Models.Template
{
    /// <summary>
    /// The user opened the template picker.
    /// </summary>
    public class MovieTemplateBtnClick
    {
        public string Category { get; } = "MovieTemplate";

        public string Action { get; } = "BtnClick";
    }
}
