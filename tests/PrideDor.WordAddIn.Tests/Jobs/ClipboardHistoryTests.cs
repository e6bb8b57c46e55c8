using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using PrideDor.WordAddIn.Tests.Harness;
using Xunit;
using SystemClipboard = System.Windows.Forms.Clipboard;

namespace PrideDor.WordAddIn.Tests.Jobs;

public class ClipboardHistoryTests
{
    /// <summary>
    /// Puts each text on the system clipboard as another program would and lets the add-in's
    /// 500 ms recording timer see it. Mono's clipboard hands text and RTF back within the process;
    /// a picture is not handed back (nor one copied in another program), so none is recorded here.
    /// </summary>
    private static void Copy(params string[] texts)
    {
        foreach (string text in texts)
        {
            SystemClipboard.SetText(text);
            var wait = Stopwatch.StartNew();
            while (wait.ElapsedMilliseconds < 700)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }

    /// <summary>
    /// Opens the pane through the ribbon and shows its control in a form, as the host docks it
    /// (a button outside a shown form ignores PerformClick); returns its list and buttons.
    /// </summary>
    private static (ListView List, Button[] Buttons) OpenPane(AddInSession session)
    {
        session.Click("OnClipboardHistory");
        var pane = session.AddIn.CustomTaskPanes.Single(p => p.Title == "超级剪贴板");
        Assert.True(pane.Visible);
        var frame = new Form { Text = pane.Title, ClientSize = new System.Drawing.Size(pane.Width, 500) };
        pane.Control.Dock = DockStyle.Fill;
        frame.Controls.Add(pane.Control);
        frame.Show();
        Application.DoEvents();
        var controls = All(pane.Control).ToList();
        return (controls.OfType<ListView>().Single(), controls.OfType<Button>().ToArray());
    }

    private static System.Collections.Generic.IEnumerable<Control> All(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (Control inner in All(child)) { yield return inner; }
        }
    }

    private static string[] Rows(ListView list)
    {
        return list.Items.Cast<ListViewItem>().Select(item => item.SubItems[0].Text + ":" + item.SubItems[1].Text).ToArray();
    }

    [Fact]
    public void PastesTheSecondEntryAsTextAtTheCursor()
    {
        using var session = new AddInSession();
        var document = session.NewDocument("甲乙", "丙");
        Copy("第一段\r\n复制", "第二段", "第二段");
        document.Range(1, 1).Select();

        var (list, buttons) = OpenPane(session);
        Assert.Equal(new[] { "文本:第二段", "文本:第一段 复制" }, Rows(list));
        list.Items[1].Selected = true;
        buttons.Single(b => b.Text == "只粘贴文字").PerformClick();

        Assert.Equal(new[] { "甲第一段", "复制乙", "丙" }, AddInSession.Paragraphs(document));
        Assert.Equal(7, session.Word.Selection.Start);
        Assert.Empty(session.Dialogs.Messages);

        object one = 1;
        document.Undo(ref one);
        Assert.Equal(new[] { "甲乙", "丙" }, AddInSession.Paragraphs(document));
    }

    /// <summary>The pane opened empty lists the first entry recorded and drops its empty notice.</summary>
    [Fact]
    public void WithNoEntrySelectedTheButtonsDoNothing()
    {
        using var session = new AddInSession();
        var document = session.NewDocument("甲乙");
        var (list, buttons) = OpenPane(session);
        var status = ((TableLayoutPanel)list.Parent).GetControlFromPosition(0, 3);
        Assert.StartsWith("还没有记录", status.Text);
        Copy("记录");
        document.Range(1, 1).Select();

        Assert.Equal(new[] { "文本:记录" }, Rows(list));
        Assert.Equal("选择一条记录，再点击上方按钮。", status.Text);
        list.Items[0].Selected = true;
        list.Items[0].Selected = false;
        Assert.All(buttons, b => Assert.False(b.Enabled));
        foreach (var button in buttons) { button.PerformClick(); }

        Assert.Equal(new[] { "甲乙" }, AddInSession.Paragraphs(document));
        Assert.Equal(1, session.Word.Selection.Start);
        Assert.Equal("记录", SystemClipboard.GetText());
        Assert.Empty(session.Dialogs.Messages);
    }
}
