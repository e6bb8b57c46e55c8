using PrideDor.WordAddIn.Core.Health;
using Xunit;

namespace PrideDor.WordAddIn.Tests.Core;

public class SpecialCharacterRepairPolicyTests
{
    [Theory]
    [InlineData("cleanup.consecutive-spaces", "   ", " ")]
    [InlineData("cleanup.consecutive-spaces", " ", null)]
    [InlineData("cleanup.consecutive-spaces", " a ", null)]
    [InlineData("cleanup.tab", "\t", " ")]
    [InlineData("cleanup.tab", "\t\t", null)]
    [InlineData("cleanup.manual-line-break", "\u000B", "\r")]
    [InlineData("cleanup.nonbreaking-space", "\u00A0", " ")]
    [InlineData("cleanup.nonbreaking-space", " ", null)]
    [InlineData("cleanup.ideographic-space", "\u3000", " ")]
    [InlineData("cleanup.ideographic-space", " ", null)]
    [InlineData("cleanup.unknown", "\t", null)]
    [InlineData("cleanup.tab", null, null)]
    public void ReplacementNeedsAKnownRuleAndExactlyTheTextItFixes(string ruleId, string text, string expected)
    {
        // The selection must be exactly what the rule fixes: a run of 2 or more spaces, a single
        // tab or single special space. A manual line break becomes a paragraph mark.
        Assert.Equal(expected != null, SpecialCharacterRepairPolicy.TryCreateReplacement(ruleId, text, out var replacement, out var description));
        Assert.Equal(expected, replacement);
        Assert.Equal(expected != null, !string.IsNullOrEmpty(description));
    }

    [Fact]
    public void EveryFixableInspectorIssueHasAReplacement()
    {
        const string text = "a  b\u00A0c\u3000d\te\u000Bf";
        // Every rule the inspector emits, including those with CanFix false, must yield a
        // replacement for the exact text it located.
        foreach (var issue in SpecialCharacterInspector.Inspect(text, 0, 0, "", ""))
        {
            var selected = text.Substring(issue.Location.Start, issue.Location.End - issue.Location.Start);
            Assert.True(SpecialCharacterRepairPolicy.TryCreateReplacement(issue.RuleId, selected, out _, out _), issue.RuleId);
        }
    }
}
