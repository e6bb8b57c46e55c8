/*
 * Sets the far-east font and the ASCII and other-script font names over a selection, the main body
 * or the whole document, optionally also in text-holding shapes. BuildPlan first walks each root
 * range by paragraph and records the spans it may change. It skips headings when asked, table text
 * in the main-body scope and paragraphs with fields or equations. Apply then writes the fonts span
 * by span. Each FontRangePlan owns its root Range and releases it on Dispose, and other COM
 * objects are released in the finally block that obtained them. Cancellation is polled per
 * paragraph, shape and span.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

#pragma warning disable IDE0130
namespace PrideDor.WordAddIn.Services
#pragma warning restore IDE0130
{
    internal sealed partial class DocumentFontUnificationService
    {
        internal DocumentFontResult Apply(Microsoft.Office.Interop.Word.Document document, Microsoft.Office.Interop.Word.Range selectionRange, DocumentFontSettings settings, Action<int, int, string> reportProgress, Func<bool> cancellationRequested, Action changed)
        {
            if (document == null) { throw new ArgumentNullException("document"); }
            if (settings == null) { throw new ArgumentNullException("settings"); }
            if (string.IsNullOrWhiteSpace(settings.ChineseFontName)) { throw new ArgumentException("必须指定中文字体。", "settings"); }
            if (string.IsNullOrWhiteSpace(settings.WesternFontName)) { throw new ArgumentException("必须指定西文字体。", "settings"); }

            // Plans are disposed in the outer finally, so every root range is released whether the
            // run finishes, fails or is cancelled.
            var plans = new List<FontRangePlan>();
            var result = new DocumentFontResult();
            Microsoft.Office.Interop.Word.Range sourceRoot = null;
            try
            {
                if (settings.Scope == DocumentFontScope.Selection)
                {
                    // A collapsed selection, where Start equals End, has nothing to change and is
                    // rejected like a missing one.
                    if (selectionRange == null || selectionRange.Start >= selectionRange.End)
                    {
                        throw new InvalidOperationException("请先选中需要统一字体的文字范围。");
                    }
                    // Duplicate gives an independent Range, so the caller's selection range is
                    // neither moved nor released here.
                    sourceRoot = selectionRange.Duplicate;
                }
                else
                {
                    sourceRoot = document.Content;
                }

                // Ownership passes from sourceRoot to the plan. Nulling sourceRoot keeps the outer
                // finally from releasing a range the plan releases on Dispose.
                Microsoft.Office.Interop.Word.Range rootRange = sourceRoot;
                sourceRoot = null;
                // Only the MainBody scope skips table paragraphs; the selection and any other
                // scope include them.
                plans.Add(BuildPlan(rootRange, settings, settings.Scope == DocumentFontScope.MainBody, result, reportProgress, cancellationRequested));

                // Text boxes are not added for a selection, even when IncludeTextBoxes is set.
                if (settings.Scope != DocumentFontScope.Selection && settings.IncludeTextBoxes)
                {
                    AddTextBoxPlans(document, settings, plans, result, reportProgress, cancellationRequested);
                }

                // The total counts spans, not paragraphs, because BuildPlan merges adjacent
                // paragraphs into one span.
                int total = 0;
                foreach (FontRangePlan plan in plans) { total += plan.Spans.Count; }
                int completed = 0;
                foreach (FontRangePlan plan in plans)
                {
                    foreach (FontSpan span in plan.Spans)
                    {
                        ThrowIfCancelled(cancellationRequested);
                        Microsoft.Office.Interop.Word.Range target = null;
                        Microsoft.Office.Interop.Word.Font font = null;
                        try
                        {
                            // Each span starts from a fresh duplicate of its own plan's root and
                            // is then moved with SetRange. This keeps the offsets in the right
                            // story, since a text box's positions count within its own text, not
                            // the main body.
                            target = plan.Root.Duplicate;
                            target.SetRange(span.Start, span.End);
                            font = target.Font;
                            // changed runs after the far-east name is written, once per span, so
                            // the caller learns of a modification even if the following writes
                            // throw.
                            font.NameFarEast = settings.ChineseFontName;
                            if (changed != null) { changed(); }
                            font.NameAscii = settings.WesternFontName;
                            font.NameOther = settings.WesternFontName;
                            // ChangedRanges counts spans written, so three adjacent paragraphs
                            // changed together add one.
                            result.ChangedRanges++;
                        }
                        finally
                        {
                            ComRelease.Final(font); ComRelease.Final(target);
                        }
                        completed++;
                        if (reportProgress != null)
                        {
                            reportProgress(completed, Math.Max(total, 1), "正在应用字体 " + completed.ToString() + " / " + total.ToString());
                        }
                    }
                }
                return result;
            }
            finally
            {
                ComRelease.Final(sourceRoot);
                foreach (FontRangePlan plan in plans) { plan.Dispose(); }
            }
        }

        /// <summary>
        /// Returns a plan that owns ownedRoot. If anything throws, including cancellation, the plan
        /// is disposed, which releases ownedRoot, so the caller holds nothing after a failure.
        /// </summary>
        private static FontRangePlan BuildPlan(Microsoft.Office.Interop.Word.Range ownedRoot, DocumentFontSettings settings, bool skipTables, DocumentFontResult result, Action<int, int, string> reportProgress, Func<bool> cancellationRequested)
        {
            var plan = new FontRangePlan(ownedRoot);
            Microsoft.Office.Interop.Word.Paragraphs paragraphs = null;
            try
            {
                paragraphs = ownedRoot.Paragraphs;
                int count = paragraphs.Count;
                // Word collections are 1-based, and a range's Paragraphs include paragraphs that
                // only partly overlap it.
                for (int index = 1; index <= count; index++)
                {
                    ThrowIfCancelled(cancellationRequested);
                    Microsoft.Office.Interop.Word.Paragraph paragraph = null;
                    Microsoft.Office.Interop.Word.Range paragraphRange = null;
                    try
                    {
                        paragraph = paragraphs[index]; paragraphRange = paragraph.Range;
                        // Clamping to the root trims partly covered paragraphs at the edges.
                        // Example: root 10–50 and a paragraph at 0–30 give the span 10–30. A
                        // paragraph at 60–80 gives start 60 and end 50, so it is dropped without
                        // being counted.
                        int start = Math.Max(ownedRoot.Start, paragraphRange.Start);
                        int end = Math.Min(ownedRoot.End, paragraphRange.End);
                        if (start >= end) { continue; }
                        // Information returns a boxed value, hence the bool cast. A table
                        // paragraph is counted and skipped before the heading and content checks
                        // run.
                        if (skipTables && (bool)paragraphRange.Information[Microsoft.Office.Interop.Word.WdInformation.wdWithInTable]) { result.SkippedTables++; continue; }
                        // Outline levels 1 to 9 are headings; body text has a level outside that
                        // range and is kept.
                        int level = (int)paragraph.OutlineLevel;
                        if (settings.PreserveHeadingFonts && level >= 1 && level <= 9) { result.SkippedHeadings++; continue; }
                        // One field or equation anywhere in the paragraph leaves the whole
                        // paragraph unchanged. A COMException from any step for this paragraph is
                        // counted the same way by the catch below.
                        if (HasProtectedContent(paragraphRange)) { result.SkippedProtectedContent++; continue; }
                        // Add extends the previous span when this one starts where it ended.
                        // Example: paragraphs 0–20 and 20–45 become one span 0–45, while 0–20 and
                        // 25–45 stay two.
                        plan.Add(start, end);
                        result.ProcessedParagraphs++;
                        // CoveredCharacters sums the clamped lengths, so a partly selected
                        // paragraph counts only its selected part.
                        result.CoveredCharacters += end - start;
                    }
                    catch (COMException) { result.SkippedProtectedContent++; }
                    finally
                    {
                        ComRelease.Final(paragraphRange); ComRelease.Final(paragraph);
                        // Progress is reported every 25 paragraphs and on the last one to limit
                        // callback traffic on long documents, also when that paragraph is skipped.
                        if (index == count || index % 25 == 0) { if (reportProgress != null) { reportProgress(index, Math.Max(count, 1), "正在分析可安全处理的文字"); } }
                    }
                }
                return plan;
            }
            catch { plan.Dispose(); throw; }
            finally { ComRelease.Final(paragraphs); }
        }

        /// <summary>
        /// Adds one plan per floating shape that holds text, built by the same paragraph rules as
        /// the body (tables skipped in the main-body scope, headings kept when asked). A shape
        /// with no readable text frame is not a text box and is passed over.
        /// </summary>
        private static void AddTextBoxPlans(Microsoft.Office.Interop.Word.Document document, DocumentFontSettings settings, List<FontRangePlan> plans, DocumentFontResult result, Action<int, int, string> reportProgress, Func<bool> cancellationRequested)
        {
            Microsoft.Office.Interop.Word.Shapes shapes = null;
            try
            {
                shapes = document.Shapes;
                int count = shapes.Count;
                for (int index = 1; index <= count; index++)
                {
                    ThrowIfCancelled(cancellationRequested);
                    Microsoft.Office.Interop.Word.Shape shape = null;
                    Microsoft.Office.Interop.Word.TextFrame frame = null;
                    Microsoft.Office.Interop.Word.Range textRange = null;
                    try
                    {
                        shape = shapes[index];
                        frame = shape.TextFrame;
                        // HasText is an integer flag. Zero means an empty frame, which adds no
                        // plan and is not counted.
                        if (frame.HasText == 0) { continue; }
                        textRange = frame.TextRange;
                    }
                    catch (COMException) { continue; }
                    finally { ComRelease.Final(frame); ComRelease.Final(shape); }
                    // BuildPlan owns the text range from here, as it owns the body root.
                    plans.Add(BuildPlan(textRange, settings, settings.Scope == DocumentFontScope.MainBody, result, reportProgress, cancellationRequested));
                    // A box is counted once its plan is built, even if every paragraph in it was
                    // skipped.
                    result.ProcessedTextBoxes++;
                }
            }
            finally { ComRelease.Final(shapes); }
        }

        /// <summary>
        /// Also returns true on a COMException, so a range Word cannot inspect is treated as
        /// protected and left untouched.
        /// </summary>
        private static bool HasProtectedContent(Microsoft.Office.Interop.Word.Range range)
        {
            Microsoft.Office.Interop.Word.Fields fields = null;
            Microsoft.Office.Interop.Word.OMaths formulas = null;
            try
            {
                fields = range.Fields;
                if (fields.Count > 0) { return true; }
                formulas = range.OMaths;
                return formulas.Count > 0;
            }
            catch (COMException) { return true; }
            finally { ComRelease.Final(formulas); ComRelease.Final(fields); }
        }

        private static void ThrowIfCancelled(Func<bool> cancellationRequested)
        {
            if (cancellationRequested != null && cancellationRequested())
            {
                throw new OperationCanceledException();
            }
        }

        /// <summary>
        /// Pairs a root Range with the spans planned inside it. Spans arrive in ascending paragraph
        /// order, which Add relies on to merge only with the last span.
        /// </summary>
        private sealed class FontRangePlan : IDisposable
        {
            internal FontRangePlan(Microsoft.Office.Interop.Word.Range root)
            {
                Root = root ?? throw new ArgumentNullException("root");
                Spans = new List<FontSpan>();
            }
            internal Microsoft.Office.Interop.Word.Range Root { get; private set; }
            internal List<FontSpan> Spans { get; }
            internal void Add(int start, int end)
            {
                if (Spans.Count > 0 && Spans[Spans.Count - 1].End == start) { Spans[Spans.Count - 1].End = end; return; }
                Spans.Add(new FontSpan { Start = start, End = end });
            }
            /// <summary>
            /// Root is set to null after release, so a second Dispose does nothing.
            /// </summary>
            public void Dispose() { ComRelease.Final(Root); Root = null; }
        }

        private sealed class FontSpan
        {
            internal int Start { get; set; }
            internal int End { get; set; }
        }
    }

    /// <summary>
    /// What the font dialog collects: the scope, the Chinese (far-east) and Western font names,
    /// whether headings keep their fonts and whether text boxes are included.
    /// </summary>
    internal sealed class DocumentFontSettings
    {
        internal DocumentFontScope Scope { get; set; }
        internal string ChineseFontName { get; set; }
        internal string WesternFontName { get; set; }
        internal bool PreserveHeadingFonts { get; set; }
        internal bool IncludeTextBoxes { get; set; }
    }

    /// <summary>
    /// Counts from one run: paragraphs planned and their characters, font writes made, text boxes
    /// included, and paragraphs skipped as headings, table text or protected content.
    /// </summary>
    internal sealed class DocumentFontResult
    {
        internal int ProcessedParagraphs { get; set; }
        internal int CoveredCharacters { get; set; }
        internal int ChangedRanges { get; set; }
        internal int ProcessedTextBoxes { get; set; }
        internal int SkippedHeadings { get; set; }
        internal int SkippedTables { get; set; }
        internal int SkippedProtectedContent { get; set; }
    }

    internal static class ComRelease
    {
        internal static void Final(object comObject)
        {
            // Null and non-COM values are ignored. ReleaseComObject drops one reference from the
            // runtime wrapper. A wrapper already detached raises InvalidComObjectException, which
            // is swallowed so cleanup in finally blocks does not replace the original exception.
            if (comObject == null || !Marshal.IsComObject(comObject)) { return; }
            try { Marshal.ReleaseComObject(comObject); }
            catch (InvalidComObjectException) { }
        }
    }
}
