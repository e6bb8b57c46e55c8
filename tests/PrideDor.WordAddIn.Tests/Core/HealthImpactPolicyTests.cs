using PrideDor.WordAddIn.Core.Health;
using Xunit;

namespace PrideDor.WordAddIn.Tests.Core;

public class HealthImpactPolicyTests
{
    /// <summary>
    /// Each id here must have a consequence distinct from the generic one, so a new rule needs its
    /// own text.
    /// </summary>
    private static readonly string[] KnownRuleIds =
    {
        "format.font-style-deviation", "pagination.heading-orphan", "pagination.trailing-page-break",
        "pagination.trailing-blank-paragraphs", "table.page-width-overflow", "table.header-not-repeated",
        "table.row-split", "table.fixed-height-clipping", "picture.caption-separated",
        "picture.inline-page-overflow", "picture.aspect-ratio-suspected", "picture.floating-page-overflow",
        "revision.unresolved", "cleanup.manual-line-break", "cleanup.nonbreaking-space",
        "cleanup.ideographic-space", "cleanup.consecutive-spaces", "cleanup.tab",
    };

    [Theory]
    [InlineData("cleanup.anything", HealthRiskLevel.Definite, HealthImpactLevel.Notice)]
    [InlineData("pagination.heading-orphan", HealthRiskLevel.Definite, HealthImpactLevel.Recommended)]
    [InlineData("revision.unresolved", HealthRiskLevel.Information, HealthImpactLevel.Required)]
    [InlineData("table.page-width-overflow", HealthRiskLevel.Definite, HealthImpactLevel.Required)]
    [InlineData("table.page-width-overflow", HealthRiskLevel.Suspected, HealthImpactLevel.Recommended)]
    [InlineData(null, HealthRiskLevel.Information, HealthImpactLevel.Notice)]
    [InlineData("custom.rule", HealthRiskLevel.Definite, HealthImpactLevel.Required)]
    [InlineData("custom.rule", HealthRiskLevel.Suspected, HealthImpactLevel.Recommended)]
    public void ImpactComesFromTheRuleAndOtherwiseFromTheRisk(string ruleId, HealthRiskLevel risk, HealthImpactLevel expected)
    {
        // Cleanup rules stay Notice even when Definite. Heading orphans are always Recommended,
        // and unresolved revisions are Required even at Information. Other rules follow the risk,
        // and null gives Notice.
        Assert.Equal(expected, HealthImpactPolicy.Classify(ruleId, risk));
    }

    [Fact]
    public void EveryKnownRuleHasItsOwnConsequenceAndOthersGetTheGenericOne()
    {
        // Null and an unknown id share the generic consequence.
        var generic = HealthImpactPolicy.Consequence(null!);
        Assert.Equal(generic, HealthImpactPolicy.Consequence("custom.rule"));
        Assert.All(KnownRuleIds, id => Assert.NotEqual(generic, HealthImpactPolicy.Consequence(id)));
    }
}
