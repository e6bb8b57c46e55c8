/*
 * Lists the table operations as a fixed set of values; opposite actions such as LockWidth and
 * UnlockWidth, or AllowRowSplit and PreventRowSplit, are separate values.
 */
namespace PrideDor.WordAddIn.Core.Tables
{
    /// <summary>Closed vocabulary of user intentions executed by the Word adapter.</summary>
    public enum TableToolAction
    {
        RemoveEmptyParagraphs,
        RepeatHeader,
        Center,
        AlignLeft,
        Transpose,
        UnifyFormat,
        LockWidth,
        UnlockWidth,
        LockHeight,
        UnlockHeight,
        SmartAlign,
        SetFont,
        FitWindow,
        FitContents,
        FullGrid,
        ClearIndents,
        AllowRowSplit,
        PreventRowSplit
    }
}
