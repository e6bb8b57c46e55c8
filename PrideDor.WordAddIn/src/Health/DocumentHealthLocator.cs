/*
 * Moves the Word selection to the place where a health issue was recorded and scrolls the active
 * window so that place is centred. Text box issues are resolved inside the named text box; all
 * other issues use the Start and End offsets as a range of the main document. Every COM object
 * taken along the way is released in a finally block.
 */
using System;
using PrideDor.WordAddIn.Core.Health;
using WordApplication = Microsoft.Office.Interop.Word.Application;
using WordDocument = Microsoft.Office.Interop.Word.Document;
using WordRange = Microsoft.Office.Interop.Word.Range;
using PrideDor.WordAddIn.Services;

namespace PrideDor.WordAddIn.Health
{
    internal sealed partial class DocumentHealthLocator
    {
        /// <summary>
        /// Its ActiveWindow is read on each call, so the scroll goes to whichever window is active
        /// at that moment. The constructor rejects null.
        /// </summary>
        private readonly WordApplication application;

        internal DocumentHealthLocator(WordApplication application)
        {
            this.application = application ?? throw new ArgumentNullException("application");
        }

        /// <summary>
        /// Both arguments must be non-null. This only selects and scrolls; the document's content
        /// is never changed.
        /// </summary>
        internal void Locate(WordDocument document, HealthIssue issue)
        {
            if (document == null) throw new ArgumentNullException("document");
            if (issue == null) throw new ArgumentNullException("issue");

            // The kind is matched exactly and case-sensitively. Any other kind, including a null
            // kind, falls through to the main document offsets.
            if (string.Equals(issue.Location.ObjectKind, "TextBox", StringComparison.Ordinal))
            {
                LocateTextBox(document, issue.Location);
                return;
            }

            WordRange range = null;
            Microsoft.Office.Interop.Word.Window window = null;
            try
            {
                // The selection is made before the window is read, so ScrollIntoView acts on the
                // window that now shows the selection.
                range = document.Range(issue.Location.Start, issue.Location.End);
                range.Select();
                window = application.ActiveWindow;
                // ScrollIntoView takes its centring flag by reference as an object, so a boxed
                // true is passed to centre the range rather than just bring it into view.
                object moveToCenter = true;
                window.ScrollIntoView(range, ref moveToCenter);
            }
            finally
            {
                // The window and range are released even when Select or the scroll throws.
                ComRelease.Final(window);
                ComRelease.Final(range);
            }
        }

        /// <summary>
        /// Selects the span inside the text box the scan recorded by name; the offsets address the
        /// text frame story, so the range is taken from that text box's own text.
        /// </summary>
        private void LocateTextBox(WordDocument document, DocumentLocation location)
        {
            WordRange range = null;
            Microsoft.Office.Interop.Word.Window window = null;
            try
            {
                // Any exception from the lookup goes up to the caller, and the finally block still
                // runs.
                range = DocumentHealthScanner.FindTextBoxRange(document, location);
                range.Select();
                window = application.ActiveWindow;
                object moveToCenter = true;
                window.ScrollIntoView(range, ref moveToCenter);
            }
            finally
            {
                ComRelease.Final(window);
                ComRelease.Final(range);
            }
        }
    }
}
