using System;

namespace PrideDor.WordAddIn.Core.Text
{
    /// <summary>
    /// A paragraph counts as blank when, after dropping trailing paragraph marks, it holds only
    /// whitespace or zero-width no-break spaces; null is never removable.
    /// </summary>
    public static class BlankLineRules
    {
        public static bool IsRemovable(string text)
        {
            if (text == null)
            {
                return false;
            }

            var end = text.Length;
            while (end > 0 && text[end - 1] == '\r')
            {
                end--;
            }

            for (var index = 0; index < end; index++)
            {
                var value = text[index];

                // A next-line character is whitespace to char.IsWhiteSpace but is kept, so a
                // paragraph holding one is not removed.
                if (value == '\u0085')
                {
                    return false;
                }

                // A form feed is a page or section break, which is structure rather than blank
                // space, so a paragraph holding one is not removed either.
                if (value == '\f')
                {
                    return false;
                }

                if (!char.IsWhiteSpace(value) && value != '\uFEFF')
                {
                    return false;
                }
            }

            return true;
        }
    }
}
