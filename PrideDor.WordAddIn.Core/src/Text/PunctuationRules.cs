using System;
using System.Text;

namespace PrideDor.WordAddIn.Core.Text
{
    public static class PunctuationRules
    {
        /// <summary>
        /// Each call starts quote pairing fresh, so the first straight quote becomes an opening
        /// curly quote.
        /// </summary>
        public static string Convert(string text, PunctuationDirection direction)
        {
            var quoteCount = 0;
            return Convert(text, direction, ref quoteCount);
        }

        /// <summary>
        /// The quote count is shared by reference so callers converting text in pieces keep opening
        /// and closing quotes alternating across pieces; single and double quotes share one
        /// counter.
        /// </summary>
        internal static string Convert(string text, PunctuationDirection direction, ref int quoteCount)
        {
            ValidateDirection(direction);
            if (text == null)
            {
                // Null converts to an empty string rather than throwing, but an unknown direction
                // still throws first.
                return string.Empty;
            }

            var builder = new StringBuilder(text.Length);
            for (var index = 0; index < text.Length; index++)
            {
                var current = text[index];
                // Chinese to English is a plain one-for-one character map; both curly quote forms
                // collapse to one straight quote, so a round trip cannot restore which was
                // opening.
                if (direction == PunctuationDirection.ZhToEn)
                {
                    builder.Append(TryMapZhToEn(current, out var converted) ? converted : current);
                    continue;
                }

                if (current == '"')
                {
                    // Even count opens, odd count closes: for "a" "b" the quotes become open,
                    // close, open, close.
                    builder.Append(quoteCount % 2 == 0 ? '“' : '”');
                    quoteCount++;
                    continue;
                }

                if (current == '\'')
                {
                    builder.Append(quoteCount % 2 == 0 ? '‘' : '’');
                    quoteCount++;
                    continue;
                }

                if (TryMapEnToZh(current, out var mappedZh))
                {
                    builder.Append(mappedZh);
                    // One space after converted punctuation is dropped because full-width marks
                    // carry their own spacing; only a single space is consumed, so ". x" with two
                    // spaces keeps one.
                    if (index + 1 < text.Length && text[index + 1] == ' ')
                    {
                        index++;
                    }
                    continue;
                }

                builder.Append(current);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Counts characters Convert would change; in English to Chinese every straight quote
        /// counts, and skipped spaces are not counted.
        /// </summary>
        public static int CountHits(string text, PunctuationDirection direction)
        {
            ValidateDirection(direction);
            if (text == null)
            {
                return 0;
            }

            var count = 0;
            foreach (var current in text)
            {
                char ignored;
                if (direction == PunctuationDirection.ZhToEn)
                {
                    if (TryMapZhToEn(current, out ignored))
                    {
                        count++;
                    }
                    continue;
                }

                if (current == '"' || current == '\'' || TryMapEnToZh(current, out ignored))
                {
                    count++;
                }
            }

            return count;
        }

        private static void ValidateDirection(PunctuationDirection direction)
        {
            if (direction != PunctuationDirection.ZhToEn && direction != PunctuationDirection.EnToZh)
            {
                throw new ArgumentOutOfRangeException(nameof(direction), direction, "Unknown punctuation direction.");
            }
        }

        private static bool TryMapZhToEn(char value, out char converted)
        {
            switch (value)
            {
                case '，': converted = ','; return true;
                case '。': converted = '.'; return true;
                case '？': converted = '?'; return true;
                case '！': converted = '!'; return true;
                case '：': converted = ':'; return true;
                case '；': converted = ';'; return true;
                case '（': converted = '('; return true;
                case '）': converted = ')'; return true;
                case '【': converted = '['; return true;
                case '】': converted = ']'; return true;
                case '《': converted = '<'; return true;
                case '》': converted = '>'; return true;
                case '“':
                case '”': converted = '"'; return true;
                case '‘':
                case '’': converted = '\''; return true;
                // The enumeration comma has no English form and becomes a plain comma, so this
                // direction is not reversible for it.
                case '、': converted = ','; return true;
                default: converted = default(char); return false;
            }
        }

        private static bool TryMapEnToZh(char value, out char converted)
        {
            switch (value)
            {
                case ',': converted = '，'; return true;
                case '.': converted = '。'; return true;
                case '?': converted = '？'; return true;
                case '!': converted = '！'; return true;
                case ':': converted = '：'; return true;
                case ';': converted = '；'; return true;
                case '(': converted = '（'; return true;
                case ')': converted = '）'; return true;
                case '[': converted = '【'; return true;
                case ']': converted = '】'; return true;
                case '<': converted = '《'; return true;
                case '>': converted = '》'; return true;
                default: converted = default(char); return false;
            }
        }
    }
}
