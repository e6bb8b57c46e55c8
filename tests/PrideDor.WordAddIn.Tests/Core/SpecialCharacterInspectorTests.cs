using System.Linq;
using PrideDor.WordAddIn.Core.Health;
using Xunit;

namespace PrideDor.WordAddIn.Tests.Core;

public class SpecialCharacterInspectorTests
{
    [Fact]
    public void ReportsSpaceRunsAndSpecialSpacesInTextOrderAtAbsoluteOffsets()
    {
        // The paragraph starts at 100, so the run at 2..5 reports 102..105. Tabs and manual line
        // breaks are reported but not fixable.
        var issues = SpecialCharacterInspector.Inspect("ab   c\td\u00A0e\u3000f\u000Bg h", 1, 100, "kind", "name");

        Assert.Equal(
            new[]
            {
                ("cleanup.consecutive-spaces", 102, 105, true),
                ("cleanup.tab", 106, 107, false),
                ("cleanup.nonbreaking-space", 108, 109, true),
                ("cleanup.ideographic-space", 110, 111, true),
                ("cleanup.manual-line-break", 112, 113, false),
            },
            issues.Select(i => (i.RuleId, i.Location.Start, i.Location.End, i.CanFix)));
        // The Id carries the rule, both labels, the 1 passed in and the absolute start 106.
        Assert.Equal("cleanup.tab:kind:name:1:106:2", issues[1].Id);
        Assert.All(issues, i => Assert.Equal(HealthRiskLevel.Information, i.Risk));
        Assert.All(issues, i => Assert.Equal(HealthCategory.Cleanup, i.Category));
    }

    [Fact]
    public void FingerprintIsTwelveCharactersEitherSideWithControlsMadeVisible()
    {
        var text = new string('x', 20) + "\ty\a\rz\u000B" + new string('w', 20);
        var tab = SpecialCharacterInspector.Inspect(text, 0, 0, "", "").First(i => i.RuleId == "cleanup.tab");
        Assert.Equal(new string('x', 12) + "⇥y↵z↲" + new string('w', 7), tab.Location.TextFingerprint);
        // A run filling the whole text has nothing around it, so the fingerprint is empty.
        Assert.Equal("", SpecialCharacterInspector.Inspect("   ", 0, 0, "", "").Single().Location.TextFingerprint);
    }
}
