using System;
using System.Collections.Generic;
using System.Linq;

namespace PrideDor.WordAddIn.Core.Styles
{
    /// <summary>
    /// Every input must cover the catalog exactly, so lookups by catalog key below cannot miss.
    /// </summary>
    public static class StyleConflictPreviewBuilder
    {
        public static IReadOnlyList<StyleConflictPreview> Build(
            IReadOnlyList<StyleDefinition> referenceStyles,
            IReadOnlyList<StyleDefinition> targetStyles,
            IReadOnlyDictionary<string, int> affectedParagraphsByKey)
        {
            var referenceByKey = ValidateStyles(referenceStyles, nameof(referenceStyles));
            var targetByKey = ValidateStyles(targetStyles, nameof(targetStyles));
            ValidateAffectedParagraphs(affectedParagraphsByKey);

            // One item per catalog key in catalog order, whatever order the inputs used.
            var items = new StyleConflictPreview[StyleCatalog.Keys.Count];
            for (var index = 0; index < StyleCatalog.Keys.Count; index++)
            {
                var key = StyleCatalog.Keys[index];
                items[index] = new StyleConflictPreview(
                    key,
                    affectedParagraphsByKey[key],
                    StyleComparison.GetChangedProperties(referenceByKey[key], targetByKey[key]));
            }

            return Array.AsReadOnly(items);
        }

        private static Dictionary<string, StyleDefinition> ValidateStyles(
            IReadOnlyList<StyleDefinition> styles,
            string parameterName)
        {
            if (styles == null)
            {
                throw new ArgumentNullException(parameterName);
            }

            // The count check and the per-item check together allow only each key once; the final
            // loop guarantees none is missing.
            if (styles.Count != StyleCatalog.Keys.Count)
            {
                throw new ArgumentException(
                    "Styles must contain each catalog key exactly once.",
                    parameterName);
            }

            var byKey = new Dictionary<string, StyleDefinition>(StringComparer.Ordinal);
            for (var index = 0; index < styles.Count; index++)
            {
                var style = styles[index];
                if (style == null
                    || !StyleCatalog.ContainsKey(style.Key)
                    || byKey.ContainsKey(style.Key))
                {
                    throw new ArgumentException(
                        "Styles must contain each catalog key exactly once.",
                        parameterName);
                }

                byKey.Add(style.Key, style);
            }

            for (var index = 0; index < StyleCatalog.Keys.Count; index++)
            {
                if (!byKey.ContainsKey(StyleCatalog.Keys[index]))
                {
                    throw new ArgumentException(
                        "Styles must contain each catalog key exactly once.",
                        parameterName);
                }
            }

            return byKey;
        }

        private static void ValidateAffectedParagraphs(
            IReadOnlyDictionary<string, int> affectedParagraphsByKey)
        {
            if (affectedParagraphsByKey == null)
            {
                throw new ArgumentNullException(nameof(affectedParagraphsByKey));
            }

            // A count equal to the catalog size plus only catalog keys already implies all keys
            // are present; the final loop keeps that explicit.
            if (affectedParagraphsByKey.Count != StyleCatalog.Keys.Count)
            {
                throw new ArgumentException(
                    "Paragraph counts must contain each catalog key exactly once.",
                    nameof(affectedParagraphsByKey));
            }

            foreach (var item in affectedParagraphsByKey)
            {
                if (!StyleCatalog.ContainsKey(item.Key))
                {
                    throw new ArgumentException(
                        "Paragraph counts must contain only catalog keys.",
                        nameof(affectedParagraphsByKey));
                }

                // Zero is allowed and means no paragraph uses the style.
                if (item.Value < 0)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(affectedParagraphsByKey),
                        "Paragraph counts cannot be negative.");
                }
            }

            for (var index = 0; index < StyleCatalog.Keys.Count; index++)
            {
                if (!affectedParagraphsByKey.ContainsKey(StyleCatalog.Keys[index]))
                {
                    throw new ArgumentException(
                        "Paragraph counts must contain each catalog key exactly once.",
                        nameof(affectedParagraphsByKey));
                }
            }
        }
    }

    public sealed class StyleConflictPreview
    {
        public StyleConflictPreview(
            string key,
            int affectedParagraphs,
            IReadOnlyList<string> changedProperties)
        {
            StyleModelValidation.ValidateKey(key, nameof(key));

            if (affectedParagraphs < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(affectedParagraphs));
            }

            Key = key;
            AffectedParagraphs = affectedParagraphs;
            ChangedProperties = StyleModelValidation.CopyPropertyNames(
                changedProperties,
                nameof(changedProperties));
        }

        public string Key { get; }
        public int AffectedParagraphs { get; }
        public IReadOnlyList<string> ChangedProperties { get; }
    }
}
