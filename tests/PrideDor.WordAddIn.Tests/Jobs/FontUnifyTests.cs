using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PrideDor.WordAddIn.Dialogs;
using PrideDor.WordAddIn.Tests.Harness;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

namespace PrideDor.WordAddIn.Tests.Jobs;

/// <summary>
/// Each test drives OnDocumentFontUnify through its dialog, the confirmation message and the status
/// bar, and reads the resulting fonts back from the document.
/// </summary>
public class FontUnifyTests
{
    /// <summary>标题 1 "第一章" / "正文A" / "正文B" / a 1×2 table (two cells and the end-of-row mark) / "结尾", all in 等线 / Calibri.</summary>
    private static Word.Document HeadingBodyTableDocument(AddInSession session)
    {
        // The empty fourth paragraph is where the table goes. After that, Fonts sees seven
        // paragraphs: heading, two body paragraphs, two cells, the end-of-row mark and 结尾.
        var document = session.NewDocument("第一章", "正文A", "正文B", "", "结尾");
        document.Paragraphs[1].Range.set_Style(Word.WdBuiltinStyle.wdStyleHeading1);
        var table = document.Tables.Add(document.Paragraphs[4].Range, 1, 2);
        table.Cell(1, 1).Range.Text = "表A";
        table.Cell(1, 2).Range.Text = "表B";
        // Fonts are set last and over the whole content, table included, so every paragraph starts
        // as 等线/Calibri and any other name comes from the job.
        var font = document.Content.Font;
        font.NameFarEast = "等线";
        font.NameAscii = "Calibri";
        font.NameOther = "Calibri";
        return document;
    }

    /// <summary>Fills DocumentFontForm's fields (scope item text, font names) and presses its OK button.</summary>
    private static void AnswerForm(AddInSession session, string scope, string chinese, string western)
    {
        session.Dialogs.Answer<DocumentFontForm>(form =>
        {
            // The combo boxes are private fields of the form. If one is renamed, GetField returns
            // null and the test fails here rather than in an assertion.
            ComboBox Field(string name) => (ComboBox)typeof(DocumentFontForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
            Field("scope").SelectedItem = scope;
            Field("chineseFont").Text = chinese;
            Field("westernFont").Text = western;
            form.AcceptButton.PerformClick();
        });
    }

    /// <summary>Far-east and ASCII font names per paragraph, "text:FarEast/Ascii".</summary>
    private static string[] Fonts(Word.Document document)
    {
        // Trimming '\r' and '\a' removes the paragraph and cell marks, so the end-of-row paragraph
        // shows as ":等线/Calibri".
        return document.Paragraphs.Cast<Word.Paragraph>().Select(p =>
            p.Range.Text.TrimEnd('\r', '\a') + ":" + p.Range.Font.NameFarEast + "/" + p.Range.Font.NameAscii).ToArray();
    }

    [Fact]
    public void MainBodyChangesBodyParagraphsAndKeepsHeadingAndTable()
    {
        using var session = new AddInSession();
        var document = HeadingBodyTableDocument(session);
        // The scope text has to match one of the combo's items exactly.
        AnswerForm(session, "正文（跳过表格）", "宋体", "Times New Roman");
        session.Dialogs.AnswerMessage(DialogResult.OK);

        session.Click("OnDocumentFontUnify");

        // The 3 processed paragraphs are 正文A, 正文B and 结尾. The heading keeps its fonts, and the two
        // cells plus the row mark are the 3 skipped table paragraphs.
        Assert.Equal(new[]
        {
            "第一章:等线/Calibri", "正文A:宋体/Times New Roman", "正文B:宋体/Times New Roman",
            "表A:等线/Calibri", "表B:等线/Calibri", ":等线/Calibri", "结尾:宋体/Times New Roman"
        }, Fonts(document));
        Assert.Equal("Times New Roman", document.Paragraphs[2].Range.Font.NameOther);
        Assert.Equal(0, session.Dialogs.Pending);
        Assert.StartsWith("即将统一正文（跳过表格）的字体", session.Dialogs.Messages.Single());
        Assert.StartsWith("字体统一完成：已处理 3 个段落", session.Word.StatusBar);
        Assert.Contains("已保留 1 个标题段落。 已跳过 3 个表格段落。", session.Word.StatusBar);

        // Undo takes its count by reference. A single step brings back every font, so the job left
        // one undo record.
        object one = 1;
        document.Undo(ref one);
        Assert.All(Fonts(document), line => Assert.EndsWith(":等线/Calibri", line));
    }

    [Fact]
    public void SelectionScopeChangesOnlyTheSelectedText()
    {
        using var session = new AddInSession();
        var document = HeadingBodyTableDocument(session);
        var secondBody = document.Paragraphs[3].Range;
        // Only the first character of 正文B is selected, so the status reports 1 paragraph and 1
        // character.
        document.Range(secondBody.Start, secondBody.Start + 1).Select();
        AnswerForm(session, "当前选区", "黑体", "Arial");
        session.Dialogs.AnswerMessage(DialogResult.OK);

        session.Click("OnDocumentFontUnify");

        Assert.Equal("黑体", document.Range(secondBody.Start, secondBody.Start + 1).Font.NameFarEast);
        Assert.Equal("等线", document.Range(secondBody.Start + 1, secondBody.End).Font.NameFarEast);
        Assert.Equal("Arial", document.Range(secondBody.Start, secondBody.Start + 1).Font.NameAscii);
        Assert.Equal(new[] { "第一章:等线/Calibri", "正文A:等线/Calibri" }, Fonts(document).Take(2));
        Assert.StartsWith("即将统一当前选区的字体", session.Dialogs.Messages.Single());
        Assert.StartsWith("字体统一完成：已处理 1 个段落，共 1 个字符。", session.Word.StatusBar);
    }

    [Fact]
    public void EmptyChineseFontIsRefusedAndNothingChanges()
    {
        using var session = new AddInSession();
        var document = HeadingBodyTableDocument(session);
        var before = Fonts(document);
        // A Chinese font of only spaces counts as empty. Messages[0] is the confirmation and
        // Messages[1] the refusal, and the document is left unchanged.
        AnswerForm(session, "正文与表格", "  ", "Times New Roman");
        session.Dialogs.AnswerMessage(DialogResult.OK);

        session.Click("OnDocumentFontUnify");

        Assert.Equal(before, Fonts(document));
        Assert.Equal(2, session.Dialogs.Messages.Count);
        // The service's ArgumentException message carries its parameter name on a second line.
        Assert.StartsWith("全文字体统一失败：必须指定中文字体。", session.Dialogs.Messages[1]);
    }
}
