using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DocumentFormat.OpenXml.Packaging;
using PrideDor.WordAddIn.Tests.Harness;
using Xunit;
using W = DocumentFormat.OpenXml.Wordprocessing;
using Word = Microsoft.Office.Interop.Word;

namespace PrideDor.WordAddIn.Tests.Jobs;

/// <summary>
/// Table commands driven through the ribbon callbacks; results are read back from the document, the
/// status bar and the queued messages.
/// </summary>
public class TableToolTests
{
    /// <summary>"前文", a 3×3 table A…I, "中间", a 2×3 table a…f, "后文".</summary>
    private static Word.Document TwoTables(AddInSession session)
    {
        var document = session.NewDocument("前文", "中间", "后文");
        AddTable(document, "中间", "A|B|C", "D|E|F", "G|H|I");
        AddTable(document, "后文", "a|b|c", "d|e|f");
        return document;
    }

    /// <summary>Inserts a table before the paragraph starting with <paramref name="before"/>; rows are "x|y|z".</summary>
    private static Word.Table AddTable(Word.Document document, string before, params string[] rows)
    {
        // The table goes in at the first occurrence of the text, so that text must occur only
        // once. The first row sets the column count, so a longer row would fail at Cell.
        int at = document.Content.Text.IndexOf(before, StringComparison.Ordinal);
        var cells = rows.Select(row => row.Split('|')).ToArray();
        var table = document.Tables.Add(document.Range(at, at), cells.Length, cells[0].Length);
        for (int r = 0; r < cells.Length; r++)
        {
            for (int c = 0; c < cells[r].Length; c++) { table.Cell(r + 1, c + 1).Range.Text = cells[r][c]; }
        }
        return table;
    }

    private static string[][] Texts(Word.Table table)
    {
        // A cell's text ends in "\r\a", which the last two characters drop: "A\r\a" gives "A".
        return table.Rows.Cast<Word.Row>().Select(row => row.Range.Cells.Cast<Word.Cell>()
            .Select(cell => cell.Range.Text.Substring(0, cell.Range.Text.Length - 2)).ToArray()).ToArray();
    }

    private static IEnumerable<Word.Range> CellRanges(Word.Table table)
    {
        return table.Range.Cells.Cast<Word.Cell>().Select(cell => cell.Range);
    }

    private static void Caret(Word.Document document, int position) { document.Range(position, position).Select(); }

    /// <summary>
    /// Needs a table of at least 2 rows and 2 columns.
    /// </summary>
    private static void CaretIn(Word.Table table) { Caret(table.Range.Document, table.Cell(2, 2).Range.Start); }

    [Fact]
    public void SelectAllTablesSelectsFromTheFirstTableToTheLast()
    {
        using var session = new AddInSession();
        var document = TwoTables(session);
        Caret(document, 0);
        // "中间" already has an everyone-editable range of the user's own.
        var middle = document.Paragraphs.Cast<Word.Paragraph>().Single(p => p.Range.Text == "中间\r").Range;
        middle.Editors.Add(Word.WdEditorType.wdEditorEveryone);

        session.Click("OnSelectAllTables");

        var selection = session.Word.Selection;
        Assert.Equal(document.Tables[1].Range.Start, selection.Start);
        Assert.Equal(document.Tables[2].Range.End, selection.End);
        Assert.StartsWith("已选中当前文档的 2 张正文表格", session.Word.StatusBar);
        Assert.Empty(session.Dialogs.Messages);
        // Only the temporary ranges on the tables are removed.
        Assert.Equal(1, middle.Editors.Count);
        Assert.Equal(0, document.Tables[1].Range.Editors.Count);
    }

    [Theory]
    [InlineData("OnSelectCurrentCell")]
    [InlineData("OnSelectCurrentRow")]
    [InlineData("OnSelectCurrentColumn")]
    public void SelectCurrentPartSelectsAroundTheCaret(string callback)
    {
        using var session = new AddInSession();
        var document = TwoTables(session);
        var table = document.Tables[1];
        Caret(document, table.Cell(2, 2).Range.Start + 1);

        session.Click(callback);

        var expected = callback == "OnSelectCurrentCell" ? table.Cell(2, 2).Range
            : callback == "OnSelectCurrentRow" ? table.Rows[2].Range
            : document.Range(table.Cell(1, 2).Range.Start, table.Cell(3, 2).Range.End);
        Assert.Equal((expected.Start, expected.End), (session.Word.Selection.Start, session.Word.Selection.End));
        Assert.Empty(session.Dialogs.Messages);
    }

    [Fact]
    public void SelectCurrentCellOutsideATableSaysSo()
    {
        using var session = new AddInSession();
        Caret(TwoTables(session), 0);

        session.Click("OnSelectCurrentCell");

        Assert.Contains("不在表格内", Assert.Single(session.Dialogs.Messages));
    }

    /// <summary>
    /// The per-table tools that each set table, row or cell properties through ExecuteTableTool:
    /// a setup that makes the opposite state, the callback, and the state read back.
    /// </summary>
    public static IEnumerable<object[]> PropertyTools() { return Tools.Keys.Select(callback => new object[] { callback }); }

    /// <summary>
    /// Each setup makes the opposite of what the tool should produce, so Check fails before the
    /// click; the test for table 2 relies on that.
    /// </summary>
    private static readonly Dictionary<string, (Action<Word.Table> Setup, Action<Word.Table> Check)> Tools =
        new Dictionary<string, (Action<Word.Table>, Action<Word.Table>)>
    {
        // No setup: new rows are not heading rows. Only row 1 becomes one, shown as -1.
        ["OnTableRepeatHeader"] = (t => { }, t =>
        {
            Assert.Equal(-1, t.Rows[1].HeadingFormat);
            Assert.Equal(0, t.Rows[2].HeadingFormat);
        }),
        ["OnTablePreventRowSplit"] = (t => t.Rows.AllowBreakAcrossPages = -1, t => Assert.Equal(0, t.Rows.AllowBreakAcrossPages)),
        ["OnTableAllowRowSplit"] = (t => t.Rows.AllowBreakAcrossPages = 0, t => Assert.Equal(-1, t.Rows.AllowBreakAcrossPages)),
        ["OnTableCenter"] = (Indent, t => Aligned(t, Word.WdParagraphAlignment.wdAlignParagraphCenter)),
        ["OnTableAlignLeft"] = (t => { Indent(t); t.Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphRight; },
            t => Aligned(t, Word.WdParagraphAlignment.wdAlignParagraphLeft)),
        ["OnTableLockWidth"] = (t => t.AllowAutoFit = true, t => Assert.False(t.AllowAutoFit)),
        ["OnTableUnlockWidth"] = (t => t.AllowAutoFit = false, t => Assert.True(t.AllowAutoFit)),
        ["OnTableUnlockHeight"] = (t => t.Rows.SetHeight(40f, Word.WdRowHeightRule.wdRowHeightExactly),
            t => Assert.Equal(Word.WdRowHeightRule.wdRowHeightAuto, t.Rows.HeightRule)),
        ["OnTableFitContents"] = (t => t.AllowAutoFit = false, t =>
        {
            Assert.True(t.AllowAutoFit);
            Assert.Equal(Word.WdPreferredWidthType.wdPreferredWidthAuto, t.PreferredWidthType);
            // Fitting the short contents leaves a column under 100 pt. Fitting the window at 100%
            // gives one wider than that.
            Assert.True(t.Columns[1].Width < 100f, t.Columns[1].Width.ToString());
        }),
        ["OnTableFitWindow"] = (t => t.AutoFitBehavior(Word.WdAutoFitBehavior.wdAutoFitContent), t =>
        {
            Assert.Equal(Word.WdPreferredWidthType.wdPreferredWidthPercent, t.PreferredWidthType);
            Assert.Equal(100f, t.PreferredWidth);
            Assert.True(t.Columns[1].Width > 100f, t.Columns[1].Width.ToString());
        }),
    };

    private static void Indent(Word.Table table)
    {
        // Nonzero indents, so a check for 0 shows the tool cleared them.
        table.Range.ParagraphFormat.LeftIndent = 12f;
        table.Range.ParagraphFormat.FirstLineIndent = 21f;
    }

    private static void Aligned(Word.Table table, Word.WdParagraphAlignment alignment)
    {
        foreach (Word.Cell cell in table.Range.Cells)
        {
            Assert.Equal(alignment, cell.Range.ParagraphFormat.Alignment);
            Assert.Equal(0f, cell.Range.ParagraphFormat.LeftIndent);
            Assert.Equal(0f, cell.Range.ParagraphFormat.FirstLineIndent);
            Assert.Equal(Word.WdCellVerticalAlignment.wdCellAlignVerticalCenter, cell.VerticalAlignment);
        }
    }

    [Theory]
    [MemberData(nameof(PropertyTools))]
    public void PropertyToolSetsTheTableAtTheCaretOnly(string callback)
    {
        using var session = new AddInSession();
        var document = TwoTables(session);
        var tool = Tools[callback];
        tool.Setup(document.Tables[1]);
        // Both tables get the opposite state, so any change to table 2 would show the tool reached
        // beyond the caret's table.
        tool.Setup(document.Tables[2]);
        CaretIn(document.Tables[1]);

        session.Click(callback);

        tool.Check(document.Tables[1]);
        // The second table keeps the opposite state its setup gave it.
        Assert.ThrowsAny<Xunit.Sdk.XunitException>(() => tool.Check(document.Tables[2]));
        Assert.Contains("完成：处理 1 张。 可按一次 Ctrl+Z 撤销。", session.Word.StatusBar);
        Assert.Empty(session.Dialogs.Messages);
    }

    [Fact]
    public void RemoveEmptyKeepsEachCellsLastParagraphAndUndoesInOneStep()
    {
        using var session = new AddInSession();
        var document = TwoTables(session);
        var table = document.Tables[1];
        // "A\r\rA2" has an empty middle paragraph, "B\r" an empty last one and "\rE" an empty
        // first one. Only the last-paragraph case survives the removal.
        table.Cell(1, 1).Range.Text = "A\r\rA2";
        table.Cell(1, 2).Range.Text = "B\r";
        table.Cell(2, 2).Range.Text = "\rE";
        CaretIn(table);

        session.Click("OnTableRemoveEmpty");

        Assert.Equal(new[] { "A\rA2", "B\r", "C" }, Texts(table)[0]);
        Assert.Equal("E", Texts(table)[1][1]);
        Assert.Contains("清除表格空行完成：处理 1 张。", session.Word.StatusBar);

        document.Undo(1);
        Assert.Equal(new[] { "A\r\rA2", "B\r", "C" }, Texts(document.Tables[1])[0]);
        Assert.Equal("\rE", Texts(document.Tables[1])[1][1]);
    }

    [Fact]
    public void ToolWithTheCaretOutsideAnyTableSaysThereIsNoTable()
    {
        using var session = new AddInSession();
        var document = TwoTables(session);
        Caret(document, 0);

        session.Click("OnTableCenter");

        Assert.Contains("没有表格", Assert.Single(session.Dialogs.Messages));
        Assert.DoesNotContain(CellRanges(document.Tables[1]), range => range.ParagraphFormat.Alignment == Word.WdParagraphAlignment.wdAlignParagraphCenter);
    }

    /// <summary>Cells of 1, 2 and 3 lines and a picture cell, all right-aligned before.</summary>
    [Theory]
    [InlineData("OnTableSmartAlign1", 1)]
    [InlineData("OnTableSmartAlign2", 2)]
    [InlineData("OnTableSmartAlign3", 3)]
    public void SmartAlignCentresCellsOfAtMostThatManyLines(string callback, int lines)
    {
        using var session = new AddInSession();
        var document = session.NewDocument("前文", "后文");
        // One row of four cells: 1, 2 and 3 lines, and an empty fourth cell that gets the picture.
        var table = AddTable(document, "后文", "一|二\r二|三\r三\r三|");
        string picture = Path.Combine(session.Folder, "p.png");
        using (var bitmap = new Bitmap(8, 8)) { bitmap.Save(picture); }
        int cell4 = table.Cell(1, 4).Range.Start;
        document.InlineShapes.AddPicture(picture, false, true, document.Range(cell4, cell4));
        table.Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphRight;
        Caret(document, table.Cell(1, 1).Range.Start);

        session.Click(callback);

        var cells = table.Range.Cells.Cast<Word.Cell>().ToList();
        for (int k = 1; k <= 3; k++)
        {
            // With lines = 2, cells 1 and 2 are centred, and cell 3, with more lines, becomes
            // left-aligned. The picture cell keeps right and top.
            Assert.Equal(k <= lines ? Word.WdParagraphAlignment.wdAlignParagraphCenter : Word.WdParagraphAlignment.wdAlignParagraphLeft,
                cells[k - 1].Range.ParagraphFormat.Alignment);
            Assert.Equal(Word.WdCellVerticalAlignment.wdCellAlignVerticalCenter, cells[k - 1].VerticalAlignment);
        }
        Assert.Equal(Word.WdParagraphAlignment.wdAlignParagraphRight, cells[3].Range.ParagraphFormat.Alignment);
        Assert.Equal(Word.WdCellVerticalAlignment.wdCellAlignVerticalTop, cells[3].VerticalAlignment);
    }

    /// <summary>
    /// A 2×3 table and, after it, one whose first row joins two cells (gridSpan written into the
    /// saved .docx, since the stand-in has no cell merge); both selected with 全选表格.
    /// </summary>
    [Fact]
    public void TransposeTurnsRectangularTablesAfterConfirmingAndBackingUp()
    {
        using var session = new AddInSession();
        var made = session.NewDocument("前文", "中间", "后文");
        AddTable(made, "中间", "A|B|C", "D|E|F");
        AddTable(made, "后文", "a|b|c", "d|e|f");
        string path = session.Save(made, "t.docx");
        made.Close();
        // Row 1 of the second table becomes one cell spanning 2 grid columns plus a third cell,
        // while row 2 keeps 3 cells.
        JoinFirstTwoCellsOfLastTable(path);
        var document = session.Word.Documents.Open(path);
        session.Click("OnSelectAllTables");
        // Queued after the select-all click, which shows no dialog, so this OK answers the
        // transpose confirmation.
        session.Dialogs.AnswerMessage(DialogResult.OK);

        session.Click("OnTableTranspose");

        Assert.StartsWith("将对当前选区中的 2 张表格执行行列置换", session.Dialogs.Messages[0]);
        Assert.Equal(new[] { new[] { "A", "D" }, new[] { "B", "E" }, new[] { "C", "F" } }, Texts(document.Tables[1]));
        // The table with the joined cells is skipped and keeps its shape.
        Assert.Equal(new[] { new[] { "a", "c" }, new[] { "d", "e", "f" } }, Texts(document.Tables[2]));
        // The body paragraphs are as before: the separator the transpose inserts is gone again.
        Assert.Equal(new[] { "前文", "中间", "后文" }, AddInSession.Paragraphs(document).Where(p => p.Length == 2).ToArray());
        Assert.Contains("表格 2：含合并或拆分单元格", session.Dialogs.Messages[1]);
        Assert.Contains("行列置换完成：处理 1 张，跳过 1 张。", session.Word.StatusBar);
        // The edited file plus one backup, searched in subfolders too.
        Assert.Equal(2, Directory.GetFiles(session.Folder, "*.docx", SearchOption.AllDirectories).Length);
    }

    private static void JoinFirstTwoCellsOfLastTable(string path)
    {
        using var package = WordprocessingDocument.Open(path, true);
        var row = package.MainDocumentPart.Document.Body.Elements<W.Table>().Last().Elements<W.TableRow>().First();
        var cells = row.Elements<W.TableCell>().ToList();
        // Created with PrependChild because tcPr must be the first child of a cell.
        var properties = cells[0].GetFirstChild<W.TableCellProperties>() ?? cells[0].PrependChild(new W.TableCellProperties());
        properties.Append(new W.GridSpan { Val = 2 });
        cells[1].Remove();
    }

    /// <summary>
    /// WdColor is ordered blue-green-red, so 0x00FFFF is full red and green: yellow.
    /// </summary>
    private const Word.WdColor Yellow = (Word.WdColor)0x00FFFF;

    [Fact]
    public void UnifyFormatCopiesTheFirstTablesFormatToTheOthers()
    {
        using var session = new AddInSession();
        var document = TwoTables(session);
        var template = document.Tables[1];
        template.Borders[Word.WdBorderType.wdBorderTop].LineWidth = Word.WdLineWidth.wdLineWidth150pt;
        var first = template.Cell(1, 1);
        first.Shading.BackgroundPatternColor = Yellow;
        first.VerticalAlignment = Word.WdCellVerticalAlignment.wdCellAlignVerticalBottom;
        first.Range.Font.Name = "黑体";
        first.Range.Font.Size = 14f;
        first.Range.Font.Bold = -1;
        first.Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
        first.Range.ParagraphFormat.LeftIndent = 10f;
        CaretIn(template);
        session.Click("OnTableUnifyFormat");
        // With the caret in one table there is only one, so the tool refuses before anything
        // changes.
        Assert.Contains("至少需要两张表格", Assert.Single(session.Dialogs.Messages));

        session.Click("OnSelectAllTables");
        session.Click("OnTableUnifyFormat");

        var target = document.Tables[2];
        Assert.Equal(Word.WdLineWidth.wdLineWidth150pt, target.Borders[Word.WdBorderType.wdBorderTop].LineWidth);
        foreach (Word.Cell cell in target.Range.Cells)
        {
            Assert.Equal(Yellow, cell.Shading.BackgroundPatternColor);
            Assert.Equal(Word.WdCellVerticalAlignment.wdCellAlignVerticalBottom, cell.VerticalAlignment);
            Assert.Equal(("黑体", 14f, -1), (cell.Range.Font.Name, cell.Range.Font.Size, cell.Range.Font.Bold));
            Assert.Equal(Word.WdParagraphAlignment.wdAlignParagraphCenter, cell.Range.ParagraphFormat.Alignment);
            // The template's left indent of 10 is not expected on the target.
            Assert.Equal(0f, cell.Range.ParagraphFormat.LeftIndent);
        }
        Assert.Contains("表格格式统一完成：处理 2 张。", session.Word.StatusBar);
        // The only message is the earlier refusal.
        Assert.Single(session.Dialogs.Messages);
    }

    [Fact]
    public void LockHeightSetsEveryRowToThePromptedHeight()
    {
        using var session = new AddInSession();
        var document = TwoTables(session);
        CaretIn(document.Tables[1]);
        session.Dialogs.Answer<Form>(form =>
        {
            Assert.Equal("锁定表格行高", form.Text);
            // The value is in centimetres: 2.5 cm × 28.3465 pt/cm ≈ 70.87 pt.
            form.Controls.OfType<NumericUpDown>().Single().Value = 2.5M;
            form.Controls.OfType<Button>().Single(button => button.Text == "确定").PerformClick();
        });

        session.Click("OnTableLockHeight");

        var rows = document.Tables[1].Rows;
        Assert.Equal(Word.WdRowHeightRule.wdRowHeightExactly, rows.HeightRule);
        Assert.Equal(2.5f * 28.3465f, rows.Height, 2);
        // The table without the caret keeps its automatic rows.
        Assert.Equal(Word.WdRowHeightRule.wdRowHeightAuto, document.Tables[2].Rows.HeightRule);
        Assert.Equal(0, session.Dialogs.Pending);
    }

    /// <summary>
    /// Mono shows a CommonDialog inside a CommonDialog+DialogForm whose "owner" field is the
    /// FontDialog; choosing in its list boxes raises the same events as a user's click, and its
    /// okButton closes the form with OK, so the add-in reads the font the dialog built. The last
    /// installed family is chosen; the answer gives its name.
    /// </summary>
    private static Func<string> AnswerFontDialog(AddInSession session, int size)
    {
        // The family is set only when the dialog is answered during the click, so a getter is
        // returned instead of the value.
        string family = null;
        session.Dialogs.Answer<Form>(form =>
        {
            var dialog = (FontDialog)Field(form, "owner");
            var fonts = (ListBox)Field(dialog, "fontListBox");
            // The last family is taken, which the test then expects to differ from table 2's font.
            fonts.SelectedIndex = fonts.Items.Count - 1;
            family = fonts.GetItemText(fonts.SelectedItem);
            var sizes = (ListBox)Field(dialog, "fontsizeListBox");
            sizes.SelectedIndex = sizes.FindStringExact(size.ToString());
            ((Button)Field(dialog, "okButton")).PerformClick();
        });
        return () => family;
    }

    private static object Field(object owner, string name)
    {
        // GetField does not return private fields declared on a base class, so each base type is
        // searched in turn.
        for (var type = owner.GetType(); type != null; type = type.BaseType)
        {
            var field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field != null) { return field.GetValue(owner); }
        }
        throw new MissingFieldException(owner.GetType().FullName, name);
    }

    [Fact]
    public void TableFontSetsTheChosenFontInEveryCell()
    {
        using var session = new AddInSession();
        var document = TwoTables(session);
        CaretIn(document.Tables[1]);
        var family = AnswerFontDialog(session, 16);

        session.Click("OnTableFont");

        Assert.NotEqual(document.Tables[2].Range.Font.Name, family());
        Assert.All(CellRanges(document.Tables[1]), range =>
            Assert.Equal((family(), family(), 16f), (range.Font.Name, range.Font.NameFarEast, range.Font.Size)));
        Assert.NotEqual(16f, document.Tables[2].Range.Font.Size);
        Assert.Contains("表格内容字体调整完成：处理 1 张。", session.Word.StatusBar);
    }

    [Fact]
    public void CancelledHeightAndFontDialogsChangeNothing()
    {
        using var session = new AddInSession();
        var document = TwoTables(session);
        CaretIn(document.Tables[1]);
        string before = document.Content.Text;
        float size = document.Tables[1].Range.Font.Size;
        // Answers are used in click order: first the height prompt, then the font dialog's own
        // cancel button.
        session.Dialogs.Answer<Form>(form => DialogAnswerer.Close(form, DialogResult.Cancel));
        session.Dialogs.Answer<Form>(form => ((Button)Field(Field(form, "owner"), "cancelButton")).PerformClick());

        session.Click("OnTableLockHeight");
        session.Click("OnTableFont");

        Assert.Equal(0, session.Dialogs.Pending);
        Assert.Equal(before, document.Content.Text);
        Assert.Equal(Word.WdRowHeightRule.wdRowHeightAuto, document.Tables[1].Rows.HeightRule);
        Assert.Equal(size, document.Tables[1].Range.Font.Size);
        Assert.Empty(session.Dialogs.Messages);
    }

    [Fact]
    public void PreviousAndNextMoveToTheNeighbouringTable()
    {
        using var session = new AddInSession();
        var document = TwoTables(session);
        var selection = session.Word.Selection;
        // The caret right after table 1, at the start of "中间".
        Caret(document, document.Tables[1].Range.End);

        // Right after table 1, "previous" goes to table 1 itself.
        session.Click("OnTablePrevious");
        Assert.Equal((document.Tables[1].Range.Start, document.Tables[1].Range.End), (selection.Start, selection.End));
        Assert.StartsWith("已定位到表格 1 / 2", session.Word.StatusBar);

        session.Click("OnTableNext");
        Assert.Equal((document.Tables[2].Range.Start, document.Tables[2].Range.End), (selection.Start, selection.End));
        Assert.StartsWith("已定位到表格 2 / 2", session.Word.StatusBar);

        // From the document start, "next" reaches the first table.
        Caret(document, 0);
        session.Click("OnTableNext");
        Assert.StartsWith("已定位到表格 1 / 2", session.Word.StatusBar);
        Assert.Empty(session.Dialogs.Messages);
    }
}
