using System;
using System.Collections.Generic;
using System.Linq;
using PrideDor.WordAddIn.Core.Styles;
using Xunit;

namespace PrideDor.WordAddIn.Tests.Core;

public class StyleConflictPreviewBuilderTests
{
    private static Dictionary<string, int> Counts() => StyleCatalog.Keys.ToDictionary(key => key, _ => 0);

    [Fact]
    public void OneItemPerCatalogKeyInCatalogOrderWithCountsAndChanges()
    {
        var reference = StyleTestData.Catalog();
        // The reference is reversed, so catalog order in the output cannot come from the input
        // order.
        reference.Reverse();
        var target = StyleTestData.Catalog();
        // Only Heading2 differs (Bold) and only it has a non-zero count. Every other item must
        // report no changed properties.
        target.Single(s => s.Key == "Heading2").Bold = 1;
        var counts = Counts();
        counts["Heading2"] = 4;

        var preview = StyleConflictPreviewBuilder.Build(reference, target, counts);

        Assert.Equal(StyleCatalog.Keys, preview.Select(p => p.Key));
        var heading2 = preview.Single(p => p.Key == "Heading2");
        Assert.Equal(4, heading2.AffectedParagraphs);
        Assert.Equal(new[] { "Bold" }, heading2.ChangedProperties);
        Assert.All(preview.Where(p => p.Key != "Heading2"), p => Assert.Empty(p.ChangedProperties));
    }

    [Fact]
    public void StylesMustCoverTheCatalogExactlyOnce()
    {
        var counts = Counts();
        var missing = StyleTestData.Catalog().Take(4).ToList();
        var unknown = StyleTestData.Catalog();
        // A lower-case key is treated as unknown rather than matched to a catalog key.
        unknown[4] = StyleTestData.Style("normal");
        var withNull = StyleTestData.Catalog();
        withNull[0] = null!;

        // Each bad list must be rejected whether it is passed as the reference or as the target.
        foreach (var bad in new[] { missing, unknown, withNull })
        {
            Assert.Throws<ArgumentException>(() => StyleConflictPreviewBuilder.Build(bad, StyleTestData.Catalog(), counts));
            Assert.Throws<ArgumentException>(() => StyleConflictPreviewBuilder.Build(StyleTestData.Catalog(), bad, counts));
        }
    }

    [Fact]
    public void ParagraphCountsMustCoverTheCatalogAndNotBeNegative()
    {
        var missing = Counts();
        missing.Remove("Normal");
        var unknown = Counts();
        unknown.Remove("Normal");
        // Same number of entries as the catalog, but one key is swapped for Title, so the check
        // must compare keys and not just count them.
        unknown["Title"] = 0;
        var negative = Counts();
        negative["Normal"] = -1;

        Assert.Throws<ArgumentException>(() => StyleConflictPreviewBuilder.Build(StyleTestData.Catalog(), StyleTestData.Catalog(), missing));
        Assert.Throws<ArgumentException>(() => StyleConflictPreviewBuilder.Build(StyleTestData.Catalog(), StyleTestData.Catalog(), unknown));
        // Assert.Throws matches the exact type, so a negative count must raise
        // ArgumentOutOfRangeException itself and not its base ArgumentException.
        Assert.Throws<ArgumentOutOfRangeException>(() => StyleConflictPreviewBuilder.Build(StyleTestData.Catalog(), StyleTestData.Catalog(), negative));
    }
}
