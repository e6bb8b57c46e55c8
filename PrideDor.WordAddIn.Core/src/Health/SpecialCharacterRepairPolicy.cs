/*
 * Maps each inspector rule ID to a replacement, and only when the selected text is exactly what
 * that rule reports, so text that has changed since inspection is not replaced.
 */
using System;

namespace PrideDor.WordAddIn.Core.Health
{
    /// <summary>
    /// Chooses replacements for whitespace issues reported by the inspector.
    /// </summary>
    public static class SpecialCharacterRepairPolicy
    {
        /// <summary>Returns true when the rule and exact selected text have a replacement.</summary>
        public static bool TryCreateReplacement(
            string ruleId, string currentText, out string replacement, out string description)
        {
            replacement = null;
            description = null;
            // A blank rule ID or null text returns false, with both out values left null.
            if (string.IsNullOrWhiteSpace(ruleId) || currentText == null) return false;

            switch (ruleId)
            {
                case "cleanup.consecutive-spaces":
                    // The text must be two or more ASCII spaces and nothing else: "   " becomes "
                    // ", while " " or " x " is refused.
                    if (currentText.Length < 2 || currentText.Trim(' ').Length != 0) return false;
                    replacement = " ";
                    description = "将连续半角空格合并为一个半角空格";
                    return true;
                case "cleanup.tab":
                    if (!string.Equals(currentText, "\t", StringComparison.Ordinal)) return false;
                    replacement = " ";
                    description = "将制表符替换为一个半角空格";
                    return true;
                case "cleanup.manual-line-break":
                    if (!string.Equals(currentText, "\u000B", StringComparison.Ordinal)) return false;
                    // A manual line break becomes a paragraph mark, which splits the paragraph in
                    // two.
                    replacement = "\r";
                    description = "将手动换行符替换为段落标记";
                    return true;
                case "cleanup.nonbreaking-space":
                    if (!string.Equals(currentText, "\u00a0", StringComparison.Ordinal)) return false;
                    replacement = " ";
                    description = "将不间断空格替换为半角空格";
                    return true;
                case "cleanup.ideographic-space":
                    if (!string.Equals(currentText, "\u3000", StringComparison.Ordinal)) return false;
                    replacement = " ";
                    description = "将全角空格替换为半角空格";
                    return true;
                default:
                    // Unknown rule IDs, including ones the inspector might add later, get no
                    // replacement.
                    return false;
            }
        }
    }
}
