using System.Collections.Generic;
using System.Linq;
using PrideDor.WordAddIn.Core.Styles;

namespace PrideDor.WordAddIn.Tests.Core;

internal static class StyleTestData
{
    /// <summary>One identical style per catalog key, in catalog order.</summary>
    public static List<StyleDefinition> Catalog()
        => StyleCatalog.Keys.Select(Style).ToList();

    /// <summary>
    /// Every style shares the same values except Key and DisplayName, so two catalogs built here
    /// compare with no changes.
    /// </summary>
    public static StyleDefinition Style(string key)
        => new StyleDefinition { Key = key, DisplayName = key, FontNameAscii = "Arial", FontNameFarEast = "宋体", FontSize = 12f, LineSpacing = 12f };

    /// <summary>
    /// Exists is always true here. A failing item carries the single mismatch "Bold".
    /// </summary>
    public static StyleVerificationItem Item(string key, bool success)
        => new StyleVerificationItem(key, true, success ? new string[0] : new[] { "Bold" });
}
