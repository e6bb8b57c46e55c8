// Stand-in for Word's Range: a span [Start, End) of a document's main story (see Model.cs).
// A range the caller holds moves with edits made before it, as Word's do.
using System;

namespace Microsoft.Office.Interop.Word
{
    public partial class Range
    {
        internal readonly Document Doc;
        private int start, end;

        internal Range(Document document, int start, int end)
        {
            Doc = document;
            int length = document.Model.Length;
            this.start = Math.Max(0, Math.Min(start, length));
            this.end = Math.Max(this.start, Math.Min(end, length));
            document.Model.Track(this);
        }

        internal DocModel Model { get { return Doc.Model; } }

        public int Start
        {
            get { return start; }
            set { start = Math.Max(0, Math.Min(value, Model.Length)); if (end < start) { end = start; } }
        }

        public int End
        {
            get { return end; }
            set { end = Math.Max(0, Math.Min(value, Model.Length)); if (start > end) { start = end; } }
        }

        public Document Document { get { return Doc; } }

        internal void ShiftForInsert(int position, int count)
        {
            bool collapsedAt = start == position && end == position;
            if (start > position || collapsedAt) { start += count; }
            if (end > position || collapsedAt) { end += count; }
        }

        internal void ShiftForDelete(int from, int to)
        {
            start = DocModel.Shift(start, from, to);
            end = DocModel.Shift(end, from, to);
        }

        internal void ClampTo(int length)
        {
            start = Math.Min(start, length);
            end = Math.Min(Math.Max(end, start), length);
        }
    }
}
