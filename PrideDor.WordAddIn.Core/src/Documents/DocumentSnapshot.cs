/*
 * Holds the text of one range together with its absolute start, the spans that edits must not
 * touch, and whether the range reaches the document end. All positions that the scanner and
 * planner produce are BaseStart plus an index into Text.
 */
using System;
using System.Collections.Generic;

namespace PrideDor.WordAddIn.Core.Documents
{
    /// <summary>
    /// Immutable text projection captured from one Word Range. Relative text offsets are added to BaseStart.
    /// </summary>
    public sealed class DocumentSnapshot
    {
        /// <summary>
        /// Without the flag, the snapshot is assumed to reach the document end, which enables the
        /// trailing-blank handling in CleanupPlanner.
        /// </summary>
        public DocumentSnapshot(int baseStart, string text, IReadOnlyList<TextSpan> excluded)
            : this(baseStart, text, excluded, true)
        {
        }

        /// <summary>Creates a Range projection; discontinuous protected spans are normalized by offset.</summary>
        public DocumentSnapshot(
            int baseStart,
            string text,
            IReadOnlyList<TextSpan> excluded,
            bool endsAtDocumentEnd)
        {
            if (baseStart < 0) throw new ArgumentOutOfRangeException("baseStart");
            if (text == null) throw new ArgumentNullException("text");
            if (excluded == null) throw new ArgumentNullException("excluded");
            // This guarantees that BaseStart + Text.Length fits in an int, so every absolute
            // position computed from this snapshot is valid.
            if (text.Length > int.MaxValue - baseStart) throw new ArgumentOutOfRangeException("text");

            // The spans are copied into a new array, so later changes to the caller's list can't
            // alter this snapshot or its ordering.
            var copiedExcluded = new TextSpan[excluded.Count];
            for (int index = 0; index < excluded.Count; index++)
            {
                TextSpan span = excluded[index];
                if (span == null) throw new ArgumentException("Excluded spans cannot contain null.", "excluded");
                copiedExcluded[index] = span;
            }
            // The sorted order (Start, then End) is relied on by DocumentScanner's span cursor and
            // by CleanupPlanner.OverlapsExcluded; overlapping spans are kept, not merged.
            Array.Sort(copiedExcluded, CompareSpans);

            BaseStart = baseStart;
            Text = text;
            Excluded = Array.AsReadOnly(copiedExcluded);
            EndsAtDocumentEnd = endsAtDocumentEnd;
        }

        public int BaseStart { get; private set; }
        public string Text { get; private set; }
        public IReadOnlyList<TextSpan> Excluded { get; private set; }
        public bool EndsAtDocumentEnd { get; private set; }

        private static int CompareSpans(TextSpan left, TextSpan right)
        {
            int compare = left.Start.CompareTo(right.Start);
            return compare != 0 ? compare : left.End.CompareTo(right.End);
        }
    }
}
