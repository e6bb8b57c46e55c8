using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using PrideDor.WordAddIn.Core.SmartInsert;

namespace PrideDor.WordAddIn.Services
{
    internal sealed partial class StructuredContentImportService
    {
        /// <summary>
        /// Builds a plan by walking every paragraph of an open Word document. Each paragraph whose
        /// outline level is 1 to 9 becomes a heading item carrying its 1-based paragraph index and
        /// its text without trailing marks; other paragraphs only count toward the paragraph total.
        /// This path reads no emphasis, so the plan's emphasis list is empty.
        /// </summary>
        internal StructuredContentPlan ReadPlan(Microsoft.Office.Interop.Word.Document sourceDocument)
        {
            if (sourceDocument == null)
            {
                throw new ArgumentNullException(nameof(sourceDocument));
            }

            // The minimum and maximum start at opposite extremes, 9 and 1, so the first detected
            // heading narrows both; for example headings at levels 3 and 5 leave a minimum of 3
            // and a maximum of 5.
            var headings = new List<StructuredContentItem>();
            Microsoft.Office.Interop.Word.Paragraphs paragraphs = null;
            Microsoft.Office.Interop.Word.Paragraph paragraph = null;
            Microsoft.Office.Interop.Word.Range paragraphRange = null;
            var minimumHeadingLevel = 9;
            var maximumHeadingLevel = 1;
            var headingLevelDetected = false;
            var paragraphCount = 0;

            try
            {
                paragraphs = sourceDocument.Paragraphs;
                var count = paragraphs.Count;
                paragraphCount = count;
                // Word collections are 1-based, and index doubles as the SourceIndex that Insert
                // later uses to find the same paragraph among the pasted ones.
                for (var index = 1; index <= count; index++)
                {
                    try
                    {
                        paragraph = paragraphs[index];
                        paragraphRange = paragraph.Range;
                        var text = TrimParagraphMarks(paragraphRange.Text);
                        // Only the final paragraph is discounted when it is empty, which matches
                        // the OpenXML path dropping a trailing empty body paragraph; empty
                        // paragraphs elsewhere still count. A document holding one empty paragraph
                        // ends at zero and is rejected below.
                        if (index == count && string.IsNullOrEmpty(text))
                        {
                            paragraphCount--;
                        }

                        // Word reports body text as wdOutlineLevelBodyText, whose value 10 falls
                        // outside 1–9 and so yields no heading level.
                        var outlineLevel = (int)paragraph.OutlineLevel;
                        var headingLevel = outlineLevel >= 1 && outlineLevel <= 9
                            ? outlineLevel
                            : (int?)null;
                        if (headingLevel.HasValue)
                        {
                            headingLevelDetected = true;
                            minimumHeadingLevel = Math.Min(minimumHeadingLevel, headingLevel.Value);
                            maximumHeadingLevel = Math.Max(maximumHeadingLevel, headingLevel.Value);
                        }

                        if (!headingLevel.HasValue)
                        {
                            continue;
                        }

                        headings.Add(new StructuredContentItem
                        {
                            SourceIndex = index,
                            Text = text,
                            HeadingLevel = headingLevel
                        });
                    }
                    finally
                    {
                        // Released and nulled on every pass so the outer finally, which releases
                        // the same variables, only sees objects left behind by an exception.
                        ComRelease.Final(paragraphRange);
                        paragraphRange = null;
                        ComRelease.Final(paragraph);
                        paragraph = null;
                    }
                }
            }
            finally
            {
                ComRelease.Final(paragraphRange);
                ComRelease.Final(paragraph);
                ComRelease.Final(paragraphs);
            }

            // Zero remaining paragraphs means nothing to insert; the check comes after the COM
            // objects are released.
            if (paragraphCount == 0)
            {
                throw new InvalidOperationException("来源文件没有可插入的正文内容。 ");
            }

            // Without any heading the range becomes 1..1 instead of keeping the starting values
            // 9..1, so the reported minimum never exceeds the maximum.
            if (!headingLevelDetected)
            {
                minimumHeadingLevel = 1;
                maximumHeadingLevel = 1;
            }

            // Depths depend only on the order and levels of the collected headings; see
            // AssignRelativeDepths.
            AssignRelativeDepths(headings);
            return new StructuredContentPlan(
                headings.AsReadOnly(),
                new List<StructuredContentEmphasis>().AsReadOnly(),
                paragraphCount,
                minimumHeadingLevel,
                maximumHeadingLevel);
        }

        /// <summary>
        /// Builds the same kind of plan without Word by reading the .docx as a ZIP package. A
        /// paragraph's heading level comes from its own outline level or, failing that, from its
        /// paragraph style chain in styles.xml. Non-heading paragraphs whose text runs are all
        /// directly bold or all directly italic become emphasis items. I/O and XML errors from
        /// opening or parsing pass through unchanged.
        /// </summary>
        internal StructuredContentPlan ReadPlan(string sourcePath)
        {
            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                throw new ArgumentException("来源文件路径不能为空。", nameof(sourcePath));
            }

            XNamespace word = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
            // Sharing ReadWrite and Delete lets the file be read while another process, such as
            // Word, holds it open for writing.
            using (var stream = new FileStream(
                sourcePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false))
            {
                var documentEntry = archive.GetEntry("word/document.xml");
                if (documentEntry == null)
                {
                    throw new InvalidOperationException("来源文件缺少 Word 正文内容。 ");
                }

                var paragraphStyles = ReadOpenXmlParagraphStyles(archive, word);
                XDocument document;
                using (var documentStream = documentEntry.Open())
                {
                    document = XDocument.Load(documentStream, LoadOptions.None);
                }

                var body = document.Root?.Element(word + "body");
                if (body == null)
                {
                    throw new InvalidOperationException("来源文件没有可插入的正文内容。 ");
                }

                var headings = new List<StructuredContentItem>();
                var emphasisItems = new List<StructuredContentEmphasis>();
                // Caches the resolved level per style id, including null for non-heading styles,
                // so each style chain is walked at most once per read.
                var headingLevelCache = new Dictionary<string, int?>(StringComparer.Ordinal);
                var paragraphCount = 0;
                var minimumHeadingLevel = 9;
                var maximumHeadingLevel = 1;
                // Paragraphs inside text boxes (txbxContent) are excluded; paragraphs inside
                // tables are included, so the ordinals count table-cell paragraphs as well.
                var paragraphElements = body.Descendants(word + "p")
                    .Where(item => !item.Ancestors(word + "txbxContent").Any())
                    .ToList();
                // A trailing empty paragraph directly in the body is dropped, mirroring the COM
                // path; an empty last paragraph inside a table cell is kept because its parent is
                // not the body.
                if (paragraphElements.Count > 0 &&
                    ReferenceEquals(paragraphElements[paragraphElements.Count - 1].Parent, body) &&
                    IsEmptyOpenXmlParagraph(paragraphElements[paragraphElements.Count - 1], word))
                {
                    paragraphElements.RemoveAt(paragraphElements.Count - 1);
                }

                foreach (var paragraphElement in paragraphElements)
                {
                    // Incremented before any check so SourceIndex is the 1-based ordinal among
                    // counted paragraphs, the numbering the COM path also uses.
                    paragraphCount++;
                    var properties = paragraphElement.Element(word + "pPr");
                    // A direct outlineLvl takes precedence over the style. A direct value of 9 or
                    // more reads as 0, which still has a value, so the style is not consulted and
                    // the paragraph stays body text.
                    var outlineLevel = ReadOpenXmlOutlineLevel(properties?.Element(word + "outlineLvl"), word);
                    if (!outlineLevel.HasValue)
                    {
                        var styleId = (string)properties?.Element(word + "pStyle")?.Attribute(word + "val");
                        if (!string.IsNullOrWhiteSpace(styleId))
                        {
                            if (!headingLevelCache.TryGetValue(styleId, out outlineLevel))
                            {
                                // A fresh visited set for each style id lets the basedOn walk stop
                                // on cycles without affecting other lookups.
                                outlineLevel = ResolveOpenXmlOutlineLevel(
                                    styleId,
                                    paragraphStyles,
                                    new HashSet<string>(StringComparer.Ordinal));
                                headingLevelCache[styleId] = outlineLevel;
                            }
                        }
                    }

                    // Both a null level and level 0 (body text) fail the 1–9 test and make the
                    // paragraph a non-heading.
                    var headingLevel = outlineLevel.HasValue && outlineLevel.Value >= 1 && outlineLevel.Value <= 9
                        ? outlineLevel
                        : null;
                    if (!headingLevel.HasValue)
                    {
                        // Both checks see only direct run formatting, so bold that comes from a
                        // style does not count. Example: two text runs carrying <w:b/> and <w:b
                        // w:val="1"/> make the paragraph bold; if either run lacks <w:b>, it is
                        // not.
                        var bold = HasUniformDirectRunProperty(paragraphElement, word, "b");
                        var italic = HasUniformDirectRunProperty(paragraphElement, word, "i");
                        var emphasisText = string.Concat(paragraphElement.Descendants(word + "t").Select(item => item.Value));
                        // Whitespace-only paragraphs are not recorded even when formatted;
                        // FindParagraphRange rejects text that normalises to nothing.
                        if ((bold || italic) && !string.IsNullOrWhiteSpace(emphasisText))
                        {
                            emphasisItems.Add(new StructuredContentEmphasis
                            {
                                SourceIndex = paragraphCount,
                                Text = emphasisText,
                                Bold = bold,
                                Italic = italic
                            });
                        }

                        // Non-headings stop here, so only headings widen the level range and enter
                        // the heading list.
                        continue;
                    }

                    minimumHeadingLevel = Math.Min(minimumHeadingLevel, headingLevel.Value);
                    maximumHeadingLevel = Math.Max(maximumHeadingLevel, headingLevel.Value);
                    headings.Add(new StructuredContentItem
                    {
                        SourceIndex = paragraphCount,
                        Text = string.Concat(paragraphElement.Descendants(word + "t").Select(item => item.Value)),
                        HeadingLevel = headingLevel
                    });
                }

                if (paragraphCount == 0)
                {
                    throw new InvalidOperationException("来源文件没有可插入的正文内容。 ");
                }

                // Same fallback as the COM path: with no heading the level range is 1..1.
                if (headings.Count == 0)
                {
                    minimumHeadingLevel = 1;
                    maximumHeadingLevel = 1;
                }

                AssignRelativeDepths(headings);
                return new StructuredContentPlan(
                    headings.AsReadOnly(),
                    emphasisItems.AsReadOnly(),
                    paragraphCount,
                    minimumHeadingLevel,
                    maximumHeadingLevel);
            }
        }

        /// <summary>
        /// A paragraph counts as empty only when it has no non-empty text and none of the listed
        /// content: tabs, breaks, drawings, embedded objects, VML pictures, field characters or
        /// field instructions. A paragraph holding just a picture or a field is therefore kept.
        /// </summary>
        private static bool IsEmptyOpenXmlParagraph(XElement paragraph, XNamespace word)
        {
            return !paragraph.Descendants(word + "t").Any(item => !string.IsNullOrEmpty(item.Value)) &&
                   !paragraph.Descendants(word + "tab").Any() &&
                   !paragraph.Descendants(word + "br").Any() &&
                   !paragraph.Descendants(word + "drawing").Any() &&
                   !paragraph.Descendants(word + "object").Any() &&
                   !paragraph.Descendants(word + "pict").Any() &&
                   !paragraph.Descendants(word + "fldChar").Any() &&
                   !paragraph.Descendants(word + "instrText").Any();
        }

        /// <summary>
        /// True only when the paragraph has at least one text-bearing run and every such run
        /// switches the property on in its own rPr. Runs that hold only a drawing or a field code
        /// are not considered, so a picture run between bold text runs does not break uniformity.
        /// </summary>
        private static bool HasUniformDirectRunProperty(XElement paragraph, XNamespace word, string propertyName)
        {
            // The paragraph mark's own properties (pPr/rPr) format only the mark, not the text, so
            // only the text runs are read.
            var textRuns = paragraph.Descendants(word + "r")
                .Where(run => run.Descendants(word + "t").Any() ||
                              run.Elements(word + "tab").Any() ||
                              run.Elements(word + "br").Any())
                .ToList();
            // The Count check matters because All returns true for an empty list, which would mark
            // a paragraph without text runs as emphasised.
            return textRuns.Count > 0 && textRuns.All(run =>
                ReadOpenXmlOnOff(run.Element(word + "rPr")?.Element(word + propertyName), word) == true);
        }

        /// <summary>
        /// Reads an OpenXML on/off property: null when the element is absent, on when it has no or
        /// a blank w:val, and otherwise on for any value except 0, false, off and no, compared
        /// case-insensitively. Example: &lt;w:i w:val="Off"/&gt; gives false, &lt;w:i
        /// w:val="on"/&gt; gives true.
        /// </summary>
        private static bool? ReadOpenXmlOnOff(XElement property, XNamespace word)
        {
            if (property == null)
            {
                return null;
            }

            var value = (string)property.Attribute(word + "val");
            if (string.IsNullOrWhiteSpace(value))
            {
                return true;
            }

            return !string.Equals(value, "0", StringComparison.OrdinalIgnoreCase) &&
                   !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase) &&
                   !string.Equals(value, "off", StringComparison.OrdinalIgnoreCase) &&
                   !string.Equals(value, "no", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Finds the heading level the insertion point belongs to: the level of the heading
        /// paragraph that contains the position past its start, otherwise the level of the nearest
        /// heading before the position, otherwise null.
        /// </summary>
        internal int? FindSurroundingHeadingLevel(Microsoft.Office.Interop.Word.Document targetDocument, int insertionPosition)
        {
            if (targetDocument == null)
            {
                throw new ArgumentNullException(nameof(targetDocument));
            }

            Microsoft.Office.Interop.Word.Range insertionMarker = null;
            Microsoft.Office.Interop.Word.Range previousHeading = null;
            Microsoft.Office.Interop.Word.Paragraphs markerParagraphs = null;
            Microsoft.Office.Interop.Word.Paragraph paragraph = null;
            try
            {
                var documentRange = targetDocument.Content;
                try
                {
                    // Clamped to [Start, End-1] so the marker never sits on or past the final
                    // paragraph mark; with Content spanning 0..120, a position of 500 becomes 119,
                    // and an empty document (0..1) gives 0.
                    var lastIndex = Math.Max(documentRange.Start, documentRange.End - 1);
                    insertionPosition = Math.Max(documentRange.Start, Math.Min(insertionPosition, lastIndex));
                }
                finally
                {
                    ComRelease.Final(documentRange);
                }

                // Range and GoTo take their arguments as object by reference, so the positions are
                // boxed first.
                object markerStart = insertionPosition;
                object markerEnd = insertionPosition;
                insertionMarker = targetDocument.Range(ref markerStart, ref markerEnd);
                markerParagraphs = insertionMarker.Paragraphs;
                if (markerParagraphs.Count > 0)
                {
                    paragraph = markerParagraphs[1];
                    Microsoft.Office.Interop.Word.Range paragraphRange = null;
                    try
                    {
                        paragraphRange = paragraph.Range;
                        // A marker exactly at a heading's first position is treated as lying
                        // before that heading, so the search falls through to the previous heading
                        // instead of returning this one's level.
                        var insertionMarkerIsAfterParagraphStart = paragraphRange.Start < insertionPosition;
                        var markerOutlineLevel = (int)paragraph.OutlineLevel;
                        if (insertionMarkerIsAfterParagraphStart &&
                            markerOutlineLevel >= 1 &&
                            markerOutlineLevel <= 9)
                        {
                            return markerOutlineLevel;
                        }
                    }
                    finally
                    {
                        ComRelease.Final(paragraphRange);
                        ComRelease.Final(paragraph);
                        paragraph = null;
                    }
                }

                // GoTo with wdGoToHeading, wdGoToPrevious and a count of 1 moves to the preceding
                // heading. The result is only accepted when it starts before the position; null or
                // a later start means no heading precedes it.
                object goTo = Microsoft.Office.Interop.Word.WdGoToItem.wdGoToHeading;
                object direction = Microsoft.Office.Interop.Word.WdGoToDirection.wdGoToPrevious;
                object count = 1;
                object missing = Type.Missing;
                try
                {
                    previousHeading = insertionMarker.GoTo(ref goTo, ref direction, ref count, ref missing);
                    if (previousHeading == null || previousHeading.Start >= insertionPosition)
                    {
                        return null;
                    }

                    Microsoft.Office.Interop.Word.Paragraphs headingParagraphs = null;
                    try
                    {
                        headingParagraphs = previousHeading.Paragraphs;
                        if (headingParagraphs.Count == 0)
                        {
                            return null;
                        }

                        paragraph = headingParagraphs[1];
                        var outlineLevel = (int)paragraph.OutlineLevel;
                        // The level is read from the first paragraph of the found range, and
                        // anything outside 1–9 gives null.
                        return outlineLevel >= 1 && outlineLevel <= 9 ? outlineLevel : (int?)null;
                    }
                    finally
                    {
                        ComRelease.Final(paragraph);
                        paragraph = null;
                        ComRelease.Final(headingParagraphs);
                    }
                }
                catch (COMException)
                {
                    // Only failures of the GoTo lookup become null; COM errors earlier in the
                    // method propagate to the caller.
                    return null;
                }
            }
            finally
            {
                ComRelease.Final(paragraph);
                ComRelease.Final(markerParagraphs);
                ComRelease.Final(previousHeading);
                ComRelease.Final(insertionMarker);
            }
        }

        /// <summary>
        /// Inserts the content of the file at sourcePath at insertionPosition in targetDocument,
        /// then restyles it to match the target and re-applies the plan's headings and emphasis.
        /// Headings are placed by their relative depth under targetRootHeadingLevel, and an
        /// optional title heading goes in first. Argument checks throw directly. A cancellation
        /// exception passes through unchanged. Any other failure becomes
        /// StructuredContentImportException if the target had already been edited, or
        /// InvalidOperationException otherwise, with a message naming the step that failed.
        /// </summary>
        internal StructuredContentImportResult Insert(
            Microsoft.Office.Interop.Word.Application application,
            string sourcePath,
            Microsoft.Office.Interop.Word.Document targetDocument,
            int insertionPosition,
            StructuredContentPlan plan,
            int targetRootHeadingLevel,
            Action<int, int> reportProgress = null,
            Func<bool> isCancellationRequested = null,
            Action<string> reportStage = null,
            string generatedHeadingTitle = null)
        {
            if (application == null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                throw new ArgumentException("来源文件路径不能为空。", nameof(sourcePath));
            }

            // Existence is checked before the target is touched; a file that disappears later
            // fails at the copy step instead and is reported with that stage.
            if (!File.Exists(sourcePath))
            {
                throw new FileNotFoundException("来源文件已经不存在，无法批量插入。", sourcePath);
            }

            if (targetDocument == null)
            {
                throw new ArgumentNullException(nameof(targetDocument));
            }

            if (plan == null)
            {
                throw new ArgumentNullException(nameof(plan));
            }

            // The mapped value is not kept. Anything this call throws happens before the try
            // block, so it reaches the caller unwrapped while the document is still unchanged.
            HeadingLevelMapper.MapRelativeDepth(
                plan.MaximumRelativeDepth,
                targetRootHeadingLevel);
            reportStage?.Invoke("正在读取当前文档样式");
            // Taken before any edit so RemoveNewForeignStyles can tell which styles the paste
            // added.
            var preInsertionStyleNames = ReadStyleNames(targetDocument);
            // Samples come from the target before the paste, so pasted tables and pictures never
            // serve as their own samples. This call is also outside the try, so a COM failure here
            // is not wrapped.
            var targetFormatting = CaptureTargetDocumentFormatting(targetDocument, insertionPosition);
            string temporarySourcePath = null;
            Microsoft.Office.Interop.Word.Documents documents = null;
            Microsoft.Office.Interop.Word.Document sourceDocument = null;
            Microsoft.Office.Interop.Word.Range sourceRange = null;
            Microsoft.Office.Interop.Word.Range currentDocumentRange = null;
            Microsoft.Office.Interop.Word.Range insertionTarget = null;
            Microsoft.Office.Interop.Word.Range insertedRange = null;
            Microsoft.Office.Interop.Word.Paragraphs insertedParagraphs = null;
            Microsoft.Office.Interop.Word.Range formattedRange = null;
            Microsoft.Office.Interop.Word.Font insertedFont = null;
            Microsoft.Office.Interop.Word.ListFormat listFormat = null;
            // Selects the exception type on failure and becomes true at the first edit of the
            // target.
            var documentChanged = false;
            // Names the step in progress for DescribeInsertException; each step sets it before
            // acting, so a failure message points at the step that threw.
            var currentStage = "准备智能插入";
            var emphasisCount = plan.EmphasisItems.Count;
            var hasGeneratedHeading = !string.IsNullOrWhiteSpace(generatedHeadingTitle);
            var generatedHeadingStepCount = hasGeneratedHeading ? 1 : 0;
            // Example, where plan.HeadingCount equals the number of heading items: 2 headings, 1
            // emphasis paragraph and a generated title give 2+1+4+1 = 8 steps. These are title 1,
            // paste 2, target formatting 3, the three requests 4–6, style cleanup 7 and selection
            // 8.
            var totalSteps = plan.HeadingCount +
                             emphasisCount +
                             4 +
                             generatedHeadingStepCount;

            try
            {
                currentStage = "准备插入位置";
                // Turns the position into the start of an empty paragraph, inserting paragraph
                // marks when needed; preparedChange reports whether any were inserted.
                insertionPosition = PrepareInsertionPosition(targetDocument, insertionPosition, out var preparedChange);
                documentChanged = preparedChange;
                if (hasGeneratedHeading)
                {
                    currentStage = "创建文件名标题";
                    reportStage?.Invoke("正在创建文件名标题");
                    // The returned end becomes the paste position right after the new title
                    // paragraph, so the title stays outside insertedRange and is not restyled by
                    // the later passes.
                    insertionPosition = InsertGeneratedHeading(
                        targetDocument,
                        insertionPosition,
                        generatedHeadingTitle.Trim(),
                        targetRootHeadingLevel);
                    documentChanged = true;
                    ReportProgress(reportProgress, isCancellationRequested, 1, totalSteps);
                }

                currentStage = "准备来源工作副本";
                reportStage?.Invoke("正在准备来源内容");
                // Word opens and edits only this copy; the caller's file is only read by File.Copy
                // and stays unchanged.
                temporarySourcePath = CreateSourceWorkingCopy(sourcePath);

                currentStage = "访问 Word 文档集合";
                reportStage?.Invoke("正在打开来源内容");
                documents = application.Documents;

                currentStage = "打开来源文件";
                // Opened hidden and writable because the next step restyles its content in place;
                // it is closed without saving once copied.
                sourceDocument = documents.Open(
                    FileName: temporarySourcePath,
                    ConfirmConversions: false,
                    ReadOnly: false,
                    AddToRecentFiles: false,
                    Visible: false,
                    OpenAndRepair: false,
                    NoEncodingDialog: true);

                currentStage = "读取来源格式";
                sourceRange = sourceDocument.Content;

                currentStage = "解除来源段落样式";
                reportStage?.Invoke("正在解除来源段落样式");
                object normalStyle = Microsoft.Office.Interop.Word.WdBuiltinStyle.wdStyleNormal;
                // The whole source is set to Normal before copying, so pasted paragraphs carry no
                // source heading or paragraph style; headings are applied again from the plan
                // afterwards.
                sourceRange.set_Style(ref normalStyle);
                // The final paragraph mark is left out of the copy, so the pasted last paragraph
                // ends on the mark of the empty paragraph prepared in the target.
                if (sourceRange.End > sourceRange.Start)
                {
                    sourceRange.End--;
                }

                currentStage = "批量传递来源内容";
                reportStage?.Invoke("正在批量传递来源内容");
                currentDocumentRange = targetDocument.Content;
                // The document end before the paste, used to measure how many characters the paste
                // adds.
                var beforePasteLength = currentDocumentRange.End;
                ComRelease.Final(currentDocumentRange);
                currentDocumentRange = null;

                insertionTarget = targetDocument.Range(insertionPosition, insertionPosition);
                documentChanged = true;
                // Assigning FormattedText copies the source range with its formatting into the
                // collapsed target range. documentChanged was set just before, so a failure
                // part-way through counts as a change.
                insertionTarget.FormattedText = sourceRange;
                // The source is closed without saving and released as soon as the copy is made;
                // the finally block only closes it after a failure before this point.
                sourceDocument.Close(Microsoft.Office.Interop.Word.WdSaveOptions.wdDoNotSaveChanges);
                ComRelease.Final(sourceRange);
                sourceRange = null;
                ComRelease.Final(sourceDocument);
                sourceDocument = null;
                ComRelease.Final(documents);
                documents = null;
                ReportProgress(reportProgress, isCancellationRequested, generatedHeadingStepCount + 1, totalSteps);

                var returnedInsertedEnd = insertionTarget.End;
                currentDocumentRange = targetDocument.Content;

                // Measure the actual document growth rather than relying on the returned range end.
                var afterPasteLength = currentDocumentRange.End;
                // Example: the document ends at 100 before and 160 after the paste, with insertion
                // at 40, so pasteLength is 60 and pasteEnd is 100. The Min keeps the end inside
                // the document, and an end not past the insertion point means nothing landed.
                var pasteLength = afterPasteLength - beforePasteLength;
                var pasteEnd = Math.Min(insertionPosition + Math.Max(0, pasteLength), afterPasteLength);
                if (pasteEnd <= insertionPosition)
                {
                    // The message carries both the range end Word returned and the measured ends,
                    // so the two can be compared when this fails.
                    throw new InvalidOperationException(
                        "Word 未能在光标位置插入来源内容。 " +
                        $"插入位置={insertionPosition}，Word 返回末端={returnedInsertedEnd}，" +
                        $"粘贴前文档末端={beforePasteLength}，粘贴后文档末端={afterPasteLength}。");
                }

                // Covers only the pasted content, from the prepared position to the measured end;
                // every later pass works inside this range.
                insertedRange = targetDocument.Range(insertionPosition, pasteEnd);

                currentStage = "匹配当前文档正文、表格与图片格式";
                reportStage?.Invoke("正在匹配当前文档正文、表格与图片格式");
                // Runs before headings and emphasis are applied below, because its Normal style
                // and font resets would clear them. The same resets remove the pasted direct bold
                // and italic, which is why emphasis is re-applied from the plan.
                ApplyTargetDocumentFormatting(
                    targetDocument,
                    insertedRange,
                    targetFormatting);
                ReportProgress(reportProgress, isCancellationRequested, generatedHeadingStepCount + 2, totalSteps);
                currentStage = "定位并映射标题与正文强调";
                reportStage?.Invoke("正在定位并映射标题与正文强调");
                // Requests are sorted by source paragraph number, so matching moves forward
                // through the inserted content.
                var formattingRequests = BuildFormattingRequests(plan);
                insertedParagraphs = insertedRange.Paragraphs;
                // Where the next text search starts. It moves past each match so a heading text
                // that occurs twice resolves to the right occurrence.
                var markerSearchPosition = insertionPosition;
                for (var formattingIndex = 0; formattingIndex < formattingRequests.Count; formattingIndex++)
                {
                    try
                    {
                        var request = formattingRequests[formattingIndex];
                        // First the paragraph with the same ordinal among the inserted ones is
                        // tried, accepted only if its text matches; otherwise a text search from
                        // markerSearchPosition to pasteEnd locates it.
                        formattedRange = TryGetParagraphRangeBySourceIndex(
                            insertedParagraphs,
                            request.SourceIndex,
                            request.Text);
                        if (formattedRange == null)
                        {
                            formattedRange = FindParagraphRange(
                                targetDocument,
                                ref markerSearchPosition,
                                pasteEnd,
                                request.Text,
                                request.Heading?.HeadingLevel,
                                request.Description);
                        }
                        else
                        {
                            markerSearchPosition = formattedRange.End;
                        }

                        if (request.Heading != null)
                        {
                            // Direct list numbering is removed first, then the heading style is
                            // applied. The target level comes from MapRelativeDepth on the item's
                            // depth under the root level, and GetHeadingStyle throws for any
                            // result outside 1–9.
                            listFormat = formattedRange.ListFormat;
                            listFormat.RemoveNumbers(Microsoft.Office.Interop.Word.WdNumberType.wdNumberParagraph);
                            object headingStyle = GetHeadingStyle(HeadingLevelMapper.MapRelativeDepth(
                                request.Heading.RelativeDepth,
                                targetRootHeadingLevel));
                            formattedRange.set_Style(ref headingStyle);
                        }
                        else
                        {
                            insertedFont = formattedRange.Font;
                            if (request.Emphasis.Bold)
                            {
                                // Word's COM value for true is -1. Only the flags the plan sets
                                // are applied; the other property keeps what the earlier font
                                // reset left.
                                insertedFont.Bold = -1;
                            }

                            if (request.Emphasis.Italic)
                            {
                                insertedFont.Italic = -1;
                            }
                        }
                    }
                    finally
                    {
                        // Released after every request, whichever branch ran, so no wrapper
                        // outlives its loop pass.
                        ComRelease.Final(insertedFont);
                        insertedFont = null;
                        ComRelease.Final(listFormat);
                        listFormat = null;
                        ComRelease.Final(formattedRange);
                        formattedRange = null;
                    }

                    // The step number for request formattingIndex follows the title, paste and
                    // formatting steps; with no title, the first request reports step 3.
                    ReportProgress(
                        reportProgress,
                        isCancellationRequested,
                        formattingIndex + generatedHeadingStepCount + 3,
                        totalSteps);
                }

                currentStage = "清理来源文件样式";
                reportStage?.Invoke("正在清理来源文件样式");
                // Runs after the headings are styled, and its replacements of style uses are
                // limited to insertedRange.
                var removedForeignStyleCount = RemoveNewForeignStyles(
                    targetDocument,
                    preInsertionStyleNames,
                    insertedRange);
                ReportProgress(reportProgress, isCancellationRequested, formattingRequests.Count + generatedHeadingStepCount + 3, totalSteps);

                // Select the imported content.
                insertedRange.Select();
                // The final report equals totalSteps; cancellation polled here still throws even
                // though every edit is already done.
                ReportProgress(reportProgress, isCancellationRequested, totalSteps, totalSteps);

                return new StructuredContentImportResult
                {
                    ParagraphCount = plan.ParagraphCount + generatedHeadingStepCount,
                    HeadingCount = plan.HeadingCount + generatedHeadingStepCount,
                    RemovedForeignStyleCount = removedForeignStyleCount,
                    InsertedEnd = pasteEnd
                };
            }
            catch (StructuredContentImportCancelledException)
            {
                // Cancellation passes through unwrapped, even when the document has already been
                // edited.
                throw;
            }
            catch (Exception exception)
            {
                var message = DescribeInsertException(currentStage, exception);
                if (documentChanged)
                {
                    // A changed document gets StructuredContentImportException, which
                    // distinguishes it from a failure that left the target untouched; both keep
                    // the original exception as the inner one.
                    throw new StructuredContentImportException(message, exception);
                }

                throw new InvalidOperationException(message, exception);
            }
            finally
            {
                ComRelease.Final(insertedFont);
                ComRelease.Final(listFormat);
                ComRelease.Final(formattedRange);
                ComRelease.Final(insertedParagraphs);
                ComRelease.Final(insertedRange);
                ComRelease.Final(currentDocumentRange);
                ComRelease.Final(insertionTarget);
                ComRelease.Final(sourceRange);
                // Still open only when a failure came before the normal close; closing is
                // attempted without saving, and its errors are ignored.
                if (sourceDocument != null)
                {
                    try
                    {
                        sourceDocument.Close(Microsoft.Office.Interop.Word.WdSaveOptions.wdDoNotSaveChanges);
                    }
                    catch
                    {
                        // Closing after an import failure is best-effort.
                    }
                }

                ComRelease.Final(sourceDocument);
                ComRelease.Final(documents);
                // The working copy is deleted on every exit path; a null path, when failure came
                // before the copy, is ignored by DeleteTemporaryFile.
                DeleteTemporaryFile(temporarySourcePath);
            }
        }

        /// <summary>
        /// Gathers the target's formatting samples: the Normal style's font size, the nearest data
        /// table's formatting and the nearest body picture's paragraph formatting. The last two are
        /// null when the target has no sample.
        /// </summary>
        private static TargetDocumentFormattingProfile CaptureTargetDocumentFormatting(
            Microsoft.Office.Interop.Word.Document document,
            int insertionPosition)
        {
            return new TargetDocumentFormattingProfile
            {
                BodyFontSize = CaptureBodyFontSize(document),
                Table = CaptureNearestTableFormatting(document, insertionPosition),
                Image = CaptureNearestImageFormatting(document, insertionPosition),
            };
        }

        /// <summary>
        /// Prefers the closest table before the insertion point, scanning backwards, then the first
        /// table after it, skipping image-layout tables either way. Returns null when no table
        /// qualifies or on any COM error.
        /// </summary>
        private static TargetTableFormattingProfile CaptureNearestTableFormatting(
            Microsoft.Office.Interop.Word.Document document,
            int insertionPosition)
        {
            Microsoft.Office.Interop.Word.Range content = null;
            Microsoft.Office.Interop.Word.Range beforeInsertion = null;
            Microsoft.Office.Interop.Word.Tables tables = null;
            Microsoft.Office.Interop.Word.Table table = null;
            try
            {
                content = document.Content;
                // Clamped into [Start, End] so both ranges below are valid even for a position
                // outside the document.
                var safeInsertionPosition = Math.Max(content.Start, Math.Min(insertionPosition, content.End));
                beforeInsertion = document.Range(content.Start, safeInsertionPosition);
                tables = beforeInsertion.Tables;
                // Walking from the last table in the before-range meets the one nearest the
                // insertion point first.
                for (var index = tables.Count; index >= 1; index--)
                {
                    try
                    {
                        table = tables[index];
                        if (!IsImageLayoutTable(table))
                        {
                            return CaptureTableFormatting(table);
                        }
                    }
                    finally
                    {
                        ComRelease.Final(table);
                        table = null;
                    }
                }

                ComRelease.Final(tables);
                tables = null;
                ComRelease.Final(beforeInsertion);
                // The same variable now covers the rest of the document, walked forward so the
                // first hit is the nearest table after the position.
                beforeInsertion = document.Range(safeInsertionPosition, content.End);
                tables = beforeInsertion.Tables;
                for (var index = 1; index <= tables.Count; index++)
                {
                    try
                    {
                        table = tables[index];
                        if (!IsImageLayoutTable(table))
                        {
                            return CaptureTableFormatting(table);
                        }
                    }
                    finally
                    {
                        ComRelease.Final(table);
                        table = null;
                    }
                }

                return null;
            }
            catch (COMException)
            {
                return null;
            }
            finally
            {
                ComRelease.Final(table);
                ComRelease.Final(tables);
                ComRelease.Final(beforeInsertion);
                ComRelease.Final(content);
            }
        }

        /// <summary>
        /// Takes a snapshot of a table's style name, its top-left cell paragraph style, row
        /// alignment and indent, preferred width, padding, spacing, style-option flags and defined
        /// borders.
        /// </summary>
        private static TargetTableFormattingProfile CaptureTableFormatting(Microsoft.Office.Interop.Word.Table table)
        {
            Microsoft.Office.Interop.Word.Rows rows = null;
            Microsoft.Office.Interop.Word.Range tableRange = null;
            Microsoft.Office.Interop.Word.Paragraphs cornerParagraphs = null;
            Microsoft.Office.Interop.Word.Paragraph cornerParagraph = null;
            Microsoft.Office.Interop.Word.Range cornerRange = null;
            object styleValue = null;

            try
            {
                rows = table.Rows;
                tableRange = table.Range;
                cornerParagraphs = tableRange.Paragraphs;
                if (cornerParagraphs.Count > 0)
                {
                    // The first paragraph of the table range lies in the top-left cell; its style
                    // becomes the cell paragraph style for pasted data tables.
                    cornerParagraph = cornerParagraphs[1];
                    cornerRange = cornerParagraph.Range;
                }

                styleValue = table.get_Style();
                return new TargetTableFormattingProfile
                {
                    TableStyleName = ReadStyleName(styleValue),
                    CellParagraphStyleName = cornerRange == null ? null : ReadRangeStyleName(cornerRange),
                    Alignment = rows.Alignment,
                    AllowAutoFit = table.AllowAutoFit,
                    PreferredWidthType = table.PreferredWidthType,
                    PreferredWidth = table.PreferredWidth,
                    LeftIndent = rows.LeftIndent,
                    TopPadding = table.TopPadding,
                    BottomPadding = table.BottomPadding,
                    LeftPadding = table.LeftPadding,
                    RightPadding = table.RightPadding,
                    Spacing = table.Spacing,
                    ApplyStyleHeadingRows = table.ApplyStyleHeadingRows,
                    ApplyStyleLastRow = table.ApplyStyleLastRow,
                    ApplyStyleFirstColumn = table.ApplyStyleFirstColumn,
                    ApplyStyleLastColumn = table.ApplyStyleLastColumn,
                    ApplyStyleRowBands = table.ApplyStyleRowBands,
                    ApplyStyleColumnBands = table.ApplyStyleColumnBands,
                    Borders = CaptureTableBorders(table),
                };
            }
            finally
            {
                ComRelease.Final(styleValue);
                ComRelease.Final(cornerRange);
                ComRelease.Final(cornerParagraph);
                ComRelease.Final(cornerParagraphs);
                ComRelease.Final(tableRange);
                ComRelease.Final(rows);
            }
        }

        /// <summary>
        /// Reads the six table-level edges. An edge reporting wdUndefined, meaning it differs
        /// across cells, or failing with a COM error is left out, so the list can hold fewer than
        /// six entries.
        /// </summary>
        private static IReadOnlyList<TargetTableBorderFormattingProfile> CaptureTableBorders(Microsoft.Office.Interop.Word.Table table)
        {
            var borderTypes = new[]
            {
                Microsoft.Office.Interop.Word.WdBorderType.wdBorderTop,
                Microsoft.Office.Interop.Word.WdBorderType.wdBorderLeft,
                Microsoft.Office.Interop.Word.WdBorderType.wdBorderBottom,
                Microsoft.Office.Interop.Word.WdBorderType.wdBorderRight,
                Microsoft.Office.Interop.Word.WdBorderType.wdBorderHorizontal,
                Microsoft.Office.Interop.Word.WdBorderType.wdBorderVertical,
            };
            var result = new List<TargetTableBorderFormattingProfile>();
            Microsoft.Office.Interop.Word.Borders borders = null;
            Microsoft.Office.Interop.Word.Border border = null;
            try
            {
                borders = table.Borders;
                for (var index = 0; index < borderTypes.Length; index++)
                {
                    try
                    {
                        border = borders[borderTypes[index]];
                        var lineStyle = border.LineStyle;
                        if (lineStyle == (Microsoft.Office.Interop.Word.WdLineStyle)Microsoft.Office.Interop.Word.WdConstants.wdUndefined)
                        {
                            continue;
                        }

                        result.Add(new TargetTableBorderFormattingProfile
                        {
                            Type = borderTypes[index],
                            LineStyle = lineStyle,
                            LineWidth = border.LineWidth,
                            Color = border.Color,
                        });
                    }
                    catch (COMException)
                    {
                        // Some legacy table styles expose borders differently; keep the rest.
                    }
                    finally
                    {
                        ComRelease.Final(border);
                        border = null;
                    }
                }
            }
            finally
            {
                ComRelease.Final(border);
                ComRelease.Final(borders);
            }

            return result.AsReadOnly();
        }

        /// <summary>
        /// The Normal style's font size, which the inserted body text takes.
        /// </summary>
        private static float CaptureBodyFontSize(Microsoft.Office.Interop.Word.Document document)
        {
            Microsoft.Office.Interop.Word.Styles styles = null;
            Microsoft.Office.Interop.Word.Style normalStyle = null;
            Microsoft.Office.Interop.Word.Font font = null;
            try
            {
                styles = document.Styles;
                object normal = Microsoft.Office.Interop.Word.WdBuiltinStyle.wdStyleNormal;
                // Styles is indexed with the built-in style enum, which finds Normal whatever its
                // localised name. Exceptions here are not caught and, through
                // CaptureTargetDocumentFormatting, abort Insert before its try block.
                normalStyle = styles[normal];
                font = normalStyle.Font;
                return font.Size;
            }
            finally
            {
                ComRelease.Final(font);
                ComRelease.Final(normalStyle);
                ComRelease.Final(styles);
            }
        }

        /// <summary>
        /// Paragraph formatting of the body picture nearest the insertion point, preferring the
        /// pictures before it (see GetFormattingSampleDistance); null when the target has none.
        /// Pictures in tables follow their table and are no sample.
        /// </summary>
        private static TargetImageFormattingProfile CaptureNearestImageFormatting(
            Microsoft.Office.Interop.Word.Document document,
            int insertionPosition)
        {
            Microsoft.Office.Interop.Word.InlineShapes inlineShapes = null;
            Microsoft.Office.Interop.Word.InlineShape inlineShape = null;
            Microsoft.Office.Interop.Word.Range shapeRange = null;
            Microsoft.Office.Interop.Word.Range nearestRange = null;
            try
            {
                inlineShapes = document.InlineShapes;
                var count = inlineShapes.Count;
                // long.MaxValue marks that nothing has been found yet, and it is still there after
                // the loop when the document has no body picture.
                var nearestDistance = long.MaxValue;
                var nearestStart = 0;
                var nearestEnd = 0;
                for (var index = 1; index <= count; index++)
                {
                    try
                    {
                        inlineShape = inlineShapes[index];
                        // Only pictures and linked pictures are samples; charts, embedded objects
                        // and other inline shapes are skipped.
                        if (!IsPictureShape(inlineShape.Type))
                        {
                            continue;
                        }

                        shapeRange = inlineShape.Range;
                        if (shapeRange.get_Information(
                                Microsoft.Office.Interop.Word.WdInformation.wdWithInTable))
                        {
                            continue;
                        }

                        // Ties keep the shape met first, since only a strictly smaller distance
                        // replaces the current choice.
                        var distance = GetFormattingSampleDistance(shapeRange.Start, shapeRange.End, insertionPosition);
                        if (distance < nearestDistance)
                        {
                            nearestDistance = distance;
                            nearestStart = shapeRange.Start;
                            nearestEnd = shapeRange.End;
                        }
                    }
                    finally
                    {
                        ComRelease.Final(shapeRange);
                        shapeRange = null;
                        ComRelease.Final(inlineShape);
                        inlineShape = null;
                    }
                }

                if (nearestDistance == long.MaxValue)
                {
                    return null;
                }

                // A new range over the saved span is built because the shape's own range was
                // released inside the loop.
                nearestRange = document.Range(nearestStart, nearestEnd);
                return CaptureImageParagraphFormatting(nearestRange);
            }
            catch (COMException)
            {
                return null;
            }
            finally
            {
                ComRelease.Final(nearestRange);
                ComRelease.Final(shapeRange);
                ComRelease.Final(inlineShape);
                ComRelease.Final(inlineShapes);
            }
        }

        /// <summary>
        /// True for embedded and linked pictures only.
        /// </summary>
        private static bool IsPictureShape(Microsoft.Office.Interop.Word.WdInlineShapeType type)
        {
            return type == Microsoft.Office.Interop.Word.WdInlineShapeType.wdInlineShapePicture ||
                   type == Microsoft.Office.Interop.Word.WdInlineShapeType.wdInlineShapeLinkedPicture;
        }

        /// <summary>
        /// Reads the style name and paragraph layout of the paragraph holding the picture; returns
        /// null if Word reports no paragraph for the range.
        /// </summary>
        private static TargetImageFormattingProfile CaptureImageParagraphFormatting(Microsoft.Office.Interop.Word.Range imageRange)
        {
            Microsoft.Office.Interop.Word.Paragraphs paragraphs = null;
            Microsoft.Office.Interop.Word.Paragraph paragraph = null;
            Microsoft.Office.Interop.Word.Range paragraphRange = null;
            Microsoft.Office.Interop.Word.ParagraphFormat paragraphFormat = null;
            try
            {
                paragraphs = imageRange.Paragraphs;
                if (paragraphs.Count == 0)
                {
                    return null;
                }

                paragraph = paragraphs[1];
                paragraphRange = paragraph.Range;
                paragraphFormat = paragraphRange.ParagraphFormat;
                return new TargetImageFormattingProfile
                {
                    ParagraphStyleName = ReadRangeStyleName(paragraphRange),
                    Alignment = paragraphFormat.Alignment,
                    LeftIndent = paragraphFormat.LeftIndent,
                    RightIndent = paragraphFormat.RightIndent,
                    FirstLineIndent = paragraphFormat.FirstLineIndent,
                    SpaceBefore = paragraphFormat.SpaceBefore,
                    SpaceAfter = paragraphFormat.SpaceAfter,
                    LineSpacing = paragraphFormat.LineSpacing,
                    LineSpacingRule = paragraphFormat.LineSpacingRule,
                    KeepTogether = paragraphFormat.KeepTogether,
                    KeepWithNext = paragraphFormat.KeepWithNext,
                };
            }
            finally
            {
                ComRelease.Final(paragraphFormat);
                ComRelease.Final(paragraphRange);
                ComRelease.Final(paragraph);
                ComRelease.Final(paragraphs);
            }
        }

        /// <summary>
        /// Ranks formatting samples by distance from the insertion point. A span containing the
        /// position scores 0, a span before it scores the gap, and a span after it scores the gap
        /// plus 1,000,000,000, so any earlier sample beats any later one. Example at position 500:
        /// a shape at 100–101 scores 399, and a shape at 520–521 scores 1,000,000,020.
        /// </summary>
        private static long GetFormattingSampleDistance(int start, int end, int insertionPosition)
        {
            if (start <= insertionPosition && insertionPosition <= end)
            {
                return 0;
            }

            if (end <= insertionPosition)
            {
                return (long)insertionPosition - end;
            }

            return 1000000000L + start - insertionPosition;
        }

        /// <summary>
        /// Reads a range's style through the late-bound get_Style and hands the value to
        /// ReadStyleName.
        /// </summary>
        private static string ReadRangeStyleName(Microsoft.Office.Interop.Word.Range range)
        {
            object styleValue = null;
            try
            {
                styleValue = range.get_Style();
                return ReadStyleName(styleValue);
            }
            finally
            {
                ComRelease.Final(styleValue);
            }
        }

        /// <summary>
        /// The style arrives either as a Style object or as a plain value. A Style gives its local
        /// name, anything else its string form, and a blank result gives null; Convert.ToString
        /// turns a null value into an empty string, which also becomes null.
        /// </summary>
        private static string ReadStyleName(object styleValue)
        {
            var interopStyle = styleValue as Microsoft.Office.Interop.Word.Style;
            if (interopStyle != null)
            {
                return interopStyle.NameLocal;
            }

            var name = Convert.ToString(styleValue);
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }

        /// <summary>
        /// Runs three passes over the pasted content. Body text outside tables and picture
        /// paragraphs gets Normal with its direct formatting removed, then tables are restyled,
        /// then picture paragraphs. The 12 pt default caption base applies only when no profile was
        /// captured.
        /// </summary>
        private static void ApplyTargetDocumentFormatting(
            Microsoft.Office.Interop.Word.Document document,
            Microsoft.Office.Interop.Word.Range insertedRange,
            TargetDocumentFormattingProfile targetFormatting)
        {
            var protectedIntervals = ReadProtectedFormattingIntervals(document, insertedRange);
            ApplyBodyFormattingOutsideIntervals(document, insertedRange, protectedIntervals);
            ApplyInsertedTableFormatting(
                insertedRange,
                targetFormatting?.Table,
                targetFormatting?.BodyFontSize ?? 12f);
            ApplyInsertedImageFormatting(
                document,
                insertedRange,
                targetFormatting?.Image);
        }

        /// <summary>
        /// The parts of the inserted range that the body formatting leaves alone: its tables and
        /// the paragraphs holding inline pictures, which the table and picture formatting handle.
        /// Clipped to the range, sorted and merged.
        /// </summary>
        private static IReadOnlyList<FormattingInterval> ReadProtectedFormattingIntervals(
            Microsoft.Office.Interop.Word.Document document,
            Microsoft.Office.Interop.Word.Range insertedRange)
        {
            var intervals = new List<FormattingInterval>();
            var minimum = insertedRange.Start;
            var maximum = insertedRange.End;
            Microsoft.Office.Interop.Word.Tables tables = null;
            Microsoft.Office.Interop.Word.Table table = null;
            Microsoft.Office.Interop.Word.Range tableRange = null;
            Microsoft.Office.Interop.Word.InlineShapes inlineShapes = null;
            Microsoft.Office.Interop.Word.InlineShape inlineShape = null;
            Microsoft.Office.Interop.Word.Range shapeRange = null;
            try
            {
                tables = insertedRange.Tables;
                var tableCount = tables.Count;
                for (var index = 1; index <= tableCount; index++)
                {
                    try
                    {
                        table = tables[index];
                        tableRange = table.Range;
                        // Each table's range is clipped to the inserted range before it is kept.
                        AddFormattingInterval(intervals, tableRange.Start, tableRange.End, minimum, maximum);
                    }
                    finally
                    {
                        ComRelease.Final(tableRange);
                        tableRange = null;
                        ComRelease.Final(table);
                        table = null;
                    }
                }

                inlineShapes = insertedRange.InlineShapes;
                var shapeCount = inlineShapes.Count;
                for (var index = 1; index <= shapeCount; index++)
                {
                    try
                    {
                        inlineShape = inlineShapes[index];
                        shapeRange = inlineShape.Range;
                        // The whole paragraph around each inline shape is protected, not just the
                        // shape, so that paragraph's alignment and spacing are left to the picture
                        // pass.
                        AddParagraphInterval(intervals, shapeRange, minimum, maximum);
                    }
                    finally
                    {
                        ComRelease.Final(shapeRange);
                        shapeRange = null;
                        ComRelease.Final(inlineShape);
                        inlineShape = null;
                    }
                }
            }
            finally
            {
                ComRelease.Final(shapeRange);
                ComRelease.Final(inlineShape);
                ComRelease.Final(inlineShapes);
                ComRelease.Final(tableRange);
                ComRelease.Final(table);
                ComRelease.Final(tables);
            }

            return MergeFormattingIntervals(intervals).AsReadOnly();
        }

        /// <summary>
        /// Adds the span of the first paragraph containing the given range, clipped to the bounds;
        /// nothing is added when Word reports no paragraph.
        /// </summary>
        private static void AddParagraphInterval(
            ICollection<FormattingInterval> intervals,
            Microsoft.Office.Interop.Word.Range range,
            int minimum,
            int maximum)
        {
            Microsoft.Office.Interop.Word.Paragraphs paragraphs = null;
            Microsoft.Office.Interop.Word.Paragraph paragraph = null;
            Microsoft.Office.Interop.Word.Range paragraphRange = null;
            try
            {
                paragraphs = range.Paragraphs;
                if (paragraphs.Count == 0)
                {
                    return;
                }

                paragraph = paragraphs[1];
                paragraphRange = paragraph.Range;
                AddFormattingInterval(
                    intervals,
                    paragraphRange.Start,
                    paragraphRange.End,
                    minimum,
                    maximum);
            }
            finally
            {
                ComRelease.Final(paragraphRange);
                ComRelease.Final(paragraph);
                ComRelease.Final(paragraphs);
            }
        }

        /// <summary>
        /// Clips a span to [minimum, maximum] and drops empty results. With bounds 100–200, a table
        /// at 90–130 becomes 100–130 and one at 210–260 adds nothing.
        /// </summary>
        private static void AddFormattingInterval(
            ICollection<FormattingInterval> intervals,
            int start,
            int end,
            int minimum,
            int maximum)
        {
            start = Math.Max(start, minimum);
            end = Math.Min(end, maximum);
            if (end > start)
            {
                intervals.Add(new FormattingInterval { Start = start, End = end });
            }
        }

        /// <summary>
        /// Sorts spans by start and then end, and joins spans that overlap or touch. Example:
        /// [10,20], [15,30], [30,40] and [50,60] become [10,40] and [50,60].
        /// </summary>
        private static List<FormattingInterval> MergeFormattingIntervals(
            IEnumerable<FormattingInterval> intervals)
        {
            var sorted = intervals.OrderBy(item => item.Start).ThenBy(item => item.End).ToList();
            var merged = new List<FormattingInterval>();
            for (var index = 0; index < sorted.Count; index++)
            {
                var current = sorted[index];
                if (merged.Count == 0 || current.Start > merged[merged.Count - 1].End)
                {
                    // A new object is added so that extending End below does not change the
                    // caller's intervals.
                    merged.Add(new FormattingInterval { Start = current.Start, End = current.End });
                    continue;
                }

                merged[merged.Count - 1].End = Math.Max(merged[merged.Count - 1].End, current.End);
            }

            return merged;
        }

        /// <summary>
        /// Applies Normal formatting to the gaps between protected intervals. Example: inserted
        /// range 100–200 with intervals [120,130] and [150,160] formats 100–120, 130–150 and
        /// 160–200.
        /// </summary>
        private static void ApplyBodyFormattingOutsideIntervals(
            Microsoft.Office.Interop.Word.Document document,
            Microsoft.Office.Interop.Word.Range insertedRange,
            IReadOnlyList<FormattingInterval> protectedIntervals)
        {
            var start = insertedRange.Start;
            for (var index = 0; index < protectedIntervals.Count; index++)
            {
                var interval = protectedIntervals[index];
                ApplyNormalFormatting(document, start, interval.Start);
                // Max keeps the gap start from moving backwards if an interval ends before the
                // current start.
                start = Math.Max(start, interval.End);
            }

            ApplyNormalFormatting(document, start, insertedRange.End);
        }

        /// <summary>
        /// Applies Normal to the span and removes direct paragraph and character formatting, so the
        /// text takes the target's Normal look. Empty or inverted spans are ignored.
        /// </summary>
        private static void ApplyNormalFormatting(
            Microsoft.Office.Interop.Word.Document document,
            int start,
            int end)
        {
            if (end <= start)
            {
                return;
            }

            Microsoft.Office.Interop.Word.Range range = null;
            Microsoft.Office.Interop.Word.ParagraphFormat paragraphFormat = null;
            Microsoft.Office.Interop.Word.Font font = null;
            try
            {
                range = document.Range(start, end);
                object normalStyle = Microsoft.Office.Interop.Word.WdBuiltinStyle.wdStyleNormal;
                range.set_Style(ref normalStyle);
                paragraphFormat = range.ParagraphFormat;
                paragraphFormat.Reset();
                font = range.Font;
                font.Reset();
            }
            finally
            {
                ComRelease.Final(font);
                ComRelease.Final(paragraphFormat);
                ComRelease.Final(range);
            }
        }

        /// <summary>
        /// Sorts each pasted table into one of three kinds. Tables with a picture row followed by a
        /// caption row get the picture-grid normalisation, other image-layout tables are left
        /// alone, and data tables are restyled after the target's sample table, or with defaults
        /// when there is none. COM errors on one table do not stop the others, and every data table
        /// still goes through NormalizeDataTableEssentials.
        /// </summary>
        private static void ApplyInsertedTableFormatting(
            Microsoft.Office.Interop.Word.Range insertedRange,
            TargetTableFormattingProfile profile,
            float bodyFontSize)
        {
            Microsoft.Office.Interop.Word.Tables tables = null;
            Microsoft.Office.Interop.Word.Table table = null;
            Microsoft.Office.Interop.Word.Range tableRange = null;
            Microsoft.Office.Interop.Word.ParagraphFormat paragraphFormat = null;
            Microsoft.Office.Interop.Word.Font font = null;
            Microsoft.Office.Interop.Word.Rows rows = null;
            var isDataTable = false;
            try
            {
                tables = insertedRange.Tables;
                var tableCount = tables.Count;
                for (var index = 1; index <= tableCount; index++)
                {
                    try
                    {
                        // Reset for each table because the finally block reads it to decide
                        // whether the data-table essentials apply.
                        isDataTable = false;
                        table = tables[index];
                        // Checked before IsImageLayoutTable, which would also accept these tables,
                        // so they are normalised as picture grids instead of skipped.
                        if (HasPictureCaptionRowPair(table))
                        {
                            NormalizeImageLayoutTable(table, bodyFontSize);
                            continue;
                        }

                        if (IsImageLayoutTable(table))
                        {
                            continue;
                        }

                        isDataTable = true;
                        tableRange = table.Range;
                        // Falls back to Normal when there is no sample table or its top-left cell
                        // style name could not be read.
                        object cellParagraphStyle = string.IsNullOrWhiteSpace(profile?.CellParagraphStyleName)
                            ? (object)Microsoft.Office.Interop.Word.WdBuiltinStyle.wdStyleNormal
                            : profile.CellParagraphStyleName;
                        tableRange.set_Style(ref cellParagraphStyle);
                        paragraphFormat = tableRange.ParagraphFormat;
                        // After the reset, both point indents and character-unit indents are
                        // zeroed; Word keeps these as separate properties.
                        paragraphFormat.Reset();
                        paragraphFormat.LeftIndent = 0f;
                        paragraphFormat.RightIndent = 0f;
                        paragraphFormat.FirstLineIndent = 0f;
                        paragraphFormat.CharacterUnitLeftIndent = 0f;
                        paragraphFormat.CharacterUnitRightIndent = 0f;
                        paragraphFormat.CharacterUnitFirstLineIndent = 0f;
                        font = tableRange.Font;
                        font.Reset();
                        // Without a sample table style, the built-in Light Grid table style is
                        // used.
                        object tableStyle = string.IsNullOrWhiteSpace(profile?.TableStyleName)
                            ? (object)Microsoft.Office.Interop.Word.WdBuiltinStyle.wdStyleTableLightGrid
                            : profile.TableStyleName;
                        table.set_Style(ref tableStyle);
                        rows = table.Rows;
                        // With no sample, data tables are centred at 100 percent of the available
                        // width.
                        if (profile == null)
                        {
                            rows.Alignment = Microsoft.Office.Interop.Word.WdRowAlignment.wdAlignRowCenter;
                            rows.LeftIndent = 0f;
                            table.AllowAutoFit = true;
                            table.PreferredWidthType = Microsoft.Office.Interop.Word.WdPreferredWidthType.wdPreferredWidthPercent;
                            table.PreferredWidth = 100f;
                        }
                        else
                        {
                            rows.Alignment = profile.Alignment;
                            // The left indent is zeroed in both branches instead of being copied
                            // from the sample.
                            rows.LeftIndent = 0f;
                            table.AllowAutoFit = profile.AllowAutoFit;
                            table.PreferredWidthType = profile.PreferredWidthType;
                            // The width is copied only for a non-auto width type with a positive
                            // value; otherwise the width Word set along with the type stays.
                            if (profile.PreferredWidthType != Microsoft.Office.Interop.Word.WdPreferredWidthType.wdPreferredWidthAuto &&
                                profile.PreferredWidth > 0f)
                            {
                                table.PreferredWidth = profile.PreferredWidth;
                            }
                            table.TopPadding = profile.TopPadding;
                            table.BottomPadding = profile.BottomPadding;
                            table.LeftPadding = profile.LeftPadding;
                            table.RightPadding = profile.RightPadding;
                            table.Spacing = profile.Spacing;
                            table.ApplyStyleHeadingRows = profile.ApplyStyleHeadingRows;
                            table.ApplyStyleLastRow = profile.ApplyStyleLastRow;
                            table.ApplyStyleFirstColumn = profile.ApplyStyleFirstColumn;
                            table.ApplyStyleLastColumn = profile.ApplyStyleLastColumn;
                            table.ApplyStyleRowBands = profile.ApplyStyleRowBands;
                            table.ApplyStyleColumnBands = profile.ApplyStyleColumnBands;
                        }
                    }
                    catch (COMException)
                    {
                        // Table-style details are best-effort; continue with the remaining tables.
                    }
                    finally
                    {
                        // Runs even after a COM error part-way through, so a data table still gets
                        // zero indents and full borders.
                        if (isDataTable && table != null)
                        {
                            try
                            {
                                NormalizeDataTableEssentials(table, profile);
                            }
                            catch (COMException)
                            {
                                // Keep the already-applied style/heading semantics intact.
                            }
                        }

                        isDataTable = false;
                        ComRelease.Final(rows);
                        rows = null;
                        ComRelease.Final(font);
                        font = null;
                        ComRelease.Final(paragraphFormat);
                        paragraphFormat = null;
                        ComRelease.Final(tableRange);
                        tableRange = null;
                        ComRelease.Final(table);
                        table = null;
                    }
                }
            }
            finally
            {
                ComRelease.Final(rows);
                ComRelease.Final(font);
                ComRelease.Final(paragraphFormat);
                ComRelease.Final(tableRange);
                ComRelease.Final(table);
                ComRelease.Final(tables);
            }
        }

        /// <summary>
        /// An image-layout table holds at least one inline shape and either shows no visible border
        /// or has a picture row followed by a caption row. A COM error counts as not image layout,
        /// so the table is then handled as a data table.
        /// </summary>
        private static bool IsImageLayoutTable(Microsoft.Office.Interop.Word.Table table)
        {
            Microsoft.Office.Interop.Word.Range tableRange = null;
            Microsoft.Office.Interop.Word.InlineShapes inlineShapes = null;
            try
            {
                tableRange = table.Range;
                inlineShapes = tableRange.InlineShapes;
                return inlineShapes.Count > 0 &&
                       (!TableHasVisibleBorders(table) || HasPictureCaptionRowPair(table));
            }
            catch (COMException)
            {
                return false;
            }
            finally
            {
                ComRelease.Final(inlineShapes);
                ComRelease.Final(tableRange);
            }
        }

        /// <summary>
        /// True when some row with an inline shape is directly followed by a row with no shape but
        /// with text. Tables with fewer than two rows return false, and a row pair that fails with
        /// a COM error is skipped.
        /// </summary>
        private static bool HasPictureCaptionRowPair(Microsoft.Office.Interop.Word.Table table)
        {
            Microsoft.Office.Interop.Word.Rows rows = null;
            Microsoft.Office.Interop.Word.Row currentRow = null;
            Microsoft.Office.Interop.Word.Row nextRow = null;
            Microsoft.Office.Interop.Word.Range currentRange = null;
            Microsoft.Office.Interop.Word.Range nextRange = null;
            Microsoft.Office.Interop.Word.InlineShapes currentShapes = null;
            Microsoft.Office.Interop.Word.InlineShapes nextShapes = null;

            try
            {
                rows = table.Rows;
                for (var index = 1; index < rows.Count; index++)
                {
                    try
                    {
                        currentRow = rows[index];
                        nextRow = rows[index + 1];
                        currentRange = currentRow.Range;
                        nextRange = nextRow.Range;
                        currentShapes = currentRange.InlineShapes;
                        nextShapes = nextRange.InlineShapes;
                        // Row text ends with paragraph and cell-end marks (\r and \x07); both are
                        // removed before checking for caption text.
                        var nextText = nextRange.Text
                            .Replace("\r", string.Empty)
                            .Replace("\x07", string.Empty)
                            .Trim();
                        if (currentShapes.Count > 0 && nextShapes.Count == 0 && nextText.Length > 0)
                        {
                            return true;
                        }
                    }
                    catch (COMException)
                    {
                        // Keep checking adjacent row pairs.
                    }
                    finally
                    {
                        ComRelease.Final(nextShapes);
                        nextShapes = null;
                        ComRelease.Final(currentShapes);
                        currentShapes = null;
                        ComRelease.Final(nextRange);
                        nextRange = null;
                        ComRelease.Final(currentRange);
                        currentRange = null;
                        ComRelease.Final(nextRow);
                        nextRow = null;
                        ComRelease.Final(currentRow);
                        currentRow = null;
                    }
                }

                return false;
            }
            finally
            {
                ComRelease.Final(nextShapes);
                ComRelease.Final(currentShapes);
                ComRelease.Final(nextRange);
                ComRelease.Final(currentRange);
                ComRelease.Final(nextRow);
                ComRelease.Final(currentRow);
                ComRelease.Final(rows);
            }
        }

        /// <summary>
        /// Lays out a picture-and-caption table: centred rows at full width, no indents, centred
        /// cell paragraphs, and captions one size below the body text. Pictures wider than their
        /// cell are shrunk with the aspect ratio kept, and every edge gets a line.
        /// </summary>
        private static void NormalizeImageLayoutTable(
            Microsoft.Office.Interop.Word.Table table,
            float bodyFontSize)
        {
            Microsoft.Office.Interop.Word.Rows rows = null;
            Microsoft.Office.Interop.Word.Range tableRange = null;
            Microsoft.Office.Interop.Word.ParagraphFormat paragraphFormat = null;
            Microsoft.Office.Interop.Word.Cells cells = null;
            Microsoft.Office.Interop.Word.Cell cell = null;
            Microsoft.Office.Interop.Word.Range cellRange = null;
            Microsoft.Office.Interop.Word.InlineShapes inlineShapes = null;
            Microsoft.Office.Interop.Word.InlineShape picture = null;
            try
            {
                rows = table.Rows;
                rows.Alignment = Microsoft.Office.Interop.Word.WdRowAlignment.wdAlignRowCenter;
                rows.LeftIndent = 0f;
                table.AllowAutoFit = true;
                table.PreferredWidthType = Microsoft.Office.Interop.Word.WdPreferredWidthType.wdPreferredWidthPercent;
                table.PreferredWidth = 100f;
                tableRange = table.Range;
                paragraphFormat = tableRange.ParagraphFormat;
                paragraphFormat.LeftIndent = 0f;
                paragraphFormat.RightIndent = 0f;
                paragraphFormat.FirstLineIndent = 0f;
                paragraphFormat.CharacterUnitLeftIndent = 0f;
                paragraphFormat.CharacterUnitRightIndent = 0f;
                paragraphFormat.CharacterUnitFirstLineIndent = 0f;
                ComRelease.Final(paragraphFormat);
                paragraphFormat = null;
                cells = tableRange.Cells;
                // Computed once for the whole table from the target's body size, for example 10.5
                // pt captions under a 12 pt body.
                var captionFontSize = GetNextSmallerChineseFontSize(bodyFontSize);
                for (var cellIndex = 1; cellIndex <= cells.Count; cellIndex++)
                {
                    try
                    {
                        cell = cells[cellIndex];
                        cellRange = cell.Range;
                        NormalizePictureLayoutCellParagraphs(cellRange, captionFontSize);
                        inlineShapes = cellRange.InlineShapes;
                        // The usable width is the cell width minus the table's side padding, at
                        // least 1 pt. Example: a 200 pt cell with 5.4 pt padding on each side
                        // allows 189.2 pt.
                        var availablePictureWidth = Math.Max(
                            1f,
                            cell.Width - table.LeftPadding - table.RightPadding);
                        for (var shapeIndex = 1; shapeIndex <= inlineShapes.Count; shapeIndex++)
                        {
                            try
                            {
                                picture = inlineShapes[shapeIndex];
                                // Pictures are only shrunk, never enlarged; locking the aspect
                                // ratio makes the height follow the new width.
                                if (picture.Width > availablePictureWidth)
                                {
                                    picture.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoTrue;
                                    picture.Width = availablePictureWidth;
                                }
                            }
                            catch (COMException)
                            {
                                // Leave non-standard/image-backed shapes at their original size.
                            }
                            finally
                            {
                                ComRelease.Final(picture);
                                picture = null;
                            }
                        }
                    }
                    catch (COMException)
                    {
                        // Keep the other cells if one cell's shape collection is unexpected.
                    }
                    finally
                    {
                        ComRelease.Final(inlineShapes);
                        inlineShapes = null;
                        ComRelease.Final(cellRange);
                        cellRange = null;
                        ComRelease.Final(cell);
                        cell = null;
                    }
                }

                // The picture grid gets a single line on every edge that has none.
                EnsureFullGridBorders(table);
            }
            finally
            {
                ComRelease.Final(picture);
                ComRelease.Final(inlineShapes);
                ComRelease.Final(cellRange);
                ComRelease.Final(cell);
                ComRelease.Final(cells);
                ComRelease.Final(paragraphFormat);
                ComRelease.Final(tableRange);
                ComRelease.Final(rows);
            }
        }

        /// <summary>
        /// Centres every paragraph of a cell with all indents zeroed, and sets the caption size on
        /// paragraphs that have text but no inline shape.
        /// </summary>
        private static void NormalizePictureLayoutCellParagraphs(
            Microsoft.Office.Interop.Word.Range cellRange,
            float captionFontSize)
        {
            Microsoft.Office.Interop.Word.Paragraphs paragraphs = null;
            Microsoft.Office.Interop.Word.Paragraph paragraph = null;
            Microsoft.Office.Interop.Word.Range paragraphRange = null;
            Microsoft.Office.Interop.Word.ParagraphFormat paragraphFormat = null;
            Microsoft.Office.Interop.Word.InlineShapes inlineShapes = null;
            Microsoft.Office.Interop.Word.Font font = null;
            try
            {
                paragraphs = cellRange.Paragraphs;
                for (var index = 1; index <= paragraphs.Count; index++)
                {
                    try
                    {
                        paragraph = paragraphs[index];
                        paragraphRange = paragraph.Range;
                        paragraphFormat = paragraphRange.ParagraphFormat;
                        paragraphFormat.LeftIndent = 0f;
                        paragraphFormat.RightIndent = 0f;
                        paragraphFormat.FirstLineIndent = 0f;
                        paragraphFormat.CharacterUnitLeftIndent = 0f;
                        paragraphFormat.CharacterUnitRightIndent = 0f;
                        paragraphFormat.CharacterUnitFirstLineIndent = 0f;
                        paragraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter;

                        inlineShapes = paragraphRange.InlineShapes;
                        var captionText = paragraphRange.Text
                            .Replace("\r", string.Empty)
                            .Replace("\x07", string.Empty)
                            .Trim();
                        // A caption is a paragraph with visible text and no shape; picture
                        // paragraphs keep their font size.
                        if (inlineShapes.Count == 0 && captionText.Length > 0)
                        {
                            font = paragraphRange.Font;
                            font.Size = captionFontSize;
                        }
                    }
                    catch (COMException)
                    {
                        // Keep processing other caption paragraphs.
                    }
                    finally
                    {
                        ComRelease.Final(font);
                        font = null;
                        ComRelease.Final(inlineShapes);
                        inlineShapes = null;
                        ComRelease.Final(paragraphFormat);
                        paragraphFormat = null;
                        ComRelease.Final(paragraphRange);
                        paragraphRange = null;
                        ComRelease.Final(paragraph);
                        paragraph = null;
                    }
                }
            }
            finally
            {
                ComRelease.Final(font);
                ComRelease.Final(inlineShapes);
                ComRelease.Final(paragraphFormat);
                ComRelease.Final(paragraphRange);
                ComRelease.Final(paragraph);
                ComRelease.Final(paragraphs);
            }
        }

        /// <summary>
        /// Returns the first size in the descending list of Chinese named sizes that is smaller
        /// than the body size by more than 0.05 pt. Examples: a 12 pt body gives 10.5, 10.5 gives
        /// 9, and 11 gives 10.5.
        /// </summary>
        private static float GetNextSmallerChineseFontSize(float bodyFontSize)
        {
            var fontSizes = new[]
            {
                42f,   // 初号
                36f,   // 小初号
                26f,   // 一号
                24f,   // 小一号
                22f,   // 二号
                18f,   // 小二号
                16f,   // 三号
                15f,   // 小三号
                14f,   // 四号
                12f,   // 小四号
                10.5f, // 五号
                9f,    // 小五号
                7.5f,  // 六号
                6.5f,  // 小六号
                5.5f,  // 七号
                5f,    // 八号
            };
            // A non-positive size or Word's wdUndefined, which signals mixed sizes, falls back to
            // 12 pt.
            var current = bodyFontSize > 0f && (int)bodyFontSize != (int)Microsoft.Office.Interop.Word.WdConstants.wdUndefined
                ? bodyFontSize
                : 12f;
            for (var index = 0; index < fontSizes.Length; index++)
            {
                // The 0.05 pt margin keeps a list size equal to the body size, up to float
                // rounding, from being picked.
                if (fontSizes[index] < current - 0.05f)
                {
                    return fontSizes[index];
                }
            }

            // Bodies at or below 5.05 pt find no smaller size and get the smallest, 5 pt.
            return 5f;
        }

        /// <summary>
        /// Guarantees the basics of a data table: no row indent, no paragraph indents, the sample's
        /// borders, then a line on every remaining edge. Each step has its own try, so one rejected
        /// property does not skip the rest.
        /// </summary>
        private static void NormalizeDataTableEssentials(
            Microsoft.Office.Interop.Word.Table table,
            TargetTableFormattingProfile profile)
        {
            Microsoft.Office.Interop.Word.Rows rows = null;
            Microsoft.Office.Interop.Word.Range tableRange = null;
            Microsoft.Office.Interop.Word.ParagraphFormat paragraphFormat = null;
            try
            {
                try
                {
                    rows = table.Rows;
                    rows.LeftIndent = 0f;
                }
                catch (COMException)
                {
                    // Preserve the pasted table if this property is unavailable.
                }
                finally
                {
                    ComRelease.Final(rows);
                    rows = null;
                }

                try
                {
                    tableRange = table.Range;
                    paragraphFormat = tableRange.ParagraphFormat;
                    paragraphFormat.LeftIndent = 0f;
                    paragraphFormat.RightIndent = 0f;
                    paragraphFormat.FirstLineIndent = 0f;
                    paragraphFormat.CharacterUnitLeftIndent = 0f;
                    paragraphFormat.CharacterUnitRightIndent = 0f;
                    paragraphFormat.CharacterUnitFirstLineIndent = 0f;
                }
                catch (COMException)
                {
                    // Keep cell contents readable if paragraph formatting cannot be read.
                }
                finally
                {
                    ComRelease.Final(paragraphFormat);
                    paragraphFormat = null;
                    ComRelease.Final(tableRange);
                    tableRange = null;
                }

                try
                {
                    ApplyTableBorders(table, profile?.Borders);
                }
                catch (COMException)
                {
                    // Borders remain imported even if the host rejects one border update.
                }

                // Runs after the captured borders are applied, so every one of the six edges ends
                // with a line, including one the sample set to none.
                EnsureFullGridBorders(table);
            }
            finally
            {
                ComRelease.Final(paragraphFormat);
                ComRelease.Final(tableRange);
                ComRelease.Final(rows);
            }
        }

        /// <summary>
        /// True when any of the six table-level edges has a line style other than none or
        /// wdUndefined; edges that fail with a COM error are treated as invisible.
        /// </summary>
        private static bool TableHasVisibleBorders(Microsoft.Office.Interop.Word.Table table)
        {
            var borderTypes = new[]
            {
                Microsoft.Office.Interop.Word.WdBorderType.wdBorderTop,
                Microsoft.Office.Interop.Word.WdBorderType.wdBorderLeft,
                Microsoft.Office.Interop.Word.WdBorderType.wdBorderBottom,
                Microsoft.Office.Interop.Word.WdBorderType.wdBorderRight,
                Microsoft.Office.Interop.Word.WdBorderType.wdBorderHorizontal,
                Microsoft.Office.Interop.Word.WdBorderType.wdBorderVertical,
            };
            Microsoft.Office.Interop.Word.Borders borders = null;
            Microsoft.Office.Interop.Word.Border border = null;
            try
            {
                borders = table.Borders;
                for (var index = 0; index < borderTypes.Length; index++)
                {
                    try
                    {
                        border = borders[borderTypes[index]];
                        switch (border.LineStyle)
                        {
                            case Microsoft.Office.Interop.Word.WdLineStyle.wdLineStyleNone:
                            case (Microsoft.Office.Interop.Word.WdLineStyle)Microsoft.Office.Interop.Word.WdConstants.wdUndefined:
                                break;
                            default:
                                return true;
                        }
                    }
                    catch (COMException)
                    {
                    }
                    finally
                    {
                        ComRelease.Final(border);
                        border = null;
                    }
                }

                return false;
            }
            finally
            {
                ComRelease.Final(border);
                ComRelease.Final(borders);
            }
        }

        /// <summary>
        /// Gives each of the six edges that is none or wdUndefined a 0.5 pt single automatic line;
        /// edges that already have a style keep it.
        /// </summary>
        private static void EnsureFullGridBorders(Microsoft.Office.Interop.Word.Table table)
        {
            var borderTypes = new[]
            {
                Microsoft.Office.Interop.Word.WdBorderType.wdBorderTop,
                Microsoft.Office.Interop.Word.WdBorderType.wdBorderLeft,
                Microsoft.Office.Interop.Word.WdBorderType.wdBorderBottom,
                Microsoft.Office.Interop.Word.WdBorderType.wdBorderRight,
                Microsoft.Office.Interop.Word.WdBorderType.wdBorderHorizontal,
                Microsoft.Office.Interop.Word.WdBorderType.wdBorderVertical,
            };
            Microsoft.Office.Interop.Word.Borders borders = null;
            Microsoft.Office.Interop.Word.Border border = null;
            try
            {
                borders = table.Borders;
                for (var index = 0; index < borderTypes.Length; index++)
                {
                    try
                    {
                        border = borders[borderTypes[index]];
                        var lineStyle = border.LineStyle;
                        if (lineStyle == Microsoft.Office.Interop.Word.WdLineStyle.wdLineStyleNone || lineStyle == (Microsoft.Office.Interop.Word.WdLineStyle)Microsoft.Office.Interop.Word.WdConstants.wdUndefined)
                        {
                            border.LineStyle = Microsoft.Office.Interop.Word.WdLineStyle.wdLineStyleSingle;
                            border.LineWidth = Microsoft.Office.Interop.Word.WdLineWidth.wdLineWidth050pt;
                            border.Color = Microsoft.Office.Interop.Word.WdColor.wdColorAutomatic;
                        }
                    }
                    catch (COMException)
                    {
                        // Unknown row-specific borders should not stop the rest of the import.
                    }
                    finally
                    {
                        ComRelease.Final(border);
                        border = null;
                    }
                }
            }
            finally
            {
                ComRelease.Final(border);
                ComRelease.Final(borders);
            }
        }

        /// <summary>
        /// Copies the captured edges onto a table and does nothing for a null or empty list. Width
        /// and colour are only set for edges whose captured style has a line.
        /// </summary>
        private static void ApplyTableBorders(
            Microsoft.Office.Interop.Word.Table table,
            IReadOnlyList<TargetTableBorderFormattingProfile> profiles)
        {
            if (profiles == null || profiles.Count == 0)
            {
                return;
            }

            Microsoft.Office.Interop.Word.Borders borders = null;
            Microsoft.Office.Interop.Word.Border border = null;
            try
            {
                borders = table.Borders;
                for (var index = 0; index < profiles.Count; index++)
                {
                    try
                    {
                        var profile = profiles[index];
                        border = borders[profile.Type];
                        border.LineStyle = profile.LineStyle;
                        if (profile.LineStyle != Microsoft.Office.Interop.Word.WdLineStyle.wdLineStyleNone)
                        {
                            border.LineWidth = profile.LineWidth;
                            border.Color = profile.Color;
                        }
                    }
                    catch (COMException)
                    {
                        // Continue so the table still receives the remaining captured border edges.
                    }
                    finally
                    {
                        ComRelease.Final(border);
                        border = null;
                    }
                }
            }
            finally
            {
                ComRelease.Final(border);
                ComRelease.Final(borders);
            }
        }

        /// <summary>
        /// Gives each inserted picture paragraph outside tables the target's picture paragraph
        /// formatting (or centred Normal when the target has no picture). Only pictures are fitted
        /// to the text width; charts and embedded objects keep their size.
        /// </summary>
        private static void ApplyInsertedImageFormatting(
            Microsoft.Office.Interop.Word.Document document,
            Microsoft.Office.Interop.Word.Range insertedRange,
            TargetImageFormattingProfile profile)
        {
            // Holds the starts of paragraphs already handled, so a paragraph with several shapes
            // is formatted once. The starts stay valid because only formatting and sizes change
            // here, never the text.
            var formattedParagraphs = new HashSet<int>();
            Microsoft.Office.Interop.Word.InlineShapes inlineShapes = null;
            Microsoft.Office.Interop.Word.InlineShape inlineShape = null;
            Microsoft.Office.Interop.Word.Range shapeRange = null;
            try
            {
                inlineShapes = insertedRange.InlineShapes;
                var count = inlineShapes.Count;
                for (var index = 1; index <= count; index++)
                {
                    try
                    {
                        inlineShape = inlineShapes[index];
                        shapeRange = inlineShape.Range;
                        FormatImageParagraph(
                            document,
                            shapeRange,
                            profile,
                            formattedParagraphs,
                            IsPictureShape(inlineShape.Type));
                    }
                    catch (COMException)
                    {
                        // One picture paragraph Word cannot format does not stop the others.
                    }
                    finally
                    {
                        ComRelease.Final(shapeRange);
                        shapeRange = null;
                        ComRelease.Final(inlineShape);
                        inlineShape = null;
                    }
                }
            }
            finally
            {
                ComRelease.Final(shapeRange);
                ComRelease.Final(inlineShape);
                ComRelease.Final(inlineShapes);
            }
        }

        /// <summary>
        /// Applies the picture sample to the paragraph around one shape: style, cleared direct
        /// formatting and list numbering, then the sample's alignment, indents, spacing and keep
        /// options, or centred with no first-line indent when there is no sample. Optionally the
        /// pictures are then fitted to the text width.
        /// </summary>
        private static void FormatImageParagraph(
            Microsoft.Office.Interop.Word.Document document,
            Microsoft.Office.Interop.Word.Range imageRange,
            TargetImageFormattingProfile profile,
            ISet<int> formattedParagraphs,
            bool resizeInlinePictures)
        {
            Microsoft.Office.Interop.Word.Paragraphs paragraphs = null;
            Microsoft.Office.Interop.Word.Paragraph paragraph = null;
            Microsoft.Office.Interop.Word.Range paragraphRange = null;
            Microsoft.Office.Interop.Word.ParagraphFormat paragraphFormat = null;
            Microsoft.Office.Interop.Word.Font font = null;
            Microsoft.Office.Interop.Word.ListFormat listFormat = null;
            try
            {
                paragraphs = imageRange.Paragraphs;
                if (paragraphs.Count == 0)
                {
                    return;
                }

                paragraph = paragraphs[1];
                paragraphRange = paragraph.Range;
                // Add returns false for a start already handled, which ends the call for a second
                // shape in the same paragraph.
                if (!formattedParagraphs.Add(paragraphRange.Start))
                {
                    return;
                }

                // Image paragraphs inside tables are left to the table formatting.
                if (paragraphRange.get_Information(
                        Microsoft.Office.Interop.Word.WdInformation.wdWithInTable))
                {
                    return;
                }

                // The style is applied first and direct formatting reset afterwards, so the sample
                // values set below land on a clean paragraph.
                object paragraphStyle = string.IsNullOrWhiteSpace(profile?.ParagraphStyleName)
                    ? (object)Microsoft.Office.Interop.Word.WdBuiltinStyle.wdStyleNormal
                    : profile.ParagraphStyleName;
                paragraphRange.set_Style(ref paragraphStyle);
                paragraphFormat = paragraphRange.ParagraphFormat;
                paragraphFormat.Reset();

                font = paragraphRange.Font;
                font.Reset();

                // Detach the pasted paragraph from lists so the image paragraph carries no
                // list number or list indentation.
                listFormat = paragraphRange.ListFormat;
                listFormat.RemoveNumbers(
                    Microsoft.Office.Interop.Word.WdNumberType.wdNumberParagraph);

                if (profile == null)
                {
                    paragraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter;
                    paragraphFormat.FirstLineIndent = 0f;
                }
                else
                {
                    paragraphFormat.Alignment = profile.Alignment;
                    paragraphFormat.LeftIndent = profile.LeftIndent;
                    paragraphFormat.RightIndent = profile.RightIndent;
                    paragraphFormat.FirstLineIndent = profile.FirstLineIndent;
                    paragraphFormat.SpaceBefore = profile.SpaceBefore;
                    paragraphFormat.SpaceAfter = profile.SpaceAfter;
                    // The rule is set before the value because changing the rule can change
                    // LineSpacing; setting the value second keeps the sample's number.
                    paragraphFormat.LineSpacingRule = profile.LineSpacingRule;
                    paragraphFormat.LineSpacing = profile.LineSpacing;
                    paragraphFormat.KeepTogether = profile.KeepTogether;
                    paragraphFormat.KeepWithNext = profile.KeepWithNext;
                }

                if (resizeInlinePictures)
                {
                    // Runs after the indents are set, since the fitting width subtracts this
                    // paragraph's indents.
                    FitInlinePicturesToTextWidth(document, paragraphRange);
                }
            }
            finally
            {
                ComRelease.Final(listFormat);
                ComRelease.Final(font);
                ComRelease.Final(paragraphFormat);
                ComRelease.Final(paragraphRange);
                ComRelease.Final(paragraph);
                ComRelease.Final(paragraphs);
            }
        }

        /// <summary>
        /// Scales all inline shapes of a paragraph by one factor when their combined width exceeds
        /// the text width. Example: an A4 page of 595.3 pt with 90 pt margins and no indents allows
        /// 415.3 pt; pictures of 300 and 250 pt total 550, scale by about 0.755, and become about
        /// 226.5 and 188.8 pt.
        /// </summary>
        private static void FitInlinePicturesToTextWidth(
            Microsoft.Office.Interop.Word.Document document,
            Microsoft.Office.Interop.Word.Range paragraphRange)
        {
            Microsoft.Office.Interop.Word.InlineShapes inlineShapes = null;
            Microsoft.Office.Interop.Word.InlineShape inlineShape = null;
            Microsoft.Office.Interop.Word.PageSetup pageSetup = null;
            Microsoft.Office.Interop.Word.ParagraphFormat paragraphFormat = null;
            try
            {
                inlineShapes = paragraphRange.InlineShapes;
                var count = inlineShapes.Count;
                if (count == 0)
                {
                    return;
                }

                pageSetup = document.PageSetup;
                paragraphFormat = paragraphRange.ParagraphFormat;
                // Negative indents are not added back, so they never widen the space beyond the
                // margins.
                var availableWidth =
                    pageSetup.PageWidth -
                    pageSetup.LeftMargin -
                    pageSetup.RightMargin -
                    Math.Max(0f, paragraphFormat.LeftIndent) -
                    Math.Max(0f, paragraphFormat.RightIndent);
                var pictureWidth = 0f;
                for (var index = 1; index <= count; index++)
                {
                    try
                    {
                        inlineShape = inlineShapes[index];
                        pictureWidth += inlineShape.Width;
                    }
                    finally
                    {
                        ComRelease.Final(inlineShape);
                        inlineShape = null;
                    }
                }

                // A non-positive available width, when margins and indents exceed the page, leaves
                // sizes alone, as does a total that already fits.
                if (availableWidth <= 0f || pictureWidth <= availableWidth)
                {
                    return;
                }

                var scale = availableWidth / pictureWidth;
                for (var index = 1; index <= count; index++)
                {
                    try
                    {
                        inlineShape = inlineShapes[index];
                        inlineShape.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoTrue;
                        inlineShape.Width = inlineShape.Width * scale;
                    }
                    catch (COMException)
                    {
                        // Continue with the remaining pictures; one unsupported shape type
                        // should not stop the rest.
                    }
                    finally
                    {
                        ComRelease.Final(inlineShape);
                        inlineShape = null;
                    }
                }
            }
            finally
            {
                ComRelease.Final(paragraphFormat);
                ComRelease.Final(pageSetup);
                ComRelease.Final(inlineShape);
                ComRelease.Final(inlineShapes);
            }
        }

        /// <summary>
        /// Reports progress and then polls for cancellation, throwing
        /// StructuredContentImportCancelledException when it is requested. Cancellation therefore
        /// takes effect only at these step boundaries, and the edits made so far stay in the
        /// document.
        /// </summary>
        private static void ReportProgress(
            Action<int, int> reportProgress,
            Func<bool> isCancellationRequested,
            int completed,
            int total)
        {
            reportProgress?.Invoke(completed, total);
            if (isCancellationRequested != null && isCancellationRequested())
            {
                throw new StructuredContentImportCancelledException();
            }
        }

        /// <summary>
        /// Builds a message of the stage name, the exception message or a fixed text when it is
        /// blank, and for COM errors the HRESULT as eight hex digits; for example E_FAIL,
        /// -2147467259, prints as 0x80004005.
        /// </summary>
        private static string DescribeInsertException(string stage, Exception exception)
        {
            var detail = string.IsNullOrWhiteSpace(exception.Message)
                ? "Word 未提供详细错误。"
                : exception.Message;
            if (exception is COMException comException)
            {
                return $"{stage}失败：{detail}（HRESULT 0x{comException.ErrorCode:X8}）";
            }

            return $"{stage}失败：{detail}";
        }

        /// <summary>
        /// Copies the source into a per-user temporary folder under a new GUID name, keeping its
        /// extension or using .docx when it has none; for example report.doc becomes source-&lt;32
        /// hex digits&gt;.doc. overwrite is false, so a name clash throws instead of replacing a
        /// file.
        /// </summary>
        private static string CreateSourceWorkingCopy(string sourcePath)
        {
            var directory = Path.Combine(Path.GetTempPath(), "PrideDor.WordAddIn", "SmartInsert");
            Directory.CreateDirectory(directory);
            var extension = Path.GetExtension(sourcePath);
            if (string.IsNullOrWhiteSpace(extension))
            {
                extension = ".docx";
            }

            var workingPath = Path.Combine(
                directory,
                "source-" + Guid.NewGuid().ToString("N") + extension);
            File.Copy(sourcePath, workingPath, overwrite: false);
            return workingPath;
        }

        /// <summary>
        /// Deletes a temporary file, ignoring a blank path and any failure to delete.
        /// </summary>
        private static void DeleteTemporaryFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                File.Delete(path);
            }
            catch
            {
                // The temporary file is recreated with a unique name for each import.
            }
        }

        /// <summary>
        /// Merges heading and emphasis items into one list ordered by source paragraph, so Insert
        /// can match them in a single forward pass.
        /// </summary>
        private static List<FormattingRequest> BuildFormattingRequests(StructuredContentPlan plan)
        {
            var requests = new List<FormattingRequest>();
            foreach (var item in plan.Items)
            {
                requests.Add(new FormattingRequest
                {
                    SourceIndex = item.SourceIndex,
                    Text = item.Text,
                    Description = $"标题“{item.Text}”",
                    Heading = item,
                });
            }

            foreach (var item in plan.EmphasisItems)
            {
                requests.Add(new FormattingRequest
                {
                    SourceIndex = item.SourceIndex,
                    Text = item.Text,
                    Description = "正文强调格式",
                    Emphasis = item,
                });
            }

            // OrderBy is stable, so for an equal index a heading comes before an emphasis item;
            // ReadPlan does not produce both for one paragraph.
            return requests.OrderBy(item => item.SourceIndex).ToList();
        }

        /// <summary>
        /// Returns the paragraph at the given ordinal among the inserted paragraphs when its text
        /// matches once whitespace and cell marks are ignored. Null is returned for an index out of
        /// range, a text mismatch or a COM error. The result is a Duplicate, owned by the caller,
        /// while the paragraph's own range is released here.
        /// </summary>
        private static Microsoft.Office.Interop.Word.Range TryGetParagraphRangeBySourceIndex(
            Microsoft.Office.Interop.Word.Paragraphs paragraphs,
            int sourceIndex,
            string expectedText)
        {
            if (paragraphs == null || sourceIndex < 1 || sourceIndex > paragraphs.Count)
            {
                return null;
            }

            Microsoft.Office.Interop.Word.Paragraph paragraph = null;
            Microsoft.Office.Interop.Word.Range range = null;
            try
            {
                paragraph = paragraphs[sourceIndex];
                range = paragraph.Range;
                if (!string.Equals(
                        NormalizeMarkerText(range.Text),
                        NormalizeMarkerText(expectedText),
                        StringComparison.Ordinal))
                {
                    return null;
                }

                return range.Duplicate;
            }
            catch (COMException)
            {
                return null;
            }
            finally
            {
                ComRelease.Final(range);
                ComRelease.Final(paragraph);
            }
        }

        /// <summary>
        /// Searches forward from searchPosition for a paragraph whose whole text matches
        /// expectedText, preferring one at the expected outline level and otherwise taking the
        /// first text match. On success searchPosition moves to the paragraph's end, so the next
        /// request searches after it. Throws for blank expected text or when nothing matches before
        /// searchEnd.
        /// </summary>
        private static Microsoft.Office.Interop.Word.Range FindParagraphRange(
            Microsoft.Office.Interop.Word.Document document,
            ref int searchPosition,
            int searchEnd,
            string expectedText,
            int? expectedHeadingLevel,
            string description)
        {
            var normalizedExpected = NormalizeMarkerText(expectedText);
            if (string.IsNullOrEmpty(normalizedExpected))
            {
                throw new InvalidOperationException($"无法定位空白的{description}。 ");
            }

            // Word's Find rejects search strings over 255 characters, so only the first 200 are
            // searched; the whole paragraph is compared afterwards. Carets are doubled because
            // Find treats ^ as the start of a special-character code.
            var searchText = expectedText.TrimEnd('\r', '\x07');
            if (searchText.Length > 200)
            {
                searchText = searchText.Substring(0, 200);
            }

            searchText = searchText.Replace("^", "^^");
            Microsoft.Office.Interop.Word.Range searchRange = null;
            Microsoft.Office.Interop.Word.Find find = null;
            Microsoft.Office.Interop.Word.Paragraphs paragraphs = null;
            Microsoft.Office.Interop.Word.Paragraph paragraph = null;
            Microsoft.Office.Interop.Word.Range paragraphRange = null;
            Microsoft.Office.Interop.Word.Range textOnlyParagraphFallback = null;
            try
            {
                var localPosition = searchPosition;
                while (localPosition < searchEnd)
                {
                    try
                    {
                        searchRange = document.Range(localPosition, searchEnd);
                        find = searchRange.Find;
                        find.ClearFormatting();
                        find.Text = searchText;
                        find.Forward = true;
                        find.Wrap = Microsoft.Office.Interop.Word.WdFindWrap.wdFindStop;
                        find.Format = false;
                        find.MatchCase = false;
                        find.MatchWholeWord = false;
                        find.MatchWildcards = false;
                        // On success Execute moves searchRange onto the match, which is why its
                        // paragraphs are read next.
                        if (!find.Execute(
                                FindText: searchText,
                                MatchCase: false,
                                MatchWholeWord: false,
                                MatchWildcards: false,
                                MatchSoundsLike: false,
                                MatchAllWordForms: false,
                                Forward: true,
                                Wrap: Microsoft.Office.Interop.Word.WdFindWrap.wdFindStop,
                                Format: false))
                        {
                            break;
                        }

                        paragraphs = searchRange.Paragraphs;
                        if (paragraphs.Count == 0)
                        {
                            break;
                        }

                        paragraph = paragraphs[1];
                        paragraphRange = paragraph.Range;
                        // The next search starts after the whole paragraph containing the match;
                        // if that would not move forward, one position is added so the loop always
                        // progresses.
                        var nextPosition = Math.Max(searchRange.End, paragraphRange.End);
                        localPosition = nextPosition > localPosition ? nextPosition : localPosition + 1;

                        // Find only hits a piece of text, so the whole paragraph must match after
                        // normalising. A search for Intro that lands in an Introduction paragraph
                        // is skipped.
                        if (!string.Equals(
                                NormalizeMarkerText(paragraphRange.Text),
                                normalizedExpected,
                                StringComparison.Ordinal))
                        {
                            continue;
                        }

                        // A match at the expected level, or any text match when no level is
                        // expected, is returned at once; otherwise the first text match is kept as
                        // a fallback.
                        if (!expectedHeadingLevel.HasValue ||
                            (int)paragraph.OutlineLevel == expectedHeadingLevel.Value)
                        {
                            var paragraphResult = paragraphRange.Duplicate;
                            searchPosition = paragraphRange.End;
                            return paragraphResult;
                        }

                        if (textOnlyParagraphFallback == null)
                        {
                            textOnlyParagraphFallback = paragraphRange.Duplicate;
                        }
                    }
                    finally
                    {
                        ComRelease.Final(paragraphRange);
                        paragraphRange = null;
                        ComRelease.Final(paragraph);
                        paragraph = null;
                        ComRelease.Final(paragraphs);
                        paragraphs = null;
                        ComRelease.Final(find);
                        find = null;
                        ComRelease.Final(searchRange);
                        searchRange = null;
                    }
                }

                // The fallback is used only after the whole span has been searched without a level
                // match.
                if (textOnlyParagraphFallback != null)
                {
                    var result = textOnlyParagraphFallback;
                    textOnlyParagraphFallback = null;
                    searchPosition = result.End;
                    return result;
                }

                throw new InvalidOperationException($"无法按预览顺序定位{description}。 ");
            }
            finally
            {
                ComRelease.Final(paragraphRange);
                ComRelease.Final(paragraph);
                ComRelease.Final(paragraphs);
                ComRelease.Final(find);
                ComRelease.Final(searchRange);
                ComRelease.Final(textOnlyParagraphFallback);
            }
        }

        /// <summary>
        /// Places a zero-length bookmark at the start of each source paragraph named by the plan,
        /// in plan order, and returns the bookmark names keyed by source index, split into heading
        /// and emphasis maps. Throws when any planned paragraph cannot be found.
        /// </summary>
        private static SourceMarkers CreateSourceMarkers(
            Microsoft.Office.Interop.Word.Document sourceDocument,
            StructuredContentPlan plan)
        {
            // Twelve hex characters of a new GUID make each call's names distinct; with the
            // three-letter prefix and six-digit index each name is 21 characters long and starts
            // with a letter.
            var token = Guid.NewGuid().ToString("N").Substring(0, 12);
            var headingMarkers = new Dictionary<int, string>();
            var emphasisMarkers = new Dictionary<int, string>();
            var requests = new List<SourceMarkerRequest>();
            for (var index = 0; index < plan.Items.Count; index++)
            {
                var item = plan.Items[index];
                requests.Add(new SourceMarkerRequest
                {
                    SourceIndex = item.SourceIndex,
                    Text = item.Text,
                    HeadingLevel = item.HeadingLevel,
                    MarkerName = "BFH" + token + index.ToString("D6"),
                    Description = $"标题“{item.Text}”",
                });
            }

            for (var index = 0; index < plan.EmphasisItems.Count; index++)
            {
                var item = plan.EmphasisItems[index];
                requests.Add(new SourceMarkerRequest
                {
                    SourceIndex = item.SourceIndex,
                    Text = item.Text,
                    MarkerName = "BFE" + token + index.ToString("D6"),
                    Description = "正文强调格式",
                });
            }

            requests = requests.OrderBy(item => item.SourceIndex).ToList();
            if (requests.Count == 0)
            {
                return new SourceMarkers(headingMarkers, emphasisMarkers);
            }

            Microsoft.Office.Interop.Word.Range content = null;
            Microsoft.Office.Interop.Word.Paragraphs paragraphs = null;
            Microsoft.Office.Interop.Word.Paragraph paragraph = null;
            Microsoft.Office.Interop.Word.Range paragraphRange = null;
            Microsoft.Office.Interop.Word.Bookmarks bookmarks = null;
            Microsoft.Office.Interop.Word.Bookmark bookmark = null;
            Microsoft.Office.Interop.Word.Range markerRange = null;
            object markerRangeObject = null;
            try
            {
                content = sourceDocument.Content;
                paragraphs = content.Paragraphs;
                bookmarks = sourceDocument.Bookmarks;
                var nextRequest = 0;
                var paragraphCount = paragraphs.Count;
                // A single forward pass, so each request can only match a paragraph after the
                // previous request's match; the planned order has to follow the document's order.
                for (var index = 1; index <= paragraphCount && nextRequest < requests.Count; index++)
                {
                    try
                    {
                        paragraph = paragraphs[index];
                        paragraphRange = paragraph.Range;
                        var request = requests[nextRequest];
                        if (!string.Equals(
                                NormalizeMarkerText(paragraphRange.Text),
                                NormalizeMarkerText(request.Text),
                                StringComparison.Ordinal))
                        {
                            continue;
                        }

                        // Headings must also sit at their planned outline level; emphasis requests
                        // have no level and match on text alone.
                        if (request.HeadingLevel.HasValue &&
                            (int)paragraph.OutlineLevel != request.HeadingLevel.Value)
                        {
                            continue;
                        }

                        // A collapsed range at the paragraph start is created as object, because
                        // Bookmarks.Add takes the range by reference.
                        markerRangeObject = sourceDocument.Range(
                            paragraphRange.Start,
                            paragraphRange.Start);
                        markerRange = (Microsoft.Office.Interop.Word.Range)markerRangeObject;
                        bookmark = bookmarks.Add(request.MarkerName, ref markerRangeObject);
                        if (request.HeadingLevel.HasValue)
                        {
                            headingMarkers[request.SourceIndex] = request.MarkerName;
                        }
                        else
                        {
                            emphasisMarkers[request.SourceIndex] = request.MarkerName;
                        }

                        nextRequest++;
                    }
                    finally
                    {
                        ComRelease.Final(bookmark);
                        bookmark = null;
                        ComRelease.Final(markerRange);
                        markerRange = null;
                        ComRelease.Final(paragraphRange);
                        paragraphRange = null;
                        ComRelease.Final(paragraph);
                        paragraph = null;
                    }
                }

                // Any request left unmatched means the document no longer matches the plan, and
                // the error names the first such request.
                if (nextRequest < requests.Count)
                {
                    var request = requests[nextRequest];
                    throw new InvalidOperationException($"无法按预览顺序在 Word 中定位{request.Description}。请确认来源文件未在预览后被修改。");
                }

                return new SourceMarkers(headingMarkers, emphasisMarkers);
            }
            finally
            {
                ComRelease.Final(bookmark);
                ComRelease.Final(markerRange);
                ComRelease.Final(paragraphRange);
                ComRelease.Final(paragraph);
                ComRelease.Final(bookmarks);
                ComRelease.Final(paragraphs);
                ComRelease.Final(content);
            }
        }

        /// <summary>
        /// Removes every whitespace character, including paragraph marks, and the cell-end mark
        /// \x07, so Word text and plan text compare equal regardless of spacing; " Chapter 1\r\x07"
        /// becomes "Chapter1", and null gives an empty string.
        /// </summary>
        private static string NormalizeMarkerText(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            return new string(value.Where(character =>
                !char.IsWhiteSpace(character) && character != '\x07').ToArray());
        }

        /// <summary>
        /// Gives each heading its depth below the nearest preceding shallower heading, using a
        /// stack of open levels. Example: levels 2, 3, 3, 2, 4 give depths 0, 1, 1, 0, 1; skipping
        /// from 2 to 4 still nests only one deeper.
        /// </summary>
        private static void AssignRelativeDepths(IList<StructuredContentItem> headings)
        {
            var stack = new List<int>();
            for (var index = 0; index < headings.Count; index++)
            {
                var heading = headings[index];
                // Value requires every item to have a level, which holds for both ReadPlan methods
                // since they only add items that have one.
                var level = heading.HeadingLevel.Value;
                while (stack.Count > 0 && stack[stack.Count - 1] >= level)
                {
                    stack.RemoveAt(stack.Count - 1);
                }

                heading.RelativeDepth = stack.Count;
                stack.Add(level);
            }
        }

        /// <summary>
        /// Inserts title plus a paragraph mark at the prepared position, clears its list numbering,
        /// applies the heading style for targetHeadingLevel, and returns the position just after
        /// the new paragraph.
        /// </summary>
        private static int InsertGeneratedHeading(
            Microsoft.Office.Interop.Word.Document document,
            int insertionPosition,
            string title,
            int targetHeadingLevel)
        {
            Microsoft.Office.Interop.Word.Range documentRange = null;
            Microsoft.Office.Interop.Word.Range insertionRange = null;
            Microsoft.Office.Interop.Word.Range headingRange = null;
            Microsoft.Office.Interop.Word.ListFormat listFormat = null;
            try
            {
                documentRange = document.Content;
                var lengthBeforeInsert = documentRange.End;
                ComRelease.Final(documentRange);
                documentRange = null;

                insertionRange = document.Range(insertionPosition, insertionPosition);
                // The position is the start of an empty paragraph, so the title becomes its own
                // paragraph in front of it.
                insertionRange.InsertBefore(title + "\r");

                documentRange = document.Content;
                // Growth is measured from the document end instead of the range Word returns.
                // Example: position 50 and the title Report add 7 characters, and 57 is returned.
                var insertedLength = documentRange.End - lengthBeforeInsert;
                if (insertedLength <= 0)
                {
                    throw new InvalidOperationException("Word 未能创建文件名标题。 ");
                }

                var insertedEnd = Math.Min(insertionPosition + insertedLength, documentRange.End);
                headingRange = document.Range(insertionPosition, insertedEnd);
                listFormat = headingRange.ListFormat;
                listFormat.RemoveNumbers(Microsoft.Office.Interop.Word.WdNumberType.wdNumberParagraph);
                // GetHeadingStyle throws for a level outside 1–9, after the text is already in the
                // document.
                object headingStyle = GetHeadingStyle(targetHeadingLevel);
                headingRange.set_Style(ref headingStyle);
                return insertedEnd;
            }
            finally
            {
                ComRelease.Final(listFormat);
                ComRelease.Final(headingRange);
                ComRelease.Final(insertionRange);
                ComRelease.Final(documentRange);
            }
        }

        /// <summary>
        /// Turns a requested position into the start of an empty paragraph, since the pasted
        /// content's last paragraph ends on that paragraph's mark. A blank paragraph is reused as
        /// is; otherwise paragraph marks are inserted, and documentChanged reports that.
        /// </summary>
        private static int PrepareInsertionPosition(
            Microsoft.Office.Interop.Word.Document document,
            int requestedPosition,
            out bool documentChanged)
        {
            documentChanged = false;
            Microsoft.Office.Interop.Word.Range documentRange = null;
            Microsoft.Office.Interop.Word.Range paragraphRange = null;
            Microsoft.Office.Interop.Word.Paragraphs paragraphs = null;
            Microsoft.Office.Interop.Word.Paragraph paragraph = null;
            Microsoft.Office.Interop.Word.Range paragraphMarkRange = null;
            Microsoft.Office.Interop.Word.Range textRange = null;
            try
            {
                documentRange = document.Content;
                var documentStart = documentRange.Start;
                var documentEnd = documentRange.End;
                var maxInsertionPosition = Math.Max(documentStart, documentEnd - 1);
                // Clamped to [Start, End-1] so the position never lies on or past the final
                // paragraph mark.
                requestedPosition = Math.Max(documentStart, Math.Min(requestedPosition, maxInsertionPosition));

                textRange = document.Range(requestedPosition, requestedPosition);
                paragraphs = textRange.Paragraphs;
                if (paragraphs.Count == 0)
                {
                    return requestedPosition;
                }

                paragraph = paragraphs[1];
                paragraphRange = paragraph.Range;
                // A paragraph that is empty or holds only whitespace is reused from its start, and
                // nothing is inserted.
                if (string.IsNullOrWhiteSpace(TrimParagraphMarks(paragraphRange.Text)))
                {
                    return paragraphRange.Start;
                }

                // The source is copied without its final paragraph mark, so its last paragraph
                // takes the mark of the paragraph at the returned position. That paragraph is
                // always a new empty one, or the last source paragraph would run into its text.
                if (requestedPosition <= paragraphRange.Start)
                {
                    // A new mark at the start makes an empty paragraph in front of the text, and
                    // its start is returned.
                    paragraphMarkRange = document.Range(paragraphRange.Start, paragraphRange.Start);
                    paragraphMarkRange.InsertAfter("\r");
                    documentChanged = true;
                    return paragraphRange.Start;
                }

                // The last position before the paragraph mark; for "abcdef\r" spanning 10–17 it is
                // 16.
                var visibleTextEnd = Math.Max(paragraphRange.Start, paragraphRange.End - 1);
                if (requestedPosition >= visibleTextEnd)
                {
                    paragraphMarkRange = document.Range(visibleTextEnd, visibleTextEnd);
                    // The new mark ends the existing text, and the old mark now ends a new empty
                    // paragraph starting one position later, at 17 in the example.
                    paragraphMarkRange.InsertAfter("\r");
                    documentChanged = true;
                    return visibleTextEnd + 1;
                }

                // In the middle of text two marks split the paragraph around an empty one.
                // Example: "abcdef\r" at 10–17 with position 13 becomes "abc\r", an empty "\r" at
                // 14, then "def\r", and 14 is returned.
                paragraphMarkRange = document.Range(requestedPosition, requestedPosition);
                documentChanged = true;
                paragraphMarkRange.InsertAfter("\r\r");
                return requestedPosition + 1;
            }
            finally
            {
                ComRelease.Final(textRange);
                ComRelease.Final(paragraphMarkRange);
                ComRelease.Final(paragraph);
                ComRelease.Final(paragraphs);
                ComRelease.Final(paragraphRange);
                ComRelease.Final(documentRange);
            }
        }

        /// <summary>
        /// The local names of the document's styles, taken before the paste so that the styles it
        /// brings in can be told apart.
        /// </summary>
        private static HashSet<string> ReadStyleNames(Microsoft.Office.Interop.Word.Document document)
        {
            // Names compare case-insensitively under the current culture, so a style differing
            // only in case counts as already present.
            var names = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            Microsoft.Office.Interop.Word.Styles styles = null;
            Microsoft.Office.Interop.Word.Style style = null;
            try
            {
                styles = document.Styles;
                var count = styles.Count;
                for (var index = 1; index <= count; index++)
                {
                    try
                    {
                        object styleIndex = index;
                        style = styles[styleIndex];
                        var name = style.NameLocal;
                        if (!string.IsNullOrWhiteSpace(name))
                        {
                            names.Add(name);
                        }
                    }
                    finally
                    {
                        ComRelease.Final(style);
                        style = null;
                    }
                }
            }
            finally
            {
                ComRelease.Final(style);
                ComRelease.Final(styles);
            }

            return names;
        }

        /// <summary>
        /// Deletes the custom styles the paste brought in, after moving their uses in the inserted
        /// range to Normal, and returns how many went. Built-in styles stay, and so does a style
        /// Word refuses to delete.
        /// </summary>
        private static int RemoveNewForeignStyles(
            Microsoft.Office.Interop.Word.Document document,
            ISet<string> preInsertionStyleNames,
            Microsoft.Office.Interop.Word.Range insertedRange)
        {
            var foreignNames = new List<string>();
            var removed = 0;
            Microsoft.Office.Interop.Word.Styles styles = null;
            Microsoft.Office.Interop.Word.Style style = null;
            try
            {
                styles = document.Styles;
                var count = styles.Count;
                for (var index = 1; index <= count; index++)
                {
                    try
                    {
                        object styleIndex = index;
                        style = styles[styleIndex];
                        var name = style.NameLocal;
                        // Only custom styles whose names were not known before the paste qualify;
                        // built-in styles are never collected.
                        if (!string.IsNullOrWhiteSpace(name) &&
                            !style.BuiltIn &&
                            !preInsertionStyleNames.Contains(name))
                        {
                            foreignNames.Add(name);
                        }
                    }
                    finally
                    {
                        ComRelease.Final(style);
                        style = null;
                    }
                }

                // Deleted by name after the walk: deleting a linked style can take its partner
                // with it, which would shift the indexes of a walk still under way.
                for (var index = 0; index < foreignNames.Count; index++)
                {
                    try
                    {
                        object styleName = foreignNames[index];
                        style = styles[styleName];
                        // Uses inside the inserted range are moved off the style first, then it is
                        // deleted; removed counts only successful deletions.
                        TryReplaceForeignStyleUses(insertedRange, style);
                        style.Delete();
                        removed++;
                    }
                    catch (COMException)
                    {
                        // Already gone with its linked partner, or not deletable: kept as is.
                    }
                    finally
                    {
                        ComRelease.Final(style);
                        style = null;
                    }
                }
            }
            finally
            {
                ComRelease.Final(style);
                ComRelease.Final(styles);
            }

            return removed;
        }

        /// <summary>
        /// Moves uses of a pasted style inside the range away from it: paragraph and linked styles
        /// by setting the matched paragraphs to Normal, character styles by resetting the matched
        /// text's font. Other style types are left and give false. Returns true when at least one
        /// replacement was made.
        /// </summary>
        private static bool TryReplaceForeignStyleUses(
            Microsoft.Office.Interop.Word.Range insertedRange,
            Microsoft.Office.Interop.Word.Style foreignStyle)
        {
            if (insertedRange == null || foreignStyle == null)
            {
                return false;
            }

            Microsoft.Office.Interop.Word.WdStyleType styleType;
            try
            {
                styleType = foreignStyle.Type;
            }
            catch (COMException)
            {
                return false;
            }

            if (styleType != Microsoft.Office.Interop.Word.WdStyleType.wdStyleTypeParagraph &&
                styleType != Microsoft.Office.Interop.Word.WdStyleType.wdStyleTypeLinked &&
                styleType != Microsoft.Office.Interop.Word.WdStyleType.wdStyleTypeCharacter)
            {
                return false;
            }

            Microsoft.Office.Interop.Word.Range searchRange = null;
            Microsoft.Office.Interop.Word.Find find = null;
            Microsoft.Office.Interop.Word.Paragraphs paragraphs = null;
            Microsoft.Office.Interop.Word.Paragraph paragraph = null;
            Microsoft.Office.Interop.Word.Range replacementRange = null;
            Microsoft.Office.Interop.Word.Font characterFont = null;
            try
            {
                searchRange = insertedRange.Duplicate;
                var searchEnd = searchRange.End;
                var replacementCount = 0;
                while (searchRange.Start < searchEnd)
                {
                    find = searchRange.Find;
                    find.ClearFormatting();
                    object styleObject = foreignStyle;
                    find.set_Style(ref styleObject);
                    // For paragraph and linked styles the search text is a paragraph mark, so each
                    // hit lies in one styled paragraph; an empty search text with a style set
                    // finds any run in that character style.
                    find.Text = styleType == Microsoft.Office.Interop.Word.WdStyleType.wdStyleTypeCharacter
                        ? string.Empty
                        : "^p";
                    find.Forward = true;
                    find.Wrap = Microsoft.Office.Interop.Word.WdFindWrap.wdFindStop;
                    find.Format = true;
                    // Every argument is Missing, so Execute uses the Find properties set above,
                    // including the style filter.
                    var found = find.Execute(
                        FindText: Type.Missing,
                        MatchCase: Type.Missing,
                        MatchWholeWord: Type.Missing,
                        MatchWildcards: Type.Missing,
                        MatchSoundsLike: Type.Missing,
                        MatchAllWordForms: Type.Missing,
                        Forward: Type.Missing,
                        Wrap: Type.Missing,
                        Format: Type.Missing,
                        ReplaceWith: Type.Missing,
                        Replace: Type.Missing);
                    ComRelease.Final(find);
                    find = null;
                    if (!found)
                    {
                        break;
                    }

                    // The match bounds are saved before formatting, since the next search is
                    // placed after them.
                    var matchStart = searchRange.Start;
                    var matchEnd = searchRange.End;
                    if (styleType == Microsoft.Office.Interop.Word.WdStyleType.wdStyleTypeCharacter)
                    {
                        characterFont = searchRange.Font;
                        characterFont.Reset();
                        replacementCount++;
                    }
                    else
                    {
                        paragraphs = searchRange.Paragraphs;
                        if (paragraphs.Count > 0)
                        {
                            paragraph = paragraphs[1];
                            replacementRange = paragraph.Range;
                            object normalStyle = Microsoft.Office.Interop.Word.WdBuiltinStyle.wdStyleNormal;
                            replacementRange.set_Style(ref normalStyle);
                            replacementCount++;
                        }
                    }

                    ComRelease.Final(characterFont);
                    characterFont = null;
                    ComRelease.Final(replacementRange);
                    replacementRange = null;
                    ComRelease.Final(paragraph);
                    paragraph = null;
                    ComRelease.Final(paragraphs);
                    paragraphs = null;
                    // The next search starts at the match end, or one past the match start for a
                    // zero-length match, so the loop always moves forward and stops at the range
                    // end.
                    var nextStart = Math.Max(matchEnd, matchStart + 1);
                    if (nextStart >= searchEnd)
                    {
                        break;
                    }

                    searchRange.SetRange(nextStart, searchEnd);
                }

                return replacementCount > 0;
            }
            catch (COMException)
            {
                return false;
            }
            finally
            {
                ComRelease.Final(characterFont);
                ComRelease.Final(replacementRange);
                ComRelease.Final(paragraph);
                ComRelease.Final(paragraphs);
                ComRelease.Final(find);
                ComRelease.Final(searchRange);
            }
        }

        /// <summary>
        /// Maps each paragraph style id in styles.xml to its basedOn id and its own outline level;
        /// a package without styles.xml gives an empty map.
        /// </summary>
        private static Dictionary<string, OpenXmlParagraphStyle> ReadOpenXmlParagraphStyles(
            ZipArchive package,
            XNamespace word)
        {
            var result = new Dictionary<string, OpenXmlParagraphStyle>(StringComparer.Ordinal);
            var stylesEntry = package.GetEntry("word/styles.xml");
            if (stylesEntry == null)
            {
                return result;
            }

            XDocument styles;
            using (var stream = stylesEntry.Open())
            {
                styles = XDocument.Load(stream, LoadOptions.None);
            }

            foreach (var style in styles.Descendants(word + "style")
                .Where(item => string.Equals(
                    (string)item.Attribute(word + "type"),
                    "paragraph",
                    StringComparison.Ordinal)))
            {
                var styleId = (string)style.Attribute(word + "styleId");
                if (string.IsNullOrWhiteSpace(styleId))
                {
                    continue;
                }

                // A style id that occurs twice keeps the later definition.
                result[styleId] = new OpenXmlParagraphStyle
                {
                    BasedOnStyleId = (string)style.Element(word + "basedOn")?.Attribute(word + "val"),
                    OutlineLevel = ReadOpenXmlOutlineLevel(
                        style.Element(word + "pPr")?.Element(word + "outlineLvl"),
                        word)
                };
            }

            return result;
        }

        /// <summary>
        /// Follows the basedOn chain until a style with its own outline level is found. Example: a
        /// custom style based on a style with outlineLvl 1 resolves to 2. Unknown ids, blank ids
        /// and cycles give null, and a level of 0 stops the walk as body text.
        /// </summary>
        private static int? ResolveOpenXmlOutlineLevel(
            string styleId,
            IReadOnlyDictionary<string, OpenXmlParagraphStyle> styles,
            HashSet<string> visited)
        {
            if (string.IsNullOrWhiteSpace(styleId) ||
                !visited.Add(styleId) ||
                !styles.TryGetValue(styleId, out var style))
            {
                return null;
            }

            if (style.OutlineLevel.HasValue)
            {
                return style.OutlineLevel;
            }

            return ResolveOpenXmlOutlineLevel(style.BasedOnStyleId, styles, visited);
        }

        /// <summary>
        /// Converts OpenXML's zero-based outline level: 0–8 become 1–9, 9 and above become 0 (body
        /// text), and a missing, unparsable or negative value gives null; w:val="2" gives 3.
        /// </summary>
        private static int? ReadOpenXmlOutlineLevel(XElement outlineLevel, XNamespace word)
        {
            if (outlineLevel == null)
            {
                return null;
            }

            if (!int.TryParse((string)outlineLevel.Attribute(word + "val"), out var zeroBasedLevel) ||
                zeroBasedLevel < 0)
            {
                return null;
            }

            // OpenXML outline levels are zero-based; levels 9 and above (body text) map to 0.
            return zeroBasedLevel < 9 ? zeroBasedLevel + 1 : 0;
        }

        /// <summary>
        /// Maps a heading level of 1 to 9 to Word's built-in Heading style and throws
        /// ArgumentOutOfRangeException for any other level.
        /// </summary>
        private static Microsoft.Office.Interop.Word.WdBuiltinStyle GetHeadingStyle(int level)
        {
            switch (level)
            {
                case 1: return Microsoft.Office.Interop.Word.WdBuiltinStyle.wdStyleHeading1;
                case 2: return Microsoft.Office.Interop.Word.WdBuiltinStyle.wdStyleHeading2;
                case 3: return Microsoft.Office.Interop.Word.WdBuiltinStyle.wdStyleHeading3;
                case 4: return Microsoft.Office.Interop.Word.WdBuiltinStyle.wdStyleHeading4;
                case 5: return Microsoft.Office.Interop.Word.WdBuiltinStyle.wdStyleHeading5;
                case 6: return Microsoft.Office.Interop.Word.WdBuiltinStyle.wdStyleHeading6;
                case 7: return Microsoft.Office.Interop.Word.WdBuiltinStyle.wdStyleHeading7;
                case 8: return Microsoft.Office.Interop.Word.WdBuiltinStyle.wdStyleHeading8;
                case 9: return Microsoft.Office.Interop.Word.WdBuiltinStyle.wdStyleHeading9;
                default: throw new ArgumentOutOfRangeException(nameof(level));
            }
        }

        /// <summary>
        /// Removes only trailing paragraph and cell-end marks, keeping spaces; "Title\r\x07"
        /// becomes "Title", and null gives an empty string.
        /// </summary>
        private static string TrimParagraphMarks(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            return value.TrimEnd('\r', '\x07');
        }

        /// <summary>
        /// One paragraph style from styles.xml: its parent style id and its own outline level,
        /// which is 1–9, 0 for body text, or null when unset.
        /// </summary>
        private sealed class OpenXmlParagraphStyle
        {
            internal string BasedOnStyleId { get; set; }

            internal int? OutlineLevel { get; set; }
        }

        /// <summary>
        /// Bookmark names keyed by source paragraph index, kept separately for headings and
        /// emphasis paragraphs.
        /// </summary>
        private sealed class SourceMarkers
        {
            internal SourceMarkers(
                IReadOnlyDictionary<int, string> headingMarkers,
                IReadOnlyDictionary<int, string> emphasisMarkers)
            {
                HeadingMarkers = headingMarkers;
                EmphasisMarkers = emphasisMarkers;
            }

            internal IReadOnlyDictionary<int, string> HeadingMarkers { get; }

            internal IReadOnlyDictionary<int, string> EmphasisMarkers { get; }
        }

        /// <summary>
        /// One paragraph to mark in the source; HeadingLevel is null for emphasis, which decides
        /// the map it lands in and whether its outline level is checked.
        /// </summary>
        private sealed class SourceMarkerRequest
        {
            internal int SourceIndex { get; set; }

            internal string Text { get; set; }

            internal int? HeadingLevel { get; set; }

            internal string MarkerName { get; set; }

            internal string Description { get; set; }
        }

        /// <summary>
        /// One paragraph to restyle after the paste; BuildFormattingRequests sets exactly one of
        /// Heading and Emphasis, and Insert branches on whether Heading is null.
        /// </summary>
        private sealed class FormattingRequest
        {
            internal int SourceIndex { get; set; }

            internal string Text { get; set; }

            internal string Description { get; set; }

            internal StructuredContentItem Heading { get; set; }

            internal StructuredContentEmphasis Emphasis { get; set; }
        }
    }
}
