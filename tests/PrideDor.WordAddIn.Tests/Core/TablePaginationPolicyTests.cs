using PrideDor.WordAddIn.Core.Health;
using Xunit;

namespace PrideDor.WordAddIn.Tests.Core;

public class TablePaginationPolicyTests
{
    [Fact]
    public void RowSpansPagesOnlyWithAKnownFirstPageAndALaterLastPage()
    {
        Assert.True(TablePaginationPolicy.SpansPages(1, 2));
        Assert.False(TablePaginationPolicy.SpansPages(2, 2));
        // A first page of 0 counts as unknown and never spans pages.
        Assert.False(TablePaginationPolicy.SpansPages(0, 2));
    }

    [Fact]
    public void RowSplitCanBePreventedOnlyForASimpleSplittableRowShorterThanTheBodyByMoreThanAPoint()
    {
        // 698.9 is more than a point below the 700 body, but 699 is exactly one point below and is
        // refused. A zero-height row is refused too.
        Assert.True(TablePaginationPolicy.CanPreventRowSplit(698.9f, 700f, true, true));
        Assert.False(TablePaginationPolicy.CanPreventRowSplit(699f, 700f, true, true));
        Assert.False(TablePaginationPolicy.CanPreventRowSplit(100f, 700f, false, true));
        Assert.False(TablePaginationPolicy.CanPreventRowSplit(100f, 700f, true, false));
        Assert.False(TablePaginationPolicy.CanPreventRowSplit(0f, 700f, true, true));
        Assert.False(TablePaginationPolicy.CanPreventRowSplit(100f, 100000f, true, true));
    }

    [Fact]
    public void ClippingNeedsContentMoreThanAPointTallerThanTheFixedHeight()
    {
        Assert.True(TablePaginationPolicy.HasClippingEvidence(20f, 21.5f));
        // 21 is exactly one point over 20 and does not count. A NaN fixed height never counts.
        Assert.False(TablePaginationPolicy.HasClippingEvidence(20f, 21f));
        Assert.False(TablePaginationPolicy.HasClippingEvidence(float.NaN, 50f));
    }
}
