/*
 * Inspects a Word document through COM interop and returns an InspectionSession that holds health
 * issues, warnings, statistics and a fingerprint of the document's state. The public overloads all
 * lead to one Scan method. It first reads the floating shapes once, then adds up the units of work
 * for progress reporting, then runs each selected check in a fixed order: fonts and headings,
 * pagination, tables, pictures, revisions, then special characters. All checks append to one
 * issues list capped at MaximumIssues and advance a shared completed counter. Most COM objects are
 * released in finally blocks, and a COMException on one item usually skips only that item.
 * Cancellation is polled through a callback and ends the scan with OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using PrideDor.WordAddIn.Core.Health;
using PrideDor.WordAddIn.Services;
using Word = Microsoft.Office.Interop.Word;

namespace PrideDor.WordAddIn.Health
{
    internal sealed partial class DocumentHealthScanner
    {
        /// <summary>
        /// Caps the number of issues in one session. Each loop tests the count before it reads the
        /// next item, and Scan marks the session Partial once the count has reached this value. A
        /// pass that adds several issues for one item can still add them after the test has passed,
        /// so the final count is not bounded by this check alone.
        /// </summary>
        private const int MaximumIssues = 5000;
        /// <summary>
        /// Selects every category. The set is built from all values of HealthCategory, so a new
        /// enum member is included here without any other change.
        /// </summary>
        internal InspectionSession Scan(Word.Document document, System.Action<int, int> reportProgress, System.Func<bool> cancellationRequested)
        {
            return Scan(document, new HashSet<HealthCategory>((HealthCategory[])Enum.GetValues(typeof(HealthCategory))), reportProgress, cancellationRequested);
        }

        /// <summary>
        /// Scans the whole main story for the chosen categories. Passing two null bounds tells the
        /// final overload to use document.Content as the scope.
        /// </summary>
        internal InspectionSession Scan(Word.Document document, ISet<HealthCategory> selectedCategories, System.Action<int, int> reportProgress, System.Func<bool> cancellationRequested)
        {
            return Scan(document, selectedCategories, null, null, reportProgress, cancellationRequested);
        }

        /// <summary>
        /// Validates a window before delegating. scanStart must be at least 0 and scanEnd must be
        /// strictly greater, so (10, 10) throws for scanEnd. Bounds past the end of the story are
        /// not rejected here; the final overload clamps them to the content end.
        /// </summary>
        internal InspectionSession Scan(Word.Document document, ISet<HealthCategory> selectedCategories, int scanStart, int scanEnd, System.Action<int, int> reportProgress, System.Func<bool> cancellationRequested)
        {
            if (scanStart < 0)
            {
                throw new System.ArgumentOutOfRangeException("scanStart");
            }

            if (scanEnd <= scanStart)
            {
                throw new System.ArgumentOutOfRangeException("scanEnd");
            }

            return Scan(document, selectedCategories, new int?(scanStart), new int?(scanEnd), reportProgress, cancellationRequested);
        }

        /// <summary>
        /// Runs the scan over the main story, or over the objects that meet [scanStart, scanEnd)
        /// when both bounds are given. Floating shapes are read once: pictures go to the picture
        /// check and shapes holding text are checked as text boxes (fonts and special characters)
        /// in the text frame story. Progress counts paragraphs, tables, pictures and revisions;
        /// once MaximumIssues issues exist the remaining checks add nothing and the session is
        /// marked partial.
        /// </summary>
        internal InspectionSession Scan(Word.Document document, ISet<HealthCategory> selectedCategories, int? scanStart, int? scanEnd, System.Action<int, int> reportProgress, System.Func<bool> cancellationRequested)
        {
            // An empty category set is accepted. No check then runs, total is 0, and the session
            // still carries the identity, the fingerprint, the counts and the page count.
            if (document == null)
            {
                throw new System.ArgumentNullException("document");
            }

            if (selectedCategories == null)
            {
                throw new System.ArgumentNullException("selectedCategories");
            }

            // startedAt records wall-clock UTC time for the session. The stopwatch measures only
            // the elapsed duration and is stopped just before the result is built.
            var startedAt = DateTime.UtcNow;
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Identity is the full path for a saved document, or "unsaved:" plus the window name
            // for a document with no path.
            var identity = GetDocumentIdentity(document);
            // The fingerprint is taken before any reading, from the same method locate and repair
            // call later, so an unchanged document always matches its session.
            var fingerprint = CaptureFingerprint(document);
            // Each flag is read once here. The flags decide both which passes run and which counts
            // go into the progress total.
            var checkFormatting = selectedCategories.Contains(HealthCategory.Formatting);
            var checkPagination = selectedCategories.Contains(HealthCategory.Pagination);
            var checkTables = selectedCategories.Contains(HealthCategory.Table);
            var checkPictures = selectedCategories.Contains(HealthCategory.Picture);
            var checkCleanup = selectedCategories.Contains(HealthCategory.Cleanup);
            var checkRevisions = selectedCategories.Contains(HealthCategory.Revision);
            var issues = new List<HealthIssue>();
            var warnings = new List<string>();
            // These two lists keep live Shape, Range and Paragraphs objects from the shape loop
            // until the outer finally releases them. The later passes can then reuse the objects
            // without querying the shapes again.
            var floatingPictures = new List<ScannedShape>();
            var textBoxes = new List<ScannedShape>();
            // Holds the start positions of floating-shape anchors and inline shapes. The heading
            // check reads these positions after they have been sorted.
            var visualAnchorPositions = new List<int>();
            var floatingObjectCount = 0;
            // All collection references are declared outside the try, so the outer finally can
            // release whatever was obtained even if a later step throws or the scan is cancelled.
            Word.Range content = null;
            Word.Range scope = null;
            Word.Paragraphs paragraphs = null;
            Word.Tables tables = null;
            Word.InlineShapes inlineShapes = null;
            Word.InlineShapes allInlineShapes = null;
            Word.Shapes shapes = null;
            Word.Revisions revisions = null;
            try
            {
                content = document.Content;
                var contentEnd = content.End;
                // Both bounds are clamped to the content end. For example, with contentEnd 500 and
                // a window of (800, 900), both windowStart and windowEnd become 500 and the scope
                // is an empty range at the end of the story.
                var windowStart = scanStart.HasValue ? Math.Min(scanStart.Value, contentEnd) : content.Start;
                var windowEnd = scanEnd.HasValue ? Math.Min(scanEnd.Value, contentEnd) : contentEnd;
                // Without bounds the scope is a second Content range, separate from content. Each
                // of the two objects is released on its own in the finally.
                scope = scanStart.HasValue ? document.Range(windowStart, windowEnd) : document.Content;
                paragraphs = scope.Paragraphs;
                tables = scope.Tables;
                inlineShapes = scope.InlineShapes;
                revisions = scope.Revisions;

                // Shapes are always read from the whole document. Filtering against the window
                // happens per shape through the anchor, because a shape belongs to the window only
                // through where its anchor sits.
                shapes = document.Shapes;
                var shapeCount = shapes.Count;
                // Word COM collections are 1-based, so the loop runs from 1 to Count inclusive.
                for (var index = 1; index <= shapeCount; index++)
                {
                    ThrowIfCancellationRequested(cancellationRequested);
                    Word.Shape shape = null;
                    Word.Range anchor = null;
                    Word.TextFrame textFrame = null;
                    Word.Range textRange = null;
                    Word.Paragraphs textParagraphs = null;
                    try
                    {
                        shape = shapes[index];
                        anchor = shape.Anchor;
                        // Shapes anchored outside the main story, such as in headers, are skipped.
                        // They are not recorded as visual anchors and they are not counted.
                        if (anchor.StoryType != Word.WdStoryType.wdMainTextStory)
                        {
                            continue;
                        }

                        // Every floating object in the main story can push a heading's text to
                        // the next page, so its anchor is recorded whatever the scan window.
                        visualAnchorPositions.Add(anchor.Start);
                        // An anchor is tested against the clamped window with RangeIntersects,
                        // which treats a collapsed anchor as one character wide.
                        if (scanStart.HasValue && !RangeIntersects(anchor.Start, anchor.End, windowStart, windowEnd))
                        {
                            continue;
                        }

                        // The count covers every main-story shape in the window, including shapes
                        // that later turn out to have no text or no readable frame.
                        floatingObjectCount++;
                        if (IsPictureShape(shape.Type))
                        {
                            // The locals are nulled right after the ScannedShape is built so the
                            // inner finally does not release objects the list now owns. If the
                            // constructor throws while reading Name, the locals still hold their
                            // references and the finally releases them.
                            floatingPictures.Add(new ScannedShape(shape, anchor, null, null, floatingPictures.Count + 1));
                            shape = null;
                            anchor = null;
                            continue;
                        }

                        // A shape that is not a picture is treated as a text box candidate. A
                        // shape whose text frame is empty or cannot be read is skipped and gets no
                        // font or character check.
                        textFrame = shape.TextFrame;
                        if (textFrame.HasText == 0)
                        {
                            continue;
                        }

                        textRange = textFrame.TextRange;
                        textParagraphs = textRange.Paragraphs;
                        // The text frame itself is not stored. It is released in the inner
                        // finally, while the range and paragraphs taken from it move into the
                        // ScannedShape.
                        textBoxes.Add(new ScannedShape(shape, anchor, textRange, textParagraphs, textBoxes.Count + 1));
                        shape = null;
                        anchor = null;
                        textRange = null;
                        textParagraphs = null;
                    }
                    catch (COMException)
                    {
                        // A shape without a readable anchor or text frame is neither a picture
                        // nor a text box this scan can check.
                    }
                    finally
                    {
                        ComRelease.Final(textParagraphs);
                        ComRelease.Final(textRange);
                        ComRelease.Final(textFrame);
                        ComRelease.Final(anchor);
                        ComRelease.Final(shape);
                    }
                }

                // Counts are read once here and reused for the progress total and for the
                // statistics. The scans below do not re-count these collections.
                var paragraphCount = paragraphs.Count;
                var textBoxParagraphCount = 0;
                foreach (var textBox in textBoxes)
                {
                    textBoxParagraphCount += textBox.Paragraphs.Count;
                }

                var tableCount = tables.Count;
                var inlineShapeCount = inlineShapes.Count;
                var revisionCount = revisions.Count;
                // The font pass runs for pagination as well, because the same loop over paragraphs
                // collects the heading candidates.
                var runFontPass = checkFormatting || checkPagination;
                // Progress total in units. For example, with Formatting and Cleanup selected, 100
                // paragraphs and text boxes holding 5 paragraphs, the total is 100 + 5 + 105 =
                // 210. The heading check and the end-of-document pagination checks add nothing to
                // this total.
                var total = (runFontPass ? paragraphCount : 0) +
                    (checkFormatting ? textBoxParagraphCount : 0) +
                    (checkCleanup ? paragraphCount + textBoxParagraphCount : 0) +
                    (checkTables ? tableCount : 0) +
                    (checkPictures ? inlineShapeCount + floatingPictures.Count : 0) +
                    (checkRevisions ? revisionCount : 0);
                var completed = 0;

                if (runFontPass)
                {
                    // The cache is keyed by the localized style name. It is shared between the
                    // main story and the text boxes, so each style's font is read at most once per
                    // scan.
                    var styleFontCache = new Dictionary<string, StyleFontBaseline>(StringComparer.Ordinal);
                    var headingStyles = checkPagination ? CaptureHeadingStyleNames(document) : null;
                    var headingCandidates = checkPagination ? new List<HeadingParagraphCandidate>() : null;
                    // With only Pagination selected, captureFormattingIssues is false. The pass
                    // still collects heading candidates and advances completed for each paragraph,
                    // but it records no font issues.
                    CaptureFontIssues(paragraphs, "Paragraph", string.Empty, issues, styleFontCache, headingStyles, headingCandidates, checkFormatting, ref completed, total, reportProgress, cancellationRequested);
                    if (checkFormatting)
                    {
                        foreach (var textBox in textBoxes)
                        {
                            // Text boxes are checked for fonts only. They get no heading style set
                            // and no candidate list, so no heading in a text box is checked for
                            // pagination.
                            CaptureFontIssues(textBox.Paragraphs, "TextBox", textBox.Name, issues, styleFontCache, null, null, true, ref completed, total, reportProgress, cancellationRequested);
                        }
                    }

                    if (checkPagination)
                    {
                        // Inline shapes are read from the whole main story, not from the scope. A
                        // shape outside the window can still separate a heading in the window from
                        // the paragraph that follows it.
                        allInlineShapes = content.InlineShapes;
                        var allInlineShapeCount = allInlineShapes.Count;
                        for (var index = 1; index <= allInlineShapeCount; index++)
                        {
                            ThrowIfCancellationRequested(cancellationRequested);
                            Word.InlineShape inlineShape = null;
                            Word.Range inlineRange = null;
                            try
                            {
                                inlineShape = allInlineShapes[index];
                                inlineRange = inlineShape.Range;
                                visualAnchorPositions.Add(inlineRange.Start);
                            }
                            catch (COMException)
                            {
                            }
                            finally
                            {
                                ComRelease.Final(inlineRange);
                                ComRelease.Final(inlineShape);
                            }
                        }

                        // HasPositionBetween expects ascending positions.
                        visualAnchorPositions.Sort();
                        // completed is passed by value. The heading pass reports the current value
                        // repeatedly but never advances it, which matches its absence from total.
                        CaptureHeadingPaginationIssues(paragraphs, headingCandidates, visualAnchorPositions, issues, completed, total, reportProgress, cancellationRequested);
                    }
                }

                // This pass neither reports nor advances progress. It works on the whole scope
                // text in a single call instead of going paragraph by paragraph.
                if (checkPagination)
                {
                    // The end-of-document checks run only when the window reaches the end of the
                    // main story, since a trailing break or blank run is judged against that end.
                    CapturePaginationAnomalies(scope, windowEnd >= contentEnd, issues, cancellationRequested);
                }

                if (checkTables)
                {
                    // The warnings list is passed in so that a table which throws a COMException
                    // leaves a warning instead of an issue.
                    CaptureTableOverflowIssues(tables, issues, warnings, ref completed, total, reportProgress, cancellationRequested);
                }

                if (checkPictures)
                {
                    // contentEnd limits the caption look-ahead after each picture so it cannot run
                    // past the end of the main story.
                    CaptureInlinePictureIssues(document, contentEnd, inlineShapes, issues, ref completed, total, reportProgress, cancellationRequested);
                    // Floating pictures are counted in total under Picture. The finally advances
                    // completed even when the cap or a COMException skips a picture, so progress
                    // still reaches its share.
                    foreach (var picture in floatingPictures)
                    {
                        ThrowIfCancellationRequested(cancellationRequested);
                        try
                        {
                            if (issues.Count < MaximumIssues)
                            {
                                CaptureFloatingPictureLayoutIssue(picture.Shape, picture.Anchor, picture.Number, issues);
                            }
                        }
                        catch (COMException)
                        {
                        }
                        finally
                        {
                            completed++;
                            if (reportProgress != null)
                            {
                                reportProgress(completed, total);
                            }
                        }
                    }
                }

                if (checkRevisions)
                {
                    CaptureRevisions(revisions, issues, ref completed, total, reportProgress, cancellationRequested);
                }

                if (checkCleanup)
                {
                    // The ranges cover generated tables of contents, tables of authorities and
                    // indexes in the main story. Special characters found inside them are not
                    // reported.
                    var excludedRanges = CaptureGeneratedContentRanges(document);
                    CaptureSpecialCharacterIssues(paragraphs, "Paragraph", string.Empty, issues, excludedRanges, ref completed, total, reportProgress, cancellationRequested);
                    foreach (var textBox in textBoxes)
                    {
                        CaptureSpecialCharacterIssues(textBox.Paragraphs, "TextBox", textBox.Name, issues, excludedRanges, ref completed, total, reportProgress, cancellationRequested);
                    }
                }

                // For example, once the list holds 5000 issues the status becomes Partial and one
                // warning is added. Below that the session is Completed.
                var status = InspectionRunStatus.Completed;
                if (issues.Count >= MaximumIssues)
                {
                    status = InspectionRunStatus.Partial;
                    warnings.Add("发现的问题已达 " + MaximumIssues.ToString() + " 项上限，其余内容未列出；请处理后重新检查");
                }

                // The page count is taken for the scope. If Word cannot compute it, the count
                // stays 0 rather than failing the scan.
                var pageCount = 0;
                try
                {
                    pageCount = scope.ComputeStatistics(Word.WdStatistic.wdStatisticPages);
                }
                catch (COMException)
                {
                }

                stopwatch.Stop();
                // Distinct collapses repeated warnings, such as the same table warning added once
                // for each table that failed.
                return new InspectionSession(
                    identity,
                    fingerprint,
                    startedAt,
                    status,
                    issues,
                    System.Linq.Enumerable.Distinct(warnings),
                    new InspectionStatistics(pageCount, paragraphCount, tableCount, inlineShapeCount, floatingObjectCount, revisionCount, stopwatch.Elapsed));
            }
            finally
            {
                // This also runs when the scan is cancelled or throws. The ScannedShape objects
                // are released first, then the collections, and finally scope and content.
                foreach (var textBox in textBoxes)
                {
                    textBox.Release();
                }

                foreach (var picture in floatingPictures)
                {
                    picture.Release();
                }

                ComRelease.Final(shapes);
                ComRelease.Final(allInlineShapes);
                ComRelease.Final(revisions);
                ComRelease.Final(inlineShapes);
                ComRelease.Final(tables);
                ComRelease.Final(paragraphs);
                ComRelease.Final(scope);
                ComRelease.Final(content);
            }
        }

        /// <summary>
        /// Hashes the main story's text, the name and text of each floating shape, and the counts
        /// of characters, paragraphs, tables, inline shapes, floating shapes and revisions. Any
        /// edit that can move a stored offset changes one of them, so a session whose fingerprint
        /// no longer matches is stale. The scan stores this same value.
        /// </summary>
        internal string CaptureFingerprint(Word.Document document)
        {
            if (document == null)
            {
                throw new System.ArgumentNullException("document");
            }

            Word.Range content = null;
            Word.Paragraphs paragraphs = null;
            Word.Tables tables = null;
            Word.InlineShapes inlineShapes = null;
            Word.Shapes shapes = null;
            Word.Revisions revisions = null;
            try
            {
                content = document.Content;
                // The main story's full text is the first part, so any edit to the body text
                // changes the hash.
                var parts = new List<string> { content.Text };
                shapes = document.Shapes;
                var shapeCount = shapes.Count;
                for (var index = 1; index <= shapeCount; index++)
                {
                    Word.Shape shape = null;
                    Word.TextFrame textFrame = null;
                    Word.Range textRange = null;
                    try
                    {
                        shape = shapes[index];
                        // The name is added before the text frame is read, so a shape without a
                        // usable frame still contributes its name.
                        parts.Add(shape.Name);
                        textFrame = shape.TextFrame;
                        if (textFrame.HasText != 0)
                        {
                            textRange = textFrame.TextRange;
                            parts.Add(textRange.Text);
                        }
                    }
                    catch (COMException)
                    {
                        // A shape with no text frame contributes its name only.
                    }
                    finally
                    {
                        ComRelease.Final(textRange);
                        ComRelease.Final(textFrame);
                        ComRelease.Final(shape);
                    }
                }

                paragraphs = content.Paragraphs;
                tables = content.Tables;
                inlineShapes = content.InlineShapes;
                revisions = content.Revisions;
                // The counts are taken over the whole main story and all shapes, not over a scan
                // window, so a windowed session stores the same fingerprint as a full scan of the
                // same document.
                return DocumentFingerprint.Create(parts, content.End, paragraphs.Count, tables.Count, inlineShapes.Count, shapeCount, revisions.Count);
            }
            finally
            {
                ComRelease.Final(revisions);
                ComRelease.Final(shapes);
                ComRelease.Final(inlineShapes);
                ComRelease.Final(tables);
                ComRelease.Final(paragraphs);
                ComRelease.Final(content);
            }
        }

        /// <summary>
        /// Resolves a text box location to a range in the text frame story: the text box must
        /// still carry the recorded name and hold the recorded span, else the location is stale.
        /// The caller owns the returned range.
        /// </summary>
        internal static Word.Range FindTextBoxRange(Word.Document document, DocumentLocation location)
        {
            Word.Shapes shapes = null;
            try
            {
                shapes = document.Shapes;
                var shapeCount = shapes.Count;
                // Shapes are tried in order. A shape with a matching name that does not hold the
                // span is skipped, and the next shape with the same name can still match.
                for (var index = 1; index <= shapeCount; index++)
                {
                    Word.Shape shape = null;
                    Word.TextFrame textFrame = null;
                    Word.Range textRange = null;
                    try
                    {
                        shape = shapes[index];
                        // The name comparison is ordinal and case-sensitive, matching the Name
                        // that ScannedShape stored when the issue was created.
                        if (!string.Equals(shape.Name, location.ObjectName, StringComparison.Ordinal))
                        {
                            continue;
                        }

                        textFrame = shape.TextFrame;
                        if (textFrame.HasText == 0)
                        {
                            continue;
                        }

                        textRange = textFrame.TextRange;
                        // The story type is compared as an int because DocumentLocation stores it
                        // that way. For a text range of 1000–1050, a location of 1010–1020
                        // matches, while 1040–1060 is rejected.
                        if ((int)textRange.StoryType != location.StoryType || location.Start < textRange.Start || location.End > textRange.End)
                        {
                            continue;
                        }

                        // The duplicate is independent of textRange, which the finally releases.
                        // The caller receives a range that no local here still refers to.
                        var range = textRange.Duplicate;
                        range.SetRange(location.Start, location.End);
                        return range;
                    }
                    catch (COMException)
                    {
                    }
                    finally
                    {
                        ComRelease.Final(textRange);
                        ComRelease.Final(textFrame);
                        ComRelease.Final(shape);
                    }
                }
            }
            finally
            {
                ComRelease.Final(shapes);
            }

            // Thrown when no shape matches by name, story and span, including when a COMException
            // skipped the only candidate shape.
            throw new System.InvalidOperationException("未找到该文本框，或文本框内容已经变化，请重新检查文档。");
        }

        /// <summary>
        /// The localized names of the built-in Heading 1–9 styles, which mark heading paragraphs
        /// for the heading-orphan check. A style the document cannot return is left out.
        /// </summary>
        private static ISet<string> CaptureHeadingStyleNames(Word.Document document)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            Word.Styles styles = null;
            try
            {
                styles = document.Styles;
                // Each built-in heading style is looked up on its own, so a missing or unreadable
                // style skips only itself.
                foreach (var headingStyle in HeadingStyles)
                {
                    Word.Style style = null;
                    try
                    {
                        // The Styles indexer takes an object argument, so the enum value is boxed
                        // before the lookup.
                        object builtIn = headingStyle;
                        style = styles[builtIn];
                        // NameLocal is stored because CaptureFontIssues compares each paragraph's
                        // NameLocal against this set.
                        names.Add(style.NameLocal);
                    }
                    catch (COMException)
                    {
                    }
                    finally
                    {
                        ComRelease.Final(style);
                    }
                }
            }
            finally
            {
                ComRelease.Final(styles);
            }

            return names;
        }

        internal static string GetDocumentIdentity(Word.Document document)
        {
            // Path is empty for a document that has never been saved, so those documents fall back
            // to their window name.
            if (!string.IsNullOrWhiteSpace(document.Path))
            {
                return document.FullName;
            }

            return "unsaved:" + document.Name;
        }

        private static void CaptureRevisions(
            Word.Revisions revisions,
            System.Collections.Generic.ICollection<HealthIssue> issues,
            ref int completed,
            int total,
            System.Action<int, int> reportProgress,
            System.Func<bool> cancellationRequested)
        {
            // revisions.Count is read on every iteration instead of once. The loop also stops as
            // soon as the issue list reaches the cap.
            for (int i = 1; i <= revisions.Count && issues.Count < MaximumIssues; i++)
            {
                ThrowIfCancellationRequested(cancellationRequested);
                Word.Revision revision = null;
                Word.Range range = null;
                try
                {
                    revision = revisions[i];
                    range = revision.Range;
                    var revisionType = GetRevisionType(revision.Type);
                    // A null author becomes empty. Without an author the description omits both
                    // the author and the date.
                    var author = revision.Author ?? string.Empty;
                    var description = string.IsNullOrWhiteSpace(author)
                        ? "发现未处理的" + revisionType + "修订。"
                        : "发现由“" + author + "”创建的" + revisionType + "修订（" + revision.Date.ToString("yyyy-MM-dd HH:mm") + "）。";
                    // The id joins the start position with the 1-based index, so two revisions
                    // that start at the same position still get distinct ids.
                    issues.Add(new HealthIssue(
                        "revision:" + range.Start.ToString() + ":" + i.ToString(),
                        "revision.unresolved",
                        HealthCategory.Revision,
                        "待处理" + revisionType + "修订",
                        description,
                        HealthRiskLevel.Definite,
                        new DocumentLocation((int)range.StoryType, range.Start, range.End, "Revision", string.Empty, CreateSnippet(range.Text)),
                        false,
                        false));
                }
                catch (COMException)
                {
                }
                finally
                {
                    ComRelease.Final(range);
                    ComRelease.Final(revision);
                    if (reportProgress != null)
                    {
                        // completed is advanced only inside the callback branch. With no callback
                        // the counter stays where it was, which affects only progress reporting.
                        reportProgress(++completed, total);
                    }
                }
            }
        }

        /// <summary>
        /// A null callback means the scan is never cancelled. The exception passes through the
        /// COMException catches, so the finally blocks release their COM objects on the way out.
        /// </summary>
        private static void ThrowIfCancellationRequested(System.Func<bool> cancellationRequested)
        {
            if (cancellationRequested != null && cancellationRequested())
            {
                throw new System.OperationCanceledException("用户取消了文档检查。");
            }
        }

        private static IReadOnlyList<HealthRangeSpan> CaptureGeneratedContentRanges(Word.Document document)
        {
            var ranges = new List<HealthRangeSpan>();
            Word.TablesOfContents tocs = null;
            Word.Fields fields = null;
            try
            {
                // Two sources are gathered: the ranges of table-of-contents objects, and the
                // result ranges of TOC, TOA and Index fields. A table of contents can therefore be
                // recorded twice.
                tocs = document.TablesOfContents;
                for (int i = 1; i <= tocs.Count; i++)
                {
                    Word.TableOfContents toc = null;
                    Word.Range range = null;
                    try
                    {
                        toc = tocs[i];
                        range = toc.Range;
                        AddGeneratedRange(ranges, range);
                    }
                    catch (COMException)
                    {
                    }
                    finally
                    {
                        ComRelease.Final(range);
                        ComRelease.Final(toc);
                    }
                }

                fields = document.Fields;
                for (int i = 1; i <= fields.Count; i++)
                {
                    Word.Field field = null;
                    Word.Range range = null;
                    try
                    {
                        field = fields[i];
                        if (!IsGeneratedDirectoryField(field.Type))
                        {
                            continue;
                        }

                        range = field.Result;
                        AddGeneratedRange(ranges, range);
                    }
                    catch (COMException)
                    {
                    }
                    finally
                    {
                        ComRelease.Final(range);
                        ComRelease.Final(field);
                    }
                }
            }
            catch (COMException)
            {
            }
            finally
            {
                ComRelease.Final(fields);
                ComRelease.Final(tocs);
            }

            return ranges.AsReadOnly();
        }

        private static bool IsGeneratedDirectoryField(Word.WdFieldType fieldType)
        {
            return fieldType == Word.WdFieldType.wdFieldTOC ||
                fieldType == Word.WdFieldType.wdFieldTOA ||
                fieldType == Word.WdFieldType.wdFieldIndex;
        }

        private static void AddGeneratedRange(ICollection<HealthRangeSpan> ranges, Word.Range range)
        {
            // Only non-empty ranges in the main story are kept. Text boxes therefore get no
            // exclusions.
            if (range == null || range.StoryType != Word.WdStoryType.wdMainTextStory || range.End <= range.Start)
            {
                return;
            }

            ranges.Add(new HealthRangeSpan((int)range.StoryType, range.Start, range.End));
        }

        private static void CaptureSpecialCharacterIssues(
            Word.Paragraphs paragraphs,
            string objectKind,
            string objectName,
            System.Collections.Generic.ICollection<HealthIssue> issues,
            System.Collections.Generic.IReadOnlyList<HealthRangeSpan> excludedRanges,
            ref int completed,
            int total,
            System.Action<int, int> reportProgress,
            System.Func<bool> cancellationRequested)
        {
            // A null collection is skipped without advancing progress.
            if (paragraphs == null)
            {
                return;
            }

            var paragraphCount = paragraphs.Count;
            for (int index = 1; index <= paragraphCount && issues.Count < MaximumIssues; index++)
            {
                ThrowIfCancellationRequested(cancellationRequested);
                Word.Paragraph paragraph = null;
                Word.Range range = null;
                try
                {
                    paragraph = paragraphs[index];
                    range = paragraph.Range;
                    // Candidates are found in the paragraph's plain text, using its start as the
                    // offset base. Their positions are then re-located in Word, because offsets in
                    // the text string can differ from Word positions.
                    var candidates = SpecialCharacterInspector.Inspect(range.Text ?? string.Empty, (int)range.StoryType, range.Start, objectKind, objectName);
                    // A COMException from the resolver lands in the catch below and drops the
                    // paragraph's remaining candidates. An unmapped rule id throws
                    // InvalidOperationException, which is not caught here and ends the scan.
                    AddResolvedSpecialCharacterIssues(issues, candidates, range, excludedRanges);
                }
                catch (COMException)
                {
                }
                finally
                {
                    ComRelease.Final(range);
                    ComRelease.Final(paragraph);
                    completed++;
                    if (reportProgress != null)
                    {
                        reportProgress(completed, total);
                    }
                }
            }
        }

        private static void AddResolvedSpecialCharacterIssues(
            System.Collections.Generic.ICollection<HealthIssue> destination,
            System.Collections.Generic.IReadOnlyList<HealthIssue> candidates,
            Word.Range paragraphRange,
            System.Collections.Generic.IReadOnlyList<HealthRangeSpan> excludedRanges)
        {
            // searchStart moves forward after each match, so successive candidates of the same
            // kind land on successive occurrences. In a paragraph starting at 100 with tabs at 105
            // and 110, the first search finds 105–106 and the second, starting from 106, finds
            // 110–111.
            var searchStart = paragraphRange.Start;
            for (int i = 0; i < candidates.Count && destination.Count < MaximumIssues; i++)
            {
                var candidate = candidates[i];
                Word.Range workingRange = null;
                Word.Find find = null;
                try
                {
                    // Find is run on a duplicate so the paragraph range passed in keeps its span.
                    // Execute moves workingRange onto the match.
                    workingRange = paragraphRange.Duplicate;
                    workingRange.SetRange(searchStart, paragraphRange.End);
                    find = workingRange.Find;
                    find.ClearFormatting();
                    find.Text = FindTextFor(candidate);
                    find.Forward = true;
                    find.Wrap = Word.WdFindWrap.wdFindStop;
                    find.Format = false;
                    find.MatchWildcards = false;
                    // If no match is found, the candidate is dropped and searchStart stays where
                    // it was.
                    if (!find.Execute())
                    {
                        continue;
                    }

                    // Max keeps searchStart from moving backwards. A later candidate can therefore
                    // never match text before an earlier one.
                    searchStart = Math.Max(searchStart, workingRange.End);
                    var actualLocation = new DocumentLocation(
                        (int)workingRange.StoryType,
                        workingRange.Start,
                        workingRange.End,
                        candidate.Location.ObjectKind,
                        candidate.Location.ObjectName,
                        candidate.Location.TextFingerprint);
                    // The exclusion test uses the located Word position, not the inspector's
                    // offset.
                    if (HealthRangePolicy.IsExcluded(actualLocation, excludedRanges))
                    {
                        continue;
                    }

                    // The id ends with the candidate's index in the list, which keeps ids distinct
                    // within one paragraph.
                    destination.Add(new HealthIssue(
                        candidate.RuleId + ":" + candidate.Location.ObjectKind + ":" + candidate.Location.ObjectName + ":" +
                        workingRange.StoryType + ":" + workingRange.Start.ToString() + ":" + i.ToString(),
                        candidate.RuleId,
                        candidate.Category,
                        candidate.Title,
                        candidate.Description,
                        candidate.Risk,
                        actualLocation,
                        candidate.CanFix,
                        false));
                }
                finally
                {
                    ComRelease.Final(find);
                    ComRelease.Final(workingRange);
                }
            }
        }

        /// <summary>
        /// Maps each cleanup rule to Word Find text. ^t, ^l and ^s are Word's Find codes for a tab,
        /// a manual line break and a nonbreaking space. Any rule id the inspector can emit needs a
        /// mapping here.
        /// </summary>
        private static string FindTextFor(HealthIssue issue)
        {
            if (issue.RuleId == "cleanup.consecutive-spaces")
            {
                // The run length comes from the candidate's span and is never less than 2. A
                // location of 10–14 searches for four spaces.
                return new string(' ', Math.Max(2, issue.Location.End - issue.Location.Start));
            }

            if (issue.RuleId == "cleanup.tab")
            {
                return "^t";
            }

            if (issue.RuleId == "cleanup.manual-line-break")
            {
                return "^l";
            }

            if (issue.RuleId == "cleanup.nonbreaking-space")
            {
                return "^s";
            }

            if (issue.RuleId == "cleanup.ideographic-space")
            {
                return "\u3000";
            }

            throw new System.InvalidOperationException("不支持解析该特殊字符检查结果：" + issue.RuleId);
        }

        private static void CaptureFontIssues(
            Word.Paragraphs paragraphs,
            string objectKind,
            string objectName,
            System.Collections.Generic.ICollection<HealthIssue> issues,
            IDictionary<string, StyleFontBaseline> styleFontCache,
            ISet<string> headingStyles,
            ICollection<HeadingParagraphCandidate> headingCandidates,
            bool captureFormattingIssues,
            ref int completed,
            int total,
            System.Action<int, int> reportProgress,
            System.Func<bool> cancellationRequested)
        {
            if (paragraphs == null)
            {
                return;
            }

            var paragraphCount = paragraphs.Count;
            for (int index = 1; index <= paragraphCount && issues.Count < MaximumIssues; index++)
            {
                ThrowIfCancellationRequested(cancellationRequested);
                Word.Paragraph paragraph = null;
                Word.Range range = null;
                Word.Style style = null;
                Word.Font baselineFont = null;
                Word.Font actualFont = null;
                try
                {
                    paragraph = paragraphs[index];
                    range = paragraph.Range;
                    // Trailing paragraph and cell markers are removed before the blank test. A
                    // blank paragraph is skipped but still counted in the finally.
                    var text = TrimWordMarkers(range.Text);
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        continue;
                    }

                    // get_Style can return something other than a Style object. In that case the
                    // cast yields null and the paragraph is skipped.
                    style = range.get_Style() as Word.Style;
                    if (style == null)
                    {
                        continue;
                    }

                    var styleName = style.NameLocal ?? "当前段落样式";
                    // The candidate stores the paragraph's 1-based index in this same collection,
                    // and the heading check indexes the main-story collection with it. Text boxes
                    // never add candidates because their set and list are null.
                    if (headingStyles != null && headingCandidates != null && headingStyles.Contains(styleName))
                    {
                        headingCandidates.Add(new HeadingParagraphCandidate(index, styleName));
                    }
                    if (!captureFormattingIssues)
                    {
                        continue;
                    }

                    StyleFontBaseline baseline;
                    // On a cache hit, baselineFont stays null, so the finally has nothing of the
                    // style's font to release.
                    if (styleFontCache == null || !styleFontCache.TryGetValue(styleName, out baseline))
                    {
                        baselineFont = style.Font;
                        baseline = new StyleFontBaseline(baselineFont.NameFarEast, baselineFont.NameAscii);
                        if (styleFontCache != null)
                        {
                            styleFontCache.Add(styleName, baseline);
                        }
                    }

                    actualFont = range.Font;
                    // The trimmed text is passed with both pairs of names. Each difference string
                    // that is returned becomes part of the description.
                    var differences = FontStylePolicy.Compare(
                        text,
                        baseline.NameFarEast,
                        actualFont.NameFarEast,
                        baseline.NameAscii,
                        actualFont.NameAscii);
                    if (differences.Count == 0)
                    {
                        continue;
                    }

                    // The id is built from the kind, the text box name, the story and the
                    // paragraph start. Text boxes and the main story therefore do not collide.
                    var issueId = "format.font-style:" + objectKind + ":" + objectName + ":" + range.StoryType + ":" + range.Start.ToString();
                    issues.Add(new HealthIssue(
                        issueId,
                        "format.font-style-deviation",
                        HealthCategory.Formatting,
                        "字体偏离样式",
                        "该段落字体与“" + styleName + "”样式不一致：" + string.Join("；", differences) + "。差异可能是有意设置，请确认后再统一。",
                        HealthRiskLevel.Suspected,
                        new DocumentLocation((int)range.StoryType, range.Start, Math.Max(range.Start, range.End - 1), objectKind, objectName, CreateSnippet(text)),
                        true,
                        false));
                }
                catch (COMException)
                {
                }
                finally
                {
                    ComRelease.Final(actualFont);
                    ComRelease.Final(baselineFont);
                    ComRelease.Final(style);
                    ComRelease.Final(range);
                    ComRelease.Final(paragraph);
                    completed++;
                    if (reportProgress != null)
                    {
                        reportProgress(completed, total);
                    }
                }
            }
        }

        private static void CaptureHeadingPaginationIssues(
            Word.Paragraphs paragraphs,
            IReadOnlyList<HeadingParagraphCandidate> headingCandidates,
            IReadOnlyList<int> visualAnchorPositions,
            ICollection<HealthIssue> issues,
            int completed,
            int total,
            System.Action<int, int> reportProgress,
            System.Func<bool> cancellationRequested)
        {
            if (paragraphs == null || headingCandidates == null)
            {
                return;
            }

            var paragraphCount = paragraphs.Count;
            for (var candidateIndex = 0; candidateIndex < headingCandidates.Count && issues.Count < MaximumIssues; candidateIndex++)
            {
                ThrowIfCancellationRequested(cancellationRequested);
                var candidate = headingCandidates[candidateIndex];
                var paragraphIndex = candidate.ParagraphIndex;
                // Guards the index against the collection count read for this pass.
                if (paragraphIndex < 1 || paragraphIndex > paragraphCount)
                {
                    continue;
                }

                Word.Paragraph paragraph = null;
                Word.Range headingRange = null;
                Word.Paragraph nextParagraph = null;
                Word.Range nextParagraphRange = null;
                Word.Range nextStartRange = null;
                Word.Range headingEndMarkerRange = null;
                Word.ParagraphFormat headingFormat = null;
                Word.Sections sections = null;
                Word.Section section = null;
                Word.PageSetup pageSetup = null;
                try
                {
                    paragraph = paragraphs[paragraphIndex];
                    headingRange = paragraph.Range;
                    var headingText = TrimWordMarkers(headingRange.Text);
                    if (string.IsNullOrWhiteSpace(headingText))
                    {
                        continue;
                    }

                    // Headings inside tables are not checked.
                    if (headingRange.Information[Word.WdInformation.wdWithInTable])
                    {
                        continue;
                    }

                    // Finds the first following paragraph with visible text. The previous
                    // paragraph's objects are released before each reassignment, so only the last
                    // one read is left for the finally block. A manual break in a skipped blank
                    // paragraph is remembered for the break check below.
                    var skippedManualBreak = false;
                    for (var nextIndex = paragraphIndex + 1; nextIndex <= paragraphCount; nextIndex++)
                    {
                        ComRelease.Final(nextParagraphRange);
                        ComRelease.Final(nextParagraph);
                        nextParagraphRange = null;
                        nextParagraph = paragraphs[nextIndex];
                        nextParagraphRange = nextParagraph.Range;
                        if (!string.IsNullOrWhiteSpace(TrimWordMarkers(nextParagraphRange.Text)))
                        {
                            break;
                        }

                        skippedManualBreak |= ContainsManualPageOrSectionBreak(nextParagraphRange.Text);
                    }

                    // A heading with no following text paragraph inside the scope produces no
                    // issue. This includes the last heading before the end of the window.
                    if (nextParagraphRange == null || string.IsNullOrWhiteSpace(TrimWordMarkers(nextParagraphRange.Text)))
                    {
                        continue;
                    }

                    // Adjusted page numbers are used both here and for the next paragraph, so the
                    // two values are directly comparable.
                    var headingPage = (int)headingRange.Information[Word.WdInformation.wdActiveEndAdjustedPageNumber];
                    // Read at the next paragraph's first character: the page where it starts.
                    nextStartRange = nextParagraphRange.Duplicate;
                    nextStartRange.SetRange(nextParagraphRange.Start, nextParagraphRange.Start);
                    var nextPage = (int)nextStartRange.Information[Word.WdInformation.wdActiveEndAdjustedPageNumber];
                    var nextParagraphInTable = (bool)nextParagraphRange.Information[Word.WdInformation.wdWithInTable];
                    // Manual page or section breaks in either paragraph or in a blank paragraph
                    // between them, or page-break-before on the next one, mark the page change as
                    // deliberate. The policy receives this as a separate input.
                    var hasManualBreakBackground = skippedManualBreak || ContainsManualPageOrSectionBreak(headingRange.Text) ||
                        ContainsManualPageOrSectionBreak(nextParagraphRange.Text) ||
                        HasPageBreakBefore(nextParagraphRange);
                    // An anchor in [heading start, next start) means a picture or floating object
                    // sits between the two. The policy receives this as a separate input.
                    var hasCarryoverVisualAnchor = HasPositionBetween(visualAnchorPositions, headingRange.Start, nextParagraphRange.Start);
                    headingFormat = headingRange.ParagraphFormat;
                    var keepWithNext = headingFormat.KeepWithNext != 0;
                    headingEndMarkerRange = headingRange.Duplicate;
                    // The point just before the paragraph mark gives the heading's last line. For
                    // a heading at 300–320, the marker is collapsed at 319 and its vertical offset
                    // on the page is read there.
                    var headingEndMarkerStart = Math.Max(headingRange.Start, headingRange.End - 1);
                    headingEndMarkerRange.SetRange(headingEndMarkerStart, headingEndMarkerStart);
                    var headingVerticalPosition = (float)Convert.ToSingle(headingEndMarkerRange.Information[Word.WdInformation.wdVerticalPositionRelativeToPage]);
                    sections = headingRange.Sections;
                    // A range with no section has no page setup to measure against, so it is
                    // skipped.
                    if (sections.Count == 0)
                    {
                        continue;
                    }

                    section = sections[1];
                    pageSetup = section.PageSetup;
                    // Page numbers, the vertical position, the page height and margins, and the
                    // four flags are all handed to the policy, which decides whether the heading
                    // is orphaned.
                    if (!HeadingOrphanPolicy.IsCandidate(
                            headingPage,
                            nextPage,
                            headingVerticalPosition,
                            pageSetup.PageHeight,
                            pageSetup.TopMargin,
                            pageSetup.BottomMargin,
                            keepWithNext,
                            hasCarryoverVisualAnchor,
                            hasManualBreakBackground,
                            nextParagraphInTable))
                    {
                        continue;
                    }

                    // The location's object name is the heading's style name, not a text box name.
                    issues.Add(new HealthIssue(
                        "pagination.heading-orphan:" + headingRange.Start.ToString(),
                        "pagination.heading-orphan",
                        HealthCategory.Pagination,
                        "标题孤立在页尾",
                        "“" + CreateSnippet(headingText) + "”落在第 " + headingPage.ToString() + " 页页尾，首段正文从第 " + nextPage.ToString() + " 页开始。可使用 Word 的“与下段同页”属性修复。",
                        HealthRiskLevel.Definite,
                        new DocumentLocation((int)headingRange.StoryType, headingRange.Start, Math.Max(headingRange.Start, headingRange.End - 1), "Paragraph", candidate.StyleName, CreateSnippet(headingText)),
                        true,
                        false));
                }
                catch (COMException)
                {
                }
                finally
                {
                    ComRelease.Final(pageSetup);
                    ComRelease.Final(section);
                    ComRelease.Final(sections);
                    ComRelease.Final(headingFormat);
                    ComRelease.Final(headingEndMarkerRange);
                    ComRelease.Final(nextStartRange);
                    ComRelease.Final(nextParagraphRange);
                    ComRelease.Final(nextParagraph);
                    ComRelease.Final(headingRange);
                    ComRelease.Final(paragraph);
                    // Reports the same completed value for each candidate, so the progress bar
                    // holds still during this pass.
                    if (reportProgress != null)
                    {
                        reportProgress(completed, total);
                    }
                }
            }
        }


        private static void CapturePaginationAnomalies(
            Word.Range content,
            bool includeDocumentEndChecks,
            ICollection<HealthIssue> issues,
            System.Func<bool> cancellationRequested)
        {
            if (content == null || issues.Count >= MaximumIssues)
            {
                return;
            }

            // Offsets from the policy are relative to this text. They are shifted by content.Start
            // to become document positions, so an anomaly at index 812 in a scope starting at 0
            // becomes 812–813.
            var text = content.Text ?? string.Empty;
            var anomalies = PaginationAnomalyPolicy.FindBlankPageBreaks(text);
            for (var index = 0; index < anomalies.Count && issues.Count < MaximumIssues; index++)
            {
                ThrowIfCancellationRequested(cancellationRequested);
                var anomaly = anomalies[index];
                // Only trailing anomalies are reported, and only when the window reaches the story
                // end. Other kinds the policy returns are ignored here.
                if (anomaly.Kind == PageBreakAnomalyKind.Trailing && includeDocumentEndChecks)
                {
                    var absoluteIndex = content.Start + anomaly.Index;
                    issues.Add(new HealthIssue(
                        "pagination.blank-page-break:" + absoluteIndex.ToString(),
                        "pagination.trailing-page-break",
                        HealthCategory.Pagination,
                        "空白尾页",
                        "文档正文末尾存在手动分页符，分页符之后没有可见内容，会额外产生空白尾页。",
                        HealthRiskLevel.Definite,
                        new DocumentLocation((int)content.StoryType, absoluteIndex, absoluteIndex + 1, "Paragraph", string.Empty, "手动分页符"),
                        true,
                        false));
                }
            }

            if (issues.Count >= MaximumIssues)
            {
                return;
            }

            if (!includeDocumentEndChecks)
            {
                return;
            }

            int trailingBlankStartOffset;
            int trailingBlankEndOffset;
            int trailingBlankCount;
            // Runs only when the window reaches the story end. The policy returns offsets and a
            // count, and these are shifted by content.Start in the same way as above.
            if (PaginationAnomalyPolicy.TryFindTrailingBlankParagraphs(
                    text,
                    2,
                    out trailingBlankStartOffset,
                    out trailingBlankEndOffset,
                    out trailingBlankCount))
            {
                var absoluteStart = content.Start + trailingBlankStartOffset;
                var absoluteEnd = content.Start + trailingBlankEndOffset;
                issues.Add(new HealthIssue(
                    "pagination.trailing-blank-paragraphs:" + absoluteStart.ToString(),
                    "pagination.trailing-blank-paragraphs",
                    HealthCategory.Pagination,
                    "文末多余空段",
                    "正文末尾连续存在 " + trailingBlankCount.ToString() + " 个空段，可能形成空白尾页或无意义留白。修复仅删除这些文末空段。",
                    HealthRiskLevel.Definite,
                    new DocumentLocation((int)content.StoryType, absoluteStart, absoluteEnd, "Paragraph", string.Empty, "文末空段 × " + trailingBlankCount.ToString()),
                    true,
                    false));
            }
        }

        /// <summary>
        /// Because the positions are sorted, the first one at or after start decides the result.
        /// With [5, 40, 90], start 30 and end 60 give true because 40 is below 60; start 50 gives
        /// false because 90 is not below 60.
        /// </summary>
        private static bool HasPositionBetween(IReadOnlyList<int> sortedPositions, int start, int end)
        {
            if (sortedPositions == null || sortedPositions.Count == 0 || end <= start)
            {
                return false;
            }

            for (var index = 0; index < sortedPositions.Count; index++)
            {
                var position = sortedPositions[index];
                if (position < start)
                {
                    continue;
                }

                return position < end;
            }

            return false;
        }

        private static bool RangeIntersects(int objectStart, int objectEnd, int scanStart, int scanEnd)
        {
            // A collapsed object is treated as one character wide. An anchor at 100–100 becomes
            // 100–101, so it meets the window [100, 200) but not [101, 200).
            return Math.Max(objectStart + 1, objectEnd) > scanStart && objectStart < scanEnd;
        }

        private static void CaptureTableOverflowIssues(
            Word.Tables tables,
            System.Collections.Generic.ICollection<HealthIssue> issues,
            ICollection<string> warnings,
            ref int completed,
            int total,
            System.Action<int, int> reportProgress,
            System.Func<bool> cancellationRequested)
        {
            if (tables == null)
            {
                return;
            }

            var tableCount = tables.Count;
            for (int tableNumber = 1; tableNumber <= tableCount && issues.Count < MaximumIssues; tableNumber++)
            {
                ThrowIfCancellationRequested(cancellationRequested);
                Word.Table table = null;
                Word.Range tableRange = null;
                Word.Columns columns = null;
                Word.Column column = null;
                Word.Rows rows = null;
                Word.Sections sections = null;
                Word.Section section = null;
                Word.PageSetup pageSetup = null;
                Word.TextColumns textColumns = null;
                Word.TextColumn textColumn = null;
                Word.Tables nestedTables = null;
                try
                {
                    table = tables[tableNumber];
                    // Only tables at nesting level 1 are measured. Nested tables are left to their
                    // enclosing table.
                    if (table.NestingLevel != 1)
                    {
                        continue;
                    }

                    tableRange = table.Range;
                    nestedTables = tableRange.Tables;
                    rows = table.Rows;
                    sections = tableRange.Sections;
                    if (sections.Count == 0)
                    {
                        continue;
                    }

                    section = sections[1];
                    pageSetup = section.PageSetup;
                    textColumns = pageSetup.TextColumns;
                    // The captured value lets the checkpoint report progress repeatedly during the
                    // row and cell checks without advancing the counter. The counter advances once
                    // per table in the finally.
                    var tableProgress = completed;
                    // Row and header checks run before the width test, so they report issues even
                    // for tables that fit the page.
                    CaptureTableLayoutIssues(
                        table,
                        tableRange,
                        rows,
                        pageSetup,
                        tableNumber,
                        nestedTables.Count > 1,
                        issues,
                        () =>
                        {
                            if (reportProgress != null)
                            {
                                reportProgress(tableProgress, total);
                            }
                        },
                        cancellationRequested);

                    columns = table.Columns;
                    float tableWidth = 0;
                    // Columns are summed one by one, and each previous Column object is released
                    // before the next is read. If Word cannot return the columns, the COMException
                    // reaches the catch and adds a warning.
                    for (int columnIndex = 1; columnIndex <= columns.Count; columnIndex++)
                    {
                        ComRelease.Final(column);
                        column = columns[columnIndex];
                        tableWidth += column.Width;
                    }

                    // Body width with the gutter removed. For example, a page 600 pt wide with
                    // margins of 72 pt each and no gutter gives 456 pt.
                    float availableWidth = pageSetup.PageWidth - pageSetup.LeftMargin - pageSetup.RightMargin - pageSetup.Gutter;
                    // In a multi-column section, only the first text column's width is used.
                    if (textColumns.Count > 1)
                    {
                        textColumn = textColumns[1];
                        availableWidth = textColumn.Width;
                    }

                    var leftIndent = rows.LeftIndent;
                    // Both sides allow 0.5 pt of tolerance. An indent of -0.3 is not flagged,
                    // while a table 457 pt wide with no indent against 456 pt available is
                    // flagged, since 457 is greater than 456.5.
                    var exceedsLeftMargin = leftIndent < -0.5f;
                    var exceedsRightMargin = leftIndent + tableWidth > availableWidth + 0.5f;
                    if (!exceedsLeftMargin && !exceedsRightMargin)
                    {
                        continue;
                    }

                    // Irregular cells, nesting, multiple columns or text wrapping make the issue
                    // Suspected and not fixable. Otherwise it is Definite and fixable.
                    var hasComplexLayout = !table.Uniform ||
                        nestedTables.Count > 1 ||
                        textColumns.Count > 1 ||
                        rows.WrapAroundText != 0;
                    var orientation = pageSetup.Orientation == Word.WdOrientation.wdOrientLandscape ? "横向" : "纵向";
                    var side = exceedsLeftMargin && exceedsRightMargin ? "左右两侧" : (exceedsLeftMargin ? "左侧" : "右侧");
                    issues.Add(new HealthIssue(
                        "table.page-width-overflow:" + tableRange.Start.ToString(),
                        "table.page-width-overflow",
                        HealthCategory.Table,
                        "表格超出边界",
                        "表格疑似超出" + side + "正文边界。当前为" + orientation + "分节，可用宽度约 " + PointsToCentimeters(availableWidth) + " cm，表格宽度约 " + PointsToCentimeters(tableWidth) + " cm。" +
                        (hasComplexLayout ? "该表格含合并、嵌套结构或复杂页面布局，仅提供定位，不自动调整。" : "可使用 Word 的“根据窗口调整表格”进行修复。"),
                        hasComplexLayout ? HealthRiskLevel.Suspected : HealthRiskLevel.Definite,
                        new DocumentLocation((int)tableRange.StoryType, tableRange.Start, Math.Max(tableRange.Start, tableRange.End - 1), "Table", tableNumber.ToString(), CreateSnippet(tableRange.Text)),
                        !hasComplexLayout,
                        false));
                }
                catch (COMException)
                {
                    // One warning is added per failing table. Scan later removes repeated warnings
                    // with Distinct.
                    warnings.Add("有一张复杂表格无法可靠计算页面边界，已跳过自动判断。");
                }
                finally
                {
                    ComRelease.Final(textColumn);
                    ComRelease.Final(nestedTables);
                    ComRelease.Final(textColumns);
                    ComRelease.Final(pageSetup);
                    ComRelease.Final(section);
                    ComRelease.Final(sections);
                    ComRelease.Final(rows);
                    ComRelease.Final(column);
                    ComRelease.Final(columns);
                    ComRelease.Final(tableRange);
                    ComRelease.Final(table);
                    completed++;
                    if (reportProgress != null)
                    {
                        reportProgress(completed, total);
                    }
                }
            }
        }

        private static void CaptureTableLayoutIssues(
            Word.Table table,
            Word.Range tableRange,
            Word.Rows rows,
            Word.PageSetup pageSetup,
            int tableNumber,
            bool hasNestedTables,
            ICollection<HealthIssue> issues,
            System.Action checkpoint,
            System.Func<bool> cancellationRequested)
        {
            // Irregular, nested or containing tables are skipped entirely: no header, row-split or
            // clipping checks are run on them.
            if (!table.Uniform || table.NestingLevel != 1 || hasNestedTables)
            {
                return;
            }

            Word.Row row = null;
            Word.InlineShapes inlineShapes = null;
            Word.TextColumns textColumns = null;
            try
            {
                var rowCount = rows.Count;
                if (rowCount == 0)
                {
                    return;
                }

                textColumns = pageSetup.TextColumns;
                var hasSingleTextColumn = textColumns.Count == 1;
                // A table is standalone when the section has a single text column and the rows do
                // not wrap text. This flag decides whether the header issue is fixable, and it is
                // passed to the row-split policy.
                var isStandaloneTable = hasSingleTextColumn && rows.WrapAroundText == 0;
                var bodyHeight = pageSetup.PageHeight - pageSetup.TopMargin - pageSetup.BottomMargin;
                int firstPage;
                int lastPage;
                // Table pages are physical page numbers taken at the table's first and last
                // characters.
                GetPhysicalPages(tableRange, out firstPage, out lastPage);
                var spansPages = TablePaginationPolicy.SpansPages(firstPage, lastPage);

                row = rows[1];
                inlineShapes = tableRange.InlineShapes;
                var hasHeadingFormat = row.HeadingFormat != 0;
                // A missing repeated header is reported only for a table of more than one row,
                // with no inline shapes, whose first row is not a heading row, and which spans
                // pages.
                if (rowCount > 1 &&
                    inlineShapes.Count == 0 &&
                    !hasHeadingFormat &&
                    spansPages &&
                    issues.Count < MaximumIssues)
                {
                    issues.Add(new HealthIssue(
                        "table.header-not-repeated:" + tableRange.Start.ToString(),
                        "table.header-not-repeated",
                        HealthCategory.Table,
                        "表头未重复",
                        "表格从第 " + firstPage.ToString() + " 页延续至第 " + lastPage.ToString() + " 页，第一行未设置重复标题行。请先确认第一行确实是表头，再执行修复。",
                        HealthRiskLevel.Suspected,
                        new DocumentLocation((int)tableRange.StoryType, tableRange.Start, Math.Max(tableRange.Start, tableRange.End - 1), "Table", tableNumber.ToString(), CreateSnippet(tableRange.Text)),
                        isStandaloneTable,
                        false));
                }

                for (int rowIndex = 1; rowIndex <= rowCount && issues.Count < MaximumIssues; rowIndex++)
                {
                    ThrowIfCancellationRequested(cancellationRequested);
                    Word.Row currentRow = null;
                    Word.Range rowRange = null;
                    try
                    {
                        currentRow = rows[rowIndex];
                        rowRange = currentRow.Range;
                        var currentRowFirstPage = firstPage;
                        var currentRowLastPage = lastPage;
                        // Row pages are measured only when the table spans pages. Otherwise each
                        // row inherits the table's pages, which skips the row-split check.
                        if (spansPages)
                        {
                            GetPhysicalPages(rowRange, out currentRowFirstPage, out currentRowLastPage);
                        }

                        if (spansPages && TablePaginationPolicy.SpansPages(currentRowFirstPage, currentRowLastPage))
                        {
                            var canPreventRowSplit = TablePaginationPolicy.CanPreventRowSplit(
                                currentRow.Height,
                                bodyHeight,
                                isStandaloneTable,
                                currentRow.AllowBreakAcrossPages != 0);
                            issues.Add(new HealthIssue(
                                "table.row-split:" + rowRange.Start.ToString(),
                                "table.row-split",
                                HealthCategory.Table,
                                "表格行跨页",
                                "第 " + tableNumber.ToString() + " 张表格的第 " + rowIndex.ToString() + " 行显示在第 " + currentRowFirstPage.ToString() + "～" + currentRowLastPage.ToString() + " 页。" +
                                (canPreventRowSplit ? "如需保持该行完整，可确认后禁止该行跨页；可能增加上一页留白。" : "该行可能超过一页、已禁止跨页或处于复杂布局，请人工检查。"),
                                HealthRiskLevel.Suspected,
                                RowLocation(rowRange, tableNumber, rowIndex),
                                canPreventRowSplit,
                                false));
                        }

                        // Only rows with an exact height rule are examined for clipping. The
                        // checkpoint is passed through so progress is reported from within each
                        // cell.
                        if (currentRow.HeightRule == Word.WdRowHeightRule.wdRowHeightExactly &&
                            HasFixedHeightClippingEvidence(currentRow, rowRange, checkpoint, cancellationRequested) &&
                            issues.Count < MaximumIssues)
                        {
                            issues.Add(new HealthIssue(
                                "table.fixed-height-clipping:" + rowRange.Start.ToString(),
                                "table.fixed-height-clipping",
                                HealthCategory.Table,
                                "固定行高可能截断",
                                "第 " + tableNumber.ToString() + " 张表格的第 " + rowIndex.ToString() + " 行使用固定行高，文字或嵌入式图片的估算高度超过可用高度。请定位核对，可使用“恢复自动行高”调整；此项不会自动修改行高。",
                                HealthRiskLevel.Suspected,
                                RowLocation(rowRange, tableNumber, rowIndex),
                                false,
                                false));
                        }
                    }
                    catch (COMException)
                    {
                    }
                    finally
                    {
                        ComRelease.Final(rowRange);
                        ComRelease.Final(currentRow);
                        // The checkpoint runs after every row, including rows that threw, so
                        // progress keeps moving during long tables.
                        if (checkpoint != null)
                        {
                            checkpoint();
                        }
                    }
                }
            }
            catch (COMException)
            {
            }
            finally
            {
                ComRelease.Final(textColumns);
                ComRelease.Final(inlineShapes);
                ComRelease.Final(row);
            }
        }

        private static DocumentLocation RowLocation(Word.Range range, int tableNumber, int rowNumber)
        {
            return new DocumentLocation((int)range.StoryType, range.Start, Math.Max(range.Start, range.End - 1), "TableRow", tableNumber.ToString() + " / 第 " + rowNumber.ToString() + " 行", CreateSnippet(range.Text));
        }

        private static void GetPhysicalPages(Word.Range range, out int firstPage, out int lastPage)
        {
            Word.Range pageRange = null;
            try
            {
                pageRange = range.Duplicate;
                // The range is collapsed at its start to read the first page. It is then moved to
                // two characters before its end, which lands before the end-of-row or end-of-cell
                // markers.
                pageRange.SetRange(range.Start, range.Start);
                firstPage = (int)pageRange.Information[Word.WdInformation.wdActiveEndPageNumber];
                // For a range of 500–620, the second reading is taken at 618. Max keeps very short
                // ranges from moving before their start.
                var lastCharacter = Math.Max(range.Start, range.End - 2);
                pageRange.SetRange(lastCharacter, lastCharacter);
                lastPage = (int)pageRange.Information[Word.WdInformation.wdActiveEndPageNumber];
            }
            finally
            {
                ComRelease.Final(pageRange);
            }
        }

        private static bool HasFixedHeightClippingEvidence(Word.Row row, Word.Range rowRange, System.Action checkpoint, System.Func<bool> cancellationRequested)
        {
            Word.Cells cells = null;

            try
            {
                cells = rowRange.Cells;
                for (var index = 1; index <= cells.Count; index++)
                {
                    ThrowIfCancellationRequested(cancellationRequested);
                    Word.Cell cell = null;
                    Word.Range cellRange = null;
                    Word.Font font = null;
                    Word.InlineShapes inlineShapes = null;
                    Word.InlineShape inlineShape = null;
                    try
                    {
                        cell = cells[index];
                        cellRange = cell.Range;
                        // The end is trimmed by one to drop the cell marker before the text and
                        // inline shapes are read.
                        cellRange.End = Math.Max(cellRange.Start, cellRange.End - 1);
                        // Negative paddings count as zero, so the padding can only add height to
                        // the estimate.
                        var verticalPadding = Math.Max(0f, cell.TopPadding) + Math.Max(0f, cell.BottomPadding);
                        inlineShapes = cellRange.InlineShapes;
                        for (var shapeIndex = 1; shapeIndex <= inlineShapes.Count; shapeIndex++)
                        {
                            ThrowIfCancellationRequested(cancellationRequested);
                            ComRelease.Final(inlineShape);
                            inlineShape = inlineShapes[shapeIndex];
                            // Any single inline shape, plus the vertical padding, that the policy
                            // finds taller than the row is enough evidence for the whole row.
                            if (TablePaginationPolicy.HasClippingEvidence(row.Height, inlineShape.Height + verticalPadding))
                            {
                                return true;
                            }
                        }

                        // Text height is estimated only for cells with text and no inline shapes,
                        // as the line count times the font size plus padding. Three lines at 12 pt
                        // with 4 pt of padding give 40 pt.
                        if (inlineShapes.Count == 0 && !string.IsNullOrWhiteSpace(TrimWordMarkers(cellRange.Text)))
                        {
                            font = cellRange.Font;
                            var fontSize = font.Size;
                            // Sizes outside 0–200 skip the text estimate, so a cell whose font
                            // size Word reports outside that range is not judged.
                            if (fontSize > 0f && fontSize <= 200f)
                            {
                                var lineCount = cellRange.ComputeStatistics(Word.WdStatistic.wdStatisticLines);
                                if (lineCount > 0 &&
                                    TablePaginationPolicy.HasClippingEvidence(row.Height, lineCount * fontSize + verticalPadding))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                    finally
                    {
                        ComRelease.Final(inlineShape);
                        ComRelease.Final(inlineShapes);
                        ComRelease.Final(font);
                        ComRelease.Final(cellRange);
                        ComRelease.Final(cell);
                        if (checkpoint != null)
                        {
                            checkpoint();
                        }
                    }
                }

                return false;
            }
            finally
            {
                ComRelease.Final(cells);
            }
        }

        private static void CaptureInlinePictureIssues(
            Word.Document document,
            int contentEnd,
            Word.InlineShapes inlineShapes,
            System.Collections.Generic.ICollection<HealthIssue> issues,
            ref int completed,
            int total,
            System.Action<int, int> reportProgress,
            System.Func<bool> cancellationRequested)
        {
            if (document == null || inlineShapes == null)
            {
                return;
            }

            var inlineShapeCount = inlineShapes.Count;
            for (int index = 1; index <= inlineShapeCount && issues.Count < MaximumIssues; index++)
            {
                ThrowIfCancellationRequested(cancellationRequested);
                Word.InlineShape inlineShape = null;
                Word.Range pictureRange = null;
                Word.Paragraphs pictureParagraphs = null;
                Word.Paragraph pictureParagraph = null;
                Word.Range pictureParagraphRange = null;
                Word.Range candidateRange = null;
                Word.Paragraphs candidateParagraphs = null;
                Word.Paragraph candidateParagraph = null;
                Word.Range captionParagraphRange = null;
                Word.ParagraphFormat paragraphFormat = null;
                try
                {
                    inlineShape = inlineShapes[index];
                    pictureRange = inlineShape.Range;
                    // Inline shapes outside the main story are skipped but still counted in the
                    // finally.
                    if (pictureRange.StoryType != Word.WdStoryType.wdMainTextStory)
                    {
                        continue;
                    }

                    // Only pictures and linked pictures get the size and scaling checks. Every
                    // inline shape, including non-pictures, goes on to the caption check.
                    if (IsPictureInlineShape(inlineShape.Type))
                    {
                        CaptureInlinePictureLayoutIssues(inlineShape, pictureRange, index, issues);
                        if (issues.Count >= MaximumIssues)
                        {
                            // When the cap is reached, the caption check is skipped. The finally
                            // still advances progress.
                            continue;
                        }
                    }

                    pictureParagraphs = pictureRange.Paragraphs;
                    if (pictureParagraphs.Count == 0)
                    {
                        continue;
                    }

                    pictureParagraph = pictureParagraphs[1];
                    pictureParagraphRange = pictureParagraph.Range;
                    // Captions are searched in at most 1024 characters after the picture's
                    // paragraph, clamped to contentEnd. A picture in the last paragraph gives an
                    // empty window and is skipped.
                    var candidateStart = Math.Min(contentEnd, pictureParagraphRange.End);
                    var candidateEnd = Math.Min(contentEnd, candidateStart + 1024);
                    if (candidateEnd <= candidateStart)
                    {
                        continue;
                    }

                    candidateRange = document.Range(candidateStart, candidateEnd);
                    candidateParagraphs = candidateRange.Paragraphs;
                    string captionText = null;
                    var paragraphLimit = Math.Min(3, candidateParagraphs.Count);
                    // Blank paragraphs are skipped, and at most three paragraphs are examined. The
                    // first non-blank paragraph decides: it is the caption if the policy accepts
                    // it, and otherwise the search stops.
                    for (var candidateIndex = 1; candidateIndex <= paragraphLimit; candidateIndex++)
                    {
                        // The previous paragraph's objects are released before reassignment. After
                        // the loop, captionParagraphRange holds the last one read, which the
                        // finally releases.
                        ComRelease.Final(captionParagraphRange);
                        ComRelease.Final(candidateParagraph);
                        captionParagraphRange = null;
                        candidateParagraph = candidateParagraphs[candidateIndex];
                        captionParagraphRange = candidateParagraph.Range;
                        var candidateText = TrimWordMarkers(captionParagraphRange.Text);
                        if (string.IsNullOrWhiteSpace(candidateText))
                        {
                            continue;
                        }

                        if (!PictureCaptionPolicy.IsSupportedCaption(candidateText))
                        {
                            break;
                        }

                        captionText = candidateText;
                        break;
                    }

                    if (captionText == null || captionParagraphRange == null)
                    {
                        continue;
                    }

                    var pictureStartPage = (int)pictureRange.Information[Word.WdInformation.wdActiveEndAdjustedPageNumber];
                    var captionPage = (int)captionParagraphRange.Information[Word.WdInformation.wdActiveEndAdjustedPageNumber];
                    // Page numbers of 0 or below, or the picture and caption on the same page,
                    // produce no issue.
                    if (pictureStartPage <= 0 || captionPage <= 0 || pictureStartPage == captionPage)
                    {
                        continue;
                    }

                    paragraphFormat = pictureParagraphRange.ParagraphFormat;
                    // If keep-with-next is already on, the page split has another cause. The issue
                    // then becomes Suspected and not fixable.
                    var keepWithNext = paragraphFormat.KeepWithNext != 0;
                    issues.Add(new HealthIssue(
                        "picture.caption-separated:" + pictureParagraphRange.Start.ToString() + ":" + index.ToString(),
                        "picture.caption-separated",
                        HealthCategory.Picture,
                        "图片与图注分离",
                        "第 " + pictureStartPage.ToString() + " 页的嵌入式图片与第 " + captionPage.ToString() + " 页的图注“" + CreateSnippet(captionText) + "”分离。" +
                        (keepWithNext ? "图片段落已启用“与下段同页”，该结构仅提供定位，请人工确认表格行或分页设置。" : "可为图片段落启用“与下段同页”进行修复。"),
                        keepWithNext ? HealthRiskLevel.Suspected : HealthRiskLevel.Definite,
                        new DocumentLocation((int)pictureParagraphRange.StoryType, pictureParagraphRange.Start, Math.Max(pictureParagraphRange.Start, pictureParagraphRange.End - 1), "PictureCaption", index.ToString(), CreateSnippet(captionText)),
                        !keepWithNext,
                        false));
                }
                catch (COMException)
                {
                }
                finally
                {
                    ComRelease.Final(paragraphFormat);
                    ComRelease.Final(captionParagraphRange);
                    ComRelease.Final(candidateParagraph);
                    ComRelease.Final(candidateParagraphs);
                    ComRelease.Final(candidateRange);
                    ComRelease.Final(pictureParagraphRange);
                    ComRelease.Final(pictureParagraph);
                    ComRelease.Final(pictureParagraphs);
                    ComRelease.Final(pictureRange);
                    ComRelease.Final(inlineShape);
                    completed++;
                    if (reportProgress != null)
                    {
                        reportProgress(completed, total);
                    }
                }
            }
        }

        private static void CaptureInlinePictureLayoutIssues(
            Word.InlineShape picture,
            Word.Range pictureRange,
            int pictureNumber,
            ICollection<HealthIssue> issues)
        {
            float availableWidth;
            float availableHeight;
            string areaDescription;
            // Returns early when no usable area can be measured, which also skips the scaling
            // check.
            if (!TryGetInlinePictureAvailableArea(pictureRange, out availableWidth, out availableHeight, out areaDescription))
            {
                return;
            }

            var pictureWidth = picture.Width;
            var pictureHeight = picture.Height;
            // The size check uses 0.5 pt of tolerance. The location keeps the picture's full
            // one-character span instead of trimming its end.
            if (issues.Count < MaximumIssues &&
                PictureLayoutPolicy.IsOverflow(pictureWidth, pictureHeight, availableWidth, availableHeight, 0.5f))
            {
                issues.Add(new HealthIssue(
                    "picture.inline-page-overflow:" + pictureRange.Start.ToString() + ":" + pictureNumber.ToString(),
                    "picture.inline-page-overflow",
                    HealthCategory.Picture,
                    "图片超出边界",
                    "第 " + pictureNumber.ToString() + " 张嵌入式图片尺寸约为 " + PointsToCentimeters(pictureWidth) + " × " + PointsToCentimeters(pictureHeight) + " cm，" + areaDescription + "可用范围约为 " + PointsToCentimeters(availableWidth) + " × " + PointsToCentimeters(availableHeight) + " cm。可按当前比例缩小至可用区域内。",
                    HealthRiskLevel.Definite,
                    new DocumentLocation((int)pictureRange.StoryType, pictureRange.Start, Math.Max(pictureRange.Start, pictureRange.End), "InlinePicture", pictureNumber.ToString(), "第 " + pictureNumber.ToString() + " 张嵌入式图片"),
                    true,
                    false));
            }

            if (issues.Count >= MaximumIssues)
            {
                return;
            }

            // ScaleWidth and ScaleHeight are percentages. For example, 100 and 120 are passed to
            // the policy with a threshold argument of 2, and the policy decides whether they
            // differ enough.
            var scaleWidth = picture.ScaleWidth;
            var scaleHeight = picture.ScaleHeight;
            if (!PictureLayoutPolicy.HasAnisotropicScaling(scaleWidth, scaleHeight, 2f))
            {
                return;
            }

            issues.Add(new HealthIssue(
                "picture.aspect-ratio-suspected:" + pictureRange.Start.ToString() + ":" + pictureNumber.ToString(),
                "picture.aspect-ratio-suspected",
                HealthCategory.Picture,
                "图片可能变形",
                "第 " + pictureNumber.ToString() + " 张嵌入式图片的横向缩放约为 " + scaleWidth.ToString("0.#") + "%、纵向缩放约为 " + scaleHeight.ToString("0.#") + "%；两者差异较大。该变化可能是有意设计，仅定位供人工确认。",
                HealthRiskLevel.Suspected,
                new DocumentLocation((int)pictureRange.StoryType, pictureRange.Start, Math.Max(pictureRange.Start, pictureRange.End), "InlinePicture", pictureNumber.ToString(), "第 " + pictureNumber.ToString() + " 张嵌入式图片"),
                false,
                false));
        }

        private static void CaptureFloatingPictureLayoutIssue(
            Word.Shape picture,
            Word.Range anchor,
            int pictureNumber,
            ICollection<HealthIssue> issues)
        {
            // Metrics come from the anchor's first section. Without them, neither the size nor the
            // position can be judged.
            PageMetrics metrics;
            if (!TryGetPageMetrics(anchor, out metrics))
            {
                return;
            }

            var width = picture.Width;
            var height = picture.Height;
            // The size is compared with the column width and the body height, whatever the
            // position frame.
            var overflow = PictureLayoutPolicy.IsOverflow(
                width,
                height,
                metrics.ColumnWidth,
                metrics.BodyHeight,
                0.5f);
            var left = picture.Left;
            // Page-relative positions are checked against the margin lines, while margin- and
            // column-relative positions are checked from 0 to the body or column width. Other
            // horizontal frames add no position test.
            switch (picture.RelativeHorizontalPosition)
            {
                case Word.WdRelativeHorizontalPosition.wdRelativeHorizontalPositionPage:
                    overflow |= PictureLayoutPolicy.IsAxisOutside(left, width, metrics.LeftMargin, metrics.PageWidth - metrics.RightMargin, 0.5f);
                    break;
                case Word.WdRelativeHorizontalPosition.wdRelativeHorizontalPositionMargin:
                    overflow |= PictureLayoutPolicy.IsAxisOutside(left, width, 0, metrics.BodyWidth, 0.5f);
                    break;
                case Word.WdRelativeHorizontalPosition.wdRelativeHorizontalPositionColumn:
                    overflow |= PictureLayoutPolicy.IsAxisOutside(left, width, 0, metrics.ColumnWidth, 0.5f);
                    break;
            }

            var top = picture.Top;
            // Only margin- and page-relative vertical positions are checked. Other vertical frames
            // rely on the size test alone.
            switch (picture.RelativeVerticalPosition)
            {
                case Word.WdRelativeVerticalPosition.wdRelativeVerticalPositionMargin:
                    overflow |= PictureLayoutPolicy.IsAxisOutside(top, height, 0, metrics.BodyHeight, 0.5f);
                    break;
                case Word.WdRelativeVerticalPosition.wdRelativeVerticalPositionPage:
                    overflow |= PictureLayoutPolicy.IsAxisOutside(top, height, metrics.TopMargin, metrics.PageHeight - metrics.BottomMargin, 0.5f);
                    break;
            }

            if (!overflow)
            {
                return;
            }

            // Pictures without a name fall back to their 1-based number among floating pictures,
            // which is used in the id and the text.
            var pictureName = string.IsNullOrWhiteSpace(picture.Name) ? pictureNumber.ToString() : picture.Name;
            issues.Add(new HealthIssue(
                "picture.floating-page-overflow:" + anchor.Start.ToString() + ":" + pictureName,
                "picture.floating-page-overflow",
                HealthCategory.Picture,
                "浮动图片可能越界",
                "浮动图片“" + pictureName + "”的尺寸或位置可能超出当前分节正文边界。浮动图片可能使用对齐、环绕或特殊锚点，本期仅定位，不自动改变其位置和环绕方式。",
                HealthRiskLevel.Suspected,
                new DocumentLocation((int)anchor.StoryType, anchor.Start, Math.Max(anchor.Start, anchor.End), "FloatingPicture", pictureName, "浮动图片 " + pictureName),
                false,
                false));
        }

        internal static bool TryGetInlinePictureAvailableArea(Word.Range range, out float availableWidth, out float availableHeight, out string areaDescription)
        {
            availableWidth = 0;
            availableHeight = 0;
            areaDescription = string.Empty;
            PageMetrics metrics;
            if (range == null || !TryGetPageMetrics(range, out metrics))
            {
                return false;
            }

            Word.Cells cells = null;
            Word.Cell cell = null;
            Word.ParagraphFormat paragraphFormat = null;
            try
            {
                // Inside a table, the available width is the first cell's width minus its left and
                // right padding. Outside a table, it is the section's column width.
                if (range.Information[Word.WdInformation.wdWithInTable])
                {
                    cells = range.Cells;
                    if (cells.Count == 0)
                    {
                        return false;
                    }

                    cell = cells[1];
                    availableWidth = cell.Width - cell.LeftPadding - cell.RightPadding;
                    areaDescription = "所在表格单元格的";
                }
                else
                {
                    availableWidth = metrics.ColumnWidth;
                    areaDescription = metrics.ColumnCount > 1 ? "当前分栏的" : "当前分节正文的";
                }

                paragraphFormat = range.ParagraphFormat;
                // Only positive indents reduce the width. A column of 456 pt with a left indent of
                // 36 and a right indent of -10 leaves 420 pt.
                availableWidth -= Math.Max(0, paragraphFormat.LeftIndent) + Math.Max(0, paragraphFormat.RightIndent);
                availableHeight = metrics.BodyHeight;
                // The height is the section's body height even inside a table cell. Either
                // dimension at 1 pt or below counts as no usable area.
                return availableWidth > 1f && availableHeight > 1f;
            }
            catch (COMException)
            {
                return false;
            }
            finally
            {
                ComRelease.Final(paragraphFormat);
                ComRelease.Final(cell);
                ComRelease.Final(cells);
            }
        }

        private static bool TryGetPageMetrics(Word.Range range, out PageMetrics metrics)
        {
            metrics = null;
            Word.Sections sections = null;
            Word.Section section = null;
            Word.PageSetup pageSetup = null;
            Word.TextColumns textColumns = null;
            Word.TextColumn textColumn = null;
            try
            {
                sections = range.Sections;
                if (sections.Count == 0)
                {
                    return false;
                }

                section = sections[1];
                pageSetup = section.PageSetup;
                textColumns = pageSetup.TextColumns;
                // For example, a page of 612 × 792 pt with 72 pt margins and no gutter gives a
                // body of 468 × 648 pt. A single-column section uses the body width as its column
                // width.
                var bodyWidth = pageSetup.PageWidth - pageSetup.LeftMargin - pageSetup.RightMargin - pageSetup.Gutter;
                var columnWidth = bodyWidth;
                var columnCount = textColumns.Count;
                if (columnCount > 1)
                {
                    textColumn = textColumns[1];
                    columnWidth = textColumn.Width;
                }
                var bodyHeight = pageSetup.PageHeight - pageSetup.TopMargin - pageSetup.BottomMargin;
                // Degenerate page setups of 1 pt or less are rejected, so callers never divide or
                // compare against such values.
                if (bodyWidth <= 1f || columnWidth <= 1f || bodyHeight <= 1f)
                {
                    return false;
                }

                metrics = new PageMetrics
                {
                    PageWidth = pageSetup.PageWidth,
                    PageHeight = pageSetup.PageHeight,
                    LeftMargin = pageSetup.LeftMargin,
                    RightMargin = pageSetup.RightMargin,
                    TopMargin = pageSetup.TopMargin,
                    BottomMargin = pageSetup.BottomMargin,
                    BodyWidth = bodyWidth,
                    BodyHeight = bodyHeight,
                    ColumnWidth = columnWidth,
                    ColumnCount = columnCount
                };
                return true;
            }
            catch (COMException)
            {
                return false;
            }
            finally
            {
                ComRelease.Final(textColumn);
                ComRelease.Final(textColumns);
                ComRelease.Final(pageSetup);
                ComRelease.Final(section);
                ComRelease.Final(sections);
            }
        }

        private static bool IsPictureInlineShape(Word.WdInlineShapeType type)
        {
            // Embedded and linked pictures count; other inline shape types do not.
            return type == Word.WdInlineShapeType.wdInlineShapePicture || type == Word.WdInlineShapeType.wdInlineShapeLinkedPicture;
        }

        private static bool ContainsManualPageOrSectionBreak(string text)
        {
            var value = text ?? string.Empty;
            // A paragraph counts as having a manual break if its text contains either of the two
            // control characters tested here.
            return value.IndexOf('\f') >= 0 || value.IndexOf('\u000e') >= 0;
        }

        private static bool HasPageBreakBefore(Word.Range range)
        {
            Word.ParagraphFormat paragraphFormat = null;
            try
            {
                paragraphFormat = range.ParagraphFormat;
                // Word reports this flag as a nonzero value when it is set, so the test is != 0
                // rather than a comparison with 1.
                return paragraphFormat.PageBreakBefore != 0;
            }
            finally
            {
                ComRelease.Final(paragraphFormat);
            }
        }

        private static bool IsPictureShape(Microsoft.Office.Core.MsoShapeType type)
        {
            return type == Microsoft.Office.Core.MsoShapeType.msoPicture ||
                type == Microsoft.Office.Core.MsoShapeType.msoLinkedPicture;
        }

        private static string PointsToCentimeters(float points)
        {
            // Converts points to centimetres, with 72 pt per inch and 2.54 cm per inch. For
            // example, 456 pt becomes "16.1". The format uses the current culture's decimal
            // separator.
            return (points * 2.54f / 72f).ToString("0.0");
        }

        private static string TrimWordMarkers(string text)
        {
            // Only trailing paragraph, line-feed and cell-end marks are removed. The same
            // characters inside the text are kept.
            return (text ?? string.Empty).TrimEnd('\r', '\n', '\a');
        }

        private static string GetRevisionType(Word.WdRevisionType type)
        {
            // All property revision kinds share one label. Any type not listed falls through to
            // the generic label.
            switch (type)
            {
                case Word.WdRevisionType.wdRevisionInsert:
                    return "插入";
                case Word.WdRevisionType.wdRevisionDelete:
                    return "删除";
                case Word.WdRevisionType.wdRevisionProperty:
                case Word.WdRevisionType.wdRevisionParagraphProperty:
                case Word.WdRevisionType.wdRevisionTableProperty:
                case Word.WdRevisionType.wdRevisionSectionProperty:
                    return "格式";
                default:
                    return "文档";
            }
        }

        private static string CreateSnippet(string text)
        {
            // Markers are turned into spaces and the result is trimmed. A 50-character result
            // keeps its first 40 characters followed by an ellipsis.
            var value = (text ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Replace('\a', ' ').Trim();
            return value.Length <= 40 ? value : value.Substring(0, 40) + "…";
        }

        /// <summary>
        /// The nine built-in heading levels, looked up by built-in identifier so the lookup works
        /// whatever the localized style names are.
        /// </summary>
        private static readonly Word.WdBuiltinStyle[] HeadingStyles =
        {
            Word.WdBuiltinStyle.wdStyleHeading1, Word.WdBuiltinStyle.wdStyleHeading2, Word.WdBuiltinStyle.wdStyleHeading3,
            Word.WdBuiltinStyle.wdStyleHeading4, Word.WdBuiltinStyle.wdStyleHeading5, Word.WdBuiltinStyle.wdStyleHeading6,
            Word.WdBuiltinStyle.wdStyleHeading7, Word.WdBuiltinStyle.wdStyleHeading8, Word.WdBuiltinStyle.wdStyleHeading9
        };

        /// <summary>
        /// A floating shape read once per scan with its anchor and, for a text box, its text range
        /// and paragraphs; Release frees them all.
        /// </summary>
        private sealed class ScannedShape
        {
            /// <summary>
            /// Number is the shape's 1-based position within its own list, either the pictures or
            /// the text boxes. Reading Name can throw a COMException, which the Scan loop catches.
            /// </summary>
            internal ScannedShape(Word.Shape shape, Word.Range anchor, Word.Range textRange, Word.Paragraphs paragraphs, int number)
            {
                Shape = shape;
                Anchor = anchor;
                TextRange = textRange;
                Paragraphs = paragraphs;
                Number = number;
                // Text box issues record this name, and locate and repair find the text box by it.
                Name = shape.Name ?? string.Empty;
            }

            internal Word.Shape Shape { get; }
            internal Word.Range Anchor { get; }
            internal Word.Range TextRange { get; }
            internal Word.Paragraphs Paragraphs { get; }
            internal int Number { get; }
            internal string Name { get; }

            internal void Release()
            {
                // Paragraphs and the text range are released before the anchor and the shape they
                // came from.
                ComRelease.Final(Paragraphs);
                ComRelease.Final(TextRange);
                ComRelease.Final(Anchor);
                ComRelease.Final(Shape);
            }
        }

        /// <summary>
        /// Holds page measurements in points for one section. BodyWidth excludes the gutter, and
        /// ColumnWidth is the first text column's width, or BodyWidth when there is only one
        /// column.
        /// </summary>
        private sealed class PageMetrics
        {
            internal float PageWidth { get; set; }
            internal float PageHeight { get; set; }
            internal float LeftMargin { get; set; }
            internal float RightMargin { get; set; }
            internal float TopMargin { get; set; }
            internal float BottomMargin { get; set; }
            internal float BodyWidth { get; set; }
            internal float BodyHeight { get; set; }
            internal float ColumnWidth { get; set; }
            internal int ColumnCount { get; set; }
        }

        private sealed class HeadingParagraphCandidate
        {
            /// <summary>
            /// ParagraphIndex is 1-based in the main scope's Paragraphs, the same collection the
            /// heading check later indexes. A null style name becomes empty.
            /// </summary>
            internal HeadingParagraphCandidate(int paragraphIndex, string styleName)
            {
                ParagraphIndex = paragraphIndex;
                StyleName = styleName ?? string.Empty;
            }

            internal int ParagraphIndex { get; }
            internal string StyleName { get; }
        }

        private sealed class StyleFontBaseline
        {
            /// <summary>
            /// Holds the east-Asian and ASCII font names of a style's own font, cached under the
            /// style's localized name so each style is read once per scan.
            /// </summary>
            internal StyleFontBaseline(string nameFarEast, string nameAscii)
            {
                NameFarEast = nameFarEast;
                NameAscii = nameAscii;
            }

            internal string NameFarEast { get; }
            internal string NameAscii { get; }
        }
    }
}
