/*
 * Builds response-document frameworks from a tender file. The user picks a Word or PDF source, and
 * a TenderFrameworkSourceSession opens it and detects lot packages and framework candidates. The
 * user then narrows the packages, reviews a candidate (or gives a page range when none is found),
 * and picks a title and style. After choosing output paths, TenderFrameworkGenerator writes one
 * document per plan. Every user cancel returns quietly; an exception is logged and shown as a
 * warning. The active document is fetched once and released in the outer finally, and the progress
 * form is closed before the modal dialogs and reopened for generation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PrideDor.WordAddIn.Dialogs;
using PrideDor.WordAddIn.Services;
using Word = Microsoft.Office.Interop.Word;

namespace PrideDor.WordAddIn.Commands
{
    /// <summary>
    /// Keeps only the Word application, so each Execute call starts from nothing and sets up its
    /// own session, dialogs and progress form.
    /// </summary>
    internal sealed class TenderFrameworkCommand
    {
        private readonly Word.Application application;

        internal TenderFrameworkCommand(Word.Application application)
        {
            this.application = application ?? throw new ArgumentNullException(nameof(application));
        }

        internal void Execute()
        {
            // A null path means the open dialog was cancelled; nothing has been opened yet, so
            // there is nothing to clean up.
            string sourcePath = SelectSourceFile();
            if (sourcePath == null) return;

            // May be null; it decides whether the options form offers the current document, is
            // passed to every generator call, and is released in the finally block.
            Word.Document currentDocument = GetCurrentDocument();
            ProgressForm progress = null;
            try
            {
                progress = new ProgressForm("响应框架", 100);
                WordUi.Show(progress, application);
                progress.SetStage("正在只读打开采购文件");
                progress.Report(0, 100);
                application.StatusBar = "Word小黑盒：正在读取采购文件…";
                using (TenderFrameworkSourceSession session = new TenderFrameworkSourceSession(
                    application,
                    sourcePath,
                    (done, total) =>
                    {
                        // Maps analysis progress into the 10–65 band; for example done 5 of 10
                        // gives 10 + Math.Round(27.5) = 38, and a total of zero or less stays at
                        // 10.
                        int percentage = total <= 0
                            ? 10
                            : 10 + (int)Math.Round(done * 55.0 / total);
                        // The lambda captures the variable itself, so the null checks make any
                        // call after the form is nulled below do nothing.
                        progress?.Report(percentage, 100);
                        progress?.SetStage("正在分析文件结构 " + percentage + "%");
                    }))
                {
                    progress.SetStage("正在识别框架清单并匹配正式格式");
                    progress.Report(70, 100);
                    IReadOnlyList<TenderPackageOption> detectedPackages = session.FindPackages();
                    IReadOnlyList<TenderFrameworkCandidate> candidates = session.FindCandidates();
                    // The form is disposed before the package, review and options dialogs; nulling
                    // it keeps the finally block and the callback away from the disposed form.
                    progress.Dispose();
                    progress = null;
                    // Null means the user cancelled; an empty list means no packages were
                    // detected, and filtering then runs against that empty list.
                    IReadOnlyList<TenderPackageOption> selectedPackages = SelectPackages(detectedPackages);
                    if (selectedPackages == null) return;
                    candidates = session.FilterCandidates(candidates, selectedPackages);

                    // When filtering leaves nothing, the user may enter pages by hand; the dialog
                    // starts at 1 to min(PageCount, 10), so a 35-page file proposes 1–10 and a
                    // 4-page file 1–4.
                    if (candidates.Count == 0)
                    {
                        bool reviewPages = WordUi.ShowMessage(application,
                            "没有自动找到投标、响应、应答、报价或参选文件的组成/格式章节。\r\n\r\n" +
                            "是否手动指定该章节所在的页码范围？",
                            "响应框架", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes;
                        if (!reviewPages) return;
                        using (TenderPageRangeForm pageDialog = new TenderPageRangeForm(
                            session.PageCount, 1, Math.Min(session.PageCount, 10)))
                        {
                            if (WordUi.ShowDialog(pageDialog, application) != DialogResult.OK) return;
                            candidates = new[] { session.CreatePageRangeCandidate(pageDialog.StartPage, pageDialog.EndPage) };
                        }
                    }

                    TenderFrameworkCandidate selectedCandidate;
                    IReadOnlyList<TenderFrameworkItem> selectedItems;
                    // The review form gets session methods as delegates for rendering, locating
                    // and building range candidates, so the session must stay open until this form
                    // closes.
                    using (TenderFrameworkReviewForm review = new TenderFrameworkReviewForm(
                        candidates, session.PageCount, session.RenderPage, session.Locate,
                        session.CreatePageRangeCandidate))
                    {
                        if (WordUi.ShowDialog(review, application) != DialogResult.OK) return;
                        selectedCandidate = review.SelectedCandidate;
                        selectedItems = review.SelectedItems;
                    }

                    string defaultTitle = SuggestDocumentTitle(sourcePath);
                    IReadOnlyList<StylePreset> presets = new StylePresetStore().LoadAll();
                    string documentTitle;
                    TenderFrameworkStyleChoice styleChoice;
                    using (TenderFrameworkOptionsForm options = new TenderFrameworkOptionsForm(
                        defaultTitle, currentDocument != null, presets))
                    {
                        if (WordUi.ShowDialog(options, application) != DialogResult.OK) return;
                        documentTitle = options.DocumentTitle;
                        styleChoice = options.StyleChoice;
                    }

                    // The source file's folder is the starting directory for the save or folder
                    // dialog.
                    IReadOnlyList<OutputPlan> outputPlans = SelectOutputPlans(
                        documentTitle, Path.GetDirectoryName(sourcePath), sourcePath, selectedPackages);
                    // Null or empty plans mean the user cancelled the save or folder dialog.
                    if (outputPlans == null || outputPlans.Count == 0) return;

                    progress = new ProgressForm("响应框架", 100);
                    WordUi.Show(progress, application);
                    progress.SetStage("正在复制完整格式并生成新文档");
                    progress.Report(82, 100);
                    application.StatusBar = "Word小黑盒：正在生成响应文件框架…";
                    List<string> createdDocuments = new List<string>();
                    // Each plan is generated with only its package's items; an exception in any
                    // plan skips the remaining plans and goes to the outer catch.
                    for (int index = 0; index < outputPlans.Count; index++)
                    {
                        OutputPlan plan = outputPlans[index];
                        IReadOnlyList<TenderFrameworkItem> packageItems = FilterItemsForPackage(selectedItems, plan.Package);
                        Word.Document generated = null;
                        try
                        {
                            TenderFrameworkGenerator generator = new TenderFrameworkGenerator(application);
                            generated = generator.Generate(plan.Path, plan.DocumentTitle,
                                selectedCandidate?.Title, packageItems, styleChoice,
                                currentDocument, session, plan.Package?.DisplayName);
                            createdDocuments.Add(plan.Path);
                        }
                        finally
                        {
                            // Runs even when Generate throws, so a document created for one plan
                            // is not left holding a COM reference.
                            ComRelease.Final(generated);
                        }
                        // Spreads the last 18 points over the plans; with 3 plans the first
                        // finished one reports 82 + 6 = 88 and the last reaches 100.
                        progress.Report(82 + (int)Math.Round((index + 1) * 18.0 / outputPlans.Count), 100);
                    }
                    progress.SetStage("响应文件框架已生成");
                    application.StatusBar = "响应文件框架已生成，共 " + createdDocuments.Count + " 份。";
                    // The matched-format count uses HasMatchedFormat on the selected items, while
                    // the same items are also counted for every generated document.
                    DiagnosticLog.Write("ResponseFramework: generated " + createdDocuments.Count +
                        " document(s), " + selectedItems.Count + " framework item(s), " +
                        selectedItems.Count(item => item.HasMatchedFormat) + " matched format(s) from " +
                        selectedCandidate?.Title);
                    WordUi.ShowMessage(application,
                        "响应文件框架已生成。\r\n\r\n" +
                        "文档数量：" + createdDocuments.Count + "\r\n" +
                        "框架条目：" + selectedItems.Count + "\r\n" +
                        "已匹配正式格式：" + selectedItems.Count(item => item.HasMatchedFormat) + "\r\n" +
                        "仅生成标题：" + selectedItems.Count(item => !item.HasMatchedFormat) + "\r\n" +
                        "保存位置：\r\n" + string.Join("\r\n", createdDocuments),
                        "响应框架", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // When the exception message is blank, a generic text about reading the source or
                // creating the document is shown instead.
                DiagnosticLog.Write("ResponseFramework failed\r\n" + ex);
                application.StatusBar = "响应文件框架生成失败。";
                WordUi.ShowMessage(application,
                    "生成响应文件框架失败：" + (string.IsNullOrWhiteSpace(ex.Message)
                        ? "无法读取来源文件或生成新文档。" : ex.Message),
                    "Word小黑盒", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Null when the first form was already disposed and generation never began.
                progress?.Dispose();
                ComRelease.Final(currentDocument);
            }
        }

        /// <summary>
        /// Returns an empty array rather than null when no packages exist, so that case is not read
        /// as a cancel; a single package is returned without a dialog; otherwise a null result from
        /// the dialog signals cancel.
        /// </summary>
        private IReadOnlyList<TenderPackageOption> SelectPackages(
            IReadOnlyList<TenderPackageOption> packages)
        {
            if (packages == null || packages.Count == 0)
                return Array.Empty<TenderPackageOption>();
            if (packages.Count == 1)
                return packages;
            using (TenderPackageSelectionForm dialog = new TenderPackageSelectionForm(packages))
            {
                return WordUi.ShowDialog(dialog, application) == DialogResult.OK
                    ? dialog.SelectedPackages
                    : null;
            }
        }

        /// <summary>
        /// The first filter accepts .docx, .docm, .doc and .pdf together; null is returned when the
        /// dialog is cancelled.
        /// </summary>
        private string SelectSourceFile()
        {
            using (OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "选择招标、采购或比选文件",
                Filter = "采购文件 (*.docx;*.docm;*.doc;*.pdf)|*.docx;*.docm;*.doc;*.pdf|Word 文件 (*.docx;*.docm;*.doc)|*.docx;*.docm;*.doc|PDF 文件 (*.pdf)|*.pdf",
                CheckFileExists = true,
                Multiselect = false
            })
            {
                return WordUi.ShowDialog(dialog, application) == DialogResult.OK
                    ? dialog.FileName
                    : null;
            }
        }

        /// <summary>
        /// Any COM failure while reading the document list is treated as having no current
        /// document.
        /// </summary>
        private Word.Document GetCurrentDocument()
        {
            try
            {
                return application.Documents.Count > 0 ? application.ActiveDocument : null;
            }
            catch
            {
                return null;
            }
        }

        private IReadOnlyList<OutputPlan> SelectOutputPlans(string baseTitle, string initialDirectory,
            string sourcePath, IReadOnlyList<TenderPackageOption> packages)
        {
            // With no package or one package, a save dialog names a single output; package is null
            // when the list is null or empty.
            if (packages == null || packages.Count <= 1)
            {
                TenderPackageOption package = packages?.FirstOrDefault();
                string title = BuildPackageTitle(baseTitle, package);
                string outputPath = SelectOutputPath(title, initialDirectory, sourcePath);
                return outputPath == null
                    ? null
                    : new[] { new OutputPlan(outputPath, title, package) };
            }

            // With several packages, only a folder is chosen, and file names are derived from each
            // package title.
            using (FolderBrowserDialog folderDialog = new FolderBrowserDialog
            {
                Description = "选择多个标包响应文件的保存文件夹",
                ShowNewFolderButton = true,
                SelectedPath = Directory.Exists(initialDirectory) ? initialDirectory : string.Empty
            })
            {
                if (WordUi.ShowDialog(folderDialog, application) != DialogResult.OK)
                    return null;
                List<OutputPlan> plans = new List<OutputPlan>();
                foreach (TenderPackageOption package in packages)
                {
                    string title = BuildPackageTitle(baseTitle, package);
                    string desired = Path.Combine(
                        folderDialog.SelectedPath,
                        SanitizeFileName(title) + ".docx");
                    // Earlier plans are passed in so two lots whose sanitized titles collide still
                    // get distinct files.
                    desired = MakeUniquePath(desired, sourcePath, plans.Select(plan => plan.Path));
                    plans.Add(new OutputPlan(desired, title, package));
                }
                return plans.AsReadOnly();
            }
        }

        /// <summary>
        /// Loops until the chosen path differs from the source file (full paths compared
        /// case-insensitively) or the user cancels, which returns null.
        /// </summary>
        private string SelectOutputPath(string title, string initialDirectory, string sourcePath)
        {
            while (true)
            {
                using (SaveFileDialog dialog = new SaveFileDialog
                {
                    Title = "保存生成的响应文件框架",
                    Filter = "Word 文档 (*.docx)|*.docx",
                    DefaultExt = "docx",
                    AddExtension = true,
                    OverwritePrompt = true,
                    FileName = SanitizeFileName(title) + ".docx",
                    InitialDirectory = Directory.Exists(initialDirectory) ? initialDirectory : string.Empty
                })
                {
                    if (WordUi.ShowDialog(dialog, application) != DialogResult.OK) return null;
                    if (!string.Equals(Path.GetFullPath(dialog.FileName), Path.GetFullPath(sourcePath),
                        StringComparison.OrdinalIgnoreCase))
                        return dialog.FileName;
                    WordUi.ShowMessage(application, "生成文件不能覆盖原始采购文件，请选择其他名称。",
                        "响应框架", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// Items with a blank PackageKey belong to every lot; if no item matches a lot, the full
        /// list is returned rather than an empty one.
        /// </summary>
        private static IReadOnlyList<TenderFrameworkItem> FilterItemsForPackage(
            IReadOnlyList<TenderFrameworkItem> items, TenderPackageOption package)
        {
            if (package == null) return items;
            TenderFrameworkItem[] matches = items
                .Where(item => string.IsNullOrWhiteSpace(item.PackageKey) ||
                               string.Equals(item.PackageKey, package.Key, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            return matches.Length == 0 ? items : matches;
        }

        private static string BuildPackageTitle(string baseTitle, TenderPackageOption package)
        {
            // A null package leaves the title as it is; otherwise the code is added in full-width
            // parentheses unless the title already contains it case-insensitively, so a code of 2
            // turns "X" into "X（2）".
            if (package == null) return baseTitle;
            return baseTitle.IndexOf(package.Code, StringComparison.CurrentCultureIgnoreCase) < 0
                ? baseTitle + "（" + package.Code + "）"
                : baseTitle;
        }

        /// <summary>
        /// An immutable target for one generated document: the save path, the title written into
        /// it, and its package, which is null when no lots apply.
        /// </summary>
        private sealed class OutputPlan
        {
            internal OutputPlan(string path, string documentTitle, TenderPackageOption package)
            {
                Path = path;
                DocumentTitle = documentTitle;
                Package = package;
            }
            internal string Path { get; }
            internal string DocumentTitle { get; }
            internal TenderPackageOption Package { get; }
        }

        /// <summary>
        /// Appends _2, _3 and so on until the name is free, differs from the source and is not
        /// planned for an earlier lot; for example a.docx becomes a_2.docx when it exists.
        /// </summary>
        private static string MakeUniquePath(string desiredPath, string sourcePath, IEnumerable<string> plannedPaths)
        {
            // The number starts at 2 and grows on each collision while the base name stays fixed,
            // so a_2 is followed by a_3 and never by a_2_2.
            string directory = Path.GetDirectoryName(desiredPath);
            string name = Path.GetFileNameWithoutExtension(desiredPath);
            string extension = Path.GetExtension(desiredPath);
            string result = desiredPath;
            int number = 2;
            while (File.Exists(result) ||
                   string.Equals(Path.GetFullPath(result), Path.GetFullPath(sourcePath),
                       StringComparison.OrdinalIgnoreCase) ||
                   plannedPaths.Contains(result, StringComparer.OrdinalIgnoreCase))
            {
                result = Path.Combine(directory, name + "_" + number + extension);
                number++;
            }
            return result;
        }

        /// <summary>
        /// Removes only the first matching suffix and the spaces, dashes and underscores around the
        /// cut, then appends 响应文件; "项目 招标文件" becomes "项目响应文件", and a name that is only the suffix
        /// gives just "响应文件".
        /// </summary>
        private static string SuggestDocumentTitle(string sourcePath)
        {
            string fileName = Path.GetFileNameWithoutExtension(sourcePath).Trim();
            string[] suffixes =
            {
                "招标文件", "采购文件", "磋商文件", "询价文件", "比选文件", "谈判文件"
            };
            foreach (string suffix in suffixes)
            {
                if (fileName.EndsWith(suffix, StringComparison.CurrentCultureIgnoreCase))
                {
                    fileName = fileName.Substring(0, fileName.Length - suffix.Length)
                        .Trim(new[] { ' ', '-', '_', '—' });
                    break;
                }
            }
            return string.IsNullOrWhiteSpace(fileName) ? "响应文件" : fileName + "响应文件";
        }

        /// <summary>
        /// Replaces each invalid file-name character with an underscore, trims the result, and cuts
        /// it to 100 characters; a null or empty result falls back to 响应文件, and "a/b" becomes
        /// "a_b".
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            string result = value ?? "响应文件";
            foreach (char invalid in Path.GetInvalidFileNameChars())
                result = result.Replace(invalid, '_');
            result = result.Trim();
            if (result.Length > 100) result = result.Substring(0, 100).Trim();
            return result.Length == 0 ? "响应文件" : result;
        }
    }
}
