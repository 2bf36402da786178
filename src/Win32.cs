using System.Runtime.InteropServices;

namespace MovieMaker.TemplateModule
{
    public static class Win32
    {
        /// <summary>
        /// Sequential layout keeps the two 32-bit fields in native POINT order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            /// <summary>
            ///X 坐标点
            /// </summary>
            public int X;
            /// <summary>
            /// Y坐标点
            /// </summary>
            public int Y;
        }
        /// <summary>
        /// Fills the point with the cursor position in screen coordinates.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(ref POINT point);

        /// <summary>
        /// Frees a GDI object, such as the handle that Bitmap.GetHbitmap returns.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(System.IntPtr hObject);
    }
}
