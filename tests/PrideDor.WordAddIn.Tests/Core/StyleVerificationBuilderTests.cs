using System;
using System.Linq;
using PrideDor.WordAddIn.Core.Styles;
using Xunit;

namespace PrideDor.WordAddIn.Tests.Core;

public class StyleVerificationBuilderTests
{
    [Fact]
    public void MissingAndDifferingStylesFailAndTheRestSucceed()
    {
        // Heading3 is absent and Normal differs in SpaceAfter, which leaves three of five
        // matching: Partial.
        var actual = StyleTestData.Catalog().Where(s => s.Key != "Heading3").ToList();
        actual.Single(s => s.Key == "Normal").SpaceAfter = 6f;

        var result = StyleVerificationBuilder.Build(StyleTestData.Catalog(), actual);

        Assert.Equal(StyleApplyStatus.Partial, result.Status);
        var heading3 = result.Items.Single(i => i.Key == "Heading3");
        Assert.False(heading3.Exists);
        // A missing style is reported with Exists false and no mismatches, not with every property
        // listed.
        Assert.Empty(heading3.MismatchedProperties);
        var normal = result.Items.Single(i => i.Key == "Normal");
        Assert.Equal(new[] { "SpaceAfter" }, normal.MismatchedProperties);
        Assert.Equal(new[] { "Heading1", "Heading2", "Heading4" }, result.Items.Where(i => i.IsSuccess).Select(i => i.Key));
    }

    [Fact]
    public void StatusIsCompleteWhenAllMatchAndFailedWhenNoneExist()
    {
        Assert.Equal(StyleApplyStatus.Complete, StyleVerificationBuilder.Build(StyleTestData.Catalog(), StyleTestData.Catalog()).Status);
        // An empty actual list makes every item missing, so the status is Failed.
        Assert.Equal(StyleApplyStatus.Failed, StyleVerificationBuilder.Build(StyleTestData.Catalog(), new StyleDefinition[0]).Status);
    }

    [Fact]
    public void ExpectedMustCoverTheCatalogAndActualMayNotRepeatOrAddKeys()
    {
        var expectedMissing = StyleTestData.Catalog().Take(4).ToList();
        var actualDuplicate = new[] { StyleTestData.Style("Normal"), StyleTestData.Style("Normal") };

        Assert.Throws<ArgumentException>(() => StyleVerificationBuilder.Build(expectedMissing, StyleTestData.Catalog()));
        Assert.Throws<ArgumentException>(() => StyleVerificationBuilder.Build(StyleTestData.Catalog(), actualDuplicate));
        // Keys missing from the actual list are allowed, but a key outside the catalog such as
        // Title is rejected.
        Assert.Throws<ArgumentException>(() => StyleVerificationBuilder.Build(StyleTestData.Catalog(), new[] { StyleTestData.Style("Title") }));
    }
}
