using PrideDor.WordAddIn.Core.Health;
using Xunit;

namespace PrideDor.WordAddIn.Tests.Core;

public class PictureLayoutPolicyTests
{
    [Fact]
    public void OverflowNeedsMoreThanTheToleranceOnEitherAxis()
    {
        // The tolerance is 0.5 by default: 150.5 fits a limit of 150 and 150.6 does not.
        Assert.False(PictureLayoutPolicy.IsOverflow(150.5f, 100f, 150f, 150f));
        Assert.True(PictureLayoutPolicy.IsOverflow(150.6f, 100f, 150f, 150f));
        Assert.True(PictureLayoutPolicy.IsOverflow(100f, 151f, 150f, 150f));
        // A negative tolerance does not pull the limit below 150.
        Assert.False(PictureLayoutPolicy.IsOverflow(149.5f, 100f, 150f, 150f, -1f));
        // A zero available width gives no overflow.
        Assert.False(PictureLayoutPolicy.IsOverflow(1000f, 1000f, 0f, 150f));
    }

    [Fact]
    public void FitScaleKeepsTheAspectRatioAndIsOfferedOnlyOnOverflow()
    {
        Assert.True(PictureLayoutPolicy.TryGetFitScale(200f, 100f, 150f, 150f, out var scale));
        // min(150 / 200, 150 / 100) = 0.75 keeps the aspect ratio.
        Assert.Equal(0.75f, scale);
        Assert.False(PictureLayoutPolicy.TryGetFitScale(100f, 100f, 150f, 150f, out scale));
        // Without overflow the method returns false and the scale is 1.
        Assert.Equal(1f, scale);
    }

    [Fact]
    public void AnisotropicScalingNeedsMoreThanTheToleranceInPercentagePoints()
    {
        // A 2-point difference between the axes is within tolerance and 2.5 is not. A non-finite
        // value is never reported.
        Assert.False(PictureLayoutPolicy.HasAnisotropicScaling(100f, 102f));
        Assert.True(PictureLayoutPolicy.HasAnisotropicScaling(100f, 102.5f));
        Assert.False(PictureLayoutPolicy.HasAnisotropicScaling(100f, float.PositiveInfinity));
    }

    [Fact]
    public void OutsideBoundsChecksBothAxesBeyondTheTolerance()
    {
        // The bounds are 0..500 by 0..700. -0.5 is within tolerance and -0.6 is not; 601 + 100 =
        // 701 passes 700.
        Assert.False(PictureLayoutPolicy.IsOutsideBounds(-0.5f, 10f, 100f, 100f, 0f, 0f, 500f, 700f));
        Assert.True(PictureLayoutPolicy.IsOutsideBounds(-0.6f, 10f, 100f, 100f, 0f, 0f, 500f, 700f));
        Assert.True(PictureLayoutPolicy.IsOutsideBounds(10f, 601f, 100f, 100f, 0f, 0f, 500f, 700f));
        // Zero-width bounds and a position as far off as -200000 are not reported.
        Assert.False(PictureLayoutPolicy.IsOutsideBounds(-50f, 10f, 100f, 100f, 0f, 0f, 0f, 700f));
        Assert.False(PictureLayoutPolicy.IsOutsideBounds(-200000f, 10f, 100f, 100f, 0f, 0f, 500f, 700f));
    }
}
