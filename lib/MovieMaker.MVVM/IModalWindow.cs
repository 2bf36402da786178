namespace MovieMaker.UICommon.Infrastructure
{
    /// <summary>
    /// A module window shown modally over the main window.
    /// </summary>
    public interface IModalWindow
    {
        string ModuleName { get; }

        string RegionName { get; }

        bool? Result { get; }
    }
}
