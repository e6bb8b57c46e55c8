// Stand-in for Word's Cells and Cell over the table model (see Tables.Model.cs). A cell's Range
// spans its content and its two-position end mark "\r\a".
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Word
{
    public partial class Cells : IEnumerable
    {
        private readonly Document doc;
        private readonly LiveList<CellLayout> items;

        internal Cells(Document document, Func<List<CellLayout>> source)
        {
            doc = document;
            items = new LiveList<CellLayout>(document.Model, source);
        }

        private List<CellLayout> Items { get { return items.Items; } }

        public int Count { get { return Items.Count; } }

        public Cell this[int index]
        {
            get
            {
                var items = Items;
                if (index < 1 || index > items.Count) { throw DocModel.MissingMember(); }
                return new Cell(doc, items[index - 1].Cell, items[index - 1].Start);
            }
        }

        public IEnumerator GetEnumerator()
        {
            foreach (var cell in Items.ToArray()) { yield return new Cell(doc, cell.Cell, cell.Start); }
        }
    }

    public partial class Cell
    {
        private readonly Document doc;
        internal readonly CellModel Model;
        private int hint;

        internal Cell(Document document, CellModel model, int hint = -1)
        {
            doc = document;
            Model = model;
            this.hint = hint;
        }

        private TableModel TableModel { get { return Model.Row.Table; } }

        private CellLayout Layout()
        {
            var layout = doc.Model.LayoutOf(TableModel, hint);
            var cell = layout?.Find(Model);
            if (cell == null) { throw DocModel.DeletedObject(); }
            hint = cell.Start;
            return cell;
        }

        /// <summary>The cell's content with its end-of-cell mark "\r\a" (callers drop the mark with End -= 1 or 2).</summary>
        public Range Range
        {
            get
            {
                var span = doc.Model.CellSpanOf(Model, hint);
                if (span.Start < 0) { throw DocModel.DeletedObject(); }
                hint = span.Start;
                return new Range(doc, span.Start, span.End);
            }
        }

        public int RowIndex { get { return Layout().RowIndex; } }

        public int ColumnIndex { get { return Layout().ColumnIndex; } }

        /// <summary>
        /// Read-only in this stub, unlike Word, where a cell's Width can be set.
        /// </summary>
        public float Width { get { return Model.Width; } }

        public WdCellVerticalAlignment VerticalAlignment
        {
            get { return Model.VerticalAlignment; }
            set { using (doc.Model.Change()) { Model.VerticalAlignment = value; } }
        }

        public Shading Shading { get { return new Shading(doc, Model.Shading); } }

        /// <summary>The cell's own borders; an edge it does not set shows the table's outside or inside border.</summary>
        public Borders Borders
        {
            get { return new Borders(doc, Model.Borders, Borders.OutsideEdges, InheritedBorder); }
        }

        private BorderModel InheritedBorder(WdBorderType type)
        {
            var cell = Layout();
            var table = new Table(doc, TableModel, hint);
            var layout = table.Layout();
            var row = layout.Rows[cell.RowIndex - 1];
            switch (type)
            {
                case WdBorderType.wdBorderTop:
                    return table.EffectiveBorder(cell.RowIndex == 1 ? WdBorderType.wdBorderTop : WdBorderType.wdBorderHorizontal);
                case WdBorderType.wdBorderBottom:
                    return table.EffectiveBorder(cell.RowIndex == layout.Rows.Count ? WdBorderType.wdBorderBottom : WdBorderType.wdBorderHorizontal);
                case WdBorderType.wdBorderLeft:
                    return table.EffectiveBorder(cell.ColumnIndex == 1 ? WdBorderType.wdBorderLeft : WdBorderType.wdBorderVertical);
                case WdBorderType.wdBorderRight:
                    return table.EffectiveBorder(cell.ColumnIndex == row.Cells.Count ? WdBorderType.wdBorderRight : WdBorderType.wdBorderVertical);
            }
            return null;
        }

        // A cell without its own margins uses the table's default cell margins.
        public float TopPadding { get { return TableModel.TopPadding; } }

        /// <summary>
        /// No per-cell margins are kept, so these four always give the table's and cannot be set;
        /// in Word a cell's padding is its own and writable.
        /// </summary>
        public float BottomPadding { get { return TableModel.BottomPadding; } }

        public float LeftPadding { get { return TableModel.LeftPadding; } }

        public float RightPadding { get { return TableModel.RightPadding; } }
    }
}
