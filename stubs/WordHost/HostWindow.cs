// Stand-in for Word, the host program: its window. The ribbon is built from the add-in's customUI
// XML; the document view shows the active document's story text with one character per story
// position, so the caret and selection map straight onto Application.Selection; visible task
// panes dock on the right, the pane opened last in front, and the edge between the view and the
// panes can be dragged to widen them; the status line shows Application.StatusBar.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using Word = Microsoft.Office.Interop.Word;

namespace WordHost
{
    internal sealed class HostWindow : Form
    {
        private readonly Word.Application word;
        private readonly AddInBase addIn;
        private readonly object ribbon;
        private readonly RichTextBox view = new RichTextBox();
        private readonly Panel paneArea = new Panel();
        private readonly Splitter paneEdge = new Splitter { Dock = DockStyle.Right, MinSize = 300, BackColor = SystemColors.ControlDark, Visible = false };
        private readonly ToolStripStatusLabel status = new ToolStripStatusLabel();
        private readonly HostRibbonUI ribbonUi = new HostRibbonUI();
        private bool redrawQueued;
        private bool updatingView;
        private int drawnStart = -1, drawnLength = -1;

        internal HostWindow(Word.Application word, AddInBase addIn, object ribbon, string ribbonXml)
        {
            this.word = word;
            this.addIn = addIn;
            this.ribbon = ribbon;
            Text = "Word";
            // Without a window manager (plain Xvfb) maximising is not honoured, so the window
            // first takes the screen's working area.
            StartPosition = FormStartPosition.Manual;
            Bounds = Screen.PrimaryScreen.WorkingArea;
            WindowState = FormWindowState.Maximized;

            view.Dock = DockStyle.Fill;
            view.ReadOnly = true;
            view.HideSelection = false;
            view.WordWrap = true;
            view.Font = new Font(FontFamily.GenericSansSerif, 11f);
            view.BackColor = Color.White;
            view.SelectionChanged += (sender, e) => PushSelection();

            paneArea.Dock = DockStyle.Right;
            paneArea.Width = 0;
            paneEdge.SplitterMoved += (sender, e) => ResizeVisiblePanes();

            var statusStrip = new StatusStrip();
            statusStrip.Items.Add(status);

            Controls.Add(view);
            Controls.Add(paneEdge);
            Controls.Add(paneArea);
            Controls.Add(BuildRibbon(ribbonXml));
            Controls.Add(BuildMenu());
            Controls.Add(statusStrip);

            word.HostWindowHandle = Handle;
            word.Refresh += QueueRedraw;
            word.ScrollRequested += (document, start, end) => BeginInvoke(new Action(() => { Redraw(); view.ScrollToCaret(); }));
            Shown += (sender, e) => Redraw();
        }

        private MenuStrip BuildMenu()
        {
            var menu = new MenuStrip { Dock = DockStyle.Top };
            var file = new ToolStripMenuItem("文件");
            file.DropDownItems.Add("打开…", null, (sender, e) => OpenDocument());
            file.DropDownItems.Add("保存", null, (sender, e) => SaveDocument(false));
            file.DropDownItems.Add("另存为…", null, (sender, e) => SaveDocument(true));
            file.DropDownItems.Add("退出", null, (sender, e) => Close());
            menu.Items.Add(file);
            return menu;
        }

        /// <summary>Tabs, groups and buttons from the customUI XML; onLoad is called once built.</summary>
        private Control BuildRibbon(string ribbonXml)
        {
            var root = XDocument.Parse(ribbonXml).Root;
            XNamespace ns = root.Name.Namespace;
            string loadImage = (string)root.Attribute("loadImage");
            var tabs = new TabControl { Dock = DockStyle.Top, Height = 330 };
            // Only button elements directly inside groups are built, with their static label and
            // image. Word also builds the other customUI control types and calls their get…
            // callbacks.
            foreach (var tab in root.Descendants(ns + "tab"))
            {
                var page = new TabPage((string)tab.Attribute("label"));
                var groups = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = true };
                foreach (var group in tab.Elements(ns + "group"))
                {
                    var box = new GroupBox { Text = (string)group.Attribute("label") };
                    var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, MaximumSize = new Size(620, 0), WrapContents = true };
                    foreach (var element in group.Elements(ns + "button"))
                    {
                        buttons.Controls.Add(BuildButton(element, loadImage));
                    }
                    box.Controls.Add(buttons);
                    // Mono's GroupBox does not grow to fit a docked panel, so the box takes the
                    // panel's wrapped size plus its own frame.
                    box.Size = buttons.GetPreferredSize(buttons.MaximumSize) + (box.Size - box.DisplayRectangle.Size);
                    groups.Controls.Add(box);
                }
                page.Controls.Add(groups);
                tabs.TabPages.Add(page);
            }

            string onLoad = (string)root.Attribute("onLoad");
            if (!string.IsNullOrEmpty(onLoad))
            {
                Invoke(onLoad, ribbonUi);
            }
            return tabs;
        }

        private Button BuildButton(XElement element, string loadImage)
        {
            var button = new Button
            {
                Text = (string)element.Attribute("label"),
                AutoSize = true,
                TextImageRelation = TextImageRelation.ImageAboveText,
            };
            string imageId = (string)element.Attribute("image");
            if (!string.IsNullOrEmpty(loadImage) && !string.IsNullOrEmpty(imageId))
            {
                button.Image = Invoke(loadImage, imageId) as Image;
            }
            var control = new HostRibbonControl();
            string onAction = (string)element.Attribute("onAction");
            button.Click += (sender, e) =>
            {
                PushSelection();
                Invoke(onAction, control);
                Redraw();
            };
            return button;
        }

        private object Invoke(string callback, params object[] arguments)
        {
            MethodInfo method = ribbon.GetType().GetMethod(callback, BindingFlags.Public | BindingFlags.Instance);
            if (method == null)
            {
                MessageBox.Show(this, "加载项没有回调“" + callback + "”。", "Word");
                return null;
            }
            return method.Invoke(ribbon, arguments);
        }

        private void OpenDocument()
        {
            using (var dialog = new OpenFileDialog { Filter = "Word 文档|*.docx;*.docm;*.dotx|所有文件|*.*" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
                try { word.Documents.Open(dialog.FileName); }
                catch (Exception exception) { MessageBox.Show(this, "无法打开文档：" + exception.Message, "Word"); }
            }
            Redraw();
        }

        private void SaveDocument(bool saveAs)
        {
            Word.Document document = ActiveDocumentOrNull();
            if (document == null) { return; }
            if (saveAs || string.IsNullOrEmpty(document.Path))
            {
                using (var dialog = new SaveFileDialog { Filter = "Word 文档|*.docx", FileName = document.Name })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
                    document.SaveAs2(dialog.FileName);
                }
            }
            else
            {
                document.Save();
            }
            Redraw();
        }

        private Word.Document ActiveDocumentOrNull()
        {
            return word.Documents.Count == 0 ? null : word.ActiveDocument;
        }

        private void PushSelection()
        {
            if (updatingView || ActiveDocumentOrNull() == null) { return; }
            // While the view shows the selection Redraw drew, Word's own selection stands: Mono's
            // RichTextBox counts a line break twice in the length it is given, so the drawn span
            // may run past Word's.
            if (view.SelectionStart == drawnStart && view.SelectionLength == drawnLength) { return; }
            word.Selection.SetRange(view.SelectionStart, view.SelectionStart + view.SelectionLength);
        }

        private void QueueRedraw()
        {
            if (redrawQueued || !IsHandleCreated) { return; }
            redrawQueued = true;
            BeginInvoke(new Action(Redraw));
        }

        /// <summary>Shows the active document, the selection, the status bar and the visible panes.</summary>
        private void Redraw()
        {
            redrawQueued = false;
            Word.Document document = ActiveDocumentOrNull();
            updatingView = true;
            try
            {
                if (document == null)
                {
                    view.Text = string.Empty;
                    Text = "Word";
                }
                else
                {
                    string text = ToViewText(document.Content.Text);
                    if (view.Text != text) { view.Text = text; }
                    Text = document.Name + " - Word";
                    Word.Selection selection = word.Selection;
                    view.Select(Math.Min(selection.Start, text.Length), Math.Max(0, Math.Min(selection.End, text.Length) - selection.Start));
                    drawnStart = view.SelectionStart;
                    drawnLength = view.SelectionLength;
                }
            }
            finally
            {
                updatingView = false;
            }
            status.Text = word.StatusBar;
            LayoutPanes();
        }

        /// <summary>
        /// One view character per story position: a cell ends in "│ ", a row in "│\n", an inline
        /// picture is ▣ and a page break ↡.
        /// </summary>
        private static string ToViewText(string story)
        {
            story = story ?? string.Empty;
            var chars = story.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                bool endsCell = story[i] == '\r' && i + 1 < story.Length && story[i + 1] == '\a';
                bool endsRow = story[i] == '\a' && i >= 2 && story[i - 2] == '\a';
                switch (chars[i])
                {
                    case '\r': chars[i] = endsCell ? '│' : '\n'; break;
                    case '\a': chars[i] = endsRow ? '\n' : ' '; break;
                    case '\u0001': chars[i] = '▣'; break;
                    case '\f': chars[i] = '↡'; break;
                }
            }
            return new string(chars);
        }

        private void LayoutPanes()
        {
            var visible = addIn.CustomTaskPanes.Cast<CustomTaskPane>().Where(pane => pane.Visible).ToList();
            var shown = paneArea.Controls.OfType<PaneFrame>().ToList();
            foreach (var frame in shown.Where(frame => !visible.Contains(frame.Pane)))
            {
                paneArea.Controls.Remove(frame);
                frame.Controls.Remove(frame.Pane.Control);
            }
            foreach (var pane in visible.Where(pane => shown.All(frame => frame.Pane != pane)))
            {
                pane.VisibleChanged -= OnPaneVisibleChanged;
                pane.VisibleChanged += OnPaneVisibleChanged;
                var frame = new PaneFrame(pane, () => { pane.Visible = false; LayoutPanes(); });
                paneArea.Controls.Add(frame);
                frame.BringToFront();
            }
            paneArea.Width = visible.Count == 0 ? 0 : visible.Max(pane => Math.Max(pane.Width, 300));
            paneEdge.Visible = visible.Count > 0;
        }

        /// <summary>The dragged edge sets the width of every shown pane, as resizing Word's pane sets its Width.</summary>
        private void ResizeVisiblePanes()
        {
            foreach (CustomTaskPane pane in addIn.CustomTaskPanes.Cast<CustomTaskPane>().Where(pane => pane.Visible))
            {
                pane.Width = paneArea.Width;
            }
        }

        private void OnPaneVisibleChanged(object sender, EventArgs e)
        {
            QueueRedraw();
        }

        private sealed class PaneFrame : Panel
        {
            internal PaneFrame(CustomTaskPane pane, Action close)
            {
                Pane = pane;
                Dock = DockStyle.Fill;
                var title = new Panel { Dock = DockStyle.Top, Height = 28 };
                title.Controls.Add(new Label { Text = pane.Title, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
                var closeButton = new Button { Text = "×", Dock = DockStyle.Right, Width = 28 };
                closeButton.Click += (sender, e) => close();
                title.Controls.Add(closeButton);
                pane.Control.Dock = DockStyle.Fill;
                Controls.Add(pane.Control);
                Controls.Add(title);
            }

            internal CustomTaskPane Pane { get; }
        }

        private sealed class HostRibbonControl : IRibbonControl
        {
        }

        private sealed class HostRibbonUI : IRibbonUI
        {
        }
    }
}
