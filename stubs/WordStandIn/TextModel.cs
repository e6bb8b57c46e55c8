// Stand-in for Word: text editing helpers on the document model (insert/replace/delete of story
// text that keeps table marks intact, paragraph lists, style resolution, formatted copies).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    internal sealed partial class DocModel
    {
        // ---- paragraph list cache (rebuilt after every change) ----

        private int textVersion;
        private bool textVersionHooked;
        private List<(int Start, int End)> paragraphCache;
        private DocState paragraphCacheState;
        private int paragraphCacheVersion = -1, paragraphCacheLength = -1;

        private int TextVersion
        {
            get
            {
                if (!textVersionHooked)
                {
                    // Put first in the list, so that handlers reacting to a change (the host's
                    // redraw) already see the new version.
                    textVersionHooked = true;
                    Action bump = () => textVersion++;
                    Changed = (Action)Delegate.Combine(bump, Changed);
                }
                return textVersion;
            }
        }

        /// <summary>Every paragraph of the story as [start, end) spans, in order.</summary>
        public List<(int Start, int End)> AllParagraphs()
        {
            int version = TextVersion;
            if (changeDepth == 0 && paragraphCache != null && paragraphCacheState == State
                && paragraphCacheVersion == version && paragraphCacheLength == Length)
            {
                return paragraphCache;
            }
            var list = new List<(int, int)>();
            int p = 0;
            while (p < Length)
            {
                int markEnd = ParagraphEnd(p) + 1;
                list.Add((p, markEnd));
                p = markEnd;
            }
            if (changeDepth == 0)
            {
                paragraphCache = list;
                paragraphCacheState = State;
                paragraphCacheVersion = version;
                paragraphCacheLength = Length;
            }
            return list;
        }

        /// <summary>The paragraphs overlapping [start, end) (a collapsed range gives its own paragraph).</summary>
        public List<(int Start, int End)> ParagraphsIn(int start, int end)
        {
            var all = AllParagraphs();
            var bounds = ParagraphIndexes(start, end);
            var result = new List<(int, int)>();
            for (int i = bounds.First; i <= bounds.Last; i++) { result.Add(all[i]); }
            return result;
        }

        /// <summary>First and last index into AllParagraphs of the paragraphs overlapping [start, end); Last &lt; First when none.</summary>
        public (int First, int Last) ParagraphIndexes(int start, int end)
        {
            if (Length == 0) { return (0, -1); }
            int first = ParagraphIndexAt(Math.Min(start, Length - 1));
            int last = end > start ? ParagraphIndexAt(Math.Min(end - 1, Length - 1)) : first;
            return (first, Math.Max(first, last));
        }

        /// <summary>Index into AllParagraphs of the paragraph holding a position.</summary>
        public int ParagraphIndexAt(int position)
        {
            var all = AllParagraphs();
            int lo = 0, hi = all.Count - 1;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (all[mid].Start <= position) { lo = mid; } else { hi = mid - 1; }
            }
            return lo;
        }

        /// <summary>The paragraph mark of a paragraph span.</summary>
        public Ch MarkOf((int Start, int End) paragraph)
        {
            int last = paragraph.End - 1;
            if (last < 0 || last >= Length) { return null; }
            if (Chars[last].C == '\a' && last > paragraph.Start) { last--; }
            return Chars[last];
        }

        // ---- text edits ----

        /// <summary>True for the '\r' and '\a' of a cell-end or end-of-row mark.</summary>
        public bool IsStructureMark(int index)
        {
            var ch = Chars[index];
            if (ch.C == '\a' && (ch.Cell != null || ch.RowEnd != null)) { return true; }
            if (ch.C == '\r' && index + 1 < Length && Chars[index + 1].C == '\a'
                && (Chars[index + 1].Cell != null || Chars[index + 1].RowEnd != null)) { return true; }
            return false;
        }

        /// <summary>The [start, end) span of all characters of a table row.</summary>
        public (int Start, int End) RowSpanAt(int index)
        {
            var row = Chars[index].Row;
            int s = index, e = index + 1;
            while (s > 0 && Chars[s - 1].Row == row) { s--; }
            while (e < Length && Chars[e].Row == row) { e++; }
            return (s, e);
        }

        /// <summary>
        /// Deletes the characters of [start, end) as Word's Range.Delete does: cell and row marks stay
        /// unless their whole row lies in the span, and the story's final paragraph mark stays.
        /// Floating shapes anchored in a paragraph that goes entirely are deleted with it.
        /// Returns the number of characters removed.
        /// </summary>
        public int DeleteText(int start, int end)
        {
            start = Math.Max(0, start);
            end = Math.Min(end, Length);
            if (end <= start) { return 0; }
            using (Change())
            {
                var keep = new bool[end - start];
                var rowSpans = new Dictionary<RowModel, (int Start, int End)>();
                for (int i = start; i < end; i++)
                {
                    if (i == Length - 1) { keep[i - start] = true; continue; }
                    var rowModel = Chars[i].Row;
                    if (rowModel != null)
                    {
                        if (!rowSpans.TryGetValue(rowModel, out var row)) { row = RowSpanAt(i); rowSpans[rowModel] = row; }
                        bool wholeRow = row.Start >= start && row.End <= end;
                        if (!wholeRow && IsStructureMark(i)) { keep[i - start] = true; }
                    }
                }
                if (State.Shapes.Count > 0)
                {
                    var removedParagraphs = new List<(int Start, int End)>();
                    foreach (var p in ParagraphsIn(start, end))
                    {
                        if (p.Start >= start && p.End <= end && p.End < Length) { removedParagraphs.Add(p); }
                    }
                    State.Shapes.RemoveAll(shape => removedParagraphs.Any(p => shape.Anchor >= p.Start && shape.Anchor < p.End));
                }

                int removed = 0;
                int runEnd = -1;
                for (int i = end - 1; i >= start - 1; i--)
                {
                    bool deletable = i >= start && !keep[i - start];
                    if (deletable && runEnd < 0) { runEnd = i + 1; }
                    if (!deletable && runEnd >= 0)
                    {
                        Delete(i + 1, runEnd);
                        removed += runEnd - (i + 1);
                        runEnd = -1;
                    }
                }
                return removed;
            }
        }

        /// <summary>Where an insert at <paramref name="position"/> really goes: never inside a "\r\a" mark.</summary>
        public int InsertPosition(int position)
        {
            position = Math.Max(0, Math.Min(position, Length));
            if (position < Length && position > 0 && Chars[position].C == '\a' && IsStructureMark(position)) { position--; }
            return position;
        }

        /// <summary>The run formatting new text takes at a position (the character before, or the one after at a paragraph start).</summary>
        public CharFormat FormatForInsertAt(int position)
        {
            if (position > 0 && position <= Length)
            {
                char before = Chars[position - 1].C;
                if (before != '\r' && before != '\a' && before != '\f') { return Chars[position - 1].F; }
            }
            if (position < Length) { return Chars[position].F; }
            return position > 0 ? Chars[position - 1].F : CharFormat.Empty;
        }

        /// <summary>
        /// Inserts plain text at a position. '\r' becomes a paragraph mark carrying a copy of the
        /// paragraph format of the paragraph it goes into. Returns the position and count inserted.
        /// </summary>
        public (int Position, int Count) InsertText(int position, string text, CharFormat format)
        {
            if (string.IsNullOrEmpty(text)) { return (InsertPosition(position), 0); }
            position = InsertPosition(position);
            ParaFormat paragraphFormat = null;
            if (Length > 0)
            {
                var mark = ParagraphMark(Math.Min(position, Length - 1));
                paragraphFormat = mark?.P;
            }
            var cell = position < Length ? Chars[position].Cell : null;
            var chars = new List<Ch>(text.Length + 1);
            foreach (char c in text)
            {
                var ch = new Ch(c, format) { Cell = cell };
                if (c == '\r') { ch.P = paragraphFormat != null ? paragraphFormat.Clone() : new ParaFormat(); }
                chars.Add(ch);
            }
            if (position == Length && Length > 0 && text[text.Length - 1] != '\r')
            {
                // Text after the story's last paragraph mark gets its own final paragraph mark.
                chars.Add(new Ch('\r', format) { P = paragraphFormat != null ? paragraphFormat.Clone() : new ParaFormat() });
            }
            if (Length == 0 && text[text.Length - 1] != '\r')
            {
                chars.Add(new Ch('\r', format) { P = new ParaFormat() });
            }
            Insert(position, chars);
            return (position, chars.Count);
        }

        /// <summary>Inserts copied characters (see CopyChars) at a position; their Cell follows the insert position.</summary>
        public (int Position, int Count) InsertCopied(int position, List<Ch> chars)
        {
            position = InsertPosition(position);
            if (chars.Count == 0) { return (position, 0); }
            var cell = position < Length ? Chars[position].Cell : null;
            foreach (var ch in chars)
            {
                if (ch.Cell == null && ch.RowEnd == null) { ch.Cell = cell; }
            }
            Insert(position, chars);
            return (position, chars.Count);
        }

        /// <summary>
        /// Copies the characters of [start, end) with their formatting for insertion elsewhere:
        /// whole table rows come with fresh table, row and cell models (a span that crosses a table's
        /// edge takes the rows it reaches whole); characters of rows only partly in a span within one
        /// table come as plain text (their cell marks become paragraph marks, or go when they end the
        /// span); pictures and paragraph formats are copied.
        /// </summary>
        public List<Ch> CopyChars(int start, int end)
        {
            var result = new List<Ch>();
            var map = new StructureCopy();
            start = Math.Max(0, start);
            end = Math.Min(end, Length);
            // A span that runs into a table from outside it takes the rows it reaches whole, as in Word.
            if (end > start && Chars[end - 1].Row != null && Chars[start].Table != Chars[end - 1].Table) { end = RowSpanAt(end - 1).End; }
            if (end > start && Chars[start].Row != null && Chars[start].Table != Chars[end - 1].Table) { start = RowSpanAt(start).Start; }
            var rowSpans = new Dictionary<RowModel, (int Start, int End)>();
            for (int i = start; i < end; i++)
            {
                var source = Chars[i];
                var ch = source.Copy();
                ch.Cell = null;
                ch.RowEnd = null;
                if (source.P != null) { ch.P = source.P.Clone(); }
                if (source.Pic != null) { ch.Pic = source.Pic.Clone(); }
                if (source.Row != null)
                {
                    if (!rowSpans.TryGetValue(source.Row, out var row)) { row = RowSpanAt(i); rowSpans[source.Row] = row; }
                    if (row.Start >= start && row.End <= end)
                    {
                        if (source.Cell != null) { ch.Cell = map.Cell(source.Cell); }
                        if (source.RowEnd != null) { ch.RowEnd = map.Row(source.RowEnd); }
                    }
                    else if (IsStructureMark(i))
                    {
                        if (source.RowEnd != null || source.C == '\a' || i == end - 1) { continue; }
                        if (ch.P == null) { ch.P = new ParaFormat(); }
                    }
                }
                if (ch.C == '\r' && ch.P == null) { ch.P = new ParaFormat(); }
                result.Add(ch);
            }
            return result;
        }

        /// <summary>Adds to this document the styles the copied characters use that it lacks (with their base styles).</summary>
        public void ImportStylesFor(IEnumerable<Ch> chars, DocModel source)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenTables = new HashSet<TableModel>();
            foreach (var ch in chars)
            {
                if (ch.P != null && ch.P.Style != null) { names.Add(ch.P.Style); }
                if (ch.F.CharStyle != null) { names.Add(ch.F.CharStyle); }
                var table = ch.Table;
                if (table != null && seenTables.Add(table) && table.Style != null) { names.Add(table.Style); }
            }
            foreach (var name in names) { ImportStyle(name, source); }
        }

        internal void ImportStyle(string name, DocModel source)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (!string.IsNullOrEmpty(name) && seen.Add(name) && FindStyle(name) == null)
            {
                var style = source.FindStyle(name);
                if (style == null) { return; }
                State.Styles.Add(style.Clone());
                if (!string.IsNullOrEmpty(style.LinkStyle)) { ImportStyle(style.LinkStyle, source); }
                name = style.BaseStyle;
            }
        }

        // ---- style resolution ----

        /// <summary>
        /// The style a style argument (a Style, a name, a docx name or a WdBuiltinStyle) names in
        /// this document. Another document's Style that this one lacks is copied in first (with its
        /// base styles), as Word does when it applies it. Throws as Word does when unknown.
        /// </summary>
        public StyleModel StyleFor(object value)
        {
            if (value is Style style)
            {
                var owner = style.OwnerDocument;
                var model = style.Model;
                if (owner != null && owner.Model != this && FindStyle(model.Name) == null)
                {
                    using (Change()) { ImportStyle(model.Name, owner.Model); }
                }
                value = model.Name;
            }
            string name = Styles.NameFromArgument(value);
            var found = FindStyle(name);
            if (found == null)
            {
                string local = BuiltinStyles.LocalName(name);
                if (local != null) { found = FindStyle(local); }
            }
            if (found == null) { throw new COMException("请求的集合成员不存在。"); }
            return found;
        }

        /// <summary>The outline level of a paragraph mark: direct, else the style chain (Heading n gives n), else 10 (body text).</summary>
        public int OutlineLevelOf(Ch mark)
        {
            int fixedLevel = BuiltinHeadingLevel(mark);
            if (fixedLevel > 0) { return fixedLevel; }
            if (mark?.P?.OutlineLevel != null) { return mark.P.OutlineLevel.Value; }
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var style = FindStyle(mark?.P?.Style ?? "Normal");
            while (style != null && seen.Add(style.Name))
            {
                if (style.Para.OutlineLevel.HasValue) { return style.Para.OutlineLevel.Value; }
                int heading = HeadingLevelOfName(style.Name);
                if (heading > 0) { return heading; }
                style = FindStyle(style.BaseStyle);
            }
            return 10;
        }

        /// <summary>The level of a paragraph in a built-in Heading n style (Word keeps it fixed), else 0.</summary>
        public int BuiltinHeadingLevel(Ch mark)
        {
            var style = FindStyle(mark?.P?.Style ?? "Normal");
            return style != null && style.BuiltIn ? HeadingLevelOfName(style.Name) : 0;
        }

        private static int HeadingLevelOfName(string name)
        {
            if (name == null || name.Length != 9 || !name.StartsWith("heading ", StringComparison.OrdinalIgnoreCase)) { return 0; }
            char digit = name[8];
            return digit >= '1' && digit <= '9' ? digit - '0' : 0;
        }
    }

    public partial class Document
    {
        /// <summary>The style a style argument names for applying it to text here (see DocModel.StyleFor).</summary>
        internal StyleModel StyleForText(object value) { return Model.StyleFor(value); }
    }

    public partial class Style
    {
        internal Document OwnerDocument { get { return doc; } }
    }
}
