using System;
using System.Collections.Generic;
using PrideDor.WordAddIn.Services;
using Office = Microsoft.Office.Core;
using WordApplication = Microsoft.Office.Interop.Word.Application;
using CustomTaskPane = Microsoft.Office.Tools.CustomTaskPane;

namespace PrideDor.WordAddIn.Clipboard
{
    internal sealed class ClipboardHistoryPaneManager : IDisposable
    {
        private readonly ThisAddIn addIn;
        private readonly WordApplication application;
        private readonly ClipboardHistory history;
        private readonly Dictionary<int, PaneEntry> panes = new Dictionary<int, PaneEntry>();

        internal ClipboardHistoryPaneManager(ThisAddIn addIn, WordApplication application, ClipboardHistory history)
        {
            this.addIn = addIn ?? throw new ArgumentNullException("addIn");
            this.application = application ?? throw new ArgumentNullException("application");
            this.history = history ?? throw new ArgumentNullException("history");
        }

        /// <summary>
        /// Keeps one "超级剪贴板" pane per Word window, keyed by the window handle, and shows it;
        /// later calls reuse it. The clipboard is read once first, so a copy made just before is
        /// listed. Throws when no document is open, because ActiveWindow would have nothing to
        /// return.
        /// </summary>
        internal void ShowForActiveWindow()
        {
            if (application.Documents.Count == 0)
            {
                throw new InvalidOperationException("当前没有打开的 Word 文档。");
            }

            Microsoft.Office.Interop.Word.Window window = null;
            try
            {
                window = application.ActiveWindow;
                int handle = window.Hwnd;
                PaneEntry entry;
                if (!panes.TryGetValue(handle, out entry))
                {
                    var control = new ClipboardHistoryControl(application, history);
                    CustomTaskPane pane = addIn.CustomTaskPanes.Add(control, "超级剪贴板", window);
                    pane.DockPosition = Office.MsoCTPDockPosition.msoCTPDockPositionRight;
                    pane.Width = 360;
                    entry = new PaneEntry(control, pane);
                    panes.Add(handle, entry);
                }

                history.Capture();
                entry.Pane.Visible = true;
            }
            finally
            {
                ComRelease.Final(window);
            }
        }

        /// <summary>
        /// Removes every pane and disposes its control. Failures while removing a pane are
        /// swallowed so the control is still disposed.
        /// </summary>
        public void Dispose()
        {
            foreach (PaneEntry entry in panes.Values)
            {
                try
                {
                    addIn.CustomTaskPanes.Remove(entry.Pane);
                }
                catch
                {
                }

                entry.Control.Dispose();
            }

            panes.Clear();
        }

        private sealed class PaneEntry
        {
            internal PaneEntry(ClipboardHistoryControl control, CustomTaskPane pane)
            {
                Control = control;
                Pane = pane;
            }

            internal ClipboardHistoryControl Control { get; }
            internal CustomTaskPane Pane { get; }
        }
    }
}
