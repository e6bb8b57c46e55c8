/*
 * Four modal WinForms dialogs. Each one shows data the caller supplies, collects the user's choice
 * and exposes it through properties that the caller reads after the dialog closes. The preset
 * picker runs the caller's delete and rename callbacks at once, while the dialog is still open.
 * Applying a preset only records it. The smart-insert preview keeps its own copy of the source
 * plans that the user can reorder or trim. It redraws a heading tree, mapping source levels to
 * target levels, whenever the selected file or the target root level changes. The tender-package
 * and style-preview dialogs return the checked entries, and the style preview also returns which
 * action was chosen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PrideDor.WordAddIn.Core.SmartInsert;
using PrideDor.WordAddIn.Core.Styles;
using PrideDor.WordAddIn.Services;

namespace PrideDor.WordAddIn.Dialogs
{
    /// <summary>
    /// Lists saved style presets with their name, style count and last update time. Delete and
    /// rename take effect through the callbacks as soon as they are clicked. "Apply" only stores
    /// SelectedPreset and closes with OK, so the caller does the import.
    /// </summary>
    internal sealed class StylePresetForm : Form
    {
        private readonly ListView presets = new ListView();
        private readonly TextBox styleNames = new TextBox();
        private readonly TextBox presetName = new TextBox();
        /// <summary>
        /// Either callback may be null because both are invoked with ?. so a null delete callback
        /// still removes the row from the list, and a null rename callback leaves the name as it
        /// was.
        /// </summary>
        private readonly Action<StylePreset> deletePreset;
        private readonly Action<StylePreset, string> renamePreset;
        internal StylePresetForm(IReadOnlyList<StylePreset> availablePresets, Action<StylePreset> deletePreset, Action<StylePreset, string> renamePreset)
        {
            if (availablePresets == null) throw new ArgumentNullException(nameof(availablePresets));
            this.deletePreset = deletePreset;
            this.renamePreset = renamePreset;
            Text = "Word小黑盒 - 样式预设";
            Font = new Font("Microsoft YaHei UI", 9F);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(760, 530);

            var note = new Label { Text = "选择预设后，会先备份当前文档，再把上次保存的样式导入当前文档。不会自动重排正文。", ForeColor = Color.DarkRed, AutoSize = false, Bounds = new Rectangle(18, 16, 724, 38) };
            presets.Bounds = new Rectangle(18, 58, 724, 230);
            presets.View = View.Details; presets.FullRowSelect = true; presets.MultiSelect = false; presets.GridLines = true; presets.HideSelection = false;
            presets.Columns.Add("预设名称", 280); presets.Columns.Add("样式数", 90); presets.Columns.Add("最后更新", 220);
            // Rows keep the caller's order, and each row's Tag holds the preset object itself.
            for (int i = 0; i < availablePresets.Count; i++) AddPreset(availablePresets[i]);
            // The first row is preselected so that the details show and Apply works without a
            // click. The SelectedIndexChanged handler is not attached yet at this point, which is
            // why UpdateSelectedPresetDetails is called by hand at the end of the constructor.
            if (presets.Items.Count > 0) presets.Items[0].Selected = true;
            var stylesLabel = new Label { Text = "预设包含的样式：", AutoSize = true, Location = new Point(18, 302) };
            styleNames.Bounds = new Rectangle(18, 326, 724, 88); styleNames.Multiline = true; styleNames.ReadOnly = true; styleNames.ScrollBars = ScrollBars.Vertical; styleNames.BackColor = Color.White;
            var nameLabel = new Label { Text = "预设名称：", AutoSize = true, Location = new Point(18, 432) };
            presetName.Bounds = new Rectangle(90, 427, 300, 26);
            var rename = new Button { Text = "重命名", AutoSize = true, Location = new Point(400, 426) };
            rename.Click += (s, e) => {
                var preset = GetSelectedPreset(); if (preset == null) return;
                // The row text is reread from preset.Name after the callback, so it shows whatever
                // name the callback left on the preset. Any exception from the callback is shown
                // as a warning, and the row is left as it was.
                try { renamePreset?.Invoke(preset, presetName.Text); if (presets.SelectedItems.Count > 0) presets.SelectedItems[0].Text = preset.Name; }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Word小黑盒", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };
            var apply = new Button { Text = "应用预设", AutoSize = true, Location = new Point(650, 480) };
            apply.Click += (s, e) => {
                // With nothing selected a message is shown and the dialog stays open. Otherwise
                // the preset is recorded before DialogResult is set, so the caller sees it once
                // ShowDialog returns OK.
                var preset = GetSelectedPreset(); if (preset == null) { MessageBox.Show(this, "请先选择一个预设。", "Word小黑盒"); return; }
                SelectedPreset = preset; DialogResult = DialogResult.OK; Close();
            };
            var delete = new Button { Text = "删除预设", AutoSize = true, Location = new Point(534, 480) };
            delete.Click += (s, e) => {
                var preset = GetSelectedPreset(); if (preset == null) return;
                // The user must confirm with Yes. The callback runs first and the row is removed
                // only after it returns.
                if (MessageBox.Show(this, "确定删除预设“" + preset.Name + "”吗？不会删除原始参考文件。", "Word小黑盒", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                deletePreset?.Invoke(preset); presets.Items.Remove(presets.SelectedItems[0]);
            };
            // Cancel closes through DialogResult.Cancel without touching SelectedPreset, which
            // therefore stays null.
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, AutoSize = true, Location = new Point(450, 480) };
            // Double-clicking a row goes through the same path as the Apply button, including the
            // "select a preset first" message.
            presets.DoubleClick += (s, e) => apply.PerformClick();
            presets.SelectedIndexChanged += (s, e) => UpdateSelectedPresetDetails();
            Controls.Add(note); Controls.Add(presets); Controls.Add(stylesLabel); Controls.Add(styleNames); Controls.Add(nameLabel); Controls.Add(presetName); Controls.Add(rename); Controls.Add(cancel); Controls.Add(delete); Controls.Add(apply);
            // Filling the details here covers the preselection made before the handler existed.
            // With an empty list this clears both text boxes.
            AcceptButton = apply; CancelButton = cancel; UpdateSelectedPresetDetails();
        }
        /// <summary>
        /// This is null unless the dialog was closed through Apply.
        /// </summary>
        internal StylePreset SelectedPreset { get; private set; }
        private void AddPreset(StylePreset preset)
        {
            // The last-update time is shown to the minute, for example 2024-03-05 14:07 style
            // text, and the style count comes from the length of StyleNames.
            var item = new ListViewItem(preset.Name); item.SubItems.Add(preset.StyleNames.Count.ToString()); item.SubItems.Add(preset.UpdatedLocal.ToString("yyyy-MM-dd HH:mm")); item.Tag = preset; presets.Items.Add(item);
        }
        /// <summary>
        /// MultiSelect is off, so at most one row is selected. This returns null when no row is
        /// selected or when the Tag is not a StylePreset.
        /// </summary>
        private StylePreset GetSelectedPreset() { return presets.SelectedItems.Count == 0 ? null : presets.SelectedItems[0].Tag as StylePreset; }
        private void UpdateSelectedPresetDetails()
        {
            var preset = GetSelectedPreset();
            if (preset == null) { styleNames.Text = string.Empty; presetName.Text = string.Empty; return; }
            // The style names are joined with the Chinese enumeration comma into the read-only
            // multiline box.
            styleNames.Text = string.Join("、", preset.StyleNames);
            presetName.Text = preset.Name;
        }
    }

    /// <summary>
    /// Previews a batch insert of several source files. The user picks one target level for every
    /// file's top heading, reorders or removes files, and inspects each file's heading tree. The
    /// caller reads OrderedSources and SelectedTargetRootLevel after the dialog closes with OK.
    /// </summary>
    internal sealed class SmartInsertPreviewForm : Form
    {
        /// <summary>
        /// This is the working order of the files, which is also the insertion order. The list box
        /// is always rebuilt from it, so list-box index i refers to sources[i].
        /// </summary>
        private readonly List<StructuredContentSourcePlan> sources;
        private readonly ComboBox targetRoot;
        private readonly ListBox sourceList;
        private readonly TreeView outline;
        private readonly Label summary;
        private readonly Label selectedSummary;
        private readonly Button moveUp;
        private readonly Button moveDown;
        private readonly Button remove;
        private readonly Button insert;

        internal SmartInsertPreviewForm(
            IReadOnlyList<StructuredContentSourcePlan> sourcePlans,
            int suggestedTargetRootLevel,
            int? surroundingHeadingLevel)
        {
            // The dialog refuses a null list, an empty list or any null entry. The entries are
            // copied into a new list, so reordering here never changes the caller's list.
            if (sourcePlans == null) throw new ArgumentNullException(nameof(sourcePlans));
            if (sourcePlans.Count == 0) throw new ArgumentException("至少需要一个来源文件。", nameof(sourcePlans));
            sources = new List<StructuredContentSourcePlan>(sourcePlans.Count);
            for (int i = 0; i < sourcePlans.Count; i++)
                sources.Add(sourcePlans[i] ?? throw new ArgumentException("来源文件列表不能包含空项。", nameof(sourcePlans)));

            Text = "Word小黑盒 - 批量智能插入";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(980, 640);
            FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;

            var note = new Label {
                AutoSize = false, Location = new Point(18, 14), Size = new Size(944, 42), ForeColor = Color.DarkRed,
                Text = "文件将按左侧顺序连续插入。每个文件的最高级标题映射到同一目标层级；无标题文件会先用文件名创建标题。来源样式不会导入，执行前只创建一次备份。"
            };
            // Shows the heading level of the section at the cursor, or a note that the content
            // goes in at the document's top level when no heading precedes the cursor.
            var where = new Label { AutoSize = true, Location = new Point(18, 64), Text = surroundingHeadingLevel.HasValue ? "光标所在章节：标题 " + surroundingHeadingLevel.Value : "光标前未检测到标题，按文档顶层插入" };
            var rootLabel = new Label { AutoSize = true, Location = new Point(18, 97), Text = "各文件最高级标题插入为：" };
            targetRoot = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(205, 92), Width = 120 };
            // The deepest relative heading depth across all files decides how many target levels
            // are offered. This is so that the most deeply nested file still maps inside the range
            // the mapper allows.
            int maximumDepth = 0;
            for (int i = 0; i < sources.Count; i++) maximumDepth = Math.Max(maximumDepth, sources[i].Plan.MaximumRelativeDepth);
            int maximumTargetLevel = HeadingLevelMapper.GetMaximumTargetRootLevelByDepth(maximumDepth);
            for (int level = 1; level <= maximumTargetLevel; level++) targetRoot.Items.Add(new HeadingLevelOption(level));
            // The suggested level is clamped into the offered range. For example, with 3 levels
            // offered, a suggestion of 5 gives index Min(2, 4) = 2, which is "标题 3", and a
            // suggestion of 0 gives Max(0, -1) = 0, which is "标题 1".
            targetRoot.SelectedIndex = Math.Max(0, Math.Min(targetRoot.Items.Count - 1, suggestedTargetRootLevel - 1));
            // The handler is attached only after the initial selection, so it cannot fire before
            // sourceList and outline have been created.
            targetRoot.SelectedIndexChanged += (s, e) => RebuildOutline();
            summary = new Label { AutoSize = true, ForeColor = Color.DimGray, Location = new Point(350, 97) };

            var sourceLabel = new Label { AutoSize = true, ForeColor = Color.DimGray, Location = new Point(18, 132), Text = "文件顺序（即插入顺序）" };
            sourceList = new ListBox { Location = new Point(18, 156), Size = new Size(290, 390), IntegralHeight = false, HorizontalScrollbar = true };
            // Selecting another file refreshes the button states and redraws the tree for that
            // file.
            sourceList.SelectedIndexChanged += (s, e) => { UpdateButtons(); RebuildOutline(); };
            // Ctrl+Up and Ctrl+Down move the selected file, like the move-up and move-down
            // buttons.
            sourceList.KeyDown += SourceList_KeyDown;
            moveUp = new Button { Text = "上移", Size = new Size(82, 30), Location = new Point(18, 556) }; moveUp.Click += (s, e) => MoveSelected(-1);
            moveDown = new Button { Text = "下移", Size = new Size(82, 30), Location = new Point(106, 556) }; moveDown.Click += (s, e) => MoveSelected(1);
            remove = new Button { Text = "移除", Size = new Size(82, 30), Location = new Point(194, 556) }; remove.Click += (s, e) => RemoveSelected();

            var outlineLabel = new Label { AutoSize = true, ForeColor = Color.DimGray, Location = new Point(330, 132), Text = "所选文件标题树（来源层级 → 插入后层级）" };
            outline = new TreeView { Location = new Point(330, 156), Size = new Size(632, 390), FullRowSelect = true, HideSelection = false, ShowLines = true, ShowPlusMinus = true, ShowRootLines = true, ItemHeight = 24 };
            selectedSummary = new Label { AutoSize = false, ForeColor = Color.DimGray, Location = new Point(330, 554), Size = new Size(430, 48) };
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Size = new Size(88, 32), Location = new Point(774, 590) };
            // Because the insert button carries DialogResult.OK, clicking it closes the dialog
            // directly. The results are then read from the properties.
            insert = new Button { Text = "按顺序插入", DialogResult = DialogResult.OK, Size = new Size(100, 32), Location = new Point(862, 590) };

            Controls.Add(note); Controls.Add(where); Controls.Add(rootLabel); Controls.Add(targetRoot); Controls.Add(summary); Controls.Add(sourceLabel);
            Controls.Add(sourceList); Controls.Add(moveUp); Controls.Add(moveDown); Controls.Add(remove); Controls.Add(outlineLabel); Controls.Add(outline);
            Controls.Add(selectedSummary); Controls.Add(cancel); Controls.Add(insert);
            CancelButton = cancel; AcceptButton = insert;
            // RefreshSourceList selects the first file, which can already raise
            // SelectedIndexChanged. The explicit calls that follow make sure the summary, buttons
            // and tree are in step whether or not that event fired.
            RefreshSourceList(0); UpdateSummary(); UpdateButtons(); RebuildOutline();
        }

        /// <summary>
        /// The cast is valid because the combo box is a DropDownList, is filled only with
        /// HeadingLevelOption items and has its selection set in the constructor.
        /// </summary>
        internal int SelectedTargetRootLevel => ((HeadingLevelOption)targetRoot.SelectedItem).Level;
        /// <summary>
        /// Each read returns a fresh read-only copy in the current order, so later changes inside
        /// the form do not reach a list the caller already holds.
        /// </summary>
        internal IReadOnlyList<StructuredContentSourcePlan> OrderedSources => new List<StructuredContentSourcePlan>(sources).AsReadOnly();

        /// <summary>
        /// Pairs a heading level with its display text, so the combo box shows "标题 n" while the
        /// code reads the number back.
        /// </summary>
        private sealed class HeadingLevelOption
        {
            internal HeadingLevelOption(int level) { Level = level; }
            internal int Level { get; }
            public override string ToString() { return "标题 " + Level; }
        }

        /// <summary>
        /// Only Ctrl combined with Up or Down is handled here. Marking the event handled keeps the
        /// key from being processed further.
        /// </summary>
        private void SourceList_KeyDown(object sender, KeyEventArgs e)
        {
            if (!e.Control) return;
            if (e.KeyCode == Keys.Up) { MoveSelected(-1); e.Handled = true; }
            else if (e.KeyCode == Keys.Down) { MoveSelected(1); e.Handled = true; }
        }

        /// <summary>
        /// Moves the selected file one step. For example, with 3 files, selected index 1 and offset
        /// +1, the target index is 2, so the item is removed at 1 and inserted at 2, which swaps
        /// the two files. An offset that would leave the range, or having no selection, does
        /// nothing.
        /// </summary>
        private void MoveSelected(int offset)
        {
            int from = sourceList.SelectedIndex;
            int to = from + offset;
            if (from < 0 || to < 0 || to >= sources.Count) return;
            var item = sources[from];
            sources.RemoveAt(from);
            sources.Insert(to, item);
            // The list is rebuilt with the moved file selected, so the selection follows the file.
            // The totals do not change, but UpdateSummary also refreshes the buttons.
            RefreshSourceList(to);
            UpdateSummary();
        }

        private void RemoveSelected()
        {
            int selected = sourceList.SelectedIndex;
            // At least one file always remains, so the last file can never be removed.
            if (selected < 0 || sources.Count <= 1) return;
            sources.RemoveAt(selected);
            // The selection stays at the same position, or at the new last entry. For example,
            // removing index 2 of 3 files selects Min(2, 1) = 1.
            RefreshSourceList(Math.Min(selected, sources.Count - 1));
            UpdateSummary();
        }

        /// <summary>
        /// Rebuilds the list-box text from sources, numbered from 1, with a marker on files that
        /// get a heading made from their file name. BeginUpdate/EndUpdate in try/finally avoid a
        /// repaint for each item and always resume drawing.
        /// </summary>
        private void RefreshSourceList(int selectedIndex)
        {
            sourceList.BeginUpdate();
            try {
                sourceList.Items.Clear();
                for (int i = 0; i < sources.Count; i++)
                    sourceList.Items.Add((i + 1) + ". " + (sources[i].HasGeneratedHeading ? "[补标题] " : string.Empty) + sources[i].DisplayName);
            } finally { sourceList.EndUpdate(); }
            // Clearing the items drops the selection to -1. Setting it again here raises
            // SelectedIndexChanged, and RebuildOutline simply returns early while the index is -1.
            if (sources.Count > 0) sourceList.SelectedIndex = Math.Max(0, Math.Min(selectedIndex, sources.Count - 1));
        }

        private void UpdateSummary()
        {
            int paragraphs = 0, headings = 0;
            // The totals add up each file's effective paragraph and heading counts, so the figures
            // follow whatever files remain.
            for (int i = 0; i < sources.Count; i++) { paragraphs += sources[i].EffectiveParagraphCount; headings += sources[i].EffectiveHeadingCount; }
            summary.Text = string.Format("共 {0} 个文件、{1} 个段落、{2} 个标题", sources.Count, paragraphs, headings);
            insert.Enabled = sources.Count > 0;
            UpdateButtons();
        }

        /// <summary>
        /// "Up" is enabled unless the first file is selected, "Down" unless the last one is, and
        /// "Remove" only when something is selected and more than one file remains.
        /// </summary>
        private void UpdateButtons()
        {
            int selected = sourceList.SelectedIndex;
            moveUp.Enabled = selected > 0;
            moveDown.Enabled = selected >= 0 && selected < sources.Count - 1;
            remove.Enabled = selected >= 0 && sources.Count > 1;
        }

        /// <summary>
        /// Draws the selected file's headings as a tree under a node named after the file,
        /// labelling each one with its source level and its mapped target level. The tree is
        /// rebuilt from scratch every time.
        /// </summary>
        private void RebuildOutline()
        {
            // Nothing is drawn until both a target level and a file are selected, which also
            // covers the moment while the list is being refilled.
            if (targetRoot.SelectedItem == null || sourceList.SelectedIndex < 0) return;
            var source = sources[sourceList.SelectedIndex];
            var plan = source.Plan;
            int root = SelectedTargetRootLevel;
            outline.BeginUpdate();
            try {
                outline.Nodes.Clear();
                var fileNode = new TreeNode(source.DisplayName);
                outline.Nodes.Add(fileNode);
                if (source.HasGeneratedHeading)
                    fileNode.Nodes.Add(new TreeNode("[文件名 → H" + root + "]  " + source.GeneratedHeadingTitle));
                // The stack holds the most recent node at each depth, so stack[d] is the parent
                // for a heading of depth d + 1.
                var stack = new List<TreeNode>();
                for (int i = 0; i < plan.Items.Count; i++)
                {
                    var item = plan.Items[i];
                    // The target level comes from the mapper, using the heading's depth relative
                    // to the file's top heading and the chosen root level.
                    int target = HeadingLevelMapper.MapRelativeDepth(item.RelativeDepth, root);
                    var node = new TreeNode("[H" + item.HeadingLevel.Value + " → H" + target + "]  " + item.Text);
                    // Example for depths 0, 1, 1, 0, 2. A goes under the file (stack [A]). B goes
                    // under A ([A,B]). C trims the stack to [A] and goes under A ([A,C]). D trims
                    // the stack to [] and goes under the file ([D]). E has depth 2 but only one
                    // ancestor, so Min clamps it to 1 and E goes under D.
                    int parentDepth = Math.Min(item.RelativeDepth, stack.Count);
                    while (stack.Count > parentDepth) stack.RemoveAt(stack.Count - 1);
                    if (parentDepth == 0) fileNode.Nodes.Add(node);
                    else stack[parentDepth - 1].Nodes.Add(node);
                    stack.Add(node);
                }
                fileNode.Expand();
                // Every node is expanded, so the whole mapping is visible without clicking.
                outline.ExpandAll();
                // The summary below the tree repeats the file name and its counts, and marks when
                // a file-name heading is included.
                selectedSummary.Text = string.Format("所选：{0}\r\n{1} 个段落，其中 {2} 个标题{3}",
                    source.DisplayName, source.EffectiveParagraphCount, source.EffectiveHeadingCount,
                    source.HasGeneratedHeading ? "（含文件名标题）" : string.Empty);
            } finally { outline.EndUpdate(); }
        }
    }

    /// <summary>
    /// Asks which of the detected bid packages or lots should get response documents. At least one
    /// must be checked before the dialog closes with OK.
    /// </summary>
    internal sealed class TenderPackageSelectionForm : Form
    {
        private readonly CheckedListBox packages = new CheckedListBox();
        internal TenderPackageSelectionForm(IReadOnlyList<TenderPackageOption> detectedPackages)
        {
            // The dialog takes two or more options only. A null list or a single option throws
            // instead of opening the dialog.
            if (detectedPackages == null || detectedPackages.Count < 2) throw new ArgumentException("至少需要两个标包选项。", nameof(detectedPackages));
            Text = "Word小黑盒 - 选择参与的标包";
            Font = new Font("Microsoft YaHei UI", 9F);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(680, 430);
            var title = new Label { AutoSize = false, Bounds = new Rectangle(18, 16, 644, 46), Text = "检测到多个包或标段，请勾选本次要生成响应文件的标包。", Font = new Font(Font, FontStyle.Bold) };
            var note = new Label { AutoSize = false, Bounds = new Rectangle(18, 58, 644, 42), Text = "可多选。公共格式会保留，明确属于其他标包的格式会排除；请结合原文件页码核对。", ForeColor = Color.DimGray };
            packages.SetBounds(18, 104, 644, 246);
            packages.CheckOnClick = true;
            packages.HorizontalScrollbar = true;
            // All options start unchecked, and each one shows its ToString text. CheckOnClick lets
            // a single click toggle the box.
            foreach (var package in detectedPackages) packages.Items.Add(package, false);
            var select = new Button { Text = "全选", AutoSize = true, Location = new Point(18, 372) };
            select.Click += (sender, e) => {
                for (int i = 0; i < packages.Items.Count; i++) packages.SetItemChecked(i, true);
            };
            var ok = new Button { Text = "确认标包", AutoSize = true, Location = new Point(566, 372) };
            var cancel = new Button { Text = "取消", AutoSize = true, DialogResult = DialogResult.Cancel, Location = new Point(476, 372) };
            ok.Click += (sender, e) => {
                // CheckedItems follows list order, so the selected packages keep the order in
                // which they were detected.
                var selected = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Cast<TenderPackageOption>(packages.CheckedItems));
                // With nothing checked, a message is shown and the dialog stays open.
                if (selected.Length == 0) { MessageBox.Show(this, "请至少选择一个包或标段。", "Word小黑盒", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                SelectedPackages = selected; DialogResult = DialogResult.OK; Close();
            };
            Controls.Add(title); Controls.Add(note); Controls.Add(packages); Controls.Add(select); Controls.Add(cancel); Controls.Add(ok);
            AcceptButton = ok; CancelButton = cancel;
        }
        /// <summary>
        /// This is null unless the user confirmed with at least one package checked.
        /// </summary>
        internal IReadOnlyList<TenderPackageOption> SelectedPackages { get; private set; }
    }

    /// <summary>
    /// Shows how the reference's catalog styles differ from the current document's, lets the user
    /// tick the styles to import and choose the action: import to the style gallery, or apply to
    /// the document. SelectedStyleNames and SelectedAction are set only when the dialog closes
    /// with OK.
    /// </summary>
    internal sealed class StylePreviewForm : Form
    {
        /// <summary>
        /// Maps the property names reported in ChangedProperties to the labels shown in the
        /// "changes" column. Names missing from the map are shown exactly as given.
        /// </summary>
        private static readonly Dictionary<string, string> PropertyNames = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Key", "样式键" }, { "DisplayName", "样式名称" }, { "FontNameAscii", "西文字体" }, { "FontNameFarEast", "中文字体" },
            { "FontSize", "字号" }, { "Bold", "加粗" }, { "Italic", "倾斜" }, { "FontColor", "颜色" }, { "Underline", "下划线" },
            { "Alignment", "对齐" }, { "LeftIndent", "左缩进" }, { "RightIndent", "右缩进" }, { "FirstLineIndent", "首行缩进" },
            { "LineSpacing", "行距" }, { "LineSpacingRule", "行距规则" }, { "SpaceBefore", "段前" }, { "SpaceAfter", "段后" },
            { "KeepWithNext", "与下段同页" }, { "KeepTogether", "段中不分页" }, { "PageBreakBefore", "段前分页" },
            { "WidowControl", "孤行控制" }, { "QuickStyle", "快速样式" }, { "Priority", "样式优先级" }, { "Visibility", "可见性" }
        };
        /// <summary>
        /// This list is for information only; its rows carry the StyleConflictPreview in Tag.
        /// </summary>
        private readonly ListView conflicts = new ListView();
        /// <summary>
        /// This list has checkboxes. Its checked rows become SelectedStyleNames.
        /// </summary>
        private readonly ListView styles = new ListView();

        internal StylePreviewForm(
            IReadOnlyList<StyleConflictPreview> preview,
            IReadOnlyList<StyleDefinition> referenceStyles,
            IReadOnlyList<StyleDefinition> targetStyles,
            string title,
            bool allowApplyToDocument,
            IReadOnlyList<ImportableWordStyle> importableStyles)
        {
            // Only preview must be non-null. Null reference, target or importable style lists are
            // tolerated and treated as empty.
            if (preview == null) throw new ArgumentNullException(nameof(preview));
            Text = string.IsNullOrWhiteSpace(title) ? "Word小黑盒 - 参考文件样式" : title;
            Font = new Font("Microsoft YaHei UI", 9F);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(900, 640);

            var note = new Label { AutoSize = false, Bounds = new Rectangle(18, 14, 864, 40), ForeColor = Color.DarkRed,
                Text = "执行前会先备份当前文档。“导入到样式库”只更新样式并加入“开始 → 样式”；“应用到文档”还会让标题 1～4 和正文段落按新样式重新排版。" };
            var conflictLabel = new Label { AutoSize = true, Location = new Point(18, 60), Text = "样式差异（参考文件 → 当前文档）：" };
            conflicts.Bounds = new Rectangle(18, 84, 864, 190);
            conflicts.View = View.Details; conflicts.FullRowSelect = true; conflicts.GridLines = true; conflicts.MultiSelect = false; conflicts.HideSelection = false;
            conflicts.Columns.Add("样式", 110); conflicts.Columns.Add("受影响段落", 90); conflicts.Columns.Add("参考文件", 200); conflicts.Columns.Add("当前文档", 200); conflicts.Columns.Add("变化项", 260);
            for (int i = 0; i < preview.Count; i++)
            {
                var reference = FindByKey(referenceStyles, preview[i].Key);
                var target = FindByKey(targetStyles, preview[i].Key);
                // The row label uses the reference display name, then the target display name,
                // then the raw key, whichever is present first.
                var item = new ListViewItem(reference?.DisplayName ?? target?.DisplayName ?? preview[i].Key);
                item.SubItems.Add(preview[i].AffectedParagraphs.ToString());
                // When a style exists on only one side, that side's column shows the "missing"
                // marker from Describe.
                item.SubItems.Add(Describe(reference)); item.SubItems.Add(Describe(target));
                // For example, ChangedProperties ["Bold", "FontSize"] is shown as "加粗、字号", and an
                // empty list is shown as "无变化".
                item.SubItems.Add(preview[i].ChangedProperties.Count == 0 ? "无变化" : string.Join("、", System.Linq.Enumerable.Select(preview[i].ChangedProperties, name => PropertyNames.TryGetValue(name, out var label) ? label : name)));
                item.Tag = preview[i];
                conflicts.Items.Add(item);
            }

            var stylesLabel = new Label { AutoSize = true, Location = new Point(18, 288), Text = "勾选要导入的样式（所依赖的基准样式、链接样式会一并复制）：" };
            styles.Bounds = new Rectangle(18, 312, 864, 250);
            styles.View = View.Details; styles.CheckBoxes = true; styles.FullRowSelect = true; styles.GridLines = true; styles.HideSelection = false;
            styles.Columns.Add("样式名称", 220); styles.Columns.Add("类型", 70); styles.Columns.Add("字体", 200); styles.Columns.Add("字号", 70); styles.Columns.Add("说明", 280);
            // Display names of the reference catalog styles, compared case-insensitively under the
            // current culture. An importable style whose Name matches one of them is marked as
            // required for headings and body text.
            var required = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            if (referenceStyles != null) for (int i = 0; i < referenceStyles.Count; i++) if (!string.IsNullOrWhiteSpace(referenceStyles[i]?.DisplayName)) required.Add(referenceStyles[i].DisplayName);
            // Every importable style is added checked, so by default the whole list is imported.
            if (importableStyles != null) for (int i = 0; i < importableStyles.Count; i++) AddStyle(importableStyles[i], required.Contains(importableStyles[i]?.Name ?? string.Empty));

            var selectAll = new Button { Text = "全选", AutoSize = true, Location = new Point(18, 590) };
            selectAll.Click += (s, e) => SetAllChecked(true);
            var selectNone = new Button { Text = "全不选", AutoSize = true, Location = new Point(104, 590) };
            selectNone.Click += (s, e) => SetAllChecked(false);
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, AutoSize = true, Location = new Point(530, 590) };
            var import = new Button { Text = "导入到样式库", AutoSize = true, Location = new Point(616, 590) };
            import.Click += (s, e) => Choose(ReferenceStyleAction.ImportToGallery);
            // Applying to the document is available only when the caller allows it. Importing to
            // the gallery is the default Enter action.
            var apply = new Button { Text = "应用到文档", AutoSize = true, Location = new Point(752, 590), Enabled = allowApplyToDocument };
            apply.Click += (s, e) => Choose(ReferenceStyleAction.ApplyToDocument);
            Controls.Add(note); Controls.Add(conflictLabel); Controls.Add(conflicts); Controls.Add(stylesLabel); Controls.Add(styles);
            Controls.Add(selectAll); Controls.Add(selectNone); Controls.Add(cancel); Controls.Add(import); Controls.Add(apply);
            AcceptButton = import; CancelButton = cancel;
        }

        internal IReadOnlyList<string> SelectedStyleNames { get; private set; }
        /// <summary>
        /// This stays Cancel unless Choose runs, so closing by Cancel or the window frame reports
        /// no action.
        /// </summary>
        internal ReferenceStyleAction SelectedAction { get; private set; } = ReferenceStyleAction.Cancel;

        private void AddStyle(ImportableWordStyle style, bool required)
        {
            // Styles that are null or have a blank name are skipped and get no row.
            if (style == null || string.IsNullOrWhiteSpace(style.Name)) return;
            var notes = new List<string>();
            if (required) notes.Add("标题/正文必需");
            if (style.InUse) notes.Add("参考文件中已使用");
            if (style.QuickStyle) notes.Add("快速样式");
            notes.Add(style.BuiltIn ? "内置" : "自定义");
            var item = new ListViewItem(style.Name) { Checked = true, Tag = style };
            item.SubItems.Add(style.TypeName ?? string.Empty);
            item.SubItems.Add(style.FontName ?? string.Empty);
            // The size is shown only when it lies strictly between 0 and 9999999, with at most one
            // decimal place. For example, 10.5 shows as "10.5" and 12 shows as "12"; anything
            // outside that range leaves the cell blank.
            item.SubItems.Add(style.FontSize > 0 && style.FontSize < 9999999 ? style.FontSize.ToString("0.#") : string.Empty);
            item.SubItems.Add(string.Join("、", notes));
            styles.Items.Add(item);
        }

        private void SetAllChecked(bool value)
        {
            for (int i = 0; i < styles.Items.Count; i++) styles.Items[i].Checked = value;
        }

        private void Choose(ReferenceStyleAction action)
        {
            // CheckedItems follows list order, so the names keep the order the reader gave them.
            var names = new List<string>();
            // The row text equals the style's Name, so the caller gets names it can match against
            // the importable styles.
            foreach (ListViewItem item in styles.CheckedItems) names.Add(item.Text);
            // With nothing checked, a message is shown and the dialog stays open with no result
            // set.
            if (names.Count == 0) { MessageBox.Show(this, "请至少选择一个要导入的样式。", "Word小黑盒", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            SelectedStyleNames = names.AsReadOnly(); SelectedAction = action; DialogResult = DialogResult.OK; Close();
        }

        /// <summary>
        /// Linear search that returns the first non-null definition whose Key equals the given key
        /// exactly, or null when there is none or the list is null.
        /// </summary>
        private static StyleDefinition FindByKey(IReadOnlyList<StyleDefinition> definitions, string key)
        {
            if (definitions == null) return null;
            for (int i = 0; i < definitions.Count; i++) if (definitions[i] != null && definitions[i].Key == key) return definitions[i];
            return null;
        }

        /// <summary>
        /// Shows the far-east font, the ASCII font, the size in points and the space before and
        /// after as stored, for example "宋体 / Times New Roman，12 磅，段前 0 段后 6".
        /// </summary>
        private static string Describe(StyleDefinition definition)
        {
            if (definition == null) return "（缺少）";
            return string.Format("{0} / {1}，{2} 磅，段前 {3} 段后 {4}", definition.FontNameFarEast, definition.FontNameAscii, definition.FontSize, definition.SpaceBefore, definition.SpaceAfter);
        }
    }
}
