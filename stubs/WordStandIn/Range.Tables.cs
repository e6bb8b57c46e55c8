// Stand-in for Word: Range.Tables / Cells / Rows and Document.Tables over the table model (see Tables.Model.cs).
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Word
{
    public partial class Range
    {
        /// <summary>The tables the range touches (the outermost ones, or those nested in the one cell it lies in).</summary>
        public Tables Tables
        {
            get { return new Tables(Doc, () => Model.TablesIn(Start, End)); }
        }

        /// <summary>The cells the range touches, row by row; Word fails outside a table.</summary>
        public Cells Cells
        {
            get
            {
                var cells = CellsTouched();
                if (cells.Count == 0) { throw DocModel.NotInTable(); }
                return new Cells(Doc, CellsTouched);
            }
        }

        /// <summary>The table rows the range touches; Word fails outside a table.</summary>
        public Rows Rows
        {
            get
            {
                var rows = RowsTouched();
                if (rows.Count == 0) { throw DocModel.NotInTable(); }
                return new Rows(Doc, RowsTouched);
            }
        }

        private List<CellLayout> CellsTouched()
        {
            int s = Start, e = End;
            int to = e > s ? e : s + 1;
            var result = new List<CellLayout>();
            foreach (var table in Model.TablesIn(s, e))
            {
                var layout = Model.LayoutOf(table, s);
                if (layout == null) { continue; }
                foreach (var row in layout.Rows)
                {
                    result.AddRange(row.Cells.Where(c => c.Start < to && c.End > s));
                }
            }
            return result;
        }

        private List<RowModel> RowsTouched()
        {
            int s = Start, e = End;
            int to = e > s ? e : s + 1;
            var result = new List<RowModel>();
            foreach (var table in Model.TablesIn(s, e))
            {
                var layout = Model.LayoutOf(table, s);
                if (layout == null) { continue; }
                result.AddRange(layout.Rows.Where(r => r.Start < to && r.End > s).Select(r => r.Row));
            }
            return result;
        }
    }

    public partial class Document
    {
        /// <summary>The document's top-level tables in story order.</summary>
        public Tables Tables
        {
            get { return new Tables(this, () => Model.TablesIn(0, Model.Length)); }
        }
    }
}
