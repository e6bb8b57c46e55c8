// Stand-in for Word: writes the document model of Model.cs to a .docx/.dotx/.docm package
// (DocumentFormat.OpenXml for the package, LINQ to XML for the parts). A document that came from
// a file is written over a copy of that file's package, so the parts the model does not hold
// (headers, footers, theme, settings, fonts) stay as they were.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;

namespace Microsoft.Office.Interop.Word
{
    internal sealed class DocxWriter
    {
        private static readonly XNamespace W = Ns.W;
        private readonly DocModel model;
        private readonly MainDocumentPart main;
        private readonly OpenXmlPackage package;
        private int mediaNumber;
        private readonly IList<TocSpan> tocs;
        private readonly Func<string, string> idOf;
        private readonly Dictionary<string, string> generatedIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<byte[], string> imageIds = new Dictionary<byte[], string>();
        private readonly HashSet<ShapeModel> writtenShapes = new HashSet<ShapeModel>();
        private readonly HashSet<TocSpan> openFields = new HashSet<TocSpan>();
        private int drawingId;
        private int bulletNumId, numberNumId;
        private bool usesBullets, usesNumbers;

        private DocxWriter(DocModel model, OpenXmlPackage package, MainDocumentPart main, IList<TocSpan> tocs, Func<string, string> idOf)
        {
            this.model = model;
            this.package = package;
            this.main = main;
            this.tocs = tocs ?? new List<TocSpan>();
            this.idOf = idOf ?? StyleId;
        }

        // ---- packages ----

        /// <summary>The package bytes for the model, over <paramref name="basePackage"/> when the document came from a file.</summary>
        public static byte[] Build(DocModel model, byte[] basePackage, IList<TocSpan> tocs, WordprocessingDocumentType type)
        {
            var stream = new MemoryStream();
            WordprocessingDocument package = null;
            if (basePackage != null)
            {
                stream.Write(basePackage, 0, basePackage.Length);
                stream.Position = 0;
                try { package = WordprocessingDocument.Open(stream, true); }
                catch (Exception) { package = null; stream = new MemoryStream(); }
            }
            if (package == null)
            {
                package = WordprocessingDocument.Create(stream, type);
                package.AddMainDocumentPart();
            }
            using (package)
            {
                var main = package.MainDocumentPart;
                bool macros = type == WordprocessingDocumentType.MacroEnabledDocument || type == WordprocessingDocumentType.MacroEnabledTemplate;
                if (!macros && main.VbaProjectPart != null) { main.DeletePart(main.VbaProjectPart); }
                if (package.DocumentType != type) { package.ChangeDocumentType(type); main = package.MainDocumentPart; }

                foreach (var part in main.ImageParts.ToList()) { main.DeletePart(part); }
                foreach (var relationship in main.ExternalRelationships.Where(r => r.RelationshipType == Ns.ImageRelationship).ToList())
                {
                    main.DeleteExternalRelationship(relationship);
                }

                var writer = new DocxWriter(model, package, main, tocs, null);
                var numbering = LoadPart(main.NumberingDefinitionsPart);
                writer.ReserveNumbering(numbering);

                var document = LoadPart(main);
                XElement keptSection = null;
                XElement body;
                if (document != null && document.Name == W + "document")
                {
                    body = document.Element(W + "body");
                    if (body == null) { body = new XElement(W + "body"); document.Add(body); }
                    keptSection = body.Element(W + "sectPr");
                    body.RemoveNodes();
                }
                else
                {
                    body = new XElement(W + "body");
                    document = new XElement(W + "document", body);
                }
                DeclareNamespaces(document);
                writer.WriteBlocks(body, StoryBlocks.Parse(model), true);
                body.Add(writer.SectionProperties(keptSection));
                SavePart(main, document);

                var stylesPart = main.StyleDefinitionsPart ?? main.AddNewPart<StyleDefinitionsPart>();
                SavePart(stylesPart, writer.StylesXml(LoadPart(stylesPart)));
                if (main.StylesWithEffectsPart != null) { main.DeletePart(main.StylesWithEffectsPart); }

                if (writer.usesBullets || writer.usesNumbers)
                {
                    var numberingPart = main.NumberingDefinitionsPart ?? main.AddNewPart<NumberingDefinitionsPart>();
                    SavePart(numberingPart, writer.NumberingXml(numbering));
                }
                if (main.DocumentSettingsPart == null)
                {
                    SavePart(main.AddNewPart<DocumentSettingsPart>(), SettingsXml());
                }
            }
            return stream.ToArray();
        }

        /// <summary>Puts one style (from <paramref name="source"/>) into a docx on disk, replacing the one of the same name.</summary>
        public static void PutStyleInFile(string path, StyleModel style, DocModel source)
        {
            byte[] bytes = File.ReadAllBytes(path);
            var stream = new MemoryStream();
            stream.Write(bytes, 0, bytes.Length);
            stream.Position = 0;
            try
            {
                using (var package = WordprocessingDocument.Open(stream, true))
                {
                    var main = package.MainDocumentPart ?? throw new InvalidDataException("没有正文部件。");
                    var part = main.StyleDefinitionsPart ?? main.AddNewPart<StyleDefinitionsPart>();
                    var root = LoadPart(part) ?? new XElement(W + "styles", new XAttribute(XNamespace.Xmlns + "w", W));
                    var idsByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    var usedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    XElement existing = null;
                    foreach (var element in root.Elements(W + "style"))
                    {
                        string id = (string)element.Attribute(W + "styleId") ?? string.Empty;
                        string xmlName = (string)element.Element(W + "name")?.Attribute(W + "val") ?? id;
                        string name = BuiltinStyles.LocalName(xmlName) ?? xmlName;
                        usedIds.Add(id);
                        if (!idsByName.ContainsKey(name)) { idsByName[name] = id; }
                        if (existing == null && string.Equals(name, style.Name, StringComparison.OrdinalIgnoreCase)) { existing = element; }
                    }
                    Func<string, string> idOf = name =>
                    {
                        if (idsByName.TryGetValue(name, out var known)) { return known; }
                        string id = UniqueId(source.StyleIds.TryGetValue(name, out var sourceId) ? sourceId : DefaultId(name), usedIds);
                        idsByName[name] = id;
                        return id;
                    };
                    var writer = new DocxWriter(source, package, main, null, idOf);
                    bool isDefault = existing != null && (string)existing.Attribute(W + "default") == "1";
                    var replacement = writer.StyleElement(style, isDefault);
                    if (existing != null) { existing.ReplaceWith(replacement); } else { root.Add(replacement); }
                    SavePart(part, root);
                }
            }
            catch (Exception ex) when (!(ex is System.Runtime.InteropServices.COMException))
            {
                throw new System.Runtime.InteropServices.COMException("无法把样式写入文件: " + ex.Message);
            }
            File.WriteAllBytes(path, stream.ToArray());
        }

        private static XElement LoadPart(OpenXmlPart part)
        {
            if (part == null) { return null; }
            using (var stream = part.GetStream(FileMode.Open, FileAccess.Read))
            {
                if (stream.Length == 0) { return null; }
                return XDocument.Load(stream).Root;
            }
        }

        private static void SavePart(OpenXmlPart part, XElement root)
        {
            using (var stream = part.GetStream(FileMode.Create, FileAccess.Write))
            using (var xml = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            {
                new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root).Save(xml);
            }
        }

        private static void DeclareNamespaces(XElement root)
        {
            var wanted = new[] { ("w", Ns.W), ("r", Ns.R), ("wp", Ns.WP), ("a", Ns.A), ("pic", Ns.Pic), ("wps", Ns.Wps) };
            foreach (var (prefix, ns) in wanted)
            {
                bool declared = root.Attributes().Any(a => a.IsNamespaceDeclaration && a.Value == ns.NamespaceName);
                bool prefixTaken = root.Attribute(XNamespace.Xmlns + prefix) != null;
                if (!declared && !prefixTaken) { root.Add(new XAttribute(XNamespace.Xmlns + prefix, ns.NamespaceName)); }
            }
        }

        private static XElement SettingsXml()
        {
            return new XElement(W + "settings", new XAttribute(XNamespace.Xmlns + "w", W),
                new XElement(W + "zoom", new XAttribute(W + "percent", "100")),
                new XElement(W + "defaultTabStop", new XAttribute(W + "val", "420")),
                new XElement(W + "characterSpacingControl", new XAttribute(W + "val", "compressPunctuation")),
                new XElement(W + "compat",
                    new XElement(W + "compatSetting", new XAttribute(W + "name", "compatibilityMode"),
                        new XAttribute(W + "uri", "http://schemas.microsoft.com/office/word"), new XAttribute(W + "val", "15"))));
        }

        // ---- style ids ----

        private static readonly Dictionary<string, string> KnownIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Default Paragraph Font", "DefaultParagraphFont" }, { "Normal Table", "TableNormal" }, { "No List", "NoList" }
        };

        private static string DefaultId(string name)
        {
            if (KnownIds.TryGetValue(name, out var known)) { return known; }
            var id = new StringBuilder();
            foreach (char c in name) { if (!char.IsWhiteSpace(c) && c != '"' && c != '\'' && c != '<' && c != '>' && c != '&') { id.Append(c); } }
            return id.Length == 0 ? "Style" : id.ToString();
        }

        private static string UniqueId(string id, HashSet<string> used)
        {
            string candidate = id;
            for (int n = 1; !used.Add(candidate); n++) { candidate = id + n.ToString(CultureInfo.InvariantCulture); }
            return candidate;
        }

        private HashSet<string> usedIds;

        /// <summary>The id a style is written under: the id it had in its file, else one made from its name.</summary>
        private string StyleId(string name)
        {
            if (usedIds == null)
            {
                usedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var style in model.State.Styles)
                {
                    if (model.StyleIds.TryGetValue(style.Name, out var id)) { usedIds.Add(id); }
                }
            }
            var found = model.FindStyle(name);
            string key = found?.Name ?? name;
            if (model.StyleIds.TryGetValue(key, out var kept)) { return kept; }
            if (generatedIds.TryGetValue(key, out var generated)) { return generated; }
            generated = UniqueId(DefaultId(key), usedIds);
            generatedIds[key] = generated;
            return generated;
        }

        // ---- styles ----

        private XElement StylesXml(XElement existing)
        {
            var root = new XElement(W + "styles", new XAttribute(XNamespace.Xmlns + "w", W));
            // These document defaults are fixed values: Times New Roman with 宋体 for East Asian
            // text, at size 21 half-points (10.5 pt). Any docDefaults a loaded file carried are
            // replaced by them. Word instead saves the document's own defaults, so text that
            // relies on the defaults can change font or size after a save here.
            root.Add(new XElement(W + "docDefaults",
                new XElement(W + "rPrDefault", new XElement(W + "rPr",
                    new XElement(W + "rFonts", new XAttribute(W + "ascii", "Times New Roman"), new XAttribute(W + "eastAsia", "宋体"),
                        new XAttribute(W + "hAnsi", "Times New Roman"), new XAttribute(W + "cs", "Times New Roman")),
                    new XElement(W + "sz", new XAttribute(W + "val", "21")),
                    new XElement(W + "szCs", new XAttribute(W + "val", "21")),
                    new XElement(W + "lang", new XAttribute(W + "val", "en-US"), new XAttribute(W + "eastAsia", "zh-CN"), new XAttribute(W + "bidi", "ar-SA")))),
                new XElement(W + "pPrDefault")));
            var latent = existing?.Element(W + "latentStyles");
            if (latent != null) { root.Add(new XElement(latent)); }
            var defaults = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Normal", "Default Paragraph Font", "Normal Table", "No List" };
            foreach (var style in model.State.Styles)
            {
                root.Add(StyleElement(style, defaults.Contains(style.Name)));
            }
            return root;
        }

        private XElement StyleElement(StyleModel style, bool isDefault)
        {
            string type;
            switch (style.Type)
            {
                case WdStyleType.wdStyleTypeCharacter: type = "character"; break;
                case WdStyleType.wdStyleTypeTable: type = "table"; break;
                case WdStyleType.wdStyleTypeList: type = "numbering"; break;
                default: type = "paragraph"; break;
            }
            var element = new XElement(W + "style", new XAttribute(W + "type", type));
            if (isDefault) { element.Add(new XAttribute(W + "default", "1")); }
            if (!style.BuiltIn) { element.Add(new XAttribute(W + "customStyle", "1")); }
            element.Add(new XAttribute(W + "styleId", idOf(style.Name)));
            element.Add(Val("name", style.BuiltIn ? BuiltinStyles.XmlName(style.Name) : style.Name));
            if (!string.IsNullOrEmpty(style.BaseStyle) && model.FindStyle(style.BaseStyle) != null) { element.Add(Val("basedOn", idOf(style.BaseStyle))); }
            if (!string.IsNullOrEmpty(style.NextParagraphStyle) && model.FindStyle(style.NextParagraphStyle) != null && type == "paragraph")
            {
                element.Add(Val("next", idOf(style.NextParagraphStyle)));
            }
            if (!string.IsNullOrEmpty(style.LinkStyle) && model.FindStyle(style.LinkStyle) != null) { element.Add(Val("link", idOf(style.LinkStyle))); }
            if (style.Priority >= 0 && style.Priority < 99) { element.Add(Val("uiPriority", style.Priority.ToString(CultureInfo.InvariantCulture))); }
            if (style.Hidden) { element.Add(new XElement(W + "semiHidden")); }
            if (style.UnhideWhenUsed) { element.Add(new XElement(W + "unhideWhenUsed")); }
            if (style.QuickStyle) { element.Add(new XElement(W + "qFormat")); }
            if (style.Locked) { element.Add(new XElement(W + "locked")); }
            if (type == "paragraph" || type == "table")
            {
                var pPr = ParagraphProperties(style.Para, null, false);
                if (pPr != null) { element.Add(pPr); }
            }
            var rPr = RunProperties(style.Font);
            if (rPr != null && type != "numbering") { element.Add(rPr); }
            if (type == "table")
            {
                var tblPr = new XElement(W + "tblPr");
                if (style.Name.Equals("Normal Table", StringComparison.OrdinalIgnoreCase))
                {
                    tblPr.Add(Width("tblInd", 0f, "dxa"));
                    tblPr.Add(new XElement(W + "tblCellMar", Width("top", 0f, "dxa"), Width("left", 5.4f, "dxa"), Width("bottom", 0f, "dxa"), Width("right", 5.4f, "dxa")));
                }
                if (style.TableBorders != null && style.TableBorders.Items.Count > 0) { tblPr.Add(Borders("tblBorders", style.TableBorders)); }
                if (tblPr.HasElements) { element.Add(tblPr); }
            }
            return element;
        }

        // ---- numbering ----

        private void ReserveNumbering(XElement numbering)
        {
            int maxNum = 0;
            if (numbering != null)
            {
                foreach (var num in numbering.Elements(W + "num"))
                {
                    if (int.TryParse((string)num.Attribute(W + "numId"), out int id)) { maxNum = Math.Max(maxNum, id); }
                }
            }
            bulletNumId = maxNum + 1;
            numberNumId = maxNum + 2;
        }

        private XElement NumberingXml(XElement existing)
        {
            var root = existing ?? new XElement(W + "numbering", new XAttribute(XNamespace.Xmlns + "w", W));
            int maxAbstract = 0;
            foreach (var item in root.Elements(W + "abstractNum"))
            {
                if (int.TryParse((string)item.Attribute(W + "abstractNumId"), out int id)) { maxAbstract = Math.Max(maxAbstract, id); }
            }
            var abstracts = new List<XElement>();
            var nums = new List<XElement>();
            if (usesBullets)
            {
                abstracts.Add(AbstractNum(maxAbstract + 1, "bullet", level => "\u2022"));
                nums.Add(Num(bulletNumId, maxAbstract + 1));
            }
            if (usesNumbers)
            {
                abstracts.Add(AbstractNum(maxAbstract + 2, "decimal", level => "%" + (level + 1) + "."));
                nums.Add(Num(numberNumId, maxAbstract + 2));
            }
            var lastAbstract = root.Elements(W + "abstractNum").LastOrDefault() ?? root.Elements(W + "numPicBullet").LastOrDefault();
            if (lastAbstract != null) { lastAbstract.AddAfterSelf(abstracts); } else { root.AddFirst(abstracts); }
            var cleanup = root.Element(W + "numIdMacAtCleanup");
            if (cleanup != null) { cleanup.AddBeforeSelf(nums); } else { root.Add(nums); }
            return root;
        }

        /// <summary>A list definition with Word's nine levels (ListFormat levels are kept as w:ilvl).</summary>
        private static XElement AbstractNum(int id, string format, Func<int, string> text)
        {
            return new XElement(W + "abstractNum", new XAttribute(W + "abstractNumId", id),
                Val("multiLevelType", "hybridMultilevel"),
                Enumerable.Range(0, 9).Select(level => new XElement(W + "lvl", new XAttribute(W + "ilvl", level),
                    Val("start", "1"), Val("numFmt", format), Val("lvlText", text(level)), Val("lvlJc", "left"),
                    new XElement(W + "pPr", new XElement(W + "ind",
                        new XAttribute(W + "left", (420 * (level + 1)).ToString(CultureInfo.InvariantCulture)), new XAttribute(W + "hanging", "420"))))));
        }

        private static XElement Num(int id, int abstractId)
        {
            return new XElement(W + "num", new XAttribute(W + "numId", id), Val("abstractNumId", abstractId.ToString(CultureInfo.InvariantCulture)));
        }

        // ---- body ----

        private void WriteBlocks(XElement container, List<StoryBlock> blocks, bool body)
        {
            for (int index = 0; index < blocks.Count; index++)
            {
                var block = blocks[index];
                bool lastInBody = body && index == blocks.Count - 1;
                if (block is ParaBlock para) { container.Add(Paragraph(para, body, lastInBody)); }
                else
                {
                    container.Add(Table((TableBlock)block));
                    if (lastInBody)
                    {
                        var closing = new XElement(W + "p");
                        foreach (var open in openFields.ToList()) { closing.Add(FieldChar("end")); openFields.Remove(open); }
                        container.Add(closing);
                    }
                }
            }
        }

        private XElement Paragraph(ParaBlock block, bool inBody, bool lastInBody)
        {
            var chars = model.Chars;
            var p = new XElement(W + "p");
            int markIndex = block.HasMark ? block.End - 1 : block.End;
            var mark = block.HasMark ? chars[markIndex] : null;
            var pPr = ParagraphProperties(mark?.P, mark?.F, true);
            if (pPr != null) { p.Add(pPr); }

            foreach (var shape in model.State.Shapes)
            {
                bool inside = shape.Anchor >= block.Start && shape.Anchor < block.End;
                if ((inside || (lastInBody && !writtenShapes.Contains(shape))) && writtenShapes.Add(shape))
                {
                    var drawing = AnchorDrawing(shape);
                    if (drawing != null) { p.Add(new XElement(W + "r", drawing)); }
                }
            }
            var toc = inBody ? tocs.FirstOrDefault(t => t.Start == block.Start && t.End > t.Start && !openFields.Contains(t)) : null;
            if (toc != null)
            {
                openFields.Add(toc);
                p.Add(FieldChar("begin"));
                p.Add(new XElement(W + "r", new XElement(W + "instrText", new XAttribute(XNamespace.Xml + "space", "preserve"), " " + (toc.Instruction ?? "TOC") + " ")));
                p.Add(FieldChar("separate"));
            }

            int i = block.Start;
            while (i < markIndex)
            {
                var ch = chars[i];
                if (ch.C == '\u0001')
                {
                    var drawing = ch.Pic == null ? null : InlineDrawing(ch.Pic);
                    if (drawing != null)
                    {
                        var run = new XElement(W + "r");
                        var picturePr = RunProperties(ch.F);
                        if (picturePr != null) { run.Add(picturePr); }
                        run.Add(drawing);
                        p.Add(run);
                    }
                    i++;
                    continue;
                }
                int j = i;
                while (j < markIndex && chars[j].C != '\u0001' && SameFormat(chars[j].F, ch.F)) { j++; }
                var text = Run(ch.F, i, j);
                if (text != null) { p.Add(text); }
                i = j;
            }
            foreach (var open in openFields.Where(t => inBody && (t.End == block.End || lastInBody)).ToList())
            {
                p.Add(FieldChar("end"));
                openFields.Remove(open);
            }
            return p;
        }

        private static XElement FieldChar(string type)
        {
            return new XElement(W + "r", new XElement(W + "fldChar", new XAttribute(W + "fldCharType", type)));
        }

        private static bool SameFormat(CharFormat a, CharFormat b)
        {
            if (ReferenceEquals(a, b)) { return true; }
            return a.NameAscii == b.NameAscii && a.NameOther == b.NameOther && a.NameFarEast == b.NameFarEast && a.Size == b.Size
                && a.Bold == b.Bold && a.Italic == b.Italic && a.Color == b.Color && a.Underline == b.Underline && a.CharStyle == b.CharStyle;
        }

        private XElement Run(CharFormat format, int start, int end)
        {
            var run = new XElement(W + "r");
            var rPr = RunProperties(format);
            if (rPr != null) { run.Add(rPr); }
            var text = new StringBuilder();
            void Flush()
            {
                if (text.Length == 0) { return; }
                run.Add(new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), text.ToString()));
                text.Clear();
            }
            var chars = model.Chars;
            for (int i = start; i < end; i++)
            {
                char c = chars[i].C;
                switch (c)
                {
                    case '\t': Flush(); run.Add(new XElement(W + "tab")); continue;
                    case '\v':
                    case '\n': Flush(); run.Add(new XElement(W + "br")); continue;
                    case '\f': Flush(); run.Add(new XElement(W + "br", new XAttribute(W + "type", "page"))); continue;
                    case '\u000e': Flush(); run.Add(new XElement(W + "br", new XAttribute(W + "type", "column"))); continue;
                    case '\u001e': Flush(); run.Add(new XElement(W + "noBreakHyphen")); continue;
                    case '\u001f': Flush(); run.Add(new XElement(W + "softHyphen")); continue;
                }
                if (c < ' ' || c == '\uFFFE' || c == '\uFFFF') { continue; }
                if (char.IsHighSurrogate(c))
                {
                    if (i + 1 < end && char.IsLowSurrogate(chars[i + 1].C)) { text.Append(c).Append(chars[i + 1].C); i++; }
                    continue;
                }
                if (char.IsLowSurrogate(c)) { continue; }
                text.Append(c);
            }
            Flush();
            return run.Elements().Any(e => e.Name != W + "rPr") ? run : null;
        }

        // ---- formatting ----

        private XElement RunProperties(CharFormat f)
        {
            if (f == null || ReferenceEquals(f, CharFormat.Empty)) { return null; }
            var rPr = new XElement(W + "rPr");
            if (!string.IsNullOrEmpty(f.CharStyle) && model.FindStyle(f.CharStyle) != null) { rPr.Add(Val("rStyle", idOf(f.CharStyle))); }
            if (f.NameAscii != null || f.NameOther != null || f.NameFarEast != null)
            {
                var fonts = new XElement(W + "rFonts");
                if (!string.IsNullOrEmpty(f.NameAscii)) { fonts.Add(new XAttribute(W + "ascii", f.NameAscii)); }
                if (!string.IsNullOrEmpty(f.NameFarEast)) { fonts.Add(new XAttribute(W + "eastAsia", f.NameFarEast)); }
                string other = f.NameOther ?? f.NameAscii;
                if (!string.IsNullOrEmpty(other)) { fonts.Add(new XAttribute(W + "hAnsi", other)); }
                if (fonts.HasAttributes) { rPr.Add(fonts); }
            }
            if (f.Bold.HasValue) { rPr.Add(OnOff("b", f.Bold.Value)); }
            if (f.Italic.HasValue) { rPr.Add(OnOff("i", f.Italic.Value)); }
            if (f.Color.HasValue) { rPr.Add(Val("color", ColorHex(f.Color.Value))); }
            if (f.Size.HasValue && f.Size.Value > 0f)
            {
                string halfPoints = Math.Max(1, (int)Math.Round(f.Size.Value * 2f)).ToString(CultureInfo.InvariantCulture);
                rPr.Add(Val("sz", halfPoints));
                rPr.Add(Val("szCs", halfPoints));
            }
            if (f.Underline.HasValue)
            {
                int index = Array.IndexOf(DocxValues.UnderlineValues, f.Underline.Value);
                rPr.Add(Val("u", index < 0 ? "single" : DocxValues.Underlines[index]));
            }
            return rPr.HasElements ? rPr : null;
        }

        private XElement ParagraphProperties(ParaFormat p, CharFormat markFormat, bool paragraph)
        {
            var pPr = new XElement(W + "pPr");
            if (p != null)
            {
                if (paragraph && !string.IsNullOrEmpty(p.Style) && !p.Style.Equals("Normal", StringComparison.OrdinalIgnoreCase) && model.FindStyle(p.Style) != null)
                {
                    pPr.Add(Val("pStyle", idOf(p.Style)));
                }
                if (p.KeepWithNext.HasValue) { pPr.Add(OnOff("keepNext", p.KeepWithNext.Value)); }
                if (p.KeepTogether.HasValue) { pPr.Add(OnOff("keepLines", p.KeepTogether.Value)); }
                if (p.PageBreakBefore.HasValue) { pPr.Add(OnOff("pageBreakBefore", p.PageBreakBefore.Value)); }
                if (p.WidowControl.HasValue) { pPr.Add(OnOff("widowControl", p.WidowControl.Value)); }
                // Every bulleted paragraph shares one list (bulletNumId) and every other list type
                // shares one numbered list (numberNumId). Only the list level is kept from the
                // paragraph. Numbering therefore runs on across the whole document, and the
                // paragraph's own list template is not kept. Word keeps each list's own definition
                // and restart points.
                if (paragraph && p.ListType != 0)
                {
                    bool bullet = p.ListType == (int)WdListType.wdListBullet;
                    if (bullet) { usesBullets = true; } else { usesNumbers = true; }
                    pPr.Add(new XElement(W + "numPr", Val("ilvl", p.ListLevel.ToString(CultureInfo.InvariantCulture)), Val("numId", (bullet ? bulletNumId : numberNumId).ToString(CultureInfo.InvariantCulture))));
                }
                var spacing = new XElement(W + "spacing");
                if (p.SpaceBefore.HasValue) { spacing.Add(new XAttribute(W + "before", Twips(p.SpaceBefore.Value))); }
                if (p.SpaceAfter.HasValue) { spacing.Add(new XAttribute(W + "after", Twips(p.SpaceAfter.Value))); }
                if (p.LineSpacingRule.HasValue || p.LineSpacing.HasValue)
                {
                    var rule = p.LineSpacingRule ?? WdLineSpacing.wdLineSpaceMultiple;
                    float points = p.LineSpacing ?? 12f;
                    switch (rule)
                    {
                        case WdLineSpacing.wdLineSpaceSingle: spacing.Add(new XAttribute(W + "line", "240"), new XAttribute(W + "lineRule", "auto")); break;
                        case WdLineSpacing.wdLineSpace1pt5: spacing.Add(new XAttribute(W + "line", "360"), new XAttribute(W + "lineRule", "auto")); break;
                        case WdLineSpacing.wdLineSpaceDouble: spacing.Add(new XAttribute(W + "line", "480"), new XAttribute(W + "lineRule", "auto")); break;
                        case WdLineSpacing.wdLineSpaceExactly: spacing.Add(new XAttribute(W + "line", Twips(points)), new XAttribute(W + "lineRule", "exact")); break;
                        case WdLineSpacing.wdLineSpaceAtLeast: spacing.Add(new XAttribute(W + "line", Twips(points)), new XAttribute(W + "lineRule", "atLeast")); break;
                        default: spacing.Add(new XAttribute(W + "line", Twips(points)), new XAttribute(W + "lineRule", "auto")); break;
                    }
                }
                if (spacing.HasAttributes) { pPr.Add(spacing); }
                var ind = new XElement(W + "ind");
                if (p.CharUnitLeftIndent.HasValue && p.CharUnitLeftIndent.Value != 0f) { ind.Add(new XAttribute(W + "leftChars", Hundredths(p.CharUnitLeftIndent.Value))); }
                if (p.LeftIndent.HasValue) { ind.Add(new XAttribute(W + "left", Twips(p.LeftIndent.Value))); }
                if (p.CharUnitRightIndent.HasValue && p.CharUnitRightIndent.Value != 0f) { ind.Add(new XAttribute(W + "rightChars", Hundredths(p.CharUnitRightIndent.Value))); }
                if (p.RightIndent.HasValue) { ind.Add(new XAttribute(W + "right", Twips(p.RightIndent.Value))); }
                if (p.CharUnitFirstLineIndent.HasValue && p.CharUnitFirstLineIndent.Value != 0f)
                {
                    float chars = p.CharUnitFirstLineIndent.Value;
                    ind.Add(new XAttribute(W + (chars < 0f ? "hangingChars" : "firstLineChars"), Hundredths(Math.Abs(chars))));
                }
                if (p.FirstLineIndent.HasValue)
                {
                    float first = p.FirstLineIndent.Value;
                    ind.Add(new XAttribute(W + (first < 0f ? "hanging" : "firstLine"), Twips(Math.Abs(first))));
                }
                if (ind.HasAttributes) { pPr.Add(ind); }
                if (p.Alignment.HasValue) { pPr.Add(Val("jc", AlignmentXml(p.Alignment.Value))); }
                if (p.OutlineLevel.HasValue && p.OutlineLevel.Value >= 1)
                {
                    pPr.Add(Val("outlineLvl", (Math.Min(10, p.OutlineLevel.Value) - 1).ToString(CultureInfo.InvariantCulture)));
                }
            }
            var markPr = RunProperties(markFormat);
            if (markPr != null) { pPr.Add(markPr); }
            return pPr.HasElements ? pPr : null;
        }

        private static string AlignmentXml(WdParagraphAlignment alignment)
        {
            switch ((int)alignment)
            {
                case 1: return "center";
                case 2: return "right";
                case 3: return "both";
                case 4: return "distribute";
                default: return "left";
            }
        }

        // ---- tables ----

        private XElement Table(TableBlock block)
        {
            var table = block.Table;
            var tbl = new XElement(W + "tbl");
            var tblPr = new XElement(W + "tblPr");
            if (!string.IsNullOrEmpty(table.Style) && model.FindStyle(table.Style) != null && !table.Style.Equals("Normal Table", StringComparison.OrdinalIgnoreCase))
            {
                tblPr.Add(Val("tblStyle", idOf(table.Style)));
            }
            if (table.Floating != null) { tblPr.Add(new XElement(table.Floating)); }
            tblPr.Add(PreferredWidth("tblW", table.PreferredWidthType, table.PreferredWidth));
            if (table.RowAlignment != WdRowAlignment.wdAlignRowLeft)
            {
                tblPr.Add(Val("jc", table.RowAlignment == WdRowAlignment.wdAlignRowCenter ? "center" : "right"));
            }
            if (table.CellSpacing > 0f) { tblPr.Add(Width("tblCellSpacing", table.CellSpacing, "dxa")); }
            if (table.LeftIndent != 0f) { tblPr.Add(Width("tblInd", table.LeftIndent, "dxa")); }
            if (table.Borders.Items.Count > 0) { tblPr.Add(Borders("tblBorders", table.Borders)); }
            var shading = Shading(table.Shading);
            if (shading != null) { tblPr.Add(shading); }
            if (!table.AllowAutoFit) { tblPr.Add(new XElement(W + "tblLayout", new XAttribute(W + "type", "fixed"))); }
            tblPr.Add(new XElement(W + "tblCellMar",
                Width("top", table.TopPadding, "dxa"), Width("left", table.LeftPadding, "dxa"),
                Width("bottom", table.BottomPadding, "dxa"), Width("right", table.RightPadding, "dxa")));
            int mask = (table.LookHeadingRows ? 0x20 : 0) | (table.LookLastRow ? 0x40 : 0) | (table.LookFirstColumn ? 0x80 : 0)
                | (table.LookLastColumn ? 0x100 : 0) | (table.LookRowBands ? 0 : 0x200) | (table.LookColumnBands ? 0 : 0x400);
            XAttribute Look(string name, bool on) { return new XAttribute(W + name, on ? "1" : "0"); }
            tblPr.Add(new XElement(W + "tblLook", new XAttribute(W + "val", mask.ToString("X4", CultureInfo.InvariantCulture)),
                Look("firstRow", table.LookHeadingRows), Look("lastRow", table.LookLastRow), Look("firstColumn", table.LookFirstColumn),
                Look("lastColumn", table.LookLastColumn), Look("noHBand", !table.LookRowBands), Look("noVBand", !table.LookColumnBands)));
            tbl.Add(tblPr);

            var widest = block.Rows.OrderByDescending(r => r.Cells.Count).FirstOrDefault();
            var grid = new XElement(W + "tblGrid");
            if (widest != null)
            {
                foreach (var cell in widest.Cells) { grid.Add(new XElement(W + "gridCol", new XAttribute(W + "w", Twips(Math.Max(1f, cell.Cell.Width))))); }
            }
            tbl.Add(grid);

            foreach (var row in block.Rows)
            {
                var tr = new XElement(W + "tr");
                var trPr = new XElement(W + "trPr");
                var rowModel = row.Row;
                if (!rowModel.AllowBreakAcrossPages) { trPr.Add(new XElement(W + "cantSplit")); }
                if (rowModel.HeightRule != WdRowHeightRule.wdRowHeightAuto && rowModel.Height > 0f)
                {
                    trPr.Add(new XElement(W + "trHeight", new XAttribute(W + "val", Twips(rowModel.Height)),
                        new XAttribute(W + "hRule", rowModel.HeightRule == WdRowHeightRule.wdRowHeightExactly ? "exact" : "atLeast")));
                }
                if (rowModel.HeadingFormat) { trPr.Add(new XElement(W + "tblHeader")); }
                if (trPr.HasElements) { tr.Add(trPr); }
                foreach (var cell in row.Cells)
                {
                    var tc = new XElement(W + "tc");
                    var tcPr = new XElement(W + "tcPr");
                    var cellModel = cell.Cell;
                    if (cellModel.PreferredWidthType == WdPreferredWidthType.wdPreferredWidthPercent)
                    {
                        tcPr.Add(PreferredWidth("tcW", cellModel.PreferredWidthType, cellModel.PreferredWidth));
                    }
                    else
                    {
                        tcPr.Add(Width("tcW", Math.Max(1f, cellModel.Width), "dxa"));
                    }
                    if (cellModel.Borders.Items.Count > 0) { tcPr.Add(Borders("tcBorders", cellModel.Borders)); }
                    var cellShading = Shading(cellModel.Shading);
                    if (cellShading != null) { tcPr.Add(cellShading); }
                    if (cellModel.VerticalAlignment != WdCellVerticalAlignment.wdCellAlignVerticalTop)
                    {
                        tcPr.Add(Val("vAlign", cellModel.VerticalAlignment == WdCellVerticalAlignment.wdCellAlignVerticalCenter ? "center" : "bottom"));
                    }
                    tc.Add(tcPr);
                    WriteBlocks(tc, cell.Blocks, false);
                    if (!(tc.Elements().LastOrDefault()?.Name == W + "p")) { tc.Add(new XElement(W + "p")); }
                    tr.Add(tc);
                }
                if (row.Cells.Count == 0)
                {
                    tr.Add(new XElement(W + "tc", new XElement(W + "tcPr", Width("tcW", 100f, "dxa")), new XElement(W + "p")));
                }
                tbl.Add(tr);
            }
            if (!block.Rows.Any())
            {
                return new XElement(W + "p");
            }
            return tbl;
        }

        private static XElement PreferredWidth(string name, WdPreferredWidthType type, float value)
        {
            switch (type)
            {
                case WdPreferredWidthType.wdPreferredWidthPercent:
                    return new XElement(W + name, new XAttribute(W + "w", ((int)Math.Round(value * 50f)).ToString(CultureInfo.InvariantCulture)), new XAttribute(W + "type", "pct"));
                case WdPreferredWidthType.wdPreferredWidthPoints:
                    return Width(name, value, "dxa");
                default:
                    return new XElement(W + name, new XAttribute(W + "w", "0"), new XAttribute(W + "type", "auto"));
            }
        }

        private static XElement Width(string name, float points, string type)
        {
            return new XElement(W + name, new XAttribute(W + "w", Twips(points)), new XAttribute(W + "type", type));
        }

        private static XElement Borders(string name, BorderSet set)
        {
            var element = new XElement(W + name);
            var order = new[]
            {
                (WdBorderType.wdBorderTop, "top"), (WdBorderType.wdBorderLeft, "left"), (WdBorderType.wdBorderBottom, "bottom"),
                (WdBorderType.wdBorderRight, "right"), (WdBorderType.wdBorderHorizontal, "insideH"), (WdBorderType.wdBorderVertical, "insideV")
            };
            foreach (var (type, xml) in order)
            {
                if (!set.Items.TryGetValue(type, out var border)) { continue; }
                bool none = border.LineStyle == WdLineStyle.wdLineStyleNone;
                element.Add(new XElement(W + xml,
                    new XAttribute(W + "val", DocxValues.LineStyleToXml(border.LineStyle)),
                    new XAttribute(W + "sz", none ? "0" : ((int)border.LineWidth).ToString(CultureInfo.InvariantCulture)),
                    new XAttribute(W + "space", "0"),
                    new XAttribute(W + "color", ColorHex((int)border.Color))));
            }
            return element;
        }

        private static XElement Shading(ShadingModel shading)
        {
            if (shading.BackgroundPatternColor == WdColor.wdColorAutomatic && shading.ForegroundPatternColor == WdColor.wdColorAutomatic
                && shading.Texture == WdTextureIndex.wdTextureNone)
            {
                return null;
            }
            return new XElement(W + "shd",
                new XAttribute(W + "val", DocxValues.TextureToXml(shading.Texture)),
                new XAttribute(W + "color", ColorHex((int)shading.ForegroundPatternColor)),
                new XAttribute(W + "fill", ColorHex((int)shading.BackgroundPatternColor)));
        }

        // ---- pictures and shapes ----

        private string ImageRelationship(PictureModel picture, out bool linked)
        {
            linked = false;
            if (picture.Bytes != null && picture.Bytes.Length > 0)
            {
                if (imageIds.TryGetValue(picture.Bytes, out var known)) { return known; }
                string id = AddMediaPart(picture.Bytes, string.IsNullOrEmpty(picture.ContentType) ? "image/png" : picture.ContentType);
                imageIds[picture.Bytes] = id;
                return id;
            }
            if (!string.IsNullOrEmpty(picture.LinkPath))
            {
                linked = true;
                var uri = new Uri(picture.LinkPath, UriKind.RelativeOrAbsolute);
                return main.AddExternalRelationship(Ns.ImageRelationship, uri).Id;
            }
            return null;
        }

        /// <summary>Stores an image as word/media/imageN.ext, where Word keeps them, and relates it to the main part.</summary>
        private string AddMediaPart(byte[] bytes, string contentType)
        {
            var raw = DocumentFormat.OpenXml.Experimental.PackageExtensions.GetPackage(package);
            var mainPart = raw.GetPart(main.Uri);
            string extension = MediaExtension(contentType);
            string name;
            do { name = "media/image" + (++mediaNumber).ToString(CultureInfo.InvariantCulture) + extension; }
            while (raw.PartExists(new Uri("/word/" + name, UriKind.Relative)));
            var part = raw.CreatePart(new Uri("/word/" + name, UriKind.Relative), contentType, System.IO.Packaging.CompressionOption.Normal);
            using (var stream = part.GetStream(FileMode.Create, FileAccess.Write)) { stream.Write(bytes, 0, bytes.Length); }
            var relationship = mainPart.Relationships.Create(new Uri(name, UriKind.Relative), System.IO.Packaging.TargetMode.Internal, Ns.ImageRelationship, null);
            return relationship.Id;
        }

        private static string MediaExtension(string contentType)
        {
            string subtype = contentType.Substring(contentType.IndexOf('/') + 1).ToLowerInvariant();
            switch (subtype)
            {
                case "x-emf": return ".emf";
                case "x-wmf": return ".wmf";
                case "svg+xml": return ".svg";
                case "pjpeg":
                case "jpg": return ".jpeg";
                case "x-icon": return ".ico";
                default: return "." + new string(subtype.Where(char.IsLetterOrDigit).ToArray());
            }
        }

        private static string Emu(float points) { return ((long)Math.Round(Math.Max(0f, points) * 12700f)).ToString(CultureInfo.InvariantCulture); }

        private XElement InlineDrawing(PictureModel picture)
        {
            string id = ImageRelationship(picture, out bool linked);
            if (id == null) { return null; }
            int number = ++drawingId;
            return new XElement(W + "drawing",
                new XElement(Ns.WP + "inline",
                    new XAttribute("distT", "0"), new XAttribute("distB", "0"), new XAttribute("distL", "0"), new XAttribute("distR", "0"),
                    Extent(picture), EffectExtent(), DocPr(picture, number),
                    new XElement(Ns.WP + "cNvGraphicFramePr", new XElement(Ns.A + "graphicFrameLocks", new XAttribute("noChangeAspect", picture.LockAspectRatio ? "1" : "0"))),
                    PictureGraphic(picture, number, id, linked)));
        }

        private static XElement Extent(PictureModel picture)
        {
            return new XElement(Ns.WP + "extent", new XAttribute("cx", Emu(picture.Width)), new XAttribute("cy", Emu(picture.Height)));
        }

        private static XElement EffectExtent()
        {
            return new XElement(Ns.WP + "effectExtent", new XAttribute("l", "0"), new XAttribute("t", "0"), new XAttribute("r", "0"), new XAttribute("b", "0"));
        }

        private static XElement DocPr(PictureModel picture, int number)
        {
            var docPr = new XElement(Ns.WP + "docPr", new XAttribute("id", number), new XAttribute("name", string.IsNullOrEmpty(picture.Name) ? "Picture " + number : picture.Name));
            if (!string.IsNullOrEmpty(picture.AlternativeText)) { docPr.Add(new XAttribute("descr", picture.AlternativeText)); }
            return docPr;
        }

        private static XElement PictureGraphic(PictureModel picture, int number, string relationshipId, bool linked)
        {
            var blip = new XElement(Ns.A + "blip", new XAttribute(Ns.R + (linked ? "link" : "embed"), relationshipId));
            if (picture.ColorType == 2) { blip.Add(new XElement(Ns.A + "grayscl")); }
            else if (picture.ColorType == 3) { blip.Add(new XElement(Ns.A + "biLevel", new XAttribute("thresh", "50000"))); }
            var xfrm = new XElement(Ns.A + "xfrm");
            if (Math.Abs(picture.Rotation) > 0.001f) { xfrm.Add(new XAttribute("rot", ((long)Math.Round(picture.Rotation * 60000f)).ToString(CultureInfo.InvariantCulture))); }
            xfrm.Add(new XElement(Ns.A + "off", new XAttribute("x", "0"), new XAttribute("y", "0")),
                new XElement(Ns.A + "ext", new XAttribute("cx", Emu(picture.Width)), new XAttribute("cy", Emu(picture.Height))));
            var spPr = new XElement(Ns.Pic + "spPr", xfrm,
                new XElement(Ns.A + "prstGeom", new XAttribute("prst", "rect"), new XElement(Ns.A + "avLst")));
            var line = Line(picture);
            if (line != null) { spPr.Add(line); }
            return new XElement(Ns.A + "graphic",
                new XElement(Ns.A + "graphicData", new XAttribute("uri", Ns.PictureUri),
                    new XElement(Ns.Pic + "pic",
                        new XElement(Ns.Pic + "nvPicPr",
                            new XElement(Ns.Pic + "cNvPr", new XAttribute("id", number), new XAttribute("name", string.IsNullOrEmpty(picture.Name) ? "Picture " + number : picture.Name)),
                            new XElement(Ns.Pic + "cNvPicPr")),
                        new XElement(Ns.Pic + "blipFill", blip, new XElement(Ns.A + "stretch", new XElement(Ns.A + "fillRect"))),
                        spPr)));
        }

        /// <summary>The outline of a picture: its line, else its first set border.</summary>
        private static XElement Line(PictureModel picture)
        {
            float weight;
            int color;
            if (picture.LineVisible)
            {
                weight = picture.LineWeight;
                color = picture.LineColor;
            }
            else
            {
                var border = picture.Borders.Items.Values.FirstOrDefault(b => b.LineStyle != WdLineStyle.wdLineStyleNone);
                if (border == null) { return null; }
                weight = (int)border.LineWidth / 8f;
                color = border.Color == WdColor.wdColorAutomatic ? 0 : (int)border.Color;
            }
            string hex = ColorHex(color);
            return new XElement(Ns.A + "ln", new XAttribute("w", Emu(weight)),
                new XElement(Ns.A + "solidFill", new XElement(Ns.A + "srgbClr", new XAttribute("val", hex == "auto" ? "000000" : hex))));
        }

        private XElement AnchorDrawing(ShapeModel shape)
        {
            var picture = shape.Pic;
            bool textBox = shape.Text != null;
            string relationshipId = null;
            bool linked = false;
            if (!textBox)
            {
                relationshipId = ImageRelationship(picture, out linked);
                if (relationshipId == null) { return null; }
            }
            int number = ++drawingId;
            int wrap = (int)shape.WrapType;
            var anchor = new XElement(Ns.WP + "anchor",
                new XAttribute("distT", "0"), new XAttribute("distB", "0"), new XAttribute("distL", "114300"), new XAttribute("distR", "114300"),
                new XAttribute("simplePos", "0"), new XAttribute("relativeHeight", (251658240 + number).ToString(CultureInfo.InvariantCulture)),
                new XAttribute("behindDoc", wrap == 5 ? "1" : "0"), new XAttribute("locked", "0"), new XAttribute("layoutInCell", "1"),
                new XAttribute("allowOverlap", "1"),
                new XElement(Ns.WP + "simplePos", new XAttribute("x", "0"), new XAttribute("y", "0")),
                Position("positionH", DocxValues.HorizontalRelatives, (int)shape.RelativeHorizontalPosition, shape.Left, true),
                Position("positionV", DocxValues.VerticalRelatives, (int)shape.RelativeVerticalPosition, shape.Top, false),
                Extent(picture), EffectExtent());
            switch (wrap)
            {
                case 3:
                case 5: anchor.Add(new XElement(Ns.WP + "wrapNone")); break;
                case 4: anchor.Add(new XElement(Ns.WP + "wrapTopAndBottom")); break;
                case 1:
                case 2:
                    anchor.Add(new XElement(Ns.WP + (wrap == 1 ? "wrapTight" : "wrapThrough"), new XAttribute("wrapText", "bothSides"),
                        new XElement(Ns.WP + "wrapPolygon", new XAttribute("edited", "0"),
                            Point("start", 0, 0), Point("lineTo", 0, 21600), Point("lineTo", 21600, 21600), Point("lineTo", 21600, 0), Point("lineTo", 0, 0))));
                    break;
                default: anchor.Add(new XElement(Ns.WP + "wrapSquare", new XAttribute("wrapText", "bothSides"))); break;
            }
            anchor.Add(DocPr(picture, number));
            if (textBox)
            {
                anchor.Add(new XElement(Ns.WP + "cNvGraphicFramePr"));
                anchor.Add(TextBoxGraphic(shape, picture));
            }
            else
            {
                anchor.Add(new XElement(Ns.WP + "cNvGraphicFramePr", new XElement(Ns.A + "graphicFrameLocks", new XAttribute("noChangeAspect", picture.LockAspectRatio ? "1" : "0"))));
                anchor.Add(PictureGraphic(picture, number, relationshipId, linked));
            }
            return new XElement(W + "drawing", anchor);
        }

        private static XElement Point(string name, int x, int y)
        {
            return new XElement(Ns.WP + name, new XAttribute("x", x), new XAttribute("y", y));
        }

        private static XElement Position(string name, string[] relatives, int relative, float value, bool horizontal)
        {
            string from = relative >= 0 && relative < relatives.Length ? relatives[relative] : (horizontal ? "column" : "paragraph");
            var element = new XElement(Ns.WP + name, new XAttribute("relativeFrom", from));
            string align = DocxValues.AlignFromShapePosition(value);
            bool alignFits = align != null && (horizontal ? align != "top" && align != "bottom" : align != "left" && align != "right");
            if (alignFits) { element.Add(new XElement(Ns.WP + "align", align)); }
            else { element.Add(new XElement(Ns.WP + "posOffset", align != null ? "0" : ((long)Math.Round(value * 12700f)).ToString(CultureInfo.InvariantCulture))); }
            return element;
        }

        /// <summary>
        /// A text box is written from its plain text only. Each '\r' starts a new paragraph, and
        /// control characters other than tab are dropped. No character or paragraph formatting is
        /// written. Word keeps the text box's formatted content when it saves.
        /// </summary>
        private static XElement TextBoxGraphic(ShapeModel shape, PictureModel picture)
        {
            var content = new XElement(W + "txbxContent");
            foreach (var line in (shape.Text ?? string.Empty).Split('\r'))
            {
                var p = new XElement(W + "p");
                string clean = new string(line.Where(c => c >= ' ' || c == '\t').ToArray());
                if (clean.Length > 0) { p.Add(new XElement(W + "r", new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), clean))); }
                content.Add(p);
            }
            var spPr = new XElement(Ns.Wps + "spPr",
                new XElement(Ns.A + "xfrm",
                    new XElement(Ns.A + "off", new XAttribute("x", "0"), new XAttribute("y", "0")),
                    new XElement(Ns.A + "ext", new XAttribute("cx", Emu(picture.Width)), new XAttribute("cy", Emu(picture.Height)))),
                new XElement(Ns.A + "prstGeom", new XAttribute("prst", "rect"), new XElement(Ns.A + "avLst")),
                new XElement(Ns.A + "solidFill", new XElement(Ns.A + "srgbClr", new XAttribute("val", "FFFFFF"))));
            var line2 = Line(picture);
            spPr.Add(line2 ?? new XElement(Ns.A + "ln", new XElement(Ns.A + "noFill")));
            return new XElement(Ns.A + "graphic",
                new XElement(Ns.A + "graphicData", new XAttribute("uri", Ns.ShapeUri),
                    new XElement(Ns.Wps + "wsp",
                        new XElement(Ns.Wps + "cNvSpPr", new XAttribute("txBox", "1")),
                        spPr,
                        new XElement(Ns.Wps + "txbx", content),
                        new XElement(Ns.Wps + "bodyPr"))));
        }

        // ---- section ----

        private static readonly string[] SectionOrder =
        {
            "headerReference", "footerReference", "footnotePr", "endnotePr", "type", "pgSz", "pgMar", "paperSrc", "pgBorders",
            "lnNumType", "pgNumType", "cols", "formProt", "vAlign", "noEndnote", "titlePg", "textDirection", "bidi", "rtlGutter",
            "docGrid", "printerSettings", "sectPrChange"
        };

        private XElement SectionProperties(XElement kept)
        {
            var setup = model.State.PageSetup;
            var section = kept != null ? new XElement(kept) : new XElement(W + "sectPr");
            var oldMargins = section.Element(W + "pgMar");
            section.Elements(W + "pgSz").Remove();
            section.Elements(W + "pgMar").Remove();
            section.Elements(W + "cols").Remove();
            var size = new XElement(W + "pgSz", new XAttribute(W + "w", Twips(setup.PageWidth)), new XAttribute(W + "h", Twips(setup.PageHeight)));
            if (setup.Orientation == WdOrientation.wdOrientLandscape) { size.Add(new XAttribute(W + "orient", "landscape")); }
            var margins = new XElement(W + "pgMar",
                new XAttribute(W + "top", Twips(setup.TopMargin)), new XAttribute(W + "right", Twips(setup.RightMargin)),
                new XAttribute(W + "bottom", Twips(setup.BottomMargin)), new XAttribute(W + "left", Twips(setup.LeftMargin)),
                new XAttribute(W + "header", (string)oldMargins?.Attribute(W + "header") ?? "851"),
                new XAttribute(W + "footer", (string)oldMargins?.Attribute(W + "footer") ?? "992"),
                new XAttribute(W + "gutter", Twips(model.Gutter)));
            var columns = new XElement(W + "cols", new XAttribute(W + "space", Twips(model.ColumnSpacing)));
            if (setup.TextColumns > 1) { columns.Add(new XAttribute(W + "num", setup.TextColumns)); }
            var children = section.Elements().ToList();
            children.Add(size);
            children.Add(margins);
            children.Add(columns);
            section.RemoveNodes();
            section.Add(children.OrderBy(e =>
            {
                int index = e.Name.Namespace == W ? Array.IndexOf(SectionOrder, e.Name.LocalName) : -1;
                return index < 0 ? SectionOrder.Length : index;
            }));
            return section;
        }

        // ---- small helpers ----

        private static XElement Val(string name, string value) { return new XElement(W + name, new XAttribute(W + "val", value)); }

        private static XElement OnOff(string name, bool value)
        {
            return value ? new XElement(W + name) : new XElement(W + name, new XAttribute(W + "val", "0"));
        }

        private static string Twips(float points) { return ((int)Math.Round(points * 20f)).ToString(CultureInfo.InvariantCulture); }

        private static string Hundredths(float value) { return ((int)Math.Round(value * 100f)).ToString(CultureInfo.InvariantCulture); }

        internal static string ColorHex(int color)
        {
            if (color < 0 || color > 0xFFFFFF) { return "auto"; }
            int r = color & 0xFF, g = (color >> 8) & 0xFF, b = (color >> 16) & 0xFF;
            return r.ToString("X2") + g.ToString("X2") + b.ToString("X2");
        }
    }
}
