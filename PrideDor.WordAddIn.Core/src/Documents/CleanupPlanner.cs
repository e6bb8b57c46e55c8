/*
 * Turns a DocumentSnapshot into lists of TextEdits for four cleanups (blank lines, spaces, blank
 * pages, punctuation), and counts hits for them. Most planners split the snapshot into paragraph
 * slices with DocumentScanner and skip excluded slices; range deletions are also checked against
 * the snapshot's sorted excluded spans. Every Plan method returns edits in descending Start order,
 * so applying them one by one from first to last leaves the positions of the edits still to come
 * unchanged. Paragraph rewrites go through ParagraphEdit so the paragraph mark stays in place. The
 * Count methods reuse the same rules without building the final edit list, except CountBlankPages,
 * which counts a built plan.
 */
using System;
using System.Collections.Generic;
using PrideDor.WordAddIn.Core.Text;
using PrideDor.WordAddIn.Core.Health;

namespace PrideDor.WordAddIn.Core.Documents
{
    public static class CleanupPlanner
    {
        public static IReadOnlyList<TextEdit> PlanBlankLines(DocumentSnapshot snapshot)
        {
            IReadOnlyList<ParagraphSlice> slices = DocumentScanner.Scan(snapshot);
            var edits = new List<TextEdit>();
            PlanBlankLines(snapshot, slices, edits);
            return edits.AsReadOnly();
        }

        public static IReadOnlyList<TextEdit> PlanSpaces(DocumentSnapshot snapshot, bool keepLeadingIndent)
        {
            IReadOnlyList<ParagraphSlice> slices = DocumentScanner.Scan(snapshot);
            var edits = new List<TextEdit>();
            // Walking backwards yields edits already in descending position order.
            for (int index = slices.Count - 1; index >= 0; index--)
            {
                ParagraphSlice slice = slices[index];
                if (slice.IsExcluded) continue;
                string replacement = SpaceRules.Remove(slice.Text, keepLeadingIndent);
                // A paragraph gets an edit only if the rule changed its text, so unchanged
                // paragraphs are left alone.
                if (!string.Equals(replacement, slice.Text, StringComparison.Ordinal))
                    edits.Add(ParagraphEdit(slice, replacement));
            }
            return edits.AsReadOnly();
        }

        public static IReadOnlyList<TextEdit> PlanBlankPages(DocumentSnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException("snapshot");
            var edits = new List<TextEdit>();
            IReadOnlyList<PageBreakAnomaly> pageBreaks =
                PaginationAnomalyPolicy.FindBlankPageBreaks(snapshot.Text);
            for (int index = 0; index < pageBreaks.Count; index++)
            {
                PageBreakAnomaly pageBreak = pageBreaks[index];
                // Only trailing page breaks are removed, and only when the snapshot reaches the
                // document end; a single-character edit removes the break at its absolute
                // position.
                if (pageBreak.Kind != PageBreakAnomalyKind.Trailing || !snapshot.EndsAtDocumentEnd)
                    continue;
                int start = snapshot.BaseStart + pageBreak.Index;
                int end = start + 1;
                if (!OverlapsExcluded(snapshot.Excluded, start, end))
                    edits.Add(new TextEdit(start, end, string.Empty));
            }
            int trailingStart;
            int trailingEnd;
            int removedParagraphs;
            // The trailing blank-paragraph run is removed as one range, and only if no excluded
            // span touches it.
            if (snapshot.EndsAtDocumentEnd && PaginationAnomalyPolicy.TryFindTrailingBlankParagraphs(
                    snapshot.Text, 2, out trailingStart, out trailingEnd, out removedParagraphs))
            {
                int start = snapshot.BaseStart + trailingStart;
                int end = snapshot.BaseStart + trailingEnd;
                if (!OverlapsExcluded(snapshot.Excluded, start, end))
                    edits.Add(new TextEdit(start, end, string.Empty));
            }

            // Keep offsets valid while applying.
            edits.Sort(delegate(TextEdit left, TextEdit right)
                { return right.Start.CompareTo(left.Start); });
            return edits.AsReadOnly();
        }

        public static IReadOnlyList<TextEdit> PlanPunctuation(DocumentSnapshot snapshot, PunctuationDirection direction)
        {
            IReadOnlyList<ParagraphSlice> slices = DocumentScanner.Scan(snapshot);
            PunctuationRules.CountHits(string.Empty, direction);
            var edits = new List<TextEdit>();
            // The quote count carries state from one paragraph to the next, so paragraphs must be
            // converted in forward order.
            int quoteCount = 0;
            for (int index = 0; index < slices.Count; index++)
            {
                ParagraphSlice slice = slices[index];
                if (slice.IsExcluded) continue;
                string replacement = PunctuationRules.Convert(slice.Text, direction, ref quoteCount);
                if (!string.Equals(replacement, slice.Text, StringComparison.Ordinal))
                    edits.Add(ParagraphEdit(slice, replacement));
            }
            // Edits were built in forward order for the quote state, so reversing them gives the
            // descending order used for applying.
            edits.Reverse();
            return edits.AsReadOnly();
        }

        public static int CountBlankLines(DocumentSnapshot snapshot)
        {
            IReadOnlyList<ParagraphSlice> slices = DocumentScanner.Scan(snapshot);
            // A null list makes the helper count paragraphs without creating edits.
            return PlanBlankLines(snapshot, slices, null);
        }

        public static int CountBlankPages(DocumentSnapshot snapshot)
        {
            // This counts edits, which can be up to one per trailing page break plus one for the
            // trailing blank run, not pages.
            return PlanBlankPages(snapshot).Count;
        }

        public static (int, int) CountSpaces(DocumentSnapshot snapshot)
        {
            IReadOnlyList<ParagraphSlice> slices = DocumentScanner.Scan(snapshot);
            // Both variants are counted in one pass, so a preview can show either count without
            // rescanning.
            int all = 0, keepIndent = 0;
            for (int index = 0; index < slices.Count; index++)
            {
                ParagraphSlice slice = slices[index];
                if (slice.IsExcluded) continue;
                all += SpaceRules.Count(slice.Text, false);
                keepIndent += SpaceRules.Count(slice.Text, true);
            }
            return (all, keepIndent);
        }

        public static int CountPunctuation(DocumentSnapshot snapshot, PunctuationDirection direction)
        {
            IReadOnlyList<ParagraphSlice> slices = DocumentScanner.Scan(snapshot);
            PunctuationRules.CountHits(string.Empty, direction);
            int total = 0;
            for (int index = 0; index < slices.Count; index++)
            {
                ParagraphSlice slice = slices[index];
                if (slice.IsExcluded) continue;
                total += PunctuationRules.CountHits(slice.Text, direction);
            }
            return total;
        }

        /// <summary>
        /// Removes blank paragraphs and returns how many were removed; when edits is null it only
        /// counts. A trailing run of blank paragraphs at the document end is handled as one
        /// deletion that keeps the final mark, and every other removable slice is deleted whole,
        /// mark included. Scanning goes from last to first, so the edits come out in descending
        /// order.
        /// </summary>
        private static int PlanBlankLines(DocumentSnapshot snapshot, IReadOnlyList<ParagraphSlice> slices, List<TextEdit> edits)
        {
            int removed = 0;
            int index = slices.Count - 1;
            // The trailing-run handling applies only when this range reaches the document end and
            // ends with a mark that Word requires to stay.
            if (snapshot.EndsAtDocumentEnd && EndsWithParagraphMark(snapshot.Text) && index >= 0)
            {
                ParagraphSlice finalMark = slices[index];
                if (!finalMark.IsExcluded && BlankLineRules.IsRemovable(finalMark.Text))
                {
                    // Walk back over consecutive removable, non-excluded slices to find where the
                    // trailing run starts.
                    int firstTrailingBlank = index;
                    while (firstTrailingBlank > 0)
                    {
                        ParagraphSlice previous = slices[firstTrailingBlank - 1];
                        if (previous.IsExcluded || !BlankLineRules.IsRemovable(previous.Text)) break;
                        firstTrailingBlank--;
                    }
                    int removableCount;
                    int deletionStart;
                    if (firstTrailingBlank == 0)
                    {
                        // Preserve Word's mandatory final story mark even when the whole story is blank.
                        removableCount = index;
                        // For "\r\r\r" at BaseStart 0 this deletes [0,2) and counts 2, leaving the
                        // single final mark.
                        deletionStart = snapshot.BaseStart;
                    }
                    else
                    {
                        removableCount = index - firstTrailingBlank + 1;
                        // Starting one character early deletes the preceding paragraph's mark
                        // instead of the final one. For "A\r\r\r" at 0 the slices start at 0, 2
                        // and 3, and the run starts at 2, so [1,3) is deleted and "A\r" remains,
                        // with the final mark now ending "A".
                        deletionStart = slices[firstTrailingBlank].Start - 1;
                    }
                    int deletionEnd = snapshot.BaseStart + snapshot.Text.Length - 1;
                    // The deletion removes the mark of the slice before the run, so that slice
                    // must not be excluded.
                    bool anchorIsExcluded = firstTrailingBlank > 0 && slices[firstTrailingBlank - 1].IsExcluded;
                    if (removableCount > 0 && !anchorIsExcluded && deletionStart < deletionEnd &&
                        !OverlapsExcluded(snapshot.Excluded, deletionStart, deletionEnd))
                    {
                        if (edits != null) edits.Add(new TextEdit(deletionStart, deletionEnd, string.Empty));
                        removed += removableCount;
                        // The whole run is handled, so the loop below resumes just before it.
                        index = firstTrailingBlank - 1;
                    }
                    else
                    {
                        // Only the final mark is skipped; the other blank slices in the run can
                        // still be removed one by one below.
                        index--;
                    }
                }
            }

            for (int scan = index; scan >= 0; scan--)
            {
                ParagraphSlice slice = slices[scan];
                if (slice.IsExcluded || !BlankLineRules.IsRemovable(slice.Text)) continue;
                // Each blank slice is deleted whole, mark included.
                if (edits != null) edits.Add(new TextEdit(slice.Start, slice.End, string.Empty));
                removed++;
            }
            return removed;
        }

        /// <summary>
        /// Replaces a paragraph's text but leaves its mark in place: a replaced mark would take the
        /// next paragraph's formatting, and the story's final mark cannot be replaced at all, so a
        /// new one would add an empty paragraph.
        /// </summary>
        private static TextEdit ParagraphEdit(ParagraphSlice slice, string replacement)
        {
            // For slice "a  b\r" at [10,15) and replacement "a b\r", the edit is [10,14) with "a
            // b", and the mark at 14 is left as it is.
            if (slice.Text.EndsWith("\r", StringComparison.Ordinal) && replacement.EndsWith("\r", StringComparison.Ordinal))
                return new TextEdit(slice.Start, slice.End - 1, replacement.Substring(0, replacement.Length - 1));
            return new TextEdit(slice.Start, slice.End, replacement);
        }

        /// <summary>
        /// Relies on the spans being sorted by Start, as DocumentSnapshot stores them: once a span
        /// starts at or after end, no later span can overlap.
        /// </summary>
        private static bool OverlapsExcluded(IReadOnlyList<TextSpan> excluded, int start, int end)
        {
            for (int index = 0; index < excluded.Count; index++)
            {
                TextSpan span = excluded[index];
                if (span.Start >= end) return false;
                if (span.Overlaps(start, end)) return true;
            }
            return false;
        }

        private static bool EndsWithParagraphMark(string text)
        {
            // Empty text has no mark, so it returns false.
            return text.Length > 0 && text[text.Length - 1] == '\r';
        }
    }
}
