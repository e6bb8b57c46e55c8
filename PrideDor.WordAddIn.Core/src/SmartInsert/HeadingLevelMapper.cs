/*
 * Maps heading levels from inserted content onto the target document while keeping their relative
 * spacing, within Word's heading levels 1–9. Callers first pick a root level, either by suggestion
 * or bounded by the maximum, and then map each level with Map or MapRelativeDepth. Those methods
 * throw when a result would pass 9.
 */
using System;

namespace PrideDor.WordAddIn.Core.SmartInsert
{
    public static class HeadingLevelMapper
    {
        public const int MinimumLevel = 1;
        public const int MaximumLevel = 9;

        public static int SuggestTargetRootLevel(int? surroundingHeadingLevel, int sourceRootLevel, int sourceMaximumLevel)
        {
            ValidateSourceRange(sourceRootLevel, sourceMaximumLevel);
            var desired = surroundingHeadingLevel.HasValue ? surroundingHeadingLevel.Value + 1 : MinimumLevel;
            // Suggests one level below the surrounding heading, or level 1 when there is none,
            // then caps it so the deepest source level still fits. For example, a surrounding
            // level of 8 with a source range of 2–4 wants 9 but gets 7.
            return Math.Min(Math.Max(MinimumLevel, desired), GetMaximumTargetRootLevel(sourceRootLevel, sourceMaximumLevel));
        }

        public static int GetMaximumTargetRootLevel(int sourceRootLevel, int sourceMaximumLevel)
        {
            ValidateSourceRange(sourceRootLevel, sourceMaximumLevel);
            // Leaves room for the source's depth: a range of 2–4 spans 2 levels, so the root can
            // be at most 9 − 2 = 7.
            return MaximumLevel - (sourceMaximumLevel - sourceRootLevel);
        }

        public static int Map(int sourceLevel, int sourceRootLevel, int targetRootLevel)
        {
            ValidateLevel(sourceLevel, "sourceLevel");
            ValidateLevel(sourceRootLevel, "sourceRootLevel");
            ValidateLevel(targetRootLevel, "targetRootLevel");

            if (sourceLevel < sourceRootLevel)
            {
                throw new ArgumentOutOfRangeException("sourceLevel", "来源标题级别不能高于来源根标题。 ");
            }

            // Keeps the offset from the root; with a source root of 2 and a target root of 3,
            // source level 4 maps to 5.
            var mapped = targetRootLevel + (sourceLevel - sourceRootLevel);
            if (mapped > MaximumLevel) throw new InvalidOperationException("映射后的标题超过 Word 支持的标题 9，请选择更高的起始层级。 ");
            return mapped;
        }

        public static int SuggestTargetRootLevelByDepth(int? surroundingHeadingLevel, int maximumRelativeDepth)
        {
            ValidateRelativeDepth(maximumRelativeDepth);
            var desired = surroundingHeadingLevel.HasValue ? surroundingHeadingLevel.Value + 1 : MinimumLevel;
            return Math.Min(Math.Max(MinimumLevel, desired), GetMaximumTargetRootLevelByDepth(maximumRelativeDepth));
        }

        public static int GetMaximumTargetRootLevelByDepth(int maximumRelativeDepth)
        {
            ValidateRelativeDepth(maximumRelativeDepth);
            return MaximumLevel - maximumRelativeDepth;
        }

        public static int MapRelativeDepth(int relativeDepth, int targetRootLevel)
        {
            ValidateRelativeDepth(relativeDepth);
            ValidateLevel(targetRootLevel, "targetRootLevel");
            var mapped = targetRootLevel + relativeDepth;
            if (mapped > MaximumLevel) throw new InvalidOperationException("映射后的标题超过 Word 支持的标题 9，请选择更高的起始层级。 ");
            return mapped;
        }

        private static void ValidateSourceRange(int root, int maximum)
        {
            ValidateLevel(root, "root");
            ValidateLevel(maximum, "maximum");
            if (maximum < root) throw new ArgumentOutOfRangeException("maximum", "来源最大标题级别不能高于根标题。 ");
        }

        private static void ValidateLevel(int level, string parameterName)
        {
            if (level < MinimumLevel || level > MaximumLevel) throw new ArgumentOutOfRangeException(parameterName);
        }

        private static void ValidateRelativeDepth(int relativeDepth)
        {
            // A relative depth must be 0–8, which guarantees a target root of at least 1.
            if (relativeDepth < 0 || relativeDepth >= MaximumLevel) throw new ArgumentOutOfRangeException("relativeDepth");
        }
    }
}
