using System;
using System.Collections.Generic;

namespace PrideDor.WordAddIn.Core.Styles
{
    public static class StyleComparison
    {
        /// <summary>
        /// Lists property names that differ, in declaration order; empty means identical. A
        /// property added to StyleDefinition must be added here too or its changes go unseen.
        /// </summary>
        public static IReadOnlyList<string> GetChangedProperties(
            StyleDefinition expected,
            StyleDefinition actual)
        {
            if (expected == null)
            {
                throw new ArgumentNullException(nameof(expected));
            }

            if (actual == null)
            {
                throw new ArgumentNullException(nameof(actual));
            }

            var changed = new List<string>();

            // Key is compared too, so a caller pairing styles by key always gets no Key entry.
            if (!String.Equals(expected.Key, actual.Key, StringComparison.Ordinal))
            {
                changed.Add(nameof(StyleDefinition.Key));
            }

            if (!String.Equals(expected.DisplayName, actual.DisplayName, StringComparison.Ordinal))
            {
                changed.Add(nameof(StyleDefinition.DisplayName));
            }

            if (!String.Equals(expected.FontNameAscii, actual.FontNameAscii, StringComparison.Ordinal))
            {
                changed.Add(nameof(StyleDefinition.FontNameAscii));
            }

            if (!String.Equals(
                    expected.FontNameFarEast,
                    actual.FontNameFarEast,
                    StringComparison.Ordinal))
            {
                changed.Add(nameof(StyleDefinition.FontNameFarEast));
            }

            // Floats compare exactly, so a tiny rounding difference from a read-back counts as a
            // change.
            if (expected.FontSize != actual.FontSize)
            {
                changed.Add(nameof(StyleDefinition.FontSize));
            }

            if (expected.Bold != actual.Bold)
            {
                changed.Add(nameof(StyleDefinition.Bold));
            }

            if (expected.Italic != actual.Italic)
            {
                changed.Add(nameof(StyleDefinition.Italic));
            }

            if (expected.FontColor != actual.FontColor)
            {
                changed.Add(nameof(StyleDefinition.FontColor));
            }

            if (expected.Underline != actual.Underline)
            {
                changed.Add(nameof(StyleDefinition.Underline));
            }

            if (expected.Alignment != actual.Alignment)
            {
                changed.Add(nameof(StyleDefinition.Alignment));
            }

            if (expected.LeftIndent != actual.LeftIndent)
            {
                changed.Add(nameof(StyleDefinition.LeftIndent));
            }

            if (expected.RightIndent != actual.RightIndent)
            {
                changed.Add(nameof(StyleDefinition.RightIndent));
            }

            if (expected.FirstLineIndent != actual.FirstLineIndent)
            {
                changed.Add(nameof(StyleDefinition.FirstLineIndent));
            }

            if (expected.LineSpacing != actual.LineSpacing)
            {
                changed.Add(nameof(StyleDefinition.LineSpacing));
            }

            if (expected.LineSpacingRule != actual.LineSpacingRule)
            {
                changed.Add(nameof(StyleDefinition.LineSpacingRule));
            }

            if (expected.SpaceBefore != actual.SpaceBefore)
            {
                changed.Add(nameof(StyleDefinition.SpaceBefore));
            }

            if (expected.SpaceAfter != actual.SpaceAfter)
            {
                changed.Add(nameof(StyleDefinition.SpaceAfter));
            }

            if (expected.KeepWithNext != actual.KeepWithNext)
            {
                changed.Add(nameof(StyleDefinition.KeepWithNext));
            }

            if (expected.KeepTogether != actual.KeepTogether)
            {
                changed.Add(nameof(StyleDefinition.KeepTogether));
            }

            if (expected.PageBreakBefore != actual.PageBreakBefore)
            {
                changed.Add(nameof(StyleDefinition.PageBreakBefore));
            }

            if (expected.WidowControl != actual.WidowControl)
            {
                changed.Add(nameof(StyleDefinition.WidowControl));
            }

            if (expected.QuickStyle != actual.QuickStyle)
            {
                changed.Add(nameof(StyleDefinition.QuickStyle));
            }

            if (expected.Priority != actual.Priority)
            {
                changed.Add(nameof(StyleDefinition.Priority));
            }

            if (expected.Visibility != actual.Visibility)
            {
                changed.Add(nameof(StyleDefinition.Visibility));
            }

            return Array.AsReadOnly(changed.ToArray());
        }
    }
}
