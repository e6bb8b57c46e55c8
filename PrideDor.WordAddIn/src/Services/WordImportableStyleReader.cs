/*
 * Builds the list of styles a document offers for import, with each style's type label, display
 * font and flags. Read combines three sources: the required-name map from WordStyleApplier, the
 * style names used by the package file at the given path from OpenXmlStyleUsageReader, and the
 * properties Word reports for each style through COM. Styles must pass ShouldIncludeStyle.
 * Duplicates by name are then merged, with IsPreferred deciding which copy stays.
 */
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
            // This overload reads style usage from the file at the document's FullName.
            return Read(document, document.FullName);
        }

        /// <summary>
        /// Lists the document's styles that can be imported: the catalog built-ins (required), the
        /// styles the package at path actually uses and the custom quick styles. Styles sharing a
        /// name are merged, keeping the preferred one in the place of the first.
        /// </summary>
        internal IReadOnlyList<ImportableWordStyle> Read(Microsoft.Office.Interop.Word.Document document, string path)
        {
            if (document == null) { throw new ArgumentNullException("document"); }

            // Keys are names as this document shows them, and values are matched against StyleMap
            // keys below.
            IReadOnlyDictionary<string, string> requiredNames = WordStyleApplier.CreateStyleNameMap(document);
            // The package names styles by their XML names ("heading 1"); the catalog ones are
            // turned into this document's local names so both spellings are found.
            HashSet<string> usedNames = new OpenXmlStyleUsageReader().ReadUsedStyleNames(path);
            foreach (KeyValuePair<string, string> required in requiredNames)
            {
                foreach (StyleMap map in StyleMap.All)
                {
                    // Example: if a required entry's value equals a StyleMap key whose XmlName is
                    // in the used set, the entry's local key is added too. A built-in style used
                    // under its XML name then also counts as used under its local name.
                    if (map.Key == required.Value && usedNames.Contains(map.XmlName)) { usedNames.Add(required.Key); }
                }
            }

            var result = new List<ImportableWordStyle>();
            // Keys use a current-culture, case-insensitive comparison, so names differing only in
            // case merge into one style.
            var indexByName = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            Styles styles = null;
            try
            {
                styles = document.Styles;
                int count = styles.Count;
                for (int index = 1; index <= count; index++)
                {
                    Style style = null;
                    try
                    {
                        // The index is passed as an object because the Styles indexer accepts
                        // either a number or a name.
                        object styleIndex = index;
                        style = styles[styleIndex];
                        string name = style.NameLocal;
                        if (string.IsNullOrWhiteSpace(name)) { continue; }
                        // The trimmed name is used for every later lookup and as the merge key.
                        name = name.Trim();
                        bool builtIn = style.BuiltIn;
                        bool quickStyle = style.QuickStyle;
                        bool inUse = usedNames.Contains(name);
                        // Example: a built-in quick style that is neither required nor used is
                        // left out, while a custom quick style is kept even if unused.
                        if (!ShouldIncludeStyle(requiredNames.ContainsKey(name), inUse, builtIn, quickStyle)) { continue; }

                        WdStyleType type = style.Type;
                        var candidate = new ImportableWordStyle
                        {
                            Name = name,
                            TypeName = GetTypeName(type),
                            BuiltIn = builtIn,
                            InUse = inUse,
                            QuickStyle = quickStyle,
                            Visible = style.Visibility && !style.Hidden,
                            Priority = style.Priority
                        };
                        // A COMException here skips the whole style through the catch below, even
                        // though the candidate was already built.
                        ReadFont(style, type, candidate);

                        int existing;
                        // The first style with a name fixes its position in the list. A later
                        // duplicate only replaces it in place when preferred.
                        if (!indexByName.TryGetValue(name, out existing))
                        {
                            indexByName.Add(name, result.Count);
                            result.Add(candidate);
                        }
                        else if (IsPreferred(candidate, result[existing]))
                        {
                            result[existing] = candidate;
                        }
                    }
                    catch (System.Runtime.InteropServices.COMException)
                    {
                        // A style Word cannot describe is not offered for import.
                    }
                    finally
                    {
                        ComRelease.Final(style);
                    }
                }
            }
            finally
            {
                ComRelease.Final(styles);
            }

            return result.AsReadOnly();
        }

        /// <summary>
        /// The font is shown for paragraph, character and linked styles only; table and list styles
        /// are listed without one.
        /// </summary>
        private static void ReadFont(Style style, WdStyleType type, ImportableWordStyle target)
        {
            if (type == WdStyleType.wdStyleTypeTable || type == WdStyleType.wdStyleTypeList) { return; }

            Microsoft.Office.Interop.Word.Font font = null;
            try
            {
                font = style.Font;
                target.FontName = string.IsNullOrWhiteSpace(font.NameFarEast) ? font.Name : font.NameFarEast;
                target.FontSize = font.Size;
                // Word reports True as -1; a mixed value (9999999) counts as off here.
                int bold = font.Bold, italic = font.Italic;
                target.Bold = bold == -1 || bold == 1;
                target.Italic = italic == -1 || italic == 1;
                int color = (int)font.Color;
                // FromOle reads the value as an OLE color in 0x00BBGGRR order. Undefined and
                // automatic colors become Color.Empty, meaning no explicit color.
                target.Color = color == (int)WdConstants.wdUndefined || color == (int)WdColor.wdColorAutomatic ? Color.Empty : ColorTranslator.FromOle(color);
            }
            finally
            {
                ComRelease.Final(font);
            }
        }

        internal static bool ShouldIncludeStyle(bool required, bool actuallyUsed, bool builtIn, bool quickStyle)
        {
            // Required or used styles always pass; otherwise only custom styles marked as quick
            // styles do.
            return required || actuallyUsed || (!builtIn && quickStyle);
        }

        private static bool IsPreferred(ImportableWordStyle candidate, ImportableWordStyle existing)
        {
            int candidateScore = GetPreferenceScore(candidate);
            int existingScore = GetPreferenceScore(existing);
            // The higher score wins. On a tie the lower Priority number wins, and equal priorities
            // keep the existing copy.
            return candidateScore == existingScore
                ? candidate.Priority < existing.Priority
                : candidateScore > existingScore;
        }

        private static int GetPreferenceScore(ImportableWordStyle style)
        {
            // The weights act like bits, so one flag outweighs all lower ones together: a quick
            // style (8) beats a visible, used custom style (4 + 2 + 1 = 7). Example: a visible,
            // used custom quick style scores 15.
            int score = 0;
            if (style.QuickStyle) { score += 8; }
            if (style.Visible) { score += 4; }
            if (style.InUse) { score += 2; }
            if (!style.BuiltIn) { score += 1; }
            return score;
        }

        private static string GetTypeName(WdStyleType type)
        {
            // Maps each Word style type to a fixed display label, with a generic label for any
            // other value.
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
