using System;
using System.Collections.Generic;
using System.Drawing;
using Microsoft.Office.Interop.Word;

#pragma warning disable IDE0130
namespace PrideDor.WordAddIn.Services
#pragma warning restore IDE0130
{
    internal sealed class ImportableWordStyle
    {
        internal string Name { get; set; }
        internal string TypeName { get; set; }
        internal string FontName { get; set; }
        internal float FontSize { get; set; }
        internal bool Bold { get; set; }
        internal bool Italic { get; set; }
        internal Color Color { get; set; }
        internal bool BuiltIn { get; set; }
        internal bool InUse { get; set; }
        internal bool QuickStyle { get; set; }
        internal bool Visible { get; set; }
        internal int Priority { get; set; }
    }

    internal sealed partial class WordImportableStyleReader
    {
        internal IReadOnlyList<ImportableWordStyle> Read(Microsoft.Office.Interop.Word.Document document)
        {
            if (document == null) { throw new ArgumentNullException("document"); }
            return Read(document, document.FullName);
        }

        /// <summary>
        /// Built-in styles are listed only when required or actually used; custom styles also
        /// qualify when marked as quick styles.
        /// </summary>
        internal static bool ShouldIncludeStyle(bool required, bool actuallyUsed, bool builtIn, bool quickStyle)
        {
            return required || actuallyUsed || (!builtIn && quickStyle);
        }

        /// <summary>
        /// Picks between two styles competing for the same place; the higher score wins and a tie
        /// goes to the lower Priority number.
        /// </summary>
        private static bool IsPreferred(ImportableWordStyle candidate, ImportableWordStyle existing)
        {
            int candidateScore = GetPreferenceScore(candidate);
            int existingScore = GetPreferenceScore(existing);
            return candidateScore == existingScore
                ? candidate.Priority < existing.Priority
                : candidateScore > existingScore;
        }

        private static int GetPreferenceScore(ImportableWordStyle style)
        {
            // Weights are powers of two, so each flag outranks all lower flags combined: quick
            // style 8 beats visible, in use and custom together at 7.
            int score = 0;
            if (style.QuickStyle) { score += 8; }
            if (style.Visible) { score += 4; }
            if (style.InUse) { score += 2; }
            if (!style.BuiltIn) { score += 1; }
            return score;
        }

        private static string GetTypeName(WdStyleType type)
        {
            switch (type)
            {
                case WdStyleType.wdStyleTypeParagraph: return "段落";
                case WdStyleType.wdStyleTypeCharacter: return "字符";
                case WdStyleType.wdStyleTypeTable: return "表格";
                case WdStyleType.wdStyleTypeList: return "列表";
                case WdStyleType.wdStyleTypeLinked: return "链接";
                default: return "样式";
            }
        }
    }
}
