// Stand-in for Word's Selection: its tables and selecting the current cell, row or column.
namespace Microsoft.Office.Interop.Word
{
    public partial class Selection
    {
        public Tables Tables
        {
            get
            {
                var span = Range;
                return span.Tables;
            }
        }

        /// <summary>The innermost cell at the selection's start, or Word's "not in a table" failure.</summary>
        private (Document Doc, CellModel Cell) CurrentCell()
        {
            var span = Range;
            var cell = span.Doc.Model.CellAt(span.Start);
            if (cell == null) { throw DocModel.NotInTable(); }
            return (span.Doc, cell);
        }

        public void SelectCell()
        {
            var current = CurrentCell();
            var cellSpan = current.Doc.Model.CellSpanOf(current.Cell, Start);
            Set(current.Doc, cellSpan.Start, cellSpan.End);
        }

        public void SelectRow()
        {
            var current = CurrentCell();
            var rowSpan = current.Doc.Model.RowSpanOf(current.Cell.Row, Start);
            Set(current.Doc, rowSpan.Start, rowSpan.End);
        }

        /// <summary>Selects the column's cells (as one span from its first cell to its last).</summary>
        public void SelectColumn()
        {
            var current = CurrentCell();
            var layout = current.Doc.Model.LayoutOf(current.Cell.Row.Table, Start);
            int column = layout.Find(current.Cell).ColumnIndex;
            int first = -1, last = -1;
            foreach (var row in layout.Rows)
            {
                if (row.Cells.Count < column) { continue; }
                var cell = row.Cells[column - 1];
                if (first < 0) { first = cell.Start; }
                last = cell.End;
            }
            Set(current.Doc, first, last);
        }
    }
}
