using System;
using System.Collections.Generic;
using System.Linq;

namespace PrideDor.WordAddIn.Core.Styles
{
    /// <summary>
    /// Only the Complete and GalleryImported factories carry a payload; lists are copied and never
    /// null, so callers may read them on any status.
    /// </summary>
    public sealed class ReferenceStyleWorkflowResult
    {
        /// <summary>
        /// Success statuses are refused here so a success result always has a preview and backup
        /// path.
        /// </summary>
        internal static ReferenceStyleWorkflowResult Incomplete(ReferenceStyleWorkflowStatus status)
        {
            if (status == ReferenceStyleWorkflowStatus.Completed
                || status == ReferenceStyleWorkflowStatus.ImportedToGallery)
            {
                throw new ArgumentException("Completed results require a success payload.", nameof(status));
            }

            return new ReferenceStyleWorkflowResult(status, null, null, null, null);
        }

        internal static ReferenceStyleWorkflowResult Complete(
            IReadOnlyList<StyleConflictPreview> preview,
            string backupPath,
            StyleApplyVerificationResult verification)
        {
            if (preview == null)
            {
                throw new ArgumentNullException(nameof(preview));
            }

            if (String.IsNullOrWhiteSpace(backupPath))
            {
                throw new ArgumentException("Backup path is required.", nameof(backupPath));
            }

            if (verification == null)
            {
                throw new ArgumentNullException(nameof(verification));
            }

            return new ReferenceStyleWorkflowResult(
                ReferenceStyleWorkflowStatus.Completed,
                preview,
                backupPath,
                verification,
                null);
        }

        internal static ReferenceStyleWorkflowResult GalleryImported(
            IReadOnlyList<StyleConflictPreview> preview,
            string backupPath,
            IReadOnlyList<string> importedStyleNames)
        {
            if (preview == null)
            {
                throw new ArgumentNullException(nameof(preview));
            }

            if (String.IsNullOrWhiteSpace(backupPath))
            {
                throw new ArgumentException("Backup path is required.", nameof(backupPath));
            }

            if (importedStyleNames == null || importedStyleNames.Count == 0)
            {
                throw new ArgumentException("At least one imported style name is required.", nameof(importedStyleNames));
            }

            // Ordinal comparison: names differing only in case count as distinct.
            var uniqueNames = new HashSet<string>(StringComparer.Ordinal);
            for (var index = 0; index < importedStyleNames.Count; index++)
            {
                if (String.IsNullOrWhiteSpace(importedStyleNames[index])
                    || !uniqueNames.Add(importedStyleNames[index]))
                {
                    throw new ArgumentException(
                        "Imported style names cannot be empty or duplicated.",
                        nameof(importedStyleNames));
                }
            }

            return new ReferenceStyleWorkflowResult(
                ReferenceStyleWorkflowStatus.ImportedToGallery,
                preview,
                backupPath,
                null,
                importedStyleNames);
        }

        private ReferenceStyleWorkflowResult(
            ReferenceStyleWorkflowStatus status,
            IReadOnlyList<StyleConflictPreview> preview,
            string backupPath,
            StyleApplyVerificationResult verification,
            IReadOnlyList<string> importedStyleNames)
        {
            Status = status;
            // Copying into a read-only array keeps later changes to the caller's list out of this
            // result.
            Preview = preview == null
                ? EmptyPreview
                : Array.AsReadOnly(preview.ToArray());
            BackupPath = backupPath;
            Verification = verification;
            ImportedStyleNames = importedStyleNames == null
                ? EmptyStyleNames
                : Array.AsReadOnly(importedStyleNames.ToArray());
        }

        public ReferenceStyleWorkflowStatus Status { get; }
        public IReadOnlyList<StyleConflictPreview> Preview { get; }
        public string BackupPath { get; }
        public StyleApplyVerificationResult Verification { get; }
        public IReadOnlyList<string> ImportedStyleNames { get; }

        private static readonly IReadOnlyList<StyleConflictPreview> EmptyPreview =
            Array.AsReadOnly(new StyleConflictPreview[0]);
        private static readonly IReadOnlyList<string> EmptyStyleNames =
            Array.AsReadOnly(new string[0]);
    }

    public sealed class ReferenceStyleWorkflow
    {
        private readonly IReferenceStyleWorkflowPort port;

        public ReferenceStyleWorkflow(IReferenceStyleWorkflowPort port)
        {
            this.port = port ?? throw new ArgumentNullException(nameof(port));
        }

        /// <summary>
        /// Order matters: validate the reference, read both style sets, preview, confirm, back up,
        /// then change the document inside an undo scope. Any early exit before the backup leaves
        /// the document untouched.
        /// </summary>
        public ReferenceStyleWorkflowResult Execute()
        {
            var referencePath = port.SelectReferencePath();
            if (String.IsNullOrWhiteSpace(referencePath))
            {
                return ReferenceStyleWorkflowResult.Incomplete(ReferenceStyleWorkflowStatus.Cancelled);
            }

            // Extension is checked before opening so unsupported files are never opened.
            if (!StyleReferenceFilePolicy.IsSupportedPath(referencePath))
            {
                return ReferenceStyleWorkflowResult.Incomplete(
                    ReferenceStyleWorkflowStatus.UnsupportedReference);
            }

            var session = port.OpenReferenceReadOnly(referencePath);
            if (session == null)
            {
                throw new InvalidOperationException("The reference session cannot be null.");
            }

            // The reference session stays open until the whole workflow ends, including the apply
            // and verification.
            using (session)
            {
                var referenceStyles = session.ReadStyles();
                if (!ContainsCompleteCatalog(referenceStyles))
                {
                    return ReferenceStyleWorkflowResult.Incomplete(
                        ReferenceStyleWorkflowStatus.InvalidReferenceStyles);
                }

                // The snapshot detaches the expected values from the session's objects, so later
                // mutation cannot alter what verification compares against.
                var ownedReferenceStyles = CreateStyleSnapshot(referenceStyles);
                var targetStyles = port.ReadCurrentStyles();
                if (!ContainsCompleteCatalog(targetStyles))
                {
                    return ReferenceStyleWorkflowResult.Incomplete(
                        ReferenceStyleWorkflowStatus.InvalidTargetStyles);
                }

                // Counts come from the current document and must cover every catalog key, or the
                // preview builder throws.
                var counts = port.CountAffectedParagraphs();
                var preview = StyleConflictPreviewBuilder.Build(ownedReferenceStyles, targetStyles, counts);
                var action = port.Confirm(preview);
                if (action == ReferenceStyleAction.Cancel)
                {
                    return ReferenceStyleWorkflowResult.Incomplete(
                        ReferenceStyleWorkflowStatus.UserCancelled);
                }

                // Any action other than the two known ones throws instead of silently doing
                // nothing after confirmation.
                if (action != ReferenceStyleAction.ImportToGallery
                    && action != ReferenceStyleAction.ApplyToDocument)
                {
                    throw new InvalidOperationException("Unknown reference style action.");
                }

                // A missing backup stops the workflow before any change is made.
                var backupPath = port.CreateBackup();
                if (String.IsNullOrWhiteSpace(backupPath))
                {
                    return ReferenceStyleWorkflowResult.Incomplete(
                        ReferenceStyleWorkflowStatus.BackupFailed);
                }

                using (var undoScope = port.BeginUndoScope())
                {
                    if (undoScope == null)
                    {
                        throw new InvalidOperationException("The undo scope cannot be null.");
                    }

                    // A second copy is handed to the port so anything it does to these objects
                    // leaves the expected snapshot intact.
                    var writableStyles = CreateStyleSnapshot(ownedReferenceStyles);
                    if (action == ReferenceStyleAction.ImportToGallery)
                    {
                        // Gallery import is not verified; the result records only the names the
                        // port reports, which must be non-empty and unique.
                        var importedStyleNames = port.AddStylesToGallery(writableStyles);
                        return ReferenceStyleWorkflowResult.GalleryImported(
                            preview,
                            backupPath,
                            importedStyleNames);
                    }

                    port.ApplyStyles(writableStyles);
                    // Styles are read back after applying, and verification compares them with the
                    // untouched snapshot.
                    var actualStyles = port.ReadCurrentStyles();
                    var verification = StyleVerificationBuilder.Build(ownedReferenceStyles, actualStyles);
                    return ReferenceStyleWorkflowResult.Complete(preview, backupPath, verification);
                }
            }
        }

        /// <summary>
        /// Exactly one non-null style per catalog key, matched ordinally; any extra, missing or
        /// repeated key fails.
        /// </summary>
        private static bool ContainsCompleteCatalog(IReadOnlyList<StyleDefinition> styles)
        {
            if (styles == null || styles.Count != StyleCatalog.Keys.Count)
            {
                return false;
            }

            var found = new HashSet<string>(StringComparer.Ordinal);
            for (var index = 0; index < styles.Count; index++)
            {
                var style = styles[index];
                if (style == null || !StyleCatalog.ContainsKey(style.Key) || !found.Add(style.Key))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Shallow field copy of every StyleDefinition property; a property added to
        /// StyleDefinition must be added here or it is lost from the snapshot.
        /// </summary>
        private static IReadOnlyList<StyleDefinition> CreateStyleSnapshot(IReadOnlyList<StyleDefinition> styles)
        {
            var copy = new StyleDefinition[styles.Count];
            for (var index = 0; index < styles.Count; index++)
            {
                var style = styles[index];
                copy[index] = new StyleDefinition
                {
                    Key = style.Key,
                    DisplayName = style.DisplayName,
                    FontNameAscii = style.FontNameAscii,
                    FontNameFarEast = style.FontNameFarEast,
                    FontSize = style.FontSize,
                    Bold = style.Bold,
                    Italic = style.Italic,
                    FontColor = style.FontColor,
                    Underline = style.Underline,
                    Alignment = style.Alignment,
                    LeftIndent = style.LeftIndent,
                    RightIndent = style.RightIndent,
                    FirstLineIndent = style.FirstLineIndent,
                    LineSpacing = style.LineSpacing,
                    LineSpacingRule = style.LineSpacingRule,
                    SpaceBefore = style.SpaceBefore,
                    SpaceAfter = style.SpaceAfter,
                    KeepWithNext = style.KeepWithNext,
                    KeepTogether = style.KeepTogether,
                    PageBreakBefore = style.PageBreakBefore,
                    WidowControl = style.WidowControl,
                    QuickStyle = style.QuickStyle,
                    Priority = style.Priority,
                    Visibility = style.Visibility
                };
            }

            return Array.AsReadOnly(copy);
        }
    }
}
