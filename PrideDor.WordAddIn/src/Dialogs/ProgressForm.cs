/*
 * A progress window implementing IProgressDisplay, with a status label, a progress bar and a
 * cancel button. Clicking cancel only sets a flag, disables the button and shows a cancelling
 * message, so the running operation has to poll CancellationRequested itself. SetStage and Report
 * update the display and then call Application.DoEvents so that pending window messages, including
 * that click, are handled between the caller's steps.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PrideDor.WordAddIn.Commands;

namespace PrideDor.WordAddIn.Dialogs
{
    internal sealed class ProgressForm : Form, IProgressDisplay, IDisposable
    {
        private readonly ProgressBar progressBar;
        private readonly Label statusLabel;
        private readonly Button cancelButton;
        private string stageText;
        private bool cancellationRequested;

        internal ProgressForm(string operationName, int total)
        {
            stageText = operationName;
            Text = "Word小黑盒";
            Font = new Font("Microsoft YaHei UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            // With no control box, the cancel button is the only built-in way to request a stop.
            ControlBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(380, 145);

            statusLabel = new Label
            {
                Text = operationName + "：准备执行…",
                AutoSize = false,
                Bounds = new Rectangle(20, 18, 340, 24)
            };
            // A total of 0 or less still gives a maximum of 1, which keeps the bar's range valid.
            progressBar = new ProgressBar
            {
                Minimum = 0,
                Maximum = Math.Max(1, total),
                Value = 0,
                Bounds = new Rectangle(20, 55, 340, 23)
            };
            cancelButton = new Button
            {
                Text = "取消",
                AutoSize = true,
                Bounds = new Rectangle(285, 96, 75, 28)
            };
            // The flag is never reset once set. SetStage and Report stop overwriting the status
            // text afterward, so the cancelling message stays visible.
            cancelButton.Click += delegate
            {
                cancellationRequested = true;
                cancelButton.Enabled = false;
                statusLabel.Text = "正在安全取消并撤销本次操作…";
            };

            Controls.Add(statusLabel);
            Controls.Add(progressBar);
            Controls.Add(cancelButton);
        }

        public bool CancellationRequested
        {
            get { return cancellationRequested; }
        }

        public void SetStage(string stage)
        {
            // A blank stage falls back to a default text. The stage is still stored after
            // cancellation, but it is not shown.
            stageText = string.IsNullOrWhiteSpace(stage) ? "正在处理" : stage.Trim();
            if (!cancellationRequested)
            {
                statusLabel.Text = stageText + "…";
            }
            Application.DoEvents();
        }

        public void Report(int completed, int total)
        {
            // With completed 3 and total 8, the bar shows 3/8 and the percentage is 37.5, which
            // rounds to 38. With a total of 0, the bar maximum becomes 1 and the percentage is
            // 100. The bar value is clamped to the range 0 through safeTotal.
            int safeTotal = Math.Max(1, total);
            progressBar.Maximum = safeTotal;
            progressBar.Value = Math.Max(0, Math.Min(completed, safeTotal));
            int percent = total <= 0 ? 100 : (int)Math.Round(completed * 100D / total);
            if (!cancellationRequested)
            {
                statusLabel.Text = stageText + "：" + percent.ToString() + "%";
            }
            Application.DoEvents();
        }
    }
}
