namespace MovieMaker.Models.Interfaces
{
    /// <summary>
    /// One action of a multi-action engine command.
    /// </summary>
    public interface IAction
    {
        object Content { get; }
    }

    /// <summary>
    /// The playback panel as the editor drives it.
    /// </summary>
    public interface IPlayInfo
    {
        int PlayProgress { get; set; }

        int TotalProgress { get; set; }

        bool IsPlayEnable { get; set; }

        bool IsPauseEnable { get; set; }
    }
}
