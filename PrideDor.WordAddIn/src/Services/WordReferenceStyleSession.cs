/*
 * Holds the COM side of the reference-style workflow: a session that opens the reference file in
 * Word and reads its styles, and an undo scope that groups a batch of edits under one custom undo
 * record. The session opens the file read-only and hidden with alerts switched off during the
 * open. Each ReadStyles passes both style lists to an optional callback. Dispose closes the
 * document without saving. WordUndoScope starts the record when it is built and ends and releases
 * it once on Dispose. ComUndoRecordHandle puts Word's UndoRecord behind IUndoRecordHandle so the
 * scope can also run on another handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Word = Microsoft.Office.Interop.Word;
using PrideDor.WordAddIn.Core.Styles;

namespace PrideDor.WordAddIn.Services;

internal sealed class WordReferenceStyleSession : IReferenceStyleSession
{
    private readonly WordStyleReader reader;
    private readonly WordImportableStyleReader importableStyleReader;
    private readonly string referencePath;
    private readonly Action<
        IReadOnlyList<StyleDefinition>,
        IReadOnlyList<ImportableWordStyle>>? captured;
    /// <summary>
    /// Null after Dispose; ReadStyles checks it to refuse use after disposal.
    /// </summary>
    private Word.Document? document;
    internal WordReferenceStyleSession(
        Word.Application application,
        string path,
        Action<
            IReadOnlyList<StyleDefinition>,
            IReadOnlyList<ImportableWordStyle>>? captured)
    {
        if (application is null)
            throw new ArgumentNullException(nameof(application));
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("参考文件路径不能为空。", nameof(path));

        this.captured = captured;
        referencePath = path;
        reader = new WordStyleReader();
        importableStyleReader = new WordImportableStyleReader();
        Word.Documents? documents = null;
        // The user's alert level is saved here and put back in finally, so it returns even when
        // Open throws.
        var priorAlerts = application.DisplayAlerts;
        try
        {
            application.DisplayAlerts = Word.WdAlertLevel.wdAlertsNone;
            documents = application.Documents;
            var missing = Type.Missing;
            // Positional Open arguments: ConfirmConversions false, ReadOnly true, AddToRecentFiles
            // false, Visible false, OpenAndRepair false, NoEncodingDialog true; the rest are left
            // to Word's defaults.
            document = documents.Open(path, false, true, false, missing, missing,
                missing, missing, missing, missing, missing, false, false, missing, true, missing);
        }
        finally
        {
            application.DisplayAlerts = priorAlerts;
            // Only the Documents collection is released here; the opened document stays in the
            // field until Dispose.
            ComRelease.Final(documents);
        }
    }

    public IReadOnlyList<StyleDefinition> ReadStyles()
    {
        if (document is null)
            throw new ObjectDisposedException(nameof(WordReferenceStyleSession));
        // Both readers run on every call, and the callback receives both lists before the
        // definitions are returned.
        var styles = reader.Read(document);
        var availableStyles = importableStyleReader.Read(document, referencePath);
        captured?.Invoke(styles, availableStyles);
        return styles;
    }

    public void Dispose()
    {
        var item = document;
        // The field is cleared before Close, so a second Dispose returns early even if the first
        // Close threw.
        document = null;
        if (item is null)
        {
            return;
        }

        try
        {
            // The cast to _Document picks the Close method rather than the Close event of the same
            // name, and changes are discarded.
            object options = Word.WdSaveOptions.wdDoNotSaveChanges;
            var missing = Type.Missing;
            ((Word._Document)item).Close(ref options, ref missing, ref missing);
        }
        finally
        {
            ComRelease.Final(item);
        }
    }
}

/// <summary>
/// After Release the record is null, so Start and End throw ObjectDisposedException while a
/// repeated Release does nothing.
/// </summary>
internal sealed class ComUndoRecordHandle : IUndoRecordHandle
{
    private Word.UndoRecord? record;

    private ComUndoRecordHandle(Word.UndoRecord record)
    {
        this.record = record ?? throw new ArgumentNullException(nameof(record));
    }

    internal static IUndoRecordHandle Acquire(Word.Application application)
    {
        if (application is null)
            throw new ArgumentNullException(nameof(application));
        // The handle owns the UndoRecord COM reference from here until Release.
        return new ComUndoRecordHandle(application.UndoRecord);
    }

    public void Start(string name)
    {
        if (record is null)
            throw new ObjectDisposedException(nameof(ComUndoRecordHandle));
        record.StartCustomRecord(name);
    }

    public void End()
    {
        if (record is null)
            throw new ObjectDisposedException(nameof(ComUndoRecordHandle));
        record.EndCustomRecord();
    }

    public void Release()
    {
        var item = record;
        record = null;
        if (item is not null)
            ComRelease.Final(item);
    }
}

internal sealed class WordUndoScope : IDisposable
{
    private IUndoRecordHandle? record;
    private bool disposed;

    internal WordUndoScope(Word.Application application, string name)
        : this(ComUndoRecordHandle.Acquire(application), name)
    {
    }

    internal WordUndoScope(IUndoRecordHandle acquired, string name)
    {
        if (acquired is null)
            throw new ArgumentNullException(nameof(acquired));

        record = acquired;
        // If Start throws, the handle is released and the scope marked disposed before rethrowing;
        // the caller never receives the object, so nothing else would free it.
        try
        {
            acquired.Start(name);
        }
        catch
        {
            record = null;
            disposed = true;
            acquired.Release();
            throw;
        }
    }

    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;

        var item = record;
        record = null;
        if (item is null)
            return;

        // End runs before Release, and Release still runs when End throws.
        try
        {
            item.End();
        }
        finally
        {
            item.Release();
        }
    }
}
