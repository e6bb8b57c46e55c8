/*
 * Shows a modal confirmation dialog that summarizes a pending operation from an OperationPreview:
 * the operation name, the scope, the expected hit count and a note, plus confirm and cancel
 * buttons that close the dialog with OK or Cancel. When the preview supports keeping leading
 * indentation, the form adds a checkbox row and grows taller. Toggling that checkbox asks the
 * preview for a new hit count and rewrites the hits label. After the dialog closes, the caller
 * reads KeepLeadingIndent to get the checkbox state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PrideDor.WordAddIn.Core.Commands;

namespace PrideDor.WordAddIn.Dialogs
{
    internal sealed class OperationConfirmForm : Form
    {
        /// <summary>
        /// Kept for the life of the form so the checkbox handler can ask for a recomputed hit
        /// count.
        /// </summary>
        private readonly OperationPreview preview;
        private readonly Label hitsValue;
        /// <summary>
        /// Stays null when the preview does not support indent keeping, so every read of it must be
        /// null-guarded.
        /// </summary>
        private readonly CheckBox keepIndent;

        internal OperationConfirmForm(OperationPreview preview)
        {
            this.preview = preview ?? throw new ArgumentNullException("preview");

            Text = "Word小黑盒 - 执行确认";
            Font = new Font("Microsoft YaHei UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // The extra 35 pixels of height (250 instead of 215) make room for the optional
            // checkbox row.
            ClientSize = new Size(420, preview.SupportsKeepIndent ? 250 : 215);

            // Six rows with the checkbox and five without: operation, scope and hits, then the
            // optional checkbox, the note and the buttons.
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(22),
                ColumnCount = 2,
                RowCount = preview.SupportsKeepIndent ? 6 : 5
            };

            // The caption column is a fixed 92 px wide and the value column takes all remaining
            // width.
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.Controls.Add(CreateCaption("操作："), 0, 0);
            layout.Controls.Add(CreateValue(preview.OperationName), 1, 0);
            layout.Controls.Add(CreateCaption("范围："), 0, 1);
            layout.Controls.Add(CreateValue(preview.ScopeName), 1, 1);
            layout.Controls.Add(CreateCaption("预计命中："), 0, 2);
            // Starts from the count for false because the checkbox starts unchecked, which matches
            // KeepLeadingIndent.
            hitsValue = CreateValue(preview.GetDisplayedHits(false).ToString() + " 处");
            layout.Controls.Add(hitsValue, 1, 2);

            // The note moves from row 3 to row 4 when the checkbox takes row 3, and the buttons
            // always sit one row below the note.
            int noteRow = 3;
            if (preview.SupportsKeepIndent)
            {
                keepIndent = new CheckBox
                {
                    AutoSize = true,
                    Text = "保留段首缩进空格",
                    Margin = new Padding(0, 8, 0, 8)
                };
                keepIndent.CheckedChanged += KeepIndent_CheckedChanged;
                layout.Controls.Add(keepIndent, 1, 3);
                noteRow = 4;
            }

            Label note = CreateValue(preview.Note);
            note.ForeColor = Color.DimGray;
            // A width limit of 270 with a height of 0 makes the auto-sized note wrap at 270 px and
            // grow downward.
            note.MaximumSize = new Size(270, 0);
            note.AutoSize = true;
            layout.Controls.Add(note, 1, noteRow);

            // Right-to-left flow puts the first added button (confirm) at the right edge, with
            // cancel to its left.
            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Margin = new Padding(0, 14, 0, 0)
            };
            // Setting DialogResult on each button makes a click close the modal form with that
            // result, so no click handlers are needed.
            Button confirm = new Button { Text = "确认执行", DialogResult = DialogResult.OK, AutoSize = true };
            Button cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, AutoSize = true };
            buttons.Controls.Add(confirm);
            buttons.Controls.Add(cancel);
            // Spanning both columns lets the right-to-left strip reach the form's right side.
            layout.SetColumnSpan(buttons, 2);
            layout.Controls.Add(buttons, 0, noteRow + 1);

            // Enter triggers confirm and Escape triggers cancel.
            AcceptButton = confirm;
            CancelButton = cancel;
            Controls.Add(layout);
        }

        internal bool KeepLeadingIndent
        {
            // Returns false when no checkbox exists, so previews without indent support never
            // report indent keeping.
            get { return keepIndent != null && keepIndent.Checked; }
        }

        private void KeepIndent_CheckedChanged(object sender, EventArgs e)
        {
            // Replaces the hit text with the preview's count for the new checkbox state, using the
            // same suffix as the constructor.
            hitsValue.Text = preview.GetDisplayedHits(KeepLeadingIndent).ToString() + " 处";
        }

        private static Label CreateCaption(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
                Margin = new Padding(0, 5, 0, 5)
            };
        }

        private static Label CreateValue(string text)
        {
            // A null text becomes an empty label instead of being passed through.
            return new Label { Text = text ?? string.Empty, AutoSize = true, Margin = new Padding(0, 5, 0, 5) };
        }
    }
}
