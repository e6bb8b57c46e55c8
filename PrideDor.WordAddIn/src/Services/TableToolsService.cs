/*
 * Runs table commands for a Word add-in through the Word COM object model: it selects part of a
 * table or all top-level tables, builds lists of TableToolEntry objects for the top-level tables
 * in a document, selection or operation scope, and applies one chosen TableToolAction to each
 * entry's table. The capture methods hand each kept Word.Table to its entry and stop releasing it
 * themselves. Every other COM object read along the way is passed to ComRelease.Final in a finally
 * block. Apply sends most actions through Set, which writes a property only when its value differs
 * and then calls changed, and through ForEachCell, which calls checkpoint before every cell.
 * GetSkipReason separately judges whether a table's grid suits Transpose or UnifyFormat, and
 * UnifyFormat needs a TableFormatTemplate captured before Apply runs.
 */
using PrideDor.WordAddIn.Core.Tables;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Word = Microsoft.Office.Interop.Word;

namespace PrideDor.WordAddIn.Services;

/// <summary>
/// Holds no state of its own; each method works only on the Word objects, options and callbacks
/// passed in, so one instance can be reused across documents.
/// </summary>
internal sealed class TableToolsService
{
    /// <summary>
    /// Sentinel that the template code compares captured values against: a border style, width or
    /// color, a bold or italic flag, a font color or a table width type equal to it is not written
    /// back.
    /// </summary>
    private const int Undefined = 9999999;

    /// <summary>
    /// Works from the start of the current selection only. A duplicate range is collapsed to its
    /// start and tested with wdWithInTable, so a selection that begins outside a table fails with
    /// InvalidOperationException even if it later runs into one. Because the probe is a copy, the
    /// user's selection does not move until the check passes.
    /// </summary>
    internal void SelectCurrentPart(Word.Selection selection, CurrentTableSelectionPart part)
    {
        if (selection is null)
            throw new ArgumentNullException(nameof(selection));

        Word.Range probe = null;
        try
        {
            probe = selection.Range.Duplicate;
            probe.Collapse(Word.WdCollapseDirection.wdCollapseStart);
            // If Information does not come back as a bool, the cast gives null and the position is
            // treated as outside a table.
            if (!(probe.Information[Word.WdInformation.wdWithInTable] as bool? ?? false))
                throw new InvalidOperationException("当前光标或选中内容不在表格内，请先将光标放入一个单元格。 ");

            // Collapsing the real selection to that start point means the cell, row or column is
            // taken from where the selection began, not from the span of cells it covered before.
            selection.SetRange(probe.Start, probe.Start);
            switch (part)
            {
                case CurrentTableSelectionPart.Cell:
                    selection.SelectCell();
                    break;
                case CurrentTableSelectionPart.Row:
                    selection.SelectRow();
                    break;
                case CurrentTableSelectionPart.Column:
                    selection.SelectColumn();
                    break;
                default:
                    // An unknown enum value is rejected only after the selection has already been
                    // collapsed to the start point.
                    throw new ArgumentOutOfRangeException(nameof(part));
            }
        }
        finally
        {
            ComRelease.Final(probe);
        }
    }

    /// <summary>
    /// Counts only tables whose NestingLevel is 1, so tables nested inside cells are left out. Word
    /// collections are 1-based, which is why the loop runs from 1 to Count inclusive. Each table is
    /// released inside the loop, so only one is held at a time.
    /// </summary>
    internal static int CountTopLevelTables(Word.Document document)
    {
        Word.Tables tables = null;
        var count = 0;
        try
        {
            tables = document.Tables;
            for (var i = 1; i <= tables.Count; i++)
            {
                Word.Table table = null;
                try
                {
                    table = tables[i];
                    if (table.NestingLevel == 1) count++;
                }
                finally
                {
                    ComRelease.Final(table);
                }
            }
            return count;
        }
        finally
        {
            ComRelease.Final(tables);
        }
    }

    /// <summary>
    /// 选中整篇文档里每一个顶层表格：给每个表格的范围临时加一段“所有人”
    /// 编辑权限，再一次性选中全部可编辑范围，随后删除临时权限并恢复文档
    /// 的已保存状态。progress(当前, 总数) 供调用方提示进度。
    /// </summary>
    /// <returns>实际选中的表格数量</returns>
    internal int SelectAllTables(Word.Document document, Action<int, int> progress = null)
    {
        if (document is null)
            throw new ArgumentNullException(nameof(document));

        Word.Tables tables = null;
        var editor = Word.WdEditorType.wdEditorEveryone;
        // Saved is read before any editable range is added, because adding ranges can mark the
        // document as changed. The finally block restores the flag only when it was true here.
        var savedState = document.Saved;
        var temporaryEditors = new List<Word.Editor>();
        // The total is counted in a separate pass so progress can report current out of total from
        // the first table on. It uses the same NestingLevel filter as the loop below, so selected
        // reaches total when every table succeeds.
        var total = CountTopLevelTables(document);
        var selected = 0;
        try
        {
            tables = document.Tables;
            for (var index = 1; index <= tables.Count; index++)
            {
                Word.Table table = null;
                Word.Range range = null;
                Word.Editors editors = null;
                Word.Editor temporaryEditor = null;
                try
                {
                    table = tables[index];
                    // Nested tables are skipped without being counted; the finally block still
                    // releases the table.
                    if (table.NestingLevel != 1) continue;
                    range = table.Range;
                    editors = range.Editors;
                    var before = editors.Count;
                    temporaryEditor = editors.Add(editor);
                    // The editable-range count is compared before and after the add because a
                    // table that already has an "everyone" range may not gain a new one. Cleanup
                    // runs only for a range this method actually added, so its editor is kept.
                    if (editors.Count > before) { temporaryEditors.Add(temporaryEditor); temporaryEditor = null; }
                    // Every top-level table counts as selected, whether or not a new editor was
                    // kept, because a table that already had an everyone range is still picked up
                    // by the selection call below.
                    selected++;
                    progress?.Invoke(selected, total);
                }
                finally
                {
                    ComRelease.Final(temporaryEditor);
                    ComRelease.Final(editors);
                    ComRelease.Final(range);
                    ComRelease.Final(table);
                }
            }
            // SelectAllEditableRanges selects every range that everyone may edit, all at once, so
            // any everyone ranges the document already had outside tables are selected too. The
            // call is skipped when no table was found.
            if (selected > 0) document.SelectAllEditableRanges(editor);
            return selected;
        }
        finally
        {
            // This cleanup is in finally, so the temporary ranges are removed even when reading a
            // table or the selection call throws. A failing Delete is logged and the loop moves on
            // to the next editor.
            foreach (var temporaryEditor in temporaryEditors)
            {
                // Only the ranges added above are deleted here; "everyone" ranges the document
                // already had stay. The selection stays in place after the permissions are gone.
                try { temporaryEditor.Delete(); }
                catch (Exception ex)
                {
                    DiagnosticLog.Write("SelectAllTables: temporary editor cleanup failed\r\n" + ex);
                }
                finally { ComRelease.Final(temporaryEditor); }
            }
            ComRelease.Final(tables);
            // Only a true flag is restored. A document that was already unsaved stays unsaved, and
            // a failure to set Saved is ignored.
            if (savedState)
            {
                try { document.Saved = true; } catch { }
            }
        }
    }

    /// <summary>
    /// Lists the top-level tables Word reports for the selection, numbered 1, 2, 3 in collection
    /// order, and marks all of them as part of the original selection. Returns an empty list for a
    /// null selection or one outside the main text story, such as a header or footnote.
    /// </summary>
    internal List<TableToolEntry> CaptureSelectionScope(Word.Selection selection)
    {
        var entries = new List<TableToolEntry>();
        Word.Tables tables = null;
        try
        {
            if (selection is null || selection.StoryType != Word.WdStoryType.wdMainTextStory)
                return entries;

            tables = selection.Tables;
            var selectionStart = selection.Start;
            for (var i = 1; i <= tables.Count; i++)
            {
                Word.Table table = null;
                Word.Range range = null;
                try
                {
                    table = tables[i];
                    if (table.NestingLevel != 1) continue;

                    range = table.Range;
                    // Number and Label read entries.Count + 1 before Add, so the third kept table
                    // is numbered 3 even if nested tables came between. IsCurrent is a half-open
                    // test: for a table spanning 120..300, a selection starting at 120 counts and
                    // one starting at 300 does not.
                    entries.Add(new TableToolEntry
                    {
                        Number = entries.Count + 1,
                        Table = table,
                        InOriginalSelection = true,
                        IsCurrent = selectionStart >= range.Start && selectionStart < range.End,
                        Label = "表格 " + (entries.Count + 1)
                    });
                    // The entry now owns the table, so the local is cleared to stop the finally
                    // block from releasing an object the entry still uses.
                    table = null;
                }
                finally
                {
                    ComRelease.Final(range);
                    ComRelease.Final(table);
                }
            }
            return entries;
        }
        catch
        {
            // On any failure the entries built so far are disposed before rethrowing, so no partly
            // built list reaches the caller.
            foreach (var entry in entries) entry.Dispose();
            throw;
        }
        finally
        {
            ComRelease.Final(tables);
        }
    }

    /// <summary>
    /// Lists every top-level table in the document body with a descriptive label, marking the table
    /// that holds the start of the given range and the tables that overlap it. A null selection
    /// becomes -1 for both start and end, so no entry is current and none is in the original
    /// selection.
    /// </summary>
    internal List<TableToolEntry> Capture(Word.Document document, Word.Range selection)
    {
        var entries = new List<TableToolEntry>();
        Word.Range story = null;
        Word.Tables tables = null;
        try
        {
            story = document.Content;
            tables = story.Tables;
            var selectionStart = selection?.Start ?? -1;
            var selectionEnd = selection?.End ?? -1;
            for (var i = 1; i <= tables.Count; i++)
            {
                Word.Table table = tables[i];
                Word.Range range = null;
                try
                {
                    // Nested tables are released and dropped at once. Clearing the local stops the
                    // finally block from releasing the same object twice.
                    if (table.NestingLevel != 1)
                    {
                        ComRelease.Final(table);
                        table = null;
                        continue;
                    }
                    range = table.Range;
                    string size;
                    // If Rows or Columns cannot be read, the label shows a fixed merged-cell note
                    // instead of a size. Only COMException is caught here.
                    try
                    {
                        Word.Rows rows = null;
                        Word.Columns columns = null;
                        try
                        {
                            rows = table.Rows;
                            columns = table.Columns;
                            size = $"{rows.Count} 行 × {columns.Count} 列";
                        }
                        finally { ComRelease.Final(columns); ComRelease.Final(rows); }
                    }
                    catch (COMException) { size = "含合并单元格"; }
                    // The preview covers at most the first 65 characters of the table. For a table
                    // spanning 500..540 it stops at 540, not 565.
                    var preview = document.Range(
                        range.Start,
                        Math.Min(range.Start + 65, range.End));
                    string excerpt;
                    try
                    {
                        excerpt = (preview.Text ?? "")
                            .Replace('\r', ' ').Replace('\u0007', ' ').Replace('\n', ' ').Trim();
                    }
                    finally { ComRelease.Final(preview); }
                    // InOriginalSelection needs a non-empty selection that overlaps the table.
                    // With a selection of 100..150, a table at 140..300 counts and one at 150..300
                    // does not, and a bare insertion point never counts.
                    entries.Add(new TableToolEntry
                    {
                        Number = entries.Count + 1,
                        Table = table,
                        IsCurrent = selectionStart >= range.Start && selectionStart < range.End,
                        InOriginalSelection = selectionStart < selectionEnd
                                              && range.Start < selectionEnd && range.End > selectionStart,
                        Label = $"表格 {entries.Count + 1}  ·  {size}  ·  {excerpt}"
                    });
                    table = null;
                }
                finally
                {
                    ComRelease.Final(range);
                    ComRelease.Final(table);
                }
            }
            return entries;
        }
        catch
        {
            foreach (var entry in entries) entry.Dispose();
            throw;
        }
        finally
        {
            ComRelease.Final(tables);
            ComRelease.Final(story);
        }
    }

    /// <summary>
    /// Builds the list an operation will act on. With allTables the whole document content is
    /// scanned and no entry is marked current or in the selection. Otherwise only tables reached by
    /// a main-story selection are listed, and all are marked as in the original selection. A null
    /// or non-main-story selection gives an empty list only when allTables is false.
    /// </summary>
    internal List<TableToolEntry> CaptureOperationScope(Word.Document document, Word.Range selection, bool allTables)
    {
        var entries = new List<TableToolEntry>();
        Word.Range scope = null;
        Word.Tables tables = null;
        try
        {
            if (allTables) scope = document.Content;
            else
            {
                if (selection is null || selection.StoryType != Word.WdStoryType.wdMainTextStory)
                    return entries;
                // A duplicate is scanned because the finally block releases scope, and the
                // caller's own range object must not be released there.
                scope = selection.Duplicate;
            }
            tables = scope.Tables;
            for (var i = 1; i <= tables.Count; i++)
            {
                Word.Table table = tables[i];
                Word.Range range = null;
                try
                {
                    // continue still runs the finally block, which releases the nested table
                    // because table was not cleared.
                    if (table.NestingLevel != 1) continue;
                    range = table.Range;
                    // In allTables mode selection may be null. The !allTables test comes first in
                    // IsCurrent, so selection.Start is not read then.
                    entries.Add(new TableToolEntry
                    {
                        Number = entries.Count + 1,
                        Table = table,
                        InOriginalSelection = !allTables,
                        IsCurrent = !allTables && selection.Start >= range.Start && selection.Start < range.End,
                        Label = "表格 " + (entries.Count + 1)
                    });
                    table = null;
                }
                finally { ComRelease.Final(range); ComRelease.Final(table); }
            }
            return entries;
        }
        catch
        {
            foreach (var entry in entries) entry.Dispose();
            throw;
        }
        finally { ComRelease.Final(tables); ComRelease.Final(scope); }
    }

    /// <summary>
    /// Takes over the collection it is given and releases it whatever its type, so callers can pass
    /// a property read straight in without holding it. Only the five listed collection types report
    /// a count; any other object counts as zero.
    /// </summary>
    private static int CountCollection(object value)
    {
        try
        {
            switch (value)
            {
                case Word.Fields fields: return fields.Count;
                case Word.Bookmarks bookmarks: return bookmarks.Count;
                case Word.Comments comments: return comments.Count;
                case Word.Revisions revisions: return revisions.Count;
                case Word.ContentControls controls: return controls.Count;
                default: return 0;
            }
        }
        finally { ComRelease.Final(value); }
    }

    /// <summary>
    /// Inline shapes are checked first and settle the answer alone when any exist. Floating shapes
    /// are read through ShapeRange, and a COMException there is treated as no pictures.
    /// </summary>
    private static bool HasPictures(Word.Range range)
    {
        Word.InlineShapes inline = null;
        Word.ShapeRange floating = null;
        try
        {
            inline = range.InlineShapes;
            if (inline.Count > 0) return true;
            try { floating = range.ShapeRange; return floating.Count > 0; }
            catch (COMException) { return false; }
        }
        finally { ComRelease.Final(floating); ComRelease.Final(inline); }
    }

    /// <summary>
    /// Null when the table can take the action, else the reason it is skipped. Transposing needs
    /// a rectangular grid. Unifying format takes the template's first cell as the pattern for
    /// every cell, so the template and each target must be a uniform grid too. The other actions
    /// work cell by cell on any table.
    /// </summary>
    internal string GetSkipReason(Word.Table table, TableToolOptions options)
    {
        if (options is null) throw new ArgumentNullException(nameof(options));
        switch (options.Action)
        {
            case TableToolAction.Transpose:
                return CheckRectangular(table);
            case TableToolAction.UnifyFormat:
                // A COMException while reading Uniform is returned as a skip reason instead of
                // being thrown.
                try { return table.Uniform ? null : "含合并或拆分单元格"; }
                catch (COMException) { return "无法安全读取行列结构"; }
            // Every other action returns null without reading the table at all, and a null table
            // is not checked here.
            default:
                return null;
        }
    }

    /// <summary>
    /// Runs three checks in turn: the table must be Uniform, the cell count must equal rows times
    /// columns, and each cell in collection order must sit at the row and column its position
    /// predicts. Any COMException along the way becomes a skip reason rather than an exception.
    /// </summary>
    private static string CheckRectangular(Word.Table table)
    {
        Word.Rows rows = null;
        Word.Columns columns = null;
        Word.Range range = null;
        Word.Cells cells = null;
        try
        {
            if (!table.Uniform) return "含合并或拆分单元格";
            rows = table.Rows;
            columns = table.Columns;
            range = table.Range;
            // 合并单元格会让单元格总数少于行数与列数之积，据此识别非矩形表格。
            cells = range.Cells;
            var rowCount = rows.Count;
            var columnCount = columns.Count;
            if (rowCount * columnCount != cells.Count) return "含合并或拆分单元格";
            // Source rows become target columns, so the row count is capped: 63 rows passes and 64
            // is refused.
            if (rowCount > 63) return "原表超过 63 行，置换后将超过 Word 的列数上限";
            // Cells come in row order, so with 3 columns position 5 must be row (5-1)/3+1 = 2 and
            // column (5-1)%3+1 = 2. A cell found anywhere else shows the grid is not a plain
            // rectangle.
            for (var index = 1; index <= cells.Count; index++)
            {
                Word.Cell cell = cells[index];
                try
                {
                    if (cell.RowIndex != (index - 1) / columnCount + 1
                        || cell.ColumnIndex != (index - 1) % columnCount + 1)
                        return "含合并或拆分单元格";
                }
                finally { ComRelease.Final(cell); }
            }
            return null;
        }
        catch (COMException)
        {
            return "无法安全读取行列结构";
        }
        finally
        {
            ComRelease.Final(cells);
            ComRelease.Final(range);
            ComRelease.Final(columns);
            ComRelease.Final(rows);
        }
    }

    /// <summary>
    /// Runs one action on entry.Table after options.Validate, which runs before anything is
    /// changed. The cell-wise actions call checkpoint before each cell or paragraph. changed fires
    /// once per value that actually changes, except for FitWindow and FitContents, which report a
    /// change on every run. Transpose puts a new table into entry.Table, so callers must read
    /// entry.Table again afterwards.
    /// </summary>
    internal void Apply(
        TableToolEntry entry,
        Word.Document document,
        TableToolOptions options,
        TableFormatTemplate template,
        Action checkpoint,
        Action changed)
    {
        options.Validate();
        var table = entry.Table;
        switch (options.Action)
        {
            case TableToolAction.RemoveEmptyParagraphs:
                ForEachCell(table, (cell, range) => RemoveEmptyParagraphs(range, checkpoint, changed), checkpoint);
                break;
            case TableToolAction.RepeatHeader:
                RepeatFirstHeader(table, changed);
                break;
            case TableToolAction.AllowRowSplit:
            case TableToolAction.PreventRowSplit:
                Word.Rows paginationRows = null;
                try
                {
                    paginationRows = table.Rows;
                    // -1 and 0 are Word's integer true and false. AllowRowSplit writes -1 and
                    // PreventRowSplit writes 0 to all rows at once through the Rows collection.
                    var allow = options.Action == TableToolAction.AllowRowSplit ? -1 : 0;
                    Set(() => paginationRows.AllowBreakAcrossPages, value => paginationRows.AllowBreakAcrossPages = value, allow, changed);
                }
                finally { ComRelease.Final(paginationRows); }
                break;
            case TableToolAction.AlignLeft:
            case TableToolAction.Center:
            case TableToolAction.SmartAlign:
            case TableToolAction.ClearIndents:
                ForEachCell(table, (cell, range) =>
                {
                    // 智能对齐跳过含图片的单元格。
                    if (options.Action == TableToolAction.SmartAlign && HasPictures(range)) return;
                    Word.ParagraphFormat paragraph = null;
                    try
                    {
                        paragraph = range.ParagraphFormat;
                        // Indents are cleared before alignment. The ClearIndents action stops right
                        // after this step and leaves alignment untouched.
                        if (options.ClearIndents || options.Action == TableToolAction.ClearIndents)
                            ResetIndents(paragraph, changed);
                        if (options.Action == TableToolAction.ClearIndents) return;

                        // Center and AlignLeft settle the choice here; SmartAlign replaces it
                        // below based on the cell's line count.
                        var center = options.Action == TableToolAction.Center;
                        if (options.Action == TableToolAction.SmartAlign)
                        {
                            Word.Range textRange = null;
                            try
                            {
                                textRange = range.Duplicate;
                                // 统计行数时不含单元格结束符。
                                textRange.End = Math.Max(textRange.Start, textRange.End - 1);
                                // The line count comes from Word's layout of the cell text.
                                // TableToolOptions.ShouldCenter turns it and CenterLineThreshold
                                // into the choice between center and left.
                                var lines = textRange.ComputeStatistics(Word.WdStatistic.wdStatisticLines);
                                center = TableToolOptions.ShouldCenter(lines, options.CenterLineThreshold);
                            }
                            finally { ComRelease.Final(textRange); }
                        }

                        Set(() => paragraph.Alignment, value => paragraph.Alignment = value,
                            center ? Word.WdParagraphAlignment.wdAlignParagraphCenter : Word.WdParagraphAlignment.wdAlignParagraphLeft,
                            changed);
                        // Every alignment action also centers the cell vertically, even when left
                        // alignment is chosen.
                        Set(() => cell.VerticalAlignment, value => cell.VerticalAlignment = value,
                            Word.WdCellVerticalAlignment.wdCellAlignVerticalCenter, changed);
                    }
                    finally { ComRelease.Final(paragraph); }
                }, checkpoint);
                break;
            case TableToolAction.SetFont:
                ForEachCell(table, (cell, range) =>
                {
                    Word.Font font = null;
                    try
                    {
                        font = range.Font;
                        // The same FontName is written to both the Latin and the East Asian font
                        // name, and the size comes from FontSize.
                        Set(() => font.Name, value => font.Name = value, options.FontName, changed);
                        Set(() => font.NameFarEast, value => font.NameFarEast = value, options.FontName, changed);
                        Set(() => font.Size, value => font.Size = value, options.FontSize, changed);
                    }
                    finally { ComRelease.Final(font); }
                }, checkpoint);
                break;
            case TableToolAction.FullGrid:
                SetFullGrid(table, changed);
                break;
            case TableToolAction.LockWidth:
                // Going through Set means changed fires only when the AllowAutoFit flag actually
                // flips.
                Set(() => table.AllowAutoFit, value => table.AllowAutoFit = value, false, changed);
                break;
            case TableToolAction.UnlockWidth:
                Set(() => table.AllowAutoFit, value => table.AllowAutoFit = value, true, changed);
                break;
            case TableToolAction.FitWindow:
                // AutoFitBehavior is called without comparing first, so changed fires on every run
                // of FitWindow or FitContents.
                table.AutoFitBehavior(Word.WdAutoFitBehavior.wdAutoFitWindow);
                changed?.Invoke();
                break;
            case TableToolAction.FitContents:
                table.AutoFitBehavior(Word.WdAutoFitBehavior.wdAutoFitContent);
                changed?.Invoke();
                break;
            case TableToolAction.LockHeight:
            case TableToolAction.UnlockHeight:
                Word.Rows heightRows = null;
                try
                {
                    heightRows = table.Rows;
                    if (options.Action == TableToolAction.LockHeight)
                    {
                        // Centimeters become points at 72 points per inch and 2.54 cm per inch, so
                        // 1 cm gives about 28.35 pt. If the rows already report an exact rule at
                        // that height within 0.01 pt, the break leaves the switch and no change is
                        // reported.
                        var points = options.HeightCentimeters * 72f / 2.54f;
                        if (heightRows.HeightRule == Word.WdRowHeightRule.wdRowHeightExactly
                            && Math.Abs(heightRows.Height - points) <= 0.01f) break;
                        heightRows.SetHeight(points, Word.WdRowHeightRule.wdRowHeightExactly);
                        changed?.Invoke();
                    }
                    else
                    {
                        // Unlocking only switches the rule to automatic; Height itself is not
                        // written.
                        Set(() => heightRows.HeightRule, value => heightRows.HeightRule = value,
                            Word.WdRowHeightRule.wdRowHeightAuto, changed);
                    }
                }
                finally { ComRelease.Final(heightRows); }
                break;
            case TableToolAction.UnifyFormat:
                // UnifyFormat needs a template captured beforehand. Without one it throws rather
                // than skipping the table.
                if (template is null) throw new InvalidOperationException("未读取格式模板。");
                template.Apply(table, options, checkpoint, changed);
                break;
            case TableToolAction.Transpose:
                Transpose(entry, document, checkpoint, changed);
                break;
            default:
                throw new ArgumentException("不支持的表格操作。");
        }
    }

    /// <summary>
    /// Marks only the first row as a heading row (-1 is Word's integer true) so that it repeats on
    /// later pages. An empty Rows collection leaves the table untouched.
    /// </summary>
    internal static void RepeatFirstHeader(Word.Table table, Action changed = null)
    {
        Word.Rows rows = null;
        Word.Row first = null;
        try
        {
            rows = table.Rows;
            if (rows.Count == 0) return;
            first = rows[1];
            Set(() => first.HeadingFormat, value => first.HeadingFormat = value, -1, changed);
        }
        finally
        {
            ComRelease.Final(first);
            ComRelease.Final(rows);
        }
    }

    /// <summary>
    /// Sets both the point-based indents and the character-unit indents to zero, because a
    /// paragraph can carry its indent in either form. Each write goes through Set, so only real
    /// changes are reported.
    /// </summary>
    internal static void ResetIndents(Word.ParagraphFormat paragraph, Action changed = null)
    {
        Set(() => paragraph.LeftIndent, value => paragraph.LeftIndent = value, 0, changed);
        Set(() => paragraph.RightIndent, value => paragraph.RightIndent = value, 0, changed);
        Set(() => paragraph.FirstLineIndent, value => paragraph.FirstLineIndent = value, 0, changed);
        Set(() => paragraph.CharacterUnitLeftIndent, value => paragraph.CharacterUnitLeftIndent = value, 0, changed);
        Set(() => paragraph.CharacterUnitRightIndent, value => paragraph.CharacterUnitRightIndent = value, 0, changed);
        Set(() => paragraph.CharacterUnitFirstLineIndent, value => paragraph.CharacterUnitFirstLineIndent = value, 0, changed);
    }

    /// <summary>
    /// Reads the current value, compares it with EqualityComparer&lt;T&gt;.Default and writes only
    /// when they differ, then calls changed. Floats compare exactly, so 10.0f against 10.000001f
    /// counts as a change. A matching value costs one read and no write, so changed never fires for
    /// a no-op.
    /// </summary>
    private static void Set<T>(Func<T> read, Action<T> write, T value, Action changed)
    {
        if (EqualityComparer<T>.Default.Equals(read(), value)) return;
        write(value);
        changed?.Invoke();
    }

    /// <summary>
    /// Walks the cells of the table range in collection order. It calls checkpoint before each
    /// cell, then calls action with the cell and its full range, cell-end mark included. Cell and
    /// range are released after each call, so action must not keep them.
    /// </summary>
    internal static void ForEachCell(Word.Table table, Action<Word.Cell, Word.Range> action, Action checkpoint)
    {
        Word.Range tableRange = null;
        Word.Cells cells = null;
        try
        {
            tableRange = table.Range;
            cells = tableRange.Cells;
            for (var index = 1; index <= cells.Count; index++)
            {
                checkpoint?.Invoke();
                Word.Cell cell = cells[index];
                Word.Range range = null;
                try
                {
                    range = cell.Range;
                    action(cell, range);
                }
                finally
                {
                    ComRelease.Final(range);
                    ComRelease.Final(cell);
                }
            }
        }
        finally
        {
            ComRelease.Final(cells);
            ComRelease.Final(tableRange);
        }
    }

    /// <summary>
    /// Walks the paragraphs from last to first so that deleting one does not shift the index of
    /// those still to visit.
    /// </summary>
    private static void RemoveEmptyParagraphs(Word.Range cellRange, Action checkpoint, Action changed)
    {
        var paragraphs = cellRange.Paragraphs;
        try
        {
            for (var index = paragraphs.Count - 1; index >= 1; index--)
            {
                checkpoint?.Invoke();
                Word.Paragraph paragraph = paragraphs[index];
                Word.Range range = null;
                try
                {
                    range = paragraph.Range;
                    // Cell-end marks are stripped before the blank test, so a paragraph holding
                    // only spaces, a paragraph mark or the end mark counts as empty.
                    var empty = string.IsNullOrWhiteSpace((range.Text ?? "").Replace("\a", ""));
                    // 文本为空并不等于保险可删——这段落底下可能挂着图片、域、书签、
                    // 批注或内容控件，一删就连同对象一起没了。
                    if (!empty || HasPictures(range)
                        || CountCollection(range.Fields) > 0
                        || CountCollection(range.Bookmarks) > 0
                        || CountCollection(range.Comments) > 0
                        || CountCollection(range.ContentControls) > 0)
                        continue;
                    // The paragraph that reaches the cell's end mark, which is the cell's last
                    // paragraph, is never deleted, so a cell always keeps at least one paragraph.
                    if (range.End > cellRange.End - 1) continue;
                    range.Delete();
                    changed?.Invoke();
                }
                finally
                {
                    ComRelease.Final(range);
                    ComRelease.Final(paragraph);
                }
            }
        }
        finally { ComRelease.Final(paragraphs); }
    }

    /// <summary>
    /// The six table edges read and written by TableFormatTemplate and SetFullGrid: the four outer
    /// sides plus the inside horizontal and vertical lines between cells.
    /// </summary>
    private static readonly Word.WdBorderType[] Edges =
    {
        Word.WdBorderType.wdBorderTop,
        Word.WdBorderType.wdBorderBottom,
        Word.WdBorderType.wdBorderLeft,
        Word.WdBorderType.wdBorderRight,
        Word.WdBorderType.wdBorderHorizontal,
        Word.WdBorderType.wdBorderVertical
    };

    /// <summary>
    /// Snapshot of one table's look. Capture takes it, Apply copies it onto other tables, and
    /// ApplyGeometry copies the width and row placement onto a transposed copy. It holds plain
    /// values rather than COM objects, so it can outlive the table it was read from.
    /// </summary>
    internal sealed class TableFormatTemplate
    {
        /// <summary>
        /// The line style, width and color of one edge, as read from the template table's Borders.
        /// </summary>
        private sealed class BorderValue
        {
            internal Word.WdBorderType Edge;
            internal Word.WdLineStyle Style;
            internal Word.WdLineWidth Width;
            internal Word.WdColor Color;
        }

        private readonly List<BorderValue> borders = new List<BorderValue>();
        private string name, farEast;
        /// <summary>
        /// Font, indent and spacing values come from the first character of the template's first
        /// cell. preferredWidth is the exception and is read from the table.
        /// </summary>
        private float size, left, right, first, charLeft, charRight, charFirst, before, after, line, preferredWidth;
        /// <summary>
        /// Bold and italic are kept as Word's integer flags, so a value equal to Undefined can be
        /// recognised and skipped when applying.
        /// </summary>
        private int bold, italic;
        private Word.WdColor fontColor, background, foreground;
        private Word.WdTextureIndex texture;
        private Word.WdParagraphAlignment alignment;
        private Word.WdCellVerticalAlignment vertical;
        private Word.WdLineSpacing spacing;
        private Word.WdPreferredWidthType widthType;
        private Word.WdRowAlignment tableAlignment;
        private float tableIndent;

        /// <summary>
        /// Reads the six table-wide borders, then the font, paragraph, shading and vertical
        /// alignment of the first cell, then the table's preferred width and its row alignment and
        /// indent. All COM objects are released in finally, and the returned template holds only
        /// copied values.
        /// </summary>
        internal static TableFormatTemplate Capture(Word.Table table)
        {
            var result = new TableFormatTemplate();
            Word.Borders tableBorders = null;
            Word.Range tableRange = null;
            Word.Cells cells = null;
            Word.Cell cell = null;
            Word.Range range = null;
            Word.Font font = null;
            Word.ParagraphFormat paragraph = null;
            Word.Shading shading = null;
            Word.Rows rows = null;
            try
            {
                tableBorders = table.Borders;
                foreach (var edge in Edges)
                {
                    Word.Border border = tableBorders[edge];
                    try { result.borders.Add(new BorderValue { Edge = edge, Style = border.LineStyle, Width = border.LineWidth, Color = border.Color }); }
                    finally { ComRelease.Final(border); }
                }

                tableRange = table.Range;
                cells = tableRange.Cells;
                // The first cell serves as the pattern that Apply later writes into every cell of
                // a target table.
                cell = cells[1];
                range = cell.Range;
                // 只读取首个单元格开头的文字，不含单元格结束符。
                range.End = Math.Min(range.End - 1, range.Start + 1);
                // For a cell starting at 200 and holding "ab", End drops to 201, so only "a" is
                // read. An empty cell gives an empty range at its start.
                font = range.Font;
                paragraph = range.ParagraphFormat;
                shading = cell.Shading;
                result.name = font.Name;
                result.farEast = font.NameFarEast;
                result.size = font.Size;
                result.bold = font.Bold;
                result.italic = font.Italic;
                result.fontColor = font.Color;
                result.background = shading.BackgroundPatternColor;
                result.foreground = shading.ForegroundPatternColor;
                result.texture = shading.Texture;
                result.alignment = paragraph.Alignment;
                result.vertical = cell.VerticalAlignment;
                result.left = paragraph.LeftIndent;
                result.right = paragraph.RightIndent;
                result.first = paragraph.FirstLineIndent;
                result.charLeft = paragraph.CharacterUnitLeftIndent;
                result.charRight = paragraph.CharacterUnitRightIndent;
                result.charFirst = paragraph.CharacterUnitFirstLineIndent;
                result.before = paragraph.SpaceBefore;
                result.after = paragraph.SpaceAfter;
                result.line = paragraph.LineSpacing;
                result.spacing = paragraph.LineSpacingRule;
                // Table width and row layout are kept for ApplyGeometry, which Apply itself does
                // not call.
                result.widthType = table.PreferredWidthType;
                result.preferredWidth = table.PreferredWidth;
                rows = table.Rows;
                result.tableAlignment = rows.Alignment;
                result.tableIndent = rows.LeftIndent;
                return result;
            }
            finally
            {
                ComRelease.Final(rows);
                ComRelease.Final(shading);
                ComRelease.Final(paragraph);
                ComRelease.Final(font);
                ComRelease.Final(range);
                ComRelease.Final(cell);
                ComRelease.Final(cells);
                ComRelease.Final(tableRange);
                ComRelease.Final(tableBorders);
            }
        }

        /// <summary>
        /// Width is written only when both its type and its value look valid. The type must not
        /// equal Undefined and the width must be above 0 and below Undefined, so a width of 0
        /// leaves the table's width alone. Row alignment and left indent are always written, with
        /// wdAdjustNone so that only the indent is set.
        /// </summary>
        internal void ApplyGeometry(Word.Table table)
        {
            if (widthType != (Word.WdPreferredWidthType)Undefined && preferredWidth > 0
                && preferredWidth < Undefined)
            {
                table.PreferredWidthType = widthType;
                table.PreferredWidth = preferredWidth;
            }
            Word.Rows rows = null;
            try
            {
                rows = table.Rows;
                rows.Alignment = tableAlignment;
                rows.SetLeftIndent(tableIndent, Word.WdRulerStyle.wdAdjustNone);
            }
            finally { ComRelease.Final(rows); }
        }

        /// <summary>
        /// Copies only the groups that options turns on: table borders once, then per-cell shading,
        /// font, alignment and paragraph settings through ForEachCell, so checkpoint runs before
        /// each cell. Font values are guarded, so blank names, sizes outside 1..200 and flags equal
        /// to Undefined are skipped. Alignment and paragraph values have no such guard.
        /// </summary>
        internal void Apply(Word.Table table, TableToolOptions options, Action checkpoint, Action changed)
        {
            if (options.CopyBordersAndShading)
            {
                Word.Borders borders = null;
                try
                {
                    borders = table.Borders;
                    foreach (var item in this.borders)
                    {
                        // An edge whose style was read as Undefined is left untouched. For a style
                        // of None only the style is written, because the width and color of an
                        // absent line are not copied.
                        if (item.Style == (Word.WdLineStyle)Undefined) continue;
                        Word.Border border = null;
                        try
                        {
                            border = borders[item.Edge];
                            Set(() => border.LineStyle, value => border.LineStyle = value, item.Style, changed);
                            if (item.Style == Word.WdLineStyle.wdLineStyleNone) continue;
                            if (item.Width != (Word.WdLineWidth)Undefined)
                                Set(() => border.LineWidth, value => border.LineWidth = value, item.Width, changed);
                            if (item.Color != (Word.WdColor)Undefined)
                                Set(() => border.Color, value => border.Color = value, item.Color, changed);
                        }
                        finally { ComRelease.Final(border); }
                    }
                }
                finally { ComRelease.Final(borders); }
            }
            ForEachCell(table, (cell, range) =>
            {
                // Shading is set on each cell from the first cell's captured values, not from the
                // table-wide borders handled above.
                if (options.CopyBordersAndShading)
                {
                    Word.Shading shading = null;
                    try
                    {
                        shading = cell.Shading;
                        Set(() => shading.BackgroundPatternColor, value => shading.BackgroundPatternColor = value, background, changed);
                        Set(() => shading.ForegroundPatternColor, value => shading.ForegroundPatternColor = value, foreground, changed);
                        Set(() => shading.Texture, value => shading.Texture = value, texture, changed);
                    }
                    finally { ComRelease.Final(shading); }
                }
                if (options.CopyFont)
                {
                    Word.Font font = null;
                    try
                    {
                        font = range.Font;
                        if (!string.IsNullOrWhiteSpace(name)) Set(() => font.Name, value => font.Name = value, name, changed);
                        if (!string.IsNullOrWhiteSpace(farEast)) Set(() => font.NameFarEast, value => font.NameFarEast = value, farEast, changed);
                        if (size >= 1 && size <= 200) Set(() => font.Size, value => font.Size = value, size, changed);
                        if (bold != Undefined) Set(() => font.Bold, value => font.Bold = value, bold, changed);
                        if (italic != Undefined) Set(() => font.Italic, value => font.Italic = value, italic, changed);
                        if (fontColor != (Word.WdColor)Undefined) Set(() => font.Color, value => font.Color = value, fontColor, changed);
                    }
                    finally { ComRelease.Final(font); }
                }
                Word.ParagraphFormat paragraph = null;
                try
                {
                    paragraph = range.ParagraphFormat;
                    if (options.CopyAlignment)
                    {
                        Set(() => paragraph.Alignment, value => paragraph.Alignment = value, alignment, changed);
                        Set(() => cell.VerticalAlignment, value => cell.VerticalAlignment = value, vertical, changed);
                    }
                    if (options.CopyParagraph)
                    {
                        // Both point and character-unit indents are copied, the same pairs that
                        // ResetIndents clears.
                        Set(() => paragraph.LeftIndent, value => paragraph.LeftIndent = value, left, changed);
                        Set(() => paragraph.RightIndent, value => paragraph.RightIndent = value, right, changed);
                        Set(() => paragraph.FirstLineIndent, value => paragraph.FirstLineIndent = value, first, changed);
                        Set(() => paragraph.CharacterUnitLeftIndent, value => paragraph.CharacterUnitLeftIndent = value, charLeft, changed);
                        Set(() => paragraph.CharacterUnitRightIndent, value => paragraph.CharacterUnitRightIndent = value, charRight, changed);
                        Set(() => paragraph.CharacterUnitFirstLineIndent, value => paragraph.CharacterUnitFirstLineIndent = value, charFirst, changed);
                        Set(() => paragraph.SpaceBefore, value => paragraph.SpaceBefore = value, before, changed);
                        Set(() => paragraph.SpaceAfter, value => paragraph.SpaceAfter = value, after, changed);
                        Set(() => paragraph.LineSpacingRule, value => paragraph.LineSpacingRule = value, spacing, changed);
                        Set(() => paragraph.LineSpacing, value => paragraph.LineSpacing = value, line, changed);
                    }
                }
                finally { ComRelease.Final(paragraph); }
            }, checkpoint);
        }
    }

    /// <summary>
    /// Draws each of the six edges as a single half-point line in automatic color. Edges that are
    /// already set that way are not rewritten and do not fire changed.
    /// </summary>
    internal static void SetFullGrid(Word.Table table, Action changed = null)
    {
        Word.Borders borders = null;
        try
        {
            borders = table.Borders;
            foreach (var edge in Edges)
            {
                Word.Border border = borders[edge];
                try
                {
                    Set(() => border.LineStyle, value => border.LineStyle = value, Word.WdLineStyle.wdLineStyleSingle, changed);
                    Set(() => border.LineWidth, value => border.LineWidth = value, Word.WdLineWidth.wdLineWidth050pt, changed);
                    Set(() => border.Color, value => border.Color = value, Word.WdColor.wdColorAutomatic, changed);
                }
                finally { ComRelease.Final(border); }
            }
        }
        finally { ComRelease.Final(borders); }
    }

    /// <summary>
    /// Rebuilds the table with rows and columns swapped. A new table is inserted just after the
    /// source, and each cell's content, vertical alignment, shading and borders are copied to the
    /// mirrored cell. The source's width and row placement are then applied, and the source and the
    /// separator paragraph are deleted. Cell(row, column) is read for every position, so the method
    /// relies on the full rectangular grid that CheckRectangular tests for. On success entry.Table
    /// points at the new table.
    /// </summary>
    private static void Transpose(TableToolEntry entry, Word.Document document, Action checkpoint, Action changed)
    {
        var source = entry.Table;
        Word.Table target = null;
        Word.Range tableRange = null;
        Word.Range markerRange = null;
        Word.Range separatorRange = null;
        Word.Tables tables = null;
        Word.Rows sourceRows = null;
        Word.Columns sourceColumns = null;
        var replaced = false;
        try
        {
            sourceRows = source.Rows;
            sourceColumns = source.Columns;
            var rowCount = sourceRows.Count;
            var columnCount = sourceColumns.Count;
            // Only the geometry part of this capture is used. Cell formatting is copied cell by
            // cell below instead.
            var format = TableFormatTemplate.Capture(source);
            tableRange = source.Range;
            var insertionPoint = tableRange.End;
            // 先在原表后插入一个段落标记，再在其后新建行列互换的表格，逐格
            // 复制内容和格式，最后删除原表和这个分隔段落。
            markerRange = document.Range(insertionPoint, insertionPoint);
            // The inserted paragraph mark keeps a paragraph between the source and the new table
            // while both exist. It sits at insertionPoint, so separatorRange spans exactly that
            // one character.
            markerRange.InsertBefore("\r");
            if (changed != null) changed();
            separatorRange = document.Range(insertionPoint, insertionPoint + 1);
            ComRelease.Final(markerRange);
            // The new table goes at a collapsed range just after the separator. columnCount and
            // rowCount are passed in swapped order, so a source with 2 rows and 3 columns gives a
            // target with 3 rows and 2 columns.
            markerRange = document.Range(insertionPoint + 1, insertionPoint + 1);
            tables = document.Tables;
            target = tables.Add(markerRange, columnCount, rowCount);
            for (var row = 1; row <= rowCount; row++)
            {
                for (var column = 1; column <= columnCount; column++)
                {
                    if (checkpoint != null) checkpoint();
                    Word.Cell sourceCell = null;
                    Word.Cell targetCell = null;
                    Word.Range sourceText = null;
                    Word.Range targetText = null;
                    Word.Shading sourceShading = null;
                    Word.Shading targetShading = null;
                    try
                    {
                        // Source cell (row, column) maps to target cell (column, row), so source
                        // (1, 3) lands in target (3, 1).
                        sourceCell = source.Cell(row, column);
                        targetCell = target.Cell(column, row);
                        sourceText = sourceCell.Range;
                        targetText = targetCell.Range;
                        // 复制时不含单元格结束符。
                        sourceText.End -= 1;
                        targetText.End -= 1;
                        // FormattedText brings the text together with its character formatting
                        // into the target cell, replacing what the new empty cell held.
                        targetText.FormattedText = sourceText;
                        targetCell.VerticalAlignment = sourceCell.VerticalAlignment;
                        sourceShading = sourceCell.Shading;
                        targetShading = targetCell.Shading;
                        targetShading.BackgroundPatternColor = sourceShading.BackgroundPatternColor;
                        targetShading.ForegroundPatternColor = sourceShading.ForegroundPatternColor;
                        targetShading.Texture = sourceShading.Texture;
                        // Borders are rotated along with the grid rather than copied side for
                        // side.
                        CopyTransposedCellBorders(sourceCell, targetCell);
                    }
                    finally
                    {
                        ComRelease.Final(targetShading);
                        ComRelease.Final(sourceShading);
                        ComRelease.Final(targetText);
                        ComRelease.Final(sourceText);
                        ComRelease.Final(targetCell);
                        ComRelease.Final(sourceCell);
                    }
                }
            }
            // 原表的宽度、对齐和缩进在置换前已读取，这里套用到新表。
            format.ApplyGeometry(target);
            // The source is deleted only after every cell is copied and the geometry is set. A
            // failure before this point leaves the original table in place next to the partial
            // copy.
            source.Delete();
            object unit = System.Type.Missing;
            object count = System.Type.Missing;
            // Missing unit and count make Delete remove exactly the separator range, which is the
            // paragraph mark inserted earlier.
            separatorRange.Delete(ref unit, ref count);
            // The entry takes the new table and target is cleared, so the finally block does not
            // release the object the entry now holds. The old source reference is released
            // instead.
            entry.Table = target;
            target = null;
            ComRelease.Final(source);
            replaced = true;
        }
        finally
        {
            ComRelease.Final(target);
            ComRelease.Final(sourceColumns);
            ComRelease.Final(sourceRows);
            ComRelease.Final(tables);
            ComRelease.Final(separatorRange);
            ComRelease.Final(markerRange);
            ComRelease.Final(tableRange);
            if (!replaced && entry.Table is null)
                throw new InvalidOperationException("行列置换未完成，请撤销本次操作。");
        }
    }

    /// <summary>
    /// Maps each source side to the side it becomes once rows and columns swap: top goes to left,
    /// bottom to right, left to top and right to bottom. The two arrays are paired by index, so
    /// their orders must stay in step.
    /// </summary>
    private static void CopyTransposedCellBorders(Word.Cell source, Word.Cell target)
    {
        Word.Borders sourceBorders = source.Borders;
        Word.Borders targetBorders = null;
        var sourceEdges = new[]
        {
            Word.WdBorderType.wdBorderTop,
            Word.WdBorderType.wdBorderBottom,
            Word.WdBorderType.wdBorderLeft,
            Word.WdBorderType.wdBorderRight
        };
        var targetEdges = new[]
        {
            Word.WdBorderType.wdBorderLeft,
            Word.WdBorderType.wdBorderRight,
            Word.WdBorderType.wdBorderTop,
            Word.WdBorderType.wdBorderBottom
        };
        try
        {
            targetBorders = target.Borders;
            for (var index = 0; index < sourceEdges.Length; index++)
            {
                Word.Border sourceBorder = sourceBorders[sourceEdges[index]];
                Word.Border targetBorder = null;
                try
                {
                    targetBorder = targetBorders[targetEdges[index]];
                    // The style is always written, even None, so a side with no line in the source
                    // ends up with no line in the target.
                    targetBorder.LineStyle = sourceBorder.LineStyle;
                    // 没有边框线时不复制线宽和颜色。
                    if (sourceBorder.LineStyle == Word.WdLineStyle.wdLineStyleNone) continue;
                    targetBorder.LineWidth = sourceBorder.LineWidth;
                    targetBorder.Color = sourceBorder.Color;
                }
                finally
                {
                    ComRelease.Final(targetBorder);
                    ComRelease.Final(sourceBorder);
                }
            }
        }
        finally
        {
            // The border collections are released last, after every Border object taken from them
            // has been released inside the loop.
            ComRelease.Final(targetBorders);
            ComRelease.Final(sourceBorders);
        }
    }
}
