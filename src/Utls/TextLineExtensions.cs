using System;

namespace MovieMaker.TemplateModule.Utls
{
    /// <summary>
    /// TextBox's line and character index conversions, on a string whose lines end with "\n".
    /// </summary>
    public static class TextLineExtensions
    {
        /// <summary>
        /// The zero-based line that holds the character index.
        /// </summary>
        public static int GetLineIndexFromCharacterIndex(this string text, int charIndex)
        {
            if (charIndex < 0 || charIndex > text.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(charIndex));
            }
            int line = 0;
            for (int i = 0; i < charIndex; i++)
            {
                if (text[i] == '\n')
                {
                    line++;
                }
            }
            return line;
        }

        /// <summary>
        /// The character index where the line starts.
        /// </summary>
        public static int GetCharacterIndexFromLineIndex(this string text, int lineIndex)
        {
            int index = 0;
            for (int line = 0; line < lineIndex; line++)
            {
                index = text.IndexOf('\n', index) + 1;
                if (index == 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(lineIndex));
                }
            }
            return index;
        }
    }
}
