/*
 * Supplies the value types and rule policies behind a document health check. Issues carry a
 * DocumentLocation and a stable key and are gathered into an InspectionSession. A session can be
 * narrowed to a range, or merged with processed issues from an earlier session so that handled
 * items stay visible as historical copies. The static policies are pure checks on text, positions
 * and sizes, plus the mapping from rule id and risk to an impact level and consequence text. None
 * of them hold state, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrideDor.WordAddIn.Core.Health
{
    /// <summary>
    /// Hashes text parts and structural counts into a 16-digit uppercase hex string using 64-bit
    /// FNV-1a, so two snapshots can be compared cheaply; equal strings suggest equal content but
    /// don't prove it.
    /// </summary>
    public static class DocumentFingerprint
    {
        public static string Create(IEnumerable<string> textParts, params int[] structuralCounts)
        {
            if (textParts == null) throw new ArgumentNullException("textParts");
            // FNV-1a offset basis. Each character below is XORed in as its full 16-bit code and
            // the state is multiplied by the FNV prime, with the product wrapping modulo 2^64 in
            // the default unchecked context.
            ulong hash = 14695981039346656037UL;
            foreach (var raw in textParts)
            {
                // A null part hashes exactly like an empty string.
                var part = raw ?? string.Empty;
                for (var i = 0; i < part.Length; i++) { hash ^= part[i]; hash *= 1099511628211UL; }
                // A separator is mixed in after every part, so ["ab","c"] and ["a","bc"] hash
                // differently, and even an empty part changes the result.
                hash ^= 0xFFFFUL; hash *= 1099511628211UL;
            }
            if (structuralCounts != null)
            {
                for (var i = 0; i < structuralCounts.Length; i++)
                {
                    // A negative count keeps its bit pattern, so -1 is hashed as 0xFFFFFFFF.
                    var value = unchecked((uint)structuralCounts[i]);
                    // Feeds the four bytes lowest first. No separator follows the text parts, and
                    // null or empty structuralCounts give the same hash.
                    for (var shift = 0; shift < 32; shift += 8) { hash ^= (byte)(value >> shift); hash *= 1099511628211UL; }
                }
            }
            // X16 zero-pads, so the result is always 16 hex digits.
            return hash.ToString("X16", CultureInfo.InvariantCulture);
        }
    }

    public static class FontStylePolicy
    {
        /// <summary>
        /// Reports differences only for scripts actually present in the text. East Asian fonts are
        /// compared only when the text has CJK ideographs, and ASCII fonts only when it has ASCII
        /// letters, so text like "123" yields an empty list.
        /// </summary>
        public static IReadOnlyList<string> Compare(
            string text,
            string expectedFarEast,
            string actualFarEast,
            string expectedAscii,
            string actualAscii)
        {
            if (text == null) throw new ArgumentNullException("text");
            var differences = new List<string>();
            if (UsesEastAsianFont(text)) AddDifference(differences, "中文字体", expectedFarEast, actualFarEast);
            if (UsesLatinFont(text)) AddDifference(differences, "西文字体", expectedAscii, actualAscii);
            return differences.AsReadOnly();
        }

        private static void AddDifference(ICollection<string> differences, string label, string expected, string actual)
        {
            // A blank value on either side is not treated as a difference, and the comparison
            // ignores case, so "Arial" and "arial" match.
            if (string.IsNullOrWhiteSpace(expected) || string.IsNullOrWhiteSpace(actual)) return;
            if (string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase)) return;
            differences.Add(label + "为“" + actual + "”，样式基准为“" + expected + "”");
        }

        public static bool UsesEastAsianFont(string text)
        {
            if (text == null) throw new ArgumentNullException("text");
            for (var i = 0; i < text.Length; i++)
            {
                var value = text[i];
                // The ranges U+3400–U+9FFF and U+F900–U+FAFF cover the CJK ideograph blocks. Kana,
                // Hangul, full-width punctuation and surrogate pairs fall outside and don't count.
                if ((value >= '\u3400' && value <= '\u9fff') || (value >= '\uf900' && value <= '\ufaff')) return true;
            }
            return false;
        }

        public static bool UsesLatinFont(string text)
        {
            if (text == null) throw new ArgumentNullException("text");
            for (var i = 0; i < text.Length; i++)
            {
                var value = text[i];
                // Only ASCII letters count; an accented letter such as "é" alone returns false.
                if ((value >= 'A' && value <= 'Z') || (value >= 'a' && value <= 'z')) return true;
            }
            return false;
        }

    }

    public static class HeadingOrphanPolicy
    {
        private const float BottomZoneStart = 0.70F;

        /// <summary>
        /// Flags a heading that sits low on its page while its following content starts on the next
        /// page, and that no existing keep-with-next, intervening visual content, forced break or
        /// table already explains.
        /// </summary>
        public static bool IsCandidate(
            int headingPage,
            int followingContentPage,
            float headingVerticalPosition,
            float pageHeight,
            float topMargin,
            float bottomMargin,
            bool alreadyKeptWithNext,
            bool hasInterveningVisualContent,
            bool containsForcedBreak,
            bool followingContentIsTable)
        {
            // The following content must begin exactly one page later; a gap of two pages or the
            // same page rules it out.
            if (headingPage <= 0 || followingContentPage != headingPage + 1) return false;
            if (alreadyKeptWithNext || hasInterveningVisualContent || containsForcedBreak || followingContentIsTable) return false;

            var safeTopMargin = Math.Max(0F, topMargin);
            // Negative margins are treated as zero. A non-positive text block or negative position
            // gives false rather than a guess.
            var textBlockHeight = pageHeight - Math.Max(0F, bottomMargin) - safeTopMargin;
            if (textBlockHeight <= 0F || headingVerticalPosition < 0F) return false;

            // For example, a page height of 842 with margins of 72 gives a block of 698, so the
            // zone starts at 72 + 488.6 = 560.6, and a heading at 600 qualifies.
            var bottomZoneStart = safeTopMargin + (textBlockHeight * BottomZoneStart);
            // The upper bound is the page height, not the bottom margin, so a heading placed
            // inside the bottom margin still counts.
            return headingVerticalPosition >= bottomZoneStart && headingVerticalPosition <= pageHeight;
        }
    }

    public static class HealthImpactPolicy
    {
        /// <summary>
        /// Any "cleanup." rule is Notice whatever its risk, because the prefix test runs before the
        /// switch.
        /// </summary>
        public static HealthImpactLevel Classify(string ruleId, HealthRiskLevel risk)
        {
            var normalized = ruleId ?? string.Empty;
            if (normalized.StartsWith("cleanup.", StringComparison.Ordinal)) return HealthImpactLevel.Notice;
            switch (normalized)
            {
                case "format.font-style-deviation":
                case "table.fixed-height-clipping":
                case "pagination.heading-orphan":
                case "table.header-not-repeated":
                case "picture.caption-separated":
                case "pagination.trailing-blank-paragraphs":
                case "table.row-split":
                case "picture.aspect-ratio-suspected":
                case "picture.floating-page-overflow":
                    return HealthImpactLevel.Recommended;
                case "pagination.trailing-page-break":
                case "revision.unresolved":
                case "picture.inline-page-overflow":
                    return HealthImpactLevel.Required;
                case "table.page-width-overflow":
                    // Page-width overflow is the only listed rule whose impact depends on risk.
                    return risk == HealthRiskLevel.Definite ? HealthImpactLevel.Required : HealthImpactLevel.Recommended;
                // For unlisted rules: Information becomes Notice, Definite becomes Required, and
                // any other risk becomes Recommended.
                default: return risk == HealthRiskLevel.Information ? HealthImpactLevel.Notice : risk == HealthRiskLevel.Definite ? HealthImpactLevel.Required : HealthImpactLevel.Recommended;
            }
        }

        /// <summary>
        /// A null or unknown rule id gets the generic fallback message.
        /// </summary>
        public static string Consequence(string ruleId)
        {
            var normalized = ruleId ?? string.Empty;
            switch (normalized)
            {
                case "format.font-style-deviation": return "当前显示通常不受影响，但以后统一修改样式时，该段文字可能不会同步变化。";
                case "pagination.heading-orphan": return "标题可能单独停在页尾，阅读和打印时与后续内容脱节。";
                case "pagination.trailing-page-break": return "打印或导出 PDF 时可能多出一个空白尾页。";
                case "pagination.trailing-blank-paragraphs": return "可能增加文末留白；如果没有形成空白页，也可以不处理。";
                case "table.page-width-overflow": return "表格内容可能超出打印区域，打印或导出 PDF 时被裁切。";
                case "table.header-not-repeated": return "长表格换页后没有列名，读者不易判断各列含义。";
                case "table.row-split": return "同一行会被拆到两页，阅读可能中断，但这不一定是排版错误。";
                case "table.fixed-height-clipping": return "单元格中的文字或图片可能显示不全。";
                case "picture.caption-separated": return "图片与说明分到不同页面，读者可能无法正确对应。";
                case "picture.inline-page-overflow": return "图片可能超出正文或打印区域，导致显示或打印不完整。";
                case "picture.aspect-ratio-suspected": return "图片可能变形；如果这是有意设计，可以忽略。";
                case "picture.floating-page-overflow": return "图片可能被页面边界裁切；复杂环绕也可能造成误判。";
                case "revision.unresolved": return "正式提交时可能暴露删除内容、修改记录、作者或修改时间。";
                case "cleanup.manual-line-break":
                case "cleanup.nonbreaking-space":
                case "cleanup.ideographic-space":
                case "cleanup.consecutive-spaces":
                case "cleanup.tab":
                    return "通常不影响当前输出，仅在需要统一排版或解决换行异常时处理。";
                default: return "请结合当前版面确认；无法确定时可以先忽略。";
            }
        }
    }


    public sealed class InspectionStatistics
    {
        /// <summary>
        /// Negative counts are clamped to 0 and a negative elapsed time to zero, so consumers never
        /// see negatives.
        /// </summary>
        public InspectionStatistics(int pageCount, int paragraphCount, int tableCount, int inlineObjectCount, int floatingObjectCount, int revisionCount, TimeSpan elapsed)
        {
            PageCount = Math.Max(0, pageCount);
            ParagraphCount = Math.Max(0, paragraphCount);
            TableCount = Math.Max(0, tableCount);
            InlineObjectCount = Math.Max(0, inlineObjectCount);
            FloatingObjectCount = Math.Max(0, floatingObjectCount);
            RevisionCount = Math.Max(0, revisionCount);
            Elapsed = elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed;
        }

        public int PageCount { get; }
        public int ParagraphCount { get; }
        public int TableCount { get; }
        public int InlineObjectCount { get; }
        public int FloatingObjectCount { get; }
        public int RevisionCount { get; }
        public TimeSpan Elapsed { get; }
    }
    public sealed class DocumentLocation
    {
        /// <summary>
        /// Requires 0 &lt;= start &lt;= end, so zero-length locations are allowed. Null strings
        /// become empty, so StableKey never sees null.
        /// </summary>
        public DocumentLocation(int storyType, int start, int end, string objectKind, string objectName, string textFingerprint)
        {
            if (start < 0) throw new ArgumentOutOfRangeException("start");
            if (end < start) throw new ArgumentOutOfRangeException("end");
            StoryType = storyType;
            Start = start;
            End = end;
            ObjectKind = objectKind ?? string.Empty;
            ObjectName = objectName ?? string.Empty;
            TextFingerprint = textFingerprint ?? string.Empty;
        }

        public int StoryType { get; }
        public int Start { get; }
        public int End { get; }
        public string ObjectKind { get; }
        public string ObjectName { get; }
        public string TextFingerprint { get; }
    }

    public sealed class HealthIssue
    {
        /// <summary>
        /// Id, rule id and title must be non-blank and location non-null. Every issue begins
        /// Unresolved with an empty processing message.
        /// </summary>
        public HealthIssue(string id, string ruleId, HealthCategory category, string title, string description, HealthRiskLevel risk, DocumentLocation location, bool canFix, bool isHistorical = false)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Issue id is required.", "id");
            if (string.IsNullOrWhiteSpace(ruleId)) throw new ArgumentException("Rule id is required.", "ruleId");
            if (string.IsNullOrWhiteSpace(title)) throw new ArgumentException("Issue title is required.", "title");
            Id = id;
            RuleId = ruleId;
            Category = category;
            Title = title;
            Description = description ?? string.Empty;
            Risk = risk;
            Location = location ?? throw new ArgumentNullException("location");
            CanFix = canFix;
            IsHistorical = isHistorical;
            Status = HealthIssueStatus.Unresolved;
        }

        public string Id { get; }
        public string RuleId { get; }
        public HealthCategory Category { get; }
        public string Title { get; }
        public string Description { get; }
        public HealthRiskLevel Risk { get; }
        /// <summary>
        /// Impact is recomputed from RuleId and Risk on each read instead of being stored.
        /// </summary>
        public HealthImpactLevel Impact { get { return HealthImpactPolicy.Classify(RuleId, Risk); } }
        public DocumentLocation Location { get; }
        public bool CanFix { get; }
        public bool IsHistorical { get; }
        public HealthIssueStatus Status { get; private set; }
        public string ProcessingMessage { get; private set; } = string.Empty;
        /// <summary>
        /// Status values outside these two lists count as neither pending nor processed.
        /// </summary>
        public bool IsPending { get { return Status == HealthIssueStatus.Unresolved || Status == HealthIssueStatus.Unsupported || Status == HealthIssueStatus.Failed; } }
        public bool IsProcessed { get { return Status == HealthIssueStatus.Resolved || Status == HealthIssueStatus.Ignored; } }
        public void SetStatus(HealthIssueStatus status) { SetStatus(status, string.Empty); }
        /// <summary>
        /// The status can be set at any time, with no transition checks; a null message is stored
        /// as empty.
        /// </summary>
        public void SetStatus(HealthIssueStatus status, string processingMessage) { Status = status; ProcessingMessage = processingMessage ?? string.Empty; }

        /// <summary>
        /// Id is left out of the key, so the same finding detected again under a new id still
        /// matches. Length prefixes keep values containing "|" from colliding; for example, kind
        /// "a|b" with name "" gives "3:a|b|0:", but kind "a" with name "b" gives "1:a|1:b".
        /// </summary>
        internal string StableKey { get { return string.Join("|", LengthPrefixed(RuleId), Location.StoryType.ToString(), LengthPrefixed(Location.ObjectKind), LengthPrefixed(Location.ObjectName), Location.Start.ToString(), Location.End.ToString(), LengthPrefixed(Location.TextFingerprint)); } }
        /// <summary>
        /// The copy shares the same Location instance and keeps the status and message.
        /// </summary>
        internal HealthIssue CreateHistoricalCopy() { var copy = new HealthIssue(Id, RuleId, Category, Title, Description, Risk, Location, CanFix, isHistorical: true); copy.SetStatus(Status, ProcessingMessage); return copy; }
        private static string LengthPrefixed(string value) { var safe = value ?? string.Empty; return safe.Length.ToString() + ":" + safe; }
    }

    public sealed class InspectionSession
    {
        /// <summary>
        /// Takes a snapshot of issues and warnings into read-only arrays. Issues must be non-null,
        /// while null warnings become empty and statistics may stay null.
        /// </summary>
        public InspectionSession(string documentIdentity, string documentFingerprint, DateTime startedAt, InspectionRunStatus status, IEnumerable<HealthIssue> issues, IEnumerable<string> warnings, InspectionStatistics statistics = null)
        {
            if (string.IsNullOrWhiteSpace(documentIdentity)) throw new ArgumentException("Document identity is required.", "documentIdentity");
            DocumentIdentity = documentIdentity;
            DocumentFingerprint = documentFingerprint ?? string.Empty;
            StartedAt = startedAt;
            Status = status;
            this.issues = Array.AsReadOnly((issues ?? throw new ArgumentNullException("issues")).ToArray());
            Warnings = Array.AsReadOnly((warnings ?? new string[0]).ToArray());
            Statistics = statistics;
        }

        public string DocumentIdentity { get; }
        public string DocumentFingerprint { get; }
        public DateTime StartedAt { get; }
        public InspectionRunStatus Status { get; private set; }
        private readonly ReadOnlyCollection<HealthIssue> issues;
        public IReadOnlyList<HealthIssue> Issues { get { return issues; } }
        public IReadOnlyList<string> Warnings { get; }
        public InspectionStatistics Statistics { get; }
        /// <summary>
        /// Historical copies are left out of the pending count but included in ProcessedCount.
        /// </summary>
        public int UnresolvedCount { get { return issues.Count(item => item.IsPending && !item.IsHistorical); } }
        public int ProcessedCount { get { return issues.Count(item => item.IsProcessed); } }
        public int Count(HealthCategory category) { return issues.Count(item => item.Category == category); }
        /// <summary>
        /// Status is the only mutable session state, and it can only move to Stale.
        /// </summary>
        public void MarkStale() { Status = InspectionRunStatus.Stale; }

        public InspectionSession WithinRange(int storyType, int start, int end)
        {
            if (start < 0) throw new ArgumentOutOfRangeException("start");
            if (end < start) throw new ArgumentOutOfRangeException("end");
            // Keeps issues in the same story whose location intersects the range, as defined by
            // Intersects.
            var filtered = issues.Where(item => item.Location.StoryType == storyType && Intersects(item.Location, start, end)).ToArray();
            // Returns the same instance when nothing was filtered out.
            return filtered.Length == issues.Count ? this : new InspectionSession(DocumentIdentity, DocumentFingerprint, StartedAt, Status, filtered, Warnings, Statistics);
        }

        /// <summary>
        /// Carries forward processed issues from an earlier session of the same document that the
        /// current run no longer reports, marking them historical so they stay visible.
        /// </summary>
        public InspectionSession WithProcessedHistoryFrom(InspectionSession previous, int maximumHistory = 1000)
        {
            // Document identities are compared case-insensitively; any mismatch or a non-positive
            // limit leaves the session unchanged.
            if (previous == null || maximumHistory <= 0 || !string.Equals(DocumentIdentity, previous.DocumentIdentity, StringComparison.OrdinalIgnoreCase)) return this;
            var currentKeys = new HashSet<string>(issues.Where(item => !item.IsHistorical).Select(item => item.StableKey), StringComparer.Ordinal);
            var combined = new List<HealthIssue>(issues);
            var added = new HashSet<string>(StringComparer.Ordinal);
            foreach (var past in previous.Issues)
            {
                // Skips unprocessed issues, issues that match a current non-historical issue by
                // stable key, and duplicates by key. Historical items from the previous session
                // can be carried again.
                if (!past.IsProcessed || currentKeys.Contains(past.StableKey) || !added.Add(past.StableKey)) continue;
                combined.Add(past.CreateHistoricalCopy());
                // Stops once maximumHistory issues have been added, so the history can't grow
                // without bound across runs.
                if (added.Count >= maximumHistory) break;
            }
            return combined.Count == issues.Count ? this : new InspectionSession(DocumentIdentity, DocumentFingerprint, StartedAt, Status, combined, Warnings, Statistics);
        }
        /// <summary>
        /// A zero-length location matches inclusively, so a caret at 20 is inside range 10–20.
        /// Spans use half-open overlap, so 10–20 does not intersect range 20–30.
        /// </summary>
        private static bool Intersects(DocumentLocation location, int start, int end) { return location.End == location.Start ? location.Start >= start && location.Start <= end : location.End > start && location.Start < end; }
    }

    public sealed class HealthRangeSpan
    {
        public HealthRangeSpan(int storyType, int start, int end)
        {
            if (start < 0) throw new ArgumentOutOfRangeException("start");
            if (end < start) throw new ArgumentOutOfRangeException("end");
            StoryType = storyType;
            Start = start;
            End = end;
        }

        public int StoryType { get; }
        public int Start { get; }
        public int End { get; }
    }

    public static class HealthRangePolicy
    {
        /// <summary>
        /// Returns true when the location overlaps any excluded span in the same story; a null or
        /// empty list excludes nothing, and null entries are skipped.
        /// </summary>
        public static bool IsExcluded(DocumentLocation location, IReadOnlyList<HealthRangeSpan> excludedRanges)
        {
            if (location == null) throw new ArgumentNullException("location");
            if (excludedRanges == null || excludedRanges.Count == 0) return false;
            for (var i = 0; i < excludedRanges.Count; i++)
            {
                var excluded = excludedRanges[i];
                if (excluded == null || excluded.StoryType != location.StoryType) continue;
                // Overlap is half-open, so location 5–10 against span 10–15 is not excluded. A
                // zero-length location at 10 is excluded only if 10 lies strictly inside a span.
                if (location.Start < excluded.End && location.End > excluded.Start) return true;
            }
            return false;
        }
    }

    public sealed class PageBreakAnomaly
    {
        public PageBreakAnomaly(int index, PageBreakAnomalyKind kind)
        {
            if (index < 0) throw new ArgumentOutOfRangeException("index");
            Index = index;
            Kind = kind;
        }

        public int Index { get; }
        public PageBreakAnomalyKind Kind { get; }
    }

    public static class PaginationAnomalyPolicy
    {
        /// <summary>
        /// Returns at most one anomaly: the last form feed, and only when everything after it is
        /// layout whitespace. Earlier form feeds are never reported.
        /// </summary>
        public static IReadOnlyList<PageBreakAnomaly> FindBlankPageBreaks(string text)
        {
            var value = text ?? string.Empty;
            var anomalies = new List<PageBreakAnomaly>();
            var lastPageBreak = -1;
            for (var index = 0; index < value.Length; index++) if (value[index] == '\f') lastPageBreak = index;
            // For example, "A\f \r" reports index 1 as Trailing, while "A\fB" reports nothing.
            if (lastPageBreak >= 0 && ContainsOnlyLayoutWhitespace(value, lastPageBreak + 1, value.Length) && !ContainsIndex(anomalies, lastPageBreak)) anomalies.Add(new PageBreakAnomaly(lastPageBreak, PageBreakAnomalyKind.Trailing));
            return anomalies.AsReadOnly();
        }

        /// <summary>
        /// Finds a run of blank paragraphs at the very end of the text, leaving the final paragraph
        /// mark itself outside the returned range [start, end).
        /// </summary>
        public static bool TryFindTrailingBlankParagraphs(string text, int minimumBlankParagraphs, out int start, out int end, out int count)
        {
            start = 0;
            end = 0;
            count = 0;
            var value = text ?? string.Empty;
            // The text must end with '\r', and at least one paragraph is required.
            if (minimumBlankParagraphs < 1 || value.Length < 2 || value[value.Length - 1] != '\r') return false;
            var tailStart = value.Length - 1;
            var earlier = tailStart - 1;
            while (earlier >= 0 && IsBlankParagraphCharacter(value[earlier])) earlier--;
            // The scan back reaches the last non-blank character. If there is none, or it is '\a',
            // '\f' or '\x000e', no run is reported.
            if (earlier < 0 || value[earlier] == '\a' || value[earlier] == '\f' || value[earlier] == '\x000e') return false;

            // The run starts at the last text paragraph's mark; blanks before that mark are
            // that paragraph's own trailing spaces or tabs and are kept.
            var candidateStart = earlier + 1;
            while (value[candidateStart] != '\r') candidateStart++;
            // Counts the paragraph marks before the final one. For example, "Text\r\r\r" gives
            // candidateStart 4 and count 2, so the range is [4,6) and removing it leaves "Text\r".
            for (var index = candidateStart; index < tailStart; index++)
            {
                var character = value[index];
                if (character == '\a' || character == '\f' || character == '\x000e') return false;
                if (character == '\r') count++;
            }

            if (count < minimumBlankParagraphs) return false;
            start = candidateStart;
            end = tailStart;
            return start < end;
        }

        /// <summary>
        /// True only when the text is non-empty, consists entirely of blank characters, and holds
        /// at least the given number of '\r' marks.
        /// </summary>
        public static bool IsBlankParagraphCleanupText(string text, int minimumParagraphMarks)
        {
            var value = text ?? string.Empty;
            if (minimumParagraphMarks < 1 || value.Length == 0) return false;
            var paragraphMarks = 0;
            for (var index = 0; index < value.Length; index++)
            {
                var character = value[index];
                if (!IsBlankParagraphCharacter(character)) return false;
                if (character == '\r') paragraphMarks++;
            }
            return paragraphMarks >= minimumParagraphMarks;
        }

        private static bool ContainsIndex(IReadOnlyList<PageBreakAnomaly> anomalies, int index) { for (var i = 0; i < anomalies.Count; i++) if (anomalies[i].Index == index) return true; return false; }
        private static bool ContainsOnlyLayoutWhitespace(string text, int start, int end) { for (var index = Math.Max(0, start); index < Math.Min(text.Length, end); index++) if (!IsLayoutWhitespace(text[index])) return false; return true; }
        private static bool IsLayoutWhitespace(char value) { return value == ' ' || value == '\t' || value == '\r' || value == '\n' || value == '\v' || value == '\u00a0' || value == '\u3000'; }
        private static bool IsBlankParagraphCharacter(char value) { return value == ' ' || value == '\t' || value == '\r' || value == '\n' || value == '\v' || value == '\u00a0' || value == '\u3000'; }
    }

    public static class PictureCaptionPolicy
    {
        /// <summary>
        /// Accepts captions starting with "图" followed either by a number in ASCII or full-width
        /// digits (optionally joined by dash or dot separators) and then a colon or whitespace, or
        /// directly by a colon. Some non-space text must follow, so "图 1-2：示意" matches but "图1"
        /// alone does not.
        /// </summary>
        private static readonly Regex SupportedCaption = new Regex(
            "^图\\s*(?:(?:[0-9０-９]+(?:\\s*[-－—.．]\\s*[0-9０-９]+)*)\\s*(?:[:：]\\s*|\\s+)|[:：]\\s*)\\S+",
            RegexOptions.CultureInvariant);

        public static bool IsSupportedCaption(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Leading and trailing whitespace and trailing '\r', '\n' and '\a' are removed before
            // matching, because the regex is anchored only at the start.
            var normalized = text.Trim().TrimEnd('\r', '\n', '\a');
            return SupportedCaption.IsMatch(normalized);
        }
    }

    public static class PictureLayoutPolicy
    {
        /// <summary>
        /// Non-finite, out-of-range or non-positive sizes give false, so bad measurements never
        /// count as overflow. A picture must exceed the space by more than the tolerance.
        /// </summary>
        public static bool IsOverflow(float width, float height, float availableWidth, float availableHeight, float tolerance = 0.5F)
        {
            if (!IsDimension(width) || !IsDimension(height) || !IsDimension(availableWidth) || !IsDimension(availableHeight)) return false;
            var safeTolerance = Math.Max(0F, tolerance);
            return width > availableWidth + safeTolerance || height > availableHeight + safeTolerance;
        }

        public static bool TryGetFitScale(float width, float height, float availableWidth, float availableHeight, out float scale)
        {
            scale = 1F;
            if (!IsOverflow(width, height, availableWidth, availableHeight)) return false;
            // Takes the smaller ratio so both sides fit. For example, 600×300 in 450×700 gives
            // min(0.75, 2.33) = 0.75.
            scale = Math.Min(availableWidth / width, availableHeight / height);
            return scale > 0F && scale < 1F && IsDimension(scale);
        }

        public static bool HasAnisotropicScaling(float scaleWidth, float scaleHeight, float tolerancePercentagePoints = 2F)
        {
            if (!IsDimension(scaleWidth) || !IsDimension(scaleHeight)) return false;
            // The difference is compared in the caller's units; with the default tolerance of 2,
            // scales of 100 and 97 differ by 3 and are flagged.
            return Math.Abs(scaleWidth - scaleHeight) > Math.Max(0F, tolerancePercentagePoints);
        }

        public static bool IsOutsideBounds(float left, float top, float width, float height, float minimumLeft, float minimumTop, float maximumRight, float maximumBottom, float tolerance = 0.5F)
        {
            // Invalid values or an empty or inverted bounds box give false. Otherwise the picture
            // is outside if either axis is outside.
            if (!IsCoordinate(left) || !IsCoordinate(top) || !IsDimension(width) || !IsDimension(height) || !IsCoordinate(minimumLeft) || !IsCoordinate(minimumTop) || !IsCoordinate(maximumRight) || !IsCoordinate(maximumBottom) || maximumRight <= minimumLeft || maximumBottom <= minimumTop) return false;
            return IsAxisOutside(left, width, minimumLeft, maximumRight, tolerance) || IsAxisOutside(top, height, minimumTop, maximumBottom, tolerance);
        }

        public static bool IsAxisOutside(float position, float size, float minimum, float maximum, float tolerance = 0.5F)
        {
            if (!IsCoordinate(position) || !IsDimension(size) || !IsCoordinate(minimum) || !IsCoordinate(maximum) || maximum <= minimum) return false;
            var safeTolerance = Math.Max(0F, tolerance);
            // For example, position 95 with size 10 and maximum 100 ends at 105, which exceeds
            // 100.5 and counts as outside.
            return position < minimum - safeTolerance || position + size > maximum + safeTolerance;
        }

        private static bool IsDimension(float value) { return IsCoordinate(value) && value > 0F; }
        /// <summary>
        /// Coordinates must be finite and strictly within ±100000.
        /// </summary>
        private static bool IsCoordinate(float value) { return !float.IsNaN(value) && !float.IsInfinity(value) && value > -100000F && value < 100000F; }
    }

}
