// Stand-in for Word's Borders, Border and Shading over the model's BorderSet / ShadingModel (tables,
// cells and pictures). Reading a group of edges that differ gives wdUndefined (9999999).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Word
{
    public partial class Borders
    {
        private const int Undefined = 9999999;
        internal static readonly WdBorderType[] OutsideEdges =
        {
            WdBorderType.wdBorderTop, WdBorderType.wdBorderLeft, WdBorderType.wdBorderBottom, WdBorderType.wdBorderRight
        };
        internal static readonly WdBorderType[] InsideEdges = { WdBorderType.wdBorderHorizontal, WdBorderType.wdBorderVertical };
        internal static readonly WdBorderType[] TableEdges = OutsideEdges.Concat(InsideEdges).ToArray();

        internal readonly Document Doc;
        private readonly BorderSet set;
        private readonly WdBorderType[] edges;
        private readonly Func<WdBorderType, BorderModel> inherited;

        /// <summary>Borders of a picture (its four outside edges).</summary>
        internal Borders(Document document, BorderSet set) : this(document, set, OutsideEdges, null) { }

        /// <summary>
        /// Borders over <paramref name="set"/> with the edges the object has; an edge the set lacks
        /// reads as <paramref name="inherited"/> gives it (a table's style, a cell's table), else none.
        /// </summary>
        internal Borders(Document document, BorderSet set, WdBorderType[] edges, Func<WdBorderType, BorderModel> inherited)
        {
            Doc = document;
            this.set = set;
            this.edges = edges;
            this.inherited = inherited;
        }

        public Border this[WdBorderType index]
        {
            get { return new Border(this, index); }
        }

        /// <summary>The value an edge shows (null: no line).</summary>
        internal BorderModel Read(WdBorderType type)
        {
            if (set.Items.TryGetValue(type, out var border)) { return border; }
            return inherited?.Invoke(type);
        }

        /// <summary>The edge's own border model to write to, starting from what it shows now.</summary>
        internal BorderModel Write(WdBorderType type)
        {
            if (!set.Items.TryGetValue(type, out var border))
            {
                border = Read(type)?.Clone() ?? new BorderModel();
                set.Items[type] = border;
            }
            return border;
        }

        private T Common<T>(WdBorderType[] group, Func<BorderModel, T> read, T none, T undefined)
        {
            var values = group.Select(type => { var b = Read(type); return b == null ? none : read(b); }).Distinct().ToList();
            return values.Count == 1 ? values[0] : (values.Count == 0 ? none : undefined);
        }

        private void SetAll(WdBorderType[] group, Action<BorderModel> write)
        {
            using (Doc.Model.Change())
            {
                foreach (var type in group.Where(t => edges.Contains(t))) { write(Write(type)); }
            }
        }

        /// <summary>-1 when every edge has a line, 0 when none has; setting non-zero draws a single line where there is none.</summary>
        public int Enable
        {
            get
            {
                var on = edges.Select(t => (Read(t)?.LineStyle ?? WdLineStyle.wdLineStyleNone) != WdLineStyle.wdLineStyleNone).Distinct().ToList();
                return on.Count != 1 ? Undefined : (on[0] ? -1 : 0);
            }
            set
            {
                SetAll(edges, border =>
                {
                    if (value == 0) { border.LineStyle = WdLineStyle.wdLineStyleNone; return; }
                    if (value > 1) { border.LineStyle = (WdLineStyle)value; return; }
                    if (border.LineStyle == WdLineStyle.wdLineStyleNone)
                    {
                        border.LineStyle = WdLineStyle.wdLineStyleSingle;
                        border.LineWidth = WdLineWidth.wdLineWidth050pt;
                        border.Color = WdColor.wdColorAutomatic;
                    }
                });
            }
        }

        public WdLineStyle OutsideLineStyle
        {
            get { return Common(OutsideEdges, b => b.LineStyle, WdLineStyle.wdLineStyleNone, (WdLineStyle)Undefined); }
            set { SetAll(OutsideEdges, b => b.LineStyle = value); }
        }

        public WdLineWidth OutsideLineWidth
        {
            get { return Common(OutsideEdges, b => b.LineWidth, WdLineWidth.wdLineWidth050pt, (WdLineWidth)Undefined); }
            set { SetAll(OutsideEdges, b => b.LineWidth = value); }
        }

        public WdColor OutsideColor
        {
            get { return Common(OutsideEdges, b => b.Color, WdColor.wdColorAutomatic, (WdColor)Undefined); }
            set { SetAll(OutsideEdges, b => b.Color = value); }
        }

        public WdLineStyle InsideLineStyle
        {
            get { return Common(InsideEdges.Where(t => edges.Contains(t)).ToArray(), b => b.LineStyle, WdLineStyle.wdLineStyleNone, (WdLineStyle)Undefined); }
            set { SetAll(InsideEdges, b => b.LineStyle = value); }
        }

        public WdLineWidth InsideLineWidth
        {
            get { return Common(InsideEdges.Where(t => edges.Contains(t)).ToArray(), b => b.LineWidth, WdLineWidth.wdLineWidth050pt, (WdLineWidth)Undefined); }
            set { SetAll(InsideEdges, b => b.LineWidth = value); }
        }
    }

    public partial class Border
    {
        private readonly Borders owner;
        private readonly WdBorderType type;

        internal Border(Borders borders, WdBorderType type)
        {
            owner = borders;
            this.type = type;
        }

        public WdLineStyle LineStyle
        {
            get { return owner.Read(type)?.LineStyle ?? WdLineStyle.wdLineStyleNone; }
            set { using (owner.Doc.Model.Change()) { owner.Write(type).LineStyle = value; } }
        }

        public WdLineWidth LineWidth
        {
            get { return owner.Read(type)?.LineWidth ?? WdLineWidth.wdLineWidth050pt; }
            set { using (owner.Doc.Model.Change()) { owner.Write(type).LineWidth = value; } }
        }

        public WdColor Color
        {
            get { return owner.Read(type)?.Color ?? WdColor.wdColorAutomatic; }
            set { using (owner.Doc.Model.Change()) { owner.Write(type).Color = value; } }
        }
    }

    public partial class Shading
    {
        private readonly Document doc;
        private readonly ShadingModel model;

        internal Shading(Document document, ShadingModel model)
        {
            doc = document;
            this.model = model;
        }

        public WdColor BackgroundPatternColor
        {
            get { return model.BackgroundPatternColor; }
            set { using (doc.Model.Change()) { model.BackgroundPatternColor = value; } }
        }

        public WdColor ForegroundPatternColor
        {
            get { return model.ForegroundPatternColor; }
            set { using (doc.Model.Change()) { model.ForegroundPatternColor = value; } }
        }

        public WdTextureIndex Texture
        {
            get { return model.Texture; }
            set { using (doc.Model.Change()) { model.Texture = value; } }
        }
    }
}
