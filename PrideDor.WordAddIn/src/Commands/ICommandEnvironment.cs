/*
 * Declares the interfaces through which commands reach Word and the user: obtaining an editable
 * document or a reason it cannot be edited, opening an undo scope, showing progress, messages and
 * status text, confirming a previewed operation, capturing a document snapshot and applying a list
 * of text edits.
 */
using System.Collections.Generic;
using PrideDor.WordAddIn.Core.Commands;
using PrideDor.WordAddIn.Core.Documents;
using Word = Microsoft.Office.Interop.Word;

namespace PrideDor.WordAddIn.Commands
{
    internal interface ICommandEnvironment
    {
        /// <summary>
        /// In the Word implementation, a false result leaves document null and puts a user-facing
        /// message in reason.
        /// </summary>
        bool TryGetEditableDocument(out Word.Document document, out string reason);
        System.IDisposable BeginUndo(string name);
        IProgressDisplay ShowProgress(string operationName, int total);
        void ShowInformation(string message);
        void ShowError(string message);
        void SetStatus(string message);
        void ClearStatus();
    }

    internal interface IOperationConfirmationService
    {
        OperationConfirmationResult Confirm(OperationPreview preview);
    }

    internal interface IProgressDisplay : System.IDisposable
    {
        bool CancellationRequested { get; }
        void SetStage(string stage);
        void Report(int completed, int total);
    }

    internal interface IWordSnapshotService
    {
        DocumentSnapshot Capture(Word.Document document);
    }

    internal interface IWordEditApplier
    {
        /// <summary>
        /// The callback receives two integers as the edits are applied.
        /// </summary>
        int Apply(Word.Document document, IReadOnlyList<TextEdit> edits,
            System.Action<int, int> reportProgress);
    }
}
