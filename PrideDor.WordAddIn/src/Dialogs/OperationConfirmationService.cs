/*
 * Implements the confirmation service: it shows OperationConfirmForm for a preview through
 * WordUi.ShowDialog, passing the Word application supplied at construction (which may be null),
 * and packages the outcome.
 */
using System.Windows.Forms;
using PrideDor.WordAddIn.Commands;
using PrideDor.WordAddIn.Core.Commands;
using PrideDor.WordAddIn.Services;
using Word = Microsoft.Office.Interop.Word;

namespace PrideDor.WordAddIn.Dialogs
{
    internal sealed class OperationConfirmationService : IOperationConfirmationService
    {
        private readonly Word.Application application;

        internal OperationConfirmationService(Word.Application application = null)
        {
            this.application = application;
        }

        public OperationConfirmationResult Confirm(OperationPreview preview)
        {
            using (OperationConfirmForm form = new OperationConfirmForm(preview))
            {
                // Confirmed is true only for OK. KeepLeadingIndent is read inside the using block,
                // before the form is disposed, and is reported whether or not the user confirmed.
                bool confirmed = WordUi.ShowDialog(form, application) == DialogResult.OK;
                return new OperationConfirmationResult
                {
                    Confirmed = confirmed,
                    KeepLeadingIndent = form.KeepLeadingIndent
                };
            }
        }
    }
}
