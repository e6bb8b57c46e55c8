// Stand-in for Word: tables of contents. A table of contents is a run of plain paragraphs in the
// styles "TOC 1".."TOC 9", one per heading (its text, a tab and its page from the page estimate),
// over a tracked span that Update regenerates. Saved as a TOC field, so it is found again on open.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Word
{
    public partial class Document
    {
        internal readonly List<TableOfContents> TocList = new List<TableOfContents>();

        public TablesOfContents TablesOfContents { get { return new TablesOfContents(this); } }
    }

    public partial class TablesOfContents : IEnumerable
    {
        private readonly Document doc;

        internal TablesOfContents(Document document) { doc = document; }

        private List<TableOfContents> Live
        {
            get
            {
                doc.TocList.RemoveAll(t => !t.IsAlive);
                return doc.TocList.OrderBy(t => t.Start).ToList();
            }
        }

        public int Count { get { return Live.Count; } }

        public TableOfContents this[int Index]
        {
            get
            {
                var live = Live;
                if (Index < 1 || Index > live.Count) { throw new COMException("请求的集合成员不存在。"); }
                return live[Index - 1];
            }
        }

        public IEnumerator GetEnumerator() { return Live.GetEnumerator(); }

        /// <summary>Puts a table of contents in place of <paramref name="Range"/> and returns it.</summary>
        public TableOfContents Add(Range Range, object UseHeadingStyles = null, object UpperHeadingLevel = null, object LowerHeadingLevel = null,
            object UseFields = null, object TableID = null, object RightAlignPageNumbers = null, object IncludePageNumbers = null,
            object AddedStyles = null, object UseHyperlinks = null, object HidePageNumbersInWeb = null, object UseOutlineLevels = null)
        {
            if (Range == null || Range.Doc != doc) { throw new COMException("参数无效。"); }
            // UseFields, TableID, RightAlignPageNumbers, AddedStyles and HidePageNumbersInWeb are
            // ignored in this stub, while Word applies them.
            int upper = Documents.Given(UpperHeadingLevel) ? Convert.ToInt32(UpperHeadingLevel) : 1;
            int lower = Documents.Given(LowerHeadingLevel) ? Convert.ToInt32(LowerHeadingLevel) : 9;
            var toc = new TableOfContents(doc, Range.Start, Range.End,
                Documents.Flag(UseHeadingStyles, true), Documents.Flag(UseOutlineLevels, false),
                Math.Max(1, Math.Min(9, upper)), Math.Max(1, Math.Min(9, lower)), Documents.Flag(IncludePageNumbers, true),
                Documents.Flag(UseHyperlinks, true));
            using (doc.Model.Change()) { toc.Update(); }
            doc.TocList.Add(toc);
            return toc;
        }
    }

    public partial class TableOfContents
    {
        private readonly Document doc;
        private readonly Range span;
        private readonly bool useHeadingStyles, useOutlineLevels, includePageNumbers, hyperlinks;
        private readonly int upper, lower;

        internal TableOfContents(Document document, int start, int end, bool useHeadingStyles, bool useOutlineLevels,
            int upper, int lower, bool includePageNumbers, bool hyperlinks)
        {
            doc = document;
            span = new Range(document, start, end);
            this.useHeadingStyles = useHeadingStyles;
            this.useOutlineLevels = useOutlineLevels;
            this.upper = Math.Min(upper, lower);
            this.lower = Math.Max(upper, lower);
            this.includePageNumbers = includePageNumbers;
            this.hyperlinks = hyperlinks;
        }

        /// <summary>A table of contents read from a file, with the switches of its field code.</summary>
        internal TableOfContents(Document document, int start, int end, string instruction)
            : this(document, start, end, true, Has(instruction, "u"), 1, 9, !Has(instruction, "n"), Has(instruction, "h"))
        {
            var levels = Regex.Match(instruction ?? string.Empty, "\\\\o\\s+\"(\\d)-(\\d)\"");
            if (levels.Success)
            {
                upper = int.Parse(levels.Groups[1].Value, CultureInfo.InvariantCulture);
                lower = int.Parse(levels.Groups[2].Value, CultureInfo.InvariantCulture);
            }
        }

        private static bool Has(string instruction, string flag)
        {
            return Regex.IsMatch(instruction ?? string.Empty, "\\\\" + flag + "(\\s|$)");
        }

        internal int Start { get { return span.Start; } }
        internal bool IsAlive { get { return span.End > span.Start; } }

        internal TocSpan Span()
        {
            var code = new StringBuilder("TOC \\o \"" + upper + "-" + lower + "\"");
            if (hyperlinks) { code.Append(" \\h"); }
            code.Append(" \\z");
            if (useOutlineLevels) { code.Append(" \\u"); }
            if (!includePageNumbers) { code.Append(" \\n"); }
            return new TocSpan { Start = span.Start, End = span.End, Instruction = code.ToString() };
        }

        public Range Range { get { return new Range(doc, span.Start, span.End); } }

        /// <summary>Builds the entries again from the document's current headings and pages.</summary>
        public void Update()
        {
            var model = doc.Model;
            using (model.Change())
            {
                int start = span.Start;
                if (span.End > start) { model.Delete(start, span.End); }
                var entries = Headings();
                var cell = start < model.Length ? model.Chars[start].Cell : null;
                int count = Insert(start, entries, null, cell);
                if (includePageNumbers && entries.Count > 0)
                {
                    var pages = entries.Select(e => model.PageOf(e.Mark >= start ? e.Mark + count : e.Mark)).ToList();
                    model.Delete(start, start + count);
                    count = Insert(start, entries, pages, cell);
                }
                span.Start = start;
                span.End = start + count;
            }
        }

        private sealed class Entry
        {
            public int Level;
            public string Text;
            public int Mark;
        }

        private List<Entry> Headings()
        {
            var model = doc.Model;
            var entries = new List<Entry>();
            if (!useHeadingStyles && !useOutlineLevels) { return entries; }
            foreach (var paragraph in StoryBlocks.AllParagraphs(StoryBlocks.Parse(model)))
            {
                if (!paragraph.HasMark) { continue; }
                var mark = model.Chars[paragraph.End - 1];
                string style = mark.P?.Style ?? "Normal";
                if (style.StartsWith("TOC ", StringComparison.OrdinalIgnoreCase)) { continue; }
                int level = model.OutlineLevelOf(mark);
                if (level < upper || level > lower) { continue; }
                var text = new StringBuilder();
                for (int i = paragraph.Start; i < paragraph.End - 1; i++)
                {
                    char c = model.Chars[i].C;
                    if (c == '\t' || c == '\v' || c == '\u00a0') { text.Append(' '); }
                    else if (c >= ' ') { text.Append(c); }
                }
                string entry = text.ToString().Trim();
                if (entry.Length == 0) { continue; }
                entries.Add(new Entry { Level = level, Text = entry, Mark = paragraph.End - 1 });
            }
            return entries;
        }

        private int Insert(int position, List<Entry> entries, List<int> pages, CellModel cell)
        {
            var model = doc.Model;
            var chars = new List<Ch>();
            if (entries.Count == 0)
            {
                foreach (char c in "No table of contents entries found.") { chars.Add(new Ch(c, CharFormat.Empty) { Cell = cell }); }
                chars.Add(new Ch('\r', CharFormat.Empty) { P = new ParaFormat(), Cell = cell });
            }
            for (int index = 0; index < entries.Count; index++)
            {
                var entry = entries[index];
                // The entries are plain text even when hyperlinks is set and the \h switch is
                // written. Word instead links each entry to its heading.
                foreach (char c in entry.Text) { chars.Add(new Ch(c, CharFormat.Empty) { Cell = cell }); }
                if (includePageNumbers)
                {
                    chars.Add(new Ch('\t', CharFormat.Empty) { Cell = cell });
                    string page = pages == null ? "1" : pages[index].ToString(CultureInfo.InvariantCulture);
                    foreach (char c in page) { chars.Add(new Ch(c, CharFormat.Empty) { Cell = cell }); }
                }
                string style = "TOC " + entry.Level;
                if (model.FindStyle(style) == null) { style = "Normal"; }
                chars.Add(new Ch('\r', CharFormat.Empty) { P = new ParaFormat { Style = style }, Cell = cell });
            }
            model.Insert(position, chars);
            return chars.Count;
        }
    }
}
