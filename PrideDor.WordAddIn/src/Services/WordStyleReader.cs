/*
 * Reads the target document's built-in catalog styles into StyleDefinition records, one per
 * catalog key in catalog order. Read holds the Styles collection across the loop and hands it to
 * ReadDefinition, which looks up the key's built-in style, copies its font, paragraph and gallery
 * settings, and releases each COM object it took. A style the document lacks yields null and is
 * skipped, so a short list then fails the count check in WordStyleApplier.ValidateDefinitions.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Word = Microsoft.Office.Interop.Word;
using PrideDor.WordAddIn.Core.Styles;

namespace PrideDor.WordAddIn.Services;

internal sealed partial class WordStyleReader
{
    /// <summary>
    /// Reads one definition per catalog key, in catalog order, from the document's built-in
    /// styles. Values are kept as Word reports them, so a mixed setting (9999999) reaches
    /// validation; a style the document lacks is left out and the list comes back short.
    /// </summary>
    internal IReadOnlyList<StyleDefinition> Read(Word.Document document)
    {
        if (document is null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        var definitions = new List<StyleDefinition>(StyleCatalog.Keys.Count);
        Word.Styles? styles = null;
        try
        {
            styles = document.Styles;
            for (var index = 0; index < StyleCatalog.Keys.Count; index++)
            {
                var definition = ReadDefinition(styles, StyleCatalog.Keys[index]);
                if (definition is not null)
                {
                    definitions.Add(definition);
                }
            }
        }
        finally
        {
            // Runs even when a ReadDefinition call throws partway through the loop, so the
            // collection is still released.
            ComRelease.Final(styles);
        }

        return definitions.AsReadOnly();
    }

    /// <summary>
    /// Reads the fields that WordStyleApplier.ApplyDefinition writes; null when the document has
    /// no such style.
    /// </summary>
    private static StyleDefinition? ReadDefinition(Word.Styles styles, string key)
    {
        Word.Style? style = null;
        Word.Font? font = null;
        Word.ParagraphFormat? paragraph = null;
        try
        {
            // Lookup of the key sits outside the inner try, so any exception it raises propagates;
            // only a COMException from the indexer is read as a missing style.
            object builtIn = StyleMap.GetBuiltIn(key);
            try
            {
                style = styles[builtIn];
            }
            catch (COMException)
            {
                // The outer finally still runs and passes the still-null font and paragraph to
                // Final.
                return null;
            }

            font = style.Font;
            paragraph = style.ParagraphFormat;
            // DisplayName takes the local style name, so in a localized Word it is that language's
            // name, which later selection matching compares against.
            return new StyleDefinition
            {
                Key = key,
                DisplayName = style.NameLocal,
                FontNameAscii = font.NameAscii,
                FontNameFarEast = font.NameFarEast,
                FontSize = font.Size,
                Bold = font.Bold,
                Italic = font.Italic,
                FontColor = (int)font.Color,
                Underline = (int)font.Underline,
                Alignment = (int)paragraph.Alignment,
                LeftIndent = paragraph.LeftIndent,
                RightIndent = paragraph.RightIndent,
                FirstLineIndent = paragraph.FirstLineIndent,
                LineSpacing = paragraph.LineSpacing,
                LineSpacingRule = (int)paragraph.LineSpacingRule,
                SpaceBefore = paragraph.SpaceBefore,
                SpaceAfter = paragraph.SpaceAfter,
                KeepWithNext = paragraph.KeepWithNext,
                KeepTogether = paragraph.KeepTogether,
                PageBreakBefore = paragraph.PageBreakBefore,
                WidowControl = paragraph.WidowControl,
                QuickStyle = style.QuickStyle,
                Priority = style.Priority,
                Visibility = style.Visibility
            };
        }
        finally
        {
            ComRelease.Final(paragraph);
            ComRelease.Final(font);
            ComRelease.Final(style);
        }
    }
}
