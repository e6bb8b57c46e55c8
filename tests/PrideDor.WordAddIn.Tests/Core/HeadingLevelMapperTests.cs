using System;
using PrideDor.WordAddIn.Core.SmartInsert;
using Xunit;

namespace PrideDor.WordAddIn.Tests.Core;

public class HeadingLevelMapperTests
{
    [Theory]
    [InlineData(null, 1)]
    [InlineData(2, 3)]
    [InlineData(8, 7)]
    public void SuggestsOneBelowTheSurroundingHeadingWhileTheDeepestSourceLevelStillFits(int? surrounding, int expected)
    {
        // Source levels 2..4 span two levels, so the root can be at most 7.
        Assert.Equal(expected, HeadingLevelMapper.SuggestTargetRootLevel(surrounding, 2, 4));
        // The depth form takes the span 4 - 2 = 2 directly.
        Assert.Equal(expected, HeadingLevelMapper.SuggestTargetRootLevelByDepth(surrounding, 2));
    }

    [Fact]
    public void MappingKeepsTheOffsetFromTheRootAndRefusesToPassLevelNine()
    {
        // 5 + (4 - 2) = 7, while root 8 would give 10, past level 9.
        Assert.Equal(7, HeadingLevelMapper.Map(4, 2, 5));
        Assert.Throws<InvalidOperationException>(() => HeadingLevelMapper.Map(4, 2, 8));
        // Depth 2 from 7 reaches 9 exactly; depth 3 would reach 10.
        Assert.Equal(9, HeadingLevelMapper.MapRelativeDepth(2, 7));
        Assert.Throws<InvalidOperationException>(() => HeadingLevelMapper.MapRelativeDepth(3, 7));
    }

    [Fact]
    public void InvalidLevelsAndRangesAreRejected()
    {
        // The source level must not be above the source root, the target root must be at least 1,
        // and the source range must not be inverted.
        Assert.Throws<ArgumentOutOfRangeException>(() => HeadingLevelMapper.Map(1, 2, 3));
        Assert.Throws<ArgumentOutOfRangeException>(() => HeadingLevelMapper.Map(2, 2, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => HeadingLevelMapper.GetMaximumTargetRootLevel(4, 3));
        // Depth 8 fits only under root 1; depth 9 fits nowhere.
        Assert.Equal(1, HeadingLevelMapper.GetMaximumTargetRootLevelByDepth(8));
        Assert.Throws<ArgumentOutOfRangeException>(() => HeadingLevelMapper.GetMaximumTargetRootLevelByDepth(9));
        Assert.Throws<ArgumentOutOfRangeException>(() => HeadingLevelMapper.MapRelativeDepth(-1, 1));
    }
}
