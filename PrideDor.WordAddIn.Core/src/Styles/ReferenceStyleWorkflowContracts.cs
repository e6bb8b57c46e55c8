/*
 * Defines the outcomes and user choices of the reference-style workflow, and two interfaces
 * through which it reads styles, asks the user, backs up and applies changes on the host.
 * IReferenceStyleSession is disposable, so a reference opened read-only is meant to be released by
 * its caller.
 */
using System;
using System.Collections.Generic;

namespace PrideDor.WordAddIn.Core.Styles
{
    public enum ReferenceStyleWorkflowStatus
    {
        Cancelled,
        UnsupportedReference,
        InvalidReferenceStyles,
        InvalidTargetStyles,
        UserCancelled,
        BackupFailed,
        ImportedToGallery,
        Completed
    }

    public enum ReferenceStyleAction
    {
        Cancel,
        ImportToGallery,
        ApplyToDocument
    }

    public enum StyleApplyStatus
    {
        Complete,
        Partial,
        Failed
    }

    public interface IReferenceStyleSession : IDisposable
    {
        IReadOnlyList<StyleDefinition> ReadStyles();
    }

    public interface IReferenceStyleWorkflowPort
    {
        string SelectReferencePath();
        IReferenceStyleSession OpenReferenceReadOnly(string path);
        IReadOnlyList<StyleDefinition> ReadCurrentStyles();
        IReadOnlyDictionary<string, int> CountAffectedParagraphs();
        ReferenceStyleAction Confirm(IReadOnlyList<StyleConflictPreview> preview);
        string CreateBackup();
        IDisposable BeginUndoScope();
        /// <summary>
        /// Returns a list of strings; this file doesn't say what each entry names.
        /// </summary>
        IReadOnlyList<string> AddStylesToGallery(IReadOnlyList<StyleDefinition> referenceStyles);
        void ApplyStyles(IReadOnlyList<StyleDefinition> referenceStyles);
    }
}
