// Stand-in for Word: splits the main story (see Model.cs) into paragraphs and tables, rows and
// cells, for the docx writer and the page estimate.
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Word
{
    internal abstract class StoryBlock { public int Start, End; }

    /// <summary>A paragraph [Start, End); its mark is End - 1 when HasMark.</summary>
    internal sealed class ParaBlock : StoryBlock { public bool HasMark; }

    internal sealed class TableBlock : StoryBlock
    {
        public TableModel Table;
        public readonly List<RowBlock> Rows = new List<RowBlock>();
    }

    internal sealed class RowBlock : StoryBlock
    {
        public RowModel Row;
        /// <summary>Index of the end-of-row mark's '\r' (-1 when the row has none).</summary>
        public int RowMark = -1;
        public readonly List<CellBlock> Cells = new List<CellBlock>();
    }

    /// <summary>A cell's content [Start, End) where End is the index of the cell's '\a'.</summary>
    internal sealed class CellBlock : StoryBlock
    {
        public CellModel Cell;
        public List<StoryBlock> Blocks;
    }

    internal static class StoryBlocks
    {
        public static List<StoryBlock> Parse(DocModel model) { return Parse(model, 0, model.Length, null); }

        /// <summary>The blocks in [start, end) that lie directly in <paramref name="current"/> (null: the body).</summary>
        public static List<StoryBlock> Parse(DocModel model, int start, int end, TableModel current)
        {
            var chars = model.Chars;
            var list = new List<StoryBlock>();
            int i = start;
            while (i < end)
            {
                var table = chars[i].Table;
                if (table != null && table != current)
                {
                    var child = ChildTable(model, i, end, current);
                    var block = ParseTable(model, i, end, child);
                    if (block.End > i) { list.Add(block); i = block.End; continue; }
                }
                int r = i;
                while (r < end && chars[r].C != '\r') { r++; }
                if (r < end) { list.Add(new ParaBlock { Start = i, End = r + 1, HasMark = true }); i = r + 1; }
                else { list.Add(new ParaBlock { Start = i, End = end, HasMark = false }); i = end; }
            }
            return list;
        }

        /// <summary>The table nested directly in <paramref name="current"/> that holds position <paramref name="i"/>.</summary>
        private static TableModel ChildTable(DocModel model, int i, int end, TableModel current)
        {
            int level = (current == null ? 0 : current.Nesting) + 1;
            for (int k = i; k < end; k++)
            {
                var t = model.Chars[k].Table;
                if (t == null || t == current) { break; }
                if (t.Nesting == level) { return t; }
            }
            return model.Chars[i].Table;
        }

        private static TableBlock ParseTable(DocModel model, int start, int end, TableModel table)
        {
            var chars = model.Chars;
            var block = new TableBlock { Table = table, Start = start };
            int p = start;
            while (p < end)
            {
                var row = new RowBlock { Start = p };
                bool broken = false;
                while (p < end)
                {
                    var ch = chars[p];
                    if (ch.RowEnd != null && ch.RowEnd.Table == table)
                    {
                        row.Row = ch.RowEnd;
                        row.RowMark = p;
                        p += (p + 1 < end && chars[p + 1].RowEnd == ch.RowEnd) ? 2 : 1;
                        break;
                    }
                    int a = p;
                    while (a < end)
                    {
                        var c = chars[a];
                        if (c.C == '\a' && c.Cell != null && c.Cell.Row.Table == table) { break; }
                        if (c.RowEnd != null && c.RowEnd.Table == table) { break; }
                        if (c.Table == null) { break; }
                        a++;
                    }
                    if (a >= end || chars[a].C != '\a' || chars[a].Cell == null || chars[a].Cell.Row.Table != table)
                    {
                        // Not a well-formed cell: stop the table here; the rest reads as paragraphs.
                        broken = true;
                        break;
                    }
                    row.Cells.Add(new CellBlock { Cell = chars[a].Cell, Start = p, End = a, Blocks = Parse(model, p, a, table) });
                    p = a + 1;
                }
                if (row.Cells.Count == 0 && row.RowMark < 0) { break; }
                if (row.Row == null) { row.Row = row.Cells[0].Cell.Row; }
                row.End = p;
                block.Rows.Add(row);
                if (broken || !RowOfTableAt(model, p, end, table)) { break; }
            }
            block.End = block.Rows.Count == 0 ? start : block.Rows[block.Rows.Count - 1].End;
            return block;
        }

        private static bool RowOfTableAt(DocModel model, int p, int end, TableModel table)
        {
            for (int k = p; k < end; k++)
            {
                var t = model.Chars[k].Table;
                if (t == table) { return true; }
                if (t == null || t.Nesting <= table.Nesting) { return false; }
            }
            return false;
        }

        /// <summary>Every paragraph block, in story order, also those inside table cells.</summary>
        public static IEnumerable<ParaBlock> AllParagraphs(List<StoryBlock> blocks)
        {
            foreach (var block in blocks)
            {
                if (block is ParaBlock para) { yield return para; continue; }
                var table = (TableBlock)block;
                foreach (var row in table.Rows)
                {
                    foreach (var cell in row.Cells)
                    {
                        foreach (var inner in AllParagraphs(cell.Blocks)) { yield return inner; }
                    }
                }
            }
        }
    }
}
