using System;
using System.Linq;
using PrideDor.WordAddIn.Core.Styles;
using Xunit;

namespace PrideDor.WordAddIn.Tests.Core;

public class StyleApplyVerificationResultTests
{
    [Theory]
    [InlineData(5, StyleApplyStatus.Complete)]
    [InlineData(1, StyleApplyStatus.Partial)]
    [InlineData(0, StyleApplyStatus.Failed)]
    public void ItemsFollowCatalogOrderAndStatusFollowsTheSuccesses(int successes, StyleApplyStatus expected)
    {
        // Items are built with the first `successes` keys passing and then reversed, so the result
        // has to put them back in catalog order. All five passing gives Complete, one gives
        // Partial, none gives Failed.
        var items = StyleCatalog.Keys.Select((key, index) => StyleTestData.Item(key, index < successes)).Reverse().ToArray();

        var result = new StyleApplyVerificationResult(items);

        Assert.Equal(StyleCatalog.Keys, result.Items.Select(i => i.Key));
        Assert.Equal(expected, result.Status);
    }

    [Fact]
    public void ItemsMustCoverEachCatalogKeyExactlyOnce()
    {
        var all = StyleCatalog.Keys.Select(key => StyleTestData.Item(key, true)).ToArray();
        var duplicateInsteadOfMissing = all.ToArray();
        // Swapping the last item for a second Heading1 keeps the count at five, so the check has
        // to be per key and not only by length.
        duplicateInsteadOfMissing[4] = StyleTestData.Item("Heading1", true);
        var withNull = all.ToArray();
        withNull[2] = null!;

        Assert.Throws<ArgumentException>(() => new StyleApplyVerificationResult(all.Take(4).ToArray()));
        Assert.Throws<ArgumentException>(() => new StyleApplyVerificationResult(duplicateInsteadOfMissing));
        Assert.Throws<ArgumentException>(() => new StyleApplyVerificationResult(withNull));
    }
}
