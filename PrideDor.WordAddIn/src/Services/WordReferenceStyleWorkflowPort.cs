/*
 * Implements the Word side of the reference-file workflow for one target document and keeps state
 * between steps in fields. SelectReferencePath stores the chosen path. OpenReferenceReadOnly
 * returns a session whose callback fills referenceStyles and importableStyles when it reads.
 * ReadCurrentStyles keeps the first target read, and Confirm shows the preview and stores the
 * picked names. AddStylesToGallery or ApplyStyles then import those names from the stored path, so
 * they rely on the earlier steps having run. A progress window opened by ShowWork stays up across
 * steps until Confirm or CloseProgress closes it.
 */
using System;
using System.Collections.Generic;
using Word = Microsoft.Office.Interop.Word;
using PrideDor.WordAddIn.Core.Styles;
using PrideDor.WordAddIn.Dialogs;

namespace PrideDor.WordAddIn.Services;

internal sealed class WordReferenceStyleWorkflowPort : IReferenceStyleWorkflowPort
{
    private readonly Word.Application application;
    private readonly Word.Document targetDocument;
    private readonly WordStyleReader reader = new();
    private readonly WordStyleApplier applier = new();
    private readonly DocumentBackupService backup = new();
    private string? referencePath;
    private IReadOnlyList<StyleDefinition>? referenceStyles;
    private IReadOnlyList<StyleDefinition>? targetStyles;
    private IReadOnlyList<ImportableWordStyle>? importableStyles;
    private IReadOnlyList<string>? selectedStyleNames;
    private ProgressForm? progress;

    internal WordReferenceStyleWorkflowPort(
        Word.Application application,
        Word.Document targetDocument)
    {
        this.application = application ?? throw new ArgumentNullException(nameof(application));
        this.targetDocument = targetDocument ?? throw new ArgumentNullException(nameof(targetDocument));
    }

    /// <summary>
    /// CreateBackup sets it only on failure, and nothing here resets it.
    /// </summary>
    internal string? LastError { get; private set; }
    /// <summary>
    /// Number of gallery-visible styles measured by the latest AddStylesToGallery or ApplyStyles.
    /// </summary>
    internal int LastHomeGalleryStyleCount { get; private set; }

    internal StylePreset? SavePreset(StylePresetStore store)
    {
        if (store is null)
            throw new ArgumentNullException(nameof(store));
        // Returns null unless a path was picked and Confirm stored at least one name; a cancelled
        // picker or preview clears those fields.
        if (string.IsNullOrWhiteSpace(referencePath) ||
            selectedStyleNames is null ||
            selectedStyleNames.Count == 0)
        {
            return null;
        }

        return store.Save(referencePath!, selectedStyleNames);
    }

    public string? SelectReferencePath()
    {
        DiagnosticLog.Write("ReferenceStyle: showing source file picker");
        using var dialog = new System.Windows.Forms.OpenFileDialog
        {
            Title = "选择 Word 样式参考文件",
            Filter = "Word 样式参考文件 (*.docx;*.dotx)|*.docx;*.dotx",
            CheckFileExists = true,
            Multiselect = false
        };

        if (WordUi.ShowDialog(dialog, application) != System.Windows.Forms.DialogResult.OK)
        {
            DiagnosticLog.Write("ReferenceStyle: source file picker cancelled");
            // Clearing the path on cancel stops SavePreset and the import steps from reusing an
            // earlier file.
            referencePath = null;
            return null;
        }

        referencePath = dialog.FileName;
        DiagnosticLog.Write("ReferenceStyle: source file selected");
        return referencePath;
    }

    public IReferenceStyleSession OpenReferenceReadOnly(string path)
    {
        ShowWork("正在打开参考文件");
        application.StatusBar = "Word小黑盒：正在读取参考文件样式…";
        System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
        DiagnosticLog.Write("ReferenceStyle: opening source document");
        // The callback writes into this port's fields, so the later preview sees the reference
        // styles and importable list from the session's ReadStyles.
        return new WordReferenceStyleSession(application, path, (styles, availableStyles) =>
        {
            referenceStyles = styles;
            importableStyles = availableStyles;
        });
    }

    public IReadOnlyList<StyleDefinition> ReadCurrentStyles()
    {
        progress?.SetStage("正在读取当前文档样式");
        var styles = reader.Read(targetDocument);
        // The field keeps the first read made on this port, while each call still returns a fresh
        // read.
        targetStyles ??= styles;
        return styles;
    }

    public IReadOnlyDictionary<string, int> CountAffectedParagraphs()
        => applier.CountAffectedParagraphs(targetDocument);

    public ReferenceStyleAction Confirm(IReadOnlyList<StyleConflictPreview> preview)
    {
        // The status text and wait cursor set by OpenReferenceReadOnly are reset and the progress
        // window closed before the modal preview opens.
        application.StatusBar = string.Empty;
        System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        CloseProgress();
        using var dialog = new StylePreviewForm(
            preview,
            referenceStyles,
            targetStyles,
            "Word小黑盒 - 参考文件样式",
            true,
            importableStyles);
        if (WordUi.ShowDialog(dialog, application) != System.Windows.Forms.DialogResult.OK)
        {
            // Cancelling clears the selection, so SavePreset then returns null.
            selectedStyleNames = null;
            return ReferenceStyleAction.Cancel;
        }

        // The names are kept for the import steps and SavePreset; the returned action is the
        // dialog's choice.
        selectedStyleNames = dialog.SelectedStyleNames;
        return dialog.SelectedAction;
    }

    public string CreateBackup()
    {
        try
        {
            ShowWork("正在创建安全备份");
            DiagnosticLog.Write("ReferenceStyle: creating backup");
            // A failure becomes LastError plus a null result instead of an exception.
            return backup.CreateBackup(targetDocument, DateTime.Now);
        }
        catch (Exception exception)
        {
            LastError = exception.Message;
            return null;
        }
    }

    /// <summary>
    /// Disposing the returned scope ends Word's custom undo record, so the import's edits are
    /// undone as one entry.
    /// </summary>
    public IDisposable BeginUndoScope()
        => new WordUndoScope(application, "Word小黑盒：导入参考样式");

    public IReadOnlyList<string> AddStylesToGallery(IReadOnlyList<StyleDefinition> styles)
    {
        progress?.SetStage("正在导入样式");
        // Imports from the stored path with the names picked in Confirm, and counts the gallery
        // over the names actually promoted.
        var importedNames = applier.ImportStyles(
            application,
            referencePath,
            targetDocument,
            styles,
            selectedStyleNames!);
        LastHomeGalleryStyleCount = applier.CountStylesAvailableInHomeGallery(
            targetDocument,
            importedNames);
        application.ScreenRefresh();
        progress?.Report(100, 100);
        return importedNames;
    }

    public void ApplyStyles(IReadOnlyList<StyleDefinition> styles)
    {
        progress?.SetStage("正在导入并应用样式");
        applier.ImportStyles(
            application,
            referencePath,
            targetDocument,
            styles,
            selectedStyleNames!);
        // Here the gallery count is taken over the selected names rather than over the list
        // ImportStyles returns.
        LastHomeGalleryStyleCount = applier.CountStylesAvailableInHomeGallery(
            targetDocument,
            selectedStyleNames!);
        // After import, direct formatting is reset on body paragraphs outside tables that use a
        // catalog style, so they show the imported style's formatting.
        applier.NormalizeTargetParagraphs(targetDocument);
        application.ScreenRefresh();
        progress?.Report(100, 100);
    }

    internal void CloseProgress()
    {
        progress?.Dispose();
        progress = null;
    }

    /// <summary>
    /// Any earlier progress window is disposed before a new one is shown at 0 of 100.
    /// </summary>
    private void ShowWork(string stage)
    {
        CloseProgress();
        progress = new ProgressForm("参考文件套版", 100);
        WordUi.Show(progress, application);
        progress.SetStage(stage);
        progress.Report(0, 100);
    }
}
