// Stand-in for Word's Rows, Row, Columns and Column over the table model (see Tables.Model.cs).
// Reading a value over rows that differ gives Word's wdUndefined (9999999).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    public partial class Rows : IEnumerable
    {
        private const int Undefined = 9999999;
        private readonly Document doc;
        private readonly LiveList<RowModel> items;

        internal Rows(Document document, Func<List<RowModel>> source)
        {
            doc = document;
            items = new LiveList<RowModel>(document.Model, source);
        }

        private List<RowModel> Items { get { return items.Items; } }

        /// <summary>The tables the rows belong to (table-wide settings such as alignment live there).</summary>
        private List<TableModel> Tables { get { return Items.Select(r => r.Table).Distinct().ToList(); } }

        private static T Common<T>(IEnumerable<T> values, T undefined)
        {
            bool any = false;
            T first = default(T);
            foreach (var value in values)
            {
                if (!any) { first = value; any = true; }
                else if (!EqualityComparer<T>.Default.Equals(first, value)) { return undefined; }
            }
            return any ? first : undefined;
        }

        public int Count { get { return Items.Count; } }

        public Row this[int index]
        {
            get
            {
                var items = Items;
                if (index < 1 || index > items.Count) { throw DocModel.MissingMember(); }
                return new Row(doc, items[index - 1]);
            }
        }

        public IEnumerator GetEnumerator()
        {
            foreach (var row in Items) { yield return new Row(doc, row); }
        }

        /// <summary>-1 when every row may break across pages, 0 when none may.</summary>
        public int AllowBreakAcrossPages
        {
            get { return Common(Items.Select(r => r.AllowBreakAcrossPages ? -1 : 0), Undefined); }
            set { using (doc.Model.Change()) { foreach (var row in Items) { row.AllowBreakAcrossPages = value != 0; } } }
        }

        public WdRowHeightRule HeightRule
        {
            get { return Common(Items.Select(r => r.HeightRule), (WdRowHeightRule)Undefined); }
            set { using (doc.Model.Change()) { foreach (var row in Items) { row.HeightRule = value; } } }
        }

        public float Height
        {
            get { return Common(Items.Select(r => r.Height), (float)Undefined); }
        }

        public void SetHeight(float RowHeight, WdRowHeightRule HeightRule)
        {
            using (doc.Model.Change())
            {
                foreach (var row in Items)
                {
                    row.Height = Math.Max(0f, RowHeight);
                    row.HeightRule = HeightRule;
                }
            }
        }

        public WdRowAlignment Alignment
        {
            get { return Common(Tables.Select(t => t.RowAlignment), (WdRowAlignment)Undefined); }
            set { using (doc.Model.Change()) { foreach (var table in Tables) { table.RowAlignment = value; } } }
        }

        public float LeftIndent
        {
            get { return Common(Tables.Select(t => t.LeftIndent), (float)Undefined); }
            set { using (doc.Model.Change()) { foreach (var table in Tables) { table.LeftIndent = value; } } }
        }

        /// <summary>Moves the rows' left edge (the stand-in keeps the cell widths with any ruler style).</summary>
        public void SetLeftIndent(float LeftIndent, WdRulerStyle RulerStyle)
        {
            this.LeftIndent = LeftIndent;
        }

        /// <summary>-1 when the rows' tables float (text wraps around them), 0 when they lie in the text.</summary>
        public int WrapAroundText
        {
            get { return Common(Tables.Select(t => t.Floating != null ? -1 : 0), Undefined); }
        }
    }

    public partial class Row
    {
        private readonly Document doc;
        internal readonly RowModel Model;
        private int hint = -1;

        internal Row(Document document, RowModel model)
        {
            doc = document;
            Model = model;
        }

        /// <summary>The row's cells and its end-of-row mark.</summary>
        public Range Range
        {
            get
            {
                var span = doc.Model.RowSpanOf(Model, hint);
                if (span.Start < 0) { throw DocModel.DeletedObject(); }
                hint = span.Start;
                return new Range(doc, span.Start, span.End);
            }
        }

        public float Height
        {
            get { return Model.Height; }
        }

        public WdRowHeightRule HeightRule
        {
            get { return Model.HeightRule; }
        }

        /// <summary>-1 when the row repeats as a heading row on each page, else 0.</summary>
        public int HeadingFormat
        {
            get { return Model.HeadingFormat ? -1 : 0; }
            set { using (doc.Model.Change()) { Model.HeadingFormat = value != 0; } }
        }

        /// <summary>-1 when the row may break across pages, else 0.</summary>
        public int AllowBreakAcrossPages
        {
            get { return Model.AllowBreakAcrossPages ? -1 : 0; }
            set { using (doc.Model.Change()) { Model.AllowBreakAcrossPages = value != 0; } }
        }
    }

    public partial class Columns
    {
        private readonly Table table;

        internal Columns(Table owner)
        {
            table = owner;
        }

        /// <summary>The largest number of cells in a row.</summary>
        public int Count { get { return table.Layout().ColumnCount; } }

        public Column this[int index]
        {
            get
            {
                if (index < 1 || index > Count) { throw DocModel.MissingMember(); }
                return new Column(table, index);
            }
        }
    }

    public partial class Column
    {
        private readonly Table table;
        private readonly int index;

        internal Column(Table owner, int index)
        {
            table = owner;
            this.index = index;
        }

        /// <summary>The width of the column's cells (that of the widest when they differ); Word refuses columns of tables with merged cells.</summary>
        public float Width
        {
            get
            {
                var layout = table.Layout();
                if (!layout.Rows.All(r => r.Cells.Count == layout.Rows[0].Cells.Count))
                {
                    throw new COMException("无法访问此集合中单独的列，因为表格中有合并的单元格。");
                }
                return layout.Rows.Max(r => r.Cells[index - 1].Cell.Width);
            }
        }
    }
}
