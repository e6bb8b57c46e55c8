/*
 * Carries the user's answer to a confirmation: whether to proceed and whether to keep leading
 * indentation.
 */
namespace PrideDor.WordAddIn.Core.Commands
{
    public sealed class OperationConfirmationResult
    {
        public bool Confirmed { get; set; }
        public bool KeepLeadingIndent { get; set; }
    }
}
