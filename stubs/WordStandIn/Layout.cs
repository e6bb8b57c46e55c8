// Stand-in for Word: pages come from a plain estimate, as no renderer is rebuilt. Lines come from
// the text's width (font size; wide CJK characters a full em, others half) against the text
// width; a line is about 1.2 × the font size times the line spacing, plus space before/after;
// a page holds the page height less the margins; '\f' and "page break before" start a page,
// "keep with next"/"keep lines together" move a paragraph down; a table row that may break across
// pages carries on at the top of the next page from its first line that does not fit, one that
// may not is placed whole; an inline picture makes its line as tall as itself.
// Range.Information, ComputeStatistics, GoTo, Repaginate and EnhMetaFileBits answer from this
// estimate.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>One laid-out line: where it starts in the story, its page and place on the page body.</summary>
    internal sealed class LineBox
    {
        public int Start;
        public int Page;
        public float Top;
        public float Left;
        /// <summary>The end-of-row mark of a table row (not a text line).</summary>
        public bool RowMark;
    }

    internal sealed class PageLayout
    {
        public readonly List<LineBox> Lines = new List<LineBox>();
        public int PageCount = 1;

        /// <summary>The line holding a story position (the last line starting at or before it).</summary>
        public LineBox LineAt(int position)
        {
            if (Lines.Count == 0) { return null; }
            int low = 0, high = Lines.Count - 1, found = 0;
            while (low <= high)
            {
                int mid = (low + high) / 2;
                if (Lines[mid].Start <= position) { found = mid; low = mid + 1; }
                else { high = mid - 1; }
            }
            return Lines[found];
        }
    }

    internal sealed partial class DocModel
    {
        private PageLayout layout;
        private DocState layoutState;
        private int layoutLength = -1;
        private bool layoutHooked;

        /// <summary>The width of one text column (the text width less gutter and column spacing).</summary>
        internal float ColumnWidth
        {
            get
            {
                var setup = State.PageSetup;
                int columns = Math.Max(1, setup.TextColumns);
                return Math.Max(1f, (setup.TextWidth - Gutter - ColumnSpacing * (columns - 1)) / columns);
            }
        }

        /// <summary>The page estimate, made again after any change.</summary>
        internal PageLayout Layout
        {
            get
            {
                if (!layoutHooked)
                {
                    Changed += () => layout = null;
                    layoutHooked = true;
                }
                if (layout == null || changeDepth > 0 || layoutState != State || layoutLength != Length)
                {
                    layout = new LayoutEngine(this).Run();
                    layoutState = State;
                    layoutLength = Length;
                }
                return layout;
            }
        }

        /// <summary>Makes the page estimate again now.</summary>
        internal void Repaginate()
        {
            layout = null;
            layout = Layout;
        }

        internal int PageCount { get { return Layout.PageCount; } }

        internal int PageOf(int position) { return Layout.LineAt(position)?.Page ?? 1; }

        /// <summary>Points from the top of the page to the top of the line holding the position.</summary>
        internal float VerticalPositionOf(int position)
        {
            var line = Layout.LineAt(position);
            return State.PageSetup.TopMargin + (line?.Top ?? 0f);
        }

        /// <summary>The story position where a page starts (the last page for a number past the end).</summary>
        internal int PageStart(int page)
        {
            var lines = Layout.Lines;
            foreach (var line in lines)
            {
                if (line.Page >= page) { return line.Start; }
            }
            int last = lines.Count == 0 ? 1 : lines[lines.Count - 1].Page;
            foreach (var line in lines)
            {
                if (line.Page == last) { return line.Start; }
            }
            return 0;
        }
    }

    internal sealed class LayoutEngine
    {
        private const float TabStop = 21f;
        private readonly DocModel model;
        private readonly PageLayout result = new PageLayout();
        private readonly Dictionary<string, float> styleSizes = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private readonly float bodyHeight;
        private readonly int columns;
        private readonly float columnWidth;
        private int page = 1, column;
        private float y;

        private sealed class MLine
        {
            public int Start;
            public float Top, Left, Height;
            public bool BreakAfter, RowMark;
        }

        private sealed class Item
        {
            public bool IsRow;
            public readonly List<MLine> Lines = new List<MLine>();
            public float Before, After, Height;
            public bool PageBreakBefore, KeepWithNext, KeepTogether, BreakAfter, AllowBreak;
        }

        public LayoutEngine(DocModel model)
        {
            this.model = model;
            var setup = model.State.PageSetup;
            bodyHeight = Math.Max(24f, setup.PageHeight - setup.TopMargin - setup.BottomMargin);
            columns = Math.Max(1, setup.TextColumns);
            columnWidth = model.ColumnWidth;
        }

        public PageLayout Run()
        {
            var items = new List<Item>();
            foreach (var block in StoryBlocks.Parse(model))
            {
                if (block is ParaBlock para) { items.Add(MeasureParagraph(para, columnWidth)); }
                else { items.AddRange(MeasureTable((TableBlock)block, columnWidth)); }
            }
            Place(items);
            // Split rows place their lines out of story order; LineAt looks them up by start.
            var ordered = result.Lines.OrderBy(l => l.Start).ToList();
            result.Lines.Clear();
            result.Lines.AddRange(ordered);
            result.PageCount = result.Lines.Count == 0 ? 1 : result.Lines.Max(l => l.Page);
            return result;
        }

        // ---- placing on pages ----

        private void NextColumn()
        {
            column++;
            if (column >= columns) { column = 0; page++; }
            y = 0f;
        }

        private void NextPage()
        {
            column = 0;
            page++;
            y = 0f;
        }

        private float ColumnLeft { get { return column * (columnWidth + model.ColumnSpacing); } }

        private void Place(List<Item> items)
        {
            bool pendingBreak = false;
            for (int k = 0; k < items.Count; k++)
            {
                var item = items[k];
                if (pendingBreak) { NextPage(); pendingBreak = false; }
                if (item.IsRow && item.AllowBreak && y + item.Height > bodyHeight)
                {
                    PlaceSplitRow(item);
                    continue;
                }
                if (item.IsRow)
                {
                    if (y + item.Height > bodyHeight && y > 0f) { NextColumn(); }
                    foreach (var line in item.Lines) { Add(line, y + line.Top); }
                    y += item.Height;
                    continue;
                }
                if (item.PageBreakBefore && y > 0f) { NextPage(); }
                float before = y > 0f ? item.Before : 0f;
                float need = before + item.Height;
                if (item.KeepWithNext && k + 1 < items.Count)
                {
                    var next = items[k + 1];
                    float nextFirst = next.IsRow ? next.Height : next.Before + (next.Lines.Count > 0 ? next.Lines[0].Height : 0f);
                    float together = need + item.After + nextFirst;
                    if (y + together > bodyHeight && y > 0f && together <= bodyHeight) { NextColumn(); before = 0f; }
                }
                else if (item.KeepTogether && y + need > bodyHeight && y > 0f && item.Height <= bodyHeight)
                {
                    NextColumn();
                    before = 0f;
                }
                y += before;
                foreach (var line in item.Lines)
                {
                    if (y + line.Height > bodyHeight && y > 0f) { NextColumn(); }
                    Add(line, y);
                    y += line.Height;
                    if (line.BreakAfter) { NextPage(); }
                }
                y += item.After;
                if (item.BreakAfter) { pendingBreak = true; }
            }
        }

        /// <summary>
        /// A row that does not fit: the lines that fit stay, the rest carry on at the top of the
        /// next column or page, as often as needed; the end-of-row mark goes with the last part.
        /// </summary>
        private void PlaceSplitRow(Item item)
        {
            var rest = item.Lines.Where(l => !l.RowMark).OrderBy(l => l.Top).ToList();
            float shift = 0f;
            while (true)
            {
                float space = bodyHeight - y;
                var fits = rest.Where(l => l.Top - shift + l.Height <= space).ToList();
                if (fits.Count == rest.Count || (y <= 0f && fits.Count == 0)) { break; }
                foreach (var line in fits) { Add(line, y + line.Top - shift); }
                rest = rest.Except(fits).ToList();
                if (fits.Count > 0) { shift = rest.Min(l => l.Top); }
                NextColumn();
            }
            foreach (var line in rest) { Add(line, y + line.Top - shift); }
            foreach (var mark in item.Lines.Where(l => l.RowMark)) { Add(mark, y); }
            y += item.Height - shift;
        }

        private void Add(MLine line, float top)
        {
            result.Lines.Add(new LineBox
            {
                Start = line.Start, Page = page, Top = top, Left = ColumnLeft + line.Left, RowMark = line.RowMark
            });
        }

        // ---- measuring ----

        private float StyleSize(string style)
        {
            if (style == null) { style = "Normal"; }
            if (!styleSizes.TryGetValue(style, out float size))
            {
                size = model.ResolveStyle<float?>(style, s => s.Font.Size, null) ?? 10.5f;
                styleSizes[style] = size;
            }
            return size;
        }

        private float CharSize(Ch ch, float paragraphSize)
        {
            if (ch.F.Size.HasValue) { return ch.F.Size.Value; }
            if (ch.F.CharStyle != null)
            {
                float? fromStyle = model.ResolveStyle<float?>(ch.F.CharStyle, s => s.Font.Size, null);
                if (fromStyle.HasValue) { return fromStyle.Value; }
            }
            return paragraphSize;
        }

        private static bool IsWide(char c)
        {
            return (c >= 0x1100 && c <= 0x115F) || (c >= 0x2E80 && c <= 0xA4CF) || (c >= 0xAC00 && c <= 0xD7A3)
                || (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFE30 && c <= 0xFE4F) || (c >= 0xFF00 && c <= 0xFF60)
                || (c >= 0xFFE0 && c <= 0xFFE6) || char.IsSurrogate(c);
        }

        private static float CharWidth(char c, float size, float used)
        {
            if (c == '\t')
            {
                float advance = TabStop - (used % TabStop);
                return advance < 1f ? advance + TabStop : advance;
            }
            if (c < ' ') { return 0f; }
            return IsWide(c) ? size : size * 0.5f;
        }

        private static float LineHeight(float size, float pictureHeight, WdLineSpacing rule, float spacing)
        {
            float content = Math.Max(size * 1.2f, pictureHeight);
            switch (rule)
            {
                case WdLineSpacing.wdLineSpace1pt5: return content * 1.5f;
                case WdLineSpacing.wdLineSpaceDouble: return content * 2f;
                case WdLineSpacing.wdLineSpaceMultiple: return content * Math.Max(0.06f, spacing / 12f);
                case WdLineSpacing.wdLineSpaceExactly: return Math.Max(0.7f, spacing);
                case WdLineSpacing.wdLineSpaceAtLeast: return Math.Max(spacing, content);
                default: return content;
            }
        }

        private T Para<T>(Ch mark, Func<ParaFormat, T?> read, T fallback) where T : struct
        {
            if (mark != null && mark.P != null) { return model.ParaValue(mark, read, fallback); }
            return model.ResolveStyle<T?>("Normal", s => read(s.Para), null) ?? fallback;
        }

        private Item MeasureParagraph(ParaBlock block, float width)
        {
            var chars = model.Chars;
            var mark = block.HasMark ? chars[block.End - 1] : null;
            float paragraphSize = StyleSize(mark?.P?.Style);
            if (mark != null && mark.F.Size.HasValue) { paragraphSize = mark.F.Size.Value; }
            float left = Para(mark, p => p.LeftIndent, 0f);
            float right = Para(mark, p => p.RightIndent, 0f);
            float first = Para(mark, p => p.FirstLineIndent, 0f);
            float unitLeft = Para(mark, p => p.CharUnitLeftIndent, 0f);
            float unitRight = Para(mark, p => p.CharUnitRightIndent, 0f);
            float unitFirst = Para(mark, p => p.CharUnitFirstLineIndent, 0f);
            if (unitLeft != 0f) { left = unitLeft * paragraphSize; }
            if (unitRight != 0f) { right = unitRight * paragraphSize; }
            if (unitFirst != 0f) { first = unitFirst * paragraphSize; }
            var rule = Para(mark, p => p.LineSpacingRule, WdLineSpacing.wdLineSpaceSingle);
            float spacing = Para(mark, p => p.LineSpacing, 12f);
            var item = new Item
            {
                Before = Math.Max(0f, Para(mark, p => p.SpaceBefore, 0f)),
                After = Math.Max(0f, Para(mark, p => p.SpaceAfter, 0f)),
                KeepWithNext = Para(mark, p => p.KeepWithNext, false),
                KeepTogether = Para(mark, p => p.KeepTogether, false),
                PageBreakBefore = Para(mark, p => p.PageBreakBefore, false)
            };
            float available = Math.Max(paragraphSize, width - Math.Max(0f, left) - Math.Max(0f, right));
            int end = block.HasMark ? block.End - 1 : block.End;
            int lineStart = block.Start;
            float used = first, maxSize = 0f, pictureHeight = 0f;
            float lineLeft = left + Math.Max(0f, first);

            void Close(int start, bool breakAfter)
            {
                float size = maxSize > 0f ? maxSize : (mark != null ? CharSize(mark, paragraphSize) : paragraphSize);
                item.Lines.Add(new MLine { Start = start, Left = lineLeft, Height = LineHeight(size, pictureHeight, rule, spacing), BreakAfter = breakAfter });
                used = 0f;
                maxSize = 0f;
                pictureHeight = 0f;
                lineLeft = left;
            }

            for (int i = block.Start; i < end; i++)
            {
                var ch = chars[i];
                char c = ch.C;
                if (c == '\f' || c == '\u000e')
                {
                    if (i + 1 == end) { item.BreakAfter = true; continue; }
                    Close(lineStart, true);
                    lineStart = i + 1;
                    continue;
                }
                if (c == '\v' || c == '\n')
                {
                    Close(lineStart, false);
                    lineStart = i + 1;
                    continue;
                }
                float size = CharSize(ch, paragraphSize);
                bool picture = c == '\u0001' && ch.Pic != null;
                float w = picture ? ch.Pic.Width : CharWidth(c, size, used);
                if (used + w > available && i > lineStart)
                {
                    Close(lineStart, false);
                    lineStart = i;
                }
                used += w;
                if (!picture || maxSize == 0f) { maxSize = Math.Max(maxSize, picture ? paragraphSize : size); }
                if (picture) { pictureHeight = Math.Max(pictureHeight, ch.Pic.Height); }
            }
            Close(lineStart, false);
            item.Height = item.Lines.Sum(l => l.Height);
            return item;
        }

        private List<Item> MeasureTable(TableBlock block, float width)
        {
            var rows = new List<Item>();
            var table = block.Table;
            foreach (var row in block.Rows)
            {
                var item = new Item { IsRow = true, AllowBreak = row.Row.AllowBreakAcrossPages };
                float content = 0f;
                float x = table.LeftIndent;
                foreach (var cell in row.Cells)
                {
                    float cellWidth = Math.Max(8f, cell.Cell.Width - table.LeftPadding - table.RightPadding);
                    float height = MeasureBlocks(cell.Blocks, cellWidth, item.Lines, table.TopPadding, x + table.LeftPadding, cell.Start);
                    content = Math.Max(content, height + table.BottomPadding);
                    x += cell.Cell.Width;
                }
                var model = row.Row;
                float rowHeight = content;
                if (model.HeightRule == WdRowHeightRule.wdRowHeightExactly && model.Height > 0f) { rowHeight = model.Height; }
                else if (model.HeightRule == WdRowHeightRule.wdRowHeightAtLeast) { rowHeight = Math.Max(model.Height, content); }
                if (row.RowMark >= 0) { item.Lines.Add(new MLine { Start = row.RowMark, Top = 0f, Left = x, Height = rowHeight, RowMark = true }); }
                item.Height = rowHeight;
                rows.Add(item);
            }
            return rows;
        }

        /// <summary>Lays a cell's blocks from <paramref name="top"/> down into <paramref name="sink"/>; returns the bottom.</summary>
        private float MeasureBlocks(List<StoryBlock> blocks, float width, List<MLine> sink, float top, float left, int emptyStart)
        {
            if (blocks.Count == 0)
            {
                sink.Add(new MLine { Start = emptyStart, Top = top, Left = left, Height = StyleSize("Normal") * 1.2f });
                return top + StyleSize("Normal") * 1.2f;
            }
            bool firstBlock = true;
            foreach (var block in blocks)
            {
                if (block is ParaBlock para)
                {
                    var item = MeasureParagraph(para, width);
                    if (!firstBlock) { top += item.Before; }
                    foreach (var line in item.Lines)
                    {
                        sink.Add(new MLine { Start = line.Start, Top = top, Left = left + line.Left, Height = line.Height });
                        top += line.Height;
                    }
                    top += item.After;
                }
                else
                {
                    foreach (var row in MeasureTable((TableBlock)block, width))
                    {
                        foreach (var line in row.Lines)
                        {
                            sink.Add(new MLine { Start = line.Start, Top = top + line.Top, Left = left + line.Left, Height = line.Height, RowMark = line.RowMark });
                        }
                        top += row.Height;
                    }
                }
                firstBlock = false;
            }
            return top;
        }
    }

    /// <summary>Range.Information[...]: Word's indexed Information property.</summary>
    public sealed class RangeInformation
    {
        private readonly Range range;

        internal RangeInformation(Range range) { this.range = range; }

        public dynamic this[WdInformation Type] { get { return range.get_Information(Type); } }
    }

    public partial class Range
    {
        public RangeInformation Information { get { return new RangeInformation(this); } }

        /// <summary>The end Word measures from: the last character of a range, the position of a collapsed one.</summary>
        private int ActiveEnd { get { return End > Start ? End - 1 : Start; } }

        public dynamic get_Information(WdInformation Type)
        {
            var model = Doc.Model;
            switch (Type)
            {
                case WdInformation.wdActiveEndPageNumber:
                // Both give the physical page here; Word's adjusted number follows the section's
                // page numbering start, so the two can differ there.
                case WdInformation.wdActiveEndAdjustedPageNumber:
                    return model.PageOf(ActiveEnd);
                case WdInformation.wdNumberOfPagesInDocument:
                    return model.PageCount;
                case WdInformation.wdVerticalPositionRelativeToPage:
                    return model.VerticalPositionOf(ActiveEnd);
                case WdInformation.wdWithInTable:
                    return Start < model.Length && model.Chars[Start].Table != null;
                // Only the five types above are answered; any other WdInformation throws in this
                // stub, unlike Word, which answers them.
                default:
                    throw new COMException("参数无效: " + Type);
            }
        }

        /// <summary>Word's line and page counts over the range, from the page estimate.</summary>
        public int ComputeStatistics(WdStatistic Statistic)
        {
            var model = Doc.Model;
            int start = Start, end = End;
            switch (Statistic)
            {
                case WdStatistic.wdStatisticLines:
                {
                    if (end <= start) { return 0; }
                    int count = 0;
                    bool startCounted = false;
                    foreach (var line in model.Layout.Lines)
                    {
                        if (line.RowMark) { continue; }
                        if (line.Start >= start && line.Start < end) { count++; if (line.Start == start) { startCounted = true; } }
                    }
                    var first = model.Layout.LineAt(start);
                    if (!startCounted && first != null && !first.RowMark && first.Start < start) { count++; }
                    return count;
                }
                case WdStatistic.wdStatisticPages:
                    return model.PageOf(ActiveEnd) - model.PageOf(start) + 1;
                // Only lines and pages are counted; words, characters, paragraphs and the rest
                // throw in this stub, unlike Word, which counts them.
                default:
                    throw new COMException("参数无效: " + Statistic);
            }
        }

        public Range GoTo(ref object What, ref object Which, ref object Count, ref object Name)
        {
            // Name is ignored, and only pages and headings are handled, while Word also goes to
            // bookmarks, tables, fields and other items by What and Name. Any other What throws
            // here.
            return GoToFrom(Doc, Start, What, Which, Count);
        }

        /// <summary>Word's GoTo for pages and headings: a collapsed range where the item starts.</summary>
        internal static Range GoToFrom(Document doc, int origin, object what, object which, object count)
        {
            var model = doc.Model;
            int item = Documents.Given(what) ? Convert.ToInt32(what) : (int)WdGoToItem.wdGoToPage;
            int direction = Documents.Given(which) ? Convert.ToInt32(which) : (Documents.Given(count) ? (int)WdGoToDirection.wdGoToFirst : (int)WdGoToDirection.wdGoToNext);
            int n = Documents.Given(count) ? Convert.ToInt32(count) : 1;
            if (item == (int)WdGoToItem.wdGoToPage)
            {
                int current = model.PageOf(origin);
                int target;
                switch (direction)
                {
                    case (int)WdGoToDirection.wdGoToLast: target = model.PageCount; break;
                    case (int)WdGoToDirection.wdGoToNext: target = current + n; break;
                    case (int)WdGoToDirection.wdGoToPrevious: target = current - n; break;
                    default: target = n; break;
                }
                target = Math.Max(1, Math.Min(model.PageCount, target));
                int position = model.PageStart(target);
                return new Range(doc, position, position);
            }
            if (item == (int)WdGoToItem.wdGoToHeading)
            {
                var headings = new List<int>();
                foreach (var paragraph in StoryBlocks.AllParagraphs(StoryBlocks.Parse(model)))
                {
                    if (!paragraph.HasMark) { continue; }
                    int level = model.OutlineLevelOf(model.Chars[paragraph.End - 1]);
                    if (level >= 1 && level <= 9) { headings.Add(paragraph.Start); }
                }
                int found = -1;
                switch (direction)
                {
                    case (int)WdGoToDirection.wdGoToLast: if (headings.Count > 0) { found = headings[headings.Count - 1]; } break;
                    case (int)WdGoToDirection.wdGoToNext:
                    {
                        var after = headings.Where(h => h > origin).ToList();
                        if (after.Count > 0) { found = after[Math.Min(after.Count, Math.Max(1, n)) - 1]; }
                        break;
                    }
                    case (int)WdGoToDirection.wdGoToPrevious:
                    {
                        var before = headings.Where(h => h < origin).ToList();
                        if (before.Count > 0) { found = before[Math.Max(0, before.Count - Math.Max(1, n))]; }
                        break;
                    }
                    default: if (headings.Count > 0) { found = headings[Math.Max(0, Math.Min(headings.Count, n) - 1)]; } break;
                }
                // No such heading: Word stays where it is.
                int position = found < 0 ? origin : found;
                return new Range(doc, position, position);
            }
            throw new COMException("不支持的定位目标: " + item);
        }

        /// <summary>A picture of the range's (first) page: a white page with the range's lines drawn at their estimated places, as PNG bytes.</summary>
        public object EnhMetaFileBits
        {
            // Word returns the range as an enhanced metafile; this stub returns PNG bytes of a
            // rough drawing, so code that parses the bytes as EMF gets different data.
            get { return Doc.Model.PagePicture(Start, End); }
        }
    }

    internal sealed partial class DocModel
    {
        internal byte[] PagePicture(int start, int end)
        {
            var setup = State.PageSetup;
            int width = Math.Max(1, (int)Math.Round(setup.PageWidth)), height = Math.Max(1, (int)Math.Round(setup.PageHeight));
            using (var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.White);
                    try { DrawLines(graphics, start, end); }
                    catch (Exception)
                    {
                        // Text drawing needs fonts; without them the page stays blank.
                    }
                }
                using (var stream = new MemoryStream())
                {
                    bitmap.Save(stream, ImageFormat.Png);
                    return stream.ToArray();
                }
            }
        }

        private void DrawLines(Graphics graphics, int start, int end)
        {
            var lines = Layout.Lines;
            var setup = State.PageSetup;
            int page = PageOf(start);
            using (var brush = new SolidBrush(Color.Black))
            using (var pictureBrush = new SolidBrush(Color.LightGray))
            {
                for (int index = 0; index < lines.Count; index++)
                {
                    var line = lines[index];
                    if (line.Page != page || line.RowMark) { continue; }
                    int lineEnd = index + 1 < lines.Count ? lines[index + 1].Start : Length;
                    if (lineEnd <= start || (end > start && line.Start >= end)) { continue; }
                    var text = new StringBuilder();
                    float size = 10.5f;
                    float x = setup.LeftMargin + line.Left, top = setup.TopMargin + line.Top;
                    for (int i = line.Start; i < lineEnd && i < Length; i++)
                    {
                        var ch = Chars[i];
                        if (ch.C == '\u0001' && ch.Pic != null)
                        {
                            graphics.FillRectangle(pictureBrush, x, top, Math.Max(1f, ch.Pic.Width), Math.Max(1f, ch.Pic.Height));
                            x += ch.Pic.Width;
                            continue;
                        }
                        if (ch.C == '\a' || ch.C == '\r') { break; }
                        if (ch.C >= ' ' || ch.C == '\t') { text.Append(ch.C == '\t' ? ' ' : ch.C); }
                        if (ch.F.Size.HasValue) { size = ch.F.Size.Value; }
                    }
                    if (text.Length == 0) { continue; }
                    using (var font = new System.Drawing.Font(FontFamily.GenericSansSerif, Math.Max(4f, size * 0.9f), GraphicsUnit.Pixel))
                    {
                        graphics.DrawString(text.ToString(), font, brush, x, top);
                    }
                }
            }
        }
    }

    public partial class Document
    {
        public void Repaginate() { Model.Repaginate(); }

        public Range GoTo(ref object What, ref object Which, ref object Count, ref object Name)
        {
            int origin = App != null && App.ActiveDoc == this ? App.Selection.Start : 0;
            return Microsoft.Office.Interop.Word.Range.GoToFrom(this, origin, What, Which, Count);
        }
    }
}
