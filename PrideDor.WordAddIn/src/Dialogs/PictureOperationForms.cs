/*
 * Defines the modal settings dialogs for picture operations: scope only, resizing, borders,
 * compression and grid arrangement. Each dialog builds a two-column table through
 * PictureFormLayout and exposes the chosen values through a property that the caller reads after
 * the dialog closes. PictureFormLayout supplies the shared table, the two-entry scope combo box,
 * bounded numeric inputs, caption/value rows and the OK/Cancel strip, which also sets the form's
 * accept and cancel buttons. Where a scope combo exists, index 1 maps to PictureScope.Document and
 * other indexes map to Selection. Resize and compression modes are obtained by casting a combo
 * index to an enum, so the order of the items matters.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PrideDor.WordAddIn.Services;

namespace PrideDor.WordAddIn.Dialogs
{
    internal sealed class PictureScopeForm : Form
    {
        private readonly ComboBox scope;

        internal PictureScopeForm(string operationName, string note, string confirmText)
        {
            Text = operationName;
            Font = new Font("Microsoft YaHei UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(460, 215);

            // Three rows: scope, note and buttons, with the last row being the one that stretches.
            TableLayoutPanel layout = PictureFormLayout.Create(3);
            scope = PictureFormLayout.CreateScopeSelector();

            PictureFormLayout.AddRow(layout, 0, "处理范围", scope);
            Label noteLabel = new Label
            {
                Text = note ?? string.Empty,
                AutoSize = true,
                ForeColor = Color.DimGray,
                MaximumSize = new Size(300, 0),
                Margin = new Padding(0, 4, 0, 4)
            };
            layout.Controls.Add(noteLabel, 1, 1);
            layout.Controls.Add(PictureFormLayout.CreateButtons(this, confirmText), 0, 2);
            // GetControlFromPosition fetches the button strip just added at row 2 so that it can
            // span both columns.
            layout.SetColumnSpan(layout.GetControlFromPosition(0, 2), 2);
            Controls.Add(layout);
        }

        internal PictureScope Scope
        {
            // Index 0 is the selection entry, so any value other than 1 yields Selection.
            get { return scope.SelectedIndex == 1 ? PictureScope.Document : PictureScope.Selection; }
        }
    }

    internal sealed class PictureSizeForm : Form
    {
        private readonly ComboBox scope;
        private readonly ComboBox mode;
        private readonly NumericUpDown width;
        private readonly NumericUpDown height;
        private readonly NumericUpDown percentage;
        private readonly CheckBox center;

        internal PictureSizeForm()
        {
            Text = "图片大小调整";
            Font = new Font("Microsoft YaHei UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(440, 340);

            TableLayoutPanel layout = PictureFormLayout.Create(7);
            scope = PictureFormLayout.CreateScopeSelector();
            mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
            // The item order must match the PictureResizeMode values, because Settings casts the
            // selected index directly to that enum.
            mode.Items.AddRange(new object[] { "按宽度等比缩放", "按高度等比缩放", "固定宽度和高度", "按当前尺寸百分比缩放" });
            mode.SelectedIndex = 0;
            // Re-evaluates which number fields are enabled each time the mode changes.
            mode.SelectedIndexChanged += delegate { UpdateEnabledState(); };
            // Width and height range from 0.1 to 100 cm in 0.1 steps with one decimal, with
            // defaults of 12 and 8. The percentage ranges from 1 to 1000 in steps of 5 with no
            // decimals and defaults to 100.
            width = PictureFormLayout.CreateNumber(0.1M, 100M, 12M, 0.1M, 1);
            height = PictureFormLayout.CreateNumber(0.1M, 100M, 8M, 0.1M, 1);
            percentage = PictureFormLayout.CreateNumber(1M, 1000M, 100M, 5M, 0);
            center = new CheckBox { Text = "同时将图片所在段落居中", AutoSize = true, Checked = true };

            PictureFormLayout.AddRow(layout, 0, "处理范围", scope);
            PictureFormLayout.AddRow(layout, 1, "调整方式", mode);
            PictureFormLayout.AddRow(layout, 2, "宽度（厘米）", width);
            PictureFormLayout.AddRow(layout, 3, "高度（厘米）", height);
            PictureFormLayout.AddRow(layout, 4, "缩放比例（%）", percentage);
            layout.Controls.Add(center, 1, 5);
            layout.Controls.Add(PictureFormLayout.CreateButtons(this, "调整图片"), 0, 6);
            layout.SetColumnSpan(layout.GetControlFromPosition(0, 6), 2);
            Controls.Add(layout);
            // Called once here so the initial enabled state matches the default mode 0 (width
            // only).
            UpdateEnabledState();
        }

        internal PictureSizeSettings Settings
        {
            get
            {
                // All three numbers are read even when their fields are disabled, so the consumer
                // has to use Mode to decide which ones apply.
                return new PictureSizeSettings
                {
                    Scope = scope.SelectedIndex == 1 ? PictureScope.Document : PictureScope.Selection,
                    Mode = (PictureResizeMode)mode.SelectedIndex,
                    WidthCentimeters = (float)width.Value,
                    HeightCentimeters = (float)height.Value,
                    ScalePercent = (float)percentage.Value,
                    Center = center.Checked
                };
            }
        }

        private void UpdateEnabledState()
        {
            // Gives, per index: 0 enables width only, 1 enables height only, 2 enables width and
            // height, and 3 enables the percentage only.
            height.Enabled = mode.SelectedIndex != 0 && mode.SelectedIndex != 3;
            width.Enabled = mode.SelectedIndex != 1 && mode.SelectedIndex != 3;
            percentage.Enabled = mode.SelectedIndex == 3;
        }
    }

    internal sealed class PictureBorderForm : Form
    {
        private readonly ComboBox scope;
        private readonly NumericUpDown width;
        private readonly Button colorButton;
        /// <summary>
        /// Starts as black, and the color button shows it with white text.
        /// </summary>
        private Color selectedColor = Color.Black;

        internal PictureBorderForm()
        {
            Text = "图片边框设置";
            Font = new Font("Microsoft YaHei UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(440, 245);

            TableLayoutPanel layout = PictureFormLayout.Create(4);
            scope = PictureFormLayout.CreateScopeSelector();
            // Border thickness ranges from 0 to 6 pt, defaults to 0.75, steps by 0.25 and shows
            // two decimals.
            width = PictureFormLayout.CreateNumber(0M, 6M, 0.75M, 0.25M, 2);
            colorButton = new Button { Text = "黑色", AutoSize = true, BackColor = selectedColor, ForeColor = Color.White };
            colorButton.Click += PickColor;

            PictureFormLayout.AddRow(layout, 0, "处理范围", scope);
            PictureFormLayout.AddRow(layout, 1, "粗细（磅）", width);
            PictureFormLayout.AddRow(layout, 2, "边框颜色", colorButton);
            layout.Controls.Add(PictureFormLayout.CreateButtons(this, "应用边框"), 0, 3);
            layout.SetColumnSpan(layout.GetControlFromPosition(0, 3), 2);
            Controls.Add(layout);
        }

        internal PictureBorderSettings Settings
        {
            get
            {
                return new PictureBorderSettings
                {
                    Scope = scope.SelectedIndex == 1 ? PictureScope.Document : PictureScope.Selection,
                    WidthPoints = (float)width.Value,
                    Color = selectedColor
                };
            }
        }

        private void PickColor(object sender, EventArgs e)
        {
            using (ColorDialog dialog = new ColorDialog { Color = selectedColor, FullOpen = true })
            {
                // Cancelling the color dialog leaves the previous color and the button's look
                // unchanged.
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                selectedColor = dialog.Color;
                colorButton.BackColor = selectedColor;
                // Chooses a text color that contrasts with the background: navy (0,0,128) has a
                // brightness of about 0.25 and gets white text, while yellow (255,255,0) has a
                // brightness of exactly 0.5 and gets black text.
                colorButton.ForeColor = selectedColor.GetBrightness() < 0.5F ? Color.White : Color.Black;
                colorButton.Text = "已选择";
            }
        }
    }


    internal sealed class PictureCompressionForm : Form
    {
        private readonly ComboBox mode;

        internal PictureCompressionForm(PictureCompressionAnalysis analysis)
        {
            // A null analysis is rejected before any control is built.
            if (analysis == null)
            {
                throw new ArgumentNullException("analysis");
            }

            Text = "图片批量压缩";
            Font = new Font("Microsoft YaHei UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(520, 330);

            TableLayoutPanel layout = PictureFormLayout.Create(5);
            // The scope line is fixed to the whole document. The skipped-image summary is appended
            // in parentheses only when UnsupportedSummary contains non-whitespace text.
            Label analysisLabel = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(340, 0),
                Text = "处理范围：当前文档全部图片\r\n" +
                    "文档大小：" + FormatBytes(analysis.DocumentBytes) + "\r\n" +
                    "可压缩：" + analysis.SupportedCount.ToString() + " 张 JPEG/PNG，共 " +
                    FormatBytes(analysis.PictureBytes) + "\r\n" +
                    "跳过：" + analysis.UnsupportedCount.ToString() + " 张" +
                    (string.IsNullOrWhiteSpace(analysis.UnsupportedSummary)
                        ? string.Empty
                        : "（" + analysis.UnsupportedSummary + "）")
            };
            mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 250 };
            // The order must match PictureCompressionMode, because Settings casts the index. The
            // default is index 1, the middle strength.
            mode.Items.AddRange(new object[] { "清晰优先（适合打印，文件较大）", "推荐压缩（适合提交、传阅）", "体积优先（适合上传，画质会下降）" });
            mode.SelectedIndex = 1;

            PictureFormLayout.AddRow(layout, 0, "图片分析", analysisLabel);
            PictureFormLayout.AddRow(layout, 1, "压缩强度", mode);
            layout.Controls.Add(new Label
            {
                AutoSize = true,
                ForeColor = Color.DimGray,
                MaximumSize = new Size(340, 0),
                Text = "直接选择一种强度即可。不会改变图片在文档中的显示大小、位置和排版。"
            }, 1, 2);
            layout.Controls.Add(new Label
            {
                AutoSize = true,
                ForeColor = Color.DarkOrange,
                MaximumSize = new Size(340, 0),
                Text = "压缩会生成独立副本，原文件不会被覆盖。实际体积以处理结果为准。"
            }, 1, 3);
            layout.Controls.Add(PictureFormLayout.CreateButtons(this, "生成压缩副本"), 0, 4);
            layout.SetColumnSpan(layout.GetControlFromPosition(0, 4), 2);
            Controls.Add(layout);
        }

        internal PictureCompressionSettings Settings
        {
            // Settings are built by PictureCompressionSettings.Create from the mode alone.
            get { return PictureCompressionSettings.Create((PictureCompressionMode)mode.SelectedIndex); }
        }

        /// <summary>
        /// Uses binary units, and the "0.##" format drops trailing zeros: 1572864 gives "1.5 MB",
        /// 2097152 gives "2 MB", 1536 gives "1.5 KB" and 1023 gives "1023 B".
        /// </summary>
        private static string FormatBytes(long value)
        {
            if (value >= 1048576L)
            {
                return (value / 1048576.0).ToString("0.##") + " MB";
            }
            if (value >= 1024L)
            {
                return (value / 1024.0).ToString("0.##") + " KB";
            }
            return value.ToString() + " B";
        }
    }

    internal sealed class PictureArrangeForm : Form
    {
        private readonly ComboBox scope;
        private readonly NumericUpDown columns;
        private readonly CheckBox captions;
        private readonly CheckBox borders;
        private readonly NumericUpDown maximumWidth;
        /// <summary>
        /// Decides the title, the height, the row count, whether a scope combo exists and the
        /// default state of the captions checkbox.
        /// </summary>
        private readonly bool inserting;

        internal PictureArrangeForm(bool inserting)
        {
            this.inserting = inserting;
            Text = inserting ? "批量插入图片" : "图片快速排列";
            Font = new Font("Microsoft YaHei UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(470, inserting ? 330 : 380);

            // The row counter advances only as rows are added, so every later row shifts up by one
            // when the scope row is omitted.
            int row = 0;
            // Seven rows (scope, columns, max width, note, captions, borders, buttons), or six
            // without the scope row when inserting.
            TableLayoutPanel layout = PictureFormLayout.Create(inserting ? 6 : 7);
            if (!inserting)
            {
                scope = PictureFormLayout.CreateScopeSelector();
                PictureFormLayout.AddRow(layout, row++, "图片范围", scope);
            }
            // Pictures per row range from 1 to 6 and default to 2.
            columns = PictureFormLayout.CreateNumber(1M, 6M, 2M, 1M, 0);
            // Captions are checked by default only when inserting.
            captions = new CheckBox
            {
                Text = inserting ? "在图片下方添加文件名注释" : "提取图片同段文字作为注释（原文字保留）",
                AutoSize = true,
                Checked = inserting
            };
            borders = new CheckBox { Text = "显示表格全边框", AutoSize = true, Checked = true };
            // Maximum width ranges from 0 to 50 cm in 0.5 steps and defaults to 0.
            maximumWidth = PictureFormLayout.CreateNumber(0M, 50M, 0M, 0.5M, 1);

            PictureFormLayout.AddRow(layout, row++, "每行图片数", columns);
            PictureFormLayout.AddRow(layout, row++, "最大宽度（厘米）", maximumWidth);
            layout.Controls.Add(new Label
            {
                Text = "填写 0 时按页面和列数自动计算。图片保持纵横比并居中。",
                AutoSize = true,
                ForeColor = Color.DimGray,
                MaximumSize = new Size(300, 0)
            }, 1, row++);
            layout.Controls.Add(captions, 1, row++);
            layout.Controls.Add(borders, 1, row++);
            layout.Controls.Add(PictureFormLayout.CreateButtons(this, inserting ? "插入图片" : "重新排列"), 0, row);
            layout.SetColumnSpan(layout.GetControlFromPosition(0, row), 2);
            Controls.Add(layout);
        }

        internal PictureArrangeSettings Settings
        {
            get
            {
                // When inserting, the && short-circuits before scope (which is null) is touched
                // and yields Document. Otherwise index 1 gives Document and anything else gives
                // Selection.
                return new PictureArrangeSettings
                {
                    Scope = !inserting && scope.SelectedIndex != 1 ? PictureScope.Selection : PictureScope.Document,
                    Columns = (int)columns.Value,
                    AddCaptions = captions.Checked,
                    ShowBorders = borders.Checked,
                    MaximumWidthCentimeters = (float)maximumWidth.Value
                };
            }
        }
    }

    internal static class PictureFormLayout
    {
        /// <summary>
        /// Every row except the last is auto-sized, and the last takes 100% of the remaining
        /// height, so the content rows stay compact and the button row absorbs the extra space.
        /// </summary>
        internal static TableLayoutPanel Create(int rows)
        {
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(22),
                ColumnCount = 2,
                RowCount = rows,
                AutoSize = false
            };
            // The caption column is a fixed 130 px wide.
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int index = 0; index < rows - 1; index++)
            {
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            return layout;
        }

        /// <summary>
        /// Index 0 is the selection or current picture and index 1 is the whole document. The
        /// selector starts at 0, which is what the forms' Scope mapping relies on.
        /// </summary>
        internal static ComboBox CreateScopeSelector()
        {
            ComboBox scope = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 250 };
            scope.Items.AddRange(new object[] { "当前选区 / 当前图片", "当前文档全部图片" });
            scope.SelectedIndex = 0;
            return scope;
        }

        /// <summary>
        /// The initializer assigns Minimum and Maximum before Value. NumericUpDown throws when
        /// Value falls outside the current range, so setting a value of 1000 before raising Maximum
        /// from its default of 100 would fail.
        /// </summary>
        internal static NumericUpDown CreateNumber(decimal minimum, decimal maximum, decimal value, decimal increment, int decimalPlaces)
        {
            return new NumericUpDown
            {
                Minimum = minimum,
                Maximum = maximum,
                Value = value,
                Increment = increment,
                DecimalPlaces = decimalPlaces,
                Width = 120
            };
        }

        internal static void AddRow(TableLayoutPanel layout, int row, string caption, Control value)
        {
            layout.Controls.Add(new Label
            {
                Text = caption,
                AutoSize = true,
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
                Margin = new Padding(0, 7, 0, 8)
            }, 0, row);
            // Overwrites the control's own margin so that every value lines up with its bold
            // caption.
            value.Margin = new Padding(0, 3, 0, 8);
            layout.Controls.Add(value, 1, row);
        }

        /// <summary>
        /// Returns the strip without placing it, so the caller must add it to the last row and span
        /// both columns. Enter and Escape are wired to the form here.
        /// </summary>
        internal static Control CreateButtons(Form form, string confirmText)
        {
            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                Dock = DockStyle.Fill,
                AutoSize = true,
                Margin = new Padding(0, 18, 0, 0)
            };
            Button ok = new Button { Text = confirmText, DialogResult = DialogResult.OK, AutoSize = true };
            Button cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, AutoSize = true };
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);
            form.AcceptButton = ok;
            form.CancelButton = cancel;
            return buttons;
        }
    }
}
