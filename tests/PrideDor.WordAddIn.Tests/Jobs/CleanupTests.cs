using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PrideDor.WordAddIn.Dialogs;
using PrideDor.WordAddIn.Tests.Harness;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

namespace PrideDor.WordAddIn.Tests.Jobs;

/// <summary>
/// Text cleanup (blank lines, spaces, blank pages) and punctuation conversion through their ribbon
/// callbacks: the confirmation is answered as a user would and the document's text read afterwards.
/// </summary>
public class CleanupTests
{
    [Fact]
    public void BlankLinesRemovesBlankParagraphsButNotThoseInATable()
    {
        using var session = new AddInSession();
        var document = session.NewDocument("第一段", "", "  　", "第二段", "T", "", "第三段", "", "");
        AddTable(document, 5, "甲\r");
        var form = Confirm(session, DialogResult.OK);

        session.Click("OnBlankLines");

        // The trailing blank paragraphs go as well. The cell text and the table's own empty
        // paragraphs are left as they are.
        Assert.Equal("第一段\r第二段\r甲\r\r\a\r\a\r\a第三段\r", document.Content.Text);
        Assert.Contains("5 处", form.Text);
        Assert.StartsWith("清除空行完成", session.Dialogs.Messages.Single());
    }

    [Fact]
    public void SpacesRemovesSpacesKeepingTabsTableTextAndTheTickedIndent()
    {
        using var session = new AddInSession();
        // The leading two spaces are the indent that the ticked box keeps. The tab survives and
        // the no-break space goes.
        var document = session.NewDocument("  首行　缩进 a\tb\u00A0c", "T", "丙 丁");
        document.Paragraphs[1].Range.set_Style(Word.WdBuiltinStyle.wdStyleHeading1);
        AddTable(document, 2, "甲 乙");
        string hitsBefore = null;
        var form = Confirm(session, DialogResult.OK, confirm =>
        {
            hitsBefore = string.Join("|", Controls(confirm).Select(c => c.Text));
            Controls(confirm).OfType<CheckBox>().Single().Checked = true;
        });

        session.Click("OnSpaces");

        // Six hits are counted before the box is ticked and four after, since the two indent
        // spaces are then exempt.
        Assert.Contains("6 处", hitsBefore);
        Assert.Contains("4 处", form.Text);
        Assert.Equal("  首行缩进a\tbc\r甲 乙\r\a\r\a\r\a丙丁\r", document.Content.Text);
        // Removing spaces must not reset the paragraph's heading style.
        Assert.Equal("Heading 1", ((Word.Style)document.Paragraphs[1].Range.get_Style()).NameLocal);
    }

    [Fact]
    public void BlankPagesRemovesTheTrailingPageBreakThenTheTrailingBlankParagraphs()
    {
        using var session = new AddInSession();
        var document = session.NewDocument("封面", "正文", "", "", "");
        // A manual break in front of 正文 stays. The break inserted at the end is the trailing one:
        // the first click removes only it and the second removes the blank paragraphs after 正文.
        // Each click reports one hit.
        document.Paragraphs[2].Range.InsertBefore("\f");
        document.Range(document.Content.End - 1, document.Content.End - 1).InsertBreak();
        Confirm(session, DialogResult.OK);
        Confirm(session, DialogResult.OK);

        session.Click("OnBlankPages");
        Assert.Equal("封面\r\f正文\r\r\r\r", document.Content.Text);
        session.Click("OnBlankPages");
        Assert.Equal("封面\r\f正文\r", document.Content.Text);
        Assert.All(session.Dialogs.Messages, message => Assert.StartsWith("清除空白页完成，共处理 1 处", message));
    }

    [Fact]
    public void PunctuationConvertsToHalfWidthAndBackLeavingTables()
    {
        using var session = new AddInSession();
        var document = session.NewDocument("你好，世界。“引号”", "T");
        AddTable(document, 2, "甲，乙");
        Confirm(session, DialogResult.OK);
        Confirm(session, DialogResult.OK);

        session.Click("OnZhToEn");
        // The table cell keeps its full-width comma in both directions. Curly quotes become
        // straight quotes and come back as an open/close pair.
        Assert.Equal("你好,世界.\"引号\"\r甲，乙\r\a\r\a\r\a\r", document.Content.Text);
        session.Click("OnEnToZh");
        Assert.Equal("你好，世界。“引号”\r甲，乙\r\a\r\a\r\a\r", document.Content.Text);
    }

    [Fact]
    public void ASelectionWithTextLimitsTheJobToIt()
    {
        using var session = new AddInSession();
        var document = session.NewDocument("a", "", "b", "", "c", "", "d");
        // The selection runs from paragraph 3 up to, but not including, paragraph 5's mark. Only
        // the blank between b and c is inside it and removed.
        document.Range(document.Paragraphs[3].Range.Start, document.Paragraphs[5].Range.End - 1).Select();
        var form = Confirm(session, DialogResult.OK);

        session.Click("OnBlankLines");

        Assert.Contains("当前选区", form.Text);
        Assert.Equal("a\r\rb\rc\r\rd\r", document.Content.Text);
    }

    [Fact]
    public void OneUndoRestoresTheDocument()
    {
        using var session = new AddInSession();
        var document = session.NewDocument("一 二", "", "三 四", "", "");
        string before = document.Content.Text;
        Confirm(session, DialogResult.OK);
        Confirm(session, DialogResult.OK);
        session.Click("OnSpaces");
        session.Click("OnBlankLines");
        Assert.Equal("一二\r三四\r", document.Content.Text);

        // Each job is a single undo record: the first undo brings back only the blank lines, the
        // second the spaces.
        document.Undo(1);
        Assert.Equal("一二\r\r三四\r\r\r", document.Content.Text);
        document.Undo(1);
        Assert.Equal(before, document.Content.Text);
    }

    [Fact]
    public void CancellingTheConfirmationLeavesTheDocument()
    {
        using var session = new AddInSession();
        var document = session.NewDocument("一 二", "");
        Confirm(session, DialogResult.Cancel);

        session.Click("OnSpaces");

        Assert.Equal("一 二\r\r", document.Content.Text);
        // Cancelling shows no message and still uses up the queued answer.
        Assert.Empty(session.Dialogs.Messages);
        Assert.Equal(0, session.Dialogs.Pending);
    }

    [Fact]
    public void AReadOnlyDocumentIsRefused()
    {
        using var session = new AddInSession();
        var document = session.NewDocument("一 二");
        string path = session.Save(document, "readonly.docx");
        document.Close();
        document = session.Word.Documents.Open(path, ReadOnly: true);
        Confirm(session, DialogResult.OK);

        session.Click("OnSpaces");

        Assert.Equal(new[] { "当前文档为只读状态，无法执行修改。" }, session.Dialogs.Messages);
        // A read-only document is refused before the confirmation opens, so the queued answer
        // stays pending.
        Assert.Equal(1, session.Dialogs.Pending);
        Assert.Equal("一 二\r", document.Content.Text);
    }

    /// <summary>Replaces paragraph n (which holds a placeholder) with a one-row, two-column table whose first cell gets the text.</summary>
    private static void AddTable(Word.Document document, int paragraph, string firstCell)
    {
        var table = document.Tables.Add(document.Paragraphs[paragraph].Range, 1, 2);
        table.Cell(1, 1).Range.Text = firstCell;
    }

    /// <summary>The texts the confirmation showed when it was answered (after <paramref name="before"/> ran).</summary>
    private sealed class Shown
    {
        public string Text;
    }

    private static Shown Confirm(AddInSession session, DialogResult result, System.Action<OperationConfirmForm> before = null)
    {
        // Returned before the form appears. Text is filled only when the click opens the
        // confirmation, after `before` has run and before the dialog closes.
        var shown = new Shown();
        session.Dialogs.Answer<OperationConfirmForm>(form =>
        {
            before?.Invoke(form);
            shown.Text = string.Join("|", Controls(form).Select(c => c.Text));
            DialogAnswerer.Close(form, result);
        });
        return shown;
    }

    private static IEnumerable<Control> Controls(Control parent)
    {
        // Depth-first, with each parent before its children, so nested check boxes and labels are
        // found.
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (var inner in Controls(child)) { yield return inner; }
        }
    }
}
