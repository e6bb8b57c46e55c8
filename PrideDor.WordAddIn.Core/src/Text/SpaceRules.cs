using System.Text;

namespace PrideDor.WordAddIn.Core.Text
{
    /// <summary>
    /// Spaces here are ASCII, ideographic and no-break spaces only; tabs and other whitespace are
    /// left alone.
    /// </summary>
    public static class SpaceRules
    {
        public static int Count(string text, bool keepLeadingIndent)
        {
            if (text == null)
            {
                return 0;
            }

            var bodyLength = GetBodyLength(text);
            // With keepLeadingIndent the leading run of target spaces is skipped, so only spaces
            // after the first visible character count.
            var prefixLength = keepLeadingIndent ? GetLeadingSpaceLength(text, bodyLength) : 0;
            var count = 0;
            for (var index = prefixLength; index < bodyLength; index++)
            {
                if (IsTargetSpace(text[index]))
                {
                    count++;
                }
            }

            return count;
        }

        public static string Remove(string text, bool keepLeadingIndent)
        {
            if (text == null)
            {
                return string.Empty;
            }

            var bodyLength = GetBodyLength(text);
            var prefixLength = keepLeadingIndent ? GetLeadingSpaceLength(text, bodyLength) : 0;
            // Trailing paragraph marks are stripped before scanning; any number of them is
            // restored as exactly one.
            var hadParagraphMark = bodyLength < text.Length;
            var builder = new StringBuilder(text.Length);
            if (prefixLength > 0)
            {
                builder.Append(text, 0, prefixLength);
            }

            for (var index = prefixLength; index < bodyLength; index++)
            {
                if (!IsTargetSpace(text[index]))
                {
                    builder.Append(text[index]);
                }
            }

            if (hadParagraphMark)
            {
                builder.Append('\r');
            }

            return builder.ToString();
        }

        private static int GetBodyLength(string text)
        {
            var end = text.Length;
            while (end > 0 && text[end - 1] == '\r')
            {
                end--;
            }

            return end;
        }

        /// <summary>
        /// Bounded by the body length so an all-space paragraph yields its whole body and trailing
        /// marks are never counted as indent.
        /// </summary>
        private static int GetLeadingSpaceLength(string text, int bodyLength)
        {
            var count = 0;
            while (count < bodyLength && IsTargetSpace(text[count]))
            {
                count++;
            }

            return count;
        }

        private static bool IsTargetSpace(char value)
        {
            return value == ' ' || value == '\u3000' || value == '\u00A0';
        }
    }
}
