/*
 * Compares the styles actually present against a reference set and yields one verification item
 * per catalog key. Build validates both lists into ordinal-keyed dictionaries, throwing
 * ArgumentNullException or ArgumentException on bad input, then walks StyleCatalog.Keys and checks
 * each key against the actual map. Styles that are present are diffed with
 * StyleComparison.GetChangedProperties, and the gallery properties are dropped from the result. An
 * item succeeds only when its style exists and no property differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrideDor.WordAddIn.Core.Styles
{
    /// <summary>
    /// Expected styles must cover the catalog exactly; actual styles may omit keys, which yields an
    /// item marked not existing.
    /// </summary>
    public static class StyleVerificationBuilder
    {
        /// <summary>
        /// Filtering matches these names exactly against the property names that
        /// GetChangedProperties returns.
        /// </summary>
        private static readonly string[] GalleryProperties =
        {
            nameof(StyleDefinition.QuickStyle), nameof(StyleDefinition.Priority), nameof(StyleDefinition.Visibility)
        };

        public static StyleApplyVerificationResult Build(
            IReadOnlyList<StyleDefinition> expectedStyles,
            IReadOnlyList<StyleDefinition> actualStyles)
        {
            // The expected list is validated first, so a bad expected list throws before the
            // actual list is checked.
            var expectedByKey = ValidateExpectedStyles(expectedStyles);
            var actualByKey = ValidateActualStyles(actualStyles);

            // Items are stored by catalog position, so the result follows the order of
            // StyleCatalog.Keys, not the order of either input list.
            var items = new StyleVerificationItem[StyleCatalog.Keys.Count];
            for (var index = 0; index < StyleCatalog.Keys.Count; index++)
            {
                var key = StyleCatalog.Keys[index];
                StyleDefinition actual;
                // For example, an empty actual list gives one item per catalog key, each with
                // Exists false, so no item succeeds.
                if (!actualByKey.TryGetValue(key, out actual))
                {
                    // A missing style reports no mismatched properties, so its failure shows only
                    // through Exists being false.
                    items[index] = new StyleVerificationItem(
                        key,
                        false,
                        new string[0]);
                    continue;
                }

                // Gallery placement is set by the import's own gallery step after the definitions
                // are written, so it is not held against the reference.
                items[index] = new StyleVerificationItem(
                    key,
                    true,
                    StyleComparison.GetChangedProperties(expectedByKey[key], actual)
                        .Where(name => !GalleryProperties.Contains(name)).ToArray());
            }

            return new StyleApplyVerificationResult(items);
        }

        private static Dictionary<string, StyleDefinition> ValidateExpectedStyles(
            IReadOnlyList<StyleDefinition> expectedStyles)
        {
            if (expectedStyles == null)
            {
                throw new ArgumentNullException(nameof(expectedStyles));
            }

            // This uses the same message as the missing-key check below, so callers see one error
            // for either way of failing to cover the catalog.
            if (expectedStyles.Count != StyleCatalog.Keys.Count)
            {
                throw new ArgumentException(
                    "Expected styles must contain each catalog key exactly once.",
                    nameof(expectedStyles));
            }

            var byKey = ValidateItems(expectedStyles, nameof(expectedStyles));
            // For example, with catalog keys A, B and C, the list A, B, C passes, while a list
            // missing C throws here.
            for (var index = 0; index < StyleCatalog.Keys.Count; index++)
            {
                if (!byKey.ContainsKey(StyleCatalog.Keys[index]))
                {
                    throw new ArgumentException(
                        "Expected styles must contain each catalog key exactly once.",
                        nameof(expectedStyles));
                }
            }

            return byKey;
        }

        private static Dictionary<string, StyleDefinition> ValidateActualStyles(
            IReadOnlyList<StyleDefinition> actualStyles)
        {
            if (actualStyles == null)
            {
                throw new ArgumentNullException(nameof(actualStyles));
            }

            // Fewer styles than the catalog is allowed; more cannot all be unique catalog keys.
            if (actualStyles.Count > StyleCatalog.Keys.Count)
            {
                throw new ArgumentException(
                    "Actual styles can contain at most the catalog styles.",
                    nameof(actualStyles));
            }

            return ValidateItems(actualStyles, nameof(actualStyles));
        }

        private static Dictionary<string, StyleDefinition> ValidateItems(
            IReadOnlyList<StyleDefinition> styles,
            string parameterName)
        {
            // With ordinal comparison, keys that differ only in case are distinct entries, and
            // each must still be a catalog key to be accepted.
            var byKey = new Dictionary<string, StyleDefinition>(StringComparer.Ordinal);
            for (var index = 0; index < styles.Count; index++)
            {
                var style = styles[index];
                // Null is tested first, so Key is never read from a null item; the duplicate test
                // runs before Add, so Add never meets an existing key.
                if (style == null
                    || !StyleCatalog.ContainsKey(style.Key)
                    || byKey.ContainsKey(style.Key))
                {
                    throw new ArgumentException(
                        "Styles cannot contain null, duplicate, or unknown items.",
                        parameterName);
                }

                byKey.Add(style.Key, style);
            }

            return byKey;
        }
    }

    public sealed class StyleVerificationItem
    {
        /// <summary>
        /// The key is checked by StyleModelValidation.ValidateKey, and the property names exposed
        /// by MismatchedProperties are whatever CopyPropertyNames returns.
        /// </summary>
        public StyleVerificationItem(
            string key,
            bool exists,
            IReadOnlyList<string> mismatchedProperties)
        {
            StyleModelValidation.ValidateKey(key, nameof(key));
            Key = key;
            Exists = exists;
            MismatchedProperties = StyleModelValidation.CopyPropertyNames(
                mismatchedProperties,
                nameof(mismatchedProperties));
        }

        public string Key { get; }
        public bool Exists { get; }
        public IReadOnlyList<string> MismatchedProperties { get; }
        /// <summary>
        /// Success needs the style present and no property differing.
        /// </summary>
        public bool IsSuccess => Exists && MismatchedProperties.Count == 0;
    }
}
