using System;
using System.Linq;
using PrideDor.WordAddIn.Core.Styles;
using Xunit;

namespace PrideDor.WordAddIn.Tests.Core;

public class StyleComparisonTests
{
    [Fact]
    public void EveryStylePropertyIsComparedAndReportedInDeclarationOrder()
    {
        // MetadataToken order follows declaration order. Each property gets a different value on
        // each side, so every one must be reported. Types other than string and bool are assumed
        // to convert from 1 and 2.
        var properties = typeof(StyleDefinition).GetProperties().OrderBy(p => p.MetadataToken).ToArray();
        var expected = new StyleDefinition();
        var actual = new StyleDefinition();
        foreach (var property in properties)
        {
            var type = property.PropertyType;
            property.SetValue(expected, type == typeof(string) ? "a" : type == typeof(bool) ? (object)false : Convert.ChangeType(1, type));
            property.SetValue(actual, type == typeof(string) ? "b" : type == typeof(bool) ? (object)true : Convert.ChangeType(2, type));
        }

        Assert.Equal(properties.Select(p => p.Name), StyleComparison.GetChangedProperties(expected, actual));
    }

    [Fact]
    public void NamesAreCaseSensitiveAndSizesExact()
    {
        var expected = StyleTestData.Style("Normal");
        var actual = StyleTestData.Style("Normal");
        // Lower-case "arial" and a size off by 0.0001 both count as changes: names are not
        // case-folded and sizes get no tolerance.
        actual.FontNameAscii = "arial";
        actual.FontSize = 12.0001f;
        Assert.Equal(new[] { "FontNameAscii", "FontSize" }, StyleComparison.GetChangedProperties(expected, actual));
    }
}
