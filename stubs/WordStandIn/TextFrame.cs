// Stand-in for Word's TextFrame: the text of a floating text box (ShapeModel.Text, paragraphs
// separated by '\r'). Its TextRange works on a small story document of its own (StoryType
// wdTextFrameStory), built from the text when first asked for; an edit there writes the text back to
// the shape as a change of the main document (so the main document's undo puts it back).
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    public partial class Document
    {
        /// <summary>Set on a text box's story document: the main document and the shape it belongs to.</summary>
        internal Document StoryOwner;
        internal ShapeModel StoryShape;
        private readonly Dictionary<ShapeModel, Document> textBoxStories = new Dictionary<ShapeModel, Document>();

        /// <summary>The story of a text box shape; rebuilt when the shape's text no longer matches it (undo, load).</summary>
        internal Document TextBoxStory(ShapeModel shape)
        {
            if (textBoxStories.TryGetValue(shape, out var story))
            {
                var model = story.Model;
                if (model.Text(0, model.Length - 1) == (shape.Text ?? string.Empty)) { return story; }
                textBoxStories.Remove(shape);
            }
            // Entries of shapes no longer in the document (deleted, or replaced by an undo) are dropped.
            var stale = new List<ShapeModel>();
            foreach (var key in textBoxStories.Keys) { if (!Model.State.Shapes.Contains(key)) { stale.Add(key); } }
            foreach (var key in stale) { textBoxStories.Remove(key); }

            story = new Document(App) { StoryOwner = this, StoryShape = shape, StoryKind = WdStoryType.wdTextFrameStory };
            var state = story.Model.State;
            state.Styles = Model.State.Styles;
            state.PageSetup = Model.State.PageSetup;
            foreach (char c in shape.Text ?? string.Empty)
            {
                state.Chars.Add(c == '\r' ? new Ch('\r', CharFormat.Empty) { P = new ParaFormat() } : new Ch(c, CharFormat.Empty));
            }
            state.Chars.Add(new Ch('\r', CharFormat.Empty) { P = new ParaFormat() });
            story.Model.Changed += () => WriteBackTextBox(story);
            textBoxStories[shape] = story;
            return story;
        }

        private void WriteBackTextBox(Document story)
        {
            var shape = story.StoryShape;
            var model = story.Model;
            string text = model.Text(0, System.Math.Max(0, model.Length - 1));
            if (!Model.State.Shapes.Contains(shape) || shape.Text == text) { return; }
            using (Model.Change()) { shape.Text = text; }
        }
    }

    public partial class Shape
    {
        public TextFrame TextFrame { get { return new TextFrame(this); } }
    }

    public partial class TextFrame
    {
        private readonly Shape owner;

        internal TextFrame(Shape shape)
        {
            owner = shape;
        }

        /// <summary>-1 when the text box holds text, else 0 (always 0 for a picture).</summary>
        public int HasText { get { return string.IsNullOrEmpty(owner.Model.Text) ? 0 : -1; } }

        /// <summary>The text box's whole story, its last paragraph mark included.</summary>
        public Range TextRange
        {
            get
            {
                var shape = owner.Model;
                if (shape.Text == null) { throw new COMException("此对象不包含文本。"); }
                var story = owner.Doc.TextBoxStory(shape);
                return new Range(story, 0, story.Model.Length);
            }
        }
    }
}
