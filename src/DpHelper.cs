/*
 * Attached string property that acts only as a hook. When its value changes on a ScrollViewer, the
 * callback stores that viewer in the static ScrollViewer field, which ClipDisplayView reads; the
 * string itself is never read.
 */
using System.Windows;
using System.Windows.Controls;

namespace MovieMaker.TemplateModule
{
    public class DpHelper : DependencyObject
    {
        public static readonly DependencyProperty MyPropertyProperty =
            DependencyProperty.RegisterAttached("MyProperty", typeof(string), typeof(DpHelper),
                new FrameworkPropertyMetadata(new PropertyChangedCallback(PropertyChangedCall)));
        public static ScrollViewer ScrollViewer;
        public static string GetMyProperty(DependencyObject obj)
        {
            return (string)obj.GetValue(MyPropertyProperty);
        }

        public static void SetMyProperty(DependencyObject obj, string value)
        {
            obj.SetValue(MyPropertyProperty, value);
        }

        public static void PropertyChangedCall(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var sv = d as ScrollViewer;
            // Other element types are ignored, and the most recent ScrollViewer to change
            // overwrites any earlier one.
            if (sv != null)
            {
                ScrollViewer = sv;
            }
        }
    }
}
