using System;
using Microsoft.Office.Core;
using PrideDor.WordAddIn.Clipboard;
using PrideDor.WordAddIn.Core.Health;
using PrideDor.WordAddIn.Core.Operations;
using PrideDor.WordAddIn.Health;
using PrideDor.WordAddIn.Ribbon;
using Word = Microsoft.Office.Interop.Word;

namespace PrideDor.WordAddIn
{
    /// <summary>
    /// The add-in Word loads. Startup publishes the Application and this add-in to the ribbon and
    /// panes, creates the task pane managers and starts recording the clipboard; shutdown disposes
    /// them again.
    /// </summary>
    public sealed class ThisAddIn : Microsoft.Office.Tools.AddInBase
    {
        private DocumentHealthPaneManager healthPanes;
        private ClipboardHistory clipboardHistory;
        private ClipboardHistoryPaneManager clipboardPanes;

        public ThisAddIn()
        {
            Startup += ThisAddIn_Startup;
            Shutdown += ThisAddIn_Shutdown;
        }

        private DocumentHealthPaneManager HealthPanes
        {
            get { return healthPanes ?? throw new InvalidOperationException("Word 加载项尚未完成初始化。"); }
        }

        internal void ShowDocumentHealthCenter()
        {
            HealthPanes.ShowForActiveWindow();
        }

        internal void ShowPaginationOptimization()
        {
            HealthPanes.ShowForActiveWindow(HealthCategory.Pagination);
        }

        internal void ShowTableHealthCheck()
        {
            HealthPanes.ShowForActiveWindow(HealthCategory.Table);
        }

        internal void ShowPictureHealthCheck()
        {
            HealthPanes.ShowForActiveWindow(HealthCategory.Picture);
        }

        internal void ShowSpecialCharacterCleanup()
        {
            HealthPanes.ShowForActiveWindow(HealthCategory.Cleanup);
        }

        internal void ShowClipboardHistory()
        {
            (clipboardPanes ?? throw new InvalidOperationException("Word 加载项尚未完成初始化。")).ShowForActiveWindow();
        }

        protected override IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return new PrideDorRibbon();
        }

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            AddInContext.Application = Application;
            Globals.ThisAddIn = this;
            healthPanes = new DocumentHealthPaneManager(this, Application);
            clipboardHistory = new ClipboardHistory();
            clipboardHistory.Start();
            clipboardPanes = new ClipboardHistoryPaneManager(this, Application, clipboardHistory);
        }

        /// <summary>
        /// The panes go first, so no control still shows the history being disposed. The clipboard
        /// history is dropped with it, so the next start is empty.
        /// </summary>
        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            clipboardPanes?.Dispose();
            clipboardPanes = null;
            clipboardHistory?.Dispose();
            clipboardHistory = null;
            healthPanes?.Dispose();
            healthPanes = null;
            if (ReferenceEquals(Globals.ThisAddIn, this))
            {
                Globals.ThisAddIn = null;
                AddInContext.Application = null;
            }
        }
    }

    /// <summary>
    /// As VSTO generates it: the running add-in, set when ThisAddIn starts.
    /// </summary>
    internal static class Globals
    {
        internal static ThisAddIn ThisAddIn { get; set; }
    }

    /// <summary>
    /// What the ribbon, the commands and the panes share: the Word Application the add-in works on
    /// (null until startup) and the one gate that lets a single operation run at a time.
    /// </summary>
    internal static class AddInContext
    {
        internal static Word.Application Application { get; set; }

        internal static OperationGate Operations { get; } = new OperationGate();
    }
}
