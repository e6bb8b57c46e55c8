// Stand-in for Word's Tables and Table: tables of the main story (see Tables.Model.cs), Tables.Add
// inserting the cell and row marks, and the table-wide formatting the add-in reads and sets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Microsoft.Office.Interop.Word
{
    public partial class Tables : IEnumerable
    {
        private readonly Document doc;
        private readonly LiveList<TableModel> items;

        /// <summary>A live collection: <paramref name="source"/> lists the tables again after each change.</summary>
        internal Tables(Document document, Func<List<TableModel>> source)
        {
            doc = document;
            items = new LiveList<TableModel>(document.Model, source);
        }

        private List<TableModel> Items { get { return items.Items; } }

        public int Count { get { return Items.Count; } }

        public Table this[int index]
        {
            get
            {
                var items = Items;
                if (index < 1 || index > items.Count) { throw DocModel.MissingMember(); }
                return new Table(doc, items[index - 1]);
            }
        }

        public IEnumerator GetEnumerator()
        {
            foreach (var table in Items.ToArray()) { yield return new Table(doc, table); }
        }

        /// <summary>
        /// Inserts a table of empty cells at the range (replacing its text). Inside a paragraph the
        /// paragraph is split so the table stands between paragraphs, and a paragraph always follows it.
        /// DefaultTableBehavior 1 (wdWord9TableBehavior) turns AutoFit on and applies AutoFitBehavior.
        /// </summary>
        public Table Add(Range Range, int NumRows, int NumColumns, object DefaultTableBehavior = null, object AutoFitBehavior = null)
        {
            if (Range == null) { throw new ArgumentNullException(nameof(Range)); }
            if (Range.Doc != doc) { throw new System.Runtime.InteropServices.COMException("该范围不在此文档中。"); }
            if (NumRows < 1 || NumColumns < 1 || NumColumns > 63) { throw new System.Runtime.InteropServices.COMException("数值超出范围。"); }
            var model = doc.Model;
            using (model.Change())
            {
                if (Range.End > Range.Start) { model.DeleteText(Range.Start, Range.End); }
                int p = model.InsertPosition(Range.Start);
                if (p < model.Length && model.Chars[p].RowEnd != null)
                {
                    throw new System.Runtime.InteropServices.COMException("无法在行结尾处插入表格。");
                }
                var outerCell = p < model.Length ? model.Chars[p].Cell : null;
                // Split the paragraph when the table goes into its middle.
                if (model.Length > 0 && p < model.Length && model.ParagraphStart(p) != p)
                {
                    var splitMark = model.ParagraphMark(p);
                    var mark = new Ch('\r', model.Chars[p - 1].F)
                    {
                        P = splitMark?.P != null ? splitMark.P.Clone() : new ParaFormat(),
                        Cell = outerCell
                    };
                    model.Insert(p, new List<Ch> { mark });
                    p++;
                }
                // A paragraph must follow the table.
                if (p >= model.Length)
                {
                    var last = model.Length > 0 ? model.ParagraphMark(model.Length - 1) : null;
                    var endMark = new Ch('\r', last != null ? last.F : CharFormat.Empty)
                    {
                        P = last?.P != null ? last.P.Clone() : new ParaFormat()
                    };
                    model.Insert(model.Length, new List<Ch> { endMark });
                    p = model.Length - 1;
                }
                var hostMark = model.ParagraphMark(p);
                var paraFormat = hostMark?.P ?? new ParaFormat();
                var charFormat = hostMark != null ? hostMark.F : CharFormat.Empty;

                // Word gives a new table the "Table Grid" style; without that style the grid is drawn directly.
                var table = new TableModel { Nesting = outerCell != null ? outerCell.Row.Table.Nesting + 1 : 1 };
                var grid = model.FindStyle("Table Grid");
                if (grid != null) { table.Style = grid.Name; }
                foreach (var edge in grid?.TableBorders != null ? new WdBorderType[0] : Borders.TableEdges)
                {
                    var border = table.Borders.Get(edge);
                    border.LineStyle = WdLineStyle.wdLineStyleSingle;
                    border.LineWidth = WdLineWidth.wdLineWidth050pt;
                    border.Color = WdColor.wdColorAutomatic;
                }
                int behavior = IntOf(DefaultTableBehavior, 0);
                table.AllowAutoFit = behavior == 1;
                float available = outerCell != null
                    ? Math.Max(12f, outerCell.Width - outerCell.Row.Table.LeftPadding - outerCell.Row.Table.RightPadding)
                    : model.State.PageSetup.TextWidth;
                float width = available / NumColumns;
                var chars = new List<Ch>();
                for (int r = 0; r < NumRows; r++)
                {
                    var row = new RowModel { Table = table };
                    for (int c = 0; c < NumColumns; c++)
                    {
                        var cell = new CellModel { Row = row, Width = width };
                        chars.Add(new Ch('\r', charFormat) { P = paraFormat.Clone(), Cell = cell });
                        chars.Add(new Ch('\a', charFormat) { Cell = cell });
                    }
                    chars.Add(new Ch('\r', charFormat) { P = paraFormat.Clone(), RowEnd = row });
                    chars.Add(new Ch('\a', charFormat) { RowEnd = row });
                }
                model.Insert(p, chars);
                var result = new Table(doc, table, p);
                if (behavior == 1 && AutoFitBehavior != null && !(AutoFitBehavior is Missing))
                {
                    result.AutoFitBehavior((WdAutoFitBehavior)IntOf(AutoFitBehavior, 0));
                }
                return result;
            }
        }

        internal static int IntOf(object value, int fallback)
        {
            if (value == null || value is Missing) { return fallback; }
            try { return Convert.ToInt32(value); }
            catch (InvalidCastException) { return fallback; }
        }
    }

    public partial class Table
    {
        internal readonly Document Doc;
        internal readonly TableModel Model;
        private int hint;

        internal Table(Document document, TableModel model, int hint = -1)
        {
            Doc = document;
            Model = model;
            this.hint = hint;
        }

        private DocModel M { get { return Doc.Model; } }

        internal TableLayout Layout()
        {
            var layout = M.LayoutOf(Model, hint);
            if (layout == null) { throw DocModel.DeletedObject(); }
            hint = layout.Start;
            return layout;
        }

        internal (int Start, int End) Span()
        {
            var span = M.TableSpanOf(Model, hint);
            if (span.Start < 0) { throw DocModel.DeletedObject(); }
            hint = span.Start;
            return span;
        }

        public Range Range
        {
            get
            {
                var span = Span();
                return new Range(Doc, span.Start, span.End);
            }
        }

        public Rows Rows { get { return new Rows(Doc, () => Layout().Rows.Select(r => r.Row).ToList()); } }

        public Columns Columns { get { return new Columns(this); } }

        public Cell Cell(int Row, int Column)
        {
            var layout = Layout();
            if (Row < 1 || Row > layout.Rows.Count) { throw DocModel.MissingMember(); }
            var row = layout.Rows[Row - 1];
            if (Column < 1 || Column > row.Cells.Count) { throw DocModel.MissingMember(); }
            var cell = row.Cells[Column - 1];
            return new Cell(Doc, cell.Cell, cell.Start);
        }

        public Borders Borders
        {
            get { return new Borders(Doc, Model.Borders, Borders.TableEdges, StyleBorder); }
        }

        /// <summary>The border the table's style gives an edge (null when it gives none).</summary>
        internal BorderModel StyleBorder(WdBorderType type)
        {
            if (string.IsNullOrEmpty(Model.Style)) { return null; }
            return M.ResolveStyle<BorderModel>(Model.Style,
                s => s.TableBorders != null && s.TableBorders.Items.TryGetValue(type, out var border) ? border : null, null);
        }

        /// <summary>The table's effective border on an edge: its own, else its style's.</summary>
        internal BorderModel EffectiveBorder(WdBorderType type)
        {
            if (Model.Borders.Items.TryGetValue(type, out var border)) { return border; }
            return StyleBorder(type);
        }

        public object get_Style()
        {
            var style = M.FindStyle(Model.Style);
            return style == null ? null : new Style(Doc, style);
        }

        public void set_Style(ref object Style)
        {
            using (M.Change())
            {
                Span();
                Model.Style = M.StyleFor(Style).Name;
            }
        }

        public bool ApplyStyleHeadingRows
        {
            get { return Model.LookHeadingRows; }
            set { using (M.Change()) { Model.LookHeadingRows = value; } }
        }

        public bool ApplyStyleLastRow
        {
            get { return Model.LookLastRow; }
            set { using (M.Change()) { Model.LookLastRow = value; } }
        }

        public bool ApplyStyleFirstColumn
        {
            get { return Model.LookFirstColumn; }
            set { using (M.Change()) { Model.LookFirstColumn = value; } }
        }

        public bool ApplyStyleLastColumn
        {
            get { return Model.LookLastColumn; }
            set { using (M.Change()) { Model.LookLastColumn = value; } }
        }

        public bool ApplyStyleRowBands
        {
            get { return Model.LookRowBands; }
            set { using (M.Change()) { Model.LookRowBands = value; } }
        }

        public bool ApplyStyleColumnBands
        {
            get { return Model.LookColumnBands; }
            set { using (M.Change()) { Model.LookColumnBands = value; } }
        }

        public float Spacing
        {
            get { return Model.CellSpacing; }
            set { using (M.Change()) { Model.CellSpacing = Math.Max(0f, value); } }
        }

        public bool AllowAutoFit
        {
            get { return Model.AllowAutoFit; }
            set { using (M.Change()) { Model.AllowAutoFit = value; } }
        }

        public WdPreferredWidthType PreferredWidthType
        {
            get { return Model.PreferredWidthType; }
            set
            {
                using (M.Change())
                {
                    Model.PreferredWidthType = value;
                    FitToPreferredWidth(Layout());
                }
            }
        }

        public float PreferredWidth
        {
            get { return Model.PreferredWidth; }
            set
            {
                using (M.Change())
                {
                    Model.PreferredWidth = Math.Max(0f, value);
                    FitToPreferredWidth(Layout());
                }
            }
        }

        public float TopPadding
        {
            get { return Model.TopPadding; }
            set { using (M.Change()) { Model.TopPadding = Math.Max(0f, value); } }
        }

        public float BottomPadding
        {
            get { return Model.BottomPadding; }
            set { using (M.Change()) { Model.BottomPadding = Math.Max(0f, value); } }
        }

        public float LeftPadding
        {
            get { return Model.LeftPadding; }
            set { using (M.Change()) { Model.LeftPadding = Math.Max(0f, value); } }
        }

        public float RightPadding
        {
            get { return Model.RightPadding; }
            set { using (M.Change()) { Model.RightPadding = Math.Max(0f, value); } }
        }

        /// <summary>True when every row has the same number of cells.</summary>
        public bool Uniform
        {
            get
            {
                var layout = Layout();
                return layout.Rows.All(row => row.Cells.Count == layout.Rows[0].Cells.Count);
            }
        }

        public int NestingLevel
        {
            get
            {
                Span();
                return Model.Nesting;
            }
        }

        /// <summary>Removes the whole table from the story.</summary>
        public void Delete()
        {
            using (M.Change())
            {
                var span = Span();
                M.Delete(span.Start, span.End);
            }
        }

        /// <summary>
        /// Content: columns as wide as their longest paragraph (shrunk to the available width); window:
        /// 100% of the available width; fixed: AutoFit off with the current widths.
        /// </summary>
        public void AutoFitBehavior(WdAutoFitBehavior Behavior)
        {
            using (M.Change())
            {
                var layout = Layout();
                float available = M.AvailableWidth(Model, layout.End);
                switch (Behavior)
                {
                    case WdAutoFitBehavior.wdAutoFitWindow:
                        Model.AllowAutoFit = true;
                        Model.PreferredWidthType = WdPreferredWidthType.wdPreferredWidthPercent;
                        Model.PreferredWidth = 100f;
                        FitToPreferredWidth(layout);
                        break;
                    case WdAutoFitBehavior.wdAutoFitContent:
                        Model.AllowAutoFit = true;
                        Model.PreferredWidthType = WdPreferredWidthType.wdPreferredWidthAuto;
                        Model.PreferredWidth = 0f;
                        FitToContent(layout, available);
                        break;
                    default:
                        Model.AllowAutoFit = false;
                        break;
                }
            }
        }

        /// <summary>Scales each row's cells so the row is as wide as the table's preferred width.</summary>
        private void FitToPreferredWidth(TableLayout layout)
        {
            float available = M.AvailableWidth(Model, layout.End);
            float target;
            switch (Model.PreferredWidthType)
            {
                case WdPreferredWidthType.wdPreferredWidthPercent: target = available * Model.PreferredWidth / 100f; break;
                case WdPreferredWidthType.wdPreferredWidthPoints: target = Model.PreferredWidth; break;
                default: return;
            }
            if (target <= 0f) { return; }
            foreach (var row in layout.Rows)
            {
                float total = row.Cells.Sum(c => c.Cell.Width);
                foreach (var cell in row.Cells)
                {
                    cell.Cell.Width = total > 0f ? cell.Cell.Width * target / total : target / row.Cells.Count;
                }
            }
        }

        /// <summary>Column widths from the longest paragraph of each column (CJK characters one em wide, others half).</summary>
        private void FitToContent(TableLayout layout, float available)
        {
            int columns = layout.ColumnCount;
            if (columns == 0) { return; }
            var widths = new float[columns];
            foreach (var row in layout.Rows)
            {
                foreach (var cell in row.Cells)
                {
                    float line = 0f, longest = 0f;
                    for (int i = cell.Start; i < cell.End; i++)
                    {
                        var ch = M.Chars[i];
                        if (ch.C == '\r' || ch.C == '\a' || ch.C == '\v') { longest = Math.Max(longest, line); line = 0f; continue; }
                        if (ch.Table != Model) { continue; }
                        // Character widths come from the font size alone: a CJK character counts
                        // one em and any other character half an em. Word instead measures the
                        // text in its real font, so content fit here only comes close to Word's
                        // column widths.
                        float size = M.CharValue<float>(i, f => f.Size, 10.5f) ?? 10.5f;
                        if (ch.Pic != null) { line += ch.Pic.Width; }
                        else { line += ch.C >= 0x2E80 ? size : size * 0.5f; }
                    }
                    longest = Math.Max(longest, line);
                    float needed = longest + Model.LeftPadding + Model.RightPadding;
                    widths[cell.ColumnIndex - 1] = Math.Max(widths[cell.ColumnIndex - 1], Math.Max(needed, Model.LeftPadding + Model.RightPadding + 12f));
                }
            }
            float sum = widths.Sum();
            float scale = sum > available && sum > 0f ? available / sum : 1f;
            foreach (var row in layout.Rows)
            {
                foreach (var cell in row.Cells) { cell.Cell.Width = widths[cell.ColumnIndex - 1] * scale; }
            }
        }
    }
}
