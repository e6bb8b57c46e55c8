using PrideDor.WordAddIn.Core.Health;
using Xunit;

namespace PrideDor.WordAddIn.Tests.Core;

public class PictureCaptionPolicyTests
{
    [Theory]
    [InlineData("图1 流程", true)]
    [InlineData("  图 2-3：流程\r\a", true)]
    [InlineData("图１．２\u3000流程", true)]
    [InlineData("图:流程", true)]
    [InlineData("图1流程", false)]
    [InlineData("图表1 流程", false)]
    [InlineData("图1 \r\a", false)]
    [InlineData("流程 图1", false)]
    [InlineData(" ", false)]
    public void CaptionIsTuNumberSeparatorThenText(string text, bool expected)
    {
        // Text must follow the number, after a space, full-width space, colon or full-width full
        // stop. Full-width digits count, and a colon may stand without a number.
        Assert.Equal(expected, PictureCaptionPolicy.IsSupportedCaption(text));
    }
}
