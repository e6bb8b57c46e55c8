/*
 * Creates and reuses one Word custom task pane, docked on the right and holding a document health
 * control, for each Word window. ShowForActiveWindow looks up the active window's handle in a
 * dictionary; on a miss it builds a control and pane, then refreshes and shows the entry,
 * optionally focused on a category. Hiding a pane asks its control to cancel its work. Dispose
 * removes every pane, detaching the visibility handler before the pane is removed from the add-in
 * and the control is disposed.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using PrideDor.WordAddIn.Core.Health;
using Office = Microsoft.Office.Core;
using WordApplication = Microsoft.Office.Interop.Word.Application;
using CustomTaskPane = Microsoft.Office.Tools.CustomTaskPane;
using PrideDor.WordAddIn.Services;

namespace PrideDor.WordAddIn.Health
{
    internal sealed partial class DocumentHealthPaneManager : IDisposable
    {
        private readonly ThisAddIn addIn;
        private readonly WordApplication application;
        /// <summary>
        /// Maps a Word window handle to the control, pane and handler made for that window. There
        /// is at most one entry per handle.
        /// </summary>
        private readonly Dictionary<int, PaneEntry> panes = new Dictionary<int, PaneEntry>();

        internal DocumentHealthPaneManager(ThisAddIn addIn, WordApplication application)
        {
            this.addIn = addIn ?? throw new ArgumentNullException("addIn");
            this.application = application ?? throw new ArgumentNullException("application");
        }

        /// <summary>
        /// Calling this again for the same window reuses the pane and keeps the control's state. A
        /// null category only refreshes and shows the pane.
        /// </summary>
        internal void ShowForActiveWindow(HealthCategory? focusCategory = null)
        {
            // Checked before ActiveWindow is read, so with no open document the caller gets this
            // exception instead of a COM failure.
            if (application.Documents.Count == 0)
            {
                throw new InvalidOperationException("当前没有打开的 Word 文档。");
            }

            Microsoft.Office.Interop.Word.Window window = null;
            try
            {
                window = application.ActiveWindow;
                // The window handle is the key, so two windows on the same document each get their
                // own pane.
                int handle = window.Hwnd;
                PaneEntry entry;
                if (!panes.TryGetValue(handle, out entry))
                {
                    DocumentHealthControl control = new DocumentHealthControl(application);
                    // Passing the window ties the new pane to that window only. Its dock position
                    // and a width of 430 are set just once, when it is created.
                    CustomTaskPane pane = addIn.CustomTaskPanes.Add(control, "文档体检", window);
                    pane.DockPosition = Office.MsoCTPDockPosition.msoCTPDockPositionRight;
                    pane.Width = 430;
                    // The handler is kept in the entry so Remove can detach exactly this delegate.
                    // It only cancels when the pane becomes hidden; showing the pane starts
                    // nothing.
                    EventHandler visibilityChanged = (sender, args) =>
                    {
                        if (!pane.Visible)
                        {
                            control.RequestCancellation();
                        }
                    };
                    pane.VisibleChanged += visibilityChanged;
                    entry = new PaneEntry(control, pane, visibilityChanged);
                    panes.Add(handle, entry);
                }

                // The name is refreshed and the category focused before the pane is made visible,
                // so the pane opens already up to date.
                entry.Control.RefreshDocumentName();
                if (focusCategory.HasValue)
                {
                    entry.Control.FocusCategory(focusCategory.Value);
                }
                entry.Pane.Visible = true;
            }
            finally
            {
                // Only the window COM object is released here. The control and pane stay in the
                // dictionary.
                ComRelease.Final(window);
            }
        }

        public void Dispose()
        {
            // The keys are copied first because Remove changes the dictionary, and changing it
            // while enumerating its keys would throw.
            int[] handles = new int[panes.Count];
            panes.Keys.CopyTo(handles, 0);
            for (int index = 0; index < handles.Length; index++)
            {
                Remove(handles[index]);
            }
        }

        private void Remove(int handle)
        {
            PaneEntry entry;
            if (!panes.TryGetValue(handle, out entry))
            {
                return;
            }

            // The entry leaves the dictionary before anything else, so a repeated Remove for the
            // same handle returns at the check above.
            panes.Remove(handle);
            entry.Control.RequestCancellation();
            // Any failure while detaching or removing the pane is ignored, so the control is still
            // disposed below.
            try
            {
                entry.Pane.VisibleChanged -= entry.VisibilityChanged;
                addIn.CustomTaskPanes.Remove(entry.Pane);
            }
            catch
            {
            }

            entry.Control.Dispose();
        }

        private sealed partial class PaneEntry
        {
            internal PaneEntry(DocumentHealthControl control, CustomTaskPane pane, EventHandler visibilityChanged)
            {
                Control = control;
                Pane = pane;
                VisibilityChanged = visibilityChanged;
            }

            internal DocumentHealthControl Control { get; }
            internal CustomTaskPane Pane { get; }
            internal EventHandler VisibilityChanged { get; }
        }
    }
}
