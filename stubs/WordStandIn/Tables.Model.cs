// Stand-in for Word: table structure lookups on the document model (see Model.cs). A table is the
// run of characters that point at its TableModel (with any table nested in its cells); a row is its
// cells' characters and its end-of-row "\r\a"; a cell is its content and its "\r\a" end mark.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    internal sealed class CellLayout
    {
        public CellModel Cell;
        public int Start, End;
        public int RowIndex, ColumnIndex;
    }

    internal sealed class RowLayout
    {
        public RowModel Row;
        public int Start, End;
        public readonly List<CellLayout> Cells = new List<CellLayout>();
    }

    /// <summary>One table's rows and cells (1-based indexes as in Word) with their story spans.</summary>
    internal sealed class TableLayout
    {
        public int Start, End;
        public readonly List<RowLayout> Rows = new List<RowLayout>();

        public int ColumnCount
        {
            get
            {
                int count = 0;
                foreach (var row in Rows) { count = Math.Max(count, row.Cells.Count); }
                return count;
            }
        }

        public CellLayout Find(CellModel cell)
        {
            foreach (var row in Rows)
            {
                foreach (var item in row.Cells) { if (item.Cell == cell) { return item; } }
            }
            return null;
        }
    }

    /// <summary>
    /// A list recomputed from the model when it may have changed (after any finished change or undo),
    /// so Word's live collections (Tables, Rows, Cells) stay cheap to walk by index.
    /// </summary>
    internal sealed class LiveList<T>
    {
        private readonly DocModel model;
        private readonly Func<List<T>> source;
        private List<T> cache;
        private DocState cacheState;
        private int cacheVersion = -1, cacheLength = -1;

        public LiveList(DocModel model, Func<List<T>> source)
        {
            this.model = model;
            this.source = source;
        }

        public List<T> Items
        {
            get
            {
                int version = model.TableVersion;
                if (cache != null && !model.InChange && cacheState == model.State && cacheVersion == version && cacheLength == model.Length)
                {
                    return cache;
                }
                var items = source();
                if (!model.InChange)
                {
                    cache = items;
                    cacheState = model.State;
                    cacheVersion = version;
                    cacheLength = model.Length;
                }
                return items;
            }
        }
    }

    internal sealed partial class DocModel
    {
        private int tableVersion;
        private bool tableVersionHooked;

        /// <summary>Counts finished changes (and undos), so cached table lists know when they are stale.</summary>
        internal int TableVersion
        {
            get
            {
                if (!tableVersionHooked) { tableVersionHooked = true; Changed += () => tableVersion++; }
                return tableVersion;
            }
        }

        internal bool InChange { get { return changeDepth > 0; } }

        internal static COMException MissingMember()
        {
            return new COMException("集合中所需的成员不存在。");
        }

        internal static COMException DeletedObject()
        {
            return new COMException("对象已被删除。");
        }

        internal static COMException NotInTable()
        {
            return new COMException("此命令无效，因为插入点不在表格中。");
        }

        /// <summary>
        /// The [Start, End) span around a character that <paramref name="own"/> accepts, growing over
        /// characters that are its own or lie in tables nested deeper than <paramref name="nesting"/>.
        /// The hint is a position tried first; (-1, -1) when no character is its own.
        /// </summary>
        private (int Start, int End) SpanOf(Func<Ch, bool> own, int nesting, int hint)
        {
            int found = -1;
            if (hint >= 0 && hint < Length && own(Chars[hint])) { found = hint; }
            else
            {
                for (int i = 0; i < Length; i++) { if (own(Chars[i])) { found = i; break; } }
            }
            if (found < 0) { return (-1, -1); }
            bool Belongs(Ch ch) { return own(ch) || (ch.Table != null && ch.Table.Nesting > nesting); }
            int s = found, e = found + 1;
            while (s > 0 && Belongs(Chars[s - 1])) { s--; }
            while (e < Length && Belongs(Chars[e])) { e++; }
            // Nested-table characters at the edges belong to the span only when its own characters close them.
            while (e > found + 1 && !own(Chars[e - 1])) { e--; }
            return (s, e);
        }

        internal (int Start, int End) TableSpanOf(TableModel table, int hint = -1)
        {
            return SpanOf(ch => ch.Table == table, table.Nesting, hint);
        }

        internal (int Start, int End) RowSpanOf(RowModel row, int hint = -1)
        {
            return SpanOf(ch => ch.Row == row, row.Table.Nesting, hint);
        }

        internal (int Start, int End) CellSpanOf(CellModel cell, int hint = -1)
        {
            return SpanOf(ch => ch.Cell == cell, cell.Row.Table.Nesting, hint);
        }

        /// <summary>The rows and cells of a table in story order; null when the table is no longer in the story.</summary>
        internal TableLayout LayoutOf(TableModel table, int hint = -1)
        {
            var span = TableSpanOf(table, hint);
            if (span.Start < 0) { return null; }
            var layout = new TableLayout { Start = span.Start, End = span.End };
            RowLayout row = null;
            CellLayout cell = null;
            // Characters between two of this table's own characters (a nested table) go to the later cell.
            int mark = span.Start;
            for (int i = span.Start; i < span.End; i++)
            {
                var ch = Chars[i];
                if (ch.Table != table) { continue; }
                var rowModel = ch.Row;
                if (row == null || row.Row != rowModel)
                {
                    row = new RowLayout { Row = rowModel, Start = mark };
                    layout.Rows.Add(row);
                    cell = null;
                }
                if (ch.Cell != null && (cell == null || cell.Cell != ch.Cell))
                {
                    cell = new CellLayout { Cell = ch.Cell, Start = mark, RowIndex = layout.Rows.Count, ColumnIndex = row.Cells.Count + 1 };
                    row.Cells.Add(cell);
                }
                if (ch.Cell != null) { cell.End = i + 1; }
                row.End = i + 1;
                mark = i + 1;
            }
            return layout;
        }

        /// <summary>
        /// Climbs from a position out of tables nested deeper than <paramref name="level"/>: the
        /// level-<paramref name="level"/> table there and a position of that table's own characters
        /// (the one just after the nested tables); (null, -1) when the position is in no such table.
        /// </summary>
        private (TableModel Table, int Position) ClimbTo(int position, int level)
        {
            if (position < 0 || position >= Length) { return (null, -1); }
            var table = Chars[position].Table;
            int p = position;
            while (table != null && table.Nesting > level)
            {
                var span = TableSpanOf(table, p);
                if (span.Start < 0 || span.End >= Length) { return (null, -1); }
                p = span.End;
                table = Chars[p].Table;
            }
            return table != null && table.Nesting == level ? (table, p) : (null, -1);
        }

        private TableModel TableAtLevel(int position, int level) { return ClimbTo(position, level).Table; }

        /// <summary>The cell of a level-<paramref name="level"/> table that holds a position.</summary>
        private CellModel CellAtLevel(int position, int level)
        {
            var found = ClimbTo(position, level);
            return found.Table != null ? Chars[found.Position].Cell : null;
        }

        /// <summary>
        /// The tables a range [start, end) touches, as Word's Range.Tables gives them: the outermost
        /// ones overlapping the range, in story order; when the range lies inside one cell of a single
        /// table, the tables nested in that cell that it touches (or that table if there are none).
        /// A collapsed range touches the table holding its position.
        /// </summary>
        internal List<TableModel> TablesIn(int start, int end)
        {
            int from = Math.Max(0, start);
            int to = Math.Min(Length, Math.Max(end, start + 1));
            var result = new List<TableModel>();
            if (from >= to) { return result; }
            int level = 1;
            while (true)
            {
                var list = new List<TableModel>();
                var seen = new HashSet<TableModel>();
                bool deeper = false;
                void Add(TableModel table) { if (table != null && seen.Add(table)) { list.Add(table); } }
                Add(TableAtLevel(from, level));
                for (int i = from; i < to; i++)
                {
                    var table = Chars[i].Table;
                    if (table == null) { continue; }
                    if (table.Nesting == level) { Add(table); }
                    else if (table.Nesting > level) { deeper = true; }
                }
                Add(TableAtLevel(to - 1, level));
                if (list.Count == 1 && deeper)
                {
                    var cell = CellAtLevel(from, level);
                    if (cell != null)
                    {
                        var span = CellSpanOf(cell, from);
                        if (span.Start <= from && span.End >= to && CellAtLevel(to - 1, level) == cell)
                        {
                            result = list;
                            level++;
                            continue;
                        }
                    }
                }
                if (list.Count == 0) { return result; }
                // Story order: the table climbed to from the range's start comes first, the scan adds the rest in order.
                return list;
            }
        }

        /// <summary>The innermost cell holding a position (null outside tables and on end-of-row marks).</summary>
        internal CellModel CellAt(int position)
        {
            return position >= 0 && position < Length ? Chars[position].Cell : null;
        }

        /// <summary>The width tables are laid out in: the text column, or the enclosing cell of a nested table.</summary>
        internal float AvailableWidth(TableModel table, int tableEnd)
        {
            if (table.Nesting > 1 && tableEnd >= 0 && tableEnd < Length && Chars[tableEnd].Cell != null)
            {
                var outer = Chars[tableEnd].Cell;
                var outerTable = outer.Row.Table;
                return Math.Max(12f, outer.Width - outerTable.LeftPadding - outerTable.RightPadding);
            }
            return State.PageSetup.TextWidth;
        }
    }
}
