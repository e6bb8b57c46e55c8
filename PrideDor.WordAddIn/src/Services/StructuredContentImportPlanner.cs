/*
 * Plain data types that carry a structured-content import plan and its outcome. A plan holds
 * heading items and emphasis runs from the source together with paragraph and heading-level
 * figures, and derives its deepest relative heading depth when it is built. A source plan pairs a
 * plan with a normalized source path and an optional generated heading title, which adds one to
 * the effective paragraph and heading counts. The import result carries counts and an end position
 * back to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrideDor.WordAddIn.Services
{
    /// <summary>
    /// SourceIndex ties the item to its position in the source, and RelativeDepth is the depth
    /// relative to the source's root heading.
    /// </summary>
    internal sealed class StructuredContentItem
    {
        internal int SourceIndex { get; set; }
        internal string Text { get; set; }
        internal int? HeadingLevel { get; set; }
        internal int RelativeDepth { get; set; }
    }

    internal sealed class StructuredContentEmphasis
    {
        internal int SourceIndex { get; set; }
        internal string Text { get; set; }
        internal bool Bold { get; set; }
        internal bool Italic { get; set; }
    }

    internal sealed class StructuredContentPlan
    {
        internal StructuredContentPlan(
            IReadOnlyList<StructuredContentItem> items,
            IReadOnlyList<StructuredContentEmphasis> emphasisItems,
            int paragraphCount,
            int sourceRootHeadingLevel,
            int sourceMaximumHeadingLevel)
        {
            Items = items ?? throw new ArgumentNullException("items");
            EmphasisItems = emphasisItems ?? throw new ArgumentNullException("emphasisItems");
            ParagraphCount = paragraphCount;
            SourceRootHeadingLevel = sourceRootHeadingLevel;
            SourceMaximumHeadingLevel = sourceMaximumHeadingLevel;
            // Example: item depths 0, 1, 2 and 1 give 2; an empty list gives 0.
            MaximumRelativeDepth = items.Count == 0
                ? 0
                : items.Max(item => item.RelativeDepth);
        }

        internal IReadOnlyList<StructuredContentItem> Items { get; }
        internal IReadOnlyList<StructuredContentEmphasis> EmphasisItems { get; }
        internal int ParagraphCount { get; }
        internal int SourceRootHeadingLevel { get; }
        internal int SourceMaximumHeadingLevel { get; }
        internal int MaximumRelativeDepth { get; }
        /// <summary>
        /// Every item counts as one heading, so this is simply the item count.
        /// </summary>
        internal int HeadingCount { get { return Items.Count; } }
    }

    internal sealed class StructuredContentSourcePlan
    {
        internal StructuredContentSourcePlan(
            string sourcePath,
            StructuredContentPlan plan,
            string generatedHeadingTitle = null)
        {
            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                throw new ArgumentException("来源文件路径不能为空。", "sourcePath");
            }
            // The path is stored in full form, so DisplayName and path comparisons do not depend
            // on the working directory.
            SourcePath = System.IO.Path.GetFullPath(sourcePath);
            Plan = plan ?? throw new ArgumentNullException("plan");
            // A title that is blank or whitespace becomes null; otherwise it is trimmed, so "
            // Intro  " becomes "Intro".
            GeneratedHeadingTitle = string.IsNullOrWhiteSpace(generatedHeadingTitle)
                ? null
                : generatedHeadingTitle.Trim();
        }

        internal string SourcePath { get; }
        internal string DisplayName { get { return System.IO.Path.GetFileName(SourcePath); } }
        internal StructuredContentPlan Plan { get; }
        internal string GeneratedHeadingTitle { get; }
        internal bool HasGeneratedHeading { get { return !string.IsNullOrWhiteSpace(GeneratedHeadingTitle); } }
        /// <summary>
        /// Example: 10 paragraphs and 3 headings with a generated title give 11 effective
        /// paragraphs and 4 effective headings.
        /// </summary>
        internal int EffectiveParagraphCount
        {
            get { return Plan.ParagraphCount + (HasGeneratedHeading ? 1 : 0); }
        }

        internal int EffectiveHeadingCount
        {
            get { return Plan.HeadingCount + (HasGeneratedHeading ? 1 : 0); }
        }
    }

    internal sealed class StructuredContentImportResult
    {
        internal int ParagraphCount { get; set; }
        internal int HeadingCount { get; set; }
        internal int RemovedForeignStyleCount { get; set; }
        internal int InsertedEnd { get; set; }
    }
}
