// Stand-in for Word: PageSetup and its TextColumns over the document model's one section
// (PageSetupModel in Model.cs; gutter and column spacing kept beside it on DocModel).
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    public partial class Document
    {
        public PageSetup PageSetup { get { return new PageSetup(this); } }
    }

    public partial class PageSetup
    {
        private readonly Document doc;

        internal PageSetup(Document document) { doc = document; }

        private PageSetupModel Model { get { return doc.Model.State.PageSetup; } }

        /// <summary>
        /// Getters only here, whereas Word's PageSetup also lets margins, page size, gutter and
        /// orientation be set.
        /// </summary>
        public float TopMargin { get { return Model.TopMargin; } }
        public float BottomMargin { get { return Model.BottomMargin; } }
        public float LeftMargin { get { return Model.LeftMargin; } }
        public float RightMargin { get { return Model.RightMargin; } }
        public float PageWidth { get { return Model.PageWidth; } }
        public float PageHeight { get { return Model.PageHeight; } }
        public float Gutter { get { return doc.Model.Gutter; } }
        public WdOrientation Orientation { get { return Model.Orientation; } }
        public TextColumns TextColumns { get { return new TextColumns(doc); } }
    }

    public partial class TextColumns
    {
        private readonly Document doc;

        internal TextColumns(Document document) { doc = document; }

        public int Count { get { return Math.Max(1, doc.Model.State.PageSetup.TextColumns); } }

        public TextColumn this[int Index]
        {
            get
            {
                if (Index < 1 || Index > Count) { throw new COMException("请求的集合成员不存在。"); }
                return new TextColumn(doc);
            }
        }
    }

    /// <summary>One of the section's columns; the columns are of even width.</summary>
    public partial class TextColumn
    {
        private readonly Document doc;

        internal TextColumn(Document document) { doc = document; }

        public float Width { get { return doc.Model.ColumnWidth; } }
    }
}
