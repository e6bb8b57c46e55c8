/*
 * Collects a document title and a style source from the user in a modal dialog and exposes them
 * through DocumentTitle and StyleChoice. The constructor lays out fixed controls, puts the four
 * style radio buttons in one group box, fills the preset list from the supplied presets and checks
 * a starting option. Generate_Click checks the title and the chosen option, builds a
 * TenderFrameworkStyleChoice and only then sets DialogResult to OK. If a check fails, it shows a
 * message and the dialog stays open. Both properties stay null unless the dialog closes with OK.
 */
using PrideDor.WordAddIn.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PrideDor.WordAddIn.Dialogs
{
    internal sealed class TenderFrameworkOptionsForm : Form
    {
        /// <summary>
        /// These controls are fields because Generate_Click reads them after construction, while
        /// labels and buttons that are only wired up in the constructor stay local.
        /// </summary>
        private readonly TextBox title = new TextBox();
        private readonly RadioButton defaultStyle = new RadioButton();
        private readonly RadioButton currentStyle = new RadioButton();
        private readonly RadioButton presetStyle = new RadioButton();
        private readonly RadioButton referenceStyle = new RadioButton();
        private readonly ComboBox presets = new ComboBox();
        private readonly TextBox referencePath = new TextBox();

        internal TenderFrameworkOptionsForm(
            string suggestedTitle,
            bool currentDocumentAvailable,
            IReadOnlyList<StylePreset> availablePresets)
        {
            Text = "Word小黑盒 - 选择响应文件样式";
            Font = new Font("Microsoft YaHei UI", 9F);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(660, 390);

            Label titleLabel = new Label { AutoSize = true, Location = new Point(20, 24), Text = "响应文件名称：" };
            title.SetBounds(126, 20, 506, 27);
            title.Text = suggestedTitle;

            GroupBox styleGroup = new GroupBox { Text = "生成文档使用的样式", Bounds = new Rectangle(20, 68, 612, 244) };

            defaultStyle.Text = "使用 Word 默认样式";
            defaultStyle.SetBounds(20, 30, 260, 24);

            currentStyle.Text = "使用当前文档的标题和正文样式";
            currentStyle.SetBounds(20, 66, 310, 24);
            // Without an open document this option stays disabled, and the default style is
            // checked instead (below, once the buttons are in their group).
            currentStyle.Enabled = currentDocumentAvailable;

            presetStyle.Text = "使用已有样式预设：";
            presetStyle.SetBounds(20, 102, 180, 24);
            presets.DropDownStyle = ComboBoxStyle.DropDownList;
            presets.SetBounds(198, 98, 380, 28);
            // A null preset list is treated like an empty one, so the preset option and its
            // drop-down both end up disabled.
            if (availablePresets != null)
            {
                foreach (StylePreset preset in availablePresets)
                {
                    // Each preset is wrapped so the drop-down shows its Name through
                    // PresetEntry.ToString, while SelectedItem still carries the StylePreset
                    // itself.
                    presets.Items.Add(new PresetEntry(preset));
                }
            }
            if (presets.Items.Count > 0)
            {
                // The first preset is selected up front, so choosing the preset option without
                // opening the list still gives a preset. With no items, SelectedIndex stays at -1.
                presets.SelectedIndex = 0;
            }
            presetStyle.Enabled = presets.Items.Count > 0;
            presets.Enabled = presetStyle.Enabled;

            referenceStyle.Text = "选择一份参考格式文件：";
            referenceStyle.SetBounds(20, 142, 210, 24);
            referencePath.SetBounds(42, 174, 440, 27);
            Button browse = new Button { Text = "浏览…", AutoSize = true, Location = new Point(494, 172) };
            // Picking a file also checks the reference option, which unchecks the other buttons in
            // the same group. Cancelling the file dialog leaves the path and the selection
            // unchanged.
            browse.Click += delegate(object sender, EventArgs e)
            {
                using (OpenFileDialog dialog = new OpenFileDialog())
                {
                    dialog.Title = "选择 Word 参考格式文件";
                    dialog.Filter = "Word 文件 (*.docx;*.docm;*.doc;*.dotx)|*.docx;*.docm;*.doc;*.dotx";
                    dialog.CheckFileExists = true;
                    dialog.Multiselect = false;
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        referencePath.Text = dialog.FileName;
                        referenceStyle.Checked = true;
                    }
                }
            };

            // The four radio buttons share styleGroup as their parent, and that shared parent is
            // what makes WinForms treat them as one exclusive set.
            styleGroup.Controls.Add(defaultStyle);
            styleGroup.Controls.Add(currentStyle);
            styleGroup.Controls.Add(presetStyle);
            styleGroup.Controls.Add(presets);
            styleGroup.Controls.Add(referenceStyle);
            styleGroup.Controls.Add(referencePath);
            styleGroup.Controls.Add(browse);

            if (currentDocumentAvailable)
            {
                currentStyle.Checked = true;
            }
            else
            {
                defaultStyle.Checked = true;
            }

            Button generate = new Button { Text = "下一步：选择保存位置", AutoSize = true, Location = new Point(456, 338) };
            // Cancel closes the dialog through its own DialogResult without any checks, so both
            // properties stay null. Generate has no DialogResult and closes only when
            // Generate_Click sets one.
            Button cancel = new Button { Text = "取消", AutoSize = true, DialogResult = DialogResult.Cancel, Location = new Point(366, 338) };
            generate.Click += Generate_Click;

            Controls.Add(titleLabel);
            Controls.Add(title);
            Controls.Add(styleGroup);
            Controls.Add(cancel);
            Controls.Add(generate);
            // Pressing Enter runs Generate_Click, so it goes through the same checks as a click.
            AcceptButton = generate;
            CancelButton = cancel;
        }

        internal string DocumentTitle { get; private set; }
        internal TenderFrameworkStyleChoice StyleChoice { get; private set; }

        private void Generate_Click(object sender, EventArgs e)
        {
            // A title made only of whitespace counts as empty, and DocumentTitle receives the
            // trimmed text.
            string docTitle = title.Text.Trim();
            if (docTitle.Length == 0)
            {
                MessageBox.Show(this, "请输入响应文件名称。", "Word小黑盒");
                return;
            }

            TenderFrameworkStyleChoice choice = new TenderFrameworkStyleChoice();
            if (currentStyle.Checked)
            {
                choice.Mode = TenderFrameworkStyleMode.CurrentDocument;
            }
            else if (presetStyle.Checked)
            {
                // The as-cast gives null when nothing is selected, which triggers the prompt
                // instead of storing a null preset.
                PresetEntry entry = presets.SelectedItem as PresetEntry;
                if (entry == null)
                {
                    MessageBox.Show(this, "请选择一个样式预设。", "Word小黑盒");
                    return;
                }
                choice.Mode = TenderFrameworkStyleMode.Preset;
                choice.Preset = entry.Preset;
            }
            else if (referenceStyle.Checked)
            {
                string path = referencePath.Text.Trim();
                // File.Exists is false for an empty or blank path, so checking the reference
                // option without a real file keeps the dialog open. A path typed by hand is
                // accepted if the file exists.
                if (!File.Exists(path))
                {
                    MessageBox.Show(this, "请选择有效的参考格式文件。", "Word小黑盒");
                    return;
                }
                choice.Mode = TenderFrameworkStyleMode.ReferenceFile;
                choice.ReferencePath = path;
            }
            else
            {
                // This branch is reached when the default option is checked, and also if no option
                // is checked at all.
                choice.Mode = TenderFrameworkStyleMode.Default;
            }

            DocumentTitle = docTitle;
            StyleChoice = choice;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Display wrapper for the preset drop-down: the ComboBox shows ToString, which is the
        /// preset's Name.
        /// </summary>
        private sealed class PresetEntry
        {
            internal PresetEntry(StylePreset preset)
            {
                Preset = preset;
            }

            internal StylePreset Preset { get; private set; }

            public override string ToString()
            {
                return Preset.Name;
            }
        }
    }
}
