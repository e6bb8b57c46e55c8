// Stand-in for Word's Paragraphs, Paragraph and ListFormat over the document model: a paragraph
// is the text up to and including its '\r' mark (or a cell's "\r\a"); its format lives on the mark.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    public partial class Paragraphs : IEnumerable
    {
        private readonly Range scope;

        internal Paragraphs(Range range) { scope = range; }

        private List<(int Start, int End)> Spans { get { return scope.Model.ParagraphsIn(scope.Start, scope.End); } }

        public int Count
        {
            get
            {
                var bounds = scope.Model.ParagraphIndexes(scope.Start, scope.End);
                return bounds.Last - bounds.First + 1;
            }
        }

        public Paragraph this[int Index]
        {
            get
            {
                var model = scope.Model;
                var bounds = model.ParagraphIndexes(scope.Start, scope.End);
                if (Index < 1 || Index > bounds.Last - bounds.First + 1) { throw new COMException("集合中所需的成员不存在。"); }
                return new Paragraph(scope.Doc, model.AllParagraphs()[bounds.First + Index - 1]);
            }
        }

        public IEnumerator GetEnumerator()
        {
            foreach (var span in Spans) { yield return new Paragraph(scope.Doc, span); }
        }
    }

    public partial class Paragraph
    {
        private readonly Range range;

        internal Paragraph(Document doc, (int Start, int End) span) { range = new Range(doc, span.Start, span.End); }

        private DocModel Model { get { return range.Model; } }

        /// <summary>The paragraph's current span (it moves with edits before it).</summary>
        private (int Start, int End) Span
        {
            get
            {
                if (Model.Length == 0) { return (0, 0); }
                var all = Model.AllParagraphs();
                return all[Model.ParagraphIndexAt(Math.Min(range.Start, Model.Length - 1))];
            }
        }

        private Ch Mark { get { return Model.MarkOf(Span); } }

        public Range Range { get { var span = Span; return new Range(range.Doc, span.Start, span.End); } }

        public ParagraphFormat Format { get { return new ParagraphFormat(Range); } }

        public WdParagraphAlignment Alignment
        {
            get { return Format.Alignment; }
            set { Format.Alignment = value; }
        }

        /// <summary>
        /// Direct outline level, else the style's, else body text (10). A paragraph in a built-in
        /// Heading n style is at level n whatever is set, as in Word.
        /// </summary>
        public WdOutlineLevel OutlineLevel
        {
            get { return (WdOutlineLevel)Model.OutlineLevelOf(Mark); }
            set
            {
                using (Model.Change())
                {
                    var mark = Mark;
                    if (mark == null || Model.BuiltinHeadingLevel(mark) > 0) { return; }
                    mark.P = mark.P != null ? mark.P.Clone() : new ParaFormat();
                    mark.P.OutlineLevel = (int)value;
                }
            }
        }
    }

    /// <summary>List formatting, held as ParaFormat.ListType on the paragraph marks.</summary>
    public partial class ListFormat
    {
        private readonly Range range;

        internal ListFormat(Range range) { this.range = range; }

        private IEnumerable<Ch> Marks
        {
            get
            {
                foreach (var paragraph in range.Model.ParagraphsIn(range.Start, range.End))
                {
                    var mark = range.Model.MarkOf(paragraph);
                    if (mark != null) { yield return mark; }
                }
            }
        }

        public WdListType ListType
        {
            get
            {
                foreach (var mark in Marks) { return (WdListType)(mark.P?.ListType ?? 0); }
                return WdListType.wdListNoNumbering;
            }
        }

        /// <summary>The first paragraph's list level, 1-based.</summary>
        public int ListLevelNumber
        {
            get
            {
                foreach (var mark in Marks) { return (mark.P?.ListLevel ?? 0) + 1; }
                return 1;
            }
        }

        /// <summary>
        /// This stub ignores NumberType and clears the list type and level on each numbered
        /// paragraph mark in the range, whereas Word removes only the kind of numbers that
        /// NumberType names (all kinds when it is left out).
        /// </summary>
        public void RemoveNumbers(object NumberType = null)
        {
            using (range.Model.Change())
            {
                foreach (var mark in Marks)
                {
                    if (mark.P == null || mark.P.ListType == 0) { continue; }
                    mark.P = mark.P.Clone();
                    mark.P.ListType = 0;
                    mark.P.ListLevel = 0;
                }
            }
        }
    }
}
