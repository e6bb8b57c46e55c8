/*
 * Runs a health inspection of the active Word document from a task-pane panel, lists the findings,
 * and lets the user locate, repair or ignore them. A scan click captures the optional selection or
 * table range, takes the shared add-in operation lock, and runs the scanner synchronously with a
 * progress callback that pumps messages so cancellation can be clicked. The resulting
 * InspectionSession is the shared state that RefreshIssues filters into the list and that
 * UpdateSelection reads to enable buttons and fill the details box. Locate and repair first check
 * the active document's identity and fingerprint against the session. Repairs run in one Word undo
 * scope, then mark the results stale and rescan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrideDor.WordAddIn.Core.Health;
using PrideDor.WordAddIn.Services;
using WordApplication = Microsoft.Office.Interop.Word.Application;
using WordDocument = Microsoft.Office.Interop.Word.Document;
using WordSelectionType = Microsoft.Office.Interop.Word.WdSelectionType;
using WordStoryType = Microsoft.Office.Interop.Word.WdStoryType;

namespace PrideDor.WordAddIn.Health;

/// <summary>
/// All work, including the long scan, runs on the UI thread; the only concurrency is re-entry
/// through DoEvents, which the scanRunning flag and the operation lock guard against.
/// </summary>
internal sealed class DocumentHealthControl : System.Windows.Forms.UserControl
{
    /// <summary>
    /// Used for ActiveDocument, Selection, Documents.Count, the Word status bar and as the owner of
    /// message boxes.
    /// </summary>
    private readonly WordApplication application;
    /// <summary>
    /// The scanner, locator and repairer are created once per control and reused for every scan,
    /// locate and repair.
    /// </summary>
    private readonly DocumentHealthScanner scanner;
    private readonly DocumentHealthLocator locator;
    private readonly DocumentHealthRepairer repairer;
    private readonly System.Windows.Forms.Label documentLabel;
    private readonly System.Windows.Forms.Label scopeLabel;
    private readonly System.Windows.Forms.Label summaryLabel;
    private readonly System.Windows.Forms.Label statusLabel;
    private readonly System.Windows.Forms.ComboBox categoryFilter;
    private readonly System.Windows.Forms.ComboBox resultFilter;
    private readonly System.Windows.Forms.ListView issueList;
    private readonly System.Windows.Forms.TextBox details;
    private readonly System.Windows.Forms.Button scanButton;
    private readonly System.Windows.Forms.Button cancelButton;
    private readonly System.Windows.Forms.Button locateButton;
    private readonly System.Windows.Forms.Button repairButton;
    private readonly System.Windows.Forms.Button repairCategoryButton;
    private readonly System.Windows.Forms.Button ignoreButton;
    private readonly System.Windows.Forms.FlowLayoutPanel scanOptionsBar;
    private readonly System.Windows.Forms.ComboBox scanScope;
    /// <summary>
    /// Filled by AddScanCategory in the constructor; its checked keys become the category set
    /// passed to the scanner.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<HealthCategory, System.Windows.Forms.CheckBox> scanCategoryChecks;
    /// <summary>
    /// Null until the first completed scan. It is replaced only when a scan finishes, and it can be
    /// marked stale in place, which disables every per-issue action.
    /// </summary>
    private InspectionSession? session;
    /// <summary>
    /// Set by the cancel button or RequestCancellation and read through the lambda given to the
    /// scanner. It is reset both when a scan starts and in its finally block.
    /// </summary>
    private bool cancellationRequested;
    /// <summary>
    /// True only between the start of a scan and its finally block; FocusCategory, ignore toggling
    /// and the enable logic in UpdateSelection and UpdateBatchButton all check it.
    /// </summary>
    private bool scanRunning;
    /// <summary>
    /// Set only after a successful scan, so a cancelled or failed "当前选择" scan does not relabel the
    /// earlier whole-document results in the summary.
    /// </summary>
    private string lastScanScope = "全文";

    /// <summary>
    /// Builds the layout top to bottom. AddScanCategory needs scanOptionsBar and scanCategoryChecks
    /// to exist first, and the final RefreshDocumentName call decides whether the scan button
    /// starts enabled.
    /// </summary>
    internal DocumentHealthControl(WordApplication application)
    {
        this.application = application ?? throw new ArgumentNullException(nameof(application));
        scanner = new DocumentHealthScanner();
        locator = new DocumentHealthLocator(application);
        repairer = new DocumentHealthRepairer();
        BackColor = System.Drawing.Color.White;
        Font = System.Drawing.SystemFonts.MessageBoxFont;
        Padding = new System.Windows.Forms.Padding(10);

        // One column and nine rows. The row styles added below are matched by index to the
        // Controls.Add calls at the end of the constructor.
        var layout = new System.Windows.Forms.TableLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 9,
            BackColor = System.Drawing.Color.White
        };
        layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        // Row 5 holds the issue list and takes all height left over after the fixed and auto-sized
        // rows.
        layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100f));
        // Row 6 is the details box, fixed at 150 pixels so long descriptions scroll instead of
        // pushing the list.
        layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 150f));
        layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));

        documentLabel = new System.Windows.Forms.Label
        {
            AutoSize = true,
            Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold),
            Margin = new System.Windows.Forms.Padding(0, 0, 0, 4),
            Text = "当前文档"
        };
        scopeLabel = new System.Windows.Forms.Label
        {
            AutoSize = true,
            ForeColor = System.Drawing.Color.DimGray,
            Margin = new System.Windows.Forms.Padding(0, 0, 0, 8),
            Text = "范围：正文、表格、正文文本框（不含页眉页脚、脚注和尾注）"
        };
        // Wrapping lets the six buttons fall onto a second line when the pane is narrow.
        var actions = new System.Windows.Forms.FlowLayoutPanel
        {
            AutoSize = true,
            Dock = System.Windows.Forms.DockStyle.Fill,
            FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight,
            Margin = new System.Windows.Forms.Padding(0, 0, 0, 8),
            WrapContents = true
        };
        // Only the scan button starts enabled; the rest wait for a selected issue and are switched
        // on by UpdateSelection.
        scanButton = new System.Windows.Forms.Button { AutoSize = true, Text = "开始检查" };
        cancelButton = new System.Windows.Forms.Button { AutoSize = true, Text = "取消", Enabled = false };
        locateButton = new System.Windows.Forms.Button { AutoSize = true, Text = "定位问题", Enabled = false };
        repairButton = new System.Windows.Forms.Button { AutoSize = true, Text = "修复选中项", Enabled = false };
        repairCategoryButton = new System.Windows.Forms.Button { AutoSize = true, Text = "修复同类", Enabled = false };
        ignoreButton = new System.Windows.Forms.Button { AutoSize = true, Text = "忽略此项", Enabled = false };
        scanButton.Click += (sender, args) => ScanActiveDocument();
        // The cancel handler only raises the flag. The scan stops when the scanner next calls the
        // cancellation callback, so the button is disabled to make repeated clicks do nothing.
        cancelButton.Click += (sender, args) =>
        {
            cancellationRequested = true;
            cancelButton.Enabled = false;
            statusLabel.Text = "正在取消，请等待当前 Word 对象读取完成…";
        };
        locateButton.Click += (sender, args) => LocateSelectedIssue();
        repairButton.Click += (sender, args) => RepairSelectedIssue();
        repairCategoryButton.Click += (sender, args) => RepairCurrentCategory();
        ignoreButton.Click += (sender, args) => ToggleIgnoreSelectedIssue();
        actions.Controls.Add(scanButton);
        actions.Controls.Add(cancelButton);
        actions.Controls.Add(locateButton);
        actions.Controls.Add(repairButton);
        actions.Controls.Add(repairCategoryButton);
        actions.Controls.Add(ignoreButton);

        // Must be initialised before the AddScanCategory calls below, which add to it.
        scanCategoryChecks = [];
        scanOptionsBar = new System.Windows.Forms.FlowLayoutPanel
        {
            AutoSize = true,
            Dock = System.Windows.Forms.DockStyle.Fill,
            FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight,
            Margin = new System.Windows.Forms.Padding(0, 0, 0, 6),
            WrapContents = true
        };
        scanOptionsBar.Controls.Add(new System.Windows.Forms.Label
        {
            AutoSize = true,
            Margin = new System.Windows.Forms.Padding(0, 5, 4, 0),
            Text = "范围："
        });
        scanScope = new System.Windows.Forms.ComboBox
        {
            DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList,
            Width = 92,
            Margin = new System.Windows.Forms.Padding(0, 0, 10, 0)
        };
        // The scope items are in the same order as the ScanScope enum; index 0 (whole document) is
        // the default, and TryCaptureScanTarget reads the Scope property, not the index.
        scanScope.Items.Add(new ScanScopeItem(ScanScope.Document, "全文"));
        scanScope.Items.Add(new ScanScopeItem(ScanScope.Selection, "当前选择"));
        scanScope.Items.Add(new ScanScopeItem(ScanScope.CurrentTable, "当前表格"));
        scanScope.SelectedIndex = 0;
        scanOptionsBar.Controls.Add(scanScope);
        scanOptionsBar.Controls.Add(new System.Windows.Forms.Label
        {
            AutoSize = true,
            Margin = new System.Windows.Forms.Padding(0, 5, 4, 0),
            Text = "检查项目："
        });
        // Each call adds a checkbox that starts checked, so a fresh pane scans all six categories.
        AddScanCategory(HealthCategory.Formatting, "格式");
        AddScanCategory(HealthCategory.Pagination, "页面");
        AddScanCategory(HealthCategory.Table, "表格");
        AddScanCategory(HealthCategory.Picture, "图片");
        AddScanCategory(HealthCategory.Cleanup, "清理");
        AddScanCategory(HealthCategory.Revision, "修订");

        var filters = new System.Windows.Forms.FlowLayoutPanel
        {
            AutoSize = true,
            Dock = System.Windows.Forms.DockStyle.Fill,
            FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight,
            Margin = new System.Windows.Forms.Padding(0, 0, 0, 6),
            WrapContents = true
        };
        summaryLabel = new System.Windows.Forms.Label
        {
            AutoSize = true,
            Margin = new System.Windows.Forms.Padding(0, 6, 12, 0),
            Text = "尚未检查"
        };
        categoryFilter = new System.Windows.Forms.ComboBox
        {
            DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList,
            Width = 120
        };
        // The item with a null category means "all categories"; RefreshIssues skips the category
        // filter for it.
        categoryFilter.Items.Add(new CategoryFilterItem(null, "全部问题"));
        categoryFilter.Items.Add(new CategoryFilterItem(HealthCategory.Formatting, "格式"));
        categoryFilter.Items.Add(new CategoryFilterItem(HealthCategory.Pagination, "页面"));
        categoryFilter.Items.Add(new CategoryFilterItem(HealthCategory.Table, "表格"));
        categoryFilter.Items.Add(new CategoryFilterItem(HealthCategory.Picture, "图片"));
        categoryFilter.Items.Add(new CategoryFilterItem(HealthCategory.Cleanup, "清理"));
        categoryFilter.Items.Add(new CategoryFilterItem(HealthCategory.Revision, "修订"));
        categoryFilter.SelectedIndex = 0;
        // Any change of either filter rebuilds the whole list from the session.
        categoryFilter.SelectedIndexChanged += (sender, args) => RefreshIssues();
        resultFilter = new System.Windows.Forms.ComboBox
        {
            DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList,
            Width = 112
        };
        // FocusCategory picks these by index, so 0 must stay Actionable and 1 must stay Pending.
        resultFilter.Items.Add(new ResultFilterItem(ResultFilter.Actionable, "重点问题"));
        resultFilter.Items.Add(new ResultFilterItem(ResultFilter.Pending, "全部待处理"));
        resultFilter.Items.Add(new ResultFilterItem(ResultFilter.Processed, "已处理"));
        resultFilter.Items.Add(new ResultFilterItem(ResultFilter.All, "全部"));
        resultFilter.SelectedIndex = 0;
        resultFilter.SelectedIndexChanged += (sender, args) => RefreshIssues();
        filters.Controls.Add(summaryLabel);
        filters.Controls.Add(resultFilter);
        filters.Controls.Add(categoryFilter);

        // Single selection keeps SelectedIssue simple: it reads only the first selected item.
        issueList = new BufferedListView
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            FullRowSelect = true,
            HideSelection = false,
            MultiSelect = false,
            View = System.Windows.Forms.View.Details
        };
        // The column order must match the order of SubItems added in RefreshIssues: category,
        // impact, title, location, status.
        issueList.Columns.Add("类别", 48);
        issueList.Columns.Add("级别", 72);
        issueList.Columns.Add("检查项", 130);
        issueList.Columns.Add("位置", 90);
        issueList.Columns.Add("状态", 68);
        // Every selection change recomputes the button states and the details text.
        issueList.SelectedIndexChanged += (sender, args) => UpdateSelection();
        // A double-click calls LocateSelectedIssue directly, bypassing the button's enabled state,
        // so that method repeats the checks itself.
        issueList.DoubleClick += (sender, args) => LocateSelectedIssue();

        details = new System.Windows.Forms.TextBox
        {
            BackColor = System.Drawing.Color.White,
            BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle,
            Dock = System.Windows.Forms.DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = System.Windows.Forms.ScrollBars.Vertical
        };
        // The label has a fixed height and ellipsis, so long progress or error texts do not reflow
        // the layout on every update.
        statusLabel = new System.Windows.Forms.Label
        {
            AutoEllipsis = true,
            AutoSize = false,
            Dock = System.Windows.Forms.DockStyle.Fill,
            ForeColor = System.Drawing.Color.DimGray,
            Height = 34,
            Text = "检查只读取文档，不会修改内容。"
        };
        var caveat = new System.Windows.Forms.Label
        {
            AutoSize = true,
            ForeColor = System.Drawing.Color.DimGray,
            Text = "默认显示必须处理和建议优化；排版提醒可在筛选中查看。详情会说明不处理的影响和处理范围。"
        };

        // The row indexes here line up with the RowStyles added above, for example the issue list
        // in row 5 with the 100 percent style.
        layout.Controls.Add(documentLabel, 0, 0);
        layout.Controls.Add(scopeLabel, 0, 1);
        layout.Controls.Add(actions, 0, 2);
        layout.Controls.Add(scanOptionsBar, 0, 3);
        layout.Controls.Add(filters, 0, 4);
        layout.Controls.Add(issueList, 0, 5);
        layout.Controls.Add(details, 0, 6);
        layout.Controls.Add(statusLabel, 0, 7);
        layout.Controls.Add(caveat, 0, 8);
        Controls.Add(layout);
        RefreshDocumentName();
    }

    /// <summary>
    /// Shows the active document's name and decides whether scanning is possible. A COM failure
    /// while reading the document disables scanning instead of throwing.
    /// </summary>
    internal void RefreshDocumentName()
    {
        WordDocument? document = null;
        try
        {
            // With no documents open, ActiveDocument would fail, so the count is checked first.
            if (application.Documents.Count == 0)
            {
                documentLabel.Text = "当前没有打开的文档";
                scanButton.Enabled = false;
                return;
            }

            document = application.ActiveDocument;
            documentLabel.Text = "当前文档：" + document.Name;
            // This is also called during a scan, from ScanActiveDocument, where scanRunning keeps
            // the button disabled until the scan's finally block.
            scanButton.Enabled = !scanRunning;
        }
        catch
        {
            documentLabel.Text = "无法读取当前文档";
            scanButton.Enabled = false;
        }
        finally
        {
            // Runs on every path, including the early return where document is still null.
            ComRelease.Final(document);
        }
    }

    /// <summary>
    /// Called when the task pane closes. Unlike the cancel button, it does nothing while no scan is
    /// running, so no flag is left set for a later scan.
    /// </summary>
    internal void RequestCancellation()
    {
        if (!scanRunning)
        {
            return;
        }

        cancellationRequested = true;
        cancelButton.Enabled = false;
        statusLabel.Text = "任务窗格已关闭，正在取消文档检查…";
    }

    /// <summary>
    /// Presets the scan checkboxes and the filters for one category without starting a scan. While
    /// a scan runs these controls are disabled, so the call is ignored.
    /// </summary>
    internal void FocusCategory(HealthCategory category)
    {
        if (scanRunning)
        {
            return;
        }

        // Index 0 is the "重点问题" filter, index 1 "全部待处理": cleanup findings are all notices,
        // which the first hides. The page category turns on page, table and image checks together
        // and shows all categories.
        resultFilter.SelectedIndex = category == HealthCategory.Cleanup ? 1 : 0;
        if (category == HealthCategory.Pagination)
        {
            foreach (var item in scanCategoryChecks)
            {
                item.Value.Checked = item.Key is HealthCategory.Pagination or HealthCategory.Table or HealthCategory.Picture;
            }
            categoryFilter.SelectedIndex = 0;
            return;
        }

        // For every other category, only its checkbox stays checked, and the category filter moves
        // to the matching item; if none matches, the filter keeps its current selection.
        SelectOnlyScanCategory(category);
        for (var index = 0; index < categoryFilter.Items.Count; index++)
        {
            if (categoryFilter.Items[index] is CategoryFilterItem item
                && item.Category == category)
            {
                categoryFilter.SelectedIndex = index;
                return;
            }
        }
    }

    /// <summary>
    /// Entered from the scan button and, after repairs, from RepairIssues. The order is categories,
    /// then target capture, then lock, then document, so each early exit leaves less to undo.
    /// </summary>
    private void ScanActiveDocument()
    {
        // An empty set would give a scan with nothing to check, so the user is warned instead.
        var selectedCategories = GetSelectedScanCategories();
        if (selectedCategories.Count == 0)
        {
            ShowWarning("请至少勾选一个检查项目。");
            return;
        }

        // The range is captured before the operation lock and before any controls are disabled, so
        // a failed capture leaves the UI unchanged.
        if (!TryCaptureScanTarget(out var scanTarget))
        {
            return;
        }

        // Only one add-in operation may run at a time. The scope is disposed after the scan, so a
        // nested ScanActiveDocument call from RepairIssues must come after that scope has been
        // released.
        if (!AddInContext.Operations.TryEnter("文档体检", out var operationScope))
        {
            ShowWarning("Word小黑盒正在执行“" + AddInContext.Operations.CurrentOperation + "”，请稍候。");
            return;
        }

        using (operationScope)
        {
            // Declared outside the try so the finally block can release whatever was obtained.
            WordDocument? document = null;
            var originalCursor = Cursor;
            try
            {
                // An early return here still runs the finally block, which restores the buttons
                // and clears the flags.
                if (application.Documents.Count == 0)
                {
                    ShowWarning("当前没有打开的 Word 文档。");
                    return;
                }

                document = application.ActiveDocument;
                // Set before the first DoEvents, so any handler that runs during message pumping
                // sees the scan as running.
                scanRunning = true;
                scanButton.Enabled = false;
                cancelButton.Enabled = true;
                locateButton.Enabled = false;
                repairButton.Enabled = false;
                repairCategoryButton.Enabled = false;
                ignoreButton.Enabled = false;
                categoryFilter.Enabled = false;
                resultFilter.Enabled = false;
                scanOptionsBar.Enabled = false;
                scanScope.Enabled = false;
                // Cleared here so a flag left from an earlier request cannot cancel this scan at
                // once.
                cancellationRequested = false;
                Cursor = System.Windows.Forms.Cursors.WaitCursor;
                statusLabel.ForeColor = System.Drawing.Color.DarkOrange;
                statusLabel.Text = "正在检查文档，请暂勿编辑当前文档；可以切换到其他程序。";
                application.StatusBar = "Word小黑盒：正在检查文档，请暂勿编辑当前文档…";
                // Pumps messages once so the disabled buttons, wait cursor and status text are
                // painted before the long synchronous scan begins.
                System.Windows.Forms.Application.DoEvents();
                // Starts at -1 so the first call, with completed 0 and percent 0, is reported (0 %
                // 25 is 0).
                var lastReported = -1;
                var uiPump = System.Diagnostics.Stopwatch.StartNew();
                // Captured before the scan so that processed history can be merged from it, and so
                // that on cancellation the earlier session stays in place unless it was already
                // marked stale.
                var previousSession = session;
                // Called by the scanner per unit of work. The percentage is shown only when it
                // changes and completed is a multiple of 25 or the last item; DoEvents runs at
                // most every 80 ms or at the end. For example, 50 of 200 gives 25%.
                Action<int, int> reportProgress = (completed, total) =>
                {
                    // A total of zero or less reports 0% instead of dividing by zero.
                    var percent = total <= 0 ? 0 : completed * 100 / total;
                    // With a total of 10, completed 1 to 9 are neither multiples of 25 nor the
                    // last item, so only completed 0 (0%) and 10 (100%) are shown; integer
                    // division makes 7 of 30 show 23%.
                    var shouldReport = percent != lastReported
                        && (completed % 25 == 0 || completed == total);
                    var shouldPump = uiPump.ElapsedMilliseconds >= 80 || completed == total;
                    if (!shouldReport && !shouldPump)
                    {
                        return;
                    }
                    if (shouldReport)
                    {
                        lastReported = percent;
                        // Capped at 100 in case completed ever exceeds total.
                        var progress = "正在检查文档… " + Math.Min(100, percent) + "%（请暂勿编辑当前文档）";
                        statusLabel.Text = progress;
                        application.StatusBar = "Word小黑盒：" + progress;
                    }
                    if (shouldPump)
                    {
                        uiPump.Restart();
                        // Keeps the pane responsive, which is what lets the cancel button set
                        // cancellationRequested while the scan runs on the UI thread.
                        System.Windows.Forms.Application.DoEvents();
                    }
                };
                // A target of null means whole-document scope; the ranged overload limits the scan
                // to the captured start and end offsets.
                var resultSession = scanTarget is null
                    ? scanner.Scan(document, selectedCategories, reportProgress, () => cancellationRequested)
                    : scanner.Scan(
                        document,
                        selectedCategories,
                        scanTarget.Start,
                        scanTarget.End,
                        reportProgress,
                        () => cancellationRequested);
                // Processed entries from the previous session, capped at 1000, are carried into
                // the new result, so fixed and ignored items from before stay visible under the
                // "已处理" filter as historical records.
                resultSession = resultSession.WithProcessedHistoryFrom(previousSession, 1000);
                // For a selection or table scope, the session is narrowed again to the captured
                // story and offsets, so issues the scanner reports just outside the range are
                // dropped.
                session = scanTarget is null
                    ? resultSession
                    : resultSession.WithinRange(scanTarget.StoryType, scanTarget.Start, scanTarget.End);
                // The scope label is stored only once the new session is in place, and is used by
                // CreateInspectionSummary in the summary line.
                lastScanScope = scanTarget?.Label ?? "全文";
                // scanRunning is still true here, so this refreshes the name but leaves the scan
                // button disabled.
                RefreshDocumentName();
                RefreshIssues();
                // After the first completed scan the button reads "重新检查".
                scanButton.Text = "重新检查";
                // Scanner warnings are appended after the completion message, each preceded by a
                // full-width semicolon.
                var warningText = session.Warnings.Count == 0
                    ? string.Empty
                    : "；" + string.Join("；", session.Warnings);
                statusLabel.Text = "检查完成。双击问题或点击“定位问题”可跳转。" + warningText;
            }
            catch (OperationCanceledException)
            {
                // Cancelling never replaces session. The message depends on whether the kept
                // session was already stale, as it is when a post-repair rescan is cancelled.
                statusLabel.Text = session?.Status == InspectionRunStatus.Stale
                    ? "检查已取消；原结果已经失效，请重新检查。"
                    : "检查已取消，未替换上一次有效结果。";
            }
            catch (Exception exception)
            {
                // Any other failure also keeps the previous session and is shown both in the
                // status line and in a dialog.
                statusLabel.Text = "检查失败：" + exception.Message;
                ShowWarning("文档检查未完成：" + exception.Message);
            }
            finally
            {
                // The cursor and colour are restored first, since the status-bar reset just below
                // can throw.
                Cursor = originalCursor;
                statusLabel.ForeColor = System.Drawing.Color.DimGray;
                try
                {
                    // Clearing the Word status bar can itself fail over COM, for example while
                    // Word is closing; the failure is swallowed so the rest of the cleanup still
                    // runs.
                    application.StatusBar = string.Empty;
                }
                catch
                {
                }
                // scanRunning is cleared before UpdateSelection, because canOperate there requires
                // it to be false.
                cancellationRequested = false;
                scanRunning = false;
                scanButton.Enabled = true;
                cancelButton.Enabled = false;
                categoryFilter.Enabled = true;
                resultFilter.Enabled = true;
                scanOptionsBar.Enabled = true;
                scanScope.Enabled = true;
                // Re-derives the per-issue buttons, which were all disabled at the start of the
                // scan.
                UpdateSelection();
                UpdateBatchButton();
                // The document reference is released on every path, including the early return.
                ComRelease.Final(document);
            }
        }
    }

    /// <summary>
    /// Rebuilds the list from the session using both filters, restores the previous selection where
    /// it still matches, and rewrites the summary. It runs after filter changes, scans, repairs,
    /// ignore toggles and stale marking.
    /// </summary>
    private void RefreshIssues()
    {
        // Captured before Items.Clear, which drops the current selection.
        var previousIssue = SelectedIssue;
        // BeginUpdate holds painting until EndUpdate in the finally block, which runs even on the
        // early return for a null session.
        issueList.BeginUpdate();
        try
        {
            issueList.Items.Clear();
            details.Clear();
            // All action buttons are switched off here; UpdateSelection in the finally block turns
            // them back on for whatever selection was restored.
            locateButton.Enabled = false;
            repairButton.Enabled = false;
            repairCategoryButton.Enabled = false;
            ignoreButton.Enabled = false;
            if (session is null)
            {
                summaryLabel.Text = "尚未检查";
                return;
            }

            // The dropdown counts are brought up to date before the list is filled.
            UpdateFilterCounts();
            // If either combo has no selection, the category filter is skipped and the result
            // filter falls back to Actionable, the default item.
            var filter = categoryFilter.SelectedItem as CategoryFilterItem;
            var status = resultFilter.SelectedItem as ResultFilterItem;
            IEnumerable<HealthIssue> visibleIssues = session.Issues
                .Where(item => MatchesResultFilter(item, status?.Filter ?? ResultFilter.Actionable));
            if (filter?.Category is not null)
            {
                visibleIssues = visibleIssues.Where(item => item.Category == filter.Category.Value);
            }

            foreach (var issue in visibleIssues)
            {
                var item = new System.Windows.Forms.ListViewItem(CategoryText(issue.Category));
                item.SubItems.Add(ImpactText(issue.Impact));
                item.SubItems.Add(issue.Title);
                item.SubItems.Add(LocationText(issue.Location));
                item.SubItems.Add(StatusText(issue));
                // Tag holds the session's own issue object, so SetStatus calls from repair or
                // ignore change what this row and the session both refer to.
                item.Tag = issue;
                // Status colours take precedence over impact colours: a Required issue that was
                // fixed shows green, not red, and only pending current-scan issues are coloured by
                // impact.
                if (issue.Status == HealthIssueStatus.Failed)
                {
                    item.ForeColor = System.Drawing.Color.Firebrick;
                }
                else if (issue.Status == HealthIssueStatus.Resolved)
                {
                    item.ForeColor = System.Drawing.Color.ForestGreen;
                }
                else if (issue.Status == HealthIssueStatus.Ignored || issue.IsHistorical)
                {
                    item.ForeColor = System.Drawing.Color.DimGray;
                }
                else if (issue.Impact == HealthImpactLevel.Required)
                {
                    item.ForeColor = System.Drawing.Color.Firebrick;
                }
                else if (issue.Impact == HealthImpactLevel.Recommended)
                {
                    item.ForeColor = System.Drawing.Color.DarkGoldenrod;
                }
                else
                {
                    item.ForeColor = System.Drawing.Color.DimGray;
                }
                issueList.Items.Add(item);
                // The selection is restored only when id, status and historical flag all match, so
                // a row whose state changed after a repair or ignore is not reselected.
                if (previousIssue is not null
                    && string.Equals(issue.Id, previousIssue.Id, StringComparison.Ordinal)
                    && issue.Status == previousIssue.Status
                    && issue.IsHistorical == previousIssue.IsHistorical)
                {
                    item.Selected = true;
                }
            }

            // The summary counts only pending issues from the current scan, whatever filter is
            // set; processed items are counted separately through ProcessedCount.
            var mustFixCount = session.Issues.Count(issue =>
                issue.IsPending && !issue.IsHistorical && issue.Impact == HealthImpactLevel.Required);
            var suggestedCount = session.Issues.Count(issue =>
                issue.IsPending && !issue.IsHistorical && issue.Impact == HealthImpactLevel.Recommended);
            var informationCount = session.Issues.Count(issue =>
                issue.IsPending && !issue.IsHistorical && issue.Impact == HealthImpactLevel.Notice);
            // For example "必须 2 · 建议 1 · 提醒 0 · 已处理 3" followed by either the stale marker or the
            // scope, statistics and duration.
            summaryLabel.Text = "必须 " + mustFixCount
                + " · 建议 " + suggestedCount
                + " · 提醒 " + informationCount
                + " · 已处理 " + session.ProcessedCount
                + (session.Status == InspectionRunStatus.Stale ? "（结果已失效）" : CreateInspectionSummary(session, lastScanScope));
        }
        finally
        {
            issueList.EndUpdate();
            // Runs after EndUpdate so button states and details match the restored selection.
            UpdateSelection();
        }
    }

    /// <summary>
    /// Enables batch repair for the selected issue's rule. This is the only place that turns
    /// repairCategoryButton on.
    /// </summary>
    private void UpdateBatchButton()
    {
        var selected = SelectedIssue;
        // Batch repair needs a live, non-stale session and a current, fixable selection that is
        // pending or failed. Historical items come from an earlier scan and cannot be acted on.
        repairCategoryButton.Enabled = !scanRunning
            && session is not null
            && session.Status != InspectionRunStatus.Stale
            && selected is not null
            && !selected.IsHistorical
            && selected.CanFix
            && CanRetryRepair(selected);
    }

    /// <summary>
    /// Rewrites each category item's count for the current result filter. Items are changed in
    /// place rather than replaced, so the selected index and its SelectedIndexChanged handler are
    /// not disturbed.
    /// </summary>
    private void UpdateFilterCounts()
    {
        for (var index = 0; index < categoryFilter.Items.Count; index++)
        {
            if (categoryFilter.Items[index] is not CategoryFilterItem item)
            {
                continue;
            }
            // The count for each category uses the current result filter, so the numbers in the
            // dropdown match what choosing that category would show.
            var status = resultFilter.SelectedItem as ResultFilterItem;
            var filter = status?.Filter ?? ResultFilter.Actionable;
            // This is only called from RefreshIssues after the null check on session, which makes
            // the null-forgiving operator hold.
            item.Count = item.Category is null
                ? session!.Issues.Count(issue => MatchesResultFilter(issue, filter))
                : session!.Issues.Count(issue => MatchesResultFilter(issue, filter) && issue.Category == item.Category.Value);
        }

        // Repaints the combo so the new counts appear in the item texts built by ToString.
        categoryFilter.Refresh();
    }

    /// <summary>
    /// Derives every per-issue control from the selected issue and the session: the locate, repair
    /// and ignore buttons, the ignore button's text and the details text.
    /// </summary>
    private void UpdateSelection()
    {
        var issue = SelectedIssue;
        // A stale session or a running scan blocks every action, though the list and details stay
        // visible.
        var canOperate = session is not null
            && session.Status != InspectionRunStatus.Stale
            && !scanRunning;
        // Locate applies only to pending, current-scan issues; fixed or ignored items have no
        // reliable target.
        locateButton.Enabled = issue is not null && !issue.IsHistorical && issue.IsPending && canOperate;
        // Repair needs a fixable issue whose status is Unresolved or Failed, so a failed repair
        // can be retried.
        repairButton.Enabled = issue is not null && !issue.IsHistorical && issue.CanFix
            && CanRetryRepair(issue) && canOperate;
        // Ignore toggles in both directions, so it is enabled for pending items and for items that
        // were ignored.
        ignoreButton.Enabled = issue is not null
            && !issue.IsHistorical
            && canOperate
            && (issue.IsPending || issue.Status == HealthIssueStatus.Ignored);
        // The ignore button's label flips to "恢复待处理" for an ignored issue, matching the two
        // branches in ToggleIgnoreSelectedIssue.
        ignoreButton.Text = issue is not null && issue.Status == HealthIssueStatus.Ignored
            ? "恢复待处理"
            : "忽略此项";
        // Optional lines for nearby text and the processing result are left out when blank. The
        // last line is a history note, the repairer's description for fixable issues, or a
        // manual-only note.
        details.Text = issue is null
            ? string.Empty
            : "级别：" + ImpactText(issue.Impact) + Environment.NewLine +
              "状态：" + StatusText(issue) + Environment.NewLine +
              "检查依据：" + issue.Description + Environment.NewLine +
              "不处理的影响：" + HealthImpactPolicy.Consequence(issue.RuleId) + Environment.NewLine +
              "位置：" + LocationText(issue.Location) + Environment.NewLine +
              (string.IsNullOrWhiteSpace(issue.Location.TextFingerprint) ? string.Empty : "附近内容：" + issue.Location.TextFingerprint + Environment.NewLine) +
              (string.IsNullOrWhiteSpace(issue.ProcessingMessage) ? string.Empty : "处理结果：" + issue.ProcessingMessage + Environment.NewLine) +
              (issue.IsHistorical
                  ? "说明：这是上一次检查的处理记录；如需定位或再次处理，请重新检查。"
                  : issue.CanFix
                      ? "处理方式：" + repairer.Describe(issue)
                      : "处理方式：仅定位，由用户确认处理");
        // Batch repair depends on the same selection, so it is recomputed on every selection
        // change.
        UpdateBatchButton();
    }

    /// <summary>
    /// Moves Word to the selected issue after checking that the active document is still the
    /// scanned one and unchanged. Its guard repeats the button conditions because a double-click
    /// reaches it directly.
    /// </summary>
    private void LocateSelectedIssue()
    {
        var issue = SelectedIssue;
        if (issue is null || session is null || issue.IsHistorical || !issue.IsPending
            || session.Status == InspectionRunStatus.Stale)
        {
            return;
        }

        // A double-click during a scan's DoEvents reaches this point, and the held operation lock
        // turns it away with a warning.
        if (!AddInContext.Operations.TryEnter("定位体检问题", out var operationScope))
        {
            ShowWarning("Word小黑盒正在执行“" + AddInContext.Operations.CurrentOperation + "”，请稍候。");
            return;
        }

        using (operationScope)
        {
            WordDocument? document = null;
            try
            {
                if (application.Documents.Count == 0)
                {
                    ShowWarning("原文档已经关闭，请重新打开并检查。");
                    return;
                }

                document = application.ActiveDocument;
                // The document identity and content fingerprint must both match the session.
                // Otherwise the stored offsets could point to the wrong text, so the results are
                // marked stale instead of being used.
                if (!string.Equals(session.DocumentIdentity, DocumentHealthScanner.GetDocumentIdentity(document), StringComparison.OrdinalIgnoreCase))
                {
                    ShowWarning("当前活动文档不是本次检查的文档。");
                    return;
                }
                if (!string.Equals(
                    scanner.CaptureFingerprint(document),
                    session.DocumentFingerprint,
                    StringComparison.Ordinal))
                {
                    MarkResultsStale("文档已在检查后发生变化，结果已失效，请重新检查。");
                    ShowWarning("文档内容已经变化。为避免定位到错误位置，请重新检查后再定位。");
                    return;
                }

                // The locator is called only after both checks pass, so stored offsets are used
                // only against the content they were measured on.
                locator.Locate(document, issue);
                statusLabel.Text = "已定位：“" + issue.Title + "”。";
            }
            catch (Exception exception)
            {
                // The failure is shown in the status line and in a dialog; the session is left as
                // it was.
                statusLabel.Text = "定位失败：" + exception.Message;
                ShowWarning(exception.Message);
            }
            finally
            {
                ComRelease.Final(document);
            }
        }
    }

    /// <summary>
    /// Repairs only the selected issue. The fingerprint check inside RepairIssues stops the repair
    /// if the document changed after the scan.
    /// </summary>
    private void RepairSelectedIssue()
    {
        var issue = SelectedIssue;
        if (issue is null || session is null || issue.IsHistorical || !issue.CanFix
            || !CanRetryRepair(issue))
        {
            return;
        }

        // The single issue is wrapped in a one-element collection so both repair paths share
        // RepairIssues.
        RepairIssues(
            [issue],
            "准备处理：“" + issue.Title + "”。\r\n\r\n" + repairer.Describe(issue));
    }

    /// <summary>
    /// Repairs every open issue that shares the selected issue's rule, in an order chosen to keep
    /// offsets valid.
    /// </summary>
    private void RepairCurrentCategory()
    {
        var selected = SelectedIssue;
        if (session is null || selected is null || !selected.CanFix || selected.IsHistorical
            || !CanRetryRepair(selected))
        {
            return;
        }

        // The group contains every non-historical, fixable, pending or failed issue with the same
        // rule. Within each object kind and name, issues are ordered from the highest start offset
        // down, so edits near the end do not shift the offsets of issues still to be repaired.
        var group = session.Issues
            .Where(issue => !issue.IsHistorical && CanRetryRepair(issue)
                && issue.CanFix && issue.RuleId == selected.RuleId)
            .OrderBy(issue => issue.Location.ObjectKind, StringComparer.Ordinal)
            .ThenBy(issue => issue.Location.ObjectName, StringComparer.Ordinal)
            .ThenByDescending(issue => issue.Location.Start)
            .ToArray();
        // Defensive: the selected issue itself passes the same filter, so this is empty only if
        // the session no longer contains it.
        if (group.Length == 0)
        {
            return;
        }

        // The confirmation text tells the user the group count and that processing goes from the
        // end of the document backwards.
        RepairIssues(
            group,
            "准备处理与“" + selected.Title + "”相同类型的 " + group.Length + " 项可修复问题。\r\n\r\n" +
            repairer.Describe(selected) + "\r\n\r\n系统将从文档末尾向前处理，避免文字替换造成位置偏移。");
    }

    /// <summary>
    /// Shared by single and batch repair: confirm, take the lock, verify the document, repair each
    /// issue in the order given inside one undo scope, then mark results stale and rescan if
    /// anything changed.
    /// </summary>
    private void RepairIssues(IReadOnlyList<HealthIssue> issues, string confirmationText)
    {
        // Nothing happens for a null or empty list, or when no scan has produced a session.
        if (issues is null || issues.Count == 0 || session is null)
        {
            return;
        }

        // Confirmation is asked before the operation lock is taken, so no operation is held open
        // while the modal dialog waits.
        if (WordUi.ShowMessage(
                application,
                confirmationText + "\r\n\r\n该操作可以使用 Word 的撤销命令整体恢复；若已开启修订，Word 会记录本次修改。是否继续？",
                issues.Count == 1 ? "确认修复体检问题" : "确认批量处理",
                System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Warning) != System.Windows.Forms.DialogResult.Yes)
        {
            return;
        }

        // The lock is taken only after the user agrees, and is held until the using block ends,
        // before the rescan.
        if (!AddInContext.Operations.TryEnter("修复体检问题", out var operationScope))
        {
            ShowWarning("Word小黑盒正在执行“" + AddInContext.Operations.CurrentOperation + "”，请稍候。");
            return;
        }

        // These counters are declared outside the using block because the rescan and toast after
        // it read them.
        var successCount = 0;
        var failedCount = 0;
        string? firstFailure = null;
        WordDocument? document = null;
        var originalCursor = Cursor;
        using (operationScope)
        {
            try
            {
                // Early returns leave both counters at zero, so neither the rescan nor the failure
                // warning after the block runs.
                if (application.Documents.Count == 0)
                {
                    ShowWarning("原文档已经关闭，请重新打开并检查。");
                    return;
                }

                document = application.ActiveDocument;
                // The identity and fingerprint checks match those in LocateSelectedIssue, so a
                // repair never applies stored offsets to other or edited content.
                if (!string.Equals(session.DocumentIdentity, DocumentHealthScanner.GetDocumentIdentity(document), StringComparison.OrdinalIgnoreCase))
                {
                    ShowWarning("当前活动文档不是本次检查的文档。");
                    return;
                }
                if (!string.Equals(
                    scanner.CaptureFingerprint(document),
                    session.DocumentFingerprint,
                    StringComparison.Ordinal))
                {
                    MarkResultsStale("文档已在检查后发生变化，请重新检查后再修复。");
                    ShowWarning("文档内容已经变化。为避免修改错误位置，请重新检查后再修复。");
                    return;
                }

                // Scan, filters and per-issue buttons are disabled during the repair; the finally
                // block re-enables them and lets UpdateSelection recompute the rest.
                scanButton.Enabled = false;
                locateButton.Enabled = false;
                repairButton.Enabled = false;
                repairCategoryButton.Enabled = false;
                ignoreButton.Enabled = false;
                categoryFilter.Enabled = false;
                resultFilter.Enabled = false;
                scanOptionsBar.Enabled = false;
                Cursor = System.Windows.Forms.Cursors.WaitCursor;
                statusLabel.Text = issues.Count == 1
                    ? "正在修复选中的问题…"
                    : "正在批量处理 " + issues.Count + " 项问题…";

                // All repairs in one batch share a single Word undo record, so one undo reverts
                // the whole group.
                using (new WordUndoScope(application, "Word小黑盒：修复体检问题"))
                {
                    // Issues are repaired in list order, which for a batch is the end-to-start
                    // order built in RepairCurrentCategory.
                    for (var index = 0; index < issues.Count; index++)
                    {
                        var issue = issues[index];
                        // Each failure is recorded on that issue and the loop goes on; the first
                        // message is kept for the final warning.
                        try
                        {
                            repairer.Repair(document, issue);
                            // An issue is marked Resolved only after Repair returns without
                            // throwing.
                            issue.SetStatus(HealthIssueStatus.Resolved);
                            successCount++;
                        }
                        catch (Exception exception)
                        {
                            issue.SetStatus(HealthIssueStatus.Failed, exception.Message);
                            failedCount++;
                            firstFailure ??= exception.Message;
                        }
                    }
                }

                // Refreshes the list so per-item results appear even if the rescan below is
                // cancelled or fails.
                RefreshIssues();
                // The status text promises a recheck only when at least one repair succeeded,
                // matching the condition after the using block.
                statusLabel.Text = successCount == 0
                    ? "没有问题被修复。"
                    : "已修复 " + successCount + " 项，正在重新检查文档…";
            }
            catch (Exception exception)
            {
                // Catches failures outside the per-issue try, such as the COM reads before the
                // loop or the undo scope itself; the counters keep whatever they had reached.
                statusLabel.Text = "修复失败：" + exception.Message;
                ShowWarning("未能修复该问题：" + exception.Message);
            }
            finally
            {
                Cursor = originalCursor;
                scanButton.Enabled = true;
                categoryFilter.Enabled = true;
                resultFilter.Enabled = true;
                scanOptionsBar.Enabled = true;
                // Brings the per-issue buttons back for the selected issue, now showing its new
                // status.
                UpdateSelection();
                UpdateBatchButton();
                // The document is released before the rescan, which takes its own reference.
                ComRelease.Final(document);
            }
        }

        // Runs after the using block has released the operation lock, because ScanActiveDocument
        // needs to enter it again. Offsets are invalid after any successful edit, so results are
        // marked stale before the rescan.
        if (successCount > 0)
        {
            // Marking stale first means that if the rescan is cancelled or fails, the old offsets
            // can no longer be used for locating or repairing.
            MarkResultsStale("文档已完成修复，正在重新检查结果…");
            ScanActiveDocument();
            // The rescan is synchronous, so the toast appears only after it has finished, been
            // cancelled or failed.
            WordUi.ShowToast(
                application,
                issues.Count == 1 ? "问题已修复" : "批量处理完成",
                "成功 " + successCount + " 项" + (failedCount == 0 ? string.Empty : "，跳过 " + failedCount + " 项"));
        }
        else if (failedCount > 0)
        {
            // When nothing succeeded, the first recorded failure message is shown, or a generic
            // retry hint if none was kept.
            ShowWarning("没有完成修复。" + (string.IsNullOrWhiteSpace(firstFailure) ? "请重新检查文档后再试。" : firstFailure));
        }
    }

    /// <summary>
    /// Switches the selected issue between Ignored and Unresolved in place and then redraws the
    /// list; nothing in the document changes.
    /// </summary>
    private void ToggleIgnoreSelectedIssue()
    {
        var issue = SelectedIssue;
        if (issue is null || issue.IsHistorical || session is null
            || session.Status == InspectionRunStatus.Stale || scanRunning)
        {
            return;
        }

        if (issue.Status == HealthIssueStatus.Ignored)
        {
            issue.SetStatus(HealthIssueStatus.Unresolved);
            statusLabel.Text = "已恢复为待处理：“" + issue.Title + "”。";
        }
        else if (issue.IsPending)
        {
            // Ignoring lasts only for this session; the next scan evaluates the issue again.
            issue.SetStatus(HealthIssueStatus.Ignored, "仅在本次检查结果中忽略；重新检查时会再次判断。");
            statusLabel.Text = "已忽略：“" + issue.Title + "”。重新检查时仍会再次判断。";
        }
        else
        {
            // Any other status, such as Resolved or Unsupported, leaves the issue alone and skips
            // the refresh.
            return;
        }
        // The refresh keeps the row selected only if it still matches the filter and its status,
        // so ignoring under the default filter drops the row from view.
        RefreshIssues();
    }

    /// <summary>
    /// Keeps the stale session so its list stays visible, but every action is disabled through the
    /// stale check, and the summary shows the invalid marker.
    /// </summary>
    private void MarkResultsStale(string message)
    {
        session?.MarkStale();
        RefreshIssues();
        statusLabel.Text = message;
    }

    /// <summary>
    /// Fixed, ignored and manual-only issues cannot be repaired again; failed ones can be retried.
    /// </summary>
    private static bool CanRetryRepair(HealthIssue issue)
        => issue is not null && issue.Status is HealthIssueStatus.Unresolved or HealthIssueStatus.Failed;

    /// <summary>
    /// Decides whether an issue is shown under a result filter; a null issue never matches.
    /// </summary>
    private static bool MatchesResultFilter(HealthIssue issue, ResultFilter filter)
    {
        if (issue is null)
        {
            return false;
        }

        // Any filter value not listed, namely All, matches every issue, including historical ones.
        return filter switch
        {
            ResultFilter.Actionable => issue.IsPending && !issue.IsHistorical && issue.Impact != HealthImpactLevel.Notice,
            ResultFilter.Pending => issue.IsPending && !issue.IsHistorical,
            ResultFilter.Processed => issue.IsProcessed,
            _ => true
        };
    }

    /// <summary>
    /// Processed statuses get their own text, with a history suffix for carried-over items;
    /// otherwise the text follows impact, so an unresolved Recommended issue shows "待确认".
    /// </summary>
    private static string StatusText(HealthIssue issue)
    {
        if (issue is null)
        {
            return string.Empty;
        }

        return issue.Status switch
        {
            HealthIssueStatus.Resolved => issue.IsHistorical ? "已修复（历史）" : "已修复",
            HealthIssueStatus.Ignored => issue.IsHistorical ? "已忽略（历史）" : "已忽略",
            HealthIssueStatus.Unsupported => "需人工处理",
            HealthIssueStatus.Failed => "修复失败",
            _ => issue.Impact switch
            {
                HealthImpactLevel.Required => "待处理",
                HealthImpactLevel.Recommended => "待确认",
                _ => "仅提醒"
            }
        };
    }

    /// <summary>
    /// Any impact other than Required or Recommended is shown as a layout reminder.
    /// </summary>
    private static string ImpactText(HealthImpactLevel impact) => impact switch
    {
        HealthImpactLevel.Required => "必须处理",
        HealthImpactLevel.Recommended => "建议优化",
        _ => "排版提醒"
    };

    /// <summary>
    /// Builds the tail of the summary line. A null session gives an empty string, and a session
    /// without statistics shows only the scope and its start time in local HH:mm.
    /// </summary>
    private static string CreateInspectionSummary(InspectionSession? value, string scanScopeText)
    {
        if (value?.Statistics is null)
        {
            return value is null ? string.Empty : " · " + scanScopeText + " · " + value.StartedAt.ToLocalTime().ToString("HH:mm");
        }

        var statistics = value.Statistics;
        // Durations under one second are shown in milliseconds, rounded up to at least 1, so a 0.3
        // ms scan shows "1毫秒" and 2.45 s shows "2.5秒".
        var elapsed = statistics.Elapsed.TotalSeconds < 1
            ? Math.Max(1, statistics.Elapsed.TotalMilliseconds).ToString("0") + "毫秒"
            : statistics.Elapsed.TotalSeconds.ToString("0.0") + "秒";
        // For example " · 全文 · 12页 · 表格3 · 嵌入对象5 · 2.5秒".
        return " · " + scanScopeText + " · " + statistics.PageCount + "页 · 表格" + statistics.TableCount
            + " · 嵌入对象" + statistics.InlineObjectCount + " · " + elapsed;
    }

    /// <summary>
    /// Turns the chosen scope into plain offsets. It returns true with a null target for the whole
    /// document, false after warning the user, or true with a target whose ints outlive the
    /// released COM objects.
    /// </summary>
    private bool TryCaptureScanTarget(out HealthScanTarget? target)
    {
        target = null;
        // With no selected item the scope falls back to the whole document.
        var scope = (scanScope.SelectedItem as ScanScopeItem)?.Scope ?? ScanScope.Document;
        if (scope == ScanScope.Document)
        {
            return true;
        }

        // All five COM references are declared outside the try so the finally block can release
        // whichever were obtained.
        Microsoft.Office.Interop.Word.Selection? selection = null;
        Microsoft.Office.Interop.Word.Range? range = null;
        Microsoft.Office.Interop.Word.Tables? tables = null;
        Microsoft.Office.Interop.Word.Table? table = null;
        Microsoft.Office.Interop.Word.Range? tableRange = null;
        try
        {
            if (application.Documents.Count == 0)
            {
                ShowWarning("当前没有打开的 Word 文档。");
                return false;
            }

            selection = application.Selection;
            range = selection.Range;
            // Only the main text story is supported. Headers, footnotes and text boxes outside the
            // body are rejected before any offsets are captured.
            if (range.StoryType != WordStoryType.wdMainTextStory)
            {
                ShowWarning("当前范围不在正文中，请把光标或选择范围放到正文后再检查。");
                return false;
            }

            if (scope == ScanScope.Selection)
            {
                // An empty range is accepted only when an inline or floating shape is selected.
                // The end offset is forced to at least start + 1, so the range is never empty.
                if (range.Start == range.End
                    && selection.Type != WordSelectionType.wdSelectionInlineShape
                    && selection.Type != WordSelectionType.wdSelectionShape)
                {
                    ShowWarning("请先选择一段正文、一个对象或一个表格，再使用“当前选择”。");
                    return false;
                }

                // Selecting 120 to 180 keeps those offsets; an empty range at 120 with a shape
                // selected becomes 120 to 121.
                target = new HealthScanTarget(
                    (int)range.StoryType,
                    range.Start,
                    Math.Max(range.Start + 1, range.End),
                    "当前选择");
                return true;
            }

            // The table scope is taken from the tables that intersect the selection's range.
            tables = range.Tables;
            if (tables.Count == 0)
            {
                ShowWarning("当前光标或选择范围不在表格中，无法使用“当前表格”。");
                return false;
            }

            // Word collections are 1-based; the first table touching the range is used.
            table = tables[1];
            tableRange = table.Range;
            // The table's own range is used, not the selection, so the scan covers the whole table
            // even when only one cell is selected.
            target = new HealthScanTarget(
                (int)tableRange.StoryType,
                tableRange.Start,
                tableRange.End,
                "当前表格");
            return true;
        }
        catch (System.Runtime.InteropServices.COMException exception)
        {
            ShowWarning("无法读取当前检查范围：" + exception.Message);
            return false;
        }
        finally
        {
            // References are released in the reverse order of acquisition, each whether or not it
            // was obtained.
            ComRelease.Final(tableRange);
            ComRelease.Final(table);
            ComRelease.Final(tables);
            ComRelease.Final(range);
            ComRelease.Final(selection);
        }
    }

    /// <summary>
    /// Null when nothing is selected or when the row's Tag is not a HealthIssue.
    /// </summary>
    private HealthIssue? SelectedIssue
    {
        get
        {
            return issueList.SelectedItems.Count == 0
                ? null
                : issueList.SelectedItems[0].Tag as HealthIssue;
        }
    }

    /// <summary>
    /// Shows a modal OK dialog owned by the Word application, titled with the add-in's name.
    /// </summary>
    private void ShowWarning(string message)
    {
        WordUi.ShowMessage(
            application,
            message,
            "Word小黑盒",
            System.Windows.Forms.MessageBoxButtons.OK,
            System.Windows.Forms.MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Each category can be added once; a second Add for the same key would throw from the
    /// dictionary.
    /// </summary>
    private void AddScanCategory(HealthCategory category, string text)
    {
        var check = new System.Windows.Forms.CheckBox
        {
            AutoSize = true,
            Checked = true,
            Margin = new System.Windows.Forms.Padding(3, 3, 5, 0),
            Text = text
        };
        scanCategoryChecks.Add(category, check);
        scanOptionsBar.Controls.Add(check);
    }

    /// <summary>
    /// Copies the checked keys into a new set, so later checkbox changes do not alter a scan
    /// already running.
    /// </summary>
    private HashSet<HealthCategory> GetSelectedScanCategories()
    {
        return new HashSet<HealthCategory>(scanCategoryChecks
            .Where(item => item.Value.Checked)
            .Select(item => item.Key));
    }

    /// <summary>
    /// A category with no checkbox leaves all checkboxes unchanged rather than clearing them.
    /// </summary>
    private void SelectOnlyScanCategory(HealthCategory category)
    {
        if (!scanCategoryChecks.ContainsKey(category))
        {
            return;
        }
        foreach (var item in scanCategoryChecks)
        {
            item.Value.Checked = item.Key == category;
        }
    }

    /// <summary>
    /// Any category outside the six shown here is labelled "其他".
    /// </summary>
    private static string CategoryText(HealthCategory category) => category switch
    {
        HealthCategory.Formatting => "格式",
        HealthCategory.Pagination => "页面",
        HealthCategory.Table => "表格",
        HealthCategory.Picture => "图片",
        HealthCategory.Cleanup => "清理",
        HealthCategory.Revision => "修订",
        _ => "其他"
    };

    /// <summary>
    /// Maps the location's object kind, compared ordinally and case-sensitively, to display text.
    /// Tables and table rows share one label, and any unknown kind falls back to the body offset.
    /// </summary>
    private static string LocationText(DocumentLocation location)
    {
        if (string.Equals(location.ObjectKind, "TextBox", StringComparison.Ordinal))
        {
            return "文本框 " + location.ObjectName;
        }

        if (string.Equals(location.ObjectKind, "Table", StringComparison.Ordinal)
            || string.Equals(location.ObjectKind, "TableRow", StringComparison.Ordinal))
        {
            return "表格 " + location.ObjectName;
        }

        if (string.Equals(location.ObjectKind, "PictureCaption", StringComparison.Ordinal))
        {
            return "图片 " + location.ObjectName;
        }

        if (string.Equals(location.ObjectKind, "InlinePicture", StringComparison.Ordinal))
        {
            return "嵌入图片 " + location.ObjectName;
        }

        if (string.Equals(location.ObjectKind, "FloatingPicture", StringComparison.Ordinal))
        {
            return "浮动图片 " + location.ObjectName;
        }

        // A paragraph with an object name is shown as a heading position; without a name, it is
        // shown as an ordinary body position.
        if (string.Equals(location.ObjectKind, "Paragraph", StringComparison.Ordinal))
        {
            return string.IsNullOrWhiteSpace(location.ObjectName)
                ? "正文位置 " + location.Start
                : "标题位置 " + location.Start;
        }

        return "正文位置 " + location.Start;
    }

    /// <summary>
    /// The combo shows ToString, so updating Count and refreshing the combo changes the visible
    /// label.
    /// </summary>
    private sealed class CategoryFilterItem(HealthCategory? category, string text)
    {
        internal HealthCategory? Category { get; } = category;
        internal string BaseText { get; } = text;
        internal int? Count { get; set; }
        /// <summary>
        /// Count stays null until the first scan, so labels show no number before then.
        /// </summary>
        public override string ToString() => Count is null ? BaseText : BaseText + "（" + Count.Value + "）";
    }

    /// <summary>
    /// The combo shows Text; Filter is what MatchesResultFilter receives.
    /// </summary>
    private sealed class ResultFilterItem(ResultFilter filter, string text)
    {
        internal ResultFilter Filter { get; } = filter;
        internal string Text { get; } = text;
        public override string ToString() => Text;
    }

    /// <summary>
    /// Pairs a scope with its display text for the scope combo.
    /// </summary>
    private sealed class ScanScopeItem(ScanScope scope, string text)
    {
        internal ScanScope Scope { get; } = scope;
        internal string Text { get; } = text;
        public override string ToString() => Text;
    }

    /// <summary>
    /// Holds the captured story and offsets as plain values, so no COM object is kept between
    /// capture and scan; a null label becomes empty.
    /// </summary>
    private sealed class HealthScanTarget(int storyType, int start, int end, string label)
    {
        internal int StoryType { get; } = storyType;
        internal int Start { get; } = start;
        internal int End { get; } = end;
        internal string Label { get; } = label ?? string.Empty;
    }

    /// <summary>
    /// Double buffering cuts flicker when the whole list is rebuilt on every refresh.
    /// </summary>
    private sealed class BufferedListView : System.Windows.Forms.ListView
    {
        internal BufferedListView()
        {
            DoubleBuffered = true;
        }
    }

    /// <summary>
    /// The member order matches the order of the result filter combo items, which FocusCategory
    /// sets by index.
    /// </summary>
    private enum ResultFilter
    {
        Actionable,
        Pending,
        Processed,
        All
    }

    /// <summary>
    /// Document means no target is captured; the other two scopes produce a HealthScanTarget.
    /// </summary>
    private enum ScanScope
    {
        Document,
        Selection,
        CurrentTable
    }
}
