/*
 * Implements the command environment on the live Word application: documents come from
 * ActiveDocument, messages are shown in Word-owned dialogs with the 小黑盒 caption, and progress and
 * status changes pump the message loop so they appear while a command runs synchronously.
 */
using System;
using System.Windows.Forms;
using PrideDor.WordAddIn.Dialogs;
using PrideDor.WordAddIn.Services;
using Word = Microsoft.Office.Interop.Word;

namespace PrideDor.WordAddIn.Commands
{
    internal sealed class WordCommandEnvironment : ICommandEnvironment
    {
        private readonly Word.Application application;

        internal WordCommandEnvironment(Word.Application application)
        {
            this.application = application ?? throw new ArgumentNullException(nameof(application));
        }

        /// <summary>
        /// Each failure path, including an exception part-way through, releases any document
        /// already obtained and returns null with a reason, so the caller only owns the reference
        /// when the result is true.
        /// </summary>
        public bool TryGetEditableDocument(out Word.Document document, out string reason)
        {
            document = null;
            reason = null;
            try
            {
                if (application.Documents.Count == 0)
                {
                    reason = "当前没有活动文档，请先打开一个 Word 文档。";
                    return false;
                }

                document = application.ActiveDocument;
                if (document.ReadOnly)
                {
                    reason = "当前文档为只读状态，无法执行修改。";
                    ComRelease.Final(document);
                    document = null;
                    return false;
                }

                if (document.ProtectionType != Word.WdProtectionType.wdNoProtection)
                {
                    reason = "当前文档受保护，无法执行修改。";
                    ComRelease.Final(document);
                    document = null;
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                ComRelease.Final(document);
                document = null;
                reason = "无法访问当前文档：" + ex.Message;
                return false;
            }
        }

        public IDisposable BeginUndo(string name)
        {
            return new WordUndoScope(application, name);
        }

        public IProgressDisplay ShowProgress(string operationName, int total)
        {
            ProgressForm progress = new ProgressForm(operationName, total);
            WordUi.Show(progress, application);
            // Pumps pending messages so the new form paints before the caller begins blocking
            // work.
            System.Windows.Forms.Application.DoEvents();
            return progress;
        }

        public void ShowInformation(string message)
        {
            WordUi.ShowMessage(application, message, "Word小黑盒",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public void ShowError(string message)
        {
            WordUi.ShowMessage(application, message, "Word小黑盒",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public void SetStatus(string message)
        {
            application.StatusBar = message;
            // Without pumping, the new status text may not show until the running command returns.
            System.Windows.Forms.Application.DoEvents();
        }

        public void ClearStatus()
        {
            // Uses an empty string to clear the text.
            application.StatusBar = string.Empty;
        }
    }
}
