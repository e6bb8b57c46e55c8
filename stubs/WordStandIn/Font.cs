// Stand-in for Word's Font: run formatting of a range's characters (read: effective value, mixed
// gives "" or 9999999; write: direct formatting) or of a style's definition.
using System;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Word
{
    public partial class Font
    {
        internal const int Undefined = 9999999;
        internal const string DefaultAscii = "Times New Roman";
        internal const string DefaultFarEast = "宋体";
        internal const float DefaultSize = 10.5f;

        private readonly Range range;
        private readonly Document styleDoc;
        private readonly StyleModel style;

        internal Font(Range range) { this.range = range; }

        internal Font(Document doc, StyleModel style)
        {
            styleDoc = doc;
            this.style = style;
        }

        private DocModel Model { get { return range != null ? range.Model : styleDoc.Model; } }

        /// <summary>The characters a read looks at: the range's text, or its marks when it has no other text.</summary>
        private List<int> ReadPositions()
        {
            var model = Model;
            var positions = new List<int>();
            int s = range.Start, e = range.End;
            if (model.Length == 0) { return positions; }
            if (s == e)
            {
                positions.Add(s > 0 && (s == model.Length || model.Chars[s - 1].C != '\r') ? s - 1 : s);
                return positions;
            }
            var marks = new List<int>();
            for (int i = s; i < e; i++)
            {
                char c = model.Chars[i].C;
                if (c == '\a') { continue; }
                if (c == '\r') { marks.Add(i); } else { positions.Add(i); }
            }
            return positions.Count > 0 ? positions : marks;
        }

        /// <summary>The effective value over the range (null when mixed), or the style's resolved value.</summary>
        private T Read<T>(Func<CharFormat, T> read, T fallback, out bool mixed) where T : class
        {
            mixed = false;
            var model = Model;
            if (style != null)
            {
                return model.ResolveStyle(style.Name, s => read(s.Font), null) ?? read(style.Font) ?? fallback;
            }
            T result = null;
            bool first = true;
            string markStyle = null;
            int paragraphEnd = -1;
            var styleCache = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
            foreach (int i in ReadPositions())
            {
                if (i > paragraphEnd)
                {
                    paragraphEnd = model.ParagraphEnd(i);
                    markStyle = model.ParagraphMark(i)?.P?.Style ?? "Normal";
                }
                var ch = model.Chars[i];
                T value = read(ch.F);
                if (value == null && ch.F.CharStyle != null) { value = model.ResolveStyle<T>(ch.F.CharStyle, s => read(s.Font), null); }
                if (value == null)
                {
                    if (!styleCache.TryGetValue(markStyle, out value))
                    {
                        value = model.ResolveStyle(markStyle, s => read(s.Font), fallback);
                        styleCache[markStyle] = value;
                    }
                }
                if (first) { result = value; first = false; }
                else if (!Equals(result, value)) { mixed = true; return null; }
            }
            return result ?? fallback;
        }

        private T? ReadValue<T>(Func<CharFormat, T?> read, T fallback) where T : struct
        {
            var boxed = Read<object>(f => read(f), fallback, out bool mixed);
            return mixed ? (T?)null : (T)boxed;
        }

        /// <summary>Writes direct formatting on every character of the range (or the style's definition).</summary>
        private void Write(Action<CharFormat> change)
        {
            var model = Model;
            using (model.Change())
            {
                if (style != null)
                {
                    var updated = style.Font.Clone();
                    change(updated);
                    style.Font = updated;
                    return;
                }
                var map = new Dictionary<CharFormat, CharFormat>();
                for (int i = range.Start; i < range.End; i++)
                {
                    var ch = model.Chars[i];
                    if (!map.TryGetValue(ch.F, out var updated))
                    {
                        updated = ch.F.Clone();
                        change(updated);
                        map[ch.F] = updated;
                    }
                    ch.F = updated;
                }
            }
        }

        private string ReadName(Func<CharFormat, string> read, string fallback)
        {
            var value = Read(read, fallback, out bool mixed);
            return mixed ? string.Empty : value;
        }

        public string Name
        {
            get { return NameAscii; }
            set { Write(f => { f.NameAscii = value; f.NameOther = value; }); }
        }

        public string NameAscii
        {
            get { return ReadName(f => f.NameAscii, DefaultAscii); }
            set { Write(f => f.NameAscii = value); }
        }

        public string NameOther
        {
            get { return ReadName(f => f.NameOther, DefaultAscii); }
            set { Write(f => f.NameOther = value); }
        }

        public string NameFarEast
        {
            get { return ReadName(f => f.NameFarEast, DefaultFarEast); }
            set { Write(f => f.NameFarEast = value); }
        }

        public float Size
        {
            get { return ReadValue(f => f.Size, DefaultSize) ?? Undefined; }
            set { Write(f => f.Size = value); }
        }

        public int Bold
        {
            get { var value = ReadValue(f => f.Bold, false); return value.HasValue ? (value.Value ? -1 : 0) : Undefined; }
            // Any nonzero value turns bold on, so wdToggle (9999998) sets bold here instead of
            // flipping it as it does in Word.
            set { Write(f => f.Bold = value != 0); }
        }

        public int Italic
        {
            get { var value = ReadValue(f => f.Italic, false); return value.HasValue ? (value.Value ? -1 : 0) : Undefined; }
            // Any nonzero value turns italic on; Word's wdToggle would flip it instead.
            set { Write(f => f.Italic = value != 0); }
        }

        public WdColor Color
        {
            get { return (WdColor)(ReadValue(f => f.Color, (int)WdColor.wdColorAutomatic) ?? Undefined); }
            set { Write(f => f.Color = (int)value); }
        }

        public WdUnderline Underline
        {
            get { return (WdUnderline)(ReadValue(f => f.Underline, (int)WdUnderline.wdUnderlineNone) ?? Undefined); }
            set { Write(f => f.Underline = (int)value); }
        }

        /// <summary>Removes direct character formatting (and character styles), as Ctrl+Space does.</summary>
        public void Reset()
        {
            var model = Model;
            using (model.Change())
            {
                if (style != null) { style.Font = new CharFormat(); return; }
                for (int i = range.Start; i < range.End; i++) { model.Chars[i].F = CharFormat.Empty; }
            }
        }
    }
}
