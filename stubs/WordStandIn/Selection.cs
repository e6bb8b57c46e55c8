// Stand-in for Word's Selection: a span of the active document's main story (a tracked Range per
// open document, as each Word window keeps its own), plus the floating shapes selected with Shape.Select.
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Word
{
    public partial class Selection
    {
        private readonly Application app;
        private readonly Dictionary<Document, Range> spans = new Dictionary<Document, Range>();
        /// <summary>Floating shapes selected by Shape.Select; cleared when the text selection is set.</summary>
        internal readonly List<ShapeModel> SelectedShapes = new List<ShapeModel>();

        internal Selection(Application application)
        {
            app = application;
        }

        /// <summary>Selects [start, end) of a document (or of a text box story) and makes that document active.</summary>
        internal void Set(Document doc, int start, int end)
        {
            SelectedShapes.Clear();
            var main = doc.StoryOwner ?? doc;
            spans[main] = new Range(doc, start, end);
            app.ActiveDoc = main;
        }

        internal void Forget(Document doc)
        {
            spans.Remove(doc);
            SelectedShapes.Clear();
        }

        /// <summary>The tracked span on the active document (the caret at its start until set); null without a document.</summary>
        private Range Span
        {
            get
            {
                var doc = app.ActiveDoc;
                if (doc == null) { return null; }
                if (!spans.TryGetValue(doc, out var span))
                {
                    span = new Range(doc, 0, 0);
                    spans[doc] = span;
                }
                return span;
            }
        }

        private Range Required
        {
            get { return Span ?? throw Application.NoDocument(); }
        }

        public Range Range
        {
            get
            {
                var span = Required;
                return new Range(span.Doc, span.Start, span.End);
            }
        }

        public int Start
        {
            get { return Required.Start; }
            set { Required.Start = value; SelectedShapes.Clear(); }
        }

        public int End
        {
            get { return Required.End; }
            set { Required.End = value; SelectedShapes.Clear(); }
        }

        public void SetRange(int Start, int End)
        {
            var span = Required;
            Set(span.Doc, Start, End);
        }

        public WdStoryType StoryType
        {
            get { return Span?.Doc.StoryOwner != null ? WdStoryType.wdTextFrameStory : WdStoryType.wdMainTextStory; }
        }

        public WdSelectionType Type
        {
            get
            {
                var span = Span;
                if (span == null) { return WdSelectionType.wdNoSelection; }
                var model = span.Doc.Model;
                var shapes = (span.Doc.StoryOwner ?? span.Doc).Model.State.Shapes;
                SelectedShapes.RemoveAll(shape => !shapes.Contains(shape));
                if (SelectedShapes.Count > 0) { return WdSelectionType.wdSelectionShape; }
                if (span.Start == span.End) { return WdSelectionType.wdSelectionIP; }
                if (span.End - span.Start == 1 && model.Chars[span.Start].Pic != null) { return WdSelectionType.wdSelectionInlineShape; }
                return WdSelectionType.wdSelectionNormal;
            }
        }

        public InlineShapes InlineShapes
        {
            get
            {
                var span = Required;
                return new InlineShapes(span.Doc, new Range(span.Doc, span.Start, span.End));
            }
        }

        /// <summary>Selects a floating shape (adding it to the selected ones unless replace).</summary>
        internal void SelectShape(Document doc, ShapeModel shape, bool replace)
        {
            if (replace || app.ActiveDoc != doc) { Set(doc, shape.Anchor, shape.Anchor); }
            if (!SelectedShapes.Contains(shape)) { SelectedShapes.Add(shape); }
        }
    }
}
