// Stand-in for VSTO (Microsoft.Office.Tools): custom task panes and the add-in base class that
// ThisAddIn derives from. A host program loads the add-in as Word would: Initialize, OnStartup,
// GetRibbonExtensibilityObject, and OnShutdown at the end; it shows the panes CustomTaskPanes holds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Core;

namespace Microsoft.Office.Tools
{
    public class CustomTaskPane
    {
        private readonly CustomTaskPaneCollection owner;
        private bool visible;
        private MsoCTPDockPosition dockPosition = MsoCTPDockPosition.msoCTPDockPositionRight;
        private int width = 300;

        internal CustomTaskPane(CustomTaskPaneCollection collection, UserControl control, string title)
        {
            owner = collection;
            Control = control;
            Title = title ?? string.Empty;
        }

        public UserControl Control { get; }
        public string Title { get; }

        public event EventHandler VisibleChanged;

        public bool Visible
        {
            get { return visible; }
            set
            {
                if (visible == value) { return; }
                visible = value;
                owner.RaiseChanged();
                VisibleChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public MsoCTPDockPosition DockPosition
        {
            get { return dockPosition; }
            set { dockPosition = value; owner.RaiseChanged(); }
        }

        public int Width
        {
            get { return width; }
            set { width = Math.Max(0, value); owner.RaiseChanged(); }
        }
    }

    public class CustomTaskPaneCollection : IEnumerable<CustomTaskPane>
    {
        private readonly List<CustomTaskPane> panes = new List<CustomTaskPane>();

        /// <summary>Raised when a pane is added or removed, shown or hidden, docked or resized.</summary>
        internal event Action Changed;

        internal void RaiseChanged()
        {
            Changed?.Invoke();
        }

        /// <summary>A new pane starts hidden, as in VSTO. All panes dock in the host's one window, so the window is not kept.</summary>
        public CustomTaskPane Add(UserControl control, string title, object window)
        {
            if (control == null) { throw new ArgumentNullException(nameof(control)); }
            var pane = new CustomTaskPane(this, control, title);
            panes.Add(pane);
            RaiseChanged();
            return pane;
        }

        public bool Remove(CustomTaskPane customTaskPane)
        {
            if (!panes.Remove(customTaskPane)) { return false; }
            RaiseChanged();
            return true;
        }

        public IEnumerator<CustomTaskPane> GetEnumerator() { return panes.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return panes.GetEnumerator(); }
    }

    /// <summary>The base of the add-in's ThisAddIn class.</summary>
    public abstract class AddInBase
    {
        private readonly CustomTaskPaneCollection customTaskPanes = new CustomTaskPaneCollection();

        public Microsoft.Office.Interop.Word.Application Application { get; private set; }

        public CustomTaskPaneCollection CustomTaskPanes { get { return customTaskPanes; } }

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        /// <summary>Called by the host before startup with the Application the add-in works on.</summary>
        public void Initialize(Microsoft.Office.Interop.Word.Application application)
        {
            Application = application ?? throw new ArgumentNullException(nameof(application));
        }

        public void OnStartup()
        {
            Startup?.Invoke(this, EventArgs.Empty);
        }

        public void OnShutdown()
        {
            Shutdown?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Overridden by the add-in to give Office its ribbon object.</summary>
        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return null;
        }

        public IRibbonExtensibility GetRibbonExtensibilityObject()
        {
            return CreateRibbonExtensibilityObject();
        }
    }
}
