using System;
using System.Drawing.Imaging;
using System.IO;
using PrideDor.WordAddIn.Services;
using Word = Microsoft.Office.Interop.Word;
using WordApplication = Microsoft.Office.Interop.Word.Application;

namespace PrideDor.WordAddIn.Clipboard;

/// <summary>
/// The "超级剪贴板" pane: lists the recorded entries, newest first. Selecting or double-clicking an
/// entry changes nothing; only the three buttons act on the selected entry.
/// </summary>
internal sealed class ClipboardHistoryControl : System.Windows.Forms.UserControl
{
    private readonly WordApplication application;
    private readonly ClipboardHistory history;
    private readonly System.Windows.Forms.ListView entryList;
    private readonly System.Windows.Forms.Button copyButton;
    private readonly System.Windows.Forms.Button pasteButton;
    private readonly System.Windows.Forms.Button pasteTextButton;
    private readonly System.Windows.Forms.Label statusLabel;

    internal ClipboardHistoryControl(WordApplication application, ClipboardHistory history)
    {
        this.application = application ?? throw new ArgumentNullException(nameof(application));
        this.history = history ?? throw new ArgumentNullException(nameof(history));
        BackColor = System.Drawing.Color.White;
        Font = System.Drawing.SystemFonts.MessageBoxFont;
        Padding = new System.Windows.Forms.Padding(10);

        var layout = new System.Windows.Forms.TableLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            BackColor = System.Drawing.Color.White
        };
        layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100f));
        layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));

        var titleLabel = new System.Windows.Forms.Label
        {
            AutoSize = true,
            Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold),
            Margin = new System.Windows.Forms.Padding(0, 0, 0, 8),
            Text = "最近 " + ClipboardHistory.MaximumEntries + " 条剪贴板记录"
        };
        var actions = new System.Windows.Forms.FlowLayoutPanel
        {
            AutoSize = true,
            Dock = System.Windows.Forms.DockStyle.Fill,
            FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight,
            Margin = new System.Windows.Forms.Padding(0, 0, 0, 8),
            WrapContents = true
        };
        copyButton = new System.Windows.Forms.Button { AutoSize = true, Text = "复制到剪贴板", Enabled = false };
        pasteButton = new System.Windows.Forms.Button { AutoSize = true, Text = "保留格式粘贴", Enabled = false };
        pasteTextButton = new System.Windows.Forms.Button { AutoSize = true, Text = "只粘贴文字", Enabled = false };
        copyButton.Click += (sender, args) => CopySelectedEntry();
        pasteButton.Click += (sender, args) => PasteSelectedEntry(true);
        pasteTextButton.Click += (sender, args) => PasteSelectedEntry(false);
        actions.Controls.Add(copyButton);
        actions.Controls.Add(pasteButton);
        actions.Controls.Add(pasteTextButton);

        entryList = new System.Windows.Forms.ListView
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            FullRowSelect = true,
            HideSelection = false,
            MultiSelect = false,
            View = System.Windows.Forms.View.Details
        };
        entryList.Columns.Add("类型", 64);
        entryList.Columns.Add("内容", 240);
        entryList.SelectedIndexChanged += (sender, args) => UpdateButtons();

        statusLabel = new System.Windows.Forms.Label
        {
            AutoEllipsis = true,
            AutoSize = false,
            Dock = System.Windows.Forms.DockStyle.Fill,
            ForeColor = System.Drawing.Color.DimGray,
            Height = 34,
            Text = "选择一条记录，再点击上方按钮。"
        };
        var caveat = new System.Windows.Forms.Label
        {
            AutoSize = true,
            ForeColor = System.Drawing.Color.DimGray,
            Text = "关闭任务窗格不会停止记录，退出 Word 后自动清空。"
        };

        layout.Controls.Add(titleLabel, 0, 0);
        layout.Controls.Add(actions, 0, 1);
        layout.Controls.Add(entryList, 0, 2);
        layout.Controls.Add(statusLabel, 0, 3);
        layout.Controls.Add(caveat, 0, 4);
        Controls.Add(layout);

        // The history keeps recording after the pane closes, so this handler is removed in
        // Dispose; otherwise the history would keep a disposed control alive and keep refreshing
        // it.
        history.Changed += HistoryChanged;
        RefreshEntries();
    }

    /// <summary>
    /// Null when nothing is selected or when the selected item's Tag is not a ClipboardEntry.
    /// </summary>
    private ClipboardEntry SelectedEntry
    {
        get
        {
            return entryList.SelectedItems.Count == 0
                ? null
                : entryList.SelectedItems[0].Tag as ClipboardEntry;
        }
    }

    /// <summary>
    /// Rebuilds the list from the history, keeping the selected entry selected while it is still
    /// recorded.
    /// </summary>
    internal void RefreshEntries()
    {
        // Read before Items.Clear, which drops the selection. It is restored by reference, so it
        // comes back only if the same entry object is still in the history.
        var selected = SelectedEntry;
        entryList.BeginUpdate();
        try
        {
            entryList.Items.Clear();
            foreach (var entry in history.Entries)
            {
                var item = new System.Windows.Forms.ListViewItem(new[] { entry.KindName, entry.Preview }) { Tag = entry };
                entryList.Items.Add(item);
                if (ReferenceEquals(entry, selected))
                {
                    item.Selected = true;
                }
            }
        }
        finally
        {
            entryList.EndUpdate();
        }

        // Only the empty-list hint is replaced once entries exist, so the result of the last copy
        // or paste stays shown across refreshes.
        if (entryList.Items.Count == 0)
        {
            statusLabel.Text = "还没有记录。在 Word 或其他程序中复制文字、表格或图片后会出现在这里。";
        }
        else if (statusLabel.Text.StartsWith("还没有记录", StringComparison.Ordinal))
        {
            statusLabel.Text = "选择一条记录，再点击上方按钮。";
        }

        // The selection may have gone with a removed entry, so the buttons are re-evaluated after
        // every rebuild.
        UpdateButtons();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            history.Changed -= HistoryChanged;
        }

        base.Dispose(disposing);
    }

    private void HistoryChanged(object sender, EventArgs args)
    {
        RefreshEntries();
    }

    private void UpdateButtons()
    {
        var entry = SelectedEntry;
        copyButton.Enabled = entry is not null;
        pasteButton.Enabled = entry is not null;
        // Text-only paste needs some text; a picture entry with empty Text can still be copied or
        // pasted with formatting.
        pasteTextButton.Enabled = entry is not null && entry.Text.Length > 0;
    }

    private void CopySelectedEntry()
    {
        var entry = SelectedEntry;
        if (entry is null)
        {
            return;
        }

        try
        {
            history.CopyToClipboard(entry);
            statusLabel.Text = "已复制到系统剪贴板：" + entry.KindName + "。";
        }
        catch (Exception exception)
        {
            ShowWarning("无法写入系统剪贴板：" + exception.Message);
        }
    }

    /// <summary>
    /// Pastes the selected entry at the cursor in one undo record. With formatting, rich text goes
    /// back on the clipboard and Word pastes it keeping its source formatting, and a picture is
    /// inserted as an inline picture; text only types the entry's text, with its line breaks as
    /// paragraphs.
    /// </summary>
    private void PasteSelectedEntry(bool keepFormatting)
    {
        var entry = SelectedEntry;
        if (entry is null)
        {
            return;
        }

        // Repeats the check behind the disabled button, so a stale click still cannot type an
        // empty string.
        if (!keepFormatting && entry.Text.Length == 0)
        {
            statusLabel.Text = "该记录没有可粘贴的文字。";
            return;
        }

        // Only one add-in operation runs at a time. A refused paste leaves the document untouched,
        // and an accepted one holds the scope until the using block ends.
        if (!AddInContext.Operations.TryEnter("超级剪贴板粘贴", out var operationScope))
        {
            ShowWarning("Word小黑盒正在执行“" + AddInContext.Operations.CurrentOperation + "”，请稍候。");
            return;
        }

        using (operationScope)
        {
            Word.Selection selection = null;
            try
            {
                if (application.Documents.Count == 0)
                {
                    ShowWarning("当前没有打开的 Word 文档。");
                    return;
                }

                selection = application.Selection;
                // Everything inside this scope forms one undo record, so a single undo removes the
                // whole paste.
                using (new WordUndoScope(application, keepFormatting ? "Word小黑盒：保留格式粘贴" : "Word小黑盒：只粘贴文字"))
                {
                    if (!keepFormatting || entry.Kind == ClipboardEntryKind.Text)
                    {
                        // Word uses '\r' as its paragraph mark. "\r\n" is folded first so it
                        // doesn't become two paragraphs: "a\r\nb\nc" becomes "a\rb\rc".
                        selection.TypeText(entry.Text.Replace("\r\n", "\r").Replace('\n', '\r'));
                    }
                    else if (entry.Kind == ClipboardEntryKind.Picture)
                    {
                        InsertPicture(selection, entry);
                    }
                    else
                    {
                        // Puts the entry back on the system clipboard for PasteAndFormat,
                        // replacing whatever the clipboard held before.
                        history.CopyToClipboard(entry);
                        selection.PasteAndFormat(Word.WdRecoveryType.wdFormatOriginalFormatting);
                    }
                }

                // Reached only when the paste did not throw; on failure the warning is shown and
                // the old status stays.
                statusLabel.Text = (keepFormatting ? "已保留格式粘贴：" : "已只粘贴文字：") + entry.Preview;
            }
            catch (Exception exception)
            {
                ShowWarning("粘贴未完成：" + exception.Message);
            }
            finally
            {
                ComRelease.Final(selection);
            }
        }
    }

    /// <summary>
    /// Word inserts pictures from a file, so the picture is written to a temporary PNG that is
    /// deleted afterwards. It replaces the selection, and the cursor is placed after it.
    /// </summary>
    private static void InsertPicture(Word.Selection selection, ClipboardEntry entry)
    {
        // The GUID in "N" format (32 hex digits, no hyphens) keeps concurrent or leftover temp
        // files from colliding.
        string path = Path.Combine(Path.GetTempPath(), "PrideDor-clipboard-" + Guid.NewGuid().ToString("N") + ".png");
        Word.Range range = null;
        Word.InlineShapes shapes = null;
        Word.InlineShape shape = null;
        Word.Range after = null;
        try
        {
            entry.Picture.Save(path, ImageFormat.Png);
            range = selection.Range;
            shapes = range.InlineShapes;
            // The interop signature takes these optional arguments by ref as objects. Not linking
            // and saving with the document embed the picture, which is what lets the temp file be
            // deleted right after.
            object linkToFile = false;
            object saveWithDocument = true;
            object imageRange = range;
            shape = shapes.AddPicture(path, ref linkToFile, ref saveWithDocument, ref imageRange);
            after = shape.Range;
            // Collapsing to the end of the new shape's range and selecting it puts the cursor just
            // after the picture.
            after.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
            after.Select();
        }
        finally
        {
            // Releases the COM objects in reverse order of acquisition. Those never assigned,
            // because an earlier step threw, are still null here.
            ComRelease.Final(after);
            ComRelease.Final(shape);
            ComRelease.Final(shapes);
            ComRelease.Final(range);
            // Runs even when saving or inserting failed. A file that is still in use is left in
            // the temp folder rather than turning a finished paste into an error.
            try
            {
                File.Delete(path);
            }
            catch (IOException)
            {
            }
        }
    }

    private void ShowWarning(string message)
    {
        WordUi.ShowMessage(
            application,
            message,
            "Word小黑盒",
            System.Windows.Forms.MessageBoxButtons.OK,
            System.Windows.Forms.MessageBoxIcon.Warning);
    }
}
