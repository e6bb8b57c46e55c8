/*
 * Builds and edits Word documents through COM interop and parents this add-in's WinForms windows
 * to Word. The generator creates a document with a title page, a table of contents and items
 * appended by a source session, then refreshes fields and saves it as .docx. The edit applier and
 * snapshot service work on character offsets: the snapshot records a scope's start, text and table
 * spans, and the applier replaces offset ranges from the end of the document backwards. Each Word
 * object fetched here is handed to ComRelease.Final in a finally block, except ranges and
 * documents returned to callers, which the callers then own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PrideDor.WordAddIn.Commands;
using PrideDor.WordAddIn.Core.Styles;
using Word = Microsoft.Office.Interop.Word;

namespace PrideDor.WordAddIn.Services
{
    /// <summary>
    /// Holds one Word application and builds each new framework document from scratch on it.
    /// </summary>
    internal sealed class TenderFrameworkGenerator
    {
        private readonly Word.Application application;

        internal TenderFrameworkGenerator(Word.Application application)
        {
            this.application = application ?? throw new ArgumentNullException(nameof(application));
        }

        /// <summary>
        /// Validates input, adds a visible blank document, optionally copies styles from the chosen
        /// source, builds the content and saves it as .docx at outputPath. On success the open
        /// document is returned and the caller owns it. On any exception the new document is closed
        /// without saving, so no half-built window is left. frameworkTitle, packageLabel and
        /// styleChoice may be null or blank; documentTitle is trimmed first.
        /// </summary>
        internal Word.Document Generate(
            string outputPath,
            string documentTitle,
            string frameworkTitle,
            IReadOnlyList<TenderFrameworkItem> items,
            TenderFrameworkStyleChoice styleChoice,
            Word.Document currentStyleDocument,
            TenderFrameworkSourceSession sourceSession,
            string packageLabel)
        {
            if (string.IsNullOrWhiteSpace(outputPath)) { throw new ArgumentException("输出路径不能为空。", nameof(outputPath)); }
            if (string.IsNullOrWhiteSpace(documentTitle)) { throw new ArgumentException("投标文件名称不能为空。", nameof(documentTitle)); }
            if (items == null || items.Count == 0) { throw new ArgumentException("至少需要一个响应文件格式模块。", nameof(items)); }
            if (sourceSession == null) { throw new ArgumentNullException(nameof(sourceSession)); }

            Word.Documents documents = null;
            Word.Document document = null;
            // Set only after every step succeeds, so the finally block can tell a returned
            // document from one that has to be thrown away.
            var completed = false;
            try
            {
                documents = application.Documents;
                document = documents.Add(Visible: true);
                // Styles are read after the document exists, so a missing reference file also ends
                // with the blank document being closed.
                var presetStyles = ReadStyleDefinitions(styleChoice, currentStyleDocument);
                if (presetStyles != null) { new WordStyleApplier().ApplyDefinitions(document, presetStyles); }
                BuildDocument(document, documentTitle.Trim(), frameworkTitle, items, sourceSession, packageLabel);
                document.SaveAs2(outputPath, Word.WdSaveFormat.wdFormatXMLDocument, AddToRecentFiles: true);
                document.Activate();
                application.ScreenRefresh();
                completed = true;
                return document;
            }
            finally
            {
                // The Documents collection is released on both paths. The document is released
                // only when it is discarded, because on success it is the return value.
                ComRelease.Final(documents);
                if (!completed && document != null)
                {
                    try { document.Close(Word.WdSaveOptions.wdDoNotSaveChanges); }
                    finally { ComRelease.Final(document); }
                }
            }
        }

        /// <summary>
        /// Returns null for a null choice or Default mode, meaning Word's default styles are kept.
        /// The CurrentDocument, Preset and reference-file modes throw when their source is missing.
        /// </summary>
        private IReadOnlyList<StyleDefinition> ReadStyleDefinitions(TenderFrameworkStyleChoice choice, Word.Document currentDocument)
        {
            if (choice == null || choice.Mode == TenderFrameworkStyleMode.Default)
            {
                return null;
            }

            if (choice.Mode == TenderFrameworkStyleMode.CurrentDocument)
            {
                if (currentDocument == null) { throw new InvalidOperationException("当前没有可读取样式的 Word 文档。 "); }
                return new WordStyleReader().Read(currentDocument);
            }

            // Preset mode takes the path from the preset, so a null preset gives a null path and
            // the throw below. Any other non-default mode uses the choice's own ReferencePath.
            var path = choice.Mode == TenderFrameworkStyleMode.Preset ? choice.Preset?.ReferencePath : choice.ReferencePath;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                throw new InvalidOperationException("所选参考格式文件不存在。 ");
            }

            Word.Documents documents = null;
            Word.Document referenceDocument = null;
            // Alerts are turned off so opening the reference file cannot raise prompts. The user's
            // previous setting is restored in the finally block even if the open fails.
            var previousAlerts = application.DisplayAlerts;
            try
            {
                application.DisplayAlerts = Word.WdAlertLevel.wdAlertsNone;
                documents = application.Documents;
                // Opened read-only, hidden and outside the recent-files list, with conversion and
                // encoding dialogs suppressed, so reading styles leaves no visible trace.
                referenceDocument = documents.Open(
                    path,
                    ConfirmConversions: false,
                    ReadOnly: true,
                    AddToRecentFiles: false,
                    Visible: false,
                    OpenAndRepair: false,
                    NoEncodingDialog: true);
                // The styles are read before the finally block closes the reference document, so
                // the returned list no longer needs that document.
                return new WordStyleReader().Read(referenceDocument);
            }
            finally
            {
                application.DisplayAlerts = previousAlerts;
                // Closed without saving and then released, so the hidden document does not stay
                // loaded in Word.
                if (referenceDocument != null)
                {
                    try { referenceDocument.Close(Word.WdSaveOptions.wdDoNotSaveChanges); }
                    finally { ComRelease.Final(referenceDocument); }
                }
                ComRelease.Final(documents);
            }
        }

        /// <summary>
        /// Writes, in order: title, optional package subtitle, page break, contents heading, table
        /// of contents, page break, optional Heading 1, then the session's items. Each appended
        /// paragraph range is released at once and the variable set to null, so the finally block
        /// does not release it a second time.
        /// </summary>
        private static void BuildDocument(
            Word.Document document,
            string title,
            string frameworkTitle,
            IReadOnlyList<TenderFrameworkItem> items,
            TenderFrameworkSourceSession sourceSession,
            string packageLabel)
        {
            Word.Range range = null;
            Word.Range tocRange = null;
            Word.TablesOfContents tablesOfContents = null;
            Word.TableOfContents toc = null;
            Word.Fields fields = null;
            try
            {
                range = AppendParagraph(document, title, Word.WdBuiltinStyle.wdStyleTitle);
                ComRelease.Final(range); range = null;
                if (!string.IsNullOrWhiteSpace(packageLabel))
                {
                    range = AppendParagraph(document, packageLabel, Word.WdBuiltinStyle.wdStyleSubtitle);
                    ComRelease.Final(range); range = null;
                }
                InsertPageBreak(document);

                range = AppendParagraph(document, "目录", Word.WdBuiltinStyle.wdStyleTitle);
                ComRelease.Final(range); range = null;

                // The table of contents goes at the current end, directly after the contents
                // heading.
                var tocPosition = GetAppendPosition(document);
                tocRange = document.Range(tocPosition, tocPosition);
                tablesOfContents = document.TablesOfContents;
                // Built from heading styles at levels 1 to 9 and from outline levels. The items do
                // not exist yet, so it starts nearly empty and is filled by the update below.
                toc = tablesOfContents.Add(Range: tocRange, UseHeadingStyles: true, UpperHeadingLevel: 1, LowerHeadingLevel: 9,
                    UseFields: false, TableID: "", RightAlignPageNumbers: true, IncludePageNumbers: true, UseOutlineLevels: true);

                InsertPageBreak(document);

                if (!string.IsNullOrWhiteSpace(frameworkTitle))
                {
                    range = AppendParagraph(document, frameworkTitle, Word.WdBuiltinStyle.wdStyleHeading1);
                    ComRelease.Final(range); range = null;
                }

                // The items must be appended before the updates that follow, otherwise their
                // headings would be missing from the table of contents.
                sourceSession.AppendFormattedItems(document, items);

                // The table of contents is refreshed first, then every field in the document,
                // including any fields the items brought in.
                toc.Update();
                fields = document.Fields;
                fields.Update();
            }
            finally
            {
                // Releases whatever the try block still holds if it stopped partway, in reverse
                // order of acquisition.
                ComRelease.Final(range);
                ComRelease.Final(fields);
                ComRelease.Final(toc);
                ComRelease.Final(tablesOfContents);
                ComRelease.Final(tocRange);
            }
        }

        /// <summary>
        /// Inserts text plus a paragraph mark just before the document's final paragraph mark,
        /// applies the built-in style to exactly that span, and returns a duplicate range that the
        /// caller must release. Example: in an empty document (content 0..1) with text "目录", the
        /// position is 0 and the styled range is 0..3, covering two characters and the new mark.
        /// Null text gives an empty styled paragraph.
        /// </summary>
        private static Word.Range AppendParagraph(Word.Document document, string text, Word.WdBuiltinStyle builtInStyle)
        {
            var position = GetAppendPosition(document);
            Word.Range insertionRange = null;
            Word.Range paragraphRange = null;
            try
            {
                insertionRange = document.Range(position, position);
                insertionRange.InsertBefore((text ?? string.Empty) + "\r");
                paragraphRange = document.Range(position, position + (text ?? string.Empty).Length + 1);
                object style = builtInStyle;
                paragraphRange.set_Style(ref style);
                // A duplicate is returned so the caller gets its own range object while both local
                // ranges are released in the finally block.
                return paragraphRange.Duplicate;
            }
            finally
            {
                ComRelease.Final(paragraphRange);
                ComRelease.Final(insertionRange);
            }
        }

        /// <summary>
        /// Adds a page break at the same append point that paragraphs use, so breaks and paragraphs
        /// stay in call order.
        /// </summary>
        private static void InsertPageBreak(Word.Document document)
        {
            Word.Range range = null;
            try
            {
                var position = GetAppendPosition(document);
                range = document.Range(position, position);
                object pageBreak = Word.WdBreakType.wdPageBreak;
                range.InsertBreak(ref pageBreak);
            }
            finally
            {
                ComRelease.Final(range);
            }
        }

        /// <summary>
        /// Returns the offset just before the final paragraph mark, which every Word document
        /// keeps, so appended content stays ahead of it. Example: content 0..15 gives 14. Math.Max
        /// keeps the result at or after Start if End is ever no greater than Start.
        /// </summary>
        private static int GetAppendPosition(Word.Document document)
        {
            Word.Range content = null;
            try
            {
                content = document.Content;
                return Math.Max(content.Start, content.End - 1);
            }
            finally
            {
                ComRelease.Final(content);
            }
        }
    }

    /// <summary>
    /// Replaces text ranges given as document offsets and returns how many replacements were made.
    /// </summary>
    internal sealed class WordEditApplier : IWordEditApplier
    {
        /// <summary>
        /// Works on a sorted copy so the caller's list is left unchanged. Applying the latest
        /// offsets first means a replacement never moves the offsets of edits still waiting.
        /// Example: with edits at 5..8 and 20..22, 20..22 is replaced first, so lengthening 5..8
        /// afterwards cannot shift it. An empty list returns 0 and reports no progress. If a
        /// replacement throws, the edits already made stay in the document.
        /// </summary>
        public int Apply(Word.Document document, IReadOnlyList<Core.Documents.TextEdit> edits, Action<int, int> reportProgress)
        {
            if (document == null) { throw new ArgumentNullException(nameof(document)); }
            if (edits == null) { throw new ArgumentNullException(nameof(edits)); }

            var ordered = new List<Core.Documents.TextEdit>(edits);
            ordered.Sort(CompareDescending);

            var applied = 0;
            for (var index = 0; index < ordered.Count; index++)
            {
                var edit = ordered[index];
                Word.Range range = null;
                try
                {
                    range = document.Range(edit.Start, edit.End);
                    range.Text = edit.Replacement;
                    applied++;
                }
                finally
                {
                    ComRelease.Final(range);
                }

                // Progress is reported every 50 edits and once at the last one. Example: 120 edits
                // report at 50, 100 and 120.
                if (applied % 50 == 0 || applied == ordered.Count)
                {
                    reportProgress?.Invoke(applied, ordered.Count);
                }
            }

            return applied;
        }

        /// <summary>
        /// Comparing right against left reverses the order: a higher Start comes first, and for
        /// equal Starts the higher End comes first.
        /// </summary>
        private static int CompareDescending(Core.Documents.TextEdit left, Core.Documents.TextEdit right)
        {
            var byStart = right.Start.CompareTo(left.Start);
            return byStart != 0 ? byStart : right.End.CompareTo(left.End);
        }
    }

    /// <summary>
    /// Captures the text and table layout of the part of a document that a format fix should scan.
    /// </summary>
    internal sealed class WordSnapshotService : IWordSnapshotService
    {
        private readonly Word.Application application;

        internal WordSnapshotService(Word.Application application)
        {
            this.application = application ?? throw new ArgumentNullException(nameof(application));
        }

        /// <summary>
        /// The scope is the application's current selection when it holds any visible character,
        /// otherwise the passed document's whole content. The selection is read from the
        /// application, not from the document argument. The snapshot stores the scope's start
        /// offset, its text, the table spans clipped to the scope, and whether the scope reaches
        /// the document end.
        /// </summary>
        public Core.Documents.DocumentSnapshot Capture(Word.Document document)
        {
            if (document == null) { throw new ArgumentNullException(nameof(document)); }
            Word.Selection selection = null;
            Word.Range selectionRange = null;
            Word.Range content = null;
            Word.Range workingRange = null;
            Word.Tables tables = null;
            Word.Table table = null;
            Word.Range tableRange = null;
            try
            {
                selection = application.Selection;
                selectionRange = selection.Range;
                content = document.Content;
                var selectionText = selectionRange.Text ?? string.Empty;
                var hasVisibleSelection = HasVisibleSelection(selectionText);
                // A duplicate gives the scope its own range object, released separately from the
                // selection and content ranges.
                workingRange = hasVisibleSelection ? selectionRange.Duplicate : content.Duplicate;
                var scopeStart = workingRange.Start;
                var scopeEnd = workingRange.End;
                var documentEnd = content.End;
                // The scope counts as ending at the document end when it reaches the content end,
                // even if it starts partway through.
                var endsAtDocumentEnd = scopeEnd == documentEnd;
                // When the selection is used, the text already read from it is reused instead of
                // being read a second time.
                var text = hasVisibleSelection ? selectionText : (workingRange.Text ?? string.Empty);
                var spans = new List<Core.Documents.TextSpan>();

                // Tables come from the working range. Their COM collection is indexed from 1,
                // hence the loop bounds.
                tables = workingRange.Tables;
                var tableCount = tables.Count;
                for (var index = 1; index <= tableCount; index++)
                {
                    table = null;
                    tableRange = null;
                    try
                    {
                        table = tables[index];
                        tableRange = table.Range;
                        var tableStart = tableRange.Start;
                        var tableEnd = tableRange.End;
                        // Each table is clipped to the scope. Example: scope 100..300 and table
                        // 250..400 give the span 250..300. An empty or negative overlap adds no
                        // span.
                        var overlapStart = Math.Max(scopeStart, tableStart);
                        var overlapEnd = Math.Min(scopeEnd, tableEnd);
                        if (overlapEnd > overlapStart)
                        {
                            spans.Add(new Core.Documents.TextSpan(overlapStart, overlapEnd));
                        }
                    }
                    finally
                    {
                        // 每次迭代都单独释放只在单次迭代内创建的 COM 对象，避免大文档下句柄堆积耗尽内存
                        ComRelease.Final(tableRange);
                        tableRange = null;
                        ComRelease.Final(table);
                        table = null;
                    }
                }

                return new Core.Documents.DocumentSnapshot(scopeStart, text, spans, endsAtDocumentEnd);
            }
            finally
            {
                // Releases every object held across the method in reverse order of acquisition.
                // The per-table objects were already released and set to null inside the loop.
                ComRelease.Final(tableRange);
                tableRange = null;
                ComRelease.Final(table);
                table = null;
                ComRelease.Final(tables);
                tables = null;
                ComRelease.Final(workingRange);
                workingRange = null;
                ComRelease.Final(content);
                content = null;
                ComRelease.Final(selectionRange);
                selectionRange = null;
                ComRelease.Final(selection);
                selection = null;
            }
        }

        // Word 当前选区常含段落符或单元格标记；这些符号不构成格式修复范围，
        // 否则选中空白段落后会误判为“当前选区”并跳过整篇扫描。
        private static bool HasVisibleSelection(string text)
        {
            for (var index = 0; index < text.Length; index++)
            {
                var ch = text[index];
                // Carriage return, line feed, tab, space and BEL (the character Word uses in
                // end-of-cell markers) count as blank. Any other character, including a
                // non-breaking or full-width space, makes the selection visible. Empty text
                // returns false, which leads to a whole-document scan.
                if (ch != '\r' && ch != '\n' && ch != '\t' && ch != ' ' && ch != '\a') { return true; }
            }
            return false;
        }
    }

    /// <summary>
    /// Shows dialogs, message boxes and toasts owned by Word's window, so they stay above Word.
    /// </summary>
    internal static class WordUi
    {
        /// <summary>
        /// How long a toast stays on screen before its timer closes it.
        /// </summary>
        private const int ToastDurationMilliseconds = 3200;

        /// <summary>
        /// Used only as the last fallback when Word's own window handle cannot be read.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Tries the active window's handle first. If that throws or gives zero, it reads a
        /// late-bound Hwnd property on the application object. If that throws too, it uses the
        /// foreground window. Returns null when the chosen handle is zero, and the Show helpers
        /// then open the window without an owner.
        /// </summary>
        internal static System.Windows.Forms.IWin32Window GetOwner(Word.Application application)
        {
            if (application == null) { return null; }
            Word.Window activeWindow = null;
            try
            {
                activeWindow = application.ActiveWindow;
                var handlePointer = new IntPtr(activeWindow.Hwnd);
                if (handlePointer != IntPtr.Zero)
                {
                    return new WindowOwner(handlePointer);
                }
            }
            catch { }
            finally
            {
                ComRelease.Final(activeWindow);
            }

            try
            {
                var value = application.GetType().InvokeMember("Hwnd",
                    System.Reflection.BindingFlags.GetProperty, null, application, null);
                // A null property value converts to 0 and so gives a null owner, without falling
                // back to the foreground window.
                var handlePointer = new IntPtr(Convert.ToInt64(value));
                return handlePointer == IntPtr.Zero ? null : new WindowOwner(handlePointer);
            }
            catch
            {
                var handlePointer = GetForegroundWindow();
                return handlePointer == IntPtr.Zero ? null : new WindowOwner(handlePointer);
            }
        }

        /// <summary>
        /// This overload and the ones below share one pattern: use Word's window as owner when one
        /// is found, otherwise show without an owner.
        /// </summary>
        internal static System.Windows.Forms.DialogResult ShowDialog(System.Windows.Forms.CommonDialog dialog, Word.Application application)
        {
            var owner = GetOwner(application);
            return owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
        }

        internal static System.Windows.Forms.DialogResult ShowDialog(System.Windows.Forms.Form form, Word.Application application)
        {
            var owner = GetOwner(application);
            return owner != null ? form.ShowDialog(owner) : form.ShowDialog();
        }

        internal static void Show(System.Windows.Forms.Form form, Word.Application application)
        {
            var owner = GetOwner(application);
            if (owner == null) { form.Show(); }
            else { form.Show(owner); }
        }

        internal static System.Windows.Forms.DialogResult ShowMessage(
            Word.Application application,
            string message,
            string title,
            System.Windows.Forms.MessageBoxButtons buttons,
            System.Windows.Forms.MessageBoxIcon icon)
        {
            var owner = GetOwner(application);
            return owner != null
                ? System.Windows.Forms.MessageBox.Show(owner, message, title, buttons, icon)
                : System.Windows.Forms.MessageBox.Show(message, title, buttons, icon);
        }

        /// <summary>
        /// The toast is modeless and closes itself, so this returns as soon as it is shown.
        /// </summary>
        internal static void ShowToast(Word.Application application, string title, string message)
        {
            var owner = GetOwner(application);
            var toast = new ToastForm(title, message, ToastDurationMilliseconds);
            if (owner == null) { toast.Show(); }
            else { toast.Show(owner); }
        }

        /// <summary>
        /// Wraps a raw window handle so WinForms can use it as an owner. It does not create or
        /// destroy the window.
        /// </summary>
        private sealed class WindowOwner : System.Windows.Forms.IWin32Window
        {
            internal WindowOwner(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }

        /// <summary>
        /// A small bordered notice that never takes focus and closes itself after the given time.
        /// </summary>
        private sealed class ToastForm : System.Windows.Forms.Form
        {
            private readonly System.Windows.Forms.Timer closeTimer;

            internal ToastForm(string title, string message, int durationMilliseconds)
            {
                AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
                BackColor = System.Drawing.Color.White;
                ClientSize = new System.Drawing.Size(420, 104);
                ControlBox = false;
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
                MaximizeBox = false;
                MinimizeBox = false;
                ShowInTaskbar = false;
                StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
                Text = "Word小黑盒";

                var titleLabel = new System.Windows.Forms.Label
                {
                    AutoSize = false,
                    Font = new System.Drawing.Font(System.Drawing.SystemFonts.MessageBoxFont, System.Drawing.FontStyle.Bold),
                    ForeColor = System.Drawing.Color.FromArgb(30, 89, 43),
                    Location = new System.Drawing.Point(18, 14),
                    Size = new System.Drawing.Size(384, 24),
                    Text = title
                };
                var messageLabel = new System.Windows.Forms.Label
                {
                    AutoEllipsis = true,
                    AutoSize = false,
                    Font = System.Drawing.SystemFonts.MessageBoxFont,
                    ForeColor = System.Drawing.SystemColors.ControlText,
                    Location = new System.Drawing.Point(18, 43),
                    Size = new System.Drawing.Size(384, 48),
                    Text = message
                };
                Controls.Add(titleLabel);
                Controls.Add(messageLabel);

                // The timer starts on Shown, so the duration counts from when the toast appears.
                // The Tick handler stops it before closing so it fires only once, and the timer is
                // disposed once the form has closed.
                closeTimer = new System.Windows.Forms.Timer { Interval = durationMilliseconds };
                closeTimer.Tick += (sender, args) =>
                {
                    closeTimer.Stop();
                    Close();
                };
                Shown += (sender, args) => closeTimer.Start();
                FormClosed += (sender, args) => closeTimer.Dispose();
            }

            /// <summary>
            /// Together with the extended style below, this keeps Word active while the toast is on
            /// screen.
            /// </summary>
            protected override bool ShowWithoutActivation
            {
                get { return true; }
            }

            protected override System.Windows.Forms.CreateParams CreateParams
            {
                get
                {
                    var parameters = base.CreateParams;
                    parameters.ExStyle |= 0x08000000; // WS_EX_NOACTIVATE：提示不会夺走 Word 键盘焦点。
                    return parameters;
                }
            }
        }
    }
}
