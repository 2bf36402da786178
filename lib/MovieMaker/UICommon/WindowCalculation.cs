using System.Drawing;

namespace MovieMaker.UICommon.Utls
{
    public static class WindowCalculation
    {
        /// <summary>
        /// The largest 16:9 rectangle that fits in the given one, centred in it.
        /// </summary>
        public static Rectangle GetControlBounds(Rectangle rect)
        {
            int width = rect.Width;
            int height = width * 9 / 16;
            if (height > rect.Height)
            {
                height = rect.Height;
                width = height * 16 / 9;
            }
            return new Rectangle(rect.X + (rect.Width - width) / 2, rect.Y + (rect.Height - height) / 2, width, height);
        }
    }
}
