// Stand-in for Word's Selection typing and pasting: TypeText, and PasteAndFormat from the system
// clipboard (rich text keeps its runs' font, size, bold, italic, underline and colour; else a
// picture goes in as an inline picture; else plain text takes the formatting where it lands).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Microsoft.Office.Interop.Word
{
    public partial class Selection
    {
        /// <summary>Replaces the selection with the text ('\r' starts a paragraph) and leaves the caret after it.</summary>
        public void TypeText(string Text)
        {
            // This always replaces the selection. Word does so only while Options.ReplaceSelection
            // is on, and otherwise types at the start of the selection.
            var span = Required;
            var target = new Range(span.Doc, span.Start, span.End);
            target.Text = Text ?? string.Empty;
            Set(span.Doc, target.End, target.End);
        }

        public void PasteAndFormat(WdRecoveryType Type)
        {
            // The Type argument is never read, so the clipboard is always pasted in the same order
            // of preference. In Word it picks the result, and wdFormatPlainText, for example,
            // pastes unformatted text.
            var span = Required;
            var doc = span.Doc;
            var model = doc.Model;
            System.Windows.Forms.IDataObject data;
            try { data = System.Windows.Forms.Clipboard.GetDataObject(); }
            catch (Exception exception) { throw new COMException("无法读取剪贴板。", exception); }
            // Only RTF, a bitmap or text is taken from the clipboard. Word also pastes other
            // formats, such as HTML and its own document format.
            string rtf = data?.GetData(System.Windows.Forms.DataFormats.Rtf) as string;
            var image = data?.GetData(System.Windows.Forms.DataFormats.Bitmap) as Image;
            string text = data?.GetData(System.Windows.Forms.DataFormats.UnicodeText) as string
                ?? data?.GetData(System.Windows.Forms.DataFormats.Text) as string;
            if (rtf == null && image == null && text == null) { throw new COMException("剪贴板为空或其内容无法粘贴。"); }

            int end;
            using (model.Change())
            {
                model.DeleteText(span.Start, span.End);
                int position = model.InsertPosition(Math.Min(span.Start, Math.Max(0, model.Length - 1)));
                end = position;
                if (rtf != null)
                {
                    foreach (var run in RtfReader.Read(rtf))
                    {
                        var inserted = model.InsertText(end, run.Text, run.Format);
                        end = inserted.Position + inserted.Count;
                    }
                }
                else if (image != null)
                {
                    var picture = PictureFiles.FromImage(image);
                    picture.Name = model.NextPictureName();
                    model.Insert(end, new[] { model.NewPictureChar(end, picture) });
                    end++;
                }
                else
                {
                    var inserted = model.InsertText(end, text.Replace("\r\n", "\r").Replace('\n', '\r'), model.FormatForInsertAt(end));
                    end = inserted.Position + inserted.Count;
                }
            }
            Set(doc, end, end);
        }
    }

    internal static partial class PictureFiles
    {
        /// <summary>A picture from an image in memory (stored as PNG), at its natural size.</summary>
        public static PictureModel FromImage(Image image)
        {
            float dpiX = image.HorizontalResolution > 1f ? image.HorizontalResolution : 96f;
            float dpiY = image.VerticalResolution > 1f ? image.VerticalResolution : 96f;
            var picture = new PictureModel { ContentType = "image/png" };
            using (var stream = new MemoryStream())
            {
                image.Save(stream, ImageFormat.Png);
                picture.Bytes = stream.ToArray();
            }
            picture.Width = picture.OriginalWidth = image.Width * 72f / dpiX;
            picture.Height = picture.OriginalHeight = image.Height * 72f / dpiY;
            return picture;
        }
    }

    /// <summary>
    /// Reads the text of an RTF document as runs with their character formatting: \par, \line,
    /// \tab, \page, \cell/\row (as tab and paragraph), \u and \'hh characters, the font and colour
    /// tables, \b \i \ul \fs \f \cf and \plain. Other destinations ({\*...}, stylesheet, info,
    /// pictures, field instructions) are skipped.
    /// </summary>
    internal static class RtfReader
    {
        internal sealed class Run
        {
            public string Text;
            public CharFormat Format;
        }

        private sealed class State
        {
            public bool Skip, FontTable, ColorTable;
            public bool? Bold, Italic;
            public int? Underline, Color;
            public float? Size;
            public int Font = -1;
            public int UnicodeSkip = 1;
            public State Copy() { return (State)MemberwiseClone(); }
        }

        private static readonly HashSet<string> SkippedDestinations = new HashSet<string>
        {
            "stylesheet", "info", "pict", "header", "footer", "headerl", "headerr", "headerf", "footerl", "footerr", "footerf",
            "fldinst", "listtable", "listoverridetable", "rsidtbl", "xmlnstbl", "themedata", "colorschememapping", "latentstyles",
            "datastore", "generator", "object", "footnote", "annotation", "revtbl", "pgdsctbl", "shppict", "nonshppict", "bkmkstart", "bkmkend"
        };

        public static List<Run> Read(string rtf)
        {
            var runs = new List<Run>();
            var fonts = new Dictionary<int, (string Name, int Charset)>();
            var colors = new List<int?>();
            var text = new StringBuilder();
            var bytes = new List<byte>();
            var fontName = new StringBuilder();
            int fontNumber = 0, fontCharset = 0, red = 0, green = 0, blue = 0;
            Encoding codePage = Encoding.GetEncoding(1252);
            var stack = new Stack<State>();
            var state = new State();
            CharFormat runFormat = null;
            int pendingSkip = 0;

            CharFormat FormatOf(State s)
            {
                var f = new CharFormat { Bold = s.Bold, Italic = s.Italic, Underline = s.Underline, Color = s.Color, Size = s.Size };
                if (s.Font >= 0 && fonts.TryGetValue(s.Font, out var font))
                {
                    bool eastAsian = font.Charset == 128 || font.Charset == 129 || font.Charset == 134 || font.Charset == 136;
                    if (eastAsian) { f.NameFarEast = font.Name; } else { f.NameAscii = f.NameOther = font.Name; }
                }
                return f;
            }
            void FlushBytes()
            {
                if (bytes.Count == 0) { return; }
                // Bytes are in the code page of the font's character set (a font name: the one being read), else the document's.
                int charset = state.FontTable ? fontCharset : state.Font >= 0 && fonts.TryGetValue(state.Font, out var current) ? current.Charset : 0;
                string decoded = EncodingFor(charset, codePage).GetString(bytes.ToArray());
                bytes.Clear();
                AddText(decoded);
            }
            void AddText(string value)
            {
                if (state.Skip || value.Length == 0) { return; }
                if (state.FontTable) { fontName.Append(value); return; }
                if (state.ColorTable) { return; }
                var format = FormatOf(state);
                if (runFormat == null || !Same(runFormat, format))
                {
                    Flush();
                    runFormat = format;
                }
                text.Append(value);
            }
            void Flush()
            {
                if (text.Length > 0) { runs.Add(new Run { Text = text.ToString(), Format = runFormat }); }
                text.Clear();
            }
            void AddByte(byte value)
            {
                if (pendingSkip > 0) { pendingSkip--; return; }
                bytes.Add(value);
            }

            int i = 0;
            while (i < rtf.Length)
            {
                char c = rtf[i];
                if (c == '{')
                {
                    FlushBytes();
                    stack.Push(state.Copy());
                    i++;
                    continue;
                }
                if (c == '}')
                {
                    FlushBytes();
                    if (state.FontTable && fontName.Length > 0) { fonts[fontNumber] = (fontName.ToString().Trim(), fontCharset); fontName.Clear(); }
                    if (stack.Count > 0) { state = stack.Pop(); }
                    i++;
                    continue;
                }
                if (c == '\r' || c == '\n') { i++; continue; }
                if (c != '\\')
                {
                    FlushBytes();
                    if (pendingSkip > 0) { pendingSkip--; i++; continue; }
                    if (state.FontTable && c == ';')
                    {
                        fonts[fontNumber] = (fontName.ToString().Trim(), fontCharset);
                        fontName.Clear();
                    }
                    else if (state.ColorTable && c == ';')
                    {
                        colors.Add(red | (green << 8) | (blue << 16));
                        red = green = blue = 0;
                    }
                    else
                    {
                        AddText(c.ToString());
                    }
                    i++;
                    continue;
                }

                // A control symbol or word.
                i++;
                if (i >= rtf.Length) { break; }
                char symbol = rtf[i];
                if (symbol == '\'')
                {
                    if (i + 2 < rtf.Length && byte.TryParse(rtf.Substring(i + 1, 2), System.Globalization.NumberStyles.HexNumber, null, out byte value)) { AddByte(value); }
                    i += 3;
                    continue;
                }
                FlushBytes();
                if (!char.IsLetter(symbol))
                {
                    i++;
                    if (symbol == '*') { state.Skip = true; }
                    else if (symbol == '~') { AddText("\u00A0"); }
                    else if (symbol == '_') { AddText("\u2011"); }
                    else if (symbol == '\\' || symbol == '{' || symbol == '}') { AddText(symbol.ToString()); }
                    else if (symbol == '\r' || symbol == '\n') { AddText("\r"); }
                    continue;
                }
                int wordStart = i;
                while (i < rtf.Length && char.IsLetter(rtf[i])) { i++; }
                string word = rtf.Substring(wordStart, i - wordStart);
                int? number = null;
                int numberStart = i;
                if (i < rtf.Length && (rtf[i] == '-' || char.IsDigit(rtf[i])))
                {
                    i++;
                    while (i < rtf.Length && char.IsDigit(rtf[i])) { i++; }
                    number = int.Parse(rtf.Substring(numberStart, i - numberStart));
                }
                if (i < rtf.Length && rtf[i] == ' ') { i++; }
                pendingSkip = 0;

                if (SkippedDestinations.Contains(word)) { state.Skip = true; continue; }
                switch (word)
                {
                    case "fonttbl": state.FontTable = true; break;
                    case "colortbl": state.ColorTable = true; break;
                    case "ansicpg":
                        try { codePage = Encoding.GetEncoding(number ?? 1252); } catch (Exception) { codePage = Encoding.GetEncoding(1252); }
                        break;
                    case "f":
                        if (state.FontTable) { fontNumber = number ?? 0; fontCharset = 0; fontName.Clear(); }
                        else { state.Font = number ?? -1; }
                        break;
                    case "fcharset": fontCharset = number ?? 0; break;
                    case "red": red = number ?? 0; break;
                    case "green": green = number ?? 0; break;
                    case "blue": blue = number ?? 0; break;
                    case "plain": state.Bold = state.Italic = null; state.Underline = state.Color = null; state.Size = null; state.Font = -1; break;
                    case "b": state.Bold = number != 0; break;
                    case "i": state.Italic = number != 0; break;
                    case "ul": state.Underline = number == 0 ? (int)WdUnderline.wdUnderlineNone : (int)WdUnderline.wdUnderlineSingle; break;
                    case "ulnone": state.Underline = (int)WdUnderline.wdUnderlineNone; break;
                    case "fs": state.Size = (number ?? 24) / 2f; break;
                    case "cf":
                        int index = number ?? 0;
                        state.Color = index > 0 && index < colors.Count ? colors[index] : null;
                        break;
                    case "uc": state.UnicodeSkip = Math.Max(0, number ?? 1); break;
                    case "u":
                        AddText(((char)(ushort)(short)(number ?? 0)).ToString());
                        pendingSkip = state.UnicodeSkip;
                        break;
                    case "par": case "sect": case "row": AddText("\r"); break;
                    case "line": AddText("\v"); break;
                    case "tab": case "cell": AddText("\t"); break;
                    case "page": AddText("\f"); break;
                    case "emdash": AddText("\u2014"); break;
                    case "endash": AddText("\u2013"); break;
                    case "lquote": AddText("\u2018"); break;
                    case "rquote": AddText("\u2019"); break;
                    case "ldblquote": AddText("\u201C"); break;
                    case "rdblquote": AddText("\u201D"); break;
                    case "bullet": AddText("\u2022"); break;
                }
            }
            FlushBytes();
            Flush();
            return runs;
        }

        private static Encoding EncodingFor(int charset, Encoding fallback)
        {
            int codePage;
            switch (charset)
            {
                case 128: codePage = 932; break;
                case 129: codePage = 949; break;
                case 134: codePage = 936; break;
                case 136: codePage = 950; break;
                default: return fallback;
            }
            try { return Encoding.GetEncoding(codePage); }
            catch (Exception) { return fallback; }
        }

        private static bool Same(CharFormat a, CharFormat b)
        {
            return a.Bold == b.Bold && a.Italic == b.Italic && a.Underline == b.Underline && a.Color == b.Color && a.Size == b.Size
                && a.NameAscii == b.NameAscii && a.NameOther == b.NameOther && a.NameFarEast == b.NameFarEast;
        }
    }
}
