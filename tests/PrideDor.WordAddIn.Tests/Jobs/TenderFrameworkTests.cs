using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PrideDor.WordAddIn.Dialogs;
using PrideDor.WordAddIn.Tests.Harness;
using static PrideDor.WordAddIn.Tests.Harness.DialogAnswerer;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

namespace PrideDor.WordAddIn.Tests.Jobs;

public class TenderFrameworkTests
{
    [Fact]
    public void GeneratesTheResponseFrameworkFromTheFormatChapter()
    {
        using var session = new AddInSession();
        string source = Source(session, "某某项目招标文件.docx", false);
        session.NewDocument("当前文档");
        session.Dialogs.AnswerCommonDialog(source);
        string candidate = null, located = null;
        string[] items = null;
        session.Dialogs.Answer<TenderFrameworkReviewForm>(form =>
        {
            Find<Button>(form, "定位原文").PerformClick();
            // Only the first paragraph of the selection is kept, so the check sees the located
            // heading and not what follows it.
            located = session.Word.ActiveDocument.FullName + "|" + session.Word.Selection.Range.Text.Split('\r')[0];
            Find<Button>(form, "确认并继续").PerformClick();
            candidate = form.SelectedCandidate.Title;
            items = form.SelectedItems.Select(i => i.Text + "|" + i.Level + "|" + i.HasMatchedFormat).ToArray();
        });
        session.Dialogs.Answer<TenderFrameworkOptionsForm>(form =>
        {
            // The save dialog opens only when the button below is clicked, so its answer is queued
            // here, inside the form handler. The assertions below expect the output in
            // session.Folder under the default name.
            session.Dialogs.AnswerCommonDialog(null);
            Find<Button>(form, "下一步：选择保存位置").PerformClick();
        });
        session.Click("OnTenderFramework");

        // Zero pending answers means every dialog queued above was actually shown and consumed.
        Assert.Equal(0, session.Dialogs.Pending);
        Assert.Equal(source + "|第六章 投标文件格式", located);
        Assert.Equal("第六章 投标文件格式", candidate);
        Assert.Equal(new[] { "一、投标函|1|True", "二、法定代表人身份证明|1|True", "三、报价一览表|1|True" }, items);
        string output = Path.Combine(session.Folder, "某某项目响应文件.docx");
        Assert.StartsWith("响应文件框架已生成。", session.Dialogs.Messages.Single());
        Assert.Contains("已匹配正式格式：3\r\n仅生成标题：0\r\n保存位置：\r\n" + output, session.Dialogs.Messages[0]);
        // The source was opened hidden and read-only and is closed again; the new document is left open.
        Assert.DoesNotContain(session.Word.Documents.Cast<Word.Document>(), d => d.FullName == source);
        Assert.Equal(output, session.Word.ActiveDocument.FullName);
        // The output is still open in session.Word, so it is reopened in a separate instance to
        // read what was written to disk.
        var saved = new Word.Application().Documents.Open(output);
        // Each table cell and each row-end mark reads as its own paragraph. That is why the 2×2
        // table gives six rows here, including the empty ones.
        Assert.Equal(new[]
        {
            "某某项目响应文件|Title", "\f目录|Title",
            "第六章 投标文件格式\t3|TOC 1", "一、投标函\t3|TOC 2", "二、法定代表人身份证明\t3|TOC 2", "三、报价一览表\t3|TOC 2",
            "\f第六章 投标文件格式|Heading 1",
            "一、投标函|Heading 2", "致：某某采购中心|Normal", "我方愿意按招标文件的要求参加投标。|Normal",
            "二、法定代表人身份证明|Heading 2", "兹证明某某为我单位法定代表人。|Normal",
            "三、报价一览表|Heading 2", "项目名称|Normal", "投标报价（元）|Normal", "|Normal", "某某项目|Normal", "100000|Normal", "|Normal", "|Normal",
        }, Rows(saved));
        Assert.Equal(1, saved.Tables.Count);
        Assert.Equal(2, saved.Tables[1].Rows.Count);
        Assert.Equal("100000", saved.Tables[1].Cell(2, 2).Range.Text.TrimEnd('\r', '\a'));
        Assert.Equal(1, saved.TablesOfContents.Count);
    }

    [Fact]
    public void WritesOneFilePerChosenLotWithItsOwnSections()
    {
        using var session = new AddInSession();
        string source = Source(session, "某某项目招标文件.docx", true);
        session.Dialogs.AnswerCommonDialog(source);
        string[] lots = null;
        session.Dialogs.Answer<TenderPackageSelectionForm>(form =>
        {
            lots = Find<CheckedListBox>(form, "").Items.Cast<object>().Select(o => o.ToString()).ToArray();
            Find<Button>(form, "全选").PerformClick();
            Find<Button>(form, "确认标包").PerformClick();
        });
        session.Dialogs.Answer<TenderFrameworkReviewForm>(form => Find<Button>(form, "确认并继续").PerformClick());
        session.Dialogs.Answer<TenderFrameworkOptionsForm>(form =>
        {
            session.Dialogs.AnswerCommonDialog(session.Folder);
            Find<Button>(form, "下一步：选择保存位置").PerformClick();
        });
        session.Click("OnTenderFramework");

        Assert.Equal(0, session.Dialogs.Pending);
        // The page break follows "二包：办公家具", so both lots are still on page 1 of the source.
        Assert.Equal(new[] { "一包：办公设备（原文件第 1 页）", "二包：办公家具（原文件第 1 页）" }, lots);
        Assert.Contains("文档数量：2", session.Dialogs.Messages.Single());
        var first = new Word.Application().Documents.Open(Path.Combine(session.Folder, "某某项目响应文件（包一）.docx"));
        var second = new Word.Application().Documents.Open(Path.Combine(session.Folder, "某某项目响应文件（包二）.docx"));
        Assert.Equal(new[] { "某某项目响应文件（包一）|Title", "一包：办公设备|Subtitle" }, Rows(first).Take(2));
        // Each lot's file keeps the shared section "一、投标函" but only its own price table.
        Assert.Equal(new[] { "\f第六章 投标文件格式|Heading 1", "一、投标函|Heading 2", "致：某某采购中心|Normal",
            "二、一包报价表|Heading 2", "一包报价：100000 元。|Normal", "|Normal" }, Rows(first).SkipWhile(r => !r.StartsWith("\f第六章")));
        Assert.Equal(new[] { "\f第六章 投标文件格式|Heading 1", "一、投标函|Heading 2", "致：某某采购中心|Normal",
            "三、二包报价表|Heading 2", "二包报价：200000 元。|Normal", "|Normal" }, Rows(second).SkipWhile(r => !r.StartsWith("\f第六章")));
    }

    [Fact]
    public void LotsWhoseTitlesComeOutAlikeGetFilesOfTheirOwn()
    {
        using var session = new AddInSession();
        string source = Source(session, "某某项目招标文件.docx", true);
        session.Dialogs.AnswerCommonDialog(source);
        session.Dialogs.Answer<TenderPackageSelectionForm>(form =>
        {
            Find<Button>(form, "全选").PerformClick();
            Find<Button>(form, "确认标包").PerformClick();
        });
        session.Dialogs.Answer<TenderFrameworkReviewForm>(form => Find<Button>(form, "确认并继续").PerformClick());
        session.Dialogs.Answer<TenderFrameworkOptionsForm>(form =>
        {
            // The title names both lot codes, so neither lot adds its code.
            Find<TextBox>(form, "某某项目响应文件").Text = "某某项目包一包二响应文件";
            session.Dialogs.AnswerCommonDialog(session.Folder);
            Find<Button>(form, "下一步：选择保存位置").PerformClick();
        });
        session.Click("OnTenderFramework");

        Assert.Contains("文档数量：2", session.Dialogs.Messages.Single());
        var first = new Word.Application().Documents.Open(Path.Combine(session.Folder, "某某项目包一包二响应文件.docx"));
        // Both lots produce the same file name, so the second one gets "_2".
        var second = new Word.Application().Documents.Open(Path.Combine(session.Folder, "某某项目包一包二响应文件_2.docx"));
        Assert.Equal("一包：办公设备|Subtitle", Rows(first)[1]);
        Assert.Equal("二包：办公家具|Subtitle", Rows(second)[1]);
    }

    [Fact]
    public void WithNoFormatChapterTheUserGivesThePageRange()
    {
        using var session = new AddInSession();
        var document = session.NewDocument("第一章 投标人须知", "一、总则", "投标人应当认真阅读本招标文件的全部内容。", "二、投标文件", "投标文件应按本须知要求编制。");
        string source = session.Save(document, "某某项目采购文件.docx");
        document.Close();
        session.Dialogs.AnswerCommonDialog(source);
        // This answers the "没有自动找到" prompt with Yes, which leads to the page-range form.
        session.Dialogs.AnswerMessage(DialogResult.Yes);
        session.Dialogs.Answer<TenderPageRangeForm>(form => Find<Button>(form, "确定").PerformClick());
        string candidate = null;
        session.Dialogs.Answer<TenderFrameworkReviewForm>(form =>
        {
            Find<Button>(form, "确认并继续").PerformClick();
            candidate = form.SelectedCandidate.Title;
        });
        session.Dialogs.Answer<TenderFrameworkOptionsForm>(form =>
        {
            session.Dialogs.AnswerCommonDialog(null);
            Find<Button>(form, "下一步：选择保存位置").PerformClick();
        });
        session.Click("OnTenderFramework");

        Assert.Equal(0, session.Dialogs.Pending);
        Assert.StartsWith("没有自动找到", session.Dialogs.Messages[0]);
        Assert.Equal("手动范围：第 1～1 页", candidate);
        Assert.Contains("框架条目：3", session.Dialogs.Messages[1]);
        var saved = new Word.Application().Documents.Open(Path.Combine(session.Folder, "某某项目响应文件.docx"));
        Assert.Equal(new[] { "\f手动范围：第 1～1 页|Heading 1", "第一章 投标人须知|Normal", "一、总则|Normal", "投标人应当认真阅读本招标文件的全部内容。|Normal",
            "二、投标文件|Normal", "投标文件应按本须知要求编制。|Normal", "|Normal" }, Rows(saved).SkipWhile(r => !r.StartsWith("\f手动")));
        Assert.Equal(Word.WdOutlineLevel.wdOutlineLevel1, saved.Paragraphs[9].OutlineLevel);
    }

    [Fact]
    public void RefusesASourceWithTooLittleText()
    {
        using var session = new AddInSession();
        var document = session.NewDocument("招标文件", "第六章 投标文件格式");
        string source = session.Save(document, "短文件.docx");
        document.Close();
        session.Dialogs.AnswerCommonDialog(source);
        session.Click("OnTenderFramework");

        Assert.Equal(0, session.Dialogs.Pending);
        // This is an exact match, so the trailing space in the message matters.
        Assert.Equal("生成响应文件框架失败：文件中没有读取到足够的文字，无法识别投标文件框架。 ", session.Dialogs.Messages.Single());
        // A refused source leaves no document open and writes no file.
        Assert.Equal(0, session.Word.Documents.Count);
        Assert.Equal(new[] { "短文件.docx" }, Directory.GetFiles(session.Folder).Select(Path.GetFileName));
    }

    /// <summary>
    /// A source .docx: "第一章 投标人须知" with a line and a page break, then the format chapter with its
    /// three sections (the last with a small table). With lots, the first chapter names the lots
    /// "一包" and "二包" and the format chapter has a shared section and a price table per lot.
    /// </summary>
    private static string Source(AddInSession session, string name, bool lots)
    {
        var texts = lots
            ? new[] { "第二章 采购需求", "一包：办公设备", "二包：办公家具", "第六章 投标文件格式", "一、投标函", "致：某某采购中心",
                "二、一包报价表", "一包报价：100000 元。", "三、二包报价表", "二包报价：200000 元。" }
            : new[] { "第一章 投标人须知", "投标人应当认真阅读本招标文件的全部内容。", "第六章 投标文件格式", "一、投标函", "致：某某采购中心",
                "我方愿意按招标文件的要求参加投标。", "二、法定代表人身份证明", "兹证明某某为我单位法定代表人。", "三、报价一览表", "" };
        var document = session.NewDocument(texts);
        for (int i = 1; i <= texts.Length; i++)
        {
            string text = texts[i - 1];
            // A paragraph starting with "第" becomes Heading 1. One with "、" second or "：" third
            // becomes Heading 2, for example "一包：办公设备". "致：某某采购中心" and "一包报价：100000 元。" stay
            // Normal. The length check keeps text[2] in range, and the empty last paragraph gets
            // no style.
            object style = text.StartsWith("第") ? "Heading 1" : text.Length > 2 && (text[1] == '、' || text[2] == '：') ? "Heading 2" : null;
            if (style != null) { document.Paragraphs[i].Range.set_Style(ref style); }
        }
        var first = document.Paragraphs[lots ? 3 : 2].Range;
        // The break goes just before the paragraph mark, so the following chapter starts on a new
        // page. That is paragraph 2 without lots and paragraph 3 with them.
        document.Range(first.End - 1, first.End - 1).InsertBreak(Word.WdBreakType.wdPageBreak);
        if (!lots)
        {
            // The table takes the place of the last, empty paragraph.
            var table = document.Tables.Add(document.Paragraphs[texts.Length].Range, 2, 2);
            table.Cell(1, 1).Range.Text = "项目名称";
            table.Cell(1, 2).Range.Text = "投标报价（元）";
            table.Cell(2, 1).Range.Text = "某某项目";
            table.Cell(2, 2).Range.Text = "100000";
        }
        string path = session.Save(document, name);
        // The file was saved just above, so closing does not save again.
        document.Close(Word.WdSaveOptions.wdDoNotSaveChanges);
        return path;
    }

    private static string[] Rows(Word.Document document)
    {
        // Cell text ends in "\r\a" and paragraph text in "\r". Both are trimmed, so table cells
        // compare like plain paragraphs.
        return document.Paragraphs.Cast<Word.Paragraph>()
            .Select(p => p.Range.Text.TrimEnd('\r', '\a') + "|" + ((Word.Style)p.Range.get_Style()).NameLocal)
            .ToArray();
    }
}
