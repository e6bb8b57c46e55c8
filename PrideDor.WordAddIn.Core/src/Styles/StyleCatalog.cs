using System;
using System.Collections.Generic;

namespace PrideDor.WordAddIn.Core.Styles
{
    /// <summary>
    /// Fixed set of five style keys; its order sets the order of preview and verification items.
    /// </summary>
    public static class StyleCatalog
    {
        private static readonly IReadOnlyList<string> CatalogKeys = Array.AsReadOnly(new[]
        {
            "Heading1",
            "Heading2",
            "Heading3",
            "Heading4",
            "Normal"
        });

        public static IReadOnlyList<string> Keys => CatalogKeys;

        /// <summary>
        /// Ordinal, case-sensitive match; null never matches.
        /// </summary>
        internal static bool ContainsKey(string key)
        {
            for (var index = 0; index < CatalogKeys.Count; index++)
            {
                if (String.Equals(CatalogKeys[index], key, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
