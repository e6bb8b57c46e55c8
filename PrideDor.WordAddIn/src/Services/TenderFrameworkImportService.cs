/*
 * Immutable records describe entries, package choices and candidate sections found in a tender
 * source, plus a mutable holder for the chosen styling. Constructors clamp pages and offsets so
 * page numbers are at least one and end offsets never fall before start offsets. A candidate
 * bundles its items with its page span and its source span.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;

namespace PrideDor.WordAddIn.Services
{
    internal sealed class TenderFrameworkItem
    {
        internal TenderFrameworkItem(string text, int level, int pageNumber, int sourceStart, int sourceEnd, string packageKey = null, bool hasMatchedFormat = true)
        {
            Text = text;
            // Level is clamped to 1 through 9, so 0 becomes 1 and 12 becomes 9.
            Level = Math.Max(1, Math.Min(9, level));
            PageNumber = Math.Max(1, pageNumber);
            SourceStart = sourceStart;
            // A reversed span such as start 40, end 30 collapses to an empty span at 40.
            SourceEnd = Math.Max(sourceStart, sourceEnd);
            PackageKey = packageKey;
            HasMatchedFormat = hasMatchedFormat;
        }

        internal string Text { get; }
        internal int Level { get; }
        internal int PageNumber { get; }
        internal int SourceStart { get; }
        internal int SourceEnd { get; }
        internal string PackageKey { get; }
        internal bool HasMatchedFormat { get; }
    }

    internal sealed class TenderPackageOption
    {
        internal TenderPackageOption(string key, string code, string displayName, int pageNumber)
        {
            Key = key ?? throw new ArgumentNullException(nameof(key));
            Code = code ?? throw new ArgumentNullException(nameof(code));
            DisplayName = displayName ?? throw new ArgumentNullException(nameof(displayName));
            PageNumber = Math.Max(1, pageNumber);
        }

        internal string Key { get; }
        internal string Code { get; }
        internal string DisplayName { get; }
        internal int PageNumber { get; }

        public override string ToString()
        {
            // Used as list text: the display name followed by its page in the original file.
            return DisplayName + "（原文件第 " + PageNumber + " 页）";
        }
    }

    internal sealed class TenderFrameworkCandidate
    {
        internal TenderFrameworkCandidate(string title, int startPage, int endPage, int sourceStart, int titleEnd, int sourceEnd, int score, IReadOnlyList<TenderFrameworkItem> items, string packageKey = null)
        {
            Title = title;
            StartPage = Math.Max(1, startPage);
            // EndPage is raised to StartPage when smaller, so pages 5 to 3 become 5 to 5.
            EndPage = Math.Max(StartPage, endPage);
            SourceStart = sourceStart;
            TitleEnd = Math.Max(sourceStart, titleEnd);
            // Clamping keeps SourceStart ≤ TitleEnd ≤ SourceEnd, so a title end of 10 with a
            // source end of 8 gives a source end of 10.
            SourceEnd = Math.Max(TitleEnd, sourceEnd);
            Score = score;
            // A null list throws, but an empty list is accepted.
            Items = items ?? throw new ArgumentNullException(nameof(items));
            PackageKey = packageKey;
        }

        internal string Title { get; }
        internal int StartPage { get; }
        internal int EndPage { get; }
        internal int SourceStart { get; }
        internal int TitleEnd { get; }
        internal int SourceEnd { get; }
        internal int Score { get; }
        internal IReadOnlyList<TenderFrameworkItem> Items { get; }
        internal string PackageKey { get; }

        public override string ToString()
        {
            return Title + "（第 " + StartPage + "～" + EndPage + " 页）";
        }
    }

    /// <summary>
    /// Properties are settable and unchecked, so any combination of mode, preset and path can be
    /// stored.
    /// </summary>
    internal sealed class TenderFrameworkStyleChoice
    {
        internal TenderFrameworkStyleMode Mode { get; set; }
        internal StylePreset Preset { get; set; }
        internal string ReferencePath { get; set; }
    }
}
