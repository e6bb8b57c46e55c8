/*
 * Runs the add-in's commands against Word. Most follow one pattern: get an editable document from
 * the environment, collect options through dialogs, back up the document before the larger
 * changes, apply edits inside one undo scope with progress shown, then report a summary. Text
 * cleanup goes through Execute, which snapshots the document, counts hits for a confirmation
 * preview and applies planned TextEdits. Table and picture commands share runners whose
 * checkpoints pump messages, honour cancellation and stop if the active document changes. When a
 * failure follows a change, one Undo is attempted to revert the scope, and finally blocks release
 * the COM references held in locals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PrideDor.WordAddIn.Core.Documents;
using PrideDor.WordAddIn.Core.Commands;
using PrideDor.WordAddIn.Core.Styles;
using PrideDor.WordAddIn.Core.Text;
using PrideDor.WordAddIn.Dialogs;
using PrideDor.WordAddIn.Services;
using Word = Microsoft.Office.Interop.Word;

namespace PrideDor.WordAddIn.Commands
{
    /// <summary>
    /// Apart from the lazily created preset store, keeps no state between commands. Each command
    /// method obtains the active document, selection and ranges itself and releases them through
    /// ComRelease.Final in its own finally block, so commands can run in any order.
    /// </summary>
    internal sealed class CommandCoordinator
    {
        /// <summary>
        /// Used only by Execute. snapshotService captures the text that the cleanup planners read,
        /// and editApplier writes the planned edits back into the document.
        /// </summary>
        private readonly IWordSnapshotService snapshotService;
        private readonly IWordEditApplier editApplier;
        /// <summary>
        /// Shows the count preview built by Execute. It returns whether the user confirmed and
        /// whether leading indentation should be kept.
        /// </summary>
        private readonly IOperationConfirmationService confirmationService;
        /// <summary>
        /// The single route for user-facing messages, progress windows, status-bar text, the
        /// editable-document check and grouped undo scopes. The second constructor accepts any
        /// implementation of it.
        /// </summary>
        private readonly ICommandEnvironment environment;
        /// <summary>
        /// Set only by the Word-hosted constructor. The injectable constructor leaves it null,
        /// which is why the commands that talk to Word directly begin by checking it and report
        /// that the service is not initialized.
        /// </summary>
        private readonly Word.Application application;
        /// <summary>
        /// Not readonly, because GetPresetStore creates it on first use when the injectable
        /// constructor left it null.
        /// </summary>
        private StylePresetStore presetStore;

        /// <summary>
        /// Builds Word-backed implementations of all four services around the same application. It
        /// then records the application and a preset store, neither of which the chained
        /// constructor assigns.
        /// </summary>
        internal CommandCoordinator(Word.Application application)
            : this(
                new WordSnapshotService(application),
                new WordEditApplier(),
                new Dialogs.OperationConfirmationService(application),
                new WordCommandEnvironment(application))
        {
            this.application = application;
            presetStore = new StylePresetStore();
        }

        internal CommandCoordinator(
            IWordSnapshotService snapshotService,
            IWordEditApplier editApplier,
            IOperationConfirmationService confirmationService,
            ICommandEnvironment environment)
        {
            // Each service is mandatory. Passing null fails at once with an ArgumentNullException
            // naming the parameter, instead of failing later inside a command.
            this.snapshotService = snapshotService ?? throw new ArgumentNullException("snapshotService");
            this.editApplier = editApplier ?? throw new ArgumentNullException("editApplier");
            this.confirmationService = confirmationService
                ?? throw new ArgumentNullException("confirmationService");
            this.environment = environment ?? throw new ArgumentNullException("environment");
        }

        /// <summary>
        /// Blank-line removal has no keep-indent variant. The count lambda pairs the hit count with
        /// 0 and the planner ignores the keepIndent argument, and because supportsKeepIndent is
        /// false, Execute shows the first count for both preview figures.
        /// </summary>
        internal void ClearBlankLines()
        {
            Execute("清除空行", false,
                "仅处理正文中的空段；表格内容不会修改。",
                snapshot => (CleanupPlanner.CountBlankLines(snapshot), 0),
                (snapshot, keepIndent) => CleanupPlanner.PlanBlankLines(snapshot));
        }

        internal void ClearSpaces()
        {
            // The only cleanup command that passes true for supportsKeepIndent. CountSpaces must
            // return the hits both when every space is removed and when leading indentation is
            // kept, and PlanSpaces receives the choice the user made in the confirmation dialog.
            Execute("清除空格", true,
                "可选择保留段首缩进空格；表格内容不会修改。",
                CleanupPlanner.CountSpaces,
                CleanupPlanner.PlanSpaces);
        }

        internal void ClearBlankPages()
        {
            // Same shape as ClearBlankLines: the second count is 0 and keepIndent is ignored. The
            // note passed to the preview is what tells the user which blank pages are out of
            // scope, since the count alone does not.
            Execute("清除空白页", false,
                "只处理连续/文末手动分页符造成的空白页，以及正文末尾至少两个多余空段；分节符、封面、目录和普通页面留白不会删除。",
                snapshot => (CleanupPlanner.CountBlankPages(snapshot), 0),
                (snapshot, keepIndent) => CleanupPlanner.PlanBlankPages(snapshot));
        }

        internal void ConvertPunctuation(PunctuationDirection direction)
        {
            // The direction only selects the display name here. Both lambdas capture the same
            // direction value, so the preview count and the planned edits describe the same
            // conversion.
            string operationName = direction == PunctuationDirection.ZhToEn
                ? "中文标点转英文" : "英文标点转中文";
            Execute(operationName, false, "仅转换正文标点；表格内容不会修改。",
                snapshot => (
                    CleanupPlanner.CountPunctuation(snapshot, direction), 0),
                (snapshot, keepIndent) => CleanupPlanner.PlanPunctuation(snapshot, direction));
        }

        /// <summary>
        /// Runs the reference-file style workflow through a port bound to this application and the
        /// active editable document, then reports the outcome. On success it saves the imported
        /// styles as a reusable preset that ApplySavedStylePreset can later offer.
        /// </summary>
        internal void ApplyReferenceFormatting()
        {
            Word.Document document = null;
            WordReferenceStyleWorkflowPort port = null;
            try
            {
                // Checked first because WordReferenceStyleWorkflowPort needs the application. A
                // coordinator built by the injectable constructor stops here with an error.
                if (application == null)
                {
                    environment.ShowError("Word 样式服务尚未初始化。 ");
                    return;
                }
                string unavailableReason;
                if (!environment.TryGetEditableDocument(out document, out unavailableReason))
                {
                    environment.ShowError(unavailableReason);
                    return;
                }
                port = new WordReferenceStyleWorkflowPort(application, document);
                ReferenceStyleWorkflow workflow =
                    new ReferenceStyleWorkflow(port);
                ReferenceStyleWorkflowResult result =
                    workflow.Execute();
                StylePreset savedPreset = null;
                string presetError = null;
                // A preset is saved only after one of the two success statuses. Saving is wrapped
                // on its own, so a preset failure becomes text shown alongside the successful
                // import. Otherwise it would reach the outer catch and report the whole import as
                // failed.
                if (result.Status == ReferenceStyleWorkflowStatus.ImportedToGallery
                    || result.Status == ReferenceStyleWorkflowStatus.Completed)
                {
                    try { savedPreset = port.SavePreset(GetPresetStore()); }
                    catch (Exception presetException) { presetError = GetFriendlyMessage(presetException); }
                }
                // port.LastError is passed as the backup error text. LastHomeGalleryStyleCount
                // supplies the gallery figure used in the ImportedToGallery message.
                ShowReferenceWorkflowResult(result, port.LastError, savedPreset, presetError,
                    port.LastHomeGalleryStyleCount);
            }
            catch (Exception exception)
            {
                environment.ShowError("参考文件套版失败：" + GetFriendlyMessage(exception));
            }
            finally
            {
                // Runs on every exit path, including the early returns where port is still null.
                // The progress window owned by the port is closed before the status bar is cleared
                // and the document reference is released.
                port?.CloseProgress();
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                environment.ClearStatus();
                ComRelease.Final(document);
            }
        }


        /// <summary>
        /// Reapplies a saved preset. The user picks it, its reference file is opened hidden and
        /// read-only to read the style definitions, a backup of the current document is made, and
        /// the styles are imported inside one undo scope. Nothing in the current document changes
        /// before the backup exists.
        /// </summary>
        internal void ApplySavedStylePreset()
        {
            Word.Document document = null;
            Word.Document referenceDocument = null;
            Word.Documents documents = null;
            IProgressDisplay progress = null;
            try
            {
                if (application == null)
                {
                    environment.ShowError("Word 样式服务尚未初始化。 ");
                    return;
                }
                string reason;
                if (!environment.TryGetEditableDocument(out document, out reason))
                {
                    environment.ShowError(reason);
                    return;
                }

                // The same store instance backs LoadAll and the delete and rename callbacks handed
                // to the selector. Edits made inside the dialog therefore act on the store this
                // method just read.
                StylePresetStore store = GetPresetStore();
                IReadOnlyList<StylePreset> presets = store.LoadAll();
                // An empty store is not an error. The user is told to run the reference-file
                // import once, which saves a preset when it succeeds.
                if (presets.Count == 0)
                {
                    environment.ShowInformation("还没有保存的样式预设。请先使用“参考文件套版”导入一次，成功后会自动保存为预设。 ");
                    return;
                }

                StylePreset selected;
                using (var selector = new StylePresetForm(presets, preset => store.Delete(preset),
                    store.Rename))
                {
                    if (WordUi.ShowDialog(selector, application) != DialogResult.OK)
                    {
                        return;
                    }
                    selected = selector.SelectedPreset;
                }

                // A selection without a preset, or a preset whose reference file has been moved or
                // deleted, stops here before anything is opened or backed up.
                if (selected == null || !File.Exists(selected.ReferencePath))
                {
                    environment.ShowError("预设文件已丢失，请删除该预设后重新导入参考文件。 ");
                    return;
                }

                // Progress window, status-bar text and wait cursor are set before the reference
                // file opens. The finally block resets each of them on every exit.
                progress = environment.ShowProgress("应用样式预设", 100);
                progress.SetStage("正在打开预设参考文件");
                progress.Report(0, 100);
                application.StatusBar = "Word小黑盒：正在检查样式预设…";
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                // Alerts are suppressed only for the Open call and are restored in the inner
                // finally even when Open throws. The Documents collection is released and nulled
                // right away, so the outer finally does not release the same object a second time.
                Word.WdAlertLevel originalAlerts = application.DisplayAlerts;
                try
                {
                    application.DisplayAlerts = Word.WdAlertLevel.wdAlertsNone;
                    documents = application.Documents;
                    referenceDocument = documents.Open(
                        selected.ReferencePath, ConfirmConversions: false, ReadOnly: true,
                        AddToRecentFiles: false, Visible: false, OpenAndRepair: false,
                        NoEncodingDialog: true);
                }
                finally
                {
                    application.DisplayAlerts = originalAlerts;
                    ComRelease.Final(documents);
                    documents = null;
                }
                var reader = new WordStyleReader();
                progress.SetStage("正在读取预设样式");
                progress.Report(20, 100);
                // The reference document is closed without saving and released as soon as its
                // definitions are read. Nulling the variable means the outer finally only closes
                // it when reading threw before this point.
                IReadOnlyList<StyleDefinition> definitions = reader.Read(referenceDocument);
                referenceDocument.Close(Word.WdSaveOptions.wdDoNotSaveChanges);
                ComRelease.Final(referenceDocument);
                referenceDocument = null;
                // The reader must yield exactly one definition per catalog key. Any shortfall or
                // surplus aborts here, before the backup and before any import, so the current
                // document is left unchanged.
                if (definitions.Count != StyleCatalog.Keys.Count)
                {
                    environment.ShowError("预设缺少标题 1～4、正文样式，未修改当前文档。 ");
                    return;
                }

                progress.SetStage("正在创建安全备份");
                progress.Report(40, 100);
                // The backup is created before the undo scope opens, so it records the document as
                // it was before the import.
                string backupPath = new DocumentBackupService().CreateBackup(
                    document, DateTime.Now);
                var applier = new WordStyleApplier();
                progress.SetStage("正在导入预设样式");
                progress.Report(60, 100);
                IReadOnlyList<string> importedStyleNames;
                // All style imports share one undo scope, so one Ctrl+Z reverts them. The
                // Home-gallery count is taken afterwards and compared with the number of imported
                // names; when it is lower, GetGalleryLimitationNote adds an explanation to the
                // summary.
                using (environment.BeginUndo("Word小黑盒：应用样式预设"))
                {
                    importedStyleNames = applier.ImportStyles(
                        application, selected.ReferencePath, document, definitions, selected.StyleNames);
                }
                int homeGalleryCount = applier
                    .CountStylesAvailableInHomeGallery(document, importedStyleNames);
                application.ScreenRefresh();
                progress.SetStage("样式预设已应用");
                progress.Report(100, 100);
                // The progress window is closed and nulled before the summary dialog, so the
                // finally block does not dispose it a second time.
                progress.Dispose();
                progress = null;
                environment.ShowInformation(
                    "已应用预设“" + selected.Name + "”，导入 "
                    + importedStyleNames.Count + " 个样式。\r\n"
                    + "其中 " + homeGalleryCount + " 个段落/字符样式已加入“开始 → 样式”。"
                    + GetGalleryLimitationNote(importedStyleNames.Count, homeGalleryCount)
                    + "\r\n未自动重排正文内容。\r\n备份：" + backupPath);
            }
            catch (Exception exception)
            {
                environment.ShowError("应用样式预设失败：" + GetFriendlyMessage(exception)
                    + "\r\n当前功能不会执行全文格式重置；如已生成备份，可从备份恢复。 ");
            }
            finally
            {
                // referenceDocument is still set only when an exception occurred after Open and
                // before the normal close. A failure to close it is swallowed so the remaining
                // cleanup still runs.
                if (referenceDocument != null)
                {
                    try { referenceDocument.Close(Word.WdSaveOptions.wdDoNotSaveChanges); }
                    catch { }
                }
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                if (progress != null) { progress.Dispose(); }
                environment.ClearStatus();
                ComRelease.Final(referenceDocument);
                ComRelease.Final(documents);
                ComRelease.Final(document);
            }
        }

        /// <summary>
        /// Inserts one or more .docx files at the caret in the main text. Each source's heading
        /// structure is analysed, headings are remapped below a chosen root level, and all files
        /// are inserted back to back inside one undo scope after a backup. A failure or
        /// cancellation after insertion started tries one Undo to revert the batch.
        /// </summary>
        internal void SmartInsertContent()
        {
            Word.Document document = null;
            Word.Selection selection = null;
            Word.Range selectionRange = null;
            IProgressDisplay progress = null;
            // documentTouched turns true once the first Insert call returns, and completed turns
            // true once every step, including the final progress report, is done. The general
            // catch undoes only when the first is true and the second is false.
            bool documentTouched = false;
            bool completed = false;
            try
            {
                if (application == null)
                {
                    environment.ShowError("Word 内容插入服务尚未初始化。 ");
                    return;
                }

                string reason;
                if (!environment.TryGetEditableDocument(out document, out reason))
                {
                    environment.ShowError(reason);
                    return;
                }

                // Only a caret in the main text story is accepted. A caret in a header, footer,
                // footnote or text box is refused here.
                selection = application.Selection;
                if (selection == null
                    || selection.StoryType != Word.WdStoryType.wdMainTextStory)
                {
                    environment.ShowError(
                        "请将光标放在正文中需要插入内容的位置。 ");
                    return;
                }
                selectionRange = selection.Range;
                // A non-empty selection is refused rather than replaced. targetStart is therefore
                // a single character position, used by both the heading lookup and the first
                // insertion.
                if (selectionRange.Start != selectionRange.End)
                {
                    environment.ShowError(
                        "请先取消文字选择，只保留一个插入光标。 ");
                    return;
                }
                int targetStart = selectionRange.Start;

                string[] selectedFiles;
                using (var picker = new OpenFileDialog
                {
                    Title = "选择要智能插入的 Word 文件（可多选）",
                    Filter = "Word 文档 (*.docx)|*.docx",
                    CheckFileExists = true,
                    Multiselect = true,
                    RestoreDirectory = true,
                    InitialDirectory = document.Path
                })
                {
                    DiagnosticLog.Write("SmartInsert: showing source file picker");
                    if (WordUi.ShowDialog(picker, application) != DialogResult.OK)
                    {
                        DiagnosticLog.Write("SmartInsert: source file picker cancelled");
                        return;
                    }
                    selectedFiles = picker.FileNames;
                    DiagnosticLog.Write("SmartInsert: "
                        + selectedFiles.Length
                        + " source file(s) selected");
                }
                if (selectedFiles == null || selectedFiles.Length == 0)
                {
                    return;
                }

                // Chosen paths are normalised with GetFullPath and deduplicated
                // case-insensitively, while orderedSourcePaths keeps first-seen order. Picking
                // a.docx and A.DOCX from the same folder yields one source. A path equal to the
                // document being edited aborts the whole command instead of being skipped.
                var sourcePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var orderedSourcePaths = new List<string>();
                string currentDocumentPath = string.IsNullOrWhiteSpace(document.FullName)
                    ? null
                    : Path.GetFullPath(document.FullName);
                for (int index = 0; index < selectedFiles.Length; index++)
                {
                    string fullPath = Path.GetFullPath(selectedFiles[index]);
                    if (currentDocumentPath != null
                        && string.Equals(fullPath, currentDocumentPath,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        environment.ShowError("来源文件不能包含当前正在编辑的文档："
                            + Path.GetFileName(fullPath));
                        return;
                    }
                    if (sourcePaths.Add(fullPath))
                    {
                        orderedSourcePaths.Add(fullPath);
                    }
                }

                environment.SetStatus("正在读取来源文件的标题结构…");
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                progress = environment.ShowProgress("智能插入内容", 100);
                progress.SetStage("正在分析来源文件");
                progress.Report(0, 100);
                DiagnosticLog.Write("SmartInsert: reading source structure");
                var importer = new StructuredContentImportService();
                var sourcePlans = new List<StructuredContentSourcePlan>();
                // The largest relative heading depth over all sources. Together with the heading
                // level around the caret, it decides which root level the preview suggests.
                int maximumRelativeDepth = 0;
                for (int index = 0; index < orderedSourcePaths.Count; index++)
                {
                    string sourcePath = orderedSourcePaths[index];
                    progress.SetStage("正在分析 " + (index + 1)
                        + "/" + orderedSourcePaths.Count + "："
                        + Path.GetFileName(sourcePath));
                    // Analysis fills the first 70% of the bar, reported before each file. With 3
                    // sources the reports are 0, 23 and 47, rounded from 23.33 and 46.67.
                    progress.Report((int)Math.Round(index * 70d
                        / orderedSourcePaths.Count), 100);
                    StructuredContentPlan sourcePlan;
                    // Analysis failures are rewrapped with the file name, so the user sees which
                    // source could not be read. The original exception stays attached as the inner
                    // exception.
                    try { sourcePlan = importer.ReadPlan(sourcePath); }
                    catch (Exception exception)
                    {
                        throw new InvalidOperationException(
                            "无法分析来源文件“" + Path.GetFileName(sourcePath)
                            + "”：" + GetFriendlyMessage(exception), exception);
                    }
                    // No generated heading title yet. A null title means the plan's own headings
                    // are used, unless the filename fallback below replaces the entry.
                    sourcePlans.Add(new StructuredContentSourcePlan(sourcePath, sourcePlan, null));
                    maximumRelativeDepth = Math.Max(maximumRelativeDepth,
                        sourcePlan.MaximumRelativeDepth);
                    // Cancellation is checked after each file, so the file being analysed still
                    // finishes. Returning here leaves the document untouched, because nothing has
                    // been backed up or inserted yet.
                    if (progress.CancellationRequested)
                    {
                        DiagnosticLog.Write("SmartInsert: cancelled while analyzing sources");
                        return;
                    }
                }
                DiagnosticLog.Write("SmartInsert: source structure read");
                progress.SetStage("正在定位插入位置");
                progress.Report(75, 100);
                // The heading level of the section containing targetStart, or null when there is
                // none. Both the suggestion and the preview take it as the context for the root
                // level.
                int? targetHeadingLevel =
                    importer.FindSurroundingHeadingLevel(document, targetStart);
                DiagnosticLog.Write("SmartInsert: target heading context located");
                int suggestedRootLevel = Core.SmartInsert
                    .HeadingLevelMapper.SuggestTargetRootLevelByDepth(
                        targetHeadingLevel, maximumRelativeDepth);
                // The wait cursor and the analysis progress window are removed before any dialog
                // appears, so the prompts below are not shown under a busy cursor.
                Cursor.Current = Cursors.Default;
                progress.Report(100, 100);
                progress.Dispose();
                progress = null;

                // Sources with no headings are gathered in one pass. At most 8 names are listed in
                // the prompt and the rest are summarised as a count: with 11 such files, 8 names
                // appear, followed by a line saying 3 more files remain.
                var missingHeadingIndexes = new List<int>();
                var missingHeadingNames = new List<string>();
                for (int index = 0; index < sourcePlans.Count; index++)
                {
                    if (sourcePlans[index].Plan.HeadingCount == 0)
                    {
                        missingHeadingIndexes.Add(index);
                        if (missingHeadingNames.Count < 8)
                        {
                            missingHeadingNames.Add("• " + sourcePlans[index].DisplayName);
                        }
                    }
                }
                if (missingHeadingIndexes.Count > 0)
                {
                    string remainder = missingHeadingIndexes.Count > missingHeadingNames.Count
                        ? "\r\n……另有 "
                          + (missingHeadingIndexes.Count - missingHeadingNames.Count)
                          + " 个文件"
                        : string.Empty;
                    // Declining the filename heading fallback cancels the whole insertion, not
                    // just the files without headings. It happens before the backup, so the
                    // document is not modified.
                    if (WordUi.ShowMessage(
                            application,
                            "以下文件没有检测到 Word 标题样式或大纲层级：\r\n\r\n"
                            + string.Join("\r\n", missingHeadingNames)
                            + remainder
                            + "\r\n\r\n是否使用文件名（不含 .docx）创建一个标题，"
                            + "并把该文件的全部内容放在这个标题下面？\r\n"
                            + "选择“否”将取消本次插入，文档不会被修改。",
                            "智能插入 - 缺少标题层级",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question) != DialogResult.Yes)
                    {
                        DiagnosticLog.Write(
                            "SmartInsert: filename heading fallback declined");
                        return;
                    }
                    // Each accepted file gets a new StructuredContentSourcePlan carrying its file
                    // name, without the extension, as the heading title. A blank name falls back
                    // to a fixed placeholder. Files that had headings keep a null title.
                    foreach (int index in missingHeadingIndexes)
                    {
                        StructuredContentSourcePlan source = sourcePlans[index];
                        string fileName = Path.GetFileNameWithoutExtension(source.SourcePath);
                        if (string.IsNullOrWhiteSpace(fileName))
                        {
                            fileName = "未命名文档";
                        }
                        sourcePlans[index] = new StructuredContentSourcePlan(
                            source.SourcePath, source.Plan, fileName);
                    }
                    DiagnosticLog.Write("SmartInsert: filename headings enabled for "
                        + missingHeadingIndexes.Count + " source file(s)");
                }

                // The preview may change the root level and the file order. Both replace the local
                // values, so insertion follows the order shown when the user confirmed.
                using (var preview = new SmartInsertPreviewForm(
                    sourcePlans.AsReadOnly(), suggestedRootLevel, targetHeadingLevel))
                {
                    DiagnosticLog.Write("SmartInsert: showing preview");
                    if (WordUi.ShowDialog(preview, application) != DialogResult.OK)
                    {
                        DiagnosticLog.Write("SmartInsert: preview cancelled");
                        return;
                    }
                    suggestedRootLevel = preview.SelectedTargetRootLevel;
                    sourcePlans = new List<StructuredContentSourcePlan>(preview.OrderedSources);
                    DiagnosticLog.Write("SmartInsert: preview confirmed");
                }

                progress = environment.ShowProgress("智能插入内容", 100);
                progress.SetStage("正在准备来源文件");
                progress.Report(0, 100);
                environment.SetStatus("智能插入内容 0%：正在准备来源文件…");
                Cursor.Current = Cursors.WaitCursor;
                // Existence is rechecked after the dialogs, because files can disappear while the
                // user is choosing. A missing file stops the command before the backup is created.
                for (int index = 0; index < sourcePlans.Count; index++)
                {
                    if (!File.Exists(sourcePlans[index].SourcePath))
                    {
                        throw new FileNotFoundException(
                            "来源文件已经不存在，无法执行智能插入："
                            + sourcePlans[index].DisplayName,
                            sourcePlans[index].SourcePath);
                    }
                }
                progress.Report(10, 100);
                progress.SetStage("正在创建安全备份");
                environment.SetStatus("智能插入内容 10%：正在创建安全备份…");
                DiagnosticLog.Write("SmartInsert: creating backup");
                // Backup progress is mapped into 10–20%: half the bytes copied gives 10 + 5 = 15,
                // and an unknown total (totalBytes of 0 or less) reports 20. lastBackupPercent
                // suppresses repeats, so the bar and status bar only change when the whole percent
                // changes.
                int lastBackupPercent = -1;
                string backupPath = new DocumentBackupService().CreateBackup(
                    document, DateTime.Now, (copied, totalBytes) =>
                {
                    int percent = totalBytes <= 0
                        ? 20
                        : 10 + (int)Math.Round(copied * 10d / totalBytes);
                    percent = Math.Max(10, Math.Min(20, percent));
                    if (percent != lastBackupPercent)
                    {
                        lastBackupPercent = percent;
                        progress.Report(percent, 100);
                        environment.SetStatus("智能插入内容 " + percent
                            + "%：正在创建安全备份…");
                    }
                });
                int totalInsertedParagraphs = 0;
                int totalInsertedHeadings = 0;
                DiagnosticLog.Write("SmartInsert: backup created");
                progress.Report(20, 100);
                progress.SetStage("正在插入并映射样式");
                environment.SetStatus("智能插入内容 20%：正在插入并映射样式…");
                // Screen updating is switched off for the insertion and restored in the finally
                // below even when insertion throws, so Word is not left without redraws.
                bool previousScreenUpdating = application.ScreenUpdating;
                try
                {
                    application.ScreenUpdating = false;
                    int lastInsertPercent = -1;
                    string lastInsertStage = null;
                    // Every source is inserted inside this single undo scope. That is what lets
                    // each failure handler revert the whole batch with one Undo call.
                    using (environment.BeginUndo("Word小黑盒：智能插入"))
                    {
                        DiagnosticLog.Write("SmartInsert: insert started");
                        // insertStart moves to each result's InsertedEnd, so each file is placed
                        // directly after the previous one, in the order confirmed in the preview.
                        int insertStart = targetStart;
                        for (int sourceIndex = 0; sourceIndex < sourcePlans.Count;
                            sourceIndex++)
                        {
                            StructuredContentSourcePlan source =
                                sourcePlans[sourceIndex];
                            int currentSourceNumber = sourceIndex + 1;
                            // Each source owns an equal slice of the 20–95% band. With 3 sources,
                            // the second starts at 45 with a span of 25, so halfway through its
                            // items it reports round(57.5) = 58. Values are clamped to 20–95 and
                            // reported only when the whole percent changes.
                            double sourceStart = 20d + sourceIndex * 75d
                                / sourcePlans.Count;
                            double sourceSpan = 75d / sourcePlans.Count;
                            StructuredContentImportResult imported =
                                importer.Insert(
                                    application,
                                    source.SourcePath,
                                    document,
                                    insertStart,
                                    source.Plan,
                                    suggestedRootLevel,
                                    (completedCount, total) =>
                            {
                                // When the importer reports a total of 0 or less, the end of this
                                // source's slice is shown straight away.
                                int percent = total <= 0
                                    ? (int)Math.Round(sourceStart + sourceSpan)
                                    : (int)Math.Round(sourceStart
                                        + completedCount * sourceSpan / total);
                                percent = Math.Max(20, Math.Min(95, percent));
                                if (percent != lastInsertPercent)
                                {
                                    lastInsertPercent = percent;
                                    progress.Report(percent, 100);
                                }
                            }, () => progress.CancellationRequested,
                            stage =>
                            {
                                // Stage text is prefixed with the source number and name. Only
                                // changes to that text are logged, but the progress window and
                                // status bar are refreshed on every call.
                                string displayedStage =
                                    "第 " + currentSourceNumber + "/"
                                    + sourcePlans.Count + " 个："
                                    + source.DisplayName + " - " + stage;
                                if (!string.Equals(lastInsertStage, displayedStage,
                                    StringComparison.Ordinal))
                                {
                                    lastInsertStage = displayedStage;
                                    DiagnosticLog.Write(
                                        "SmartInsert stage: " + displayedStage);
                                }
                                progress.SetStage(displayedStage);
                                environment.SetStatus("智能插入内容："
                                    + displayedStage + "…");
                            }, source.GeneratedHeadingTitle);
                            // Set only after an Insert call has returned. It marks that at least
                            // one source has been written inside this undo scope.
                            documentTouched = true;
                            insertStart = imported.InsertedEnd;
                            totalInsertedParagraphs += imported.ParagraphCount;
                            totalInsertedHeadings += imported.HeadingCount;
                        }
                        DiagnosticLog.Write("SmartInsert: insert completed");
                    }
                    progress.SetStage("正在恢复 Word 界面");
                    progress.Report(95, 100);
                    environment.SetStatus("智能插入内容 95%：正在恢复 Word 界面…");
                }
                finally
                {
                    application.ScreenUpdating = previousScreenUpdating;
                }
                progress.SetStage("正在完成并恢复 Word");
                progress.Report(98, 100);
                environment.SetStatus("智能插入内容 98%：正在完成并恢复 Word…");
                progress.SetStage("智能插入内容已完成");
                progress.Report(100, 100);
                environment.SetStatus("智能插入内容 100%：已完成");
                progress.Dispose();
                progress = null;

                // Set before the final message, so an exception from showing that message does not
                // make the general catch undo a finished insertion.
                completed = true;
                environment.ShowInformation(
                    "已按顺序插入 " + sourcePlans.Count + " 个文件，共 "
                    + totalInsertedParagraphs + " 个段落，其中 "
                    + totalInsertedHeadings + " 个标题已按当前文档重新映射。\r\n来源样式未写入当前文档；正文使用当前文档正文样式。\r\n备份："
                    + backupPath);
            }
            catch (StructuredContentImportCancelledException)
            {
                // Cancellation during insertion undoes one step without checking documentTouched;
                // that step is the record grouped by the BeginUndo scope. undone becomes true once
                // Undo returns without throwing; otherwise the message points the user to the
                // backup.
                DiagnosticLog.Write("SmartInsert: cancelled during insertion");
                bool undone = false;
                if (document != null)
                {
                    try
                    {
                        object undoOne = 1;
                        document.Undo(ref undoOne);
                        undone = true;
                    }
                    catch { }
                }
                environment.ShowInformation(undone
                    ? "已取消智能插入，并撤销本次操作。"
                    : "已取消智能插入；未能自动撤销，请使用备份恢复。 ");
            }
            catch (StructuredContentImportException exception)
            {
                // Importer failures are handled like cancellation: one Undo is attempted
                // unconditionally, and the message says whether it succeeded or the backup must be
                // used.
                DiagnosticLog.Write("SmartInsert: structured import failed\r\n" + exception);
                bool undone = false;
                if (document != null)
                {
                    try
                    {
                        object undoOne = 1;
                        document.Undo(ref undoOne);
                        undone = true;
                    }
                    catch { }
                }
                environment.ShowError("智能插入内容失败：" + GetFriendlyMessage(exception)
                    + (undone ? "\r\n已自动撤销本次插入。" : "\r\n未能自动撤销，请使用刚创建的备份恢复。"));
            }
            catch (Exception exception)
            {
                // Other failures can happen before anything is inserted, for example in the file
                // checks or the backup. Undo is attempted only when a source was written and the
                // run had not completed; otherwise the message carries no undo note.
                DiagnosticLog.Write("SmartInsert: failed\r\n" + exception);
                bool undone = false;
                if (documentTouched && !completed && document != null)
                {
                    try
                    {
                        object undoOne = 1;
                        document.Undo(ref undoOne);
                        undone = true;
                    }
                    catch { }
                }
                environment.ShowError("智能插入内容失败：" + GetFriendlyMessage(exception)
                    + (documentTouched && !completed
                        ? (undone ? "\r\n已自动撤销本次全部插入。"
                            : "\r\n未能自动撤销，请使用刚创建的备份恢复。")
                        : string.Empty));
            }
            finally
            {
                // Runs on every exit, including the early returns. The selection's range is
                // released before the selection, and the selection before the document.
                DiagnosticLog.Write("SmartInsert: cleanup complete");
                Cursor.Current = Cursors.Default;
                if (progress != null) { progress.Dispose(); }
                environment.ClearStatus();
                ComRelease.Final(selectionRange);
                ComRelease.Final(selection);
                ComRelease.Final(document);
            }
        }
        /// <summary>
        /// Hands the whole command to TenderFrameworkCommand, passing this coordinator's
        /// application as it is.
        /// </summary>
        internal void GenerateTenderFramework()
        {
            new TenderFrameworkCommand(application).Execute();
        }
        /// <summary>
        /// Builds one native multi-area Word selection covering every top-level table. Nothing in
        /// the document is modified, so there is no undo scope and no backup.
        /// </summary>
        internal void SelectAllTables()
        {
            Word.Document document = null;
            IProgressDisplay progress = null;
            try
            {
                if (application == null)
                {
                    environment.ShowError("Word 表格服务尚未初始化。");
                    return;
                }
                string reason;
                if (!environment.TryGetEditableDocument(out document, out reason))
                {
                    environment.ShowError(reason);
                    return;
                }
                // Counting first sizes the progress window in tables, and lets a document without
                // tables end with a message before any window opens.
                int topLevelCount =
                    TableToolsService.CountTopLevelTables(document);
                DiagnosticLog.Write("SelectAllTables: found " + topLevelCount
                    + " top-level tables");
                if (topLevelCount == 0)
                {
                    environment.ShowInformation("当前文档没有可选中的正文表格。");
                    return;
                }
                progress = environment.ShowProgress(
                    "选中全文表格", topLevelCount);
                progress.SetStage(
                    "正在创建 Word 多区域表格选区");
                progress.Report(0, topLevelCount);
                int selectedCount =
                    new TableToolsService().SelectAllTables(document,
                        (completed, total) =>
                        {
                            progress.Report(completed, total);
                            // Messages are pumped every 16 tables (16, 32, …) so the progress
                            // window stays responsive. Cancellation is checked on every callback
                            // and surfaces as OperationCanceledException, which only updates the
                            // status bar.
                            if (completed % 16 == 0)
                            {
                                System.Windows.Forms.Application.DoEvents();
                            }
                            if (progress.CancellationRequested)
                            {
                                throw new OperationCanceledException();
                            }
                        });
                DiagnosticLog.Write("SelectAllTables: native selection created for "
                    + selectedCount + " tables");
                progress.Dispose();
                progress = null;
                string message = "已选中当前文档的 " + selectedCount
                    + " 张正文表格。现在可以使用 Word小黑盒或 Word 自带的格式功能。";
                environment.SetStatus(message);
                WordUi.ShowToast(application, "全文表格已选中", message);
            }
            catch (OperationCanceledException)
            {
                DiagnosticLog.Write("SelectAllTables: cancelled");
                environment.SetStatus("已取消选中全文表格。");
            }
            catch (Exception exception)
            {
                DiagnosticLog.Write("SelectAllTables: failed\r\n" + exception);
                environment.ShowError(
                    "选中全文表格失败：" + GetFriendlyMessage(exception));
            }
            finally
            {
                if (progress != null) progress.Dispose();
                ComRelease.Final(document);
            }
        }
        /// <summary>
        /// Selects the cell, row or column around the caret and leaves Word's own selection in
        /// place for further formatting.
        /// </summary>
        internal void SelectCurrentTablePart(CurrentTableSelectionPart part)
        {
            Word.Selection selection = null;
            try
            {
                if (application == null || application.Documents.Count == 0)
                {
                    environment.ShowError("当前没有打开的 Word 文档。");
                    return;
                }
                selection = application.Selection;
                new TableToolsService().SelectCurrentPart(
                    selection, part);
                // Any part other than Cell or Row is named as a column in the status text.
                string partName = part == CurrentTableSelectionPart.Cell
                    ? "当前单元格"
                    : part == CurrentTableSelectionPart.Row
                        ? "当前行" : "当前列";
                environment.SetStatus("已选中" + partName
                    + "，现在可以使用 Word小黑盒或 Word 自带功能。 ");
            }
            catch (Exception exception)
            {
                environment.ShowError("表格选择失败：" + GetFriendlyMessage(exception));
            }
            finally
            {
                ComRelease.Final(selection);
            }
        }
        /// <summary>
        /// Shared runner for the table commands. It validates options, captures the tables in the
        /// selection, applies the action to each one inside one undo scope with a cancellation
        /// checkpoint, and reports processed and skipped counts. On a failure after a change it
        /// tries to undo the scope and names the backup if one was made.
        /// </summary>
        internal void ExecuteTableTool(string operationName,
            Core.Tables.TableToolOptions options)
        {
            Word.Document document = null;
            Word.Selection selection = null;
            IProgressDisplay progress = null;
            List<TableToolEntry> entries = null;
            // uiSuspended records whether screen updating was actually switched off, so the
            // finally block restores it only in that case. documentModified is raised by the
            // service callback when a table really changes.
            bool previousScreenUpdating = true;
            bool uiSuspended = false;
            bool documentModified = false;
            string backupPath = null;
            try
            {
                if (application == null)
                {
                    environment.ShowError("Word 表格服务尚未初始化。");
                    return;
                }
                string unavailableReason;
                if (!environment.TryGetEditableDocument(out document,
                        out unavailableReason))
                {
                    environment.ShowError(unavailableReason);
                    return;
                }
                // Options are validated before the selection is inspected, so invalid settings
                // fail in the outer catch with nothing changed.
                options.Validate();
                selection = application.Selection;
                if (selection == null
                    || selection.StoryType
                        != Word.WdStoryType.wdMainTextStory)
                {
                    environment.ShowError(
                        "请将光标放入正文表格，或选中需要处理的表格。");
                    return;
                }
                var service = new TableToolsService();
                entries = service.CaptureSelectionScope(selection);
                if (entries.Count == 0)
                {
                    environment.ShowError(
                        "当前光标或选区中没有表格。请先进入表格、选择需要处理的表格，或点击“选中全文表格”。");
                    return;
                }
                // Unifying format needs a template plus at least one target. The first captured
                // table serves as the template.
                if (options.Action == Core.Tables.TableToolAction.UnifyFormat
                    && entries.Count < 2)
                {
                    environment.ShowError(
                        "表格格式统一至少需要两张表格；请先点击“选中全文表格”。第一张表格将作为模板。");
                    return;
                }
                // Only transposition requires a saved .docx, an explicit confirmation and a
                // backup. The backup path is later added to any failure message.
                if (options.Action == Core.Tables.TableToolAction.Transpose)
                {
                    if (!document.FullName.EndsWith(".docx",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        environment.ShowError("行列置换前请先将当前文档保存为本地 .docx 文件。");
                        return;
                    }
                    if (WordUi.ShowMessage(application,
                        "将对当前选区中的 " + entries.Count
                        + " 张表格执行行列置换。复杂表格会自动跳过，继续吗？",
                        "确认行列置换", MessageBoxButtons.OKCancel,
                        MessageBoxIcon.Asterisk) != DialogResult.OK)
                    {
                        return;
                    }
                    backupPath = new DocumentBackupService().CreateBackup(
                        document, DateTime.Now);
                }

                // The progress window counts tables. It advances after each table, whether that
                // table was processed or skipped.
                progress = environment.ShowProgress(
                    operationName, entries.Count);
                progress.SetStage(operationName + " · 正在准备");
                progress.Report(0, entries.Count);
                previousScreenUpdating = application.ScreenUpdating;
                application.ScreenUpdating = false;
                uiSuspended = true;
                int checkpointCount = 0;
                // Counts every call. On each 16th call (16, 32, …) it pumps messages and throws if
                // a different document became active meanwhile; cancellation is checked on every
                // call. The same delegate goes to service.Apply, so the checks also run while a
                // single table is being processed.
                System.Action checkpoint = () =>
                {
                    checkpointCount++;
                    if (checkpointCount % 16 == 0)
                    {
                        System.Windows.Forms.Application.DoEvents();
                        if (!IsActiveDocument(document))
                        {
                            throw new InvalidOperationException(
                                "处理期间活动文档发生变化，操作已停止。" );
                        }
                    }
                    if (progress != null && progress.CancellationRequested)
                    {
                        throw new OperationCanceledException();
                    }
                };
                int processed = 0;
                int skipped = 0;
                var skipMessages = new List<string>();
                using (environment.BeginUndo("Word小黑盒：" + operationName))
                {
                    // The template table's own skip reason is checked before anything changes. An
                    // unusable template stops the whole run from inside the undo scope while
                    // documentModified is still false.
                    TableToolsService.TableFormatTemplate template = null;
                    if (options.Action == Core.Tables.TableToolAction.UnifyFormat)
                    {
                        string templateReason =
                            service.GetSkipReason(entries[0].Table, options);
                        if (templateReason != null)
                        {
                            throw new InvalidOperationException(
                                "第一张模板表格无法使用：" + templateReason);
                        }
                        template = TableToolsService.TableFormatTemplate.Capture(entries[0].Table);
                    }
                    // Repaginating first makes page positions current before the row-split action
                    // reads them.
                    if (options.Action == Core.Tables.TableToolAction.PreventRowSplit)
                    {
                        document.Repaginate();
                    }
                    for (int index = 0; index < entries.Count; index++)
                    {
                        checkpoint();
                        TableToolEntry entry = entries[index];
                        progress?.SetStage(operationName + " · 表格 " + entry.Number);
                        // The template table is counted as processed without being modified.
                        if (options.Action == Core.Tables.TableToolAction.UnifyFormat
                            && index == 0)
                        {
                            processed++;
                        }
                        else
                        {
                            string skipReason = service.GetSkipReason(entry.Table, options);
                            if (skipReason != null)
                            {
                                skipped++;
                                // Only the first 5 skip reasons are kept for the message, while
                                // skipped counts every skipped table.
                                if (skipMessages.Count < 5)
                                {
                                    skipMessages.Add("表格 " + entry.Number + "：" + skipReason);
                                }
                            }
                            else
                            {
                                // The last callback sets documentModified. That flag decides both
                                // the wording of the summary and whether the catch block tries to
                                // undo.
                                service.Apply(entry, document, options, template, checkpoint, () => documentModified = true);
                                processed++;
                            }
                        }
                        progress?.Report(index + 1, entries.Count);
                    }
                }

                // With 3 tables processed, 1 skipped and a change made, the summary gives both
                // counts and mentions undo. When nothing changed, it states instead that the
                // content is unchanged.
                string summary = operationName + "完成：处理 " + processed + " 张"
                    + (skipped == 0 ? "。"
                        : "，跳过 " + skipped + " 张。")
                    + (documentModified
                        ? " 可按一次 Ctrl+Z 撤销。" : " 文档内容未发生变化。");
                environment.SetStatus(summary);
                // A dialog appears only when some table was skipped; otherwise the summary stays
                // in the status bar.
                if (skipMessages.Count > 0)
                {
                    environment.ShowInformation(summary + "\r\n"
                        + string.Join("\r\n", skipMessages));
                }
            }
            catch (Exception exception)
            {
                // Undo is attempted only after a real change. Its return value decides whether the
                // message reports a rollback or asks the user to check with Ctrl+Z.
                bool undone = false;
                if (documentModified && document != null)
                {
                    try
                    {
                        object undoOne = 1;
                        undone = document.Undo(ref undoOne);
                    }
                    catch { }
                }
                string message = exception is OperationCanceledException
                    ? "已取消" + operationName + "。"
                    : operationName + "失败：" + GetFriendlyMessage(exception);
                if (documentModified)
                {
                    message += undone
                        ? "\r\n已撤销本次全部修改。"
                        : "\r\n自动撤销未成功，请立即按 Ctrl+Z 检查并恢复。";
                }
                if (!string.IsNullOrWhiteSpace(backupPath))
                {
                    message += "\r\n备份：" + backupPath;
                }
                environment.ShowError(message);
            }
            finally
            {
                if (progress != null)
                {
                    progress.Dispose();
                }
                // Restores the previous screen-updating value and forces a redraw, but only when
                // this method had turned updates off.
                if (uiSuspended)
                {
                    application.ScreenUpdating = previousScreenUpdating;
                    application.ScreenRefresh();
                }
                // Each captured entry is disposed, including after early returns and failures.
                if (entries != null)
                {
                    foreach (TableToolEntry entry in entries)
                    {
                        entry.Dispose();
                    }
                }
                ComRelease.Final(selection);
                ComRelease.Final(document);
            }
        }

        /// <summary>
        /// Lets the user pick a font between 1 and 200 points, starting from a 12-point default.
        /// Its name and point size are passed to the SetFont table action.
        /// </summary>
        internal void AdjustTableFont()
        {
            using (var dialog = new FontDialog
            {
                Font = new System.Drawing.Font("宋体", 12F),
                MinSize = 1,
                MaxSize = 200,
                ShowColor = false,
                ShowEffects = false,
                FontMustExist = true
            })
            {
                if (WordUi.ShowDialog(dialog, application) != DialogResult.OK)
                {
                    return;
                }
                ExecuteTableTool("表格内容字体调整",
                    new Core.Tables.TableToolOptions
                    {
                        Action = Core.Tables.TableToolAction.SetFont,
                        FontName = dialog.Font.Name,
                        FontSize = dialog.Font.SizeInPoints
                    });
            }
        }

        /// <summary>
        /// Asks for a row height in centimetres and runs the LockHeight table action. Cancelling
        /// the prompt stops before any document access.
        /// </summary>
        internal void LockTableHeight()
        {
            float height;
            if (!TryPromptTableHeight(out height))
            {
                return;
            }
            ExecuteTableTool("锁定表格行高",
                new Core.Tables.TableToolOptions
                {
                    Action = Core.Tables.TableToolAction.LockHeight,
                    HeightCentimeters = height
                });
        }

        /// <summary>
        /// Moves the selection to the next table (direction ≥ 0) or the previous one (direction
        /// &lt; 0) relative to the caret, and scrolls it into view without changing the document.
        /// </summary>
        internal void NavigateTable(int direction)
        {
            Word.Document document = null;
            Word.Selection selection = null;
            Word.Range selectionRange = null;
            Word.Range target = null;
            Word.Window window = null;
            List<TableToolEntry> entries = null;
            try
            {
                if (application == null || application.Documents.Count == 0)
                {
                    environment.ShowError("当前没有活动文档。");
                    return;
                }
                document = application.ActiveDocument;
                selection = application.Selection;
                selectionRange = selection.Range;
                entries = new TableToolsService().CaptureOperationScope(
                    document, selectionRange, true);
                if (entries.Count == 0)
                {
                    environment.ShowInformation("当前文档没有正文表格。");
                    return;
                }
                int anchor = selectionRange.Start;
                // When no table matches, this default makes navigation wrap: forward from after
                // the last table goes to the first, and backward from before the first goes to the
                // last.
                int index = direction >= 0 ? 0 : entries.Count - 1;
                // Example with tables at [10,20), [30,40) and [50,60). A caret at 35 is inside the
                // second table: forward moves to the third, backward to the first. A caret at 45
                // going forward picks the third table, the first that starts after it; going
                // backward it keeps the second, the last that ends at or before it.
                for (int checkedIndex = 0; checkedIndex < entries.Count; checkedIndex++)
                {
                    Word.Range tableRange = null;
                    try
                    {
                        // Each table range is released in the finally of its own iteration, so the
                        // loop holds at most one extra range at a time.
                        tableRange = entries[checkedIndex].Table.Range;
                        if (anchor >= tableRange.Start && anchor < tableRange.End)
                        {
                            // Inside a table, the neighbour index is clamped, so stepping past the
                            // first or last table stays on it rather than wrapping.
                            index = Math.Max(0, Math.Min(entries.Count - 1,
                                checkedIndex + (direction >= 0 ? 1 : -1)));
                            break;
                        }
                        if (direction >= 0 && tableRange.Start > anchor)
                        {
                            index = checkedIndex;
                            break;
                        }
                        // Going backward, the loop keeps the last table that ends at or before
                        // the caret, which is the nearest preceding one. It does not stop early,
                        // because later tables may also qualify.
                        if (direction < 0 && tableRange.End <= anchor)
                        {
                            index = checkedIndex;
                        }
                    }
                    finally { ComRelease.Final(tableRange); }
                }
                // The chosen table's range is selected and scrolled into view; the captured
                // entries are disposed in the finally block.
                target = entries[index].Table.Range;
                target.Select();
                window = application.ActiveWindow;
                window.ScrollIntoView(target, true);
                environment.SetStatus("已定位到表格 " + (index + 1) + " / "
                    + entries.Count + "；文档内容未修改。");
            }
            catch (Exception exception)
            {
                environment.ShowError("定位表格失败：" + GetFriendlyMessage(exception));
            }
            finally
            {
                if (entries != null)
                {
                    foreach (TableToolEntry entry in entries) { entry.Dispose(); }
                }
                ComRelease.Final(window);
                ComRelease.Final(target);
                ComRelease.Final(selectionRange);
                ComRelease.Final(selection);
                ComRelease.Final(document);
            }
        }

        /// <summary>
        /// Compares documents by COM identity. Querying a COM object for IUnknown returns the same
        /// pointer for the same object, so two wrappers of one document give the same value. The
        /// added reference is released at once and the pointer is used only as a number; null maps
        /// to 0.
        /// </summary>
        private static long GetDocumentIdentity(Word.Document document)
        {
            if (document == null)
            {
                return 0;
            }
            IntPtr unknown = System.Runtime.InteropServices.Marshal.GetIUnknownForObject(document);
            try { return unknown.ToInt64(); }
            finally { System.Runtime.InteropServices.Marshal.Release(unknown); }
        }

        /// <summary>
        /// Used by the checkpoints during long runs. The active document reference is released
        /// after the comparison.
        /// </summary>
        private bool IsActiveDocument(Word.Document expected)
        {
            Word.Document active = null;
            try
            {
                active = application.ActiveDocument;
                return GetDocumentIdentity(active) == GetDocumentIdentity(expected);
            }
            finally { ComRelease.Final(active); }
        }

        /// <summary>
        /// Builds a small modal form on the fly. The value is limited to 0.1–20 cm in steps of 0.1
        /// with one decimal. height is set to 1 even when the user cancels, but false is returned
        /// in that case.
        /// </summary>
        private bool TryPromptTableHeight(out float height)
        {
            height = 1F;
            using (var form = new Form())
            using (var input = new NumericUpDown())
            using (var label = new Label())
            using (var ok = new Button())
            using (var cancel = new Button())
            {
                form.Text = "锁定表格行高";
                form.StartPosition = FormStartPosition.CenterParent;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.ShowInTaskbar = false;
                form.ClientSize = new System.Drawing.Size(330, 125);
                form.Font = new System.Drawing.Font("Microsoft YaHei UI", 9F);
                label.Text = "固定行高（厘米）：";
                label.AutoSize = true;
                label.Left = 22;
                label.Top = 23;
                input.DecimalPlaces = 1;
                input.Minimum = 0.1M;
                input.Maximum = 20M;
                input.Increment = 0.1M;
                input.Value = 1M;
                input.Left = 145;
                input.Top = 20;
                input.Width = 100;
                ok.Text = "确定";
                ok.DialogResult = DialogResult.OK;
                ok.Left = 155;
                ok.Top = 72;
                ok.Width = 72;
                cancel.Text = "取消";
                cancel.DialogResult = DialogResult.Cancel;
                cancel.Left = 238;
                cancel.Top = 72;
                cancel.Width = 72;
                form.Controls.AddRange(new Control[] { label, input, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                if (WordUi.ShowDialog(form, application) != DialogResult.OK)
                {
                    return false;
                }
                // The decimal the user entered is converted to float for TableToolOptions.
                height = (float)input.Value;
                return true;
            }
        }

        /// <summary>
        /// Static help text. It is not generated from the commands, so behaviour changes elsewhere
        /// are not reflected in it automatically.
        /// </summary>
        internal void ShowHelp()
        {
            environment.ShowInformation(
                "Word小黑盒支持选区优先、全文清理、标点转换和智能排版。\r\n\r\n"
                + "表格工具已平铺在 Ribbon：默认识别当前光标所在表格或当前选区覆盖"
                + "的多张表格；“全选表格”会创建 Word 原生的多区域选区，表格之间的"
                + "正文不在选区内。“选当前格/行/列”会保留 Word 原生选中状态，"
                + "便于继续使用任意功能。每次批量修改可按一次 Ctrl+Z 撤销。\r\n\r\n"
                + "“超级剪贴板”记录本次 Word 会话最近 20 条文本、富文本/表格和图片。"
                + "选择记录后可复制回系统剪贴板、保留格式粘贴或只粘贴文字；不会因单击"
                + "或双击记录而修改文档。关闭任务窗格不会停止记录，退出 Word 后自动清空。\r\n\r\n"
                + "选中一段正文后会显示“设为定位点”气泡。设置后可通过 Word 右侧的“"
                + "返回定位”快速回到原文；每个 Word 窗口保留一个临时定位点，关闭"
                + "文档或退出 Word 后自动清除，不修改文档内容。\r\n\r\n"
                + "图片工具支持全文选择、尺寸与版式处理、批量插入和"
                + "排列。“图片批量压缩”支持当前选区或全文，会先分析 DOCX/DOCM 副本，"
                + "再按图片的实际显示尺寸处理 JPEG/PNG；结果始终另存为独立副本，"
                + "不覆盖当前原文件。\r\n\r\n"
                + "“全文字体统一”可分别设置中文字体和西文字体，支持选区、正文"
                + "或正文与表格；默认保留标题，只修改字体名称，域和公式"
                + "所在段落会安全跳过。\r\n\r\n"
                + "“参考文件套版”会识别 DOCX/DOTX 中实际使用、加入快速样式库或由"
                + "用户创建的样式。你可以选择其中任意样式导入当前文档的 Word 样式库，"
                + "保留现有内容和手工格式；也可以立即应用并统一标题 1～4、正文段落。"
                + "\r\n\r\n成功导入后会自动保存到“我的样式预设”，以后可直接复用，"
                + "不必再次选择参考文件。\r\n\r\n"
                + "“响应框架”支持导入 DOC、DOCX、DOCM 或 PDF 采购文件，识别投标、响应、应答、报价"
                + "或参选文件的组成/格式。检测到多个包或标段时会先询问本次参与范围；生成前展"
                + "示原页和完整格式模块，确认后复制固定正文、表格与基本排版，并生成带封面和目录的新 DOCX。扫描型 PDF 需要先完成 OCR。\r\n\r\n"
                + "“智能插入”可一次选择多个 DOCX，在预览窗口调整文件顺序并"
                + "查看每个文件的标题树。所有文件的最高级标题映射到同一目标层级，"
                + "文件内部相对层级保持不变；无标题文件可在确认后用文件名补建标题。"
                + "整批只创建一次备份并可按一次 Ctrl+Z 撤销，来源样式不会导入。\r\n\r\n"
                + "导入前会提示覆盖影响并创建备份。表格样式和列表样式由 Word 放在"
                + "对应的表格/列表工具中，不会全部显示在“开始 → 样式”。 ");
        }
        internal void ShowAbout()
        {
            // ToString(3) shows major, minor and build, for example 2.1.0 for an assembly version
            // of 2.1.0.0.
            Version version = typeof(CommandCoordinator).Assembly.GetName().Version;
            environment.ShowInformation("Word小黑盒 " + version.ToString(3)
                + "\r\n所有处理均在本机完成，不上传文档。 ");
        }

        /// <summary>
        /// Common path of the text cleanup commands: snapshot the document, count hits for the
        /// confirmation preview, and after confirmation apply the planned edits in one undo scope.
        /// count returns the hits without and with leading indentation kept. plan turns the
        /// snapshot and the user's keep-indent choice into edits.
        /// </summary>
        private void Execute(string operationName, bool supportsKeepIndent, string note,
            Func<DocumentSnapshot, (int, int)> count,
            Func<DocumentSnapshot, bool, IReadOnlyList<TextEdit>> plan)
        {
            Word.Document document = null;
            IProgressDisplay progress = null;
            try
            {
                string reason;
                if (!environment.TryGetEditableDocument(out document, out reason))
                {
                    environment.ShowError(reason);
                    return;
                }

                progress = environment.ShowProgress(operationName, 100);
                progress.SetStage("正在分析文档内容");
                progress.Report(0, 100);
                // The snapshot is taken once and used for both the count and the plan. The edits
                // are therefore planned against the document as it was before the confirmation
                // dialog.
                DocumentSnapshot snapshot = snapshotService.Capture(document);
                (int, int) counts = count(snapshot);
                progress.Report(100, 100);
                progress.Dispose(); progress = null;
                // The scope is shown as the whole body only when the snapshot starts at position 0
                // and reaches the document end; otherwise it is described as the current
                // selection.
                OperationPreview preview = new OperationPreview
                {
                    OperationName = operationName,
                    ScopeName = snapshot.BaseStart == 0 && snapshot.EndsAtDocumentEnd
                        ? "全文正文" : "当前选区",
                    HitsAll = counts.Item1,
                    HitsKeepIndent = supportsKeepIndent ? counts.Item2 : counts.Item1,
                    SupportsKeepIndent = supportsKeepIndent,
                    Note = note
                };
                // A null result is treated like a refusal, so nothing is planned or changed.
                OperationConfirmationResult confirmation = confirmationService.Confirm(preview);
                if (confirmation == null || !confirmation.Confirmed)
                {
                    return;
                }

                IReadOnlyList<TextEdit> edits = plan(snapshot, confirmation.KeepLeadingIndent);
                // Zero planned edits ends with an information message, and no undo scope is
                // opened.
                if (edits.Count == 0)
                {
                    environment.ShowInformation(operationName + "：没有需要处理的内容。");
                    return;
                }

                progress = environment.ShowProgress(operationName, edits.Count);
                using (environment.BeginUndo("Word小黑盒：" + operationName))
                {
                    // The second progress window counts edits. With 37 of 150 applied, the status
                    // shows round(24.67) = 25%; a total of 0 or less shows 100%.
                    int applied = editApplier.Apply(document, edits, (completed, total) =>
                    {
                        progress.Report(completed, total);
                        int percent = total <= 0 ? 100 : (int)Math.Round(completed * 100.0 / total);
                        environment.SetStatus(operationName + " " + percent + "%");
                    });
                    environment.ShowInformation(operationName + "完成，共处理 "
                        + applied + " 处。可按一次 Ctrl+Z 撤销。 ");
                }
            }
            catch (Exception exception)
            {
                environment.ShowError(operationName + "失败："
                    + GetFriendlyMessage(exception));
            }
            finally
            {
                if (progress != null) progress.Dispose();
                environment.ClearStatus();
                ComRelease.Final(document);
            }
        }

        /// <summary>
        /// Falls back to a generic message when the exception text is blank.
        /// </summary>
        private static string GetFriendlyMessage(Exception exception)
        {
            return string.IsNullOrWhiteSpace(exception.Message)
                ? "Word 未能完成此操作，请确认文档可编辑后重试。"
                : exception.Message;
        }


        /// <summary>
        /// Maps workflow outcomes to messages. Cancelled and UserCancelled stay silent, and
        /// any status not listed is reported as incomplete.
        /// </summary>
        private void ShowReferenceWorkflowResult(ReferenceStyleWorkflowResult result,
            string backupError, StylePreset savedPreset, string presetError, int homeGalleryStyleCount)
        {
            switch (result.Status)
            {
                case ReferenceStyleWorkflowStatus.Cancelled:
                case ReferenceStyleWorkflowStatus.UserCancelled:
                    return;
                case ReferenceStyleWorkflowStatus.UnsupportedReference:
                    environment.ShowError("请选择扩展名为 .docx 或 .dotx 的参考文件。 ");
                    return;
                case ReferenceStyleWorkflowStatus.InvalidReferenceStyles:
                    environment.ShowError("参考文件缺少五类必需样式，未修改当前文档。 ");
                    return;
                case ReferenceStyleWorkflowStatus.InvalidTargetStyles:
                    environment.ShowError("当前文档缺少五类必需样式，未执行套版。 ");
                    return;
                // backupError comes from port.LastError. When it is blank, a generic
                // backup-failure text is shown instead.
                case ReferenceStyleWorkflowStatus.BackupFailed:
                    environment.ShowError(string.IsNullOrWhiteSpace(backupError)
                        ? "创建备份失败，未修改当前文档。 " : backupError);
                    return;
                case ReferenceStyleWorkflowStatus.ImportedToGallery:
                    // At most 12 style names are listed; FormatImportedStyleSummary adds a count
                    // for the rest.
                    string importedSummary = FormatImportedStyleSummary(
                        result.ImportedStyleNames, 12);
                    environment.ShowInformation(
                        "已向当前文档导入 " + result.ImportedStyleNames.Count
                        + " 个样式：\r\n" + importedSummary + "\r\n"
                        + "其中 " + homeGalleryStyleCount
                        + " 个段落/字符样式已加入“开始 → 样式”。"
                        + GetGalleryLimitationNote(result.ImportedStyleNames.Count,
                            homeGalleryStyleCount)
                        + "\r\n同名样式已完整覆盖，但未执行全文统一。"
                        + FormatPresetResult(savedPreset, presetError)
                        + "\r\n备份：" + result.BackupPath);
                    return;
                case ReferenceStyleWorkflowStatus.Completed:
                    // Verification and preset outcome are shown as two separate dialogs. Trim
                    // removes the leading line break that FormatPresetResult adds for inline use.
                    ShowVerificationResult(result.Verification, result.BackupPath);
                    if (savedPreset != null || !string.IsNullOrWhiteSpace(presetError))
                    {
                        environment.ShowInformation(FormatPresetResult(savedPreset, presetError).Trim());
                    }
                    return;
                default:
                    environment.ShowError("参考文件套版未完成。 ");
                    return;
            }
        }

        /// <summary>
        /// Lazily creates the store when the injectable constructor left the field null; the same
        /// instance is reused afterwards.
        /// </summary>
        private StylePresetStore GetPresetStore()
        {
            if (presetStore == null) { presetStore = new StylePresetStore(); }
            return presetStore;
        }

        /// <summary>
        /// The note is added only when some imported styles are not counted in the Home gallery,
        /// for example 10 imported and 7 counted.
        /// </summary>
        private static string GetGalleryLimitationNote(int importedCount, int galleryCount)
        {
            return importedCount > galleryCount
                ? "\r\n其余样式仍已复制；表格/列表样式按 Word 规则显示在对应工具中，不能出现在主页样式栏。"
                : string.Empty;
        }

        /// <summary>
        /// A saved preset takes precedence over an error. Both results start with a line break so
        /// they can be appended to another message. No preset and no error yields an empty string.
        /// </summary>
        private static string FormatPresetResult(StylePreset savedPreset, string presetError)
        {
            if (savedPreset != null)
            {
                return "\r\n已保存为预设“" + savedPreset.Name + "”，下次可从“我的样式预设”直接使用。";
            }
            return string.IsNullOrWhiteSpace(presetError)
                ? string.Empty : "\r\n样式已导入，但保存预设失败：" + presetError;
        }

        /// <summary>
        /// With 15 names and a maximum of 12, the first 12 are joined and the text adds that 3 more
        /// exist. With 12 or fewer, all names are joined and nothing is added.
        /// </summary>
        private static string FormatImportedStyleSummary(IReadOnlyList<string> styleNames, int maximum)
        {
            var names = new List<string>();
            int count = Math.Min(styleNames.Count, maximum);
            for (int index = 0; index < count; index++) { names.Add(styleNames[index]); }
            string text = string.Join("、", names);
            return styleNames.Count <= maximum ? text
                : text + "……（另有 " + (styleNames.Count - maximum) + " 个）";
        }

        /// <summary>
        /// Any status other than Complete or Partial is shown as a failure. Each failed item
        /// contributes its key plus either its mismatched property names or a note that the style
        /// is missing.
        /// </summary>
        private void ShowVerificationResult(StyleApplyVerificationResult verification, string backupPath)
        {
            string status = verification.Status == StyleApplyStatus.Complete ? "全部成功"
                : verification.Status == StyleApplyStatus.Partial ? "部分成功" : "失败";
            var differences = new List<string>();
            for (int index = 0; index < verification.Items.Count; index++)
            {
                StyleVerificationItem item = verification.Items[index];
                if (!item.IsSuccess)
                {
                    differences.Add(item.Key + "："
                        + (item.Exists ? string.Join("、", item.MismatchedProperties) : "样式缺失"));
                }
            }
            string difference = differences.Count == 0
                ? string.Empty : "\r\n差异：" + string.Join("；", differences);
            environment.ShowInformation("样式处理结果：" + status
                + "\r\n备份：" + backupPath + difference
                + "\r\n可按一次 Ctrl+Z 撤销本次格式修改。 ");
        }

        /// <summary>
        /// Selects the pictures in the body as one native Word selection. That selection cannot mix
        /// inline and floating pictures, so the result reports which kind was selected.
        /// </summary>
        internal void SelectAllPictures()
        {
            Word.Document document = null;
            IProgressDisplay progress = null;
            try
            {
                string reason;
                if (!environment.TryGetEditableDocument(out document, out reason))
                {
                    environment.ShowError(reason);
                    return;
                }
                // The window starts with a total of 1 and takes the real total from each callback.
                // Every 8th completed picture pumps messages and checks for cancellation.
                progress = environment.ShowProgress("选中全文图片", 1);
                progress.SetStage("正在创建 Word 原生图片选区");
                PictureSelectionResult result = new PictureToolsService().SelectAllPictures(
                    document, (completed, total) =>
                    {
                        progress.Report(completed, total);
                        if (completed % 8 == 0)
                        {
                            System.Windows.Forms.Application.DoEvents();
                            if (progress.CancellationRequested)
                            {
                                throw new OperationCanceledException();
                            }
                        }
                    });
                progress.Dispose();
                progress = null;
                if (result.SelectedCount == 0)
                {
                    environment.ShowInformation("当前文档正文中没有图片。");
                    return;
                }
                string message = "已选中当前文档的 " + result.SelectedCount
                    + " 张" + (result.SelectedInlinePictures ? "嵌入式" : "浮动")
                    + "图片。";
                // When the document has both kinds, the message adds the floating count and
                // explains that whole-document commands still handle both kinds.
                if (result.InlineCount > 0 && result.FloatingCount > 0)
                {
                    message += " 文档另有 " + result.FloatingCount
                        + " 张浮动图片；Word 原生选区不能同时混选嵌入式和浮动图片，"
                        + "插件的“全文”操作仍会处理两类图片。";
                }
                else
                {
                    message += " 现在可以直接使用 Word小黑盒或 Word 自带的图片格式功能。";
                }
                environment.SetStatus(message);
                WordUi.ShowToast(application, "全文图片已选中", message);
            }
            catch (OperationCanceledException)
            {
                environment.SetStatus("已取消选中全文图片。");
            }
            catch (Exception exception)
            {
                DiagnosticLog.Write("SelectAllPictures: failed\r\n" + exception);
                environment.ShowError("选中全文图片失败：" + GetFriendlyMessage(exception));
            }
            finally
            {
                if (progress != null) progress.Dispose();
                ComRelease.Final(document);
            }
        }

        /// <summary>
        /// Collects size settings, including the scope, in a dialog before any document access,
        /// then runs them through ExecutePictureBatch.
        /// </summary>
        internal void PictureResize()
        {
            PictureSizeSettings settings;
            using (var form = new PictureSizeForm())
            {
                if (WordUi.ShowDialog(form, application) != DialogResult.OK) { return; }
                settings = form.Settings;
            }
            ExecutePictureBatch("图片大小调整", settings.Scope,
                (service, entry) => service.Resize(entry, settings));
        }

        internal void PictureBorder()
        {
            PictureBorderSettings settings;
            using (var form = new PictureBorderForm())
            {
                if (WordUi.ShowDialog(form, application) != DialogResult.OK) { return; }
                settings = form.Settings;
            }
            // A border width of 0 or less is named as clearing the border; the same SetBorder call
            // handles both cases.
            ExecutePictureBatch(settings.WidthPoints <= 0f ? "清除图片边框" : "图片边框设置",
                settings.Scope, (service, entry) => service.SetBorder(entry, settings));
        }

        internal void PictureGray()
        {
            // Always works on every picture in the document, so it asks for confirmation first.
            if (WordUi.ShowMessage(application,
                    "将把当前文档正文中的全部图片设为灰度。该操作可用一次 Ctrl+Z 撤销，是否继续？",
                    "全文图片置灰", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk)
                != DialogResult.OK)
            {
                return;
            }
            ExecutePictureBatch("全文图片置灰", PictureScope.Document,
                (service, entry) => service.SetGrayscale(entry));
        }

        /// <summary>
        /// Compresses pictures into a separate copy. The saved file is copied to a temporary
        /// working file and analysed; once the user picks settings and a target path, a compressed
        /// document is written there. The open document and its file are not changed, and the
        /// working copy is deleted on every exit.
        /// </summary>
        internal void PictureCompress()
        {
            Word.Document document = null;
            IProgressDisplay progress = null;
            string workingCopy = null;
            try
            {
                if (application == null || application.Documents.Count == 0)
                {
                    environment.ShowError("当前没有活动文档。");
                    return;
                }
                document = application.ActiveDocument;
                string extension = Path.GetExtension(document.Name);
                // The supported format is checked on the document name before any file work.
                if (!PictureCompressionService.IsSupportedDocumentPath(document.Name))
                {
                    environment.ShowError("图片批量压缩一期仅支持 DOCX 和 DOCM 文档。"
                        + "请先将当前文档另存为 DOCX 或 DOCM。");
                    return;
                }

                string originalPath = null;
                // A document that was never saved has no file on disk to copy. Reading FullName is
                // therefore guarded, and a missing file stops the command.
                try { originalPath = document.FullName; } catch { }
                if (string.IsNullOrWhiteSpace(originalPath) || !File.Exists(originalPath))
                {
                    environment.ShowError("请先按 Ctrl+S 将当前文档保存为 DOCX 或 DOCM，"
                        + "然后再压缩图片。");
                    return;
                }
                // The copy is made from disk, so unsaved edits would not appear in the result. The
                // command refuses to run until the document is saved.
                if (!document.Saved)
                {
                    environment.ShowError("当前文档还有未保存的修改。请先按 Ctrl+S 保存，"
                        + "再点击“图片压缩”。");
                    return;
                }

                string tempDirectory = Path.GetTempPath();
                string tempPrefix = "PrideDor-picture-compression-";
                Guid workingId = Guid.NewGuid();
                // A GUID in the temporary file name keeps separate runs apart. The original
                // extension is kept so the package type stays the same.
                workingCopy = Path.Combine(
                    tempDirectory,
                    tempPrefix + workingId.ToString("N") + extension);
                progress = environment.ShowProgress("图片批量压缩", 100);
                progress.SetStage("正在生成安全副本并分析图片");
                progress.Report(5, 100);
                File.Copy(originalPath, workingCopy, true);
                progress.Report(45, 100);

                var service = new PictureCompressionService();
                PictureCompressionAnalysis analysis = service.Analyze(workingCopy);
                progress.Report(100, 100);
                progress.Dispose();
                progress = null;
                // Two empty cases are told apart: no pictures in the package at all, and pictures
                // that are all in formats other than JPEG or PNG.
                if (analysis.PictureCount == 0)
                {
                    environment.ShowInformation("当前文档包中没有可分析的图片资源。");
                    return;
                }
                if (analysis.SupportedCount == 0)
                {
                    environment.ShowInformation("当前文档没有可压缩的 JPEG 或 PNG 图片。" +
                        "将跳过 " + analysis.UnsupportedCount + " 张不支持的图片" +
                        (string.IsNullOrWhiteSpace(analysis.UnsupportedSummary)
                            ? "。"
                            : "（" + analysis.UnsupportedSummary + "）。"));
                    return;
                }
                PictureCompressionSettings settings;
                using (var form = new PictureCompressionForm(analysis))
                {
                    if (WordUi.ShowDialog(form, application) != DialogResult.OK) { return; }
                    settings = form.Settings;
                }

                string initialDirectory = !string.IsNullOrWhiteSpace(originalPath)
                    ? Path.GetDirectoryName(originalPath)
                    : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                string defaultBaseName = Path.GetFileNameWithoutExtension(document.Name);
                if (string.IsNullOrWhiteSpace(defaultBaseName)) { defaultBaseName = "文档"; }
                string outputPath;
                using (var dialog = new SaveFileDialog
                {
                    Title = "保存图片压缩副本",
                    Filter = string.Equals(extension, ".docm", StringComparison.OrdinalIgnoreCase)
                        ? "启用宏的 Word 文档 (*.docm)|*.docm" : "Word 文档 (*.docx)|*.docx",
                    DefaultExt = extension.TrimStart('.'),
                    AddExtension = true,
                    FileName = defaultBaseName + "_压缩版" + extension,
                    InitialDirectory = Directory.Exists(initialDirectory)
                        ? initialDirectory : string.Empty,
                    OverwritePrompt = true,
                    RestoreDirectory = true
                })
                {
                    if (WordUi.ShowDialog(dialog, application) != DialogResult.OK) { return; }
                    outputPath = dialog.FileName;
                }
                // The output must keep the original extension, compared case-insensitively, so a
                // .docm is never saved as .docx or the other way round.
                if (!string.Equals(Path.GetExtension(outputPath), extension,
                    StringComparison.OrdinalIgnoreCase))
                {
                    environment.ShowError("压缩副本必须保持与当前文档相同的 "
                        + extension.ToUpperInvariant() + " 格式。");
                    return;
                }
                // Full paths are compared case-insensitively, so the user cannot choose the
                // original file as the output, even through a differently cased spelling of the
                // same path.
                if (!string.IsNullOrWhiteSpace(originalPath)
                    && string.Equals(
                        Path.GetFullPath(outputPath),
                        Path.GetFullPath(originalPath),
                        StringComparison.OrdinalIgnoreCase))
                {
                    environment.ShowError("压缩结果必须保存为独立副本，不能覆盖当前原文件。");
                    return;
                }

                // Max with 1 keeps the window total positive, and callbacks clamp their total the
                // same way. Every 4th completed item pumps messages and checks for cancellation.
                progress = environment.ShowProgress(
                    "图片批量压缩", Math.Max(analysis.PictureCount, 1));
                progress.SetStage("正在压缩副本中的图片，请勿关闭 Word");
                PictureCompressionResult result = service.Compress(
                    workingCopy, outputPath, settings, (completed, total, stage) =>
                    {
                        progress.SetStage(stage);
                        progress.Report(completed, Math.Max(total, 1));
                        if (completed % 4 == 0)
                        {
                            System.Windows.Forms.Application.DoEvents();
                            if (progress.CancellationRequested)
                            {
                                throw new OperationCanceledException();
                            }
                        }
                    });
                progress.Dispose();
                progress = null;

                // The saving is clamped at 0 when the compressed file came out larger.
                long savedBytes = Math.Max(
                    0L, result.BeforeBytes - result.AfterBytes);
                string message = "图片压缩副本已生成。\r\n\r\n"
                    + "处理范围：当前文档全部图片\r\n"
                    + "压缩前：" + FormatFileSize(result.BeforeBytes) + "\r\n"
                    + "压缩后：" + FormatFileSize(result.AfterBytes) + "\r\n"
                    + "实际减少：" + FormatFileSize(savedBytes) + "\r\n"
                    + "支持压缩：" + result.SupportedCount + " 张\r\n"
                    + "实际缩小：" + result.CompressedCount + " 张\r\n"
                    + "跳过：" + result.SkippedCount + " 张"
                    + (result.FailedCount > 0
                        ? "\r\n处理失败：" + result.FailedCount + " 张" : string.Empty)
                    + "\r\n\r\n保存位置："
                    + result.OutputPath;
                // Only the first 3 failure messages are listed; the failed count is already in the
                // summary.
                if (result.FailedCount > 0 && result.FailureMessages != null)
                {
                    message += "\r\n\r\n失败原因（最多显示 3 条）：\r\n"
                        + string.Join("\r\n", result.FailureMessages.Take(3));
                }
                environment.SetStatus("图片压缩完成："
                    + FormatFileSize(result.BeforeBytes) + " → "
                    + FormatFileSize(result.AfterBytes) + "，原文件未修改。");
                environment.ShowInformation(message);
            }
            catch (OperationCanceledException)
            {
                environment.SetStatus("已取消图片批量压缩；原文件未修改。");
            }
            catch (Exception exception)
            {
                DiagnosticLog.Write("PictureCompress: failed\r\n" + exception);
                environment.ShowError("图片批量压缩失败；原文件未修改："
                    + GetFriendlyMessage(exception));
            }
            finally
            {
                if (progress != null) progress.Dispose();
                // The temporary working copy is deleted on success, cancellation and failure
                // alike; a failed delete is ignored.
                if (!string.IsNullOrWhiteSpace(workingCopy))
                {
                    try { if (File.Exists(workingCopy)) { File.Delete(workingCopy); } }
                    catch { }
                }
                ComRelease.Final(document);
            }
        }

        internal void PictureSetInline()
        {
            ExecutePictureBatch("图片转为嵌入型", PictureScope.Selection,
                (service, entry) => service.SetInline(entry));
        }

        internal void PictureSetSquare()
        {
            ExecutePictureBatch("图片转为四周型环绕", PictureScope.Selection,
                (service, entry) => service.SetSquare(entry));
        }

        internal void PictureCenter(bool all)
        {
            ExecutePictureBatch(all ? "全文图片居中" : "选中图片居中",
                all ? PictureScope.Document : PictureScope.Selection,
                (service, entry) => service.Center(entry));
        }

        internal void PictureRotate(float degrees)
        {
            // Only an angle within 0.1 of 180 gets the 180° label. Any other value is labelled as
            // a 90° right turn, while the actual value is passed to Rotate.
            ExecutePictureBatch(
                Math.Abs(degrees - 180F) < 0.1F ? "图片旋转 180°" : "图片向右旋转 90°",
                PictureScope.Selection,
                (service, entry) => service.Rotate(entry, degrees));
        }

        /// <summary>
        /// Uses the single selected picture as a template and gives every picture in the document
        /// its size, layout and centring, inside one undo scope.
        /// </summary>
        internal void PictureUnify()
        {
            Word.Document document = null;
            Word.Selection selection = null;
            List<PictureToolEntry> anchors = null;
            List<PictureToolEntry> entries = null;
            IProgressDisplay progress = null;
            bool touched = false;
            bool screenUpdating = true;
            try
            {
                string reason;
                if (!environment.TryGetEditableDocument(out document, out reason))
                {
                    environment.ShowError(reason);
                    return;
                }
                selection = application.Selection;
                var service = new PictureToolsService();
                anchors = service.Capture(document, selection, PictureScope.Selection);
                // Exactly one picture must be in the selection scope to serve as the template. The
                // template is also among the document entries, so it is reapplied to itself.
                if (anchors.Count != 1)
                {
                    environment.ShowError("请先只选中一张作为模板的图片，再执行“图片格式统一”。");
                    return;
                }
                entries = service.Capture(document, selection, PictureScope.Document);
                if (entries.Count < 2)
                {
                    environment.ShowInformation("当前文档少于两张图片，无需统一格式。");
                    return;
                }
                // Template values are read before the confirmation and before any change, so edits
                // made in the loop cannot alter them.
                float width = anchors[0].Width;
                float height = anchors[0].Height;
                bool inline = anchors[0].IsInline;
                Word.WdWrapType wrapType = inline
                    ? Word.WdWrapType.wdWrapInline : anchors[0].Shape.WrapFormat.Type;
                if (WordUi.ShowMessage(application, "将以当前图片为模板，把全文 "
                        + entries.Count + " 张图片统一为相同尺寸、版式和居中方式。继续吗？",
                    "图片格式统一", MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Asterisk) != DialogResult.OK)
                {
                    return;
                }
                progress = environment.ShowProgress("图片格式统一", entries.Count);
                screenUpdating = application.ScreenUpdating;
                application.ScreenUpdating = false;
                using (environment.BeginUndo("Word小黑盒：图片格式统一"))
                {
                    for (int index = 0; index < entries.Count; index++)
                    {
                        CheckPictureCancellation(progress, document, index);
                        PictureToolEntry entry = entries[index];
                        if (inline) { service.SetInline(entry); }
                        else { service.SetWrap(entry, wrapType); }
                        // Aspect lock is turned off first. With it on, setting Width would rescale
                        // Height, and setting Height afterwards would change Width again.
                        entry.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoFalse;
                        entry.Width = width;
                        entry.Height = height;
                        service.Center(entry);
                        touched = true;
                        progress.Report(index + 1, entries.Count);
                    }
                }
                string message = "图片格式统一完成：已处理 " + entries.Count
                    + " 张图片，可按一次 Ctrl+Z 撤销。";
                environment.SetStatus(message);
                WordUi.ShowToast(application, "图片格式已统一", message);
            }
            catch (Exception exception)
            {
                HandlePictureFailure("图片格式统一", exception, document, touched);
            }
            finally
            {
                RestorePictureUi(screenUpdating);
                if (progress != null) progress.Dispose();
                DisposePictures(anchors);
                DisposePictures(entries);
                ComRelease.Final(selection);
                ComRelease.Final(document);
            }
        }

        /// <summary>
        /// Inserts the chosen image files as a table at the caret, using the column count and
        /// captions from PictureArrangeForm. Both dialogs run before the document is touched.
        /// </summary>
        internal void PictureInsert()
        {
            string[] files;
            using (var dialog = new OpenFileDialog
            {
                Title = "选择要批量插入的图片",
                Filter = "图片文件|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff;*.emf;*.wmf|所有文件|*.*",
                Multiselect = true,
                CheckFileExists = true,
                RestoreDirectory = true
            })
            {
                if (WordUi.ShowDialog(dialog, application) != DialogResult.OK) { return; }
                // Files that IsSupportedImagePath rejects are dropped without a message. If none
                // remain, the command stops with an error.
                files = dialog.FileNames.Where(PictureToolsService.IsSupportedImagePath).ToArray();
            }
            if (files.Length == 0)
            {
                environment.ShowError("没有选择受支持的图片文件。");
                return;
            }
            PictureArrangeSettings settings;
            using (var form = new PictureArrangeForm(true))
            {
                if (WordUi.ShowDialog(form, application) != DialogResult.OK) { return; }
                settings = form.Settings;
            }
            Word.Document document = null;
            Word.Selection selection = null;
            Word.Range selectionRange = null;
            IProgressDisplay progress = null;
            bool touched = false;
            bool screenUpdating = true;
            int checkpoint;
            try
            {
                string reason;
                if (!environment.TryGetEditableDocument(out document, out reason))
                {
                    environment.ShowError(reason);
                    return;
                }
                selection = application.Selection;
                if (selection == null || selection.StoryType != Word.WdStoryType.wdMainTextStory)
                {
                    environment.ShowError("请先把光标放在正文中需要插入图片表格的位置。");
                    return;
                }
                selectionRange = selection.Range;
                progress = environment.ShowProgress("批量插入图片", files.Length);
                progress.SetStage("正在生成图片表格");
                screenUpdating = application.ScreenUpdating;
                application.ScreenUpdating = false;
                checkpoint = 0;
                int inserted;
                using (environment.BeginUndo("Word小黑盒：批量插入图片"))
                {
                    // checkpoint is a local captured by the callback. Each call checks
                    // cancellation, with messages pumped at 0, 8, 16, …, then counts, and the
                    // report is clamped so extra callbacks never exceed the file total.
                    inserted = new PictureToolsService().InsertPictureTable(
                        document, selectionRange, files, settings, () =>
                        {
                            CheckPictureCancellation(progress, document, checkpoint);
                            ++checkpoint;
                            progress.Report(Math.Min(checkpoint, files.Length), files.Length);
                        });
                    // touched is set from the returned count after InsertPictureTable finishes.
                    touched = inserted > 0;
                }
                string message = "已插入 " + inserted + " 张图片，按 " + settings.Columns
                    + " 列排列" + (settings.AddCaptions ? "并添加文件名注释" : string.Empty)
                    + "。可按一次 Ctrl+Z 撤销。";
                environment.SetStatus(message);
                environment.ShowInformation(message);
            }
            catch (Exception exception)
            {
                HandlePictureFailure("批量插入图片", exception, document, touched);
            }
            finally
            {
                RestorePictureUi(screenUpdating);
                if (progress != null) progress.Dispose();
                ComRelease.Final(selectionRange);
                ComRelease.Final(selection);
                ComRelease.Final(document);
            }
        }

        /// <summary>
        /// Moves the captured pictures into a new table with the chosen column count and removes
        /// them from their old positions, after a confirmation and a backup.
        /// </summary>
        internal void PictureArrange()
        {
            PictureArrangeSettings settings;
            using (var form = new PictureArrangeForm(false))
            {
                if (WordUi.ShowDialog(form, application) != DialogResult.OK) { return; }
                settings = form.Settings;
            }
            Word.Document document = null;
            Word.Selection selection = null;
            List<PictureToolEntry> entries = null;
            IProgressDisplay progress = null;
            bool touched = false;
            bool screenUpdating = true;
            string backupPath = null;
            int checkpoint;
            try
            {
                string reason;
                if (!environment.TryGetEditableDocument(out document, out reason))
                {
                    environment.ShowError(reason);
                    return;
                }
                selection = application.Selection;
                var service = new PictureToolsService();
                entries = service.Capture(document, selection, settings.Scope);
                if (entries.Count < 2)
                {
                    environment.ShowError("图片快速排列至少需要两张图片。请框选图片所在范围，"
                        + "或改为处理当前文档全部图片。");
                    return;
                }
                if (WordUi.ShowMessage(application,
                        "将把 " + entries.Count + " 张图片重新放入 " + settings.Columns
                        + " 列表格，并删除原位置图片。是否继续？",
                        "确认图片快速排列", MessageBoxButtons.OKCancel,
                        MessageBoxIcon.Warning) != DialogResult.OK)
                {
                    return;
                }
                backupPath = new DocumentBackupService().CreateBackup(document, DateTime.Now);
                // The progress total is twice the picture count, and reports are clamped to it.
                progress = environment.ShowProgress("图片快速排列", entries.Count * 2);
                progress.SetStage("正在重新排列图片");
                screenUpdating = application.ScreenUpdating;
                application.ScreenUpdating = false;
                checkpoint = 0;
                int processed;
                using (environment.BeginUndo("Word小黑盒：图片快速排列"))
                {
                    processed = service.ArrangeIntoTable(document, entries, settings,
                        () =>
                        {
                            CheckPictureCancellation(progress, document, checkpoint);
                            ++checkpoint;
                            progress.Report(Math.Min(checkpoint, entries.Count * 2), entries.Count * 2);
                        });
                    touched = processed > 0;
                }
                environment.SetStatus("图片快速排列完成：已处理 " + processed + " 张图片。");
                environment.ShowInformation("图片快速排列完成：已处理 " + processed
                    + " 张图片。可按一次 Ctrl+Z 撤销。\r\n备份："
                    + backupPath);
            }
            catch (Exception exception)
            {
                // When a backup exists, its path is appended to the failure message so the user
                // can recover from it.
                HandlePictureFailure("图片快速排列", exception, document, touched,
                    string.IsNullOrWhiteSpace(backupPath) ? null : "\r\n备份：" + backupPath);
            }
            finally
            {
                RestorePictureUi(screenUpdating);
                if (progress != null) progress.Dispose();
                DisposePictures(entries);
                ComRelease.Final(selection);
                ComRelease.Final(document);
            }
        }

        /// <summary>
        /// Moves the selection to the next or previous picture relative to the caret without
        /// changing the document. Going forward past the last picture wraps to the first one.
        /// </summary>
        internal void NavigatePicture(int direction)
        {
            Word.Document document = null;
            Word.Selection selection = null;
            Word.Range selectionRange = null;
            Word.Range target = null;
            Word.Window window = null;
            List<PictureToolEntry> entries = null;
            try
            {
                if (application == null || application.Documents.Count == 0)
                {
                    environment.ShowError("当前没有活动文档。");
                    return;
                }
                document = application.ActiveDocument;
                selection = application.Selection;
                selectionRange = selection.Range;
                entries = new PictureToolsService().Capture(document, selection,
                    PictureScope.Document);
                if (entries.Count == 0)
                {
                    environment.ShowInformation("当前文档正文中没有图片。");
                    return;
                }
                int anchor = selectionRange.Start;
                // Example with pictures at 5, 12 and 30 and the caret at 12. Forward picks 30;
                // backward finds 12 as the first position at or after the caret and steps back to
                // 5. With the caret at 2, backward stays on the first picture because the index is
                // clamped at 0.
                int index = direction >= 0 ? 0 : entries.Count - 1;
                for (int checkedIndex = 0; checkedIndex < entries.Count; checkedIndex++)
                {
                    // Going forward, a picture at exactly the caret position (the selected one)
                    // counts as before it; going backward it counts as after it, so the picture
                    // before it is taken.
                    if (direction >= 0 ? entries[checkedIndex].Position > anchor
                        : entries[checkedIndex].Position >= anchor)
                    {
                        index = direction >= 0 ? checkedIndex
                            : Math.Max(0, checkedIndex - 1);
                        break;
                    }
                }
                target = entries[index].GetRange();
                target.Select();
                window = application.ActiveWindow;
                window.ScrollIntoView(target, true);
                environment.SetStatus("已定位到图片 " + (index + 1) + " / "
                    + entries.Count + "；文档内容未修改。");
            }
            catch (Exception exception)
            {
                environment.ShowError("定位图片失败：" + GetFriendlyMessage(exception));
            }
            finally
            {
                DisposePictures(entries);
                ComRelease.Final(window);
                ComRelease.Final(target);
                ComRelease.Final(selectionRange);
                ComRelease.Final(selection);
                ComRelease.Final(document);
            }
        }

        /// <summary>
        /// Exports the image files stored in the document package to a folder. The document is not
        /// edited and does not need to be editable.
        /// </summary>
        internal void PictureExport()
        {
            Word.Document document = null;
            try
            {
                if (application == null || application.Documents.Count == 0)
                {
                    environment.ShowError("当前没有活动文档。");
                    return;
                }
                document = application.ActiveDocument;
                using (var dialog = new FolderBrowserDialog
                {
                    Description = "选择图片导出目录",
                    ShowNewFolderButton = true
                })
                {
                    if (WordUi.ShowDialog(dialog, application) != DialogResult.OK) { return; }
                    int duplicateRenamed;
                    // duplicateRenamed reports how many exported files were renamed because of
                    // name clashes; it is mentioned only when above 0.
                    int exported = new PictureToolsService().ExportPackageImages(
                        document, dialog.SelectedPath, out duplicateRenamed);
                    environment.ShowInformation("已导出 " + exported
                        + " 个原始图片文件到：\r\n" + dialog.SelectedPath
                        + (duplicateRenamed > 0
                            ? "\r\n其中 " + duplicateRenamed
                              + " 个文件因重名已自动改名。"
                            : string.Empty));
                }
            }
            catch (Exception exception)
            {
                environment.ShowError("导出所有图片失败：" + GetFriendlyMessage(exception));
            }
            finally
            {
                ComRelease.Final(document);
            }
        }

        /// <summary>
        /// Deletes the pictures in the chosen scope after a confirmation and a backup, all in one
        /// undo scope.
        /// </summary>
        internal void PictureDelete()
        {
            PictureScope scope;
            using (var chooser = new PictureScopeForm("清除图片",
                "删除操作会先创建同目录备份，并作为一个整体写入 Word 撤销记录。", "删除图片"))
            {
                if (WordUi.ShowDialog(chooser, application) != DialogResult.OK) { return; }
                scope = chooser.Scope;
            }
            Word.Document document = null;
            Word.Selection selection = null;
            List<PictureToolEntry> entries = null;
            IProgressDisplay progress = null;
            bool touched = false;
            bool screenUpdating = true;
            string backupPath = null;
            try
            {
                string reason;
                if (!environment.TryGetEditableDocument(out document, out reason))
                {
                    environment.ShowError(reason);
                    return;
                }
                selection = application.Selection;
                var service = new PictureToolsService();
                entries = service.Capture(document, selection, scope);
                if (entries.Count == 0)
                {
                    environment.ShowInformation(scope == PictureScope.Selection
                        ? "当前选区中没有图片。" : "当前文档正文中没有图片。");
                    return;
                }
                if (WordUi.ShowMessage(application,
                        "即将删除 " + entries.Count + " 张图片。此操作会创建备份，是否继续？",
                        "确认清除图片", MessageBoxButtons.OKCancel,
                        MessageBoxIcon.Exclamation) != DialogResult.OK)
                {
                    return;
                }
                backupPath = new DocumentBackupService().CreateBackup(document, DateTime.Now);
                progress = environment.ShowProgress("清除图片", entries.Count);
                screenUpdating = application.ScreenUpdating;
                application.ScreenUpdating = false;
                using (environment.BeginUndo("Word小黑盒：清除图片"))
                {
                    // Deletion runs from the last entry to the first. The checkpoint value still
                    // counts up from 0, so the first deletion triggers a message pump and
                    // active-document check, and progress reports 1 up to the total.
                    for (int index = entries.Count - 1; index >= 0; index--)
                    {
                        CheckPictureCancellation(progress, document,
                            entries.Count - 1 - index);
                        service.Delete(entries[index]);
                        touched = true;
                        progress.Report(entries.Count - index, entries.Count);
                    }
                }
                environment.ShowInformation("已删除 " + entries.Count
                    + " 张图片。可按一次 Ctrl+Z 撤销。\r\n备份：" + backupPath);
            }
            catch (Exception exception)
            {
                HandlePictureFailure("清除图片", exception, document, touched,
                    string.IsNullOrWhiteSpace(backupPath)
                        ? null : "\r\n备份：" + backupPath);
            }
            finally
            {
                RestorePictureUi(screenUpdating);
                if (progress != null) progress.Dispose();
                DisposePictures(entries);
                ComRelease.Final(selection);
                ComRelease.Final(document);
            }
        }

        /// <summary>
        /// Shared runner for per-picture commands. It captures the pictures in scope, applies the
        /// action to each one inside one undo scope with cancellation checks, and hands any failure
        /// to HandlePictureFailure, which undoes if something was changed.
        /// </summary>
        private void ExecutePictureBatch(string operationName, PictureScope scope,
            Action<PictureToolsService, PictureToolEntry> action)
        {
            Word.Document document = null;
            Word.Selection selection = null;
            List<PictureToolEntry> entries = null;
            IProgressDisplay progress = null;
            bool touched = false;
            bool screenUpdating = true;
            try
            {
                string reason;
                if (!environment.TryGetEditableDocument(out document, out reason))
                {
                    environment.ShowError(reason);
                    return;
                }
                selection = application.Selection;
                var service = new PictureToolsService();
                entries = service.Capture(document, selection, scope);
                if (entries.Count == 0)
                {
                    environment.ShowError(scope == PictureScope.Selection
                        ? "当前选区或光标位置没有图片。请先选中图片所在范围，"
                          + "或在参数窗口选择“当前文档全部图片”。"
                        : "当前文档正文中没有图片。");
                    return;
                }
                progress = environment.ShowProgress(operationName, entries.Count);
                progress.SetStage(operationName);
                screenUpdating = application.ScreenUpdating;
                application.ScreenUpdating = false;
                using (environment.BeginUndo("Word小黑盒：" + operationName))
                {
                    for (int index = 0; index < entries.Count; index++)
                    {
                        CheckPictureCancellation(progress, document, index);
                        action(service, entries[index]);
                        // touched turns true only after an action returns, so a failure on the
                        // very first picture reports no undo.
                        touched = true;
                        progress.Report(index + 1, entries.Count);
                    }
                }
                string message = operationName + "完成：已处理 " + entries.Count + " 张图片，可按一次 Ctrl+Z 撤销。";
                environment.SetStatus(message);
                WordUi.ShowToast(application, operationName + "完成", message);
            }
            catch (Exception exception)
            {
                HandlePictureFailure(operationName, exception, document, touched);
            }
            finally
            {
                RestorePictureUi(screenUpdating);
                if (progress != null) progress.Dispose();
                DisposePictures(entries);
                ComRelease.Final(selection);
                ComRelease.Final(document);
            }
        }

        /// <summary>
        /// Checkpoint values 0, 8, 16, … pump messages and throw if another document became active;
        /// cancellation is checked on every call. Callers pass a zero-based counter, so the first
        /// call always runs the full check.
        /// </summary>
        private void CheckPictureCancellation(IProgressDisplay progress,
            Word.Document document, int checkpoint)
        {
            if (checkpoint % 8 == 0)
            {
                System.Windows.Forms.Application.DoEvents();
                if (!IsActiveDocument(document))
                {
                    throw new InvalidOperationException("处理期间活动文档发生变化，操作已停止。");
                }
            }
            if (progress != null && progress.CancellationRequested)
            {
                throw new OperationCanceledException();
            }
        }

        /// <summary>
        /// Shared by the picture commands and font unification. One Undo is attempted only when
        /// touched is true, and the message says whether it worked. Cancellation gets its own
        /// wording, and suffix, such as a backup path, is appended last.
        /// </summary>
        private void HandlePictureFailure(string operationName, Exception exception,
            Word.Document document, bool touched, string suffix = null)
        {
            bool undone = false;
            if (touched && document != null)
            {
                try { object undoOne = 1; undone = document.Undo(ref undoOne); }
                catch { }
            }
            string message = exception is OperationCanceledException
                ? "已取消" + operationName + "。"
                : operationName + "失败：" + GetFriendlyMessage(exception);
            if (touched)
            {
                message += undone
                    ? "\r\n已撤销本次全部修改。"
                    : "\r\n自动撤销未成功，请立即按 Ctrl+Z 检查并恢复。";
            }
            environment.ShowError(message + (suffix ?? string.Empty));
        }

        /// <summary>
        /// Called from finally blocks even when screen updating was never turned off. Callers then
        /// pass their initial true, so updating ends up on and the screen is refreshed.
        /// </summary>
        private void RestorePictureUi(bool screenUpdating)
        {
            if (application == null) { return; }
            application.ScreenUpdating = screenUpdating;
            application.ScreenRefresh();
        }

        /// <summary>
        /// Tolerates a null list and null elements, since callers dispose lists that may never have
        /// been captured.
        /// </summary>
        private static void DisposePictures(IEnumerable<PictureToolEntry> entries)
        {
            if (entries == null) { return; }
            foreach (PictureToolEntry entry in entries)
            {
                if (entry != null) { entry.Dispose(); }
            }
        }
        /// <summary>
        /// Binary units with up to two decimals, formatted in the current culture: 500 gives 500 B,
        /// 1536 gives 1.5 KB and 1048576 gives 1 MB.
        /// </summary>
        private static string FormatFileSize(long value)
        {
            const double KilobyteBytes = 1024d;
            const double MegabyteBytes = KilobyteBytes * KilobyteBytes;
            const double GigabyteBytes = MegabyteBytes * KilobyteBytes;
            if (value >= GigabyteBytes)
            {
                return (value / GigabyteBytes).ToString("0.##") + " GB";
            }
            if (value >= MegabyteBytes)
            {
                return (value / MegabyteBytes).ToString("0.##") + " MB";
            }
            if (value >= KilobyteBytes)
            {
                return (value / KilobyteBytes).ToString("0.##") + " KB";
            }
            return value + " B";
        }

        /// <summary>
        /// Sets Chinese and Western font names over the scope chosen in DocumentFontForm, inside
        /// one undo scope. Failures reuse HandlePictureFailure for undo and reporting.
        /// </summary>
        internal void UnifyDocumentFonts()
        {
            Word.Document document = null;
            Word.Selection selection = null;
            Word.Range selectionRange = null;
            IProgressDisplay progress = null;
            bool touched = false;
            bool previousScreenUpdating = true;
            try
            {
                string unavailableReason;
                if (!environment.TryGetEditableDocument(out document, out unavailableReason))
                {
                    environment.ShowError(unavailableReason);
                    return;
                }
                selection = application.Selection;
                selectionRange = selection.Range;
                // The selection scope is offered only for a real text selection: a non-empty range
                // whose selection type is not an insertion point.
                bool canUseSelection = selectionRange != null
                    && selectionRange.Start < selectionRange.End
                    && selection.Type != Word.WdSelectionType.wdSelectionIP;

                DocumentFontSettings settings;
                using (var form = new DocumentFontForm(canUseSelection))
                {
                    if (WordUi.ShowDialog(form, application) != DialogResult.OK) { return; }
                    settings = form.Settings;
                }
                // The dialog may still return the selection scope, so it is checked again against
                // the caret state captured before the dialog.
                if (settings.Scope == DocumentFontScope.Selection && !canUseSelection)
                {
                    environment.ShowError("当前没有选中文字。请先选择文字，或改用正文范围。");
                    return;
                }
                string scopeName = settings.Scope == DocumentFontScope.Selection
                    ? "当前选区"
                    : settings.Scope == DocumentFontScope.MainBody
                        ? "正文（跳过表格）" : "正文与表格";
                string confirmation = "即将统一" + scopeName + "的字体：\r\n\r\n"
                    + "中文字体：" + settings.ChineseFontName + "\r\n"
                    + "西文字体：" + settings.WesternFontName + "\r\n"
                    + "标题字体：" + (settings.PreserveHeadingFonts ? "保留" : "同时统一") + "\r\n\r\n"
                    + "仅修改字体名称，不修改字号、颜色、粗斜体和段落格式。包含域或公式的段落会跳过。是否继续？";
                if (WordUi.ShowMessage(application, confirmation, "全文字体统一",
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk)
                    != DialogResult.OK)
                {
                    return;
                }

                progress = environment.ShowProgress("全文字体统一", 100);
                progress.SetStage("正在分析文档字体范围");
                previousScreenUpdating = application.ScreenUpdating;
                application.ScreenUpdating = false;
                DocumentFontResult result;
                // Message pumping is time-based here: whenever at least 80 ms have passed since
                // the last pump, the callback pumps messages and aborts if a different document
                // became active. Cancellation is polled through the separate delegate.
                var pump = System.Diagnostics.Stopwatch.StartNew();
                using (environment.BeginUndo("Word小黑盒：统一字体"))
                {
                    // The last delegate sets touched when the service changes something. That flag
                    // decides whether a failure is undone.
                    result = new DocumentFontUnificationService().Apply(
                        document, selectionRange, settings,
                        (completed, total, stage) =>
                        {
                            progress.SetStage(stage);
                            progress.Report(completed, Math.Max(total, 1));
                            if (pump.ElapsedMilliseconds >= 80L)
                            {
                                pump.Restart();
                                System.Windows.Forms.Application.DoEvents();
                                if (!IsActiveDocument(document))
                                {
                                    throw new InvalidOperationException(
                                        "处理期间活动文档发生变化，操作已停止。");
                                }
                            }
                        }, () => progress.CancellationRequested, () => touched = true);
                }
                progress.Dispose();
                progress = null;
                // Each optional clause appears only for a count above 0, so a plain run lists just
                // paragraphs and characters.
                string message = "字体统一完成：已处理 " + result.ProcessedParagraphs
                    + " 个段落，共 " + result.CoveredCharacters + " 个字符。"
                    + (result.ProcessedTextBoxes > 0
                        ? " 包含 " + result.ProcessedTextBoxes + " 个文本框。"
                        : string.Empty)
                    + (result.SkippedHeadings > 0
                        ? " 已保留 " + result.SkippedHeadings + " 个标题段落。"
                        : string.Empty)
                    + (result.SkippedTables > 0
                        ? " 已跳过 " + result.SkippedTables + " 个表格段落。" : string.Empty)
                    + (result.SkippedProtectedContent > 0
                        ? " 已跳过 " + result.SkippedProtectedContent
                          + " 个含域、公式或无法安全读取的段落。"
                        : string.Empty)
                    + " 可按一次 Ctrl+Z 撤销。";
                environment.SetStatus(message);
                WordUi.ShowToast(application, "全文字体统一完成", message);
            }
            catch (Exception exception)
            {
                HandlePictureFailure("全文字体统一", exception, document, touched);
            }
            finally
            {
                RestorePictureUi(previousScreenUpdating);
                if (progress != null) { progress.Dispose(); }
                ComRelease.Final(selectionRange);
                ComRelease.Final(selection);
                ComRelease.Final(document);
            }
        }

    }

}
