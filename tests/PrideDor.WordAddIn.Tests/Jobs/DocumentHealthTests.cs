using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PrideDor.WordAddIn.Core.Health;
using PrideDor.WordAddIn.Health;
using PrideDor.WordAddIn.Tests.Harness;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

namespace PrideDor.WordAddIn.Tests.Jobs;

/// <summary>
/// The document health pane (文档体检) and its category entries. The pane is the CustomTaskPane
/// the add-in adds to ThisAddIn.CustomTaskPanes; the tests press its own buttons and read its list.
/// </summary>
public class DocumentHealthTests
{
    /// <summary>
    /// Forty-eight fillers put the heading at the bottom of page 1 with its text on page 2.
    /// BuildDocument's indexes and HeadingStart rely on this count.
    /// </summary>
    private const int FillerCount = 48;
    /// <summary>
    /// One each of a double space, a no-break space, an ideographic space and a tab, matching the
    /// four cleanup rules.
    /// </summary>
    private const string Spaces = "两个  空格，不换行\u00A0空格，全角\u3000空格，制表\t符。";

    [Fact]
    public void ScanLocateRepairAndIgnoreThroughThePane()
    {
        using var session = new AddInSession();
        var document = BuildDocument(session);
        var control = Open(session, "OnDocumentHealth");
        var pane = session.AddIn.CustomTaskPanes.Single();
        Assert.True(pane.Visible);
        // The pane must open visible, titled, 430 wide and docked right.
        Assert.Equal(("文档体检", 430, Microsoft.Office.Core.MsoCTPDockPosition.msoCTPDockPositionRight), (pane.Title, pane.Width, pane.DockPosition));

        Press(control, "开始检查");
        Get<ComboBox>(control, "resultFilter").SelectedIndex = 1; // 全部待处理
        var rows = Rows(control);
        string Row(string rule) => string.Join(" | ", rows.Single(r => ((HealthIssue)r.Tag).RuleId == rule).SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
        Assert.Equal("格式 | 建议优化 | 字体偏离样式 | 正文位置 0 | 待确认", Row("format.font-style-deviation"));
        Assert.Equal("页面 | 建议优化 | 标题孤立在页尾 | 标题位置 " + HeadingStart(document) + " | 待确认", Row("pagination.heading-orphan"));
        // The trailing page break sits just before the document's final paragraph mark, hence End
        // - 2.
        Assert.Equal("页面 | 必须处理 | 空白尾页 | 正文位置 " + (document.Content.End - 2) + " | 待处理", Row("pagination.trailing-page-break"));
        Assert.Equal("表格 | 建议优化 | 表头未重复 | 表格 1 | 待确认", Row("table.header-not-repeated"));
        Assert.Equal("表格 | 建议优化 | 表格行跨页 | 表格 1 / 第 20 行 | 待确认", Row("table.row-split"));
        Assert.Equal("图片 | 必须处理 | 图片超出边界 | 嵌入图片 1 | 待处理", Row("picture.inline-page-overflow"));
        // Paragraph 1 is ten characters plus its mark, so the double space after 两个 starts at 11 +
        // 2 = 13.
        Assert.Equal("清理 | 排版提醒 | 连续空格 | 正文位置 13 | 仅提醒", Row("cleanup.consecutive-spaces"));
        Assert.Equal(new[] { "cleanup.consecutive-spaces", "cleanup.nonbreaking-space", "cleanup.ideographic-space", "cleanup.tab" },
            rows.Select(r => ((HealthIssue)r.Tag).RuleId).Where(r => r.StartsWith("cleanup.")));
        // Seven rows checked above plus the no-break space, ideographic space and tab make ten.
        Assert.Equal(10, rows.Count);
        Assert.Contains("格式（1）", Get<ComboBox>(control, "categoryFilter").Items.Cast<object>().Select(i => i.ToString()));

        // Details name the nearby text; locate selects each issue's place.
        Select(control, "cleanup.nonbreaking-space");
        Assert.Contains("附近内容：两个  空格，不换行\u00A0空格，全角\u3000空格", Get<TextBox>(control, "details").Text);
        foreach (var row in rows)
        {
            var issue = (HealthIssue)row.Tag;
            Select(control, issue.Id);
            Press(control, "定位问题");
            // Locate must select exactly the issue's stored range.
            Assert.Equal((issue.Location.Start, issue.Location.End), (session.Word.Selection.Start, session.Word.Selection.End));
        }

        // Repairs one by one (the spaces through 修复同类), each rescanning; the rescan no longer
        // lists what was fixed.
        string[] fixable =
        {
            "format.font-style-deviation", "cleanup.consecutive-spaces", "cleanup.nonbreaking-space", "cleanup.ideographic-space",
            "pagination.heading-orphan", "table.header-not-repeated", "table.row-split", "picture.inline-page-overflow",
            "pagination.trailing-page-break"
        };
        foreach (var rule in fixable)
        {
            Select(control, rule);
            // Queued before the press, because the confirmation opens during the click.
            session.Dialogs.AnswerMessage(DialogResult.Yes);
            Press(control, rule == "cleanup.consecutive-spaces" ? "修复同类" : "修复选中项");
            Assert.DoesNotContain(Issues(control), issue => issue.RuleId == rule);
        }
        // The tab has no repair, so it is the only issue left after the loop.
        Assert.Equal(new[] { "cleanup.tab" }, Issues(control).Select(i => i.RuleId));
        Assert.All(session.Dialogs.Messages, m => Assert.StartsWith("准备处理", m));

        var table = document.Tables[1];
        var paragraphs = AddInSession.Paragraphs(document);
        Assert.Equal(document.Styles["Normal"].Font.NameFarEast, document.Paragraphs[1].Range.Font.NameFarEast);
        // Each special space becomes one ordinary space. The tab stays.
        Assert.Equal("两个 空格，不换行 空格，全角 空格，制表\t符。", paragraphs[1]);
        Assert.Equal(-1, document.Range(HeadingStart(document), HeadingStart(document)).ParagraphFormat.KeepWithNext);
        // Word reports true as -1: row 1 repeats as a header and row 20 may no longer break across
        // pages.
        Assert.Equal((-1, 0), (table.Rows[1].HeadingFormat, table.Rows[20].AllowBreakAcrossPages));
        Assert.True(document.InlineShapes[1].Width <= document.PageSetup.PageWidth - document.PageSetup.LeftMargin - document.PageSetup.RightMargin);
        Assert.Equal("结尾", paragraphs.Last());

        // Every repair is one undo record: one undo brings the page break back.
        document.Undo(1);
        // Undo restores the page break at the end of the last paragraph.
        Assert.Equal("结尾\f", AddInSession.Paragraphs(document).Last());

        // Ignore hides the tab; restore brings it back.
        Select(control, "cleanup.tab");
        Press(control, "忽略此项");
        Assert.Empty(Issues(control));
        Get<ComboBox>(control, "resultFilter").SelectedIndex = 2; // 已处理
        Select(control, "cleanup.tab");
        // SubItems[4] is the status column.
        Assert.Equal("已忽略", Rows(control).Single(r => r.Selected).SubItems[4].Text);
        Press(control, "恢复待处理");
        Get<ComboBox>(control, "resultFilter").SelectedIndex = 1;
        Assert.Equal("仅提醒", Rows(control).Single(r => ((HealthIssue)r.Tag).RuleId == "cleanup.tab").SubItems[4].Text);

        // The entry again shows the same pane.
        session.Click("OnDocumentHealth");
        // The entry must reuse the existing pane rather than add a second one.
        Assert.Same(pane, session.AddIn.CustomTaskPanes.Single());
    }

    [Theory]
    [InlineData("OnPaginationOptimize", "pagination.heading-orphan pagination.trailing-page-break table.header-not-repeated table.row-split picture.inline-page-overflow")]
    [InlineData("OnTableHealthCheck", "table.header-not-repeated table.row-split")]
    [InlineData("OnPictureHealthCheck", "picture.inline-page-overflow")]
    [InlineData("OnSpecialCharacterCleanup", "cleanup.consecutive-spaces cleanup.nonbreaking-space cleanup.ideographic-space cleanup.tab")]
    public void CategoryEntryScansAndShowsItsCategory(string callback, string rules)
    {
        using var session = new AddInSession();
        BuildDocument(session);
        var control = Open(session, callback);
        Press(control, "开始检查");
        Assert.Equal(rules, string.Join(" ", Issues(control).Select(i => i.RuleId)));
    }

    [Fact]
    public void HeadingWhoseTextStartsOnItsPageIsNotAnOrphan()
    {
        using var session = new AddInSession();
        var document = BuildDocument(session, FillerCount - 1);
        var next = document.Paragraphs[FillerCount + 3].Range;
        // The paragraph after the heading starts on page 1 and ends on page 2, so the heading's
        // text starts on the heading's page.
        Assert.Equal((1, 2), ((int)document.Range(next.Start, next.Start).Information[Word.WdInformation.wdActiveEndPageNumber], (int)next.Information[Word.WdInformation.wdActiveEndPageNumber]));
        var control = Open(session, "OnPaginationOptimize");
        Press(control, "开始检查");
        Assert.DoesNotContain(Issues(control), issue => issue.RuleId == "pagination.heading-orphan");
    }

    [Fact]
    public void HeadingBeforeAManualPageBreakIsNotAnOrphan()
    {
        using var session = new AddInSession();
        // A paragraph holding only a page break follows the heading directly.
        var document = session.NewDocument(Enumerable.Repeat("填充正文。", FillerCount).Concat(new[] { "第一章 标题", "\f", "标题后的正文。" }).ToArray());
        var heading = document.Paragraphs[FillerCount + 1].Range;
        heading.set_Style("Heading 1");
        heading.ParagraphFormat.KeepWithNext = 0;
        var control = Open(session, "OnPaginationOptimize");
        Press(control, "开始检查");
        Assert.DoesNotContain(Issues(control), issue => issue.RuleId == "pagination.heading-orphan");
    }

    [Fact]
    public void ChangedDocumentIsRefusedAsStale()
    {
        using var session = new AddInSession();
        var document = BuildDocument(session);
        var control = Open(session, "OnDocumentHealth");
        Press(control, "开始检查");

        // Any edit after a scan makes the results stale: locate and repair are both refused and
        // the summary is marked.
        document.Content.InsertBefore("新增");
        Select(control, "pagination.heading-orphan");
        Press(control, "定位问题");
        Assert.Equal("文档内容已经变化。为避免定位到错误位置，请重新检查后再定位。", session.Dialogs.Messages.Single());
        Assert.EndsWith("（结果已失效）", Get<Label>(control, "summaryLabel").Text);

        Press(control, "重新检查");
        document.Content.InsertBefore("再改");
        Select(control, "format.font-style-deviation");
        session.Dialogs.AnswerMessage(DialogResult.Yes);
        Press(control, "修复选中项");
        Assert.Equal("文档内容已经变化。为避免修改错误位置，请重新检查后再修复。", session.Dialogs.Messages.Last());
        Assert.EndsWith("（结果已失效）", Get<Label>(control, "summaryLabel").Text);
        // The refused repair leaves paragraph 1 in 黑体.
        Assert.Equal("黑体", document.Paragraphs[1].Range.Font.NameFarEast);
    }

    [Fact]
    public void WithNoDocumentEachEntryReportsIt()
    {
        using var session = new AddInSession();
        foreach (var callback in new[] { "OnDocumentHealth", "OnPaginationOptimize", "OnTableHealthCheck", "OnPictureHealthCheck", "OnSpecialCharacterCleanup" })
        {
            session.Click(callback);
        }
        Assert.Equal(new[] { "无法打开文档体检：", "无法打开“分页优化”：", "无法打开“一键检查表格”：", "无法打开“图片体检”：", "无法打开“特殊符号清理”：" }
            .Select(m => m + "当前没有打开的 Word 文档。"), session.Dialogs.Messages);
        // No pane is created when there is no document.
        Assert.Empty(session.AddIn.CustomTaskPanes);
    }

    /// <summary>
    /// A body paragraph in another Chinese font; spaces, a no-break space, an ideographic space and a
    /// tab; a heading (not kept with next) at the bottom of page 1 with its text on page 2; a table
    /// over two pages with row 1 not repeated and row 20 (at least 20 pt) split; a picture wider than
    /// the text; a page break at the end.
    /// </summary>
    private static Word.Document BuildDocument(AddInSession session, int fillers = FillerCount)
    {
        var paragraphs = new List<string> { "正文字体不同的段落。", Spaces };
        paragraphs.AddRange(Enumerable.Repeat("填充正文。", fillers));
        paragraphs.AddRange(new[] { "第一章 标题", string.Concat(Enumerable.Repeat("标题后的正文，", 12)), "表格", "图片", "结尾\f" });
        var document = session.NewDocument(paragraphs.ToArray());
        document.Paragraphs[1].Range.Font.NameFarEast = "黑体";
        // Indexes count the two leading paragraphs: the heading is 3 + fillers and the table
        // placeholder ("表格") is 5 + fillers.
        var heading = document.Paragraphs[3 + fillers].Range;
        heading.set_Style("Heading 1");
        heading.ParagraphFormat.KeepWithNext = 0;
        var table = document.Tables.Add(document.Paragraphs[5 + fillers].Range, 30, 2);
        for (int row = 1; row <= 30; row++)
        {
            table.Cell(row, 1).Range.Text = row == 1 ? "名称" : "项目" + row;
            table.Cell(row, 2).Range.Text = row == 1 ? "说明" : row == 20 ? string.Concat(Enumerable.Repeat("很长的说明文字，", 100)) : "内容";
        }
        // Row 20 gets an at-least height and enough text to break across the page.
        table.Rows[20].Range.Rows.SetHeight(20f, Word.WdRowHeightRule.wdRowHeightAtLeast);
        string picture = Path.Combine(session.Folder, "wide.png");
        using (var bitmap = new Bitmap(800, 200)) { bitmap.Save(picture, System.Drawing.Imaging.ImageFormat.Png); }
        // Found by its text because the 30-row table has shifted the paragraph indexes.
        var pictureParagraph = document.Paragraphs.Cast<Word.Paragraph>().First(p => p.Range.Text == "图片\r").Range;
        document.InlineShapes.AddPicture(picture, false, true, document.Range(pictureParagraph.Start, pictureParagraph.Start));
        return document;
    }

    private static int HeadingStart(Word.Document document)
    {
        // Assumes BuildDocument ran with the default filler count.
        return document.Paragraphs[3 + FillerCount].Range.Start;
    }

    /// <summary>
    /// Clicks the entry and docks its pane in a window, as the host does: the list only selects
    /// rows once it has a window handle.
    /// </summary>
    private static DocumentHealthControl Open(AddInSession session, string callback)
    {
        session.Click(callback);
        var control = (DocumentHealthControl)session.AddIn.CustomTaskPanes.Single().Control;
        // The host matches the pane's 430 width so the list lays out as it does when docked.
        var host = new Form { Width = 430, Height = 800 };
        control.Dock = DockStyle.Fill;
        host.Controls.Add(control);
        host.Show();
        return control;
    }

    private static void Press(Control root, string text)
    {
        All(root).OfType<Button>().Single(b => b.Text == text).PerformClick();
        // Lets queued UI work finish before the test reads the list or the dialogs.
        Application.DoEvents();
    }

    private static List<ListViewItem> Rows(DocumentHealthControl control)
    {
        return Get<ListView>(control, "issueList").Items.Cast<ListViewItem>().ToList();
    }

    private static List<HealthIssue> Issues(DocumentHealthControl control)
    {
        return Rows(control).Select(r => (HealthIssue)r.Tag).ToList();
    }

    /// <summary>Selects the one row whose issue has the given id or rule.</summary>
    private static void Select(DocumentHealthControl control, string idOrRule)
    {
        // Single requires the id or rule to match exactly one row in the current list.
        var row = Rows(control).Single(r => ((HealthIssue)r.Tag).Id == idOrRule || ((HealthIssue)r.Tag).RuleId == idOrRule);
        row.Selected = true;
    }

    private static IEnumerable<Control> All(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (var nested in All(child)) { yield return nested; }
        }
    }

    private static T Get<T>(object owner, string field)
    {
        // Reads private fields by name, so renaming a field breaks these tests.
        return (T)owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
    }
}
