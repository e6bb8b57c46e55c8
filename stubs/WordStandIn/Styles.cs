// Stand-in for Word: styles (Style, Document.Styles), Word's built-in styles and
// Application.OrganizerCopy, over the StyleModel list of the document model (see Model.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>Word's built-in styles, as English Word names them, and their names in the docx XML.</summary>
    internal static class BuiltinStyles
    {
        private static readonly Dictionary<string, string> XmlNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Heading 1", "heading 1" }, { "Heading 2", "heading 2" }, { "Heading 3", "heading 3" },
            { "Heading 4", "heading 4" }, { "Heading 5", "heading 5" }, { "Heading 6", "heading 6" },
            { "Heading 7", "heading 7" }, { "Heading 8", "heading 8" }, { "Heading 9", "heading 9" },
            { "TOC 1", "toc 1" }, { "TOC 2", "toc 2" }, { "TOC 3", "toc 3" }, { "TOC 4", "toc 4" }, { "TOC 5", "toc 5" },
            { "TOC 6", "toc 6" }, { "TOC 7", "toc 7" }, { "TOC 8", "toc 8" }, { "TOC 9", "toc 9" },
            { "Caption", "caption" }, { "Header", "header" }, { "Footer", "footer" }, { "Page Number", "page number" },
            { "Footnote Text", "footnote text" }, { "Footnote Reference", "footnote reference" },
            { "Comment Text", "annotation text" }, { "Comment Reference", "annotation reference" },
            { "Table of Figures", "table of figures" }, { "Normal Indent", "Normal Indent" }
        };

        /// <summary>Other built-in names Word knows, besides the ones created in every document.</summary>
        private static readonly string[] OtherBuiltinNames =
        {
            "Header", "Footer", "Page Number", "Footnote Text", "Footnote Reference", "Comment Text", "Comment Reference",
            "Table of Figures", "Normal Indent", "List Paragraph", "No List", "Hyperlink", "FollowedHyperlink", "Strong",
            "Emphasis", "Quote", "Intense Quote", "Body Text", "Body Text Indent", "Balloon Text", "Plain Text",
            "Normal (Web)", "Date", "Signature", "List", "List Bullet", "List Number", "Block Text", "Book Title",
            "Subtle Emphasis", "Intense Emphasis", "Subtle Reference", "Intense Reference", "No Spacing", "TOC Heading",
            "Table Normal", "Light Shading", "Light List", "Medium Shading 1", "Medium Grid 1"
        };

        private static readonly string[] CreatedNames = Create().Select(s => s.Name).ToArray();

        public static string NameOf(WdBuiltinStyle style)
        {
            int value = (int)style;
            if (value <= -2 && value >= -10) { return "Heading " + (-value - 1); }
            switch (style)
            {
                case WdBuiltinStyle.wdStyleNormal: return "Normal";
                case WdBuiltinStyle.wdStyleTitle: return "Title";
                case WdBuiltinStyle.wdStyleSubtitle: return "Subtitle";
                case WdBuiltinStyle.wdStyleTableLightGrid: return "Light Grid";
            }
            return null;
        }

        public static string XmlName(string name)
        {
            return XmlNames.TryGetValue(name, out var xml) ? xml : name;
        }

        /// <summary>The English Word name for a docx style name ("heading 1" → "Heading 1"); null if not built-in.</summary>
        public static string LocalName(string xmlName)
        {
            if (string.IsNullOrEmpty(xmlName)) { return null; }
            foreach (var pair in XmlNames)
            {
                if (string.Equals(pair.Value, xmlName, StringComparison.OrdinalIgnoreCase)) { return pair.Key; }
            }
            foreach (var name in CreatedNames)
            {
                if (string.Equals(name, xmlName, StringComparison.OrdinalIgnoreCase)) { return name; }
            }
            foreach (var name in OtherBuiltinNames)
            {
                if (string.Equals(name, xmlName, StringComparison.OrdinalIgnoreCase)) { return name; }
            }
            return null;
        }

        /// <summary>The styles every document has.</summary>
        public static List<StyleModel> Create()
        {
            var list = new List<StyleModel>();
            var normal = Paragraph("Normal", string.Empty, 0);
            normal.Font.NameAscii = "Times New Roman";
            normal.Font.NameOther = "Times New Roman";
            normal.Font.NameFarEast = "宋体";
            normal.Font.Size = 10.5f;
            normal.Para.Alignment = WdParagraphAlignment.wdAlignParagraphJustify;
            normal.QuickStyle = true;
            list.Add(normal);

            float[] sizes = { 22f, 16f, 16f, 14f, 14f, 12f, 12f, 10.5f, 10.5f };
            float[] before = { 17f, 13f, 13f, 14f, 14f, 12f, 12f, 12f, 12f };
            float[] after = { 16.5f, 13f, 13f, 14.5f, 14.5f, 3.2f, 3.2f, 3.2f, 3.2f };
            for (int level = 1; level <= 9; level++)
            {
                var heading = Paragraph("Heading " + level, "Normal", 9);
                heading.NextParagraphStyle = "Normal";
                heading.Font.Bold = true;
                heading.Font.Size = sizes[level - 1];
                heading.Para.KeepWithNext = true;
                heading.Para.KeepTogether = true;
                heading.Para.OutlineLevel = level;
                heading.Para.SpaceBefore = before[level - 1];
                heading.Para.SpaceAfter = after[level - 1];
                heading.QuickStyle = true;
                heading.Hidden = level > 1;
                heading.UnhideWhenUsed = level > 1;
                list.Add(heading);
            }

            var title = Paragraph("Title", "Normal", 10);
            title.NextParagraphStyle = "Normal";
            title.Font.Bold = true;
            title.Font.Size = 16f;
            title.Para.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
            title.Para.SpaceBefore = 12f;
            title.Para.SpaceAfter = 3f;
            title.QuickStyle = true;
            list.Add(title);

            var subtitle = Paragraph("Subtitle", "Normal", 11);
            subtitle.NextParagraphStyle = "Normal";
            subtitle.Font.Bold = true;
            subtitle.Font.Size = 16f;
            subtitle.Para.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
            subtitle.Para.SpaceBefore = 12f;
            subtitle.Para.SpaceAfter = 3f;
            subtitle.QuickStyle = true;
            list.Add(subtitle);

            var caption = Paragraph("Caption", "Normal", 35);
            caption.NextParagraphStyle = "Normal";
            caption.Font.Size = 10f;
            caption.Hidden = true;
            caption.UnhideWhenUsed = true;
            caption.QuickStyle = true;
            list.Add(caption);

            for (int level = 1; level <= 9; level++)
            {
                var toc = Paragraph("TOC " + level, "Normal", 39);
                toc.NextParagraphStyle = "Normal";
                if (level > 1) { toc.Para.LeftIndent = (level - 1) * 21f; }
                toc.Hidden = true;
                toc.UnhideWhenUsed = true;
                list.Add(toc);
            }

            list.Add(new StyleModel
            {
                Name = "Default Paragraph Font", Type = WdStyleType.wdStyleTypeCharacter, BuiltIn = true,
                Priority = 1, Hidden = true, UnhideWhenUsed = true
            });
            list.Add(new StyleModel
            {
                Name = "Normal Table", Type = WdStyleType.wdStyleTypeTable, BuiltIn = true,
                Priority = 99, Hidden = true, UnhideWhenUsed = true
            });
            list.Add(TableStyle("Table Grid", 59, WdLineWidth.wdLineWidth050pt));
            list.Add(TableStyle("Light Grid", 62, WdLineWidth.wdLineWidth100pt));
            return list;
        }

        private static StyleModel Paragraph(string name, string baseStyle, int priority)
        {
            return new StyleModel { Name = name, BaseStyle = baseStyle, BuiltIn = true, Priority = priority };
        }

        private static StyleModel TableStyle(string name, int priority, WdLineWidth width)
        {
            var style = new StyleModel
            {
                Name = name, Type = WdStyleType.wdStyleTypeTable, BaseStyle = "Normal Table", BuiltIn = true,
                Priority = priority, TableBorders = new BorderSet()
            };
            foreach (WdBorderType type in new[]
            {
                WdBorderType.wdBorderTop, WdBorderType.wdBorderLeft, WdBorderType.wdBorderBottom,
                WdBorderType.wdBorderRight, WdBorderType.wdBorderHorizontal, WdBorderType.wdBorderVertical
            })
            {
                var border = style.TableBorders.Get(type);
                border.LineStyle = WdLineStyle.wdLineStyleSingle;
                border.LineWidth = width;
                border.Color = WdColor.wdColorAutomatic;
            }
            return style;
        }

        /// <summary>Adds the built-in styles a document lacks (Word always has them).</summary>
        public static void AddMissing(List<StyleModel> styles)
        {
            foreach (var builtIn in Create())
            {
                if (!styles.Any(s => string.Equals(s.Name, builtIn.Name, StringComparison.OrdinalIgnoreCase))) { styles.Add(builtIn); }
            }
        }
    }

    internal sealed partial class DocModel
    {
        /// <summary>Style name → style id in the docx the document came from (kept so a save writes the same ids).</summary>
        internal readonly Dictionary<string, string> StyleIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Puts a copy of a style in, replacing the one of the same name (call inside Change()).</summary>
        internal void PutStyle(StyleModel style)
        {
            var copy = style.Clone();
            var existing = FindStyle(style.Name);
            if (existing != null)
            {
                copy.Name = existing.Name;
                copy.BuiltIn = existing.BuiltIn || copy.BuiltIn;
                State.Styles[State.Styles.IndexOf(existing)] = copy;
            }
            else
            {
                State.Styles.Add(copy);
            }
        }
    }

    public partial class Document
    {
        public Styles Styles { get { return new Styles(this); } }

        /// <summary>The style a Word style argument names: a name, a Style, or a WdBuiltinStyle; throws as Word does when unknown.</summary>
        internal StyleModel StyleFromArgument(object style)
        {
            string name = Styles.NameFromArgument(style);
            var model = Model.FindStyle(name);
            if (model == null)
            {
                string local = BuiltinStyles.LocalName(name);
                if (local != null) { model = Model.FindStyle(local); }
            }
            if (model == null) { throw new COMException("请求的集合成员不存在。"); }
            return model;
        }
    }

    public partial class Styles : IEnumerable
    {
        private readonly Document doc;

        internal Styles(Document document) { doc = document; }

        internal static string NameFromArgument(object style)
        {
            if (style is Style s) { return s.NameLocal; }
            // Only Normal, Title, Subtitle, Light Grid and Heading 1 to 9 have a name here. Any
            // other WdBuiltinStyle gives an empty name, which then throws as an unknown member,
            // where Word returns that built-in style.
            if (style is WdBuiltinStyle builtIn) { return BuiltinStyles.NameOf(builtIn) ?? string.Empty; }
            return style == null ? string.Empty : Convert.ToString(style);
        }

        /// <summary>
        /// This counts only the styles held in the model list. In Word the collection also includes
        /// built-in styles that a document has not yet used, so its count is much larger.
        /// </summary>
        public int Count { get { return doc.Model.State.Styles.Count; } }

        public Style this[object Index]
        {
            get
            {
                if (Index is int position && position > 0)
                {
                    var styles = doc.Model.State.Styles;
                    if (position > styles.Count) { throw new COMException("请求的集合成员不存在。"); }
                    return new Style(doc, styles[position - 1]);
                }
                return new Style(doc, doc.StyleFromArgument(Index));
            }
        }

        public Style Add(string Name, object Type = null)
        {
            if (string.IsNullOrWhiteSpace(Name)) { throw new COMException("样式名无效。"); }
            if (doc.Model.FindStyle(Name) != null) { throw new COMException("此样式名已存在。"); }
            var type = Type == null || Type is System.Reflection.Missing ? WdStyleType.wdStyleTypeParagraph : (WdStyleType)Convert.ToInt32(Type);
            var model = new StyleModel { Name = Name.Trim(), Type = type, Priority = 99 };
            if (type == WdStyleType.wdStyleTypeParagraph || type == WdStyleType.wdStyleTypeLinked)
            {
                model.BaseStyle = "Normal";
                model.NextParagraphStyle = model.Name;
            }
            else if (type == WdStyleType.wdStyleTypeTable)
            {
                model.BaseStyle = "Normal Table";
            }
            using (doc.Model.Change()) { doc.Model.State.Styles.Add(model); }
            return new Style(doc, model);
        }

        public IEnumerator GetEnumerator()
        {
            foreach (var model in doc.Model.State.Styles.ToList()) { yield return new Style(doc, model); }
        }
    }

    public partial class Style
    {
        private readonly Document doc;
        private readonly string name;

        internal Style(Document document, StyleModel model)
        {
            doc = document;
            name = model.Name;
        }

        /// <summary>The current model of this style (undo replaces the style objects, so it is looked up by name); a deleted style throws.</summary>
        internal StyleModel Model
        {
            get
            {
                var model = doc.Model.FindStyle(name);
                if (model == null) { throw new COMException("该样式已被删除。"); }
                return model;
            }
        }

        private void Edit(Action<StyleModel> change)
        {
            using (doc.Model.Change()) { change(Model); }
        }

        public string NameLocal { get { return Model.Name; } }
        public WdStyleType Type { get { return Model.Type; } }
        public bool BuiltIn { get { return Model.BuiltIn; } }

        public Font Font { get { return new Font(doc, Model); } }
        public ParagraphFormat ParagraphFormat { get { return new ParagraphFormat(doc, Model); } }

        public int Priority { get { return Model.Priority; } set { Edit(s => s.Priority = Math.Max(1, Math.Min(99, value))); } }
        public bool QuickStyle { get { return Model.QuickStyle; } set { Edit(s => s.QuickStyle = value); } }
        public bool Hidden { get { return Model.Hidden; } set { Edit(s => s.Hidden = value); } }
        /// <summary>True when the style shows in the style lists (the opposite of Hidden).</summary>
        public bool Visibility { get { return !Model.Hidden; } set { Edit(s => s.Hidden = !value); } }
        public bool Locked { get { return Model.Locked; } set { Edit(s => s.Locked = value); } }
        public bool UnhideWhenUsed { get { return Model.UnhideWhenUsed; } set { Edit(s => s.UnhideWhenUsed = value); } }

        /// <summary>
        /// Removes a style of the document's own, with its linked partner (as Word does); text in
        /// it falls back to Normal (paragraphs) or to no character style.
        /// </summary>
        public void Delete()
        {
            var model = Model;
            if (model.BuiltIn) { throw new COMException("无法删除内置样式。"); }
            using (doc.Model.Change())
            {
                Remove(model);
                var partner = doc.Model.FindStyle(model.LinkStyle);
                if (partner != null && !partner.BuiltIn) { Remove(partner); }
            }
        }

        private void Remove(StyleModel model)
        {
            var state = doc.Model.State;
            state.Styles.Remove(model);
            foreach (var ch in state.Chars)
            {
                if (ch.P != null && string.Equals(ch.P.Style, model.Name, StringComparison.OrdinalIgnoreCase))
                {
                    ch.P = ch.P.Clone();
                    ch.P.Style = "Normal";
                }
                if (ch.F.CharStyle != null && string.Equals(ch.F.CharStyle, model.Name, StringComparison.OrdinalIgnoreCase))
                {
                    ch.F = ch.F.Clone();
                    ch.F.CharStyle = null;
                }
            }
            foreach (var style in state.Styles)
            {
                if (string.Equals(style.BaseStyle, model.Name, StringComparison.OrdinalIgnoreCase)) { style.BaseStyle = model.BaseStyle; }
                if (string.Equals(style.NextParagraphStyle, model.Name, StringComparison.OrdinalIgnoreCase)) { style.NextParagraphStyle = null; }
                if (string.Equals(style.LinkStyle, model.Name, StringComparison.OrdinalIgnoreCase)) { style.LinkStyle = null; }
            }
            var tables = new HashSet<TableModel>();
            foreach (var ch in state.Chars)
            {
                var table = ch.Table;
                if (table != null && tables.Add(table) && string.Equals(table.Style, model.Name, StringComparison.OrdinalIgnoreCase)) { table.Style = null; }
            }
        }
    }

    public partial class Application
    {
        /// <summary>
        /// Copies one style from Source to Destination (file paths). An open document is read or
        /// changed in memory; a file that is not open is read from or written to disk.
        /// </summary>
        public void OrganizerCopy(string Source, string Destination, string Name, WdOrganizerObject Object)
        {
            // Only styles can be copied here. Word's OrganizerCopy also copies AutoText entries,
            // command bars and macro project items.
            if (Object != WdOrganizerObject.wdOrganizerObjectStyles) { throw new COMException("只支持复制样式。"); }
            var sourceDoc = FindOpenDocument(Source);
            StyleModel style;
            DocModel sourceModel;
            if (sourceDoc != null)
            {
                sourceModel = sourceDoc.Model;
            }
            else
            {
                if (string.IsNullOrWhiteSpace(Source) || !File.Exists(Source)) { throw new COMException("找不到文件: " + Source); }
                sourceModel = DocxReader.Load(File.ReadAllBytes(Source)).ToModel();
            }
            style = sourceModel.FindStyle(Name);
            if (style == null)
            {
                string local = BuiltinStyles.LocalName(Name);
                if (local != null) { style = sourceModel.FindStyle(local); }
            }
            if (style == null) { throw new COMException("请求的集合成员不存在。"); }

            var destinationDoc = FindOpenDocument(Destination);
            if (destinationDoc != null)
            {
                using (destinationDoc.Model.Change()) { destinationDoc.Model.PutStyle(style); }
                return;
            }
            if (string.IsNullOrWhiteSpace(Destination) || !File.Exists(Destination)) { throw new COMException("找不到文件: " + Destination); }
            DocxWriter.PutStyleInFile(Destination, style, sourceModel);
        }

        internal Document FindOpenDocument(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) { return null; }
            string full;
            try { full = System.IO.Path.GetFullPath(path); } catch (Exception) { full = path; }
            foreach (var document in DocumentList)
            {
                string name = document.FullName;
                if (string.Equals(name, path, StringComparison.OrdinalIgnoreCase) || string.Equals(name, full, StringComparison.OrdinalIgnoreCase))
                {
                    return document;
                }
            }
            return null;
        }
    }
}
