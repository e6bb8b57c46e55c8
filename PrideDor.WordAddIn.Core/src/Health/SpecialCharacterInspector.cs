/*
 * Scans text for runs of two or more ASCII spaces and for single tabs, manual line breaks,
 * non-breaking spaces and ideographic spaces, and reports each as a HealthIssue in the Cleanup
 * category without changing the text. AddIssue turns relative positions into absolute ones using
 * baseStart and builds an issue ID from the rule, object, story, start and a running sequence.
 * CreateFingerprint captures nearby text in a readable form. Only non-breaking and ideographic
 * spaces are marked fixable; the ID a rule uses is the key that SpecialCharacterRepairPolicy looks
 * up.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PrideDor.WordAddIn.Core.Health
{
    /// <summary>
    /// Locates high-confidence paragraph whitespace issues without changing document text.
    /// </summary>
    public static class SpecialCharacterInspector
    {
        /// <summary>
        /// Returns issues in the supplied text.
        /// </summary>
        public static IReadOnlyList<HealthIssue> Inspect(
            string text,
            int storyType,
            int baseStart,
            string objectKind,
            string objectName)
        {
            if (text == null) throw new ArgumentNullException("text");
            if (baseStart < 0) throw new ArgumentOutOfRangeException("baseStart");

            var issues = new List<HealthIssue>();
            int sequence = 0;
            for (int index = 0; index < text.Length; index++)
            {
                char current = text[index];
                // A whole run of spaces is handled at once; a single space is normal and not
                // reported.
                if (current == ' ')
                {
                    int end = index + 1;
                    while (end < text.Length && text[end] == ' ') end++;
                    // For "a   b" the run starts at 1 and ends at 4, giving one issue for 3 spaces
                    // over [1,4).
                    if (end - index >= 2)
                    {
                        AddIssue(
                            issues, ref sequence, "cleanup.consecutive-spaces", "连续空格",
                            "发现 " + (end - index) + " 个连续半角空格。", text, storyType, baseStart,
                            index, end, objectKind, objectName, HealthRiskLevel.Information, true);
                    }
                    // The loop's own increment then moves past the run, so no space inside it is
                    // reported a second time.
                    index = end - 1;
                    continue;
                }

                string ruleId = null;
                string title = null;
                string description = null;
                // Every issue reported by this switch has Information risk; only the cases that
                // set canFix differ in fixability.
                HealthRiskLevel risk = HealthRiskLevel.Information;
                bool canFix = false;
                switch (current)
                {
                    case '\t':
                        ruleId = "cleanup.tab";
                        title = "制表符";
                        description = "发现制表符；删除前应确认它是否用于对齐。";
                        break;
                    case '\u000B':
                        ruleId = "cleanup.manual-line-break";
                        title = "手动换行符";
                        description = "发现手动换行符（Shift+Enter）。";
                        break;
                    case '\u00a0':
                        ruleId = "cleanup.nonbreaking-space";
                        title = "不间断空格";
                        description = "发现不间断空格，可能影响自动换行。";
                        canFix = true;
                        break;
                    case '\u3000':
                        ruleId = "cleanup.ideographic-space";
                        title = "全角空格";
                        description = "发现全角空格。";
                        canFix = true;
                        break;
                }
                if (ruleId != null)
                {
                    AddIssue(
                        issues, ref sequence, ruleId, title, description, text, storyType, baseStart,
                        index, index + 1, objectKind, objectName, risk, canFix);
                }
            }

            return issues.AsReadOnly();
        }

        private static void AddIssue(
            ICollection<HealthIssue> issues,
            ref int sequence,
            string ruleId,
            string title,
            string description,
            string text,
            int storyType,
            int baseStart,
            int relativeStart,
            int relativeEnd,
            string objectKind,
            string objectName,
            HealthRiskLevel risk,
            bool canFix)
        {
            // The sequence counts issues within this call, so IDs stay distinct even when two
            // issues share a start.
            sequence++;
            int start = baseStart + relativeStart;
            int end = baseStart + relativeEnd;
            // The ID combines rule, object kind and name, story type, absolute start and sequence,
            // separated by colons.
            string issueId = ruleId + ":" + objectKind + ":" + objectName + ":" +
                             storyType + ":" + start + ":" + sequence;
            issues.Add(new HealthIssue(
                issueId,
                ruleId,
                HealthCategory.Cleanup,
                title,
                description,
                risk,
                new DocumentLocation(storyType, start, end, objectKind, objectName,
                    CreateFingerprint(text, relativeStart, relativeEnd)),
                canFix,
                false));
        }

        private static string CreateFingerprint(string text, int start, int end)
        {
            // Up to 12 characters on each side of the issue are kept, clamped to the text bounds:
            // an issue at [20,23) uses [8,35).
            const int radius = 12;
            int contextStart = Math.Max(0, start - radius);
            int contextEnd = Math.Min(text.Length, end + radius);
            var fingerprint = new StringBuilder(contextEnd - contextStart);
            for (int index = contextStart; index < contextEnd; index++)
            {
                char current = text[index];
                switch (current)
                {
                    // The cell-end character is dropped, while paragraph, line-break and tab
                    // characters are shown as visible arrows so the fingerprint stays on one line.
                    case '\u0007': continue;
                    case '\r': fingerprint.Append('↵'); continue;
                    case '\n': fingerprint.Append('↵'); continue;
                    case '\u000B': fingerprint.Append('↲'); continue;
                    case '\t': fingerprint.Append('⇥'); continue;
                    default: fingerprint.Append(current); continue;
                }
            }

            // Trim removes leading and trailing whitespace, so a fingerprint can be shorter than
            // its context range.
            return fingerprint.ToString().Trim();
        }
    }
}
