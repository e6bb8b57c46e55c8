using System.Drawing;
using System.Windows.Forms;
using PrideDor.WordAddIn.Services;

namespace PrideDor.WordAddIn.Dialogs
{
    /// <summary>
    /// Collects the settings for 全文字体统一: scope, Chinese and Western font names, whether
    /// headings keep their fonts and whether text boxes are included. The font names are passed
    /// on as typed; the service refuses an empty one.
    /// </summary>
    internal sealed class DocumentFontForm : Form
    {
        private readonly ComboBox scope;
        private readonly ComboBox chineseFont;
        private readonly ComboBox westernFont;
        private readonly CheckBox preserveHeadings;
        private readonly CheckBox includeTextBoxes;
        private readonly bool canUseSelection;

        internal DocumentFontForm(bool canUseSelection)
        {
            this.canUseSelection = canUseSelection;
            Text = "全文字体统一";
            Font = new Font("Microsoft YaHei UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(460, 330);

            TableLayoutPanel layout = PictureFormLayout.Create(7);
            scope = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 250 };
            // The selection item is offered only when text is selected; the items follow
            // DocumentFontScope, so SelectedScope adds the missing first item back to the index.
            if (canUseSelection)
            {
                scope.Items.Add("当前选区");
            }
            scope.Items.AddRange(new object[] { "正文（跳过表格）", "正文与表格" });
            scope.SelectedIndex = canUseSelection ? 1 : 0;
            scope.SelectedIndexChanged += delegate { UpdateEnabledState(); };
            chineseFont = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = 250 };
            chineseFont.Items.AddRange(new object[] { "宋体", "仿宋", "仿宋_GB2312", "黑体", "楷体", "楷体_GB2312", "微软雅黑", "方正小标宋简体" });
            chineseFont.Text = "宋体";
            westernFont = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = 250 };
            westernFont.Items.AddRange(new object[] { "Times New Roman", "Arial", "Calibri", "Cambria", "宋体" });
            westernFont.Text = "Times New Roman";
            preserveHeadings = new CheckBox { Text = "保留标题（大纲级别 1～9）的字体", AutoSize = true, Checked = true };
            includeTextBoxes = new CheckBox { Text = "同时处理文本框中的文字", AutoSize = true, Checked = false };

            PictureFormLayout.AddRow(layout, 0, "处理范围", scope);
            PictureFormLayout.AddRow(layout, 1, "中文字体", chineseFont);
            PictureFormLayout.AddRow(layout, 2, "西文字体", westernFont);
            layout.Controls.Add(preserveHeadings, 1, 3);
            layout.Controls.Add(includeTextBoxes, 1, 4);
            layout.Controls.Add(new Label
            {
                Text = "仅修改字体名称，不修改字号、颜色和段落格式；含域或公式的段落会跳过。",
                AutoSize = true,
                ForeColor = Color.DimGray,
                MaximumSize = new Size(300, 0)
            }, 1, 5);
            layout.Controls.Add(PictureFormLayout.CreateButtons(this, "统一字体"), 0, 6);
            layout.SetColumnSpan(layout.GetControlFromPosition(0, 6), 2);
            Controls.Add(layout);
            UpdateEnabledState();
        }

        internal DocumentFontSettings Settings
        {
            get
            {
                return new DocumentFontSettings
                {
                    Scope = SelectedScope,
                    ChineseFontName = (chineseFont.Text ?? string.Empty).Trim(),
                    WesternFontName = (westernFont.Text ?? string.Empty).Trim(),
                    PreserveHeadingFonts = preserveHeadings.Checked,
                    IncludeTextBoxes = includeTextBoxes.Checked
                };
            }
        }

        private DocumentFontScope SelectedScope
        {
            get { return (DocumentFontScope)(scope.SelectedIndex + (canUseSelection ? 0 : 1)); }
        }

        private void UpdateEnabledState()
        {
            // The service reads text boxes only for the body scopes, never for a selection.
            includeTextBoxes.Enabled = SelectedScope != DocumentFontScope.Selection;
        }
    }
}
