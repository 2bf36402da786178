using System.Windows;

namespace MovieMaker.MVVM
{
    /// <summary>
    /// Borderless window of the program's look; the module's main window derives from it.
    /// </summary>
    public class MetroView : Window
    {
        public MetroView()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Width = 1000;
            Height = 680;
        }
    }
}
