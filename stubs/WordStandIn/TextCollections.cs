// Stand-in for Word's small collections on a range or document: bookmarks and editable ranges
// (kept per document), sections (the model has one), fields (the tables of contents), and
// comments, content controls, equations and revisions, which the model does not hold (always empty).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    public partial class Bookmarks
    {
        private readonly Document doc;
        private readonly Range scope;

        internal Bookmarks(Document doc, Range scope)
        {
            this.doc = doc;
            this.scope = scope;
        }

        private IEnumerable<Bookmark> Items
        {
            get
            {
                if (scope == null) { return doc.BookmarkList; }
                return doc.BookmarkList.Where(b => b.Range.Start >= scope.Start && b.Range.End <= scope.End);
            }
        }

        public int Count { get { return Items.Count(); } }

        public Bookmark Add(string Name, ref object Range) { return Add(Name, Range); }

        /// <summary>Adds (or moves) a named bookmark over a range; it moves with edits like any held range.</summary>
        public Bookmark Add(string Name, object Range = null)
        {
            var target = Range as Range ?? scope ?? doc.Content;
            doc.BookmarkList.RemoveAll(b => string.Equals(b.Name, Name, StringComparison.OrdinalIgnoreCase));
            var bookmark = new Bookmark(Name, target.Duplicate);
            doc.BookmarkList.Add(bookmark);
            return bookmark;
        }
    }

    public partial class Bookmark
    {
        internal readonly string Name;
        internal readonly Range Range;

        internal Bookmark(string name, Range range)
        {
            Name = name;
            Range = range;
        }
    }

    /// <summary>The editors of a range: the editable ranges of the document that cover it.</summary>
    public partial class Editors
    {
        private readonly Range range;

        internal Editors(Range range) { this.range = range; }

        private IEnumerable<string> Keys
        {
            get
            {
                return range.Doc.EditableRanges
                    .Where(item => item.Range.Start <= range.Start && item.Range.End >= range.End)
                    .Select(item => item.Editor)
                    .Distinct();
            }
        }

        public int Count { get { return Keys.Count(); } }

        public Editor Add(ref object EditorID) { return Add(EditorID); }

        public Editor Add(object EditorID)
        {
            string key = Document.EditorKey(EditorID);
            if (!Keys.Contains(key)) { range.Doc.EditableRanges.Add((key, range.Duplicate)); }
            return new Editor(range, key);
        }
    }

    public partial class Editor
    {
        private readonly Range range;
        private readonly string key;

        internal Editor(Range range, string key) { this.range = range; this.key = key; }

        /// <summary>Removes this editor's permission from the range it was added to; other ranges keep theirs.</summary>
        public void Delete()
        {
            range.Doc.EditableRanges.RemoveAll(item => item.Editor == key && item.Range.Start == range.Start && item.Range.End == range.End);
        }
    }

    /// <summary>The model has one section, whose page setup is the document's.</summary>
    public partial class Sections
    {
        private readonly Document doc;

        internal Sections(Document doc) { this.doc = doc; }

        public int Count { get { return 1; } }

        public Section this[int Index]
        {
            get
            {
                if (Index != 1) { throw new COMException("集合中所需的成员不存在。"); }
                return new Section(doc);
            }
        }
    }

    public partial class Section
    {
        private readonly Document doc;

        internal Section(Document doc) { this.doc = doc; }

        public PageSetup PageSetup { get { return doc.PageSetup; } }
    }

    /// <summary>The fields of a document or range: the model's only fields are its tables of contents (TOC fields).</summary>
    public partial class Fields
    {
        private readonly Document doc;
        private readonly Range scope;

        internal Fields(Document doc, Range scope)
        {
            this.doc = doc;
            this.scope = scope;
        }

        /// <summary>The TOC fields of the document, or those overlapping the range (a TOC paragraph holds field codes).</summary>
        private List<TableOfContents> Items
        {
            get
            {
                doc.TocList.RemoveAll(t => !t.IsAlive);
                var list = doc.TocList.OrderBy(t => t.Start).ToList();
                if (scope == null) { return list; }
                return list.Where(t =>
                {
                    var result = t.Range;
                    return result.Start < Math.Max(scope.End, scope.Start + 1) && result.End > scope.Start;
                }).ToList();
            }
        }

        public int Count { get { return Items.Count; } }

        public Field this[int Index]
        {
            get
            {
                var items = Items;
                if (Index < 1 || Index > items.Count) { throw new COMException("集合中所需的成员不存在。"); }
                return new Field(items[Index - 1]);
            }
        }

        /// <summary>Updates the fields (regenerates the tables of contents); returns 0 when none failed.</summary>
        public int Update()
        {
            using (doc.Model.Change())
            {
                foreach (var toc in Items) { toc.Update(); }
            }
            return 0;
        }
    }

    public partial class Field
    {
        private readonly TableOfContents toc;

        internal Field(TableOfContents toc) { this.toc = toc; }

        public WdFieldType Type { get { return WdFieldType.wdFieldTOC; } }

        /// <summary>The field's result: the generated table of contents.</summary>
        public Range Result { get { return toc.Range; } }
    }

    public partial class Comments
    {
        internal Comments() { }
        public int Count { get { return 0; } }
    }

    public partial class ContentControls
    {
        internal ContentControls() { }
        public int Count { get { return 0; } }
    }

    public partial class OMaths
    {
        internal OMaths() { }
        public int Count { get { return 0; } }
    }

    public partial class Revisions
    {
        internal Revisions() { }

        public int Count { get { return 0; } }

        public Revision this[int Index] { get { throw new COMException("集合中所需的成员不存在。"); } }
    }

    public partial class Revision
    {
        internal Revision() { }
        public Range Range { get { return null; } }
        public WdRevisionType Type { get { return WdRevisionType.wdNoRevision; } }
        public string Author { get { return string.Empty; } }
        public DateTime Date { get { return DateTime.MinValue; } }
    }
}
