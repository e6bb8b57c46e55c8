using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PrideDor.WordAddIn.Dialogs;
using PrideDor.WordAddIn.Tests.Harness;
using static PrideDor.WordAddIn.Tests.Harness.DialogAnswerer;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

namespace PrideDor.WordAddIn.Tests.Jobs;

public class SmartInsertTests
{
    [Fact]
    public void InsertsSourcesUnderTheCaretHeadingInTheChosenOrderAsOneUndo()
    {
        using var session = new AddInSession();
        // The caret heading is Heading 2, so this file's top level 1 lands at 3 and every level
        // shifts by 2: A-1 goes from 2 to 4, A-2-1 from 3 to 5.
        string a = SaveSource(session, "A.docx", ("A总述", 1), ("A正文", 0), ("A-1", 2), ("A表前", 0), ("A表后", 0), ("A-2", 2), ("A-2-1", 3), ("A末段", 0));
        var sourceA = session.Word.Documents.Open(a);
        var customStyle = sourceA.Styles.Add("来源正文");
        // The custom style must not follow the text: the paragraph arrives as Normal and the style
        // is absent from the target.
        sourceA.Paragraphs[2].Range.set_Style(customStyle);
        int tableAt = sourceA.Paragraphs[5].Range.Start;
        // The table goes in at the start of "A表后". Rows yields 6 entries for it: 4 cells and 2
        // end-of-row marks.
        sourceA.Tables.Add(sourceA.Range(tableAt, tableAt), 2, 2).Cell(1, 1).Range.Text = "格";
        sourceA.Save();
        sourceA.Close();
        // B starts at level 2 but still lands at the suggested root 3, so here the shift is 1: B细节
        // goes from 3 to 4.
        string b = SaveSource(session, "B.docx", ("B总述", 2), ("B细节", 3), ("B末段", 0));
        var target = Target(session);
        var before = Rows(target);
        // End - 1 puts the caret just before the paragraph mark of "概述正文", which sits under the
        // Heading 2 "1.1 概述"; the suggested root level is one below it.
        int caret = target.Paragraphs[3].Range.End - 1;
        session.Word.Selection.SetRange(caret, caret);

        // B is picked first, A twice (dropped as a duplicate); the preview puts A first again.
        session.Dialogs.AnswerCommonDialog(b, a, a);
        int suggested = 0;
        session.Dialogs.Answer<SmartInsertPreviewForm>(form =>
        {
            suggested = form.SelectedTargetRootLevel;
            // After the duplicate is dropped the list holds B then A; index 1 is A, and moving it
            // up makes it first.
            Find<ListBox>(form).SelectedIndex = 1;
            Find<Button>(form, "上移").PerformClick();
            Confirm(form);
        });
        session.Click("OnSmartInsert");

        Assert.Equal(0, session.Dialogs.Pending);
        Assert.Equal(3, suggested);
        Assert.Contains("已按顺序插入 2 个文件", session.Dialogs.Messages.Last());
        Assert.Equal(new[]
        {
            "第一章|Heading 1", "1.1 概述|Heading 2", "概述正文|Normal",
            "A总述|Heading 3", "A正文|Normal", "A-1|Heading 4", "A表前|Normal", "格|Normal", "|Normal", "|Normal", "|Normal", "|Normal", "|Normal", "A表后|Normal",
            "A-2|Heading 4", "A-2-1|Heading 5", "A末段|Normal",
            "B总述|Heading 3", "B细节|Heading 4", "B末段|Normal",
            "结尾段|Normal",
        }, Rows(target));
        Assert.Equal(1, target.Tables.Count);
        // Sources opened to read them are closed again, so only the target stays open.
        Assert.Equal(1, session.Word.Documents.Count);
        Assert.Null(target.Styles.Cast<Word.Style>().FirstOrDefault(style => style.NameLocal == "来源正文"));

        // A single undo step must restore every row, including the inserted table.
        target.Undo(1);
        Assert.Equal(before, Rows(target));
    }

    [Fact]
    public void FileWithoutHeadingsGetsItsNameAsHeadingAfterYes()
    {
        using var session = new AddInSession();
        string plain = SaveSource(session, "说明.docx", ("第一段", 0), ("第二段", 0));
        var target = Target(session);
        int caret = target.Paragraphs[3].Range.End - 1;
        session.Word.Selection.SetRange(caret, caret);

        session.Dialogs.AnswerCommonDialog(plain);
        session.Dialogs.AnswerMessage(DialogResult.Yes);
        session.Dialogs.Answer<SmartInsertPreviewForm>(Confirm);
        session.Click("OnSmartInsert");

        // The question names the file with its extension; the heading drops it.
        Assert.Contains("说明.docx", session.Dialogs.Messages[0]);
        Assert.Equal(new[]
        {
            "第一章|Heading 1", "1.1 概述|Heading 2", "概述正文|Normal",
            "说明|Heading 3", "第一段|Normal", "第二段|Normal", "结尾段|Normal",
        }, Rows(target));
    }

    [Fact]
    public void ABoldParagraphMarkLeavesThePlainTextPlain()
    {
        using var session = new AddInSession();
        string path = SaveSource(session, "C.docx", ("C总述", 1), ("C正文", 0));
        var source = session.Word.Documents.Open(path);
        // The position of the paragraph mark of "C正文"; only the mark is made bold.
        int mark = source.Paragraphs[2].Range.End - 1;
        source.Range(mark, mark + 1).Font.Bold = -1;
        source.Save();
        source.Close();
        var target = Target(session);
        int caret = target.Paragraphs[3].Range.End - 1;
        session.Word.Selection.SetRange(caret, caret);

        session.Dialogs.AnswerCommonDialog(path);
        session.Dialogs.Answer<SmartInsertPreviewForm>(Confirm);
        session.Click("OnSmartInsert");

        var body = target.Paragraphs.Cast<Word.Paragraph>().Single(p => p.Range.Text == "C正文\r").Range;
        // Word reports bold as -1 and plain as 0; the text before the mark must be 0.
        Assert.Equal(0, target.Range(body.Start, body.End - 1).Font.Bold);
    }

    [Fact]
    public void SelectionIsRefusedAndNothingChanges()
    {
        using var session = new AddInSession();
        var target = Target(session);
        string before = target.Content.Text;
        session.Word.Selection.SetRange(0, 3);

        session.Click("OnSmartInsert");

        // The expected text ends in a space, and the match is exact.
        Assert.Equal(new[] { "请先取消文字选择，只保留一个插入光标。 " }, session.Dialogs.Messages);
        Assert.Equal(before, target.Content.Text);
    }

    /// <summary>A saved target: H1, H2, body text, a last body paragraph.</summary>
    private static Word.Document Target(AddInSession session)
    {
        var target = session.NewDocument("第一章", "1.1 概述", "概述正文", "结尾段");
        target.Paragraphs[1].Range.set_Style(Word.WdBuiltinStyle.wdStyleHeading1);
        target.Paragraphs[2].Range.set_Style(Word.WdBuiltinStyle.wdStyleHeading2);
        session.Save(target, "目标.docx");
        return target;
    }

    /// <summary>Saves and closes a source whose paragraphs have the given heading levels (0 for body text).</summary>
    private static string SaveSource(AddInSession session, string name, params (string Text, int Level)[] paragraphs)
    {
        var document = session.NewDocument(paragraphs.Select(p => p.Text).ToArray());
        for (int i = 0; i < paragraphs.Length; i++)
        {
            // Level 0 leaves the paragraph in the default style.
            if (paragraphs[i].Level > 0) { document.Paragraphs[i + 1].Range.set_Style("Heading " + paragraphs[i].Level); }
        }
        string path = session.Save(document, name);
        document.Close();
        return path;
    }

    private static string[] Rows(Word.Document document)
    {
        // Trimming '\r' and '\a' turns paragraph, cell and row-end marks into empty text, so table
        // cells appear as rows of their own.
        return document.Paragraphs.Cast<Word.Paragraph>()
            .Select(p => p.Range.Text.TrimEnd('\r', '\a') + "|" + ((Word.Style)p.Range.get_Style()).NameLocal)
            .ToArray();
    }

    private static void Confirm(Form form)
    {
        DialogAnswerer.Close(form, DialogResult.OK);
    }
}
