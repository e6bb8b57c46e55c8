/*
 * Plain holders for formatting read from a target Word document: a body font size plus separate
 * table and picture paragraph profiles, all settable properties with no logic of their own.
 */
using Microsoft.Office.Interop.Word;

namespace PrideDor.WordAddIn.Services
{
    internal sealed class TargetDocumentFormattingProfile
    {
        internal float BodyFontSize { get; set; }
        internal TargetTableFormattingProfile Table { get; set; }
        internal TargetImageFormattingProfile Image { get; set; }
    }

    /// <summary>
    /// Paragraph formatting of the target's picture paragraph nearest the insertion point, given
    /// to the inserted pictures' paragraphs.
    /// </summary>
    internal sealed class TargetImageFormattingProfile
    {
        internal string ParagraphStyleName { get; set; }
        internal WdParagraphAlignment Alignment { get; set; }
        internal float LeftIndent { get; set; }
        internal float RightIndent { get; set; }
        internal float FirstLineIndent { get; set; }
        internal float SpaceBefore { get; set; }
        internal float SpaceAfter { get; set; }
        /// <summary>
        /// In points; read together with LineSpacingRule, which decides how Word applies this
        /// value.
        /// </summary>
        internal float LineSpacing { get; set; }
        internal WdLineSpacing LineSpacingRule { get; set; }
        /// <summary>
        /// An int rather than bool, as Word's ParagraphFormat types this flag.
        /// </summary>
        internal int KeepTogether { get; set; }
        internal int KeepWithNext { get; set; }
    }
}
