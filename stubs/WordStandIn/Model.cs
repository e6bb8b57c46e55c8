// Stand-in for Word: the in-memory document that the stand-in's object model works on.
// The main story is one list of characters, as in Word: a paragraph ends with '\r', a table cell
// with "\r\a" (two positions), a row with an end-of-row "\r\a", an inline picture is one '\u0001'
// and a manual page break is '\f'. Formatting sits on the characters (run formatting) and on the
// paragraph marks (paragraph formatting); tables, rows and cells are objects the characters point
// at. Undo keeps whole copies of the model, one per edit group.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>Run formatting. A null field is inherited from the paragraph's style.</summary>
    internal sealed class CharFormat
    {
        public string NameAscii, NameOther, NameFarEast;
        public float? Size;
        public bool? Bold, Italic;
        public int? Color;
        public int? Underline;
        public string CharStyle;

        public CharFormat Clone() { return (CharFormat)MemberwiseClone(); }
        public static readonly CharFormat Empty = new CharFormat();
    }

    /// <summary>Paragraph formatting, held on the paragraph mark. A null field comes from the style.</summary>
    internal sealed class ParaFormat
    {
        public string Style = "Normal";
        public WdParagraphAlignment? Alignment;
        public float? LeftIndent, RightIndent, FirstLineIndent;
        public float? CharUnitLeftIndent, CharUnitRightIndent, CharUnitFirstLineIndent;
        public float? SpaceBefore, SpaceAfter, LineSpacing;
        public WdLineSpacing? LineSpacingRule;
        public bool? KeepWithNext, KeepTogether, PageBreakBefore, WidowControl;
        public int? OutlineLevel;
        public int ListType;
        /// <summary>The list level, 0-based as w:ilvl (ListFormat.ListLevelNumber is one more).</summary>
        public int ListLevel;

        public ParaFormat Clone() { return (ParaFormat)MemberwiseClone(); }
    }

    /// <summary>One story position.</summary>
    internal sealed class Ch
    {
        public char C;
        public CharFormat F = CharFormat.Empty;
        /// <summary>Paragraph formatting; set on '\r' characters only.</summary>
        public ParaFormat P;
        /// <summary>The table cell this character lies in (null outside tables and on row ends).</summary>
        public CellModel Cell;
        /// <summary>Set on both characters of an end-of-row mark.</summary>
        public RowModel RowEnd;
        /// <summary>Set on the '\u0001' of an inline picture.</summary>
        public PictureModel Pic;

        public Ch(char c, CharFormat f) { C = c; F = f ?? CharFormat.Empty; }
        public Ch Copy() { return (Ch)MemberwiseClone(); }
        public RowModel Row { get { return Cell != null ? Cell.Row : RowEnd; } }
        public TableModel Table { get { var row = Row; return row == null ? null : row.Table; } }
    }

    internal sealed class BorderModel
    {
        public WdLineStyle LineStyle = WdLineStyle.wdLineStyleNone;
        public WdLineWidth LineWidth = WdLineWidth.wdLineWidth050pt;
        public WdColor Color = WdColor.wdColorAutomatic;
        public BorderModel Clone() { return (BorderModel)MemberwiseClone(); }
    }

    /// <summary>Borders keyed by WdBorderType, plus the object's "Enable" shorthand.</summary>
    internal sealed class BorderSet
    {
        public readonly Dictionary<WdBorderType, BorderModel> Items = new Dictionary<WdBorderType, BorderModel>();
        public BorderModel Get(WdBorderType type)
        {
            if (!Items.TryGetValue(type, out var border)) { border = new BorderModel(); Items[type] = border; }
            return border;
        }
        public BorderSet Clone()
        {
            var copy = new BorderSet();
            foreach (var pair in Items) { copy.Items[pair.Key] = pair.Value.Clone(); }
            return copy;
        }
    }

    internal sealed class ShadingModel
    {
        public WdColor BackgroundPatternColor = WdColor.wdColorAutomatic;
        public WdColor ForegroundPatternColor = WdColor.wdColorAutomatic;
        public WdTextureIndex Texture = WdTextureIndex.wdTextureNone;
        public ShadingModel Clone() { return (ShadingModel)MemberwiseClone(); }
    }

    internal sealed class TableModel
    {
        public string Style;
        public BorderSet Borders = new BorderSet();
        public ShadingModel Shading = new ShadingModel();
        public bool AllowAutoFit = true;
        public WdPreferredWidthType PreferredWidthType = WdPreferredWidthType.wdPreferredWidthAuto;
        public float PreferredWidth;
        public WdRowAlignment RowAlignment = WdRowAlignment.wdAlignRowLeft;
        public float LeftIndent;
        public float TopPadding, BottomPadding, LeftPadding = 5.4f, RightPadding = 5.4f;
        /// <summary>The style options of w:tblLook (the defaults are those of a new Word table).</summary>
        public bool LookHeadingRows = true, LookLastRow, LookFirstColumn = true, LookLastColumn, LookRowBands = true, LookColumnBands;
        /// <summary>Spacing between cells in points (w:tblCellSpacing).</summary>
        public float CellSpacing;
        /// <summary>A floating table's position (its w:tblpPr as read); null for a table in the text.</summary>
        public System.Xml.Linq.XElement Floating;
        public int Nesting = 1;

        public TableModel CloneShallow()
        {
            var copy = (TableModel)MemberwiseClone();
            copy.Borders = Borders.Clone();
            copy.Shading = Shading.Clone();
            return copy;
        }
    }

    internal sealed class RowModel
    {
        public TableModel Table;
        public float Height;
        public WdRowHeightRule HeightRule = WdRowHeightRule.wdRowHeightAuto;
        public bool HeadingFormat;
        public bool AllowBreakAcrossPages = true;

        public RowModel CloneShallow() { return (RowModel)MemberwiseClone(); }
    }

    internal sealed class CellModel
    {
        public RowModel Row;
        public float Width = 100f;
        public WdPreferredWidthType PreferredWidthType = WdPreferredWidthType.wdPreferredWidthAuto;
        public float PreferredWidth;
        public WdCellVerticalAlignment VerticalAlignment = WdCellVerticalAlignment.wdCellAlignVerticalTop;
        public BorderSet Borders = new BorderSet();
        public ShadingModel Shading = new ShadingModel();

        public CellModel CloneShallow()
        {
            var copy = (CellModel)MemberwiseClone();
            copy.Borders = Borders.Clone();
            copy.Shading = Shading.Clone();
            return copy;
        }
    }

    /// <summary>The picture data and layout shared by inline and floating pictures.</summary>
    internal sealed class PictureModel
    {
        public byte[] Bytes;
        public string ContentType = "image/png";
        public string LinkPath;
        public float Width, Height;
        /// <summary>Width and height of the picture at 100%, for ScaleWidth/ScaleHeight.</summary>
        public float OriginalWidth, OriginalHeight;
        public bool LockAspectRatio = true;
        public float Rotation;
        public int ColorType = 1;
        public BorderSet Borders = new BorderSet();
        public bool LineVisible;
        public float LineWeight = 0.75f;
        public int LineColor;
        public string Name = "Picture";
        public string AlternativeText = string.Empty;

        public PictureModel Clone()
        {
            var copy = (PictureModel)MemberwiseClone();
            copy.Borders = Borders.Clone();
            return copy;
        }
    }

    /// <summary>A floating shape of the main story, anchored at a story position.</summary>
    internal sealed class ShapeModel
    {
        public PictureModel Pic = new PictureModel();
        /// <summary>Story position of the paragraph the shape is anchored to; moves with edits.</summary>
        public int Anchor;
        public float Left, Top;
        public WdRelativeHorizontalPosition RelativeHorizontalPosition = WdRelativeHorizontalPosition.wdRelativeHorizontalPositionColumn;
        public WdRelativeVerticalPosition RelativeVerticalPosition = WdRelativeVerticalPosition.wdRelativeVerticalPositionParagraph;
        public WdWrapType WrapType = WdWrapType.wdWrapSquare;
        public int ShapeType = 13;
        /// <summary>Text of a text box (its own small story); null for pictures.</summary>
        public string Text;

        public ShapeModel Clone()
        {
            var copy = (ShapeModel)MemberwiseClone();
            copy.Pic = Pic.Clone();
            return copy;
        }
    }

    internal sealed class StyleModel
    {
        public string Name;
        public WdStyleType Type = WdStyleType.wdStyleTypeParagraph;
        public string BaseStyle = string.Empty;
        public string NextParagraphStyle;
        public string LinkStyle;
        public bool BuiltIn;
        public CharFormat Font = new CharFormat();
        public ParaFormat Para = new ParaFormat();
        public int Priority = 99;
        public bool QuickStyle, Hidden, Locked, UnhideWhenUsed;
        /// <summary>Whole-table formatting of a table style.</summary>
        public BorderSet TableBorders;

        public StyleModel Clone()
        {
            var copy = (StyleModel)MemberwiseClone();
            copy.Font = Font.Clone();
            copy.Para = Para.Clone();
            copy.TableBorders = TableBorders == null ? null : TableBorders.Clone();
            return copy;
        }
    }

    internal sealed class PageSetupModel
    {
        public float PageWidth = 595.3f, PageHeight = 841.9f;
        public float TopMargin = 72f, BottomMargin = 72f, LeftMargin = 90f, RightMargin = 90f;
        public WdOrientation Orientation = WdOrientation.wdOrientPortrait;
        public int TextColumns = 1;
        public PageSetupModel Clone() { return (PageSetupModel)MemberwiseClone(); }
        public float TextWidth { get { return PageWidth - LeftMargin - RightMargin; } }
    }

    /// <summary>Everything undo restores.</summary>
    internal sealed class DocState
    {
        public List<Ch> Chars = new List<Ch>();
        public List<ShapeModel> Shapes = new List<ShapeModel>();
        public List<StyleModel> Styles = new List<StyleModel>();
        public PageSetupModel PageSetup = new PageSetupModel();

        /// <summary>A deep copy: tables, rows and cells are copied once each and re-linked.</summary>
        public DocState Clone()
        {
            var copy = new DocState();
            var map = new StructureCopy();
            foreach (var ch in Chars)
            {
                var c = ch.Copy();
                if (c.Cell != null) { c.Cell = map.Cell(c.Cell); }
                if (c.RowEnd != null) { c.RowEnd = map.Row(c.RowEnd); }
                if (c.Pic != null) { c.Pic = c.Pic.Clone(); }
                copy.Chars.Add(c);
            }
            copy.Shapes = Shapes.Select(s => s.Clone()).ToList();
            copy.Styles = Styles.Select(s => s.Clone()).ToList();
            copy.PageSetup = PageSetup.Clone();
            return copy;
        }
    }

    /// <summary>Copies tables, rows and cells once each and links the copies to one another.</summary>
    internal sealed class StructureCopy
    {
        private readonly Dictionary<TableModel, TableModel> tables = new Dictionary<TableModel, TableModel>();
        private readonly Dictionary<RowModel, RowModel> rows = new Dictionary<RowModel, RowModel>();
        private readonly Dictionary<CellModel, CellModel> cells = new Dictionary<CellModel, CellModel>();

        public TableModel Table(TableModel table)
        {
            if (!tables.TryGetValue(table, out var copy)) { copy = table.CloneShallow(); tables[table] = copy; }
            return copy;
        }

        public RowModel Row(RowModel row)
        {
            if (!rows.TryGetValue(row, out var copy)) { copy = row.CloneShallow(); copy.Table = Table(row.Table); rows[row] = copy; }
            return copy;
        }

        public CellModel Cell(CellModel cell)
        {
            if (!cells.TryGetValue(cell, out var copy)) { copy = cell.CloneShallow(); copy.Row = Row(cell.Row); cells[cell] = copy; }
            return copy;
        }
    }

    /// <summary>
    /// The document model: the state, the positions that move with edits (ranges the caller holds)
    /// and the undo groups.
    /// </summary>
    internal sealed partial class DocModel
    {
        public DocState State = new DocState();
        private readonly List<WeakReference<Range>> liveRanges = new List<WeakReference<Range>>();
        private readonly List<DocState> undoStack = new List<DocState>();
        private int sweepAt = 256;
        private int changeDepth;
        private bool inCustomRecord;
        private bool customRecordHasSnapshot;

        public List<Ch> Chars { get { return State.Chars; } }
        public int Length { get { return State.Chars.Count; } }
        /// <summary>Raised after every change, so that the host can redraw and Saved can clear.</summary>
        public event Action Changed;

        public void Track(Range range)
        {
            // Dead references are swept when the list has doubled since the last sweep.
            if (liveRanges.Count >= sweepAt)
            {
                liveRanges.RemoveAll(r => !r.TryGetTarget(out _));
                sweepAt = Math.Max(256, liveRanges.Count * 2);
            }
            liveRanges.Add(new WeakReference<Range>(range));
        }

        /// <summary>
        /// Opens one change: the outermost call of an edit takes the undo copy (inside an undo
        /// record only the record's first change does). Dispose ends it.
        /// </summary>
        public IDisposable Change()
        {
            if (changeDepth == 0)
            {
                if (!inCustomRecord) { undoStack.Add(State.Clone()); }
                else if (!customRecordHasSnapshot) { undoStack.Add(State.Clone()); customRecordHasSnapshot = true; }
            }
            changeDepth++;
            return new ChangeScope(this);
        }

        private sealed class ChangeScope : IDisposable
        {
            private DocModel owner;
            public ChangeScope(DocModel owner) { this.owner = owner; }
            public void Dispose()
            {
                var model = owner;
                owner = null;
                if (model == null) { return; }
                model.changeDepth--;
                if (model.changeDepth == 0) { model.Changed?.Invoke(); }
            }
        }

        public void StartCustomRecord() { inCustomRecord = true; customRecordHasSnapshot = false; }
        public void EndCustomRecord() { inCustomRecord = false; customRecordHasSnapshot = false; }

        /// <summary>Puts the document back as it was before the last <paramref name="times"/> groups.</summary>
        public bool Undo(int times)
        {
            if (times <= 0 || undoStack.Count == 0) { return false; }
            DocState target = null;
            for (int i = 0; i < times && undoStack.Count > 0; i++)
            {
                target = undoStack[undoStack.Count - 1];
                undoStack.RemoveAt(undoStack.Count - 1);
            }
            State = target;
            customRecordHasSnapshot = false;
            int length = Length;
            foreach (var weak in liveRanges)
            {
                if (weak.TryGetTarget(out var range)) { range.ClampTo(length); }
            }
            Changed?.Invoke();
            return true;
        }

        /// <summary>Inserts characters at a story position and moves held ranges and anchors after it.</summary>
        public void Insert(int position, IList<Ch> chars)
        {
            if (chars.Count == 0) { return; }
            using (Change())
            {
                Chars.InsertRange(position, chars);
                int n = chars.Count;
                foreach (var weak in liveRanges)
                {
                    if (weak.TryGetTarget(out var range)) { range.ShiftForInsert(position, n); }
                }
                foreach (var shape in State.Shapes)
                {
                    if (shape.Anchor > position) { shape.Anchor += n; }
                }
            }
        }

        /// <summary>Removes the characters in [start, end) and moves held ranges and anchors.</summary>
        public void Delete(int start, int end)
        {
            if (end <= start) { return; }
            using (Change())
            {
                Chars.RemoveRange(start, end - start);
                int n = end - start;
                foreach (var weak in liveRanges)
                {
                    if (weak.TryGetTarget(out var range)) { range.ShiftForDelete(start, end); }
                }
                foreach (var shape in State.Shapes)
                {
                    shape.Anchor = Shift(shape.Anchor, start, end);
                }
            }
        }

        internal static int Shift(int position, int start, int end)
        {
            if (position >= end) { return position - (end - start); }
            return position > start ? start : position;
        }

        // ---- lookups used by the object model ----

        public string Text(int start, int end)
        {
            var buffer = new char[Math.Max(0, end - start)];
            for (int i = start; i < end; i++) { buffer[i - start] = Chars[i].C; }
            return new string(buffer);
        }

        /// <summary>Index of the paragraph mark that ends the paragraph holding <paramref name="position"/>.</summary>
        public int ParagraphEnd(int position)
        {
            for (int i = Math.Max(0, position); i < Length; i++)
            {
                if (Chars[i].C == '\r') { return IsCellEndAt(i + 1) ? i + 1 : i; }
            }
            return Length - 1;
        }

        /// <summary>Start of the paragraph holding <paramref name="position"/>.</summary>
        public int ParagraphStart(int position)
        {
            for (int i = Math.Min(position, Length) - 1; i >= 0; i--)
            {
                if (Chars[i].C == '\a') { return i + 1; }
                if (Chars[i].C == '\r' && !IsCellEndAt(i + 1)) { return i + 1; }
            }
            return 0;
        }

        private bool IsCellEndAt(int index) { return index < Length && Chars[index].C == '\a'; }

        /// <summary>The paragraph mark (the '\r') of the paragraph holding <paramref name="position"/>.</summary>
        public Ch ParagraphMark(int position)
        {
            int end = ParagraphEnd(position);
            if (end < 0 || end >= Length) { return null; }
            return Chars[end].C == '\a' ? Chars[end - 1] : Chars[end];
        }

        public StyleModel FindStyle(string name)
        {
            if (string.IsNullOrEmpty(name)) { return null; }
            foreach (var style in State.Styles)
            {
                if (string.Equals(style.Name, name, StringComparison.OrdinalIgnoreCase)) { return style; }
            }
            return null;
        }

        /// <summary>Walks a style and its bases for the first non-null value.</summary>
        public T ResolveStyle<T>(string styleName, Func<StyleModel, T> read, T fallback)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var style = FindStyle(styleName);
            while (style != null && seen.Add(style.Name))
            {
                var value = read(style);
                if (value != null) { return value; }
                style = FindStyle(style.BaseStyle);
            }
            return fallback;
        }

        /// <summary>The effective paragraph value for a paragraph mark.</summary>
        public T ParaValue<T>(Ch mark, Func<ParaFormat, T?> read, T fallback) where T : struct
        {
            var direct = read(mark.P ?? new ParaFormat());
            if (direct.HasValue) { return direct.Value; }
            return ResolveStyle<T?>(mark.P?.Style ?? "Normal", s => read(s.Para), null) ?? fallback;
        }

        /// <summary>The effective run value of a character (direct, character style, paragraph style, default).</summary>
        public T? CharValue<T>(int position, Func<CharFormat, T?> read, T fallback) where T : struct
        {
            var ch = Chars[position];
            var direct = read(ch.F);
            if (direct.HasValue) { return direct; }
            if (ch.F.CharStyle != null)
            {
                var fromCharStyle = ResolveStyle<T?>(ch.F.CharStyle, s => read(s.Font), null);
                if (fromCharStyle.HasValue) { return fromCharStyle; }
            }
            var mark = ParagraphMark(position);
            return ResolveStyle<T?>(mark?.P?.Style ?? "Normal", s => read(s.Font), fallback);
        }
    }
}
