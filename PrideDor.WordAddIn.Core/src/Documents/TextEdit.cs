/*
 * Describes replacing the half-open range [Start, End) with Replacement; an empty replacement
 * deletes, and Start equal to End inserts.
 */
using System;

namespace PrideDor.WordAddIn.Core.Documents
{
    public sealed class TextEdit
    {
        public TextEdit(int start, int end, string replacement)
        {
            if (start < 0) throw new ArgumentOutOfRangeException("start");
            if (end < start) throw new ArgumentOutOfRangeException("end");
            // Use an empty string to delete; null is not accepted.
            if (replacement == null) throw new ArgumentNullException("replacement");
            Start = start;
            End = end;
            Replacement = replacement;
        }

        public int Start { get; private set; }
        public int End { get; private set; }
        public string Replacement { get; private set; }
    }
}
