using System;

namespace MovieMaker.Controls
{
    /// <summary>
    /// The item that a DiagramCanvas selected.
    /// </summary>
    public class SelectionChangedEventArgs : EventArgs
    {
        public object SelectItem { get; }

        public SelectionChangedEventArgs(object selectItem)
        {
            SelectItem = selectItem;
        }
    }
}
