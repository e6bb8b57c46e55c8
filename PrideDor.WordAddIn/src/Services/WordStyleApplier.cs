/*
 * Writes catalog style definitions into a Word document and makes styles visible in the Home
 * Styles gallery. ImportStyles checks its inputs, uses Organizer copy to bring the selected styles
 * and those they depend on from a saved reference file into the saved target file, then writes the
 * definition values onto the catalog built-ins. It then promotes each selected name into the
 * gallery and returns the names it found. A second path walks main-story paragraphs outside tables
 * whose style is a catalog built-in, either counting them per key or resetting their direct
 * formatting. COM objects held in locals are released in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Word = Microsoft.Office.Interop.Word;
using PrideDorStyleCatalog = PrideDor.WordAddIn.Core.Styles.StyleCatalog;
using PrideDor.WordAddIn.Core.Styles;

namespace PrideDor.WordAddIn.Services;

internal sealed partial class WordStyleApplier
{
    /// <summary>
    /// Word's wdUndefined value, which a format property reports when a range mixes values; a
    /// definition holding it cannot be written back.
    /// </summary>
    private const int Undefined = 9999999;
    /// <summary>
    /// Cap on the priority given to styles outside the catalog.
    /// </summary>
    private const int MaximumGalleryPriority = 99;

    internal IReadOnlyList<string> ImportBuiltInStyles(
        Word.Document document,
        IReadOnlyList<StyleDefinition> definitions)
    {
        if (document is null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        ValidateDefinitions(definitions);
        ApplyDefinitions(document, definitions);
        // Every definition name is promoted; no file copy takes place on this path.
        return PromoteBuiltInStyles(document, definitions, GetDefinitionNames(definitions));
    }

    /// <summary>
    /// Copies from the reference file with every definition's display name selected.
    /// </summary>
    internal IReadOnlyList<string> ImportBuiltInStyles(
        Word.Application application,
        string? referencePath,
        Word.Document document,
        IReadOnlyList<StyleDefinition> definitions)
        => ImportStyles(application, referencePath, document, definitions, GetDefinitionNames(definitions));

    internal IReadOnlyList<string> ImportStyles(
        Word.Application application,
        string? referencePath,
        Word.Document document,
        IReadOnlyList<StyleDefinition> definitions,
        IReadOnlyList<string> selectedStyleNames)
    {
        if (application is null)
        {
            throw new ArgumentNullException(nameof(application));
        }

        // Both files must exist on disk because OrganizerCopy works between file paths, not
        // between open Document objects.
        if (string.IsNullOrWhiteSpace(referencePath) || !System.IO.File.Exists(referencePath))
        {
            throw new ArgumentException("参考文件不存在。", nameof(referencePath));
        }

        if (document is null)
        {
            throw new ArgumentNullException(nameof(document));
        }
        ValidateDefinitions(definitions);

        if (selectedStyleNames is null || selectedStyleNames.Count == 0)
        {
            throw new InvalidOperationException("请至少选择一个要导入的样式。 ");
        }

        // Names are matched case-insensitively under the current culture; a blank or repeated name
        // aborts before any copy.
        var selected = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        for (var index = 0; index < selectedStyleNames.Count; index++)
        {
            var value = selectedStyleNames[index];
            if (string.IsNullOrWhiteSpace(value) || !selected.Add(value))
            {
                throw new InvalidOperationException("所选样式包含空名称或重复项。 ");
            }
        }

        // The target's saved path is the copy destination, so an unsaved document has no file to
        // copy into.
        var destination = document.FullName;
        if (string.IsNullOrWhiteSpace(destination) || !System.IO.File.Exists(destination))
        {
            throw new InvalidOperationException("当前文档尚未保存，无法复制完整样式。 ");
        }

        // Reads the reference file to add the styles the selection depends on; the map turns
        // catalog display names into their XML names, such as "heading 1", under which they appear
        // in the file.
        var styleNames = new OpenXmlStyleUsageReader()
            .ReadStyleNamesWithDependencies(
                referencePath,
                selectedStyleNames,
                CreateXmlStyleNameMap(definitions));
        // Copies run one at a time; a COM failure stops the loop, leaves earlier copies in place,
        // and is rethrown with the style name.
        for (var index = 0; index < styleNames.Count; index++)
        {
            var name = styleNames[index];
            try
            {
                application.OrganizerCopy(
                    referencePath,
                    destination,
                    name,
                    Word.WdOrganizerObject.wdOrganizerObjectStyles);
            }
            catch (COMException exception)
            {
                throw new InvalidOperationException(
                    $"无法完整复制样式“{name}”。请确认参考文件未损坏后重试。",
                    exception);
            }
        }

        // Definition values are written after the copies, so for the catalog built-ins they
        // override what OrganizerCopy brought in.
        ApplySelectedBuiltInDefinitions(document, definitions, selected);

        // Promotion uses the caller's list in its order, not the dependency-expanded list, so
        // dependencies are copied but not put in the gallery.
        return PromoteBuiltInStyles(document, definitions, selectedStyleNames);
    }

    /// <summary>
    /// Writes every definition onto its built-in style in this document; nothing is copied from a
    /// file and nothing is promoted. A bad set throws before any style is touched.
    /// </summary>
    internal void ApplyDefinitions(
        Word.Document document,
        IReadOnlyList<StyleDefinition> definitions)
    {
        if (document is null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        ValidateDefinitions(definitions);
        ApplySelectedBuiltInDefinitions(
            document,
            definitions,
            new HashSet<string>(GetDefinitionNames(definitions), StringComparer.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// Writes the definitions whose display name is selected onto the document's built-in styles
    /// of their keys; the others are left as they are.
    /// </summary>
    private static void ApplySelectedBuiltInDefinitions(
        Word.Document document,
        IReadOnlyList<StyleDefinition> definitions,
        ISet<string> selectedStyleNames)
    {
        Word.Styles? styles = null;
        try
        {
            styles = document.Styles;
            for (var index = 0; index < definitions.Count; index++)
            {
                var definition = definitions[index];
                // Display names are trimmed before lookup, the same normalization the selection
                // names get elsewhere.
                if (!selectedStyleNames.Contains(NormalizeStyleName(definition.DisplayName)))
                {
                    continue;
                }

                Word.Style? style = null;
                Word.Font? font = null;
                Word.ParagraphFormat? paragraph = null;
                try
                {
                    // The built-in style is fetched by enumeration, so the lookup works whatever
                    // the style is called in the user's Word language.
                    object builtIn = StyleMap.GetBuiltIn(definition.Key);
                    style = styles[builtIn];
                    // ApplyDefinition assigns the font and paragraph objects through out
                    // parameters before setting anything, so this finally still releases them if a
                    // setter throws partway.
                    ApplyDefinition(style, definition, out font, out paragraph);
                }
                finally
                {
                    ComRelease.Final(paragraph);
                    ComRelease.Final(font);
                    ComRelease.Final(style);
                }
            }
        }
        finally
        {
            ComRelease.Final(styles);
        }
    }

    /// <summary>
    /// Puts the selected styles in the gallery: catalog styles take their fixed slots, the others
    /// follow in selection order. Returns the names promoted; a name the document does not hold
    /// is left out.
    /// </summary>
    private static IReadOnlyList<string> PromoteBuiltInStyles(
        Word.Document document,
        IReadOnlyList<StyleDefinition> definitions,
        IReadOnlyList<string> selectedStyleNames)
    {
        // A later definition with the same trimmed display name replaces an earlier one.
        var keysByName = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
        for (var index = 0; index < definitions.Count; index++)
        {
            keysByName[NormalizeStyleName(definitions[index].DisplayName)] = definitions[index].Key;
        }

        var promoted = new List<string>(selectedStyleNames.Count);
        var seen = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        var additionalIndex = 0;
        Word.Styles? styles = null;
        try
        {
            styles = document.Styles;
            for (var index = 0; index < selectedStyleNames.Count; index++)
            {
                var name = NormalizeStyleName(selectedStyleNames[index]);
                if (name.Length == 0 || !seen.Add(name))
                {
                    continue;
                }

                Word.Style? style = null;
                try
                {
                    var isCatalogStyle = keysByName.TryGetValue(name, out var key);
                    // Catalog names are fetched by built-in enumeration and get their fixed
                    // priority; other names are fetched by text. additionalIndex advances only
                    // after a lookup succeeds, so a missing name does not use up a slot.
                    object styleIndex = isCatalogStyle ? StyleMap.GetBuiltIn(key!) : name;
                    style = styles[styleIndex];
                    PromoteStyleToGallery(
                        style,
                        isCatalogStyle ? GetGalleryPriority(key!) : GetAdditionalGalleryPriority(additionalIndex++));
                    // A found name is reported even if some gallery setters failed silently.
                    promoted.Add(name);
                }
                catch (COMException)
                {
                    // The style is not in the document (its copy did not arrive): not reported.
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

        return promoted.AsReadOnly();
    }

    /// <summary>
    /// Counts the named styles that show in Home → Styles; names the document does not hold and
    /// repeats are not counted.
    /// </summary>
    internal int CountStylesAvailableInHomeGallery(
        Word.Document document,
        IReadOnlyList<string> styleNames)
    {
        if (document is null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        if (styleNames is null)
        {
            throw new ArgumentNullException(nameof(styleNames));
        }

        var count = 0;
        var seen = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        Word.Styles? styles = null;
        try
        {
            styles = document.Styles;
            for (var index = 0; index < styleNames.Count; index++)
            {
                var name = NormalizeStyleName(styleNames[index]);
                if (name.Length == 0 || !seen.Add(name))
                {
                    continue;
                }

                Word.Style? style = null;
                try
                {
                    // Lookup is by name text; a COMException for a name the document lacks just
                    // skips it.
                    object styleIndex = name;
                    style = styles[styleIndex];
                    if (IsStyleAvailableInHomeGallery(style))
                    {
                        count++;
                    }
                }
                catch (COMException)
                {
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

        return count;
    }

    /// <summary>
    /// Maps the local name of each catalog built-in style in this document (e.g. "标题 1" in a
    /// Chinese Word) to its catalog key; a style the document lacks is left out.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> CreateStyleNameMap(Word.Document document)
    {
        var mapping = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
        Word.Styles? styles = null;
        try
        {
            styles = document.Styles;
            // Each catalog entry is tried by enumeration, and a built-in the document cannot
            // return is skipped through the COMException catch.
            for (var index = 0; index < StyleMap.All.Count; index++)
            {
                Word.Style? style = null;
                try
                {
                    object builtIn = StyleMap.All[index].BuiltIn;
                    style = styles[builtIn];
                    var name = NormalizeStyleName(style.NameLocal);
                    if (name.Length > 0)
                    {
                        mapping[name] = StyleMap.All[index].Key;
                    }
                }
                catch (COMException)
                {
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

        return mapping;
    }

    private static IReadOnlyDictionary<string, string> CreateXmlStyleNameMap(
        IReadOnlyList<StyleDefinition> definitions)
    {
        var mapping = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
        // Maps each definition's untrimmed display name to the XML name of its key's built-in; a
        // key not in StyleMap yields no entry.
        for (var definitionIndex = 0; definitionIndex < definitions.Count; definitionIndex++)
        {
            var definition = definitions[definitionIndex];
            for (var mapIndex = 0; mapIndex < StyleMap.All.Count; mapIndex++)
            {
                var map = StyleMap.All[mapIndex];
                if (string.Equals(map.Key, definition.Key, StringComparison.Ordinal))
                {
                    mapping[definition.DisplayName] = map.XmlName;
                    break;
                }
            }
        }

        return mapping;
    }

    /// <summary>
    /// Swallows the COM and argument errors a gallery setter can raise, so one refused property
    /// does not stop the others.
    /// </summary>
    private static void TrySetGalleryProperty(Action setter)
    {
        try
        {
            setter();
        }
        catch (COMException)
        {
        }
        catch (ArgumentException)
        {
        }
    }

    /// <summary>
    /// Unlocks the style, clears both hiding flags so it shows without first being used, makes it
    /// visible, then sets its priority and quick-style flag.
    /// </summary>
    private static void PromoteStyleToGallery(Word.Style style, int priority)
    {
        TrySetGalleryProperty(() => style.Locked = false);
        TrySetGalleryProperty(() => style.Hidden = false);
        TrySetGalleryProperty(() => style.UnhideWhenUsed = false);
        TrySetGalleryProperty(() => style.Visibility = true);
        TrySetGalleryProperty(() => style.Priority = priority);
        TrySetGalleryProperty(() => style.QuickStyle = true);
    }

    /// <summary>
    /// Null or whitespace becomes empty, which callers treat as a name to skip.
    /// </summary>
    private static string NormalizeStyleName(string? name)
        => string.IsNullOrWhiteSpace(name) ? string.Empty : name!.Trim();

    private static IReadOnlyList<string> GetDefinitionNames(
        IReadOnlyList<StyleDefinition> definitions)
    {
        if (definitions is null)
        {
            throw new ArgumentNullException(nameof(definitions));
        }

        // A null entry or blank display name throws; names are kept untrimmed here.
        var names = new List<string>(definitions.Count);
        for (var index = 0; index < definitions.Count; index++)
        {
            var name = definitions[index]?.DisplayName;
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new InvalidOperationException("参考文件包含未命名样式。 ");
            }

            names.Add(name!);
        }

        return names.AsReadOnly();
    }

    internal static int GetGalleryPriority(string key)
    {
        // Fixed gallery order: Normal first, then headings 1 to 4 in priorities 2 to 5.
        return key switch
        {
            "Normal" => 1,
            "Heading1" => 2,
            "Heading2" => 3,
            "Heading3" => 4,
            "Heading4" => 5,
            _ => throw new ArgumentException($"未知样式键：{key}", nameof(key))
        };
    }

    internal static int GetAdditionalGalleryPriority(int zeroBasedIndex)
    {
        if (zeroBasedIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(zeroBasedIndex));
        }

        // With N catalog keys, index 0 gets N + 1 and index 2 gets N + 3, and every index from 98
        // − N upward gets 99.
        return Math.Min(
            MaximumGalleryPriority,
            PrideDorStyleCatalog.Keys.Count + 1 + zeroBasedIndex);
    }

    private static bool IsStyleAvailableInHomeGallery(Word.Style style)
    {
        // Counts only paragraph, character or linked styles that are quick styles, not hidden and
        // not unhide-when-used, which are the flags PromoteStyleToGallery sets.
        var type = style.Type;
        return (
                type == Word.WdStyleType.wdStyleTypeParagraph ||
                type == Word.WdStyleType.wdStyleTypeCharacter ||
                type == Word.WdStyleType.wdStyleTypeLinked
            ) &&
            style.QuickStyle &&
            !style.Hidden &&
            !style.UnhideWhenUsed;
    }

    internal IReadOnlyDictionary<string, int> CountAffectedParagraphs(Word.Document document)
    {
        if (document is null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        // Every catalog key starts at zero, so keys with no matching paragraphs still appear in
        // the result.
        var counts = CreateEmptyCounts();
        VisitTargetParagraphs(
            document,
            (paragraph, key) => counts[key]++);
        return counts;
    }

    internal void NormalizeTargetParagraphs(Word.Document document)
    {
        if (document is null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        VisitTargetParagraphs(document, (paragraph, key) =>
        {
            Word.ParagraphFormat? paragraphFormat = null;
            Word.Range? range = null;
            Word.Font? font = null;
            try
            {
                paragraphFormat = paragraph.Format;
                // Paragraph formatting is reset on every visited paragraph, while font formatting
                // is reset only on non-Normal ones, so character formatting inside Normal
                // paragraphs is kept.
                paragraphFormat.Reset();

                if (!string.Equals(key, "Normal", StringComparison.Ordinal))
                {
                    range = paragraph.Range;
                    font = range.Font;
                    font.Reset();
                }
            }
            finally
            {
                ComRelease.Final(font);
                ComRelease.Final(range);
                ComRelease.Final(paragraphFormat);
            }
        });
    }

    private static void VisitTargetParagraphs(
        Word.Document document,
        Action<Word.Paragraph, string> visitor)
    {
        // Local style names are resolved once per walk, not per paragraph.
        var styleNames = CreateStyleNameMap(document);
        Word.Range? story = null;
        Word.Paragraphs? paragraphs = null;
        Word.Paragraph? paragraph = null;
        Word.Range? paragraphRange = null;
        Word.Style? style = null;

        try
        {
            // Only the main text story is walked; headers, footers, notes and text boxes are not.
            story = document.StoryRanges[Word.WdStoryType.wdMainTextStory];
            paragraphs = story.Paragraphs;

            // The count is read once, and paragraphs are fetched by 1-based index.
            var total = paragraphs.Count;
            for (var position = 1; position <= total; position++)
            {
                try
                {
                    paragraph = paragraphs[position];
                    paragraphRange = paragraph.Range;
                    // Paragraphs inside tables are skipped.
                    if (paragraphRange.Information[Word.WdInformation.wdWithInTable])
                    {
                        continue;
                    }

                    // get_Style returns an object; anything that is not a Style becomes null and
                    // the paragraph is skipped.
                    style = paragraphRange.get_Style() as Word.Style;
                    var key = GetKeyForStyle(style, styleNames);
                    if (key is not null)
                    {
                        visitor(paragraph, key);
                    }
                }
                finally
                {
                    // Each object is nulled after release so the outer finally does not release it
                    // a second time.
                    ComRelease.Final(style);
                    style = null;
                    ComRelease.Final(paragraphRange);
                    paragraphRange = null;
                    ComRelease.Final(paragraph);
                    paragraph = null;
                }
            }
        }
        finally
        {
            ComRelease.Final(style);
            ComRelease.Final(paragraphRange);
            ComRelease.Final(paragraph);
            ComRelease.Final(paragraphs);
            ComRelease.Final(story);
        }
    }

    private static string? GetKeyForStyle(
        Word.Style? style,
        IReadOnlyDictionary<string, string> styleNames)
    {
        if (style is null)
        {
            return null;
        }

        var name = style.NameLocal;
        // Case-insensitive exact match on the local name; a style outside the catalog gives null.
        return name is not null && styleNames.TryGetValue(name, out var key)
            ? key
            : null;
    }

    private static Dictionary<string, int> CreateEmptyCounts()
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var index = 0; index < PrideDorStyleCatalog.Keys.Count; index++)
        {
            counts.Add(PrideDorStyleCatalog.Keys[index], 0);
        }

        return counts;
    }

    private static void ApplyDefinition(
        Word.Style style,
        StyleDefinition definition,
        out Word.Font font,
        out Word.ParagraphFormat paragraph)
    {
        font = style.Font;
        paragraph = style.ParagraphFormat;

        font.NameAscii = definition.FontNameAscii;
        font.NameFarEast = definition.FontNameFarEast;
        font.Size = definition.FontSize;
        font.Bold = definition.Bold;
        font.Italic = definition.Italic;
        // Color, underline, alignment and line-spacing rule are stored as ints and cast straight
        // to Word's enums.
        font.Color = (Word.WdColor)definition.FontColor;
        font.Underline = (Word.WdUnderline)definition.Underline;

        paragraph.Alignment = (Word.WdParagraphAlignment)definition.Alignment;
        paragraph.LeftIndent = definition.LeftIndent;
        paragraph.RightIndent = definition.RightIndent;
        paragraph.FirstLineIndent = definition.FirstLineIndent;
        paragraph.LineSpacing = definition.LineSpacing;
        paragraph.LineSpacingRule = (Word.WdLineSpacing)definition.LineSpacingRule;
        paragraph.SpaceBefore = definition.SpaceBefore;
        paragraph.SpaceAfter = definition.SpaceAfter;
        paragraph.KeepWithNext = definition.KeepWithNext;
        paragraph.KeepTogether = definition.KeepTogether;
        paragraph.PageBreakBefore = definition.PageBreakBefore;
        paragraph.WidowControl = definition.WidowControl;

        // These are the definition's own gallery settings; promotion afterwards overwrites
        // priority and visibility for selected names.
        style.QuickStyle = definition.QuickStyle;
        style.Priority = definition.Priority;
        style.Visibility = definition.Visibility;
    }

    private static void ValidateDefinitions(IReadOnlyList<StyleDefinition> definitions)
    {
        if (definitions is null)
        {
            throw new ArgumentNullException(nameof(definitions));
        }

        // The set must hold exactly one definition per catalog key, with no null, no repeated key
        // and no field equal to Undefined.
        if (definitions.Count != PrideDorStyleCatalog.Keys.Count)
        {
            throw new ArgumentException("必须提供五类完整样式。", nameof(definitions));
        }

        var keys = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < definitions.Count; index++)
        {
            var definition = definitions[index];
            if (definition is null || !keys.Add(definition.Key))
            {
                throw new ArgumentException("样式集合包含空项或重复项。", nameof(definitions));
            }

            if (
                definition.Bold == Undefined ||
                definition.Italic == Undefined ||
                definition.FontColor == Undefined ||
                definition.Underline == Undefined ||
                definition.Alignment == Undefined ||
                definition.LineSpacingRule == Undefined ||
                definition.KeepWithNext == Undefined ||
                definition.KeepTogether == Undefined ||
                definition.PageBreakBefore == Undefined ||
                definition.WidowControl == Undefined
            )
            {
                throw new InvalidOperationException(
                    $"{definition.DisplayName} 含有未定义格式，已停止应用。 ");
            }

            // GetBuiltIn makes an unmapped key throw here, before any style is changed.
            _ = StyleMap.GetBuiltIn(definition.Key);
        }
    }
}
