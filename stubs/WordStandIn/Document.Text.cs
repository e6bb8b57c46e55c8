// Stand-in for Word's Document text members (Range, Content, Paragraphs, StoryRanges, Undo,
// editable ranges, bookmarks, fields) and Application.UndoRecord.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    public partial class Document
    {
        /// <summary>Editable ranges ("permissions") added through Range.Editors.Add, keyed by editor.</summary>
        internal readonly List<(string Editor, Range Range)> EditableRanges = new List<(string, Range)>();
        internal readonly List<Bookmark> BookmarkList = new List<Bookmark>();
        /// <summary>The story this document object holds: the main text, or (for a text box's own
        /// small document made by the shapes code) a text frame story. Range.StoryType answers it.</summary>
        internal WdStoryType StoryKind = WdStoryType.wdMainTextStory;

        private static bool Missing(object value) { return value == null || value is System.Reflection.Missing; }

        private static int Position(object value, int fallback)
        {
            return Missing(value) ? fallback : Convert.ToInt32(value);
        }

        public Range Range(ref object Start, ref object End) { return Range(Start, End); }

        public Range Range(object Start = null, object End = null)
        {
            int length = Model.Length;
            int s = Position(Start, 0);
            int e = Position(End, Missing(Start) ? length : s);
            if (Missing(Start) && Missing(End)) { e = length; }
            if (s < 0 || e < 0) { throw new COMException("值超出范围。"); }
            s = Math.Min(s, length);
            e = Math.Min(e, length);
            if (e < s) { int t = s; s = e; e = t; }
            return new Range(this, s, e);
        }

        public Range Content { get { return new Range(this, 0, Model.Length); } }

        public Paragraphs Paragraphs { get { return Content.Paragraphs; } }

        public StoryRanges StoryRanges { get { return new StoryRanges(this); } }

        public bool Undo(ref object Times) { return Undo(Times); }

        /// <summary>Puts the document back as it was before the last Times edit groups.</summary>
        public bool Undo(object Times = null)
        {
            int times = Missing(Times) ? 1 : Convert.ToInt32(Times);
            return Model.Undo(times);
        }

        public Fields Fields { get { return new Fields(this, null); } }
        public Bookmarks Bookmarks { get { return new Bookmarks(this, null); } }

        internal static string EditorKey(object editorId)
        {
            if (Missing(editorId)) { return ((int)WdEditorType.wdEditorEveryone).ToString(); }
            if (editorId is string name) { return name.ToLowerInvariant(); }
            return Convert.ToInt32(editorId).ToString();
        }

        public void SelectAllEditableRanges(ref object EditorID) { SelectAllEditableRanges(EditorID); }

        /// <summary>
        /// Selects the editable ranges of an editor. The stand-in's selection is one span, so it
        /// covers them from the first to the last.
        /// </summary>
        public void SelectAllEditableRanges(object EditorID = null)
        {
            string key = EditorKey(EditorID);
            var ranges = EditableRanges.Where(item => item.Editor == key).Select(item => item.Range).ToList();
            if (ranges.Count == 0) { return; }
            App.Selection.Set(this, ranges.Min(r => r.Start), ranges.Max(r => r.End));
        }
    }

    /// <summary>The document's stories: the stand-in holds only the main text story.</summary>
    public class StoryRanges : IEnumerable
    {
        private readonly Document doc;

        internal StoryRanges(Document doc) { this.doc = doc; }

        public Range this[WdStoryType Index]
        {
            get
            {
                if (Index != WdStoryType.wdMainTextStory) { throw new COMException("集合中所需的成员不存在。"); }
                return doc.Content;
            }
        }

        public IEnumerator GetEnumerator() { yield return doc.Content; }
    }

    public partial class Application
    {
        private UndoRecord undoRecord;

        public UndoRecord UndoRecord { get { return undoRecord ?? (undoRecord = new UndoRecord(this)); } }
    }

    /// <summary>
    /// Groups edits into one undo step. The record is application-wide: it starts and ends on
    /// every open document's model, so whichever document the command edits is covered.
    /// </summary>
    public partial class UndoRecord
    {
        private readonly Application app;
        private int depth;

        internal UndoRecord(Application app) { this.app = app; }

        public void StartCustomRecord(string Name = "")
        {
            depth++;
            if (depth > 1) { return; }
            foreach (var document in app.DocumentList.ToList()) { document.Model.StartCustomRecord(); }
        }

        public void EndCustomRecord()
        {
            if (depth == 0) { return; }
            depth--;
            if (depth > 0) { return; }
            foreach (var document in app.DocumentList.ToList()) { document.Model.EndCustomRecord(); }
        }
    }
}
