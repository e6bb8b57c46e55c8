// Stand-in for Word's Find: plain-text search (with Word's ^ codes) in its range's part of the
// story, optionally restricted to a paragraph or character style, with replace.
using System;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Word
{
    public partial class Find
    {
        private readonly Range parent;
        private object style;

        internal Find(Range parent) { this.parent = parent; }

        public string Text { get; set; } = string.Empty;
        public bool Forward { get; set; } = true;
        public WdFindWrap Wrap { get; set; } = WdFindWrap.wdFindStop;
        public bool MatchCase { get; set; }
        public bool MatchWholeWord { get; set; }
        /// <summary>
        /// Stored but never used by the search, so a pattern is always matched as plain text with ^
        /// codes; Word reads Text as a wildcard pattern when this is true.
        /// </summary>
        public bool MatchWildcards { get; set; }
        public bool Format { get; set; }

        public void ClearFormatting() { style = null; }

        public void set_Style(ref object Style) { style = Style; }

        private static bool Given(object value) { return !Range.IsMissing(value); }

        /// <summary>
        /// Searches like Word's Find.Execute. Without a replace, a hit moves the parent range onto
        /// it. Replace: 1 replaces the first hit (the range then covers the new text), 2 replaces all.
        /// </summary>
        public bool Execute(
            object FindText = null, object MatchCase = null, object MatchWholeWord = null, object MatchWildcards = null,
            object MatchSoundsLike = null, object MatchAllWordForms = null, object Forward = null, object Wrap = null,
            object Format = null, object ReplaceWith = null, object Replace = null, object MatchKashida = null,
            object MatchDiacritics = null, object MatchAlefHamza = null, object MatchControl = null)
        {
            // MatchSoundsLike, MatchAllWordForms and the arguments from MatchKashida on are
            // ignored here, unlike Word, which applies MatchSoundsLike and MatchAllWordForms to
            // the search.
            if (Given(FindText)) { Text = Convert.ToString(FindText); }
            if (Given(MatchCase)) { this.MatchCase = Convert.ToBoolean(MatchCase); }
            if (Given(MatchWholeWord)) { this.MatchWholeWord = Convert.ToBoolean(MatchWholeWord); }
            if (Given(MatchWildcards)) { this.MatchWildcards = Convert.ToBoolean(MatchWildcards); }
            if (Given(Forward)) { this.Forward = Convert.ToBoolean(Forward); }
            if (Given(Wrap)) { this.Wrap = (WdFindWrap)Convert.ToInt32(Wrap); }
            if (Given(Format)) { this.Format = Convert.ToBoolean(Format); }
            string replacement = Given(ReplaceWith) ? Convert.ToString(ReplaceWith) : null;
            int replaceMode = Given(Replace) ? Convert.ToInt32(Replace) : 0;
            if (replacement == null) { replaceMode = 0; }

            var model = parent.Model;
            var pattern = Parse(Text ?? string.Empty);
            string styleName = null;
            if (this.Format && style != null) { styleName = style is Style s ? s.NameLocal : parent.Doc.StyleFromArgument(style).Name; }
            if (pattern.Count == 0 && styleName == null) { return false; }

            int regionStart = parent.Start, regionEnd = parent.End;
            if (regionStart == regionEnd)
            {
                if (this.Forward) { regionEnd = model.Length; } else { regionStart = 0; }
            }
            bool wrap = this.Wrap == WdFindWrap.wdFindContinue;

            // Replace all works only inside the region and never wraps, even with wdFindContinue;
            // Word, with a collapsed range and wdFindContinue, replaces through the whole story.
            if (replaceMode == 2)
            {
                bool any = false;
                using (model.Change())
                {
                    var work = new Range(parent.Doc, regionStart, regionEnd);
                    int from = work.Start;
                    while (true)
                    {
                        var hit = Search(model, pattern, styleName, from, work.End, true);
                        if (hit == null) { break; }
                        any = true;
                        int written = ReplaceAt(hit.Value.Start, hit.Value.End, replacement);
                        from = hit.Value.Start + written;
                        if (written == 0 && hit.Value.End == hit.Value.Start) { from++; }
                        if (from > work.End) { break; }
                    }
                }
                return any;
            }

            var found = Search(model, pattern, styleName, regionStart, regionEnd, this.Forward);
            if (found == null && wrap)
            {
                found = this.Forward
                    ? Search(model, pattern, styleName, 0, regionStart, true)
                    : Search(model, pattern, styleName, regionEnd, model.Length, false);
            }
            if (found == null) { return false; }
            if (replaceMode == 1)
            {
                using (model.Change())
                {
                    int written = ReplaceAt(found.Value.Start, found.Value.End, replacement);
                    parent.SetSpan(found.Value.Start, found.Value.Start + written);
                }
                return true;
            }
            parent.SetSpan(found.Value.Start, found.Value.End);
            return true;
        }

        private int ReplaceAt(int start, int end, string replacement)
        {
            var model = parent.Model;
            string foundText = model.Text(start, end);
            var text = new System.Text.StringBuilder();
            foreach (var token in Parse(replacement))
            {
                if (token.Kind == TokenKind.FoundText) { text.Append(foundText); }
                else { text.Append(token.C); }
            }
            var target = new Range(parent.Doc, start, end);
            target.Text = text.ToString();
            return target.End - target.Start;
        }

        // ---- pattern ----

        private enum TokenKind { Literal, AnyChar, AnyDigit, AnyLetter, FoundText }

        private struct Token
        {
            public TokenKind Kind;
            public char C;
            public Token(TokenKind kind, char c) { Kind = kind; C = c; }
        }

        /// <summary>Word's ^ codes: ^p ^t ^l ^m ^s ^^ ^? ^# ^$ ^& ^nnn.</summary>
        private static List<Token> Parse(string text)
        {
            var tokens = new List<Token>();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '^' || i + 1 >= text.Length) { tokens.Add(new Token(TokenKind.Literal, c)); continue; }
                char code = text[++i];
                switch (code)
                {
                    case 'p': tokens.Add(new Token(TokenKind.Literal, '\r')); break;
                    case 't': tokens.Add(new Token(TokenKind.Literal, '\t')); break;
                    case 'l': tokens.Add(new Token(TokenKind.Literal, '\v')); break;
                    case 'm': tokens.Add(new Token(TokenKind.Literal, '\f')); break;
                    case 's': tokens.Add(new Token(TokenKind.Literal, '\u00A0')); break;
                    case '~': tokens.Add(new Token(TokenKind.Literal, '\u001E')); break;
                    case '-': tokens.Add(new Token(TokenKind.Literal, '\u001F')); break;
                    case '^': tokens.Add(new Token(TokenKind.Literal, '^')); break;
                    case '?': tokens.Add(new Token(TokenKind.AnyChar, '?')); break;
                    case '#': tokens.Add(new Token(TokenKind.AnyDigit, '#')); break;
                    case '$': tokens.Add(new Token(TokenKind.AnyLetter, '$')); break;
                    case '&': tokens.Add(new Token(TokenKind.FoundText, '&')); break;
                    default:
                        if (char.IsDigit(code))
                        {
                            int number = code - '0';
                            while (i + 1 < text.Length && char.IsDigit(text[i + 1]) && number < 1000) { number = number * 10 + (text[++i] - '0'); }
                            tokens.Add(new Token(TokenKind.Literal, (char)number));
                        }
                        else
                        {
                            tokens.Add(new Token(TokenKind.Literal, '^'));
                            tokens.Add(new Token(TokenKind.Literal, code));
                        }
                        break;
                }
            }
            return tokens;
        }

        private bool CharMatches(DocModel model, int index, Token token)
        {
            char c = model.Chars[index].C;
            switch (token.Kind)
            {
                case TokenKind.AnyChar: return c != '\r' && c != '\a';
                case TokenKind.AnyDigit: return char.IsDigit(c);
                case TokenKind.AnyLetter: return char.IsLetter(c);
            }
            // A paragraph mark never matches the '\r' of a cell or row end mark.
            if (token.C == '\r' && c == '\r' && model.IsStructureMark(index)) { return false; }
            if (c == token.C) { return true; }
            return !MatchCase && char.ToUpperInvariant(c) == char.ToUpperInvariant(token.C);
        }

        private static bool IsWordChar(char c) { return char.IsLetterOrDigit(c) || c == '_'; }

        private bool StyleMatches(DocModel model, int index, string styleName)
        {
            if (styleName == null) { return true; }
            var ch = model.Chars[index];
            if (string.Equals(ch.F.CharStyle, styleName, StringComparison.OrdinalIgnoreCase)) { return true; }
            var mark = model.ParagraphMark(index);
            return string.Equals(mark?.P?.Style ?? "Normal", styleName, StringComparison.OrdinalIgnoreCase);
        }

        private (int Start, int End)? Search(DocModel model, List<Token> pattern, string styleName, int from, int to, bool forward)
        {
            from = Math.Max(0, from);
            to = Math.Min(to, model.Length);
            if (pattern.Count == 0)
            {
                // Formatting only: the first run of characters in the style.
                if (forward)
                {
                    for (int i = from; i < to; i++)
                    {
                        if (!StyleMatches(model, i, styleName)) { continue; }
                        int e = i + 1;
                        while (e < to && StyleMatches(model, e, styleName)) { e++; }
                        return (i, e);
                    }
                }
                else
                {
                    for (int i = to - 1; i >= from; i--)
                    {
                        if (!StyleMatches(model, i, styleName)) { continue; }
                        int s = i;
                        while (s > from && StyleMatches(model, s - 1, styleName)) { s--; }
                        return (s, i + 1);
                    }
                }
                return null;
            }
            int length = pattern.Count;
            if (forward)
            {
                for (int i = from; i + length <= to; i++)
                {
                    if (MatchAt(model, pattern, styleName, i)) { return (i, i + length); }
                }
            }
            else
            {
                for (int i = to - length; i >= from; i--)
                {
                    if (MatchAt(model, pattern, styleName, i)) { return (i, i + length); }
                }
            }
            return null;
        }

        private bool MatchAt(DocModel model, List<Token> pattern, string styleName, int at)
        {
            for (int k = 0; k < pattern.Count; k++)
            {
                if (!CharMatches(model, at + k, pattern[k]) || !StyleMatches(model, at + k, styleName)) { return false; }
            }
            if (MatchWholeWord)
            {
                int end = at + pattern.Count;
                if (at > 0 && IsWordChar(model.Chars[at - 1].C) && IsWordChar(model.Chars[at].C)) { return false; }
                if (end < model.Length && IsWordChar(model.Chars[end].C) && IsWordChar(model.Chars[end - 1].C)) { return false; }
            }
            return true;
        }
    }
}
