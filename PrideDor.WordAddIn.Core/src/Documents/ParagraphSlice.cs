/*
 * Records one paragraph's absolute range, its text and whether it touches an excluded span, with
 * one position for each UTF-16 unit.
 */
using System;

namespace PrideDor.WordAddIn.Core.Documents
{
    /// <summary>One Unicode slot per UTF-16 unit, including a final paragraph mark when present.</summary>
    public sealed class ParagraphSlice
    {
        public ParagraphSlice(int start, int end, string text, bool isExcluded)
        {
            if (start < 0) throw new ArgumentOutOfRangeException("start");
            if (end < start) throw new ArgumentOutOfRangeException("end");
            if (text == null) throw new ArgumentNullException("text");
            // A mismatch would make position-based edits cut the wrong characters, so it is
            // rejected here.
            if (text.Length != end - start) throw new ArgumentException("Text length must match the slice range.", "text");
            Start = start;
            End = end;
            Text = text;
            IsExcluded = isExcluded;
        }

        public int Start { get; private set; }
        public int End { get; private set; }
        public string Text { get; private set; }
        public bool IsExcluded { get; private set; }
    }
}
