/*
 * Collects the per-style outcomes of applying the catalog styles and summarizes them as one
 * status. The constructor demands exactly one item per StyleCatalog key, reorders the items into
 * catalog key order, and counts the successes. StyleModelValidation holds shared argument checks
 * for keys and property-name lists.
 */
using System;
using System.Collections.Generic;

namespace PrideDor.WordAddIn.Core.Styles
{
    public sealed class StyleApplyVerificationResult
    {
        public StyleApplyVerificationResult(IReadOnlyList<StyleVerificationItem> items)
        {
            if (items == null) throw new ArgumentNullException("items");
            // The count check fails fast; the per-key checks below also reject unknown or repeated
            // keys, so the input must match the catalog exactly.
            if (items.Count != StyleCatalog.Keys.Count) throw new ArgumentException("Verification items must contain exactly the catalog styles.", "items");
            var seen = new Dictionary<string, StyleVerificationItem>(StringComparer.Ordinal);
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (item == null) throw new ArgumentException("Verification items cannot contain null.", "items");
                if (!StyleCatalog.ContainsKey(item.Key) || seen.ContainsKey(item.Key)) throw new ArgumentException("Verification items must contain each catalog key exactly once.", "items");
                seen.Add(item.Key, item);
            }
            // Items are stored in catalog order regardless of input order, so callers can index
            // them the same way as StyleCatalog.Keys.
            var ordered = new StyleVerificationItem[StyleCatalog.Keys.Count];
            var successes = 0;
            for (var i = 0; i < StyleCatalog.Keys.Count; i++)
            {
                var key = StyleCatalog.Keys[i];
                StyleVerificationItem item;
                if (!seen.TryGetValue(key, out item)) throw new ArgumentException("Verification items must contain each catalog key exactly once.", "items");
                ordered[i] = item;
                if (item.IsSuccess) successes++;
            }
            Items = Array.AsReadOnly(ordered);
            // All succeeded gives Complete, none gives Failed, anything between gives Partial; with
            // an empty catalog zero of zero counts as Complete.
            Status = successes == ordered.Length ? StyleApplyStatus.Complete : successes == 0 ? StyleApplyStatus.Failed : StyleApplyStatus.Partial;
        }

        public IReadOnlyList<StyleVerificationItem> Items { get; }
        public StyleApplyStatus Status { get; }
    }

    internal static class StyleModelValidation
    {
        internal static void ValidateKey(string key, string parameterName)
        {
            if (!StyleCatalog.ContainsKey(key)) throw new ArgumentException("The style key is not in the catalog.", parameterName);
        }

        /// <summary>
        /// Rejects null, empty or duplicate names (compared by ordinal) and returns a read-only
        /// copy, so later changes to the caller's list don't leak in.
        /// </summary>
        internal static IReadOnlyList<string> CopyPropertyNames(IReadOnlyList<string> propertyNames, string parameterName)
        {
            if (propertyNames == null) throw new ArgumentNullException(parameterName);
            var copy = new string[propertyNames.Count];
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < propertyNames.Count; i++)
            {
                var value = propertyNames[i];
                if (string.IsNullOrEmpty(value) || !seen.Add(value)) throw new ArgumentException("Property names must be non-empty and unique.", parameterName);
                copy[i] = value;
            }
            return Array.AsReadOnly(copy);
        }
    }
}
