using System.Runtime.Serialization;

namespace MovieMaker.Models.Base
{
    /// <summary>
    /// A piece of the engine timeline: its id, its frames and its media.
    /// </summary>
    public class ContentBase
    {
        public string ID { get; set; }

        /// <summary>
        /// First frame, inclusive.
        /// </summary>
        public string In { get; set; }

        /// <summary>
        /// Last frame, inclusive.
        /// </summary>
        public string Out { get; set; }

        public string TrackID { get; set; }

        public MaterialModel RawModel { get; set; }
    }
}
