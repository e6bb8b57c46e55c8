using System;
using PrideDor.WordAddIn.Core.Tables;
using Xunit;

namespace PrideDor.WordAddIn.Tests.Core;

public class TableToolOptionsTests
{
    /// <summary>
    /// Applies one change to the default options for the action and expects Validate to reject the
    /// result.
    /// </summary>
    private static void AssertRejected(TableToolAction action, Action<TableToolOptions> change)
    {
        var options = new TableToolOptions { Action = action };
        change(options);
        Assert.Throws<ArgumentException>(() => options.Validate());
    }

    [Fact]
    public void DefaultsAreValidForEveryAction()
    {
        foreach (TableToolAction action in Enum.GetValues(typeof(TableToolAction)))
            new TableToolOptions { Action = action }.Validate();
    }

    [Fact]
    public void EachActionChecksItsOwnFieldsOnlyAndUndefinedActionsAreRejected()
    {
        // An undefined enum value fails even with every field at its default.
        AssertRejected((TableToolAction)999, _ => { });
        AssertRejected(TableToolAction.SetFont, o => o.FontName = " ");
        AssertRejected(TableToolAction.SetFont, o => o.FontSize = 0.5f);
        // The bounds are inclusive: 200 pt and 20 cm are accepted further down, while 200.5 and
        // 20.5 are not.
        AssertRejected(TableToolAction.SetFont, o => o.FontSize = 200.5f);
        AssertRejected(TableToolAction.SetFont, o => o.FontSize = float.NaN);
        AssertRejected(TableToolAction.SmartAlign, o => o.CenterLineThreshold = 0);
        AssertRejected(TableToolAction.SmartAlign, o => o.CenterLineThreshold = 4);
        AssertRejected(TableToolAction.LockHeight, o => o.HeightCentimeters = 0f);
        AssertRejected(TableToolAction.LockHeight, o => o.HeightCentimeters = 20.5f);
        AssertRejected(TableToolAction.LockHeight, o => o.HeightCentimeters = float.NaN);
        // UnifyFormat needs at least one copy flag. Paragraph alone is enough, as the accepted
        // case below shows.
        AssertRejected(TableToolAction.UnifyFormat, o => o.CopyBordersAndShading = o.CopyFont = false);

        new TableToolOptions { Action = TableToolAction.SetFont, FontSize = 200f }.Validate();
        new TableToolOptions { Action = TableToolAction.LockHeight, HeightCentimeters = 20f }.Validate();
        new TableToolOptions { Action = TableToolAction.UnifyFormat, CopyBordersAndShading = false, CopyFont = false, CopyParagraph = true }.Validate();
        // Center checks none of the other fields, so values that would fail for other actions pass
        // here.
        new TableToolOptions { Action = TableToolAction.Center, FontName = "", FontSize = float.NaN, CenterLineThreshold = 0, HeightCentimeters = 0f, CopyFont = false, CopyBordersAndShading = false }.Validate();
    }

    /// <summary>
    /// The threshold is clamped: 9 behaves like 3, and a threshold of 0 refuses even two lines.
    /// </summary>
    [Theory]
    [InlineData(2, 2, true)]
    [InlineData(3, 2, false)]
    [InlineData(2, 0, false)]
    [InlineData(3, 9, true)]
    [InlineData(4, 9, false)]
    public void CentresCellsUpToTheClampedLineThreshold(int renderedLines, int threshold, bool expected)
    {
        Assert.Equal(expected, TableToolOptions.ShouldCenter(renderedLines, threshold));
    }
}
