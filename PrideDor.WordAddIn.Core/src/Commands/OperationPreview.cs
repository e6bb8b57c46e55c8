/*
 * Holds what a preview shows before an operation runs, with separate hit counts for keeping and
 * not keeping indentation.
 */
namespace PrideDor.WordAddIn.Core.Commands
{
    public sealed class OperationPreview
    {
        public string OperationName { get; set; }
        public string ScopeName { get; set; }
        public int HitsAll { get; set; }
        public int HitsKeepIndent { get; set; }
        public bool SupportsKeepIndent { get; set; }
        public string Note { get; set; }

        public int GetDisplayedHits(bool keepIndent)
        {
            // When keep-indent is unsupported, HitsAll is shown whatever keepIndent says.
            return SupportsKeepIndent && keepIndent ? HitsKeepIndent : HitsAll;
        }
    }
}
