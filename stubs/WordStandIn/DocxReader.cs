// Stand-in for Word: reads a .docx/.dotx/.docm package (DocumentFormat.OpenXml for the package,
// LINQ to XML for the parts) into the document model of Model.cs: paragraphs and runs with their
// formatting, page breaks, tables, inline and floating pictures, simple text boxes, styles and the
// page setup. A file that is not such a package fails as an unreadable file does in Word.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;

namespace Microsoft.Office.Interop.Word
{
    internal static class Ns
    {
        public static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        public static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        public static readonly XNamespace WP = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
        public static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
        public static readonly XNamespace Pic = "http://schemas.openxmlformats.org/drawingml/2006/picture";
        public static readonly XNamespace Wps = "http://schemas.microsoft.com/office/word/2010/wordprocessingShape";
        public static readonly XNamespace MC = "http://schemas.openxmlformats.org/markup-compatibility/2006";
        public static readonly XNamespace V = "urn:schemas-microsoft-com:vml";
        public const string ImageRelationship = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/image";
        public const string PictureUri = "http://schemas.openxmlformats.org/drawingml/2006/picture";
        public const string ShapeUri = "http://schemas.microsoft.com/office/word/2010/wordprocessingShape";
    }

    /// <summary>A table of contents found in a file: the story span of its field result and its field code.</summary>
    internal sealed class TocSpan
    {
        public int Start, End;
        public string Instruction;
    }

    /// <summary>What a docx gives the model besides the state.</summary>
    internal sealed class LoadedDocx
    {
        public DocState State = new DocState();
        public readonly Dictionary<string, string> StyleIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public float Gutter;
        public float ColumnSpacing = 36f;
        public WdProtectionType Protection = WdProtectionType.wdNoProtection;
        public readonly List<TocSpan> Tocs = new List<TocSpan>();

        public void ApplyTo(DocModel model)
        {
            model.State = State;
            model.StyleIds.Clear();
            foreach (var pair in StyleIds) { model.StyleIds[pair.Key] = pair.Value; }
            model.Gutter = Gutter;
            model.ColumnSpacing = ColumnSpacing;
        }

        public DocModel ToModel()
        {
            var model = new DocModel();
            ApplyTo(model);
            return model;
        }
    }

    internal sealed partial class DocModel
    {
        /// <summary>Page setup values the PageSetupModel does not hold (one section).</summary>
        internal float Gutter;
        internal float ColumnSpacing = 21.25f;
    }

    internal sealed class DocxReader
    {
        private static readonly XNamespace W = Ns.W;
        private readonly MainDocumentPart main;
        private readonly LoadedDocx result = new LoadedDocx();
        private readonly Dictionary<string, string> styleNameById = new Dictionary<string, string>(StringComparer.Ordinal);
        private string defaultParagraphStyle = "Normal";
        private string minorLatin, majorLatin, minorEastAsia, majorEastAsia;
        private readonly Dictionary<string, string> numberFormats = new Dictionary<string, string>();
        private readonly List<FieldState> fields = new List<FieldState>();
        private readonly Dictionary<OpenXmlPart, byte[]> imageBytes = new Dictionary<OpenXmlPart, byte[]>();
        private int paragraphStart;
        private bool pageSetupRead;

        private sealed class FieldState
        {
            public readonly StringBuilder Instruction = new StringBuilder();
            public bool InInstruction = true;
            public int Start;
        }

        private List<Ch> Chars { get { return result.State.Chars; } }

        private DocxReader(MainDocumentPart mainPart) { main = mainPart; }

        /// <summary>Reads a package; anything that is not a readable Word package throws a COMException.</summary>
        public static LoadedDocx Load(byte[] bytes)
        {
            try
            {
                using (var stream = new MemoryStream(bytes, false))
                using (var package = WordprocessingDocument.Open(stream, false))
                {
                    var main = package.MainDocumentPart;
                    if (main == null) { throw new InvalidDataException("没有正文部件。"); }
                    var reader = new DocxReader(main);
                    reader.Read();
                    return reader.result;
                }
            }
            catch (COMException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new COMException("Word 在试图打开文件时遇到错误。文件已损坏或不是 Word 文档。(" + ex.Message + ")");
            }
        }

        private static XElement LoadPart(OpenXmlPart part)
        {
            if (part == null) { return null; }
            using (var stream = part.GetStream(FileMode.Open, FileAccess.Read)) { return XDocument.Load(stream).Root; }
        }

        /// <summary>
        /// Headers, footers, footnotes, endnotes and comments are not read, so those stories do not
        /// exist here; Word exposes each as its own story.
        /// </summary>
        private void Read()
        {
            ReadTheme();
            ReadNumbering();
            ReadStyles();
            ReadSettings();
            var document = LoadPart(main);
            var body = document?.Element(W + "body");
            if (body == null) { throw new InvalidDataException("没有正文。"); }
            var sectPr = body.Element(W + "sectPr");
            if (sectPr != null) { ReadSection(sectPr); pageSetupRead = true; }
            ReadBlocks(body, null, 0);
            if (Chars.Count == 0 || Chars[Chars.Count - 1].C != '\r' || Chars[Chars.Count - 1].RowEnd != null)
            {
                Chars.Add(new Ch('\r', CharFormat.Empty) { P = new ParaFormat { Style = defaultParagraphStyle } });
            }
            foreach (var toc in result.Tocs)
            {
                toc.End = Math.Min(toc.End, Chars.Count);
                if (toc.End > 0 && toc.End < Chars.Count && Chars[toc.End - 1].C != '\r')
                {
                    int r = toc.End;
                    while (r < Chars.Count && Chars[r].C != '\r') { r++; }
                    toc.End = Math.Min(Chars.Count, r + 1);
                }
            }
        }

        // ---- package-level parts ----

        private void ReadTheme()
        {
            var theme = LoadPart(main.ThemePart);
            var scheme = theme?.Descendants(Ns.A + "fontScheme").FirstOrDefault();
            if (scheme == null) { return; }
            var major = scheme.Element(Ns.A + "majorFont");
            var minor = scheme.Element(Ns.A + "minorFont");
            majorLatin = ThemeTypeface(major, "latin");
            minorLatin = ThemeTypeface(minor, "latin");
            majorEastAsia = ThemeTypeface(major, "ea");
            minorEastAsia = ThemeTypeface(minor, "ea");
        }

        private static string ThemeTypeface(XElement font, string element)
        {
            if (font == null) { return null; }
            string face = (string)font.Element(Ns.A + element)?.Attribute("typeface");
            if (string.IsNullOrEmpty(face) && element == "ea")
            {
                face = (string)font.Elements(Ns.A + "font").FirstOrDefault(f => (string)f.Attribute("script") == "Hans")?.Attribute("typeface");
            }
            return string.IsNullOrEmpty(face) ? null : face;
        }

        private void ReadNumbering()
        {
            var numbering = LoadPart(main.NumberingDefinitionsPart);
            if (numbering == null) { return; }
            var abstracts = new Dictionary<string, XElement>();
            foreach (var abstractNum in numbering.Elements(W + "abstractNum"))
            {
                abstracts[(string)abstractNum.Attribute(W + "abstractNumId") ?? string.Empty] = abstractNum;
            }
            foreach (var num in numbering.Elements(W + "num"))
            {
                string numId = (string)num.Attribute(W + "numId");
                string abstractId = Val(num.Element(W + "abstractNumId"));
                if (numId == null || abstractId == null || !abstracts.TryGetValue(abstractId, out var abstractNum)) { continue; }
                foreach (var level in abstractNum.Elements(W + "lvl"))
                {
                    numberFormats[numId + ":" + ((string)level.Attribute(W + "ilvl") ?? "0")] = Val(level.Element(W + "numFmt")) ?? "decimal";
                }
            }
        }

        private void ReadSettings()
        {
            var settings = LoadPart(main.DocumentSettingsPart);
            var protection = settings?.Element(W + "documentProtection");
            if (protection == null || !OnOff((string)protection.Attribute(W + "enforcement"), false)) { return; }
            switch ((string)protection.Attribute(W + "edit"))
            {
                case "readOnly": result.Protection = WdProtectionType.wdAllowOnlyReading; break;
                case "comments": result.Protection = (WdProtectionType)1; break;
                case "trackedChanges": result.Protection = (WdProtectionType)0; break;
                case "forms": result.Protection = (WdProtectionType)2; break;
            }
        }

        private void ReadStyles()
        {
            var styles = LoadPart((OpenXmlPart)main.StyleDefinitionsPart ?? main.StylesWithEffectsPart);
            var list = result.State.Styles;
            if (styles == null)
            {
                list.AddRange(BuiltinStyles.Create());
                return;
            }
            var elements = styles.Elements(W + "style").ToList();
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var kept = new List<KeyValuePair<XElement, string>>();
            foreach (var element in elements)
            {
                string id = (string)element.Attribute(W + "styleId") ?? string.Empty;
                string xmlName = Val(element.Element(W + "name")) ?? id;
                string name = BuiltinStyles.LocalName(xmlName) ?? xmlName;
                if (!styleNameById.ContainsKey(id)) { styleNameById[id] = name; }
                if (!usedNames.Add(name)) { continue; }
                kept.Add(new KeyValuePair<XElement, string>(element, name));
                result.StyleIds[name] = id;
                if ((string)element.Attribute(W + "type") == "paragraph" && OnOff((string)element.Attribute(W + "default"), false))
                {
                    defaultParagraphStyle = name;
                }
            }
            foreach (var pair in kept) { list.Add(ReadStyle(pair.Key, pair.Value)); }

            // The document defaults come under the root paragraph styles, where the model's style chains end.
            var defaults = styles.Element(W + "docDefaults");
            var defaultFont = ReadRunProperties(defaults?.Element(W + "rPrDefault")?.Element(W + "rPr"));
            var defaultPara = new ParaFormat();
            ReadParagraphProperties(defaults?.Element(W + "pPrDefault")?.Element(W + "pPr"), defaultPara);
            foreach (var style in list)
            {
                if (style.Type != WdStyleType.wdStyleTypeParagraph || !string.IsNullOrEmpty(style.BaseStyle)) { continue; }
                var font = style.Font;
                font.NameAscii = font.NameAscii ?? defaultFont.NameAscii;
                font.NameOther = font.NameOther ?? defaultFont.NameOther;
                font.NameFarEast = font.NameFarEast ?? defaultFont.NameFarEast;
                font.Size = font.Size ?? defaultFont.Size;
                font.Bold = font.Bold ?? defaultFont.Bold;
                font.Italic = font.Italic ?? defaultFont.Italic;
                font.Color = font.Color ?? defaultFont.Color;
                var para = style.Para;
                para.Alignment = para.Alignment ?? defaultPara.Alignment;
                para.SpaceBefore = para.SpaceBefore ?? defaultPara.SpaceBefore;
                para.SpaceAfter = para.SpaceAfter ?? defaultPara.SpaceAfter;
                if (para.LineSpacingRule == null) { para.LineSpacingRule = defaultPara.LineSpacingRule; para.LineSpacing = para.LineSpacing ?? defaultPara.LineSpacing; }
                para.WidowControl = para.WidowControl ?? defaultPara.WidowControl;
            }
            BuiltinStyles.AddMissing(list);
        }

        private StyleModel ReadStyle(XElement element, string name)
        {
            var style = new StyleModel { Name = name, BuiltIn = BuiltinStyles.LocalName(name) != null };
            switch ((string)element.Attribute(W + "type"))
            {
                case "character": style.Type = WdStyleType.wdStyleTypeCharacter; break;
                case "table": style.Type = WdStyleType.wdStyleTypeTable; break;
                case "numbering": style.Type = WdStyleType.wdStyleTypeList; break;
                default: style.Type = WdStyleType.wdStyleTypeParagraph; break;
            }
            style.BaseStyle = StyleName(Val(element.Element(W + "basedOn"))) ?? string.Empty;
            style.NextParagraphStyle = StyleName(Val(element.Element(W + "next")));
            style.LinkStyle = StyleName(Val(element.Element(W + "link")));
            string priority = Val(element.Element(W + "uiPriority"));
            style.Priority = priority != null && int.TryParse(priority, out int p) ? p : 99;
            style.QuickStyle = OnOffElement(element.Element(W + "qFormat"));
            style.Hidden = OnOffElement(element.Element(W + "semiHidden")) || OnOffElement(element.Element(W + "hidden"));
            style.UnhideWhenUsed = OnOffElement(element.Element(W + "unhideWhenUsed"));
            style.Locked = OnOffElement(element.Element(W + "locked"));
            style.Font = ReadRunProperties(element.Element(W + "rPr"));
            if (ReferenceEquals(style.Font, CharFormat.Empty)) { style.Font = new CharFormat(); }
            ReadParagraphProperties(element.Element(W + "pPr"), style.Para);
            var tableBorders = element.Element(W + "tblPr")?.Element(W + "tblBorders");
            if (style.Type == WdStyleType.wdStyleTypeTable && tableBorders != null)
            {
                style.TableBorders = new BorderSet();
                ReadBorders(tableBorders, style.TableBorders);
            }
            return style;
        }

        private string StyleName(string id)
        {
            if (id == null) { return null; }
            return styleNameById.TryGetValue(id, out var name) ? name : null;
        }

        // ---- formatting ----

        private CharFormat ReadRunProperties(XElement rPr)
        {
            // Only the character style, fonts, bold, italic, colour, size and underline are read;
            // strikethrough, highlighting, caps, spacing and the rest are dropped, which Word
            // keeps.
            if (rPr == null) { return CharFormat.Empty; }
            var f = new CharFormat();
            f.CharStyle = StyleName(Val(rPr.Element(W + "rStyle")));
            var fonts = rPr.Element(W + "rFonts");
            if (fonts != null)
            {
                f.NameAscii = FontName(fonts, "ascii");
                f.NameOther = FontName(fonts, "hAnsi") ?? f.NameAscii;
                f.NameFarEast = FontName(fonts, "eastAsia");
            }
            var bold = rPr.Element(W + "b");
            if (bold != null) { f.Bold = OnOffElement(bold); }
            var italic = rPr.Element(W + "i");
            if (italic != null) { f.Italic = OnOffElement(italic); }
            string color = Val(rPr.Element(W + "color"));
            if (color != null) { f.Color = (int)ColorFromHex(color); }
            string size = Val(rPr.Element(W + "sz"));
            if (size != null && float.TryParse(size, NumberStyles.Float, CultureInfo.InvariantCulture, out float halfPoints)) { f.Size = halfPoints / 2f; }
            string underline = Val(rPr.Element(W + "u"));
            if (underline != null) { f.Underline = UnderlineFromXml(underline); }
            return f;
        }

        private string FontName(XElement fonts, string kind)
        {
            string name = (string)fonts.Attribute(W + kind);
            string theme = (string)fonts.Attribute(W + (kind + "Theme"));
            if (theme != null)
            {
                string fromTheme = null;
                if (theme.StartsWith("major", StringComparison.Ordinal)) { fromTheme = theme == "majorEastAsia" ? majorEastAsia : majorLatin; }
                else if (theme.StartsWith("minor", StringComparison.Ordinal)) { fromTheme = theme == "minorEastAsia" ? minorEastAsia : minorLatin; }
                if (fromTheme != null) { return fromTheme; }
            }
            return string.IsNullOrEmpty(name) ? null : name;
        }

        private void ReadParagraphProperties(XElement pPr, ParaFormat para)
        {
            // Paragraph borders, shading and tab stops are not read; Word keeps them with the
            // paragraph.
            if (pPr == null) { return; }
            string jc = Val(pPr.Element(W + "jc"));
            if (jc != null) { para.Alignment = AlignmentFromXml(jc); }
            var ind = pPr.Element(W + "ind");
            if (ind != null)
            {
                para.LeftIndent = Twips(ind, "left") ?? Twips(ind, "start") ?? para.LeftIndent;
                para.RightIndent = Twips(ind, "right") ?? Twips(ind, "end") ?? para.RightIndent;
                float? firstLine = Twips(ind, "firstLine");
                float? hanging = Twips(ind, "hanging");
                if (hanging.HasValue) { para.FirstLineIndent = -hanging.Value; }
                else if (firstLine.HasValue) { para.FirstLineIndent = firstLine.Value; }
                para.CharUnitLeftIndent = Hundredths(ind, "leftChars") ?? Hundredths(ind, "startChars") ?? para.CharUnitLeftIndent;
                para.CharUnitRightIndent = Hundredths(ind, "rightChars") ?? Hundredths(ind, "endChars") ?? para.CharUnitRightIndent;
                float? hangingChars = Hundredths(ind, "hangingChars");
                float? firstLineChars = Hundredths(ind, "firstLineChars");
                if (hangingChars.HasValue) { para.CharUnitFirstLineIndent = -hangingChars.Value; }
                else if (firstLineChars.HasValue) { para.CharUnitFirstLineIndent = firstLineChars.Value; }
            }
            var spacing = pPr.Element(W + "spacing");
            if (spacing != null)
            {
                para.SpaceBefore = Twips(spacing, "before") ?? LinesToPoints(Hundredths(spacing, "beforeLines")) ?? para.SpaceBefore;
                para.SpaceAfter = Twips(spacing, "after") ?? LinesToPoints(Hundredths(spacing, "afterLines")) ?? para.SpaceAfter;
                string line = (string)spacing.Attribute(W + "line");
                if (line != null && float.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                {
                    switch ((string)spacing.Attribute(W + "lineRule") ?? "auto")
                    {
                        case "exact": para.LineSpacingRule = WdLineSpacing.wdLineSpaceExactly; para.LineSpacing = Math.Abs(value) / 20f; break;
                        case "atLeast": para.LineSpacingRule = WdLineSpacing.wdLineSpaceAtLeast; para.LineSpacing = value / 20f; break;
                        default:
                            para.LineSpacing = value / 20f;
                            if (Math.Abs(value - 240f) < 0.5f) { para.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle; }
                            else if (Math.Abs(value - 360f) < 0.5f) { para.LineSpacingRule = WdLineSpacing.wdLineSpace1pt5; }
                            else if (Math.Abs(value - 480f) < 0.5f) { para.LineSpacingRule = WdLineSpacing.wdLineSpaceDouble; }
                            else { para.LineSpacingRule = WdLineSpacing.wdLineSpaceMultiple; }
                            break;
                    }
                }
            }
            var keepNext = pPr.Element(W + "keepNext");
            if (keepNext != null) { para.KeepWithNext = OnOffElement(keepNext); }
            var keepLines = pPr.Element(W + "keepLines");
            if (keepLines != null) { para.KeepTogether = OnOffElement(keepLines); }
            var pageBreakBefore = pPr.Element(W + "pageBreakBefore");
            if (pageBreakBefore != null) { para.PageBreakBefore = OnOffElement(pageBreakBefore); }
            var widowControl = pPr.Element(W + "widowControl");
            if (widowControl != null) { para.WidowControl = OnOffElement(widowControl); }
            string outline = Val(pPr.Element(W + "outlineLvl"));
            if (outline != null && int.TryParse(outline, out int level)) { para.OutlineLevel = level >= 0 && level <= 8 ? level + 1 : 10; }
            var numPr = pPr.Element(W + "numPr");
            if (numPr != null)
            {
                string numId = Val(numPr.Element(W + "numId"));
                string ilvl = Val(numPr.Element(W + "ilvl")) ?? "0";
                para.ListLevel = int.TryParse(ilvl, out int listLevel) ? Math.Max(0, Math.Min(8, listLevel)) : 0;
                if (numId == null || numId == "0") { para.ListType = 0; }
                else if (numberFormats.TryGetValue(numId + ":" + ilvl, out var format))
                {
                    // Only bullet and simple numbering are told apart; Word also reports outline,
                    // mixed and picture-bullet list types.
                    para.ListType = format == "bullet" ? (int)WdListType.wdListBullet : format == "none" ? 0 : (int)WdListType.wdListSimpleNumbering;
                }
                else { para.ListType = (int)WdListType.wdListSimpleNumbering; }
            }
        }

        private void ReadBorders(XElement borders, BorderSet set)
        {
            ReadBorder(borders.Element(W + "top"), set, WdBorderType.wdBorderTop);
            ReadBorder(borders.Element(W + "left") ?? borders.Element(W + "start"), set, WdBorderType.wdBorderLeft);
            ReadBorder(borders.Element(W + "bottom"), set, WdBorderType.wdBorderBottom);
            ReadBorder(borders.Element(W + "right") ?? borders.Element(W + "end"), set, WdBorderType.wdBorderRight);
            ReadBorder(borders.Element(W + "insideH"), set, WdBorderType.wdBorderHorizontal);
            ReadBorder(borders.Element(W + "insideV"), set, WdBorderType.wdBorderVertical);
        }

        private static void ReadBorder(XElement element, BorderSet set, WdBorderType type)
        {
            if (element == null) { return; }
            var border = set.Get(type);
            border.LineStyle = DocxValues.LineStyleFromXml((string)element.Attribute(Ns.W + "val"));
            string size = (string)element.Attribute(Ns.W + "sz");
            if (size != null && int.TryParse(size, out int eighths)) { border.LineWidth = DocxValues.LineWidthFromEighths(eighths); }
            string color = (string)element.Attribute(Ns.W + "color");
            border.Color = color == null ? WdColor.wdColorAutomatic : ColorFromHex(color);
        }

        private static void ReadShading(XElement shd, ShadingModel shading)
        {
            if (shd == null) { return; }
            string fill = (string)shd.Attribute(Ns.W + "fill");
            string color = (string)shd.Attribute(Ns.W + "color");
            shading.BackgroundPatternColor = fill == null ? WdColor.wdColorAutomatic : ColorFromHex(fill);
            shading.ForegroundPatternColor = color == null ? WdColor.wdColorAutomatic : ColorFromHex(color);
            shading.Texture = DocxValues.TextureFromXml((string)shd.Attribute(Ns.W + "val"));
        }

        private void ReadSection(XElement sectPr)
        {
            var setup = result.State.PageSetup;
            var size = sectPr.Element(W + "pgSz");
            if (size != null)
            {
                setup.PageWidth = Twips(size, "w") ?? setup.PageWidth;
                setup.PageHeight = Twips(size, "h") ?? setup.PageHeight;
                setup.Orientation = (string)size.Attribute(W + "orient") == "landscape" ? WdOrientation.wdOrientLandscape : WdOrientation.wdOrientPortrait;
            }
            var margins = sectPr.Element(W + "pgMar");
            if (margins != null)
            {
                setup.TopMargin = Math.Abs(Twips(margins, "top") ?? setup.TopMargin);
                setup.BottomMargin = Math.Abs(Twips(margins, "bottom") ?? setup.BottomMargin);
                setup.LeftMargin = Twips(margins, "left") ?? Twips(margins, "start") ?? setup.LeftMargin;
                setup.RightMargin = Twips(margins, "right") ?? Twips(margins, "end") ?? setup.RightMargin;
                result.Gutter = Twips(margins, "gutter") ?? 0f;
            }
            var columns = sectPr.Element(W + "cols");
            if (columns != null)
            {
                string num = (string)columns.Attribute(W + "num");
                setup.TextColumns = num != null && int.TryParse(num, out int count) && count > 0 ? count : 1;
                result.ColumnSpacing = Twips(columns, "space") ?? 36f;
            }
        }

        // ---- story ----

        private void ReadBlocks(XElement container, CellModel cell, int nesting)
        {
            if (container == null) { return; }
            foreach (var child in container.Elements())
            {
                if (child.Name == W + "p") { ReadParagraph(child, cell); }
                else if (child.Name == W + "tbl") { ReadTable(child, cell, nesting + 1); }
                else if (child.Name == W + "sdt") { ReadBlocks(child.Element(W + "sdtContent"), cell, nesting); }
                else if (child.Name == W + "customXml") { ReadBlocks(child, cell, nesting); }
                else if (child.Name == Ns.MC + "AlternateContent") { ReadBlocks(ChooseAlternate(child), cell, nesting); }
            }
        }

        private void ReadParagraph(XElement p, CellModel cell)
        {
            var pPr = p.Element(W + "pPr");
            var para = new ParaFormat { Style = StyleName(Val(pPr?.Element(W + "pStyle"))) ?? defaultParagraphStyle };
            ReadParagraphProperties(pPr, para);
            var markFormat = ReadRunProperties(pPr?.Element(W + "rPr"));
            paragraphStart = Chars.Count;
            ReadRunContainer(p, cell);
            var sectPr = pPr?.Element(W + "sectPr");
            if (sectPr != null)
            {
                // The body's sectPr, which belongs to the last section, is read first, so a
                // paragraph's sectPr sets the page only when the body has none; Word keeps a page
                // setup for each section.
                if (!pageSetupRead) { ReadSection(sectPr); pageSetupRead = true; }
                // A continuous break adds no character here, while in Word every section break is
                // a character of the text.
                if (Val(sectPr.Element(W + "type")) != "continuous") { Chars.Add(new Ch('\f', markFormat) { Cell = cell }); }
            }
            Chars.Add(new Ch('\r', markFormat) { P = para, Cell = cell });
        }

        private void ReadRunContainer(XElement container, CellModel cell)
        {
            if (container == null) { return; }
            // Runs under w:del and w:moveFrom, and all bookmark and comment ranges, are skipped,
            // so tracked deletions and bookmarks are lost; Word keeps them as Revisions and
            // Bookmarks.
            foreach (var child in container.Elements())
            {
                var name = child.Name;
                if (name == W + "r") { ReadRun(child, cell); }
                else if (name == W + "hyperlink" || name == W + "smartTag" || name == W + "customXml" || name == W + "ins"
                    || name == W + "moveTo" || name == W + "fldSimple" || name == W + "dir" || name == W + "bdo")
                {
                    ReadRunContainer(child, cell);
                }
                else if (name == W + "sdt") { ReadRunContainer(child.Element(W + "sdtContent"), cell); }
                else if (name == Ns.MC + "AlternateContent") { ReadRunContainer(ChooseAlternate(child), cell); }
            }
        }

        private void ReadRun(XElement run, CellModel cell)
        {
            var format = ReadRunProperties(run.Element(W + "rPr"));
            ReadRunContent(run, format, cell);
        }

        private bool InFieldInstruction { get { return fields.Any(f => f.InInstruction); } }

        private void ReadRunContent(XElement run, CharFormat format, CellModel cell)
        {
            foreach (var child in run.Elements())
            {
                string local = child.Name.NamespaceName == Ns.W.NamespaceName ? child.Name.LocalName : null;
                if (local == "fldChar")
                {
                    switch ((string)child.Attribute(W + "fldCharType"))
                    {
                        case "begin": fields.Add(new FieldState { Start = Chars.Count }); break;
                        case "separate": if (fields.Count > 0) { fields[fields.Count - 1].InInstruction = false; } break;
                        case "end":
                            if (fields.Count > 0)
                            {
                                var field = fields[fields.Count - 1];
                                fields.RemoveAt(fields.Count - 1);
                                string code = field.Instruction.ToString().Trim();
                                // Only TOC fields are kept; any other field loses its code and
                                // leaves its result as plain text, where Word would list it in
                                // Fields.
                                if (code.StartsWith("TOC", StringComparison.OrdinalIgnoreCase))
                                {
                                    result.Tocs.Add(new TocSpan { Start = field.Start, End = Chars.Count, Instruction = code });
                                }
                            }
                            break;
                    }
                    continue;
                }
                if (local == "instrText")
                {
                    if (fields.Count > 0) { fields[fields.Count - 1].Instruction.Append(child.Value); }
                    continue;
                }
                if (InFieldInstruction) { continue; }
                if (child.Name == Ns.MC + "AlternateContent")
                {
                    var chosen = ChooseAlternate(child);
                    if (chosen != null) { ReadRunContent(chosen, format, cell); }
                    continue;
                }
                // Run content not listed here, such as footnote, endnote and comment reference
                // marks, adds no character, though in Word each is a character of the text.
                switch (local)
                {
                    case "t":
                        foreach (char c in child.Value) { Add(c, format, cell); }
                        break;
                    case "tab": Add('\t', format, cell); break;
                    case "br":
                        string type = (string)child.Attribute(W + "type");
                        Add(type == "page" ? '\f' : type == "column" ? '\u000e' : '\v', format, cell);
                        break;
                    case "cr": Add('\v', format, cell); break;
                    case "noBreakHyphen": Add('\u001e', format, cell); break;
                    case "softHyphen": Add('\u001f', format, cell); break;
                    case "sym":
                        string code = (string)child.Attribute(W + "char");
                        if (code != null && int.TryParse(code, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int value))
                        {
                            if (value >= 0xF000 && value <= 0xF0FF) { value -= 0xF000; }
                            if (value >= 0x20) { Add((char)value, format, cell); }
                        }
                        break;
                    case "drawing": ReadDrawing(child, format, cell); break;
                    case "pict":
                    case "object": ReadVmlPicture(child, format, cell); break;
                }
            }
        }

        private void Add(char c, CharFormat format, CellModel cell)
        {
            Chars.Add(new Ch(c, format) { Cell = cell });
        }

        private static XElement ChooseAlternate(XElement alternate)
        {
            foreach (var choice in alternate.Elements(Ns.MC + "Choice"))
            {
                string requires = (string)choice.Attribute("Requires") ?? string.Empty;
                if (requires.Split(' ').All(r => r == "wps" || r == "w14" || r == "w15" || r == "wp14")) { return choice; }
            }
            return alternate.Element(Ns.MC + "Fallback") ?? alternate.Elements(Ns.MC + "Choice").FirstOrDefault();
        }

        // ---- pictures and shapes ----

        private void ReadDrawing(XElement drawing, CharFormat format, CellModel cell)
        {
            var inline = drawing.Element(Ns.WP + "inline");
            var anchor = drawing.Element(Ns.WP + "anchor");
            var frame = inline ?? anchor;
            if (frame == null) { return; }
            var extent = frame.Element(Ns.WP + "extent");
            float width = Emu(extent, "cx"), height = Emu(extent, "cy");
            var graphicData = frame.Element(Ns.A + "graphic")?.Element(Ns.A + "graphicData");
            var pic = graphicData?.Element(Ns.Pic + "pic");
            var shape = graphicData?.Element(Ns.Wps + "wsp");
            PictureModel picture;
            string text = null;
            if (pic != null)
            {
                picture = ReadPicture(pic, width, height);
                if (picture == null) { return; }
            }
            else if (shape != null)
            {
                picture = new PictureModel { Width = width, Height = height, OriginalWidth = width, OriginalHeight = height };
                ReadLine(shape.Element(Ns.Wps + "spPr")?.Element(Ns.A + "ln"), picture);
                var content = shape.Element(Ns.Wps + "txbx")?.Element(W + "txbxContent");
                // The text box keeps only plain text joined by paragraph marks, and its runs lose
                // their formatting, unlike Word, whose text frame holds a full story.
                text = content == null ? string.Empty : string.Join("\r", content.Descendants(W + "p").Select(ParagraphText));
            }
            else
            {
                // Charts, diagrams, groups and other graphic data give nothing here; Word keeps
                // them as shapes or inline shapes.
                return;
            }
            var docPr = frame.Element(Ns.WP + "docPr");
            picture.Name = (string)docPr?.Attribute("name") ?? picture.Name;
            picture.AlternativeText = (string)docPr?.Attribute("descr") ?? (string)docPr?.Attribute("title") ?? string.Empty;
            var locks = frame.Element(Ns.WP + "cNvGraphicFramePr")?.Element(Ns.A + "graphicFrameLocks");
            picture.LockAspectRatio = locks == null ? pic != null : OnOff((string)locks.Attribute("noChangeAspect"), false);

            if (inline != null)
            {
                // An inline text box is dropped; Word would keep it as an inline shape.
                if (text != null) { return; }
                Chars.Add(new Ch('\u0001', format) { Pic = picture, Cell = cell });
                return;
            }
            var model = new ShapeModel { Pic = picture, Anchor = paragraphStart, Text = text, ShapeType = text != null ? 17 : 13 };
            ReadPosition(anchor.Element(Ns.WP + "positionH"), true, model);
            ReadPosition(anchor.Element(Ns.WP + "positionV"), false, model);
            if (anchor.Element(Ns.WP + "wrapNone") != null) { model.WrapType = OnOff((string)anchor.Attribute("behindDoc"), false) ? (WdWrapType)5 : (WdWrapType)3; }
            else if (anchor.Element(Ns.WP + "wrapTight") != null) { model.WrapType = (WdWrapType)1; }
            else if (anchor.Element(Ns.WP + "wrapThrough") != null) { model.WrapType = (WdWrapType)2; }
            else if (anchor.Element(Ns.WP + "wrapTopAndBottom") != null) { model.WrapType = (WdWrapType)4; }
            else { model.WrapType = WdWrapType.wdWrapSquare; }
            result.State.Shapes.Add(model);
        }

        private static string ParagraphText(XElement p)
        {
            var text = new StringBuilder();
            foreach (var element in p.Descendants())
            {
                if (element.Name == Ns.W + "t") { text.Append(element.Value); }
                else if (element.Name == Ns.W + "tab") { text.Append('\t'); }
            }
            return text.ToString();
        }

        private static void ReadPosition(XElement position, bool horizontal, ShapeModel shape)
        {
            if (position == null) { return; }
            string relative = (string)position.Attribute("relativeFrom") ?? string.Empty;
            string offset = (string)position.Element(Ns.WP + "posOffset");
            string align = (string)position.Element(Ns.WP + "align");
            float value = 0f;
            if (offset != null && long.TryParse(offset, out long emu)) { value = emu / 12700f; }
            else if (align != null) { value = DocxValues.ShapePositionFromAlign(align); }
            if (horizontal)
            {
                shape.Left = value;
                shape.RelativeHorizontalPosition = (WdRelativeHorizontalPosition)DocxValues.IndexOf(relative, DocxValues.HorizontalRelatives, 2);
            }
            else
            {
                shape.Top = value;
                shape.RelativeVerticalPosition = (WdRelativeVerticalPosition)DocxValues.IndexOf(relative, DocxValues.VerticalRelatives, 2);
            }
        }

        private PictureModel ReadPicture(XElement pic, float width, float height)
        {
            var blip = pic.Element(Ns.Pic + "blipFill")?.Element(Ns.A + "blip");
            if (blip == null) { return null; }
            var picture = new PictureModel { Width = width, Height = height, OriginalWidth = width, OriginalHeight = height };
            string embed = (string)blip.Attribute(Ns.R + "embed");
            string link = (string)blip.Attribute(Ns.R + "link");
            if (!ReadImagePart(embed, picture) && link == null) { return null; }
            if (link != null)
            {
                var relationship = main.ExternalRelationships.FirstOrDefault(r => r.Id == link);
                if (relationship != null) { picture.LinkPath = relationship.Uri.IsAbsoluteUri && relationship.Uri.IsFile ? relationship.Uri.LocalPath : relationship.Uri.OriginalString; }
            }
            if (blip.Element(Ns.A + "grayscl") != null) { picture.ColorType = 2; }
            else if (blip.Element(Ns.A + "biLevel") != null) { picture.ColorType = 3; }
            var spPr = pic.Element(Ns.Pic + "spPr");
            string rotation = (string)spPr?.Element(Ns.A + "xfrm")?.Attribute("rot");
            if (rotation != null && long.TryParse(rotation, out long rot)) { picture.Rotation = rot / 60000f; }
            ReadLine(spPr?.Element(Ns.A + "ln"), picture);
            if (picture.Bytes != null) { NaturalSize(picture); }
            return picture;
        }

        private bool ReadImagePart(string id, PictureModel picture)
        {
            if (string.IsNullOrEmpty(id)) { return false; }
            OpenXmlPart part;
            try { part = main.GetPartById(id); } catch (Exception) { return false; }
            if (!imageBytes.TryGetValue(part, out var bytes))
            {
                // One array per image part, so pictures showing the same image share it (and it is saved once).
                using (var stream = part.GetStream(FileMode.Open, FileAccess.Read))
                using (var copy = new MemoryStream())
                {
                    stream.CopyTo(copy);
                    bytes = copy.ToArray();
                }
                imageBytes[part] = bytes;
            }
            picture.Bytes = bytes;
            picture.ContentType = part.ContentType;
            return true;
        }

        private static void ReadLine(XElement line, PictureModel picture)
        {
            if (line == null || line.Element(Ns.A + "noFill") != null) { return; }
            var fill = line.Element(Ns.A + "solidFill");
            if (fill == null) { return; }
            picture.LineVisible = true;
            string w = (string)line.Attribute("w");
            picture.LineWeight = w != null && long.TryParse(w, out long emu) ? emu / 12700f : 0.75f;
            string rgb = (string)fill.Element(Ns.A + "srgbClr")?.Attribute("val");
            picture.LineColor = rgb == null ? 0 : (int)ColorFromHex(rgb);
        }

        /// <summary>The picture's size at 100% from the image's pixels and resolution.</summary>
        private static void NaturalSize(PictureModel picture)
        {
            try
            {
                using (var stream = new MemoryStream(picture.Bytes, false))
                using (var image = System.Drawing.Image.FromStream(stream, false, false))
                {
                    float dpiX = image.HorizontalResolution > 1f ? image.HorizontalResolution : 96f;
                    float dpiY = image.VerticalResolution > 1f ? image.VerticalResolution : 96f;
                    picture.OriginalWidth = image.Width * 72f / dpiX;
                    picture.OriginalHeight = image.Height * 72f / dpiY;
                }
            }
            catch (Exception)
            {
                // Not an image System.Drawing reads (EMF under Mono, say): 100% stays the shown size.
            }
        }

        /// <summary>A VML picture (w:pict, an OLE object's preview) read as an inline picture.</summary>
        private void ReadVmlPicture(XElement pict, CharFormat format, CellModel cell)
        {
            // An OLE object's preview is read as a plain picture, so the embedded or linked object
            // that Word keeps is lost.
            var imageData = pict.Descendants(Ns.V + "imagedata").FirstOrDefault();
            if (imageData == null) { return; }
            var shape = imageData.Parent;
            string style = (string)shape?.Attribute("style") ?? string.Empty;
            float width = CssLength(style, "width"), height = CssLength(style, "height");
            var picture = new PictureModel { Width = width, Height = height, OriginalWidth = width, OriginalHeight = height };
            if (!ReadImagePart((string)imageData.Attribute(Ns.R + "id"), picture)) { return; }
            picture.AlternativeText = (string)shape?.Attribute("alt") ?? string.Empty;
            NaturalSize(picture);
            if (width <= 0f || height <= 0f) { picture.Width = picture.OriginalWidth; picture.Height = picture.OriginalHeight; }
            Chars.Add(new Ch('\u0001', format) { Pic = picture, Cell = cell });
        }

        private static float CssLength(string style, string property)
        {
            foreach (var part in style.Split(';'))
            {
                var pair = part.Split(':');
                if (pair.Length != 2 || !string.Equals(pair[0].Trim(), property, StringComparison.OrdinalIgnoreCase)) { continue; }
                string value = pair[1].Trim();
                float factor = 1f;
                if (value.EndsWith("pt", StringComparison.Ordinal)) { value = value.Substring(0, value.Length - 2); }
                else if (value.EndsWith("in", StringComparison.Ordinal)) { value = value.Substring(0, value.Length - 2); factor = 72f; }
                else if (value.EndsWith("cm", StringComparison.Ordinal)) { value = value.Substring(0, value.Length - 2); factor = 72f / 2.54f; }
                else if (value.EndsWith("mm", StringComparison.Ordinal)) { value = value.Substring(0, value.Length - 2); factor = 72f / 25.4f; }
                else if (value.EndsWith("px", StringComparison.Ordinal)) { value = value.Substring(0, value.Length - 2); factor = 0.75f; }
                if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float number)) { return number * factor; }
            }
            return 0f;
        }

        // ---- tables ----

        private void ReadTable(XElement tbl, CellModel outerCell, int nesting)
        {
            var table = new TableModel { Nesting = nesting };
            var tblPr = tbl.Element(W + "tblPr");
            if (tblPr != null)
            {
                table.Style = StyleName(Val(tblPr.Element(W + "tblStyle")));
                ReadPreferredWidth(tblPr.Element(W + "tblW"), out table.PreferredWidthType, out table.PreferredWidth);
                switch (Val(tblPr.Element(W + "jc")))
                {
                    case "center": table.RowAlignment = WdRowAlignment.wdAlignRowCenter; break;
                    case "right":
                    case "end": table.RowAlignment = WdRowAlignment.wdAlignRowRight; break;
                }
                var indent = tblPr.Element(W + "tblInd");
                if (indent != null && (string)indent.Attribute(W + "type") != "pct") { table.LeftIndent = Twips(indent, "w") ?? 0f; }
                var borders = tblPr.Element(W + "tblBorders");
                if (borders != null) { ReadBorders(borders, table.Borders); }
                ReadShading(tblPr.Element(W + "shd"), table.Shading);
                var layout = tblPr.Element(W + "tblLayout");
                table.AllowAutoFit = (string)layout?.Attribute(W + "type") != "fixed";
                var margins = tblPr.Element(W + "tblCellMar");
                if (margins != null)
                {
                    table.TopPadding = Twips(margins.Element(W + "top"), "w") ?? table.TopPadding;
                    table.BottomPadding = Twips(margins.Element(W + "bottom"), "w") ?? table.BottomPadding;
                    table.LeftPadding = Twips(margins.Element(W + "left") ?? margins.Element(W + "start"), "w") ?? table.LeftPadding;
                    table.RightPadding = Twips(margins.Element(W + "right") ?? margins.Element(W + "end"), "w") ?? table.RightPadding;
                }
                var look = tblPr.Element(W + "tblLook");
                if (look != null) { ReadTableLook(look, table); }
                table.CellSpacing = Twips(tblPr.Element(W + "tblCellSpacing"), "w") ?? 0f;
                table.Floating = tblPr.Element(W + "tblpPr");
            }
            var grid = tbl.Element(W + "tblGrid")?.Elements(W + "gridCol").Select(g => Twips(g, "w") ?? 0f).ToList() ?? new List<float>();
            foreach (var tr in Children(tbl, "tr"))
            {
                var row = new RowModel { Table = table };
                var trPr = tr.Element(W + "trPr");
                int gridIndex = 0;
                if (trPr != null)
                {
                    var height = trPr.Element(W + "trHeight");
                    if (height != null)
                    {
                        row.Height = Twips(height, "val") ?? 0f;
                        string rule = (string)height.Attribute(W + "hRule");
                        row.HeightRule = rule == "exact" ? WdRowHeightRule.wdRowHeightExactly
                            : rule == "auto" ? WdRowHeightRule.wdRowHeightAuto
                            : row.Height > 0f ? WdRowHeightRule.wdRowHeightAtLeast : WdRowHeightRule.wdRowHeightAuto;
                    }
                    var header = trPr.Element(W + "tblHeader");
                    row.HeadingFormat = header != null && OnOffElement(header);
                    var cantSplit = trPr.Element(W + "cantSplit");
                    row.AllowBreakAcrossPages = cantSplit == null || !OnOffElement(cantSplit);
                    string before = Val(trPr.Element(W + "gridBefore"));
                    if (before != null) { int.TryParse(before, out gridIndex); }
                }
                foreach (var tc in Children(tr, "tc"))
                {
                    // w:vMerge and w:tcMar are not read, so each part of a vertically merged cell
                    // becomes a cell of its own and a cell's own margins are lost, where Word has
                    // one merged cell with its own padding.
                    var cell = new CellModel { Row = row };
                    var tcPr = tc.Element(W + "tcPr");
                    int span = 1;
                    string spanText = Val(tcPr?.Element(W + "gridSpan"));
                    if (spanText != null) { int.TryParse(spanText, out span); span = Math.Max(1, span); }
                    float gridWidth = 0f;
                    for (int g = gridIndex; g < gridIndex + span && g < grid.Count; g++) { gridWidth += grid[g]; }
                    gridIndex += span;
                    ReadPreferredWidth(tcPr?.Element(W + "tcW"), out cell.PreferredWidthType, out cell.PreferredWidth);
                    cell.Width = cell.PreferredWidthType == WdPreferredWidthType.wdPreferredWidthPoints && cell.PreferredWidth > 0f
                        ? cell.PreferredWidth
                        : gridWidth > 0f ? gridWidth : cell.Width;
                    switch (Val(tcPr?.Element(W + "vAlign")))
                    {
                        case "center": cell.VerticalAlignment = WdCellVerticalAlignment.wdCellAlignVerticalCenter; break;
                        case "bottom": cell.VerticalAlignment = WdCellVerticalAlignment.wdCellAlignVerticalBottom; break;
                    }
                    var cellBorders = tcPr?.Element(W + "tcBorders");
                    if (cellBorders != null) { ReadBorders(cellBorders, cell.Borders); }
                    ReadShading(tcPr?.Element(W + "shd"), cell.Shading);

                    ReadBlocks(tc, cell, nesting);
                    var last = Chars.Count > 0 ? Chars[Chars.Count - 1] : null;
                    if (last == null || last.C != '\r' || last.Cell != cell || last.RowEnd != null)
                    {
                        last = new Ch('\r', CharFormat.Empty) { P = new ParaFormat { Style = defaultParagraphStyle }, Cell = cell };
                        Chars.Add(last);
                    }
                    Chars.Add(new Ch('\a', last.F) { Cell = cell });
                }
                Chars.Add(new Ch('\r', CharFormat.Empty) { P = new ParaFormat { Style = defaultParagraphStyle }, RowEnd = row });
                Chars.Add(new Ch('\a', CharFormat.Empty) { RowEnd = row });
            }
        }

        /// <summary>Rows of a table or cells of a row, also those wrapped in content controls or custom XML.</summary>
        private static IEnumerable<XElement> Children(XElement parent, string local)
        {
            foreach (var child in parent.Elements())
            {
                if (child.Name == Ns.W + local) { yield return child; }
                else if (child.Name == Ns.W + "sdt")
                {
                    var content = child.Element(Ns.W + "sdtContent");
                    if (content != null) { foreach (var inner in Children(content, local)) { yield return inner; } }
                }
                else if (child.Name == Ns.W + "customXml") { foreach (var inner in Children(child, local)) { yield return inner; } }
            }
        }

        private static void ReadPreferredWidth(XElement element, out WdPreferredWidthType type, out float width)
        {
            type = WdPreferredWidthType.wdPreferredWidthAuto;
            width = 0f;
            if (element == null) { return; }
            string kind = (string)element.Attribute(Ns.W + "type") ?? "dxa";
            string value = (string)element.Attribute(Ns.W + "w") ?? "0";
            if (kind == "pct")
            {
                type = WdPreferredWidthType.wdPreferredWidthPercent;
                if (value.EndsWith("%", StringComparison.Ordinal)) { float.TryParse(value.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out width); }
                else if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float fiftieths)) { width = fiftieths / 50f; }
            }
            else if (kind == "dxa")
            {
                type = WdPreferredWidthType.wdPreferredWidthPoints;
                if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float twips)) { width = twips / 20f; }
                if (width <= 0f) { type = WdPreferredWidthType.wdPreferredWidthAuto; }
            }
        }

        // ---- small helpers ----

        private static string Val(XElement element) { return (string)element?.Attribute(Ns.W + "val"); }

        /// <summary>w:tblLook: its on/off attributes, else the older hexadecimal mask in w:val.</summary>
        private static void ReadTableLook(XElement look, TableModel table)
        {
            int.TryParse((string)look.Attribute(W + "val"), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int mask);
            bool Flag(string name, int bit)
            {
                string value = (string)look.Attribute(W + name);
                return value != null ? OnOff(value, true) : (mask & bit) != 0;
            }
            table.LookHeadingRows = Flag("firstRow", 0x20);
            table.LookLastRow = Flag("lastRow", 0x40);
            table.LookFirstColumn = Flag("firstColumn", 0x80);
            table.LookLastColumn = Flag("lastColumn", 0x100);
            table.LookRowBands = !Flag("noHBand", 0x200);
            table.LookColumnBands = !Flag("noVBand", 0x400);
        }

        private static bool OnOffElement(XElement element)
        {
            return element != null && OnOff((string)element.Attribute(Ns.W + "val"), true);
        }

        private static bool OnOff(string value, bool absent)
        {
            if (value == null) { return absent; }
            return !(value == "0" || value == "false" || value == "off");
        }

        private static float? Twips(XElement element, string attribute)
        {
            string value = (string)element?.Attribute(Ns.W + attribute);
            if (value == null) { return null; }
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float twips) ? twips / 20f : (float?)null;
        }

        private static float? Hundredths(XElement element, string attribute)
        {
            string value = (string)element?.Attribute(Ns.W + attribute);
            if (value == null) { return null; }
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float number) ? number / 100f : (float?)null;
        }

        private static float? LinesToPoints(float? lines) { return lines.HasValue ? lines.Value * 12f : (float?)null; }

        private static float Emu(XElement element, string attribute)
        {
            string value = (string)element?.Attribute(attribute);
            return value != null && long.TryParse(value, out long emu) ? emu / 12700f : 0f;
        }

        internal static WdColor ColorFromHex(string hex)
        {
            if (hex == null || hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
            {
                return WdColor.wdColorAutomatic;
            }
            int r = (rgb >> 16) & 0xFF, g = (rgb >> 8) & 0xFF, b = rgb & 0xFF;
            return (WdColor)(r | (g << 8) | (b << 16));
        }

        private static WdParagraphAlignment AlignmentFromXml(string jc)
        {
            switch (jc)
            {
                case "center": return WdParagraphAlignment.wdAlignParagraphCenter;
                case "right":
                case "end": return WdParagraphAlignment.wdAlignParagraphRight;
                case "both": return WdParagraphAlignment.wdAlignParagraphJustify;
                case "distribute": return (WdParagraphAlignment)4;
                default: return WdParagraphAlignment.wdAlignParagraphLeft;
            }
        }

        private static int UnderlineFromXml(string value)
        {
            int index = Array.IndexOf(DocxValues.Underlines, value);
            // An underline Word has but this list lacks, such as a wavy double or heavy dash,
            // reads as single.
            return index < 0 ? 1 : DocxValues.UnderlineValues[index];
        }
    }

    /// <summary>Value conversions shared by the reader and the writer.</summary>
    internal static class DocxValues
    {
        public static readonly string[] Underlines = { "none", "single", "words", "double", "dotted", "thick", "dash", "dotDash", "dotDotDash", "wave" };
        public static readonly int[] UnderlineValues = { 0, 1, 2, 3, 4, 6, 7, 9, 10, 11 };
        public static readonly string[] LineStyles = { "none", "single", "dotted", "dashSmallGap", "dashed", "dotDash", "dotDotDash", "double", "triple" };
        public static readonly string[] HorizontalRelatives = { "margin", "page", "column", "character", "leftMargin", "rightMargin", "insideMargin", "outsideMargin" };
        public static readonly string[] VerticalRelatives = { "margin", "page", "paragraph", "line", "topMargin", "bottomMargin", "insideMargin", "outsideMargin" };
        public static readonly string[] Aligns = { "left", "center", "right", "top", "bottom", "inside", "outside" };
        public static readonly float[] AlignValues = { -999998f, -999995f, -999996f, -999999f, -999997f, -999994f, -999993f };

        public static int IndexOf(string value, string[] names, int fallback)
        {
            int index = Array.IndexOf(names, value);
            return index < 0 ? fallback : index;
        }

        public static float ShapePositionFromAlign(string align)
        {
            int index = Array.IndexOf(Aligns, align);
            return index < 0 ? 0f : AlignValues[index];
        }

        public static string AlignFromShapePosition(float value)
        {
            for (int i = 0; i < AlignValues.Length; i++)
            {
                if (Math.Abs(AlignValues[i] - value) < 0.5f) { return Aligns[i]; }
            }
            return null;
        }

        public static WdLineStyle LineStyleFromXml(string value)
        {
            if (value == null || value == "nil" || value == "none") { return WdLineStyle.wdLineStyleNone; }
            int index = Array.IndexOf(LineStyles, value);
            // Border styles beyond these nine, such as thick-thin or wave lines, which Word keeps,
            // read as single.
            return index < 0 ? WdLineStyle.wdLineStyleSingle : (WdLineStyle)index;
        }

        public static string LineStyleToXml(WdLineStyle style)
        {
            int index = (int)style;
            return index >= 0 && index < LineStyles.Length ? (index == 0 ? "nil" : LineStyles[index]) : "single";
        }

        public static WdLineWidth LineWidthFromEighths(int eighths)
        {
            int[] widths = { 2, 4, 6, 8, 12, 18, 24, 36, 48 };
            int best = widths[0];
            foreach (int width in widths) { if (Math.Abs(width - eighths) < Math.Abs(best - eighths)) { best = width; } }
            return (WdLineWidth)best;
        }

        public static WdTextureIndex TextureFromXml(string value)
        {
            if (value == null || value == "clear" || value == "nil") { return WdTextureIndex.wdTextureNone; }
            if (value == "solid") { return (WdTextureIndex)1000; }
            if (value.StartsWith("pct", StringComparison.Ordinal) && int.TryParse(value.Substring(3), out int percent)) { return (WdTextureIndex)(percent * 10); }
            // Stripe, cross and other patterns read as no texture, though Word has textures for
            // them.
            return WdTextureIndex.wdTextureNone;
        }

        public static string TextureToXml(WdTextureIndex texture)
        {
            int value = (int)texture;
            if (value == 0) { return "clear"; }
            if (value == 1000) { return "solid"; }
            if (value > 0 && value < 1000 && value % 10 == 0)
            {
                int percent = value / 10;
                int[] allowed = { 5, 10, 12, 15, 20, 25, 30, 35, 37, 40, 45, 50, 55, 60, 62, 65, 70, 75, 80, 85, 87, 90, 95 };
                if (allowed.Contains(percent)) { return "pct" + percent; }
            }
            return "clear";
        }
    }
}
