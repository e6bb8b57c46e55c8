/*
 * Describes a half-open range of positions used to mark text that cleanups must not touch.
 */
using System;

namespace PrideDor.WordAddIn.Core.Documents
{
    public sealed class TextSpan
    {
        public TextSpan(int start, int end)
        {
            if (start < 0) throw new ArgumentOutOfRangeException("start");
            if (end < start) throw new ArgumentOutOfRangeException("end");
            Start = start;
            End = end;
        }

        public int Start { get; private set; }
        public int End { get; private set; }

        public bool Overlaps(int start, int end)
        {
            // Ranges that only touch don't overlap: [2,5) and [5,8) give false.
            return Start < end && End > start;
        }
    }
}
