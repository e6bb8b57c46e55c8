/*
 * Splits a snapshot's text into paragraph slices with absolute positions and flags each slice that
 * touches an excluded span. Scan ends a slice after every '\r', or after "\r\a" when the two come
 * together. AddSlice moves one cursor forward over the sorted excluded spans, which works because
 * slices are produced in increasing order.
 */
using System;
using System.Collections.Generic;

namespace PrideDor.WordAddIn.Core.Documents
{
    public static class DocumentScanner
    {
        public static IReadOnlyList<ParagraphSlice> Scan(DocumentSnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException("snapshot");
            string text = snapshot.Text;
            // Empty text yields no slices at all, not one empty slice.
            if (text.Length == 0) return new ParagraphSlice[0];

            var slices = new List<ParagraphSlice>();
            int sliceStart = 0;
            int excludedIndex = 0;
            for (int index = 0; index < text.Length; index++)
            {
                // Only carriage returns split paragraphs; each slice keeps its own mark at the
                // end, and a cell or row end keeps its "\r\a" whole, so the text after a table
                // starts a slice of its own.
                if (text[index] != '\r') continue;
                if (index + 1 < text.Length && text[index + 1] == '\a') index++;
                int end = index + 1;
                AddSlice(snapshot, slices, sliceStart, end, ref excludedIndex);
                sliceStart = end;
            }
            // Text after the last mark becomes a final slice without a mark.
            if (sliceStart < text.Length) AddSlice(snapshot, slices, sliceStart, text.Length, ref excludedIndex);
            return slices.AsReadOnly();
        }

        private static void AddSlice(
            DocumentSnapshot snapshot,
            List<ParagraphSlice> slices,
            int relativeStart,
            int relativeEnd,
            ref int excludedIndex)
        {
            int start = snapshot.BaseStart + relativeStart;
            int end = snapshot.BaseStart + relativeEnd;
            IReadOnlyList<TextSpan> excluded = snapshot.Excluded;
            while (excludedIndex < excluded.Count && excluded[excludedIndex].End <= start) excludedIndex++;
            // Spans are sorted by Start, so if this span doesn't overlap, any later span starts at
            // or after the slice end and can't either.
            bool isExcluded = excludedIndex < excluded.Count && excluded[excludedIndex].Overlaps(start, end);
            slices.Add(new ParagraphSlice(
                start,
                end,
                snapshot.Text.Substring(relativeStart, relativeEnd - relativeStart),
                isExcluded));
        }
    }
}
