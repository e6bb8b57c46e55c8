// Stand-in for Word's ParagraphFormat: the paragraph formatting of a range's paragraphs (held on
// their paragraph marks; read: effective value, mixed gives 9999999) or of a style's definition.
using System;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Word
{
    public partial class ParagraphFormat
    {
        private const int Undefined = 9999999;

        private readonly Range range;
        private readonly Document styleDoc;
        private readonly StyleModel style;

        internal ParagraphFormat(Range range) { this.range = range; }

        internal ParagraphFormat(Document doc, StyleModel style)
        {
            styleDoc = doc;
            this.style = style;
        }

        private DocModel Model { get { return range != null ? range.Model : styleDoc.Model; } }

        private List<Ch> Marks()
        {
            var model = Model;
            var marks = new List<Ch>();
            foreach (var paragraph in model.ParagraphsIn(range.Start, range.End))
            {
                var mark = model.MarkOf(paragraph);
                if (mark != null) { marks.Add(mark); }
            }
            return marks;
        }

        /// <summary>The effective value over the range's paragraphs (null when mixed), or the style's resolved value.</summary>
        private T? Read<T>(Func<ParaFormat, T?> read, T fallback) where T : struct
        {
            var model = Model;
            if (style != null)
            {
                return model.ResolveStyle<T?>(style.Name, s => read(s.Para), null) ?? read(style.Para) ?? fallback;
            }
            T? result = null;
            bool first = true;
            foreach (var mark in Marks())
            {
                T value = model.ParaValue(mark, read, fallback);
                if (first) { result = value; first = false; }
                else if (!EqualityComparer<T>.Default.Equals(result.Value, value)) { return null; }
            }
            return result ?? fallback;
        }

        private void Write(Action<ParaFormat> change)
        {
            var model = Model;
            using (model.Change())
            {
                if (style != null)
                {
                    var updated = style.Para.Clone();
                    change(updated);
                    style.Para = updated;
                    return;
                }
                foreach (var mark in Marks())
                {
                    var updated = mark.P != null ? mark.P.Clone() : new ParaFormat();
                    change(updated);
                    mark.P = updated;
                }
            }
        }

        private float ReadFloat(Func<ParaFormat, float?> read, float fallback) { return Read(read, fallback) ?? Undefined; }

        private int ReadFlag(Func<ParaFormat, bool?> read, bool fallback)
        {
            var value = Read(read, fallback);
            return value.HasValue ? (value.Value ? -1 : 0) : Undefined;
        }

        /// <summary>Font size used to turn character units into points.</summary>
        private float UnitSize()
        {
            if (style != null) { return new Font(styleDoc, style).Size; }
            float size = new Font(range).Size;
            return size > 0 && size < 1000 ? size : Font.DefaultSize;
        }

        public WdParagraphAlignment Alignment
        {
            get { return (WdParagraphAlignment)(int)(Read(p => p.Alignment, WdParagraphAlignment.wdAlignParagraphLeft) ?? (WdParagraphAlignment)Undefined); }
            set { Write(p => p.Alignment = value); }
        }

        public float LeftIndent
        {
            get { return ReadFloat(p => p.LeftIndent, 0f); }
            set { Write(p => { p.LeftIndent = value; p.CharUnitLeftIndent = 0f; }); }
        }

        public float RightIndent
        {
            get { return ReadFloat(p => p.RightIndent, 0f); }
            set { Write(p => { p.RightIndent = value; p.CharUnitRightIndent = 0f; }); }
        }

        public float FirstLineIndent
        {
            get { return ReadFloat(p => p.FirstLineIndent, 0f); }
            set { Write(p => { p.FirstLineIndent = value; p.CharUnitFirstLineIndent = 0f; }); }
        }

        public float CharacterUnitLeftIndent
        {
            get { return ReadFloat(p => p.CharUnitLeftIndent, 0f); }
            set { float points = value * UnitSize(); Write(p => { p.CharUnitLeftIndent = value; p.LeftIndent = points; }); }
        }

        public float CharacterUnitRightIndent
        {
            get { return ReadFloat(p => p.CharUnitRightIndent, 0f); }
            set { float points = value * UnitSize(); Write(p => { p.CharUnitRightIndent = value; p.RightIndent = points; }); }
        }

        public float CharacterUnitFirstLineIndent
        {
            get { return ReadFloat(p => p.CharUnitFirstLineIndent, 0f); }
            set { float points = value * UnitSize(); Write(p => { p.CharUnitFirstLineIndent = value; p.FirstLineIndent = points; }); }
        }

        public float SpaceBefore
        {
            get { return ReadFloat(p => p.SpaceBefore, 0f); }
            set { Write(p => p.SpaceBefore = value); }
        }

        public float SpaceAfter
        {
            get { return ReadFloat(p => p.SpaceAfter, 0f); }
            set { Write(p => p.SpaceAfter = value); }
        }

        public float LineSpacing
        {
            get { return ReadFloat(p => p.LineSpacing, 12f); }
            set { Write(p => p.LineSpacing = value); }
        }

        public WdLineSpacing LineSpacingRule
        {
            get { return (WdLineSpacing)(int)(Read(p => p.LineSpacingRule, WdLineSpacing.wdLineSpaceSingle) ?? (WdLineSpacing)Undefined); }
            set
            {
                Write(p =>
                {
                    p.LineSpacingRule = value;
                    // Word fills in the spacing the fixed rules imply.
                    if (value == WdLineSpacing.wdLineSpaceSingle) { p.LineSpacing = 12f; }
                    else if (value == WdLineSpacing.wdLineSpace1pt5) { p.LineSpacing = 18f; }
                    else if (value == WdLineSpacing.wdLineSpaceDouble) { p.LineSpacing = 24f; }
                });
            }
        }

        public int KeepWithNext
        {
            get { return ReadFlag(p => p.KeepWithNext, false); }
            set { Write(p => p.KeepWithNext = value != 0); }
        }

        public int KeepTogether
        {
            get { return ReadFlag(p => p.KeepTogether, false); }
            set { Write(p => p.KeepTogether = value != 0); }
        }

        public int PageBreakBefore
        {
            get { return ReadFlag(p => p.PageBreakBefore, false); }
            set { Write(p => p.PageBreakBefore = value != 0); }
        }

        public int WidowControl
        {
            get { return ReadFlag(p => p.WidowControl, true); }
            set { Write(p => p.WidowControl = value != 0); }
        }

        /// <summary>Removes direct paragraph formatting, leaving the style's (list formatting stays).</summary>
        public void Reset()
        {
            var model = Model;
            using (model.Change())
            {
                if (style != null) { style.Para = new ParaFormat { Style = style.Para.Style }; return; }
                foreach (var mark in Marks())
                {
                    mark.P = new ParaFormat { Style = mark.P?.Style ?? "Normal", ListType = mark.P?.ListType ?? 0, ListLevel = mark.P?.ListLevel ?? 0 };
                }
            }
        }
    }
}
