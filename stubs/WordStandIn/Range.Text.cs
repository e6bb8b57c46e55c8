// Stand-in for Word's Range: text, editing, paragraphs, formatting, style and find members over
// the document model (see Model.cs and TextModel.cs).
using System;
using System.Linq;
using System.Reflection;

namespace Microsoft.Office.Interop.Word
{
    public partial class Range
    {
        private Find find;

        internal void SetSpan(int newStart, int newEnd)
        {
            int length = Model.Length;
            start = Math.Max(0, Math.Min(newStart, length));
            end = Math.Max(start, Math.Min(newEnd, length));
        }

        internal static bool IsMissing(object value) { return value == null || value is Missing; }

        public string Text
        {
            get { return Model.Text(Start, End); }
            set
            {
                using (Model.Change())
                {
                    int s = Start, e = End;
                    var format = e > s ? Model.Chars[s].F : Model.FormatForInsertAt(s);
                    Model.DeleteText(s, e);
                    var inserted = Model.InsertText(s, value ?? string.Empty, format);
                    SetSpan(inserted.Position, inserted.Position + inserted.Count);
                }
            }
        }

        public void InsertBefore(string Text)
        {
            using (Model.Change())
            {
                int s = Start, length = End - Start;
                var inserted = Model.InsertText(s, Text, Model.FormatForInsertAt(s));
                SetSpan(inserted.Position, inserted.Position + inserted.Count + length);
            }
        }

        public void InsertAfter(string Text)
        {
            using (Model.Change())
            {
                int s = Start, e = End;
                var inserted = Model.InsertText(e, Text, Model.FormatForInsertAt(e));
                SetSpan(Math.Min(s, inserted.Position), inserted.Position + inserted.Count);
            }
        }

        /// <summary>Replaces the range with a manual page break ('\f') and leaves the range after it.</summary>
        public void InsertBreak(ref object Type) { InsertBreak(Type); }

        public void InsertBreak(object Type = null)
        {
            using (Model.Change())
            {
                // Type is ignored, so a page break is always inserted; Word also takes column,
                // line and section breaks.
                int s = Start, e = End;
                var format = e > s ? Model.Chars[s].F : Model.FormatForInsertAt(s);
                Model.DeleteText(s, e);
                var inserted = Model.InsertText(s, "\f", format);
                SetSpan(inserted.Position + inserted.Count, inserted.Position + inserted.Count);
            }
        }

        public int Delete(ref object Unit, ref object Count) { return Delete(Unit, Count); }

        /// <summary>Deletes the range (a collapsed range deletes Count characters after it, or before it when negative).</summary>
        public int Delete(object Unit = null, object Count = null)
        {
            using (Model.Change())
            {
                int s = Start, e = End;
                if (s == e)
                {
                    // Unit is ignored, so Count always counts characters; Word also accepts words,
                    // paragraphs and other units.
                    int count = IsMissing(Count) ? 1 : Convert.ToInt32(Count);
                    if (count == 0) { return 0; }
                    if (count > 0) { e = Math.Min(Model.Length, s + count); } else { s = Math.Max(0, s + count); }
                }
                int removed = Model.DeleteText(s, e);
                SetSpan(s, s);
                return removed > 0 ? 1 : 0;
            }
        }

        public Range Duplicate { get { return new Range(Doc, Start, End); } }

        public void SetRange(int Start, int End)
        {
            int length = Model.Length;
            start = Math.Max(0, Math.Min(Start, length));
            end = Math.Max(0, Math.Min(End, length));
            if (end < start) { end = start; }
        }

        public void Collapse(object Direction = null)
        {
            bool toEnd = !IsMissing(Direction) && Convert.ToInt32(Direction) == (int)WdCollapseDirection.wdCollapseEnd;
            if (toEnd) { start = end; } else { end = start; }
        }

        public void Select() { Doc.App.Selection.Set(Doc, Start, End); }

        public WdStoryType StoryType { get { return Doc.StoryKind; } }

        public Paragraphs Paragraphs { get { return new Paragraphs(this); } }

        public Font Font { get { return new Font(this); } }

        public ParagraphFormat ParagraphFormat { get { return new ParagraphFormat(this); } }

        public ListFormat ListFormat { get { return new ListFormat(this); } }

        public Find Find { get { return find ?? (find = new Find(this)); } }

        /// <summary>Get: a copy of the range. Set: replaces the range with the source's characters and formatting.</summary>
        public Range FormattedText
        {
            get { return Duplicate; }
            set
            {
                if (value == null) { throw new ArgumentNullException(nameof(value)); }
                var sourceModel = value.Model;
                var copied = sourceModel.CopyChars(value.Start, value.End);
                int sourceStart = value.Start, sourceEnd = value.End;
                var shapes = sourceModel.State.Shapes
                    .Where(shape => shape.Anchor >= sourceStart && shape.Anchor < sourceEnd)
                    .Select(shape => { var copy = shape.Clone(); copy.Anchor -= sourceStart; return copy; })
                    .ToList();
                using (Model.Change())
                {
                    if (sourceModel != Model) { Model.ImportStylesFor(copied, sourceModel); }
                    int s = Start, e = End;
                    Model.DeleteText(s, e);
                    var inserted = Model.InsertCopied(s, copied);
                    foreach (var shape in shapes)
                    {
                        shape.Anchor += inserted.Position;
                        Model.State.Shapes.Add(shape);
                    }
                    SetSpan(inserted.Position, inserted.Position + inserted.Count);
                }
            }
        }

        /// <summary>
        /// The range's style: a character style all its text shares, else the paragraph style all
        /// its paragraphs share; null when mixed.
        /// </summary>
        public object get_Style()
        {
            if (Model.Length == 0) { return null; }
            if (End > Start)
            {
                string charStyle = null;
                bool uniform = true, any = false;
                for (int i = Start; i < End && uniform; i++)
                {
                    char c = Model.Chars[i].C;
                    if (c == '\r' || c == '\a') { continue; }
                    var name = Model.Chars[i].F.CharStyle;
                    if (!any) { charStyle = name; any = true; }
                    else if (!string.Equals(charStyle, name, StringComparison.OrdinalIgnoreCase)) { uniform = false; }
                }
                if (any && uniform && charStyle != null)
                {
                    var model = Model.FindStyle(charStyle);
                    if (model != null) { return new Style(Doc, model); }
                }
            }
            string paragraphStyle = null;
            bool first = true;
            foreach (var paragraph in Model.ParagraphsIn(Start, End))
            {
                var name = Model.MarkOf(paragraph)?.P?.Style ?? "Normal";
                if (first) { paragraphStyle = name; first = false; }
                else if (!string.Equals(paragraphStyle, name, StringComparison.OrdinalIgnoreCase)) { return null; }
            }
            var style = Model.FindStyle(paragraphStyle ?? "Normal");
            return style == null ? null : new Style(Doc, style);
        }

        public void set_Style(ref object Style) { set_Style(Style); }

        /// <summary>
        /// Applies a style (a Style, a name or a WdBuiltinStyle): a paragraph style goes on every
        /// paragraph of the range and replaces its direct paragraph formatting (list formatting
        /// stays); a character style goes on the range's characters.
        /// </summary>
        public void set_Style(object Style)
        {
            using (Model.Change())
            {
                var style = Doc.StyleForText(Style);
                if (style.Type == WdStyleType.wdStyleTypeCharacter)
                {
                    var map = new System.Collections.Generic.Dictionary<CharFormat, CharFormat>();
                    for (int i = Start; i < End; i++)
                    {
                        var ch = Model.Chars[i];
                        if (!map.TryGetValue(ch.F, out var updated))
                        {
                            updated = ch.F.Clone();
                            updated.CharStyle = style.Name;
                            map[ch.F] = updated;
                        }
                        ch.F = updated;
                    }
                    return;
                }
                if (style.Type == WdStyleType.wdStyleTypeTable)
                {
                    for (int i = Start; i < End; i++)
                    {
                        var table = Model.Chars[i].Table;
                        if (table != null) { table.Style = style.Name; }
                    }
                    return;
                }
                foreach (var paragraph in Model.ParagraphsIn(Start, End))
                {
                    var mark = Model.MarkOf(paragraph);
                    if (mark == null) { continue; }
                    mark.P = new ParaFormat { Style = style.Name, ListType = mark.P?.ListType ?? 0, ListLevel = mark.P?.ListLevel ?? 0 };
                }
            }
        }

        public Bookmarks Bookmarks { get { return new Bookmarks(Doc, this); } }
        /// <summary>
        /// Comments, ContentControls, OMaths and Revisions are built without the document or this
        /// range, unlike Word's, which hold the items in the range.
        /// </summary>
        public Comments Comments { get { return new Comments(); } }
        public ContentControls ContentControls { get { return new ContentControls(); } }
        public Editors Editors { get { return new Editors(this); } }
        public OMaths OMaths { get { return new OMaths(); } }
        public Fields Fields { get { return new Fields(Doc, this); } }
        public Revisions Revisions { get { return new Revisions(); } }
        /// <summary>
        /// Only the document is passed in here, while Word's Range.Sections holds just the sections
        /// the range covers.
        /// </summary>
        public Sections Sections { get { return new Sections(Doc); } }
    }
}
