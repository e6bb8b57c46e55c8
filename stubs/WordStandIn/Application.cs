// Stand-in for Word's Application and Window: the open documents, the active one, the selection,
// the alerts/screen-updating switches and the status bar. The host program listens to the internal
// events (Refresh, ScrollRequested) to redraw and scroll.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    public partial class Application
    {
        internal readonly List<Document> DocumentList = new List<Document>();
        private readonly Documents documents;
        private readonly Selection selection;
        private Document activeDoc;
        private bool screenUpdating = true;
        private string statusBar = string.Empty;

        public Application()
        {
            documents = new Documents(this);
            selection = new Selection(this);
        }

        /// <summary>Raised when the host should redraw: ScreenRefresh, StatusBar, the active document
        /// changing, and every change of an open document while ScreenUpdating is on.</summary>
        internal event Action Refresh;
        /// <summary>Raised by Window.ScrollIntoView with the document and the span to bring into view.</summary>
        internal event Action<Document, int, int> ScrollRequested;
        /// <summary>The host window's handle; Window.Hwnd and Application.Hwnd answer it.</summary>
        internal IntPtr HostWindowHandle { get; set; }

        internal Document ActiveDoc
        {
            get { return activeDoc; }
            set
            {
                if (activeDoc == value) { return; }
                activeDoc = value;
                RaiseRefresh();
            }
        }

        /// <summary>Adds an opened or new document to the open documents and makes it active, with the caret at its start.</summary>
        internal void Attach(Document document)
        {
            if (document == null || DocumentList.Contains(document)) { return; }
            DocumentList.Add(document);
            document.Model.Changed += OnModelChanged;
            selection.Set(document, 0, 0);
        }

        /// <summary>Removes a closed document; the last shown one left becomes active.</summary>
        internal void Detach(Document document)
        {
            if (document == null || !DocumentList.Remove(document)) { return; }
            document.Model.Changed -= OnModelChanged;
            selection.Forget(document);
            if (activeDoc == document)
            {
                ActiveDoc = DocumentList.LastOrDefault(d => d.Visible);
            }
        }

        private void OnModelChanged()
        {
            if (screenUpdating) { RaiseRefresh(); }
        }

        private void RaiseRefresh()
        {
            Refresh?.Invoke();
        }

        internal void RequestScroll(Document document, int start, int end)
        {
            ScrollRequested?.Invoke(document, start, end);
        }

        internal static COMException NoDocument()
        {
            return new COMException("没有打开的文档");
        }

        public Documents Documents { get { return documents; } }

        public Document ActiveDocument
        {
            get
            {
                if (activeDoc == null) { throw NoDocument(); }
                return activeDoc;
            }
        }

        public Selection Selection { get { return selection; } }

        /// <summary>The active document's window; Word has no window without a document.</summary>
        public Window ActiveWindow
        {
            get
            {
                if (activeDoc == null) { throw NoDocument(); }
                return activeDoc.ActiveWindow;
            }
        }

        public WdAlertLevel DisplayAlerts { get; set; } = WdAlertLevel.wdAlertsAll;

        /// <summary>While off, document changes do not make the host redraw; turning it on redraws once.</summary>
        public bool ScreenUpdating
        {
            get { return screenUpdating; }
            set
            {
                bool wasOff = !screenUpdating;
                screenUpdating = value;
                if (value && wasOff) { RaiseRefresh(); }
            }
        }

        public void ScreenRefresh()
        {
            RaiseRefresh();
        }

        public string StatusBar
        {
            get { return statusBar; }
            set
            {
                statusBar = value ?? string.Empty;
                RaiseRefresh();
            }
        }

        public int Hwnd { get { return HostWindowHandle.ToInt32(); } }
    }

    public partial class Document
    {
        private Window window;

        /// <summary>The document's one window (all windows live in the host's, so they share its handle).</summary>
        public Window ActiveWindow { get { return window ?? (window = new Window(App, this)); } }
    }

    public partial class Window
    {
        private readonly Application app;
        private readonly Document doc;

        internal Window(Application application, Document document)
        {
            app = application;
            doc = document;
        }

        public int Hwnd { get { return app.HostWindowHandle.ToInt32(); } }

        /// <summary>Showing the window of a document opened hidden shows and activates it; hiding one activates another shown document.</summary>
        public bool Visible
        {
            get { return doc.Visible; }
            set
            {
                if (value) { doc.Show(); return; }
                if (!doc.Visible) { return; }
                doc.Visible = false;
                if (app.ActiveDoc == doc) { app.ActiveDoc = app.DocumentList.LastOrDefault(d => d.Visible); }
            }
        }

        /// <summary>Asks the host to scroll a Range, InlineShape or Shape into view.</summary>
        public void ScrollIntoView(object obj, object Start = null)
        {
            Range span;
            if (obj is Range range) { span = range; }
            else if (obj is InlineShape inline) { span = inline.Range; }
            else if (obj is Shape shape) { span = shape.Anchor; }
            else { throw new COMException("类型不匹配"); }
            var shown = span.Doc.StoryOwner ?? span.Doc;
            if (span.Doc.StoryShape != null)
            {
                // A text box's story: scroll to the text box's anchor in the main story.
                int anchor = span.Doc.StoryShape.Anchor;
                app.RequestScroll(shown, anchor, anchor);
                return;
            }
            app.RequestScroll(shown, span.Start, span.End);
        }

        public void ScrollIntoView(object obj, ref object Start)
        {
            ScrollIntoView(obj, Start);
        }
    }
}
