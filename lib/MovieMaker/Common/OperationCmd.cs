namespace MovieMaker.Common
{
    /// <summary>
    /// A rotate command: the angle a clip is turned by.
    /// </summary>
    public class OperationCmd
    {
        public int Angle { get; set; }
    }
}
