/*
 * A modal review dialog lists the candidate sections detected in a tender document and lets the
 * user pick one, compare its source pages with the outline items it produced, and uncheck items
 * before generation continues. The constructor copies the candidates, builds the layout and
 * selects the first entry, and that selection change rebuilds the tree and renders a preview
 * through the caller's renderPage delegate. Checking a tree node cascades to its descendants, and
 * the updatingChecks flag keeps programmatic changes from cascading again. On confirm, the checked
 * items are re-leveled and exposed through SelectedCandidate and SelectedItems with an OK result.
 * TenderPageRangeForm collects a start and end page, and the caller's createManualRange turns them
 * into a new candidate that is placed at the top of the list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PrideDor.WordAddIn.Services;

namespace PrideDor.WordAddIn.Dialogs
{
    internal sealed class TenderFrameworkReviewForm : Form
    {
        /// <summary>
        /// Private copy of the caller's list, so inserting manual candidates at index 0 leaves the
        /// caller's collection unchanged.
        /// </summary>
        private readonly List<TenderFrameworkCandidate> candidates;
        /// <summary>
        /// Called with a candidate's StartPage or an item's PageNumber; the returned image is then
        /// owned by the form and disposed when replaced or when the form is disposed.
        /// </summary>
        private readonly Func<int, Image> renderPage;
        private readonly Action<TenderFrameworkCandidate> locateSource;
        /// <summary>
        /// Receives the start and end pages confirmed in TenderPageRangeForm and returns the
        /// candidate to insert.
        /// </summary>
        private readonly Func<int, int, TenderFrameworkCandidate> createManualRange;
        private readonly ComboBox candidateList = new ComboBox();
        private readonly Label rangeLabel = new Label();
        private readonly PictureBox pagePreview = new PictureBox();
        private readonly TreeView outline = new TreeView();
        private readonly Label countLabel = new Label();
        /// <summary>
        /// True while code changes check states, so Outline_AfterCheck neither cascades nor
        /// recounts for each node touched.
        /// </summary>
        private bool updatingChecks;

        internal TenderFrameworkReviewForm(
            IReadOnlyList<TenderFrameworkCandidate> candidates,
            int pageCount,
            Func<int, Image> renderPage,
            Action<TenderFrameworkCandidate> locateSource,
            Func<int, int, TenderFrameworkCandidate> createManualRange)
        {
            // An empty list is rejected because the constructor ends by selecting index 0, and
            // confirming needs a candidate.
            if (candidates == null || candidates.Count == 0)
                throw new ArgumentException("至少需要一个候选章节。", nameof(candidates));
            this.candidates = new List<TenderFrameworkCandidate>(candidates);
            this.renderPage = renderPage ?? throw new ArgumentNullException(nameof(renderPage));
            this.locateSource = locateSource ?? throw new ArgumentNullException(nameof(locateSource));
            this.createManualRange = createManualRange ?? throw new ArgumentNullException(nameof(createManualRange));

            Text = "Word小黑盒 - 确认响应文件格式来源";
            Font = new Font("Microsoft YaHei UI", 9F);
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(1040, 660);
            ClientSize = new Size(1180, 760);
            ShowInTaskbar = false;

            var warning = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = 52,
                ForeColor = Color.DarkRed,
                Text = "请先核对左侧采购文件原页，再检查右侧将复制的完整格式模块。只有点击“确认并继续”才会进入样式与生成步骤；取消不会修改任何文档。" 
            };
            var candidatePanel = new Panel { Dock = DockStyle.Top, Height = 72 };
            var candidateLabel = new Label { AutoSize = true, Location = new Point(0, 8), Text = "候选章节：" };
            candidateList.DropDownStyle = ComboBoxStyle.DropDownList;
            candidateList.Location = new Point(82, 4);
            candidateList.Width = 510;
            // Runs for user picks and for the SelectedIndex assignments made in code;
            // ShowCandidate returns early when nothing is selected.
            candidateList.SelectedIndexChanged += (_, __) => ShowCandidate();
            rangeLabel.AutoSize = true;
            rangeLabel.ForeColor = Color.DimGray;
            rangeLabel.Location = new Point(82, 39);
            var locateButton = new Button { Text = "定位原文", AutoSize = true, Location = new Point(620, 3) };
            locateButton.Click += (_, __) =>
            {
                var candidate = GetCandidate();
                if (candidate != null) locateSource(candidate);
            };
            var pageRangeButton = new Button { Text = "修改页码范围…", AutoSize = true, Location = new Point(720, 3) };
            pageRangeButton.Click += (_, __) =>
            {
                var selected = GetCandidate();
                // With no selection the suggested range starts at page 1 and spans up to six
                // pages: pageCount 3 gives 1–3, pageCount 20 gives 1–6.
                int selectedStart = selected == null ? 1 : selected.StartPage;
                int selectedEnd = selected == null ? Math.Min(pageCount, selectedStart + 5) : selected.EndPage;
                using (var dialog = new TenderPageRangeForm(pageCount, selectedStart, selectedEnd))
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    var manual = createManualRange(dialog.StartPage, dialog.EndPage);
                    // The manual candidate goes first and is then selected, which rebuilds the
                    // tree for it; earlier candidates stay in the list.
                    this.candidates.Insert(0, manual);
                    BindCandidates();
                    candidateList.SelectedIndex = 0;
                }
            };
            candidatePanel.Controls.Add(candidateLabel);
            candidatePanel.Controls.Add(candidateList);
            candidatePanel.Controls.Add(rangeLabel);
            candidatePanel.Controls.Add(locateButton);
            candidatePanel.Controls.Add(pageRangeButton);

            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical };
            var preview = new Label
            {
                Dock = DockStyle.Top,
                Height = 28,
                Font = new Font(Font, FontStyle.Bold),
                Text = "招标文件原页预览"
            };
            pagePreview.Dock = DockStyle.Fill;
            pagePreview.BackColor = Color.FromArgb(238, 238, 238);
            pagePreview.BorderStyle = BorderStyle.FixedSingle;
            pagePreview.SizeMode = PictureBoxSizeMode.Zoom;
            // The Fill control is added before the top-docked header so the header takes its strip
            // first and the picture fills the rest; the same order is used for the other panels
            // below.
            split.Panel1.Controls.Add(pagePreview);
            split.Panel1.Controls.Add(preview);

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 40 };
            var selectAll = new Button { Text = "全选", AutoSize = true, Location = new Point(0, 6) };
            var clear = new Button { Text = "清除选择", AutoSize = true, Location = new Point(78, 6) };
            selectAll.Click += (_, __) => SetAllChecks(true);
            clear.Click += (_, __) => SetAllChecks(false);
            countLabel.AutoSize = true;
            countLabel.ForeColor = Color.DimGray;
            countLabel.Location = new Point(180, 11);
            bottom.Controls.Add(selectAll);
            bottom.Controls.Add(clear);
            bottom.Controls.Add(countLabel);

            var framework = new Label
            {
                Dock = DockStyle.Top,
                Height = 28,
                Font = new Font(Font, FontStyle.Bold),
                Text = "框架条目及对应格式（未匹配项将仅生成标题）"
            };
            outline.Dock = DockStyle.Fill;
            outline.CheckBoxes = true;
            outline.HideSelection = false;
            outline.AfterCheck += Outline_AfterCheck;
            outline.AfterSelect += Outline_AfterSelect;
            split.Panel2.Controls.Add(outline);
            split.Panel2.Controls.Add(bottom);
            split.Panel2.Controls.Add(framework);
            // Sized only once the form is displayed, so the split's client width reflects the real
            // window size.
            Shown += (_, __) => ConfigureSplitter(split);

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 52,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(0, 10, 0, 0)
            };
            var confirm = new Button { Text = "确认并继续", AutoSize = true };
            var cancel = new Button { Text = "取消", AutoSize = true, DialogResult = DialogResult.Cancel };
            confirm.Click += Confirm_Click;
            buttons.Controls.Add(confirm);
            buttons.Controls.Add(cancel);

            var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14) };
            content.Controls.Add(split);
            content.Controls.Add(candidatePanel);
            content.Controls.Add(warning);
            Controls.Add(content);
            Controls.Add(buttons);
            // Enter runs Confirm_Click; Cancel closes without setting SelectedCandidate or
            // SelectedItems, which then stay null.
            AcceptButton = confirm;
            CancelButton = cancel;

            BindCandidates();
            candidateList.SelectedIndex = 0;
        }

        /// <summary>
        /// Splits the width roughly evenly, favouring about 555 pixels for the preview. With 1148
        /// pixels available, minimum is 420, maximum 728 and desired 555; with 600 available,
        /// minimum, maximum and desired are all 300.
        /// </summary>
        private static void ConfigureSplitter(SplitContainer split)
        {
            int available = Math.Max(0, split.ClientSize.Width - split.SplitterWidth);
            if (available <= 0) return;
            int minimum = Math.Min(420, Math.Max(0, available / 2));
            int maximum = Math.Max(minimum, available - minimum);
            int desired = Math.Max(minimum, Math.Min(555, maximum));

            // Minimums are zeroed first so the new distance and the new minimums never conflict
            // with the old values while they change, then restored so the user cannot drag either
            // panel below the minimum.
            split.Panel1MinSize = 0;
            split.Panel2MinSize = 0;
            split.SplitterDistance = Math.Min(desired, available);
            split.Panel1MinSize = minimum;
            split.Panel2MinSize = minimum;
        }

        /// <summary>
        /// Set only by Confirm_Click; null after a cancel.
        /// </summary>
        internal TenderFrameworkCandidate SelectedCandidate { get; private set; }
        internal IReadOnlyList<TenderFrameworkItem> SelectedItems { get; private set; }

        /// <summary>
        /// Releases the last rendered preview, since the form owns every image returned by
        /// renderPage.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                var image = pagePreview.Image;
                pagePreview.Image = null;
                image?.Dispose();
            }
            base.Dispose(disposing);
        }

        private void BindCandidates()
        {
            // Suspends repainting while the list is refilled from the candidates field, which
            // matters after a manual candidate has been inserted.
            candidateList.BeginUpdate();
            try
            {
                candidateList.Items.Clear();
                for (int index = 0; index < candidates.Count; index++)
                    candidateList.Items.Add(candidates[index]);
            }
            finally
            {
                candidateList.EndUpdate();
            }
        }

        private TenderFrameworkCandidate GetCandidate()
        {
            // Yields null when nothing is selected; the callers check for that.
            return candidateList.SelectedItem as TenderFrameworkCandidate;
        }

        private void ShowCandidate()
        {
            var candidate = GetCandidate();
            if (candidate == null) return;
            rangeLabel.Text = "识别范围：第 " + candidate.StartPage + "～" + candidate.EndPage +
                              " 页，识别 " + candidate.Items.Count + " 个框架条目；已匹配 " +
                              candidate.Items.Count(item => item.HasMatchedFormat) + " 个正式格式";
            BuildTree(candidate);
            // Each candidate change resets the preview to that candidate's first page.
            ShowPreviewPage(candidate.StartPage);
        }

        private void Outline_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // The root node has no Tag and is ignored; unmatched items leave the current preview
            // in place.
            var item = e.Node?.Tag as TenderFrameworkItem;
            if (item != null && item.HasMatchedFormat)
                ShowPreviewPage(item.PageNumber);
        }

        private void ShowPreviewPage(int pageNumber)
        {
            // The new image is assigned before the old one is disposed, so the PictureBox never
            // holds a disposed image.
            var previousCursor = Cursor;
            try
            {
                Cursor = Cursors.WaitCursor;
                var image = renderPage(pageNumber);
                var old = pagePreview.Image;
                pagePreview.Image = image;
                old?.Dispose();
            }
            catch (Exception ex)
            {
                // On failure the preview is cleared so an older page is not mistaken for the one
                // requested, and the message points the user to the locate button instead.
                var old = pagePreview.Image;
                pagePreview.Image = null;
                old?.Dispose();
                MessageBox.Show(this,
                    "第 " + pageNumber + " 页预览生成失败，但仍可通过“定位原文”核对。\r\n\r\n" + ex.Message,
                    "Word小黑盒", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            finally
            {
                Cursor = previousCursor;
            }
        }

        private void BuildTree(TenderFrameworkCandidate candidate)
        {
            // Guards against any AfterCheck raised while nodes are recreated.
            updatingChecks = true;
            outline.BeginUpdate();
            try
            {
                outline.Nodes.Clear();
                var root = new TreeNode(candidate.Title) { Checked = true };
                outline.Nodes.Add(root);
                // stack[k] holds the most recent node at depth k, with the root at depth 0. An
                // item of level L is attached under stack[L-1]; skipped levels are filled with
                // the deepest open node, so an item deeper than its parent hangs under it.
                var stack = new List<TreeNode> { root };
                for (int i = 0; i < candidate.Items.Count; i++)
                {
                    var item = candidate.Items[i];
                    // Levels below 1 are treated as 1, so such items hang directly under the root.
                    int level = Math.Max(1, item.Level);
                    while (stack.Count > level) stack.RemoveAt(stack.Count - 1);
                    while (stack.Count < level) stack.Add(stack[stack.Count - 1]);
                    // For levels 1, 3, 2 as items A, B, C: A goes under root and the stack becomes
                    // root,A; for B the stack is padded to root,A,A and B goes under A; for C the
                    // stack is trimmed to root,A and C also goes under A.
                    var parent = stack[level - 1];
                    // The suffix shows the matched page or that only a heading will be generated,
                    // plus a package-specific marker when PackageKey is set; unmatched items are
                    // drawn in orange.
                    var node = new TreeNode(item.Text + (item.HasMatchedFormat
                        ? "  [已匹配：第" + item.PageNumber + "页]"
                        : "  [未找到格式：将仅生成标题]") +
                        (string.IsNullOrWhiteSpace(item.PackageKey) ? string.Empty : "  [标包专属]"))
                    { Checked = true, Tag = item, ForeColor = item.HasMatchedFormat ? SystemColors.WindowText : Color.DarkOrange };
                    parent.Nodes.Add(node);
                    // Pushing the new node makes it the parent for the next deeper item.
                    if (stack.Count == level) stack.Add(node);
                    else if (stack.Count > level) stack[level] = node;
                    else stack.Add(node);
                }
                root.Expand();
                outline.ExpandAll();
            }
            finally
            {
                outline.EndUpdate();
                updatingChecks = false;
            }
            // Counted after the guard is cleared, once the whole tree exists.
            UpdateCount();
        }

        private void Outline_AfterCheck(object sender, TreeViewEventArgs e)
        {
            // One user click cascades to every descendant, but a parent's check state is never
            // recomputed from its children.
            if (updatingChecks) return;
            updatingChecks = true;
            try { SetChildren(e.Node, e.Node.Checked); }
            finally { updatingChecks = false; }
            UpdateCount();
        }

        /// <summary>
        /// Recursively sets every descendant to the same state.
        /// </summary>
        private static void SetChildren(TreeNode node, bool value)
        {
            foreach (TreeNode child in node.Nodes)
            {
                child.Checked = value;
                SetChildren(child, value);
            }
        }

        /// <summary>
        /// Covers the root and all its descendants inside one guarded pass, then recounts once.
        /// </summary>
        private void SetAllChecks(bool value)
        {
            updatingChecks = true;
            try
            {
                foreach (TreeNode node in outline.Nodes)
                {
                    node.Checked = value;
                    SetChildren(node, value);
                }
            }
            finally { updatingChecks = false; }
            UpdateCount();
        }

        private void UpdateCount()
        {
            // Only nodes carrying an item are counted, so the root is excluded.
            var items = EnumerateNodes(outline.Nodes).Where(node => node.Checked)
                .Select(node => node.Tag as TenderFrameworkItem).Where(item => item != null).ToArray();
            countLabel.Text = "已选 " + items.Length + " 项，已匹配 " + items.Count(item => item.HasMatchedFormat) + " 项";
        }

        private void Confirm_Click(object sender, EventArgs e)
        {
            var candidate = GetCandidate();
            // Collects the checked items; the root is skipped because its Tag is not an item.
            var selected = new HashSet<TenderFrameworkItem>(EnumerateNodes(outline.Nodes)
                .Where(node => node.Checked).Select(node => node.Tag as TenderFrameworkItem).Where(item => item != null));
            if (candidate == null || selected.Count == 0)
            {
                MessageBox.Show(this, "请至少保留一个响应文件框架条目。", "Word小黑盒", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var normalized = new List<TenderFrameworkItem>();
            // The shallowest selected level becomes level 1, so unchecking top-level entries
            // promotes their checked children.
            int sourceBaseLevel = candidate.Items.Where(selected.Contains).Min(item => item.Level);
            int currentLevel = 1;
            foreach (var item in candidate.Items)
            {
                if (!selected.Contains(item)) continue;
                // Levels are shifted relative to the base and never drop more than one below the
                // previous kept item. For selected levels 2, 4, 3 the base is 2: the first becomes
                // 1, the second 3 is capped to 2, and the third stays 2.
                int relative = Math.Max(1, item.Level - sourceBaseLevel + 1);
                relative = Math.Min(currentLevel + 1, relative);
                // A new item copies every field except the level, keeping the order of
                // candidate.Items and leaving the candidate's own items unchanged.
                normalized.Add(new TenderFrameworkItem(item.Text, relative, item.PageNumber, item.SourceStart, item.SourceEnd, item.PackageKey, item.HasMatchedFormat));
                currentLevel = relative;
            }
            SelectedCandidate = candidate;
            SelectedItems = normalized.AsReadOnly();
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Walks the tree depth-first, yielding each parent before its children.
        /// </summary>
        private static IEnumerable<TreeNode> EnumerateNodes(TreeNodeCollection nodes)
        {
            foreach (TreeNode node in nodes)
            {
                yield return node;
                foreach (var child in EnumerateNodes(node.Nodes)) yield return child;
            }
        }
    }

    /// <summary>
    /// Small fixed dialog that returns a page range; the caller reads StartPage and EndPage only
    /// after an OK result.
    /// </summary>
    internal sealed class TenderPageRangeForm : Form
    {
        private readonly NumericUpDown start = new NumericUpDown();
        private readonly NumericUpDown end = new NumericUpDown();

        internal TenderPageRangeForm(int pageCount, int startPage, int endPage)
        {
            Text = "修改识别页码范围";
            Font = new Font("Microsoft YaHei UI", 9F);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(380, 180);

            var tip = new Label { AutoSize = false, Bounds = new Rectangle(18, 16, 344, 38), Text = "请输入采购文件中“投标/响应/应答文件组成或格式”所在的起止页。" };
            var fromLabel = new Label { AutoSize = true, Location = new Point(18, 72), Text = "起始页：" };
            start.SetBounds(82, 68, 90, 26);
            start.Minimum = 1;
            // A zero pageCount still gives a valid 1..1 range, because both the maximum and the
            // initial value are raised to 1.
            start.Maximum = Math.Max(1, pageCount);
            start.Value = Math.Max(1, Math.Min(pageCount, startPage));
            var toLabel = new Label { AutoSize = true, Location = new Point(194, 72), Text = "结束页：" };
            end.SetBounds(258, 68, 90, 26);
            end.Minimum = 1;
            end.Maximum = Math.Max(1, pageCount);
            // The initial end is never before the start: with 10 pages, a start of 8 and an end of
            // 5, the end shows 8.
            end.Value = Math.Max(start.Value, Math.Min(pageCount, endPage));
            var ok = new Button { Text = "确定", AutoSize = true, Location = new Point(270, 128) };
            var cancel = new Button { Text = "取消", AutoSize = true, DialogResult = DialogResult.Cancel, Location = new Point(184, 128) };
            ok.Click += (_, __) =>
            {
                // The user can still lower the end below the start, so OK rejects that and keeps
                // the dialog open.
                if (end.Value < start.Value)
                {
                    MessageBox.Show(this, "结束页不能小于起始页。", "Word小黑盒");
                    return;
                }
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(tip);
            Controls.Add(fromLabel);
            Controls.Add(start);
            Controls.Add(toLabel);
            Controls.Add(end);
            Controls.Add(cancel);
            Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// The spin box bounds keep the value within int range, so the conversion cannot overflow.
        /// </summary>
        internal int StartPage { get { return decimal.ToInt32(start.Value); } }
        internal int EndPage { get { return decimal.ToInt32(end.Value); } }
    }
}
