/*
 * Reads a tender source document once through Word interop and caches each non-empty paragraph:
 * its normalized text, character span, page, outline and numbering level, bold and centring, and a
 * table-of-contents hint. Every later query works on that cache. From it the session finds package
 * headings, scores headings that name the response-file format or composition as candidate
 * sections, and splits each candidate into framework items whose character spans point back into
 * the source. Entries of a composition list are matched, in order, to later heading paragraphs so
 * each item covers its own format body. The chosen items can be copied with formatting into
 * another document, and pages can be rendered as preview images. The constructor does all the
 * reading; Dispose closes the source only when the session opened it itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using WinFormsApplication = System.Windows.Forms.Application;
using Word = Microsoft.Office.Interop.Word;

namespace PrideDor.WordAddIn.Services
{
    internal sealed partial class TenderFrameworkSourceSession : IDisposable
    {
        /// <summary>
        /// Phrases that mark a paragraph as a candidate section heading. A paragraph qualifies when
        /// it contains any of them, compared case-insensitively in the current culture. The score
        /// is higher when the whole paragraph equals the first phrase found, so the order of the
        /// array decides which phrase is tested for that exact match.
        /// </summary>
        private static readonly string[] CandidateKeywords =
        {
            "投标文件格式", "投标文件组成", "投标文件的组成",
            "响应文件格式", "响应文件组成", "响应文件的组成",
            "应答文件格式", "应答文件组成", "应答文件的组成",
            "报价文件格式", "报价文件组成", "报价文件的组成",
            "参选文件格式", "参选文件组成", "参选文件的组成",
            "投标文件编制格式", "响应文件编制格式", "应答文件编制格式", "报价文件编制格式", "参选文件编制格式"
        };

        /// <summary>
        /// Chapter-style headings: 第, a numeral, then a unit word, such as "第三章".
        /// DetectNumberingLevel gives these level 1, and FindSectionEnd and FindModuleEnd treat
        /// them as hard boundaries.
        /// </summary>
        private static readonly Regex ChapterPattern = new Regex(@"^第[一二三四五六七八九十百千万〇零0-9]+[章节部分篇]", RegexOptions.Compiled);
        /// <summary>
        /// Chinese numeral followed by 、 or a dot, such as "三、". This is also numbering level 1.
        /// </summary>
        private static readonly Regex ChineseNumberPattern = new Regex(@"^[一二三四五六七八九十百]+[、．.]", RegexOptions.Compiled);
        /// <summary>
        /// Parenthesized ordinal such as "（二）" or "(2)", numbering level 2. FindSectionEnd never
        /// ends a section on one of these, but FindModuleEnd accepts it as evidence of a boundary.
        /// </summary>
        private static readonly Regex ParenthesizedPattern = new Regex(@"^[（(][一二三四五六七八九十百0-9]+[）)]", RegexOptions.Compiled);
        /// <summary>
        /// Decimal outline numbers with up to six components, followed by a separator. The captured
        /// number sets the level: "1.2.3 " has two dots and gives level 3.
        /// </summary>
        private static readonly Regex DecimalPattern = new Regex(@"^(?<number>[0-9０-９]+(?:[\.．][0-9０-９]+){0,5})[、\.．\s]", RegexOptions.Compiled);
        /// <summary>
        /// Matches one leading ordinal in any of the styles above, with full-width digits and an
        /// optional 第 allowed. Name comparisons strip it so "三、报价表" and "报价表" compare equal.
        /// </summary>
        private static readonly Regex FrameworkItemPrefixPattern = new Regex(
            @"^\s*(?:(?:第\s*)?[一二三四五六七八九十百千万〇零0-9０-９]+[章节部分篇]\s*|[一二三四五六七八九十百]+[、．.]\s*|[（(][一二三四五六七八九十百0-9０-９]+[）)]\s*|[0-9０-９]+(?:[\.．][0-9０-９]+){0,5}[、\.．\s]+)",
            RegexOptions.Compiled);
        /// <summary>
        /// Parenthesized qualifiers such as "（如有）" are removed before names are compared, so an
        /// optional entry still matches its plain heading.
        /// </summary>
        private static readonly Regex OptionalQualifierPattern = new Regex(
            @"[（(](?:如有|不适用|适用[^）)]*|若有|可选)[）)]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Whitespace, punctuation and bracket runs are deleted outright during name normalization,
        /// not replaced with spaces.
        /// </summary>
        private static readonly Regex MatchPunctuationPattern = new Regex(@"[\s，,。；;：:、·…—\-_/／（）()《》<>【】\[\]]+", RegexOptions.Compiled);
        /// <summary>
        /// Exactly one of the three named groups succeeds. The group name becomes the series style
        /// in TryGetCompositionOrdinal, and the capture becomes the ordinal.
        /// </summary>
        private static readonly Regex CompositionOrdinalPattern = new Regex(
            @"^\s*(?:[（(](?<parenthesized>[一二三四五六七八九十百0-9０-９]+)[）)]|(?<chinese>[一二三四五六七八九十百]+)[、．.]|(?<arabic>[0-9０-９]+)[、．.])",
            RegexOptions.Compiled);
        /// <summary>
        /// Dot leaders of four or more characters followed by a trailing page number, the usual
        /// shape of a table-of-contents line.
        /// </summary>
        private static readonly Regex TocDotsPattern = new Regex(@"[\.．·…]{4,}\s*[0-9０-９]+\s*$", RegexOptions.Compiled);
        /// <summary>
        /// Package id before the kind word, as in "第2包" or "A标段". Alternatives are tried left to
        /// right, so "采购包" and "包件" win over the bare "包" at the same position.
        /// </summary>
        private static readonly Regex PackageSuffixPattern = new Regex(
            @"(?:第\s*)?(?<id>[A-Za-zＡ-Ｚａ-ｚ0-9０-９一二三四五六七八九十百]+)\s*(?<kind>采购包|合同包|标包|包件|包|标段)",
            RegexOptions.Compiled);
        /// <summary>
        /// Kind word before the id, as in "标段三". It is tried only when the suffix form finds
        /// nothing.
        /// </summary>
        private static readonly Regex PackagePrefixPattern = new Regex(
            @"(?<kind>采购包|合同包|标包|包件|包|标段)\s*(?:第\s*)?(?<id>[A-Za-zＡ-Ｚａ-ｚ0-9０-９一二三四五六七八九十百]+)",
            RegexOptions.Compiled);

        private readonly Word.Application application;
        private readonly string sourcePath;
        /// <summary>
        /// Filled once by ReadParagraphs in document order and never changed afterwards. Indexes
        /// into this list are the positions that all the finders pass between each other.
        /// </summary>
        private readonly List<ParagraphInfo> paragraphs = new List<ParagraphInfo>();
        /// <summary>
        /// Set to null by Dispose; EnsureOpen relies on that to reject calls after disposal.
        /// </summary>
        private Word.Document document;
        /// <summary>
        /// True only when OpenSource opened the file itself. It decides whether Dispose closes the
        /// document.
        /// </summary>
        private bool ownsDocument;
        private bool disposed;

        /// <summary>
        /// Opens and fully reads the source before returning. progress receives (paragraphs
        /// processed, total paragraphs) every 100 paragraphs and once at the end.
        /// </summary>
        internal TenderFrameworkSourceSession(Word.Application application, string sourcePath, Action<int, int> progress = null)
        {
            this.application = application ?? throw new ArgumentNullException("application");
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            {
                throw new ArgumentException("招标文件不存在。", "sourcePath");
            }

            // Stored as a full path because OpenSource compares it with the FullName of each
            // already-open document.
            this.sourcePath = Path.GetFullPath(sourcePath);
            try
            {
                OpenSource();
                ReadParagraphs(progress);
                // Under 20 characters of text in total is treated as unreadable. A PDF gets its
                // own message, since it is probably a scanned image that needs OCR first.
                if (paragraphs.Sum(item => item.Text.Length) < 20)
                {
                    if (string.Equals(Path.GetExtension(sourcePath), ".pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException(
                            "该 PDF 没有可提取的文字，可能是扫描版。当前版本不会用空结果生成框架，请先执行 OCR 后再导入。 ");
                    }

                    throw new InvalidOperationException("文件中没有读取到足够的文字，无法识别投标文件框架。 ");
                }
            }
            catch
            {
                // Any failure, including the too-little-text checks above, runs Dispose before
                // rethrowing. A hidden document this session opened is therefore closed rather
                // than left behind.
                Dispose();
                throw;
            }
        }

        internal string SourcePath
        {
            get { return sourcePath; }
        }

        /// <summary>
        /// Set at the end of ReadParagraphs from Word's page count and never less than 1. Page
        /// numbers passed in by callers are clamped to it.
        /// </summary>
        internal int PageCount
        {
            get;
            private set;
        }

        /// <summary>
        /// Lists package or lot headings, at most one per normalized key and at most 20, ordered by
        /// page and then by display name. Body headings are preferred over table-of-contents
        /// mentions of the same key.
        /// </summary>
        internal IReadOnlyList<TenderPackageOption> FindPackages()
        {
            EnsureOpen();
            var packages = new Dictionary<string, TenderPackageOption>(StringComparer.OrdinalIgnoreCase);
            var tocPackages = new Dictionary<string, TenderPackageOption>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < paragraphs.Count; index++)
            {
                ParagraphInfo paragraph = paragraphs[index];
                // Paragraphs longer than 120 characters are treated as body text that merely
                // mentions a package.
                if (paragraph.Text.Length > 120)
                {
                    continue;
                }

                if (!TryParsePackageDescriptor(paragraph.Text, out string key, out string code))
                {
                    continue;
                }

                // A descriptor counts only in a heading-like paragraph, or when it starts within
                // the first 13 characters of the text.
                bool packageStructure = paragraph.OutlineLevel > 0
                    || paragraph.NumberingLevel > 0
                    || paragraph.Bold
                    || paragraph.Centered
                    || IsPackageDescriptorNearStart(paragraph.Text);
                if (!packageStructure)
                {
                    continue;
                }

                // For each key, the first body occurrence wins. A table-of-contents occurrence is
                // parked separately, so a later body heading with the same key still replaces it.
                if (!packages.ContainsKey(key))
                {
                    var option = new TenderPackageOption(key, code, paragraph.Text, paragraph.PageNumber);
                    if (paragraph.LikelyToc)
                    {
                        if (!tocPackages.ContainsKey(key))
                        {
                            tocPackages.Add(key, option);
                        }
                    }
                    else
                    {
                        packages.Add(key, option);
                    }
                }
            }
            // Table-of-contents entries are used only for keys that never appear in the body.
            foreach (var fallback in tocPackages)
            {
                if (!packages.ContainsKey(fallback.Key))
                {
                    packages.Add(fallback.Key, fallback.Value);
                }
            }

            return packages.Values
                .OrderBy(item => item.PageNumber)
                .ThenBy(item => item.DisplayName)
                .Take(20)
                .ToArray();
        }

        /// <summary>
        /// Turns each keyword heading whose score exceeds 20 into a candidate that runs up to
        /// FindSectionEnd. It returns at most 8 candidates, highest score first and then by
        /// position.
        /// </summary>
        internal IReadOnlyList<TenderFrameworkCandidate> FindCandidates()
        {
            EnsureOpen();
            var candidates = new List<TenderFrameworkCandidate>();
            for (int index = 0; index < paragraphs.Count; index++)
            {
                ParagraphInfo paragraph = paragraphs[index];
                if (!TryGetCandidateScore(paragraph, out int score))
                {
                    continue;
                }

                int endIndex = FindSectionEnd(index);
                TenderFrameworkCandidate candidate = BuildCandidate(paragraph.Text, index, endIndex, score);
                // BuildCandidate normally adds a whole-section fallback item, so an empty list
                // here means the section had no content beyond its title.
                if (candidate.Items.Count == 0)
                {
                    continue;
                }

                // Drops a candidate that starts within 10 characters of one already kept, or that
                // has the same title on the same start page. Headings are visited in document
                // order, so the earlier one is kept even if the later one scores higher.
                if (!candidates.Any(item =>
                    Math.Abs(item.SourceStart - candidate.SourceStart) < 10 ||
                    (string.Equals(item.Title, candidate.Title, StringComparison.CurrentCultureIgnoreCase) &&
                    item.StartPage == candidate.StartPage)))
                {
                    candidates.Add(candidate);
                }
            }

            return candidates
                .OrderByDescending(item => item.Score)
                .ThenBy(item => item.SourceStart)
                .Take(8)
                .ToArray();
        }

        /// <summary>
        /// Needs no open document. Candidates scoped to an unselected package are dropped, and
        /// inside the remaining candidates only items that are unscoped or belong to a selected
        /// package are kept.
        /// </summary>
        internal IReadOnlyList<TenderFrameworkCandidate> FilterCandidates(
            IReadOnlyList<TenderFrameworkCandidate> candidates,
            IReadOnlyList<TenderPackageOption> selectedPackages)
        {
            if (candidates == null)
            {
                throw new ArgumentNullException("candidates");
            }

            // With no selection, the input list is returned as it is.
            if (selectedPackages == null || selectedPackages.Count == 0)
            {
                return candidates;
            }

            var selectedKeys = new HashSet<string>(
                selectedPackages.Select(item => item.Key),
                StringComparer.OrdinalIgnoreCase);
            var filtered = new List<TenderFrameworkCandidate>();
            foreach (TenderFrameworkCandidate candidate in candidates)
            {
                bool packageScopedCandidate = !string.IsNullOrWhiteSpace(candidate.PackageKey);
                if (packageScopedCandidate && !selectedKeys.Contains(candidate.PackageKey))
                {
                    continue;
                }

                TenderFrameworkItem[] items = candidate.Items
                    .Where(item => string.IsNullOrWhiteSpace(item.PackageKey)
                        || selectedKeys.Contains(item.PackageKey))
                    .ToArray();
                if (items.Length > 0)
                {
                    filtered.Add(new TenderFrameworkCandidate(
                        candidate.Title,
                        candidate.StartPage,
                        candidate.EndPage,
                        candidate.SourceStart,
                        candidate.TitleEnd,
                        candidate.SourceEnd,
                        candidate.Score,
                        items,
                        candidate.PackageKey));
                }
            }

            // When the filter removes everything, the original list comes back, so a non-empty
            // input never yields an empty result.
            return filtered.Count > 0 ? filtered : candidates;
        }

        /// <summary>
        /// Builds a candidate from a page range the user typed in, after clamping both pages. With
        /// PageCount 30, pages (40, 5) become (30, 30).
        /// </summary>
        internal TenderFrameworkCandidate CreatePageRangeCandidate(int startPage, int endPage)
        {
            EnsureOpen();
            int normalizedStart = Math.Max(1, Math.Min(PageCount, startPage));
            int normalizedEnd = Math.Max(normalizedStart, Math.Min(PageCount, endPage));
            // The first paragraph on or after the start page and the last paragraph on or before
            // the end page. A range containing only empty pages has no cached paragraph and
            // throws.
            int startIndex = paragraphs.FindIndex(item => item.PageNumber >= normalizedStart);
            int endIndex = paragraphs.FindLastIndex(item => item.PageNumber <= normalizedEnd);
            if (startIndex < 0 || endIndex < startIndex)
            {
                throw new InvalidOperationException("所选页码范围没有可提取的文字。 ");
            }

            string title = "手动范围：第 " + normalizedStart + "～" + normalizedEnd + " 页";
            // endIndex + 1 because BuildCandidate takes an exclusive end. excludeFirst is false
            // because the first paragraph here is content, not a title, and the score is 0.
            return BuildCandidate(title, startIndex, endIndex + 1, 0, false);
        }

        /// <summary>
        /// Appends each item at the end of target and returns how many were appended. A matched
        /// item copies its source span with formatting; an unmatched one becomes a bare heading.
        /// Either way, the first inserted paragraph gets the item's level as its outline level,
        /// clamped to 1..9.
        /// </summary>
        internal int AppendFormattedItems(Word.Document target, IReadOnlyList<TenderFrameworkItem> items)
        {
            EnsureOpen();
            if (target == null)
            {
                throw new ArgumentNullException("target");
            }

            if (items == null || items.Count == 0)
            {
                throw new ArgumentException("至少需要一个响应文件格式模块。", "items");
            }

            int inserted = 0;
            foreach (TenderFrameworkItem item in items)
            {
                if (!item.HasMatchedFormat)
                {
                    // A clause that was listed as a framework item but has no detected
                    // source body still becomes an addressable heading in Navigator.
                    AppendUnmatchedFrameworkHeading(target, item);
                    inserted++;
                    continue;
                }

                Word.Range sourceRange = null;
                Word.Range sourceFormatted = null;
                Word.Range insertTarget = null;
                Word.Range targetEnd = null;
                Word.Range headingRange = null;
                Word.Paragraphs headingParagraphs = null;
                Word.Paragraph headingParagraph = null;
                try
                {
                    // An item with an empty or inverted span is skipped without being counted. The
                    // continue still runs the finally block below.
                    int sourceStart = Math.Max(0, item.SourceStart);
                    int sourceEnd = Math.Max(sourceStart, item.SourceEnd);
                    if (sourceEnd <= sourceStart)
                    {
                        continue;
                    }

                    sourceRange = document.Range(sourceStart, sourceEnd);
                    sourceFormatted = sourceRange.FormattedText;
                    // The insertion point is End - 1, just before the document's final paragraph
                    // mark, so the copy goes inside the body. Math.Max guards a content range with
                    // nothing in it.
                    targetEnd = target.Content;
                    int insertStart = Math.Max(targetEnd.Start, targetEnd.End - 1);
                    insertTarget = target.Range(insertStart, insertStart);
                    // Assigning FormattedText to a collapsed range copies the source text together
                    // with its character and paragraph formatting.
                    insertTarget.FormattedText = sourceFormatted;

                    ComRelease.Final(targetEnd);
                    // Content is fetched again so that End reflects the document after the
                    // insertion. The span from insertStart to the new end is the copied block.
                    targetEnd = target.Content;
                    int insertedEnd = Math.Max(insertStart, targetEnd.End - 1);
                    headingRange = target.Range(insertStart, insertedEnd);
                    // Failing to set the outline level is logged and does not abort the copy; the
                    // item still counts as inserted.
                    try
                    {
                        headingParagraphs = headingRange.Paragraphs;
                        if (headingParagraphs.Count > 0)
                        {
                            headingParagraph = headingParagraphs[1];
                            headingParagraph.OutlineLevel = (Word.WdOutlineLevel)Math.Max(1, Math.Min(9, item.Level));
                        }
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLog.Write("ResponseFramework: could not set outline level\r\n" + ex);
                    }

                    inserted++;
                }
                finally
                {
                    ComRelease.Final(headingParagraph);
                    ComRelease.Final(headingParagraphs);
                    ComRelease.Final(headingRange);
                    ComRelease.Final(targetEnd);
                    ComRelease.Final(insertTarget);
                    ComRelease.Final(sourceFormatted);
                    ComRelease.Final(sourceRange);
                }
            }

            // Throws when every item was skipped, so the caller never gets 0.
            if (inserted == 0)
            {
                throw new InvalidOperationException("所选格式模块没有可复制的内容。 ");
            }

            return inserted;
        }

        /// <summary>
        /// Writes item.Text and a paragraph mark just before the target's final paragraph mark.
        /// InsertBefore extends insertionRange over the new text, so its first paragraph is the new
        /// heading and receives the clamped outline level.
        /// </summary>
        private static void AppendUnmatchedFrameworkHeading(Word.Document target, TenderFrameworkItem item)
        {
            Word.Range targetEnd = null;
            Word.Range insertionRange = null;
            Word.Paragraphs paragraphs = null;
            Word.Paragraph paragraph = null;
            try
            {
                targetEnd = target.Content;
                int insertStart = Math.Max(targetEnd.Start, targetEnd.End - 1);
                insertionRange = target.Range(insertStart, insertStart);
                insertionRange.InsertBefore((item.Text ?? string.Empty) + "\r");
                paragraphs = insertionRange.Paragraphs;
                if (paragraphs.Count > 0)
                {
                    paragraph = paragraphs[1];
                    paragraph.OutlineLevel = (Word.WdOutlineLevel)Math.Max(1, Math.Min(9, item.Level));
                }
            }
            finally
            {
                ComRelease.Final(paragraph);
                ComRelease.Final(paragraphs);
                ComRelease.Final(insertionRange);
                ComRelease.Final(targetEnd);
            }
        }

        /// <summary>
        /// Clamps the page number, then draws Word's enhanced metafile of that page's range scaled
        /// to fit 820×1040. If the metafile is empty or any step throws, it draws a text-only
        /// preview from the cached paragraphs instead.
        /// </summary>
        internal Image RenderPage(int pageNumber)
        {
            EnsureOpen();
            int normalized = Math.Max(1, Math.Min(PageCount, pageNumber));
            Word.Range pageRange = null;
            try
            {
                pageRange = GetPageRange(normalized);
                byte[] bytes = ConvertToBytes(pageRange.EnhMetaFileBits);
                if (bytes != null && bytes.Length > 0)
                {
                    return RenderMetafile(bytes, 820, 1040);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Write("TenderFramework: page image fallback\r\n" + ex);
            }
            finally
            {
                ComRelease.Final(pageRange);
            }

            return RenderTextFallback(normalized);
        }

        /// <summary>
        /// Shows the source document and selects the candidate's span, so the user can check it
        /// against the original. A source opened hidden gets its window shown.
        /// </summary>
        internal void Locate(TenderFrameworkCandidate candidate)
        {
            EnsureOpen();
            if (candidate == null)
            {
                throw new ArgumentNullException("candidate");
            }

            Word.Window window = null;
            Word.Range range = null;
            try
            {
                window = document.ActiveWindow;
                // A hidden source has its window made visible here, and it stays visible after
                // this call.
                window.Visible = true;
                document.Activate();
                // SourceStart and SourceEnd are character positions in this same document,
                // recorded when the paragraphs were read.
                range = document.Range(candidate.SourceStart, candidate.SourceEnd);
                range.Select();
                window.ScrollIntoView(range, true);
            }
            finally
            {
                ComRelease.Final(range);
                ComRelease.Final(window);
            }
        }

        /// <summary>
        /// Uses the source when the user already has that file open, without taking ownership, so
        /// Dispose leaves it open. Otherwise opens it hidden and read-only, with alerts off so no
        /// prompt can stop the open; the previous alert level is restored in every case.
        /// </summary>
        private void OpenSource()
        {
            Word.Documents documents = null;
            var previousAlerts = application.DisplayAlerts;
            try
            {
                application.DisplayAlerts = Word.WdAlertLevel.wdAlertsNone;
                documents = application.Documents;
                // Each open document other than the match is handed to ComRelease.Final straight
                // away; only the matching one is kept in document.
                foreach (Word.Document openDocument in documents)
                {
                    // The document == null test keeps only the first document whose full name
                    // matches. Any later match is treated like the others.
                    if (document == null
                        && string.Equals(openDocument.FullName, sourcePath, StringComparison.OrdinalIgnoreCase))
                    {
                        document = openDocument;
                        continue;
                    }

                    ComRelease.Final(openDocument);
                }

                if (document == null)
                {
                    // Opened read-only, hidden and kept off the recent-file list. NoEncodingDialog
                    // stops an encoding prompt from blocking the open.
                    document = documents.Open(
                        sourcePath,
                        ConfirmConversions: false,
                        ReadOnly: true,
                        AddToRecentFiles: false,
                        Visible: false,
                        OpenAndRepair: false,
                        NoEncodingDialog: true);
                    ownsDocument = true;
                }
            }
            finally
            {
                application.DisplayAlerts = previousAlerts;
                ComRelease.Final(documents);
            }
        }

        /// <summary>
        /// Safe to call more than once. document is cleared before closing, so EnsureOpen rejects
        /// later calls even if Close throws.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            Word.Document sourceDocument = document;
            document = null;
            if (sourceDocument == null)
            {
                return;
            }

            // A document the user already had open is left open; only the session's own reference
            // goes to ComRelease.Final.
            if (!ownsDocument)
            {
                ComRelease.Final(sourceDocument);
                return;
            }

            try
            {
                // The session's own hidden copy is closed without saving. It was opened read-only,
                // and nothing here should write to the source.
                object doNotSave = Word.WdSaveOptions.wdDoNotSaveChanges;
                object missing = Type.Missing;
                sourceDocument.Close(ref doNotSave, ref missing, ref missing);
            }
            finally
            {
                ComRelease.Final(sourceDocument);
            }
        }

        /// <summary>
        /// Walks Word's 1-based paragraph collection and caches a ParagraphInfo for each paragraph
        /// whose normalized text is non-empty. It then sets PageCount. Each COM object taken per
        /// paragraph is handed to ComRelease.Final in the inner finally.
        /// </summary>
        private void ReadParagraphs(Action<int, int> progress)
        {
            Word.Paragraphs interopParagraphs = null;
            Word.Range content = null;
            try
            {
                interopParagraphs = document.Paragraphs;
                int count = interopParagraphs.Count;
                for (int index = 1; index <= count; index++)
                {
                    Word.Paragraph paragraph = null;
                    Word.Range range = null;
                    Word.Font font = null;
                    Word.ListFormat listFormat = null;
                    try
                    {
                        paragraph = interopParagraphs[index];
                        range = paragraph.Range;
                        string rawText = range.Text ?? string.Empty;
                        string text = NormalizeText(rawText);
                        // Empty paragraphs are skipped, so cache indexes do not match Word
                        // paragraph indexes. Only Start and End tie an entry back to the document.
                        if (text.Length == 0)
                        {
                            continue;
                        }

                        int page = SafePageNumber(range);
                        int outlineLevel = (int)paragraph.OutlineLevel;
                        // Numbering written in the text takes precedence. Word's automatic list
                        // level is used only when the text shows none, clamped to 1..6.
                        int numberingLevel = DetectNumberingLevel(text);
                        listFormat = range.ListFormat;
                        if (numberingLevel == 0 && listFormat.ListType != Word.WdListType.wdListNoNumbering)
                        {
                            numberingLevel = Math.Max(1, Math.Min(6, listFormat.ListLevelNumber));
                        }

                        font = range.Font;
                        // Word reports Bold as -1 for bold, 0 for not bold, and a large
                        // "undefined" value for mixed runs. Any non-zero value, mixed included,
                        // counts as bold.
                        bool bold = font != null && font.Bold != 0;
                        bool centered = paragraph.Alignment == Word.WdParagraphAlignment.wdAlignParagraphCenter;
                        // The tab is looked for in the raw text because NormalizeText turns tabs
                        // into spaces. Tab-separated page numbers are typical of table-of-contents
                        // lines.
                        bool likelyToc = rawText.IndexOf('\t') >= 0 || TocDotsPattern.IsMatch(text);
                        paragraphs.Add(new ParagraphInfo
                        {
                            Text = text,
                            Start = range.Start,
                            End = range.End,
                            PageNumber = page,
                            OutlineLevel = outlineLevel >= 1 && outlineLevel <= 9 ? outlineLevel : 0,
                            NumberingLevel = numberingLevel,
                            Bold = bold,
                            Centered = centered,
                            LikelyToc = likelyToc
                        });
                    }
                    finally
                    {
                        ComRelease.Final(listFormat);
                        ComRelease.Final(font);
                        ComRelease.Final(range);
                        ComRelease.Final(paragraph);
                    }

                    // Every 100 paragraphs the loop reports progress and pumps the message queue
                    // with DoEvents, so the UI stays responsive while a large document is read.
                    if (index % 100 == 0)
                    {
                        if (progress != null)
                        {
                            progress(index, count);
                        }

                        WinFormsApplication.DoEvents();
                    }
                }

                content = document.Content;
                // Page count of the whole document, at least 1. A final progress call reports
                // (count, count) even when count is not a multiple of 100.
                PageCount = Math.Max(1, Convert.ToInt32(content.get_Information(
                    Word.WdInformation.wdNumberOfPagesInDocument)));
                if (progress != null)
                {
                    progress(count, count);
                }
            }
            finally
            {
                ComRelease.Final(content);
                ComRelease.Final(interopParagraphs);
            }
        }

        /// <summary>
        /// Scores a possible candidate heading. The base is 100 when the text equals a keyword and
        /// 65 when it only contains one. Then +35 for an outline level, +20 for numbering, +10 for
        /// bold and -70 for a table-of-contents line; above 20 qualifies. Bold "三、投标文件格式" scores
        /// 65+20+10 = 95. A contents line "投标文件格式......12" scores 65-70 = -5 and is rejected.
        /// </summary>
        private bool TryGetCandidateScore(ParagraphInfo paragraph, out int score)
        {
            score = 0;
            if (paragraph.Text.Length > 100)
            {
                return false;
            }

            string keyword = CandidateKeywords.FirstOrDefault(item =>
                paragraph.Text.IndexOf(item, StringComparison.CurrentCultureIgnoreCase) >= 0);
            if (keyword == null)
            {
                return false;
            }

            score = string.Equals(paragraph.Text, keyword, StringComparison.CurrentCultureIgnoreCase) ? 100 : 65;
            if (paragraph.OutlineLevel > 0)
            {
                score += 35;
            }

            if (paragraph.NumberingLevel > 0)
            {
                score += 20;
            }

            if (paragraph.Bold)
            {
                score += 10;
            }

            if (paragraph.LikelyToc)
            {
                score -= 70;
            }

            return score > 20;
        }

        /// <summary>
        /// Returns the exclusive end index of the section that starts at startIndex, or the
        /// paragraph count when no boundary follows.
        /// </summary>
        private int FindSectionEnd(int startIndex)
        {
            ParagraphInfo start = paragraphs[startIndex];
            int startLevel = GetStructuralLevel(start);
            bool startUsesOutline = start.OutlineLevel > 0;

            for (int index = startIndex + 1; index < paragraphs.Count; index++)
            {
                ParagraphInfo paragraph = paragraphs[index];
                int currentLevel = GetStructuralLevel(paragraph);
                // A heading with an outline level ends at the next paragraph whose outline level
                // is the same or higher. Otherwise the end needs a structural level at or above
                // the start's, no parenthesized prefix, and a heading-like look: an outline level,
                // bold, centring or chapter form.
                bool sameOrHigherStructure = startUsesOutline
                    ? paragraph.OutlineLevel > 0 && paragraph.OutlineLevel <= start.OutlineLevel
                    : startLevel > 0 && currentLevel > 0 && currentLevel <= startLevel &&
                        !ParenthesizedPattern.IsMatch(paragraph.Text) &&
                        (paragraph.OutlineLevel > 0 || paragraph.Bold || paragraph.Centered || ChapterPattern.IsMatch(paragraph.Text));

                // A boundary is accepted only when it is at least three paragraphs after the start
                // or on a later page. This keeps a sibling-looking line right under the heading
                // from ending the section.
                if (sameOrHigherStructure && (index - startIndex >= 3 || paragraph.PageNumber > start.PageNumber))
                {
                    return index;
                }

                // A heading with no level at all ends only at a chapter-style heading, under the
                // same distance rule.
                if (startLevel == 0 && ChapterPattern.IsMatch(paragraph.Text) &&
                    (index - startIndex >= 3 || paragraph.PageNumber > start.PageNumber))
                {
                    return index;
                }
            }

            return paragraphs.Count;
        }

        /// <summary>
        /// Builds a candidate from the paragraphs in [startIndex, endIndex). It collects up to 250
        /// framework lines, de-duplicated by trimmed text, and gives each one a level, a package
        /// scope and a span. The title is excluded unless excludeFirst is false.
        /// </summary>
        private TenderFrameworkCandidate BuildCandidate(
            string title,
            int startIndex,
            int endIndex,
            int score,
            bool excludeFirst = true)
        {
            // Forces at least one paragraph into range and clamps to the cache size, so first and
            // last below are always valid indexes.
            int safeEnd = Math.Max(startIndex + 1, Math.Min(paragraphs.Count, endIndex));
            var frameworkParagraphs = new List<Tuple<ParagraphInfo, int, string>>();
            var seen = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            // A package named in the title becomes the candidate's PackageKey and the initial
            // scope for its items.
            TryParsePackageDescriptor(title, out string packageKey, out string titlePackageCode);
            string packageScope = packageKey;
            int scanStart = excludeFirst ? startIndex + 1 : startIndex;
            for (int index = scanStart; index < safeEnd && frameworkParagraphs.Count < 250; index++)
            {
                ParagraphInfo paragraph = paragraphs[index];
                if (!IsFrameworkLine(paragraph))
                {
                    continue;
                }

                string normalized = paragraph.Text.Trim();
                if (!seen.Add(normalized))
                {
                    continue;
                }

                int level = GetStructuralLevel(paragraph);
                // Lines with no structural level count as level 1 when centred and level 2
                // otherwise.
                if (level == 0)
                {
                    level = paragraph.Centered ? 1 : 2;
                }

                // A package heading sets the scope for itself and every following line. A line
                // naming general or shared formats resets the scope to null, which
                // FilterCandidates keeps for every selection.
                if (TryParsePackageDescriptor(paragraph.Text, out string paragraphPackageKey, out string _))
                {
                    packageScope = paragraphPackageKey;
                }
                else if (paragraph.Text.IndexOf("通用格式", StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                    paragraph.Text.IndexOf("公共格式", StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                    paragraph.Text.IndexOf("所有包", StringComparison.CurrentCultureIgnoreCase) >= 0)
                {
                    packageScope = null;
                }

                frameworkParagraphs.Add(Tuple.Create(paragraph, level, packageScope));
            }

            int minLevel = frameworkParagraphs.Count == 0
                ? 1
                : frameworkParagraphs.Min(item => item.Item2);
            var detectedItems = new List<TenderFrameworkItem>();
            int previousLevel = 1;
            for (int index = 0; index < frameworkParagraphs.Count; index++)
            {
                ParagraphInfo paragraph = frameworkParagraphs[index].Item1;
                // Levels are rebased so the shallowest line is 1, and no item may be more than one
                // level deeper than the one before it. Raw levels 2, 4, 3 with a minimum of 2
                // become 1, 2 (3 capped at 1+1), 2.
                int normalizedLevel = frameworkParagraphs[index].Item2 - minLevel + 1;
                normalizedLevel = Math.Max(1, Math.Min(previousLevel + 1, normalizedLevel));
                // Each item runs from its own start to the start of the next item; the last item
                // runs to the end of the section's final paragraph.
                int sourceEnd = index + 1 < frameworkParagraphs.Count
                    ? frameworkParagraphs[index + 1].Item1.Start
                    : paragraphs[safeEnd - 1].End;
                detectedItems.Add(new TenderFrameworkItem(
                    paragraph.Text,
                    normalizedLevel,
                    paragraph.PageNumber,
                    paragraph.Start,
                    sourceEnd,
                    frameworkParagraphs[index].Item3,
                    true));
                previousLevel = normalizedLevel;
            }

            ParagraphInfo first = paragraphs[startIndex];
            ParagraphInfo last = paragraphs[safeEnd - 1];
            // With no framework lines, a single item covers the whole section after the title. If
            // there is nothing after the title, the candidate has no items.
            if (detectedItems.Count == 0)
            {
                int firstContent = excludeFirst ? first.End : first.Start;
                if (firstContent < last.End)
                {
                    detectedItems.Add(new TenderFrameworkItem("完整格式内容", 1, first.PageNumber, firstContent, last.End, packageKey, true));
                }
            }

            // For a composition heading, the list entries are resolved to their format bodies,
            // searching from the section end onward. If none resolve, the detected items are kept.
            if (IsCompositionHeading(title))
            {
                List<TenderFrameworkItem> composedItems = ResolveCompositionItems(
                    detectedItems,
                    safeEnd);
                if (composedItems.Count > 0)
                {
                    detectedItems = composedItems;
                }
            }

            // The candidate spans from the title's start to the end of its last paragraph;
            // TitleEnd is where the title paragraph ends.
            return new TenderFrameworkCandidate(
                title,
                first.PageNumber,
                last.PageNumber,
                first.Start,
                first.End,
                last.End,
                score,
                detectedItems.AsReadOnly(),
                packageKey);
        }

        /// <summary>
        /// Finds a body heading for each composition entry. Searches run in list order and each
        /// starts after the previous match, so matched positions strictly increase. An entry with
        /// no match keeps its list span, but HasMatchedFormat is false, so AppendFormattedItems
        /// writes it as a bare heading.
        /// </summary>
        private List<TenderFrameworkItem> ResolveCompositionItems(
            IReadOnlyList<TenderFrameworkItem> detectedItems,
            int searchStartIndex)
        {
            List<TenderFrameworkItem> frameworkItems = SelectCompositionFrameworkItems(detectedItems);
            if (frameworkItems.Count == 0)
            {
                return new List<TenderFrameworkItem>();
            }

            int[] matches = Enumerable.Repeat(-1, frameworkItems.Count).ToArray();
            int searchFrom = Math.Max(0, searchStartIndex);
            for (int index = 0; index < frameworkItems.Count; index++)
            {
                int best = FindBestFormatParagraph(frameworkItems[index].Text, searchFrom);
                matches[index] = best;
                if (best >= 0)
                {
                    searchFrom = best + 1;
                }
            }

            var resolved = new List<TenderFrameworkItem>(frameworkItems.Count);
            for (int index = 0; index < frameworkItems.Count; index++)
            {
                TenderFrameworkItem item = frameworkItems[index];
                int match = matches[index];
                if (match < 0)
                {
                    resolved.Add(new TenderFrameworkItem(
                        item.Text,
                        item.Level,
                        item.PageNumber,
                        item.SourceStart,
                        item.SourceEnd,
                        item.PackageKey,
                        false));
                    continue;
                }

                // A module ends at the next later match. FirstOrDefault yields 0 when there is
                // none, which fails the > match test and falls back to FindModuleEnd.
                int nextMatch = matches.Skip(index + 1).FirstOrDefault(value => value > match);
                int moduleEnd = nextMatch > match
                    ? nextMatch
                    : FindModuleEnd(match);
                ParagraphInfo source = paragraphs[match];
                // The body ends at the start of the boundary paragraph, or at the end of the last
                // cached paragraph when the boundary is the end of the document. Math.Max makes
                // sure the heading paragraph itself is always covered.
                int sourceEnd = moduleEnd > match && moduleEnd < paragraphs.Count
                    ? paragraphs[moduleEnd].Start
                    : paragraphs[paragraphs.Count - 1].End;
                resolved.Add(new TenderFrameworkItem(
                    item.Text,
                    item.Level,
                    source.PageNumber,
                    source.Start,
                    Math.Max(source.End, sourceEnd),
                    item.PackageKey,
                    true));
            }

            return resolved;
        }

        /// <summary>
        /// Keeps entries that begin with an ordinal and are not introductory sentences. It then
        /// follows one series in a single numbering style, starting at 1 with strictly rising
        /// numbers; other styles are skipped and the first non-rising number stops it. For "一、A",
        /// "（1）x", "二、B", "三、C", "一、D" the series is A, B, C.
        /// </summary>
        private static List<TenderFrameworkItem> SelectCompositionFrameworkItems(
            IReadOnlyList<TenderFrameworkItem> detectedItems)
        {
            List<TenderFrameworkItem> entries = detectedItems
                .Where(item => IsCompositionEntry(item.Text))
                .ToList();
            if (entries.Count == 0)
            {
                return entries;
            }

            var orderedSeries = new List<TenderFrameworkItem>();
            string activeStyle = null;
            int activeOrdinal = 0;
            foreach (TenderFrameworkItem entry in entries)
            {
                if (!TryGetCompositionOrdinal(entry.Text, out string style, out int ordinal))
                {
                    continue;
                }

                if (orderedSeries.Count == 0)
                {
                    // A series can only start at ordinal 1; entries before the first "1" are
                    // ignored.
                    if (ordinal != 1)
                    {
                        continue;
                    }

                    activeStyle = style;
                    activeOrdinal = ordinal;
                    orderedSeries.Add(entry);
                    continue;
                }

                if (!string.Equals(style, activeStyle, StringComparison.Ordinal))
                {
                    continue;
                }

                if (ordinal <= activeOrdinal)
                {
                    // Either the page series closed or an explanatory list restarted.
                    break;
                }

                activeOrdinal = ordinal;
                orderedSeries.Add(entry);
            }

            // Gaps are allowed, since an ordinal only has to exceed the previous one, and two
            // entries are enough to use the series.
            if (orderedSeries.Count >= 2)
            {
                // Multi-item TOC blocks are often indented under their parent heading.
                // Normalize them to the same level so every item is independently exportable.
                return orderedSeries
                    .Select(item => new TenderFrameworkItem(
                        item.Text,
                        1,
                        item.PageNumber,
                        item.SourceStart,
                        item.SourceEnd,
                        item.PackageKey,
                        item.HasMatchedFormat))
                    .ToList();
            }

            // Fallback when no series of two forms: every entry is kept, and numbered entries are
            // rebased on numbering depth. Depths 2 and 3 become 1 and 2; unnumbered entries keep
            // their existing level.
            int[] numberingLevels = entries
                .Select(item => DetectNumberingLevel(item.Text))
                .Where(level => level > 0)
                .ToArray();
            int minimumLevel = numberingLevels.Length == 0
                ? entries.Min(item => item.Level)
                : numberingLevels.Min();
            return entries
                .Select(item =>
                {
                    int numberedLevel = DetectNumberingLevel(item.Text);
                    int normalizedLevel = numberedLevel > 0
                        ? numberedLevel - minimumLevel + 1
                        : item.Level;
                    return new TenderFrameworkItem(
                        item.Text,
                        Math.Max(1, normalizedLevel),
                        item.PageNumber,
                        item.SourceStart,
                        item.SourceEnd,
                        item.PackageKey,
                        item.HasMatchedFormat);
                })
                .ToList();
        }

        /// <summary>
        /// Reports the ordinal style ("parenthesized", "chinese" or "arabic") and its positive
        /// value. Full-width digits are converted before int.TryParse, and Chinese numerals fall
        /// through to ParseChineseOrdinal. "（３）" gives ("parenthesized", 3).
        /// </summary>
        internal static bool TryGetCompositionOrdinal(string text, out string style, out int ordinal)
        {
            style = null;
            ordinal = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            Match match = CompositionOrdinalPattern.Match(text);
            if (!match.Success)
            {
                return false;
            }

            string rawNumber;
            if (match.Groups["parenthesized"].Success)
            {
                style = "parenthesized";
                rawNumber = match.Groups["parenthesized"].Value;
            }
            else if (match.Groups["chinese"].Success)
            {
                style = "chinese";
                rawNumber = match.Groups["chinese"].Value;
            }
            else
            {
                style = "arabic";
                rawNumber = match.Groups["arabic"].Value;
            }

            if (int.TryParse(NormalizePackageIdentifier(rawNumber), out ordinal))
            {
                return ordinal > 0;
            }

            ordinal = ParseChineseOrdinal(rawNumber);
            return ordinal > 0;
        }

        /// <summary>
        /// Parses Chinese numerals up to the hundreds and returns 0 for anything it cannot read.
        /// "二十三" gives 23, "十五" gives 15, "一百零五" gives 105 and "百" alone gives 100. Without 十, only
        /// the final character is read as the units digit.
        /// </summary>
        private static int ParseChineseOrdinal(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return 0;
            }

            const string digits = "零一二三四五六七八九";
            string text = value.Replace('〇', '零');
            int hundredIndex = text.IndexOf('百');
            int hundreds = 0;
            if (hundredIndex >= 0)
            {
                hundreds = hundredIndex == 0 ? 1 : digits.IndexOf(text[hundredIndex - 1]);
                if (hundreds <= 0)
                {
                    return 0;
                }

                text = text.Substring(hundredIndex + 1);
            }

            int tenIndex = text.IndexOf('十');
            int tens = 0;
            int units = 0;
            if (tenIndex >= 0)
            {
                // A leading 十 counts as one ten; a digit before it gives the tens count. The
                // character after 十 may be 零, giving 0 units.
                tens = tenIndex == 0 ? 1 : digits.IndexOf(text[tenIndex - 1]);
                if (tens <= 0)
                {
                    return 0;
                }

                if (tenIndex + 1 < text.Length)
                {
                    units = digits.IndexOf(text[tenIndex + 1]);
                    if (units < 0)
                    {
                        return 0;
                    }
                }
            }
            else if (text.Length > 0)
            {
                units = digits.IndexOf(text[text.Length - 1]);
                if (units <= 0)
                {
                    return 0;
                }
            }

            return hundreds * 100 + tens * 10 + units;
        }

        /// <summary>
        /// Returns the index at or after minimumIndex of the paragraph that best matches
        /// frameworkText, or -1 when no score reaches 100. Table-of-contents lines and lines over
        /// 120 characters are never chosen, and on a tie the earlier paragraph is kept.
        /// </summary>
        private int FindBestFormatParagraph(string frameworkText, int minimumIndex)
        {
            int bestIndex = -1;
            int bestScore = 0;
            for (int index = Math.Max(0, minimumIndex); index < paragraphs.Count; index++)
            {
                ParagraphInfo candidate = paragraphs[index];
                if (candidate.LikelyToc || candidate.Text.Length > 120) continue;
                int matchScore = ScoreFrameworkMatch(frameworkText, candidate.Text);
                if (matchScore <= 0) continue;

                bool structural = candidate.OutlineLevel > 0 || candidate.NumberingLevel > 0 ||
                    candidate.Bold || candidate.Centered;
                // Heading-like paragraphs gain 45 and plain ones lose 80. A name score of 120
                // therefore gives 40 on a plain line, which fails, but 175 on a bold numbered
                // line.
                matchScore += structural ? 45 : -80;
                if (candidate.Bold) matchScore += 10;
                if (candidate.Centered) matchScore += 8;
                // Distance penalty of one point per 120 paragraphs past minimumIndex, capped at
                // 20. A match 600 paragraphs on loses 5.
                matchScore -= Math.Min(20, (index - minimumIndex) / 120);
                if (matchScore > bestScore)
                {
                    bestScore = matchScore;
                    bestIndex = index;
                }
            }

            return bestScore >= 100 ? bestIndex : -1;
        }

        /// <summary>
        /// Exclusive end of the module that starts at a matched heading. Unlike FindSectionEnd, it
        /// skips table-of-contents lines, has no minimum distance, and accepts parenthesized,
        /// Chinese-numbered or chapter text as boundary evidence.
        /// </summary>
        private int FindModuleEnd(int startIndex)
        {
            ParagraphInfo start = paragraphs[startIndex];
            int startLevel = GetStructuralLevel(start);
            for (int index = startIndex + 1; index < paragraphs.Count; index++)
            {
                ParagraphInfo candidate = paragraphs[index];
                if (candidate.LikelyToc) continue;
                int level = GetStructuralLevel(candidate);
                bool boundary;
                if (start.OutlineLevel > 0)
                {
                    boundary = candidate.OutlineLevel > 0 && candidate.OutlineLevel <= start.OutlineLevel;
                }
                else if (startLevel > 0)
                {
                    boundary = level > 0 && level <= startLevel &&
                        (candidate.OutlineLevel > 0 || candidate.Bold || candidate.Centered ||
                         ParenthesizedPattern.IsMatch(candidate.Text) ||
                         ChineseNumberPattern.IsMatch(candidate.Text) ||
                         ChapterPattern.IsMatch(candidate.Text));
                }
                else
                {
                    // A start with no level ends at the next outlined or chapter-style paragraph.
                    boundary = candidate.OutlineLevel > 0 || ChapterPattern.IsMatch(candidate.Text);
                }

                if (boundary)
                {
                    return index;
                }
            }

            return paragraphs.Count;
        }

        private static bool IsCompositionHeading(string text)
        {
            return !string.IsNullOrWhiteSpace(text) &&
                text.IndexOf("组成", StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// An entry must begin with an ordinal prefix. Lines that introduce a list ("includes but
        /// is not limited to", "should include", "consists of the following") are excluded even
        /// when numbered.
        /// </summary>
        private static bool IsCompositionEntry(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || !FrameworkItemPrefixPattern.IsMatch(text))
            {
                return false;
            }

            string normalized = NormalizeText(text);
            return normalized.IndexOf("包括但不限于", StringComparison.CurrentCultureIgnoreCase) < 0 &&
                normalized.IndexOf("应包括", StringComparison.CurrentCultureIgnoreCase) < 0 &&
                normalized.IndexOf("组成如下", StringComparison.CurrentCultureIgnoreCase) < 0;
        }

        /// <summary>
        /// Uses the same 100-point threshold that FindBestFormatParagraph applies before structural
        /// bonuses.
        /// </summary>
        internal static bool FrameworkNamesMatch(string frameworkText, string candidateText)
        {
            return ScoreFrameworkMatch(frameworkText, candidateText) >= 100;
        }

        /// <summary>
        /// Tiered name match on normalized names: 180 for equal names, and 135 when one contains
        /// the other and both are at least 4 characters. Next, each alternative the framework text
        /// offers (split on 或, 或者 or a slash) is tried: 170 if equal, 120 if contained. Otherwise
        /// 0. Names shorter than 2 characters never match.
        /// </summary>
        private static int ScoreFrameworkMatch(string frameworkText, string candidateText)
        {
            string framework = NormalizeFrameworkName(frameworkText);
            string candidate = NormalizeFrameworkName(candidateText);
            if (framework.Length < 2 || candidate.Length < 2)
            {
                return 0;
            }

            if (string.Equals(framework, candidate, StringComparison.CurrentCultureIgnoreCase))
            {
                return 180;
            }

            if (Math.Min(framework.Length, candidate.Length) >= 4 &&
                (framework.IndexOf(candidate, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                 candidate.IndexOf(framework, StringComparison.CurrentCultureIgnoreCase) >= 0))
            {
                return 135;
            }

            // Alternatives are cut from the raw text after the qualifier and the leading ordinal
            // are removed. The leading ordinal pattern only strips the first alternative's prefix.
            string[] alternatives = Regex.Split(
                FrameworkItemPrefixPattern.Replace(
                    OptionalQualifierPattern.Replace(frameworkText ?? string.Empty, string.Empty),
                    string.Empty),
                @"(?:或者|或|/|／)");
            foreach (string alternative in alternatives)
            {
                string normalized = NormalizeFrameworkName(alternative);
                if (normalized.Length < 4)
                {
                    continue;
                }

                if (string.Equals(normalized, candidate, StringComparison.CurrentCultureIgnoreCase))
                {
                    return 170;
                }

                if (normalized.IndexOf(candidate, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                    candidate.IndexOf(normalized, StringComparison.CurrentCultureIgnoreCase) >= 0)
                {
                    return 120;
                }
            }

            return 0;
        }

        /// <summary>
        /// Reduces a name to its comparable core: "（三）法定代表人授权书格式（如有）" loses the ordinal, the
        /// qualifier and the trailing 格式, leaving "法定代表人授权书".
        /// </summary>
        private static string NormalizeFrameworkName(string text)
        {
            string normalized = NormalizeText(text);
            normalized = FrameworkItemPrefixPattern.Replace(normalized, string.Empty);
            normalized = OptionalQualifierPattern.Replace(normalized, string.Empty);
            normalized = MatchPunctuationPattern.Replace(normalized, string.Empty);
            if (normalized.EndsWith("格式", StringComparison.CurrentCultureIgnoreCase))
            {
                normalized = normalized.Substring(0, normalized.Length - 2);
            }

            return normalized;
        }

        /// <summary>
        /// Decides whether a paragraph inside a section becomes a framework item. Labels (说明, 注,
        /// 目录) and dot-leader lines are excluded. Any outline or numbered paragraph up to 100
        /// characters qualifies; other lines must be 45 characters or fewer, bold or centred, and
        /// not end like a sentence.
        /// </summary>
        private static bool IsFrameworkLine(ParagraphInfo paragraph)
        {
            string text = paragraph.Text;
            if (text.Length == 0 || text.Length > 100)
            {
                return false;
            }

            if (string.Equals(text, "说明", StringComparison.CurrentCultureIgnoreCase) ||
                string.Equals(text, "注", StringComparison.CurrentCultureIgnoreCase) ||
                string.Equals(text, "目录", StringComparison.CurrentCultureIgnoreCase) ||
                TocDotsPattern.IsMatch(text))
            {
                return false;
            }

            if (paragraph.OutlineLevel > 0 || paragraph.NumberingLevel > 0)
            {
                return true;
            }

            return text.Length <= 45 &&
                (paragraph.Bold || paragraph.Centered) &&
                !text.EndsWith("。", StringComparison.Ordinal) &&
                !text.EndsWith("；", StringComparison.Ordinal);
        }

        /// <summary>
        /// Outline level takes precedence over numbering level; 0 means the paragraph shows no
        /// structure.
        /// </summary>
        private static int GetStructuralLevel(ParagraphInfo paragraph)
        {
            return paragraph.OutlineLevel > 0 ? paragraph.OutlineLevel : paragraph.NumberingLevel;
        }

        /// <summary>
        /// Same keyword test as TryGetCandidateScore, applied to normalized text and limited to 100
        /// characters, but without scoring.
        /// </summary>
        internal static bool ContainsCandidateKeyword(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string normalized = NormalizeText(text);
            return normalized.Length <= 100 && CandidateKeywords.Any(item =>
                normalized.IndexOf(item, StringComparison.CurrentCultureIgnoreCase) >= 0);
        }

        /// <summary>
        /// Reads a package reference into a key for grouping and a code for display. 采购包, 合同包, 标包
        /// and 包 all become 包, while 标段 and 包件 stay distinct. "第二标段" gives key "标段:二" and code
        /// "标段二"; "Ａ包" gives "包:A" and "包A". Only the key is upper-cased.
        /// </summary>
        internal static bool TryParsePackageDescriptor(string text, out string key, out string code)
        {
            key = null;
            code = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string normalized = NormalizeText(text);
            Match match = PackageSuffixPattern.Match(normalized);
            if (!match.Success)
            {
                match = PackagePrefixPattern.Match(normalized);
            }

            if (!match.Success)
            {
                return false;
            }

            string id = NormalizePackageIdentifier(match.Groups["id"].Value);
            if (id.Length == 0)
            {
                return false;
            }

            string kind = match.Groups["kind"].Value;
            string normalizedKind = kind == "标段"
                ? "标段"
                : kind == "包件" ? "包件" : "包";
            key = normalizedKind + ":" + id.ToUpperInvariant();
            code = normalizedKind + id;
            return true;
        }

        /// <summary>
        /// True when a package reference starts at character index 12 or earlier, so a short
        /// lead-in before it is still allowed.
        /// </summary>
        private static bool IsPackageDescriptorNearStart(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string normalized = NormalizeText(text);
            Match match = PackageSuffixPattern.Match(normalized);
            if (!match.Success)
            {
                match = PackagePrefixPattern.Match(normalized);
            }

            return match.Success && match.Index <= 12;
        }

        /// <summary>
        /// Checks the styles in order: chapter and Chinese numeral give 1, parenthesized gives 2,
        /// and decimal gives its dot count plus one, capped at 6. Unnumbered text gives 0.
        /// </summary>
        internal static int DetectNumberingLevel(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0;
            }

            if (ChapterPattern.IsMatch(text))
            {
                return 1;
            }

            if (ChineseNumberPattern.IsMatch(text))
            {
                return 1;
            }

            if (ParenthesizedPattern.IsMatch(text))
            {
                return 2;
            }

            Match decimalMatch = DecimalPattern.Match(text);
            if (decimalMatch.Success)
            {
                int dots = decimalMatch.Groups["number"].Value.Count(character => character == '.' || character == '．');
                return Math.Min(6, dots + 1);
            }

            return 0;
        }

        /// <summary>
        /// Trims the value and maps full-width digits and Latin letters to ASCII; every other
        /// character is left as it is.
        /// </summary>
        private static string NormalizePackageIdentifier(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            char[] characters = value.Trim().ToCharArray();
            for (int index = 0; index < characters.Length; index++)
            {
                if (characters[index] >= '０' && characters[index] <= '９')
                {
                    characters[index] = (char)('0' + (characters[index] - '０'));
                }
                else if (characters[index] >= 'Ａ' && characters[index] <= 'Ｚ')
                {
                    characters[index] = (char)('A' + (characters[index] - 'Ａ'));
                }
                else if (characters[index] >= 'ａ' && characters[index] <= 'ｚ')
                {
                    characters[index] = (char)('a' + (characters[index] - 'ａ'));
                }
            }

            return new string(characters);
        }

        /// <summary>
        /// Builds a range from the start of pageNumber to one character before the next page
        /// starts, or to just before the document's final mark on the last page. The caller
        /// receives the new range and must release it.
        /// </summary>
        private Word.Range GetPageRange(int pageNumber)
        {
            Word.Range pageStart = null;
            Word.Range pageEnd = null;
            Word.Range content = null;
            try
            {
                object what = Word.WdGoToItem.wdGoToPage;
                object which = Word.WdGoToDirection.wdGoToFirst;
                object count = pageNumber;
                object missing = Type.Missing;
                pageStart = document.GoTo(ref what, ref which, ref count, ref missing);
                int end;
                if (pageNumber < PageCount)
                {
                    which = Word.WdGoToDirection.wdGoToFirst;
                    count = pageNumber + 1;
                    pageEnd = document.GoTo(ref what, ref which, ref count, ref missing);
                    end = Math.Max(pageStart.Start, pageEnd.Start - 1);
                }
                else
                {
                    content = document.Content;
                    end = Math.Max(pageStart.Start, content.End - 1);
                }

                object rangeStart = pageStart.Start;
                object rangeEnd = end;
                return document.Range(ref rangeStart, ref rangeEnd);
            }
            finally
            {
                ComRelease.Final(content);
                ComRelease.Final(pageEnd);
                ComRelease.Final(pageStart);
            }
        }

        /// <summary>
        /// Text-only preview on a fixed 820×1040 white bitmap: a page title, then the cached text
        /// of that page, clipped to the layout rectangle. The caller owns the returned bitmap.
        /// </summary>
        private Image RenderTextFallback(int pageNumber)
        {
            var output = new Bitmap(820, 1040, PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(output))
            using (var bodyFont = new Font("Microsoft YaHei UI", 12))
            using (var headingFont = new Font(bodyFont, FontStyle.Bold))
            using (var textBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(35, 45, 60)))
            using (var headingBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(22, 103, 210)))
            {
                graphics.Clear(System.Drawing.Color.White);
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.DrawString("第 " + pageNumber + " 页文字预览", headingFont, headingBrush, new System.Drawing.PointF(42, 34));
                string text = string.Join(Environment.NewLine, paragraphs
                    .Where(item => item.PageNumber == pageNumber)
                    .Select(item => item.Text));
                graphics.DrawString(text, bodyFont, textBrush, new System.Drawing.RectangleF(42, 86, 736, 920));
            }

            return output;
        }

        /// <summary>
        /// EnhMetaFileBits may come back as a byte array or as another array type. BlockCopy copies
        /// its raw bytes, and null or empty input gives null.
        /// </summary>
        private static byte[] ConvertToBytes(object value)
        {
            if (value is byte[])
            {
                return (byte[])value;
            }

            Array array = value as Array;
            if (array == null || array.Length == 0)
            {
                return null;
            }

            var result = new byte[array.Length];
            Buffer.BlockCopy(array, 0, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// Scales the metafile to fit the box, never below 0.1× and never above 1.5×. A 1640×2080
        /// source scales by 0.5 to 820×1040. A 400×500 source would scale by 2.05, which is capped
        /// at 1.5 and gives 600×750. The stream and metafile are disposed; the bitmap goes to the
        /// caller.
        /// </summary>
        private static Image RenderMetafile(byte[] bytes, int maximumWidth, int maximumHeight)
        {
            using (var stream = new MemoryStream(bytes, false))
            using (var metafile = new Metafile(stream))
            {
                int sourceWidth = Math.Max(1, metafile.Width);
                int sourceHeight = Math.Max(1, metafile.Height);
                float scale = Math.Min(
                    (float)maximumWidth / sourceWidth,
                    (float)maximumHeight / sourceHeight);
                scale = Math.Min(1.5f, Math.Max(0.1f, scale));
                int outputWidth = Math.Max(1, (int)Math.Round(sourceWidth * scale));
                int outputHeight = Math.Max(1, (int)Math.Round(sourceHeight * scale));

                var output = new Bitmap(outputWidth, outputHeight, PixelFormat.Format32bppArgb);
                using (Graphics graphics = Graphics.FromImage(output))
                {
                    graphics.Clear(Color.White);
                    graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    graphics.DrawImage(metafile, 0, 0, outputWidth, outputHeight);
                }

                return output;
            }
        }

        private static string NormalizeText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            string normalized = text
                .Replace('\r', ' ')
                .Replace('\n', ' ')
                .Replace('\u0007', ' ')
                .Replace('\t', ' ')
                .Trim();
            while (normalized.Contains("  "))
            {
                normalized = normalized.Replace("  ", " ");
            }

            return normalized;
        }

        private static int SafePageNumber(Word.Range range)
        {
            try
            {
                // Page of the range's end, at least 1. Any failure to query it falls back to page
                // 1.
                return Math.Max(1, Convert.ToInt32(range.get_Information(Word.WdInformation.wdActiveEndPageNumber)));
            }
            catch
            {
                return 1;
            }
        }

        /// <summary>
        /// Guards every public query: after Dispose, or if the open never succeeded, calls throw
        /// ObjectDisposedException.
        /// </summary>
        private void EnsureOpen()
        {
            if (disposed || document == null)
            {
                throw new ObjectDisposedException("TenderFrameworkSourceSession");
            }
        }

        /// <summary>
        /// One cached non-empty paragraph. Start and End are Word character positions in the
        /// source. OutlineLevel and NumberingLevel use 0 for "none".
        /// </summary>
        private sealed class ParagraphInfo
        {
            internal string Text;
            internal int Start;
            internal int End;
            internal int PageNumber;
            internal int OutlineLevel;
            internal int NumberingLevel;
            internal bool Bold;
            internal bool Centered;
            internal bool LikelyToc;
        }
    }
}
