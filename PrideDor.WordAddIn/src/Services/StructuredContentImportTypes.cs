/*
 * Declares plain data holders for a Word table's formatting settings and its borders, a Start/End
 * pair, and two exception types for import failures. These classes hold no logic: every property
 * is a settable auto-property, so other code fills them in and reads them back.
 */
using System;
using Word = Microsoft.Office.Interop.Word;

namespace PrideDor.WordAddIn.Services
{
    internal sealed class TargetTableFormattingProfile
    {
        internal string TableStyleName { get; set; }

        internal string CellParagraphStyleName { get; set; }

        internal Word.WdRowAlignment Alignment { get; set; }

        internal bool AllowAutoFit { get; set; }

        internal Word.WdPreferredWidthType PreferredWidthType { get; set; }

        internal float PreferredWidth { get; set; }

        internal float LeftIndent { get; set; }

        internal float TopPadding { get; set; }

        internal float BottomPadding { get; set; }

        internal float LeftPadding { get; set; }

        internal float RightPadding { get; set; }

        internal float Spacing { get; set; }

        internal bool ApplyStyleHeadingRows { get; set; }

        internal bool ApplyStyleLastRow { get; set; }

        internal bool ApplyStyleFirstColumn { get; set; }

        internal bool ApplyStyleLastColumn { get; set; }

        internal bool ApplyStyleRowBands { get; set; }

        internal bool ApplyStyleColumnBands { get; set; }

        /// <summary>
        /// No initializer, so this stays null until assigned; an empty list and null are different
        /// states.
        /// </summary>
        internal System.Collections.Generic.IReadOnlyList<TargetTableBorderFormattingProfile> Borders { get; set; }
    }

    internal sealed class TargetTableBorderFormattingProfile
    {
        internal Word.WdBorderType Type { get; set; }

        internal Word.WdLineStyle LineStyle { get; set; }

        internal Word.WdLineWidth LineWidth { get; set; }

        internal Word.WdColor Color { get; set; }
    }

    /// <summary>
    /// Nothing here ties Start to End; both default to zero.
    /// </summary>
    internal sealed class FormattingInterval
    {
        internal int Start { get; set; }

        internal int End { get; set; }
    }

    internal sealed class StructuredContentImportException : InvalidOperationException
    {
        /// <summary>
        /// The only constructor is internal and always takes an inner exception, so only this
        /// assembly creates it.
        /// </summary>
        internal StructuredContentImportException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    internal sealed class StructuredContentImportCancelledException : OperationCanceledException
    {
        /// <summary>
        /// Fixed message; callers catching OperationCanceledException also catch this.
        /// </summary>
        internal StructuredContentImportCancelledException()
            : base("已取消智能插入内容。")
        {
        }
    }
}
