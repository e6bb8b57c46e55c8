/*
 * Acts as Word's ribbon entry point: it supplies the ribbon XML from an embedded resource, loads
 * the icons, and sends each button callback to a command. Most handlers pass through
 * ExecuteSafely. It claims the shared gate in AddInContext.Operations, runs the command on one
 * lazily built CommandCoordinator, logs the start, duration or failure, and turns exceptions into
 * a warning box. Task-pane handlers call Globals.ThisAddIn directly inside a lighter try/catch
 * that logs and warns but takes no gate. Table tools are expressed as TableToolOptions, so one
 * coordinator method serves many actions.
 */
namespace PrideDor.WordAddIn.Ribbon
{
    using System;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using PrideDor.WordAddIn.Commands;
    using PrideDor.WordAddIn.Core.Tables;
    using PrideDor.WordAddIn.Core.Text;
    using PrideDor.WordAddIn.Services;
    using Microsoft.Office.Core;

    /// <summary>
    /// Word reaches these callbacks by name through COM, which is why the class stays COM visible.
    /// Each handler is public and takes an IRibbonControl.
    /// </summary>
    [ComVisible(true)]
    [SuppressMessage("Microsoft.Interoperability", "CA1405:ComVisibleTypeBaseTypesShouldBeComVisible", Justification = "Word Ribbon callbacks require this VSTO entry point to remain COM visible.")]
    public sealed class PrideDorRibbon : IRibbonExtensibility
    {
        /// <summary>
        /// Resource name looked up first, in this add-in's own assembly.
        /// </summary>
        private const string RibbonResource = "PrideDor.WordAddIn.Ribbon.PrideDorRibbon.xml";
        /// <summary>
        /// Fallback resource name, looked up in the assembly that defines PunctuationDirection when
        /// the add-in assembly has no ribbon XML.
        /// </summary>
        private const string CoreRibbonResource = "PrideDor.WordAddIn.Core.Ribbon.PrideDorRibbon.xml";
        private IRibbonUI ribbon;
        /// <summary>
        /// Backing field for Coordinator; once built, the same instance serves every command for
        /// the life of this ribbon object.
        /// </summary>
        private CommandCoordinator coordinator;

        private CommandCoordinator Coordinator
        {
            get
            {
                // The coordinator is built on first use rather than in a constructor, so the
                // ribbon can be created before AddInContext.Application exists. If the application
                // is still null, the throw happens inside ExecuteSafely's try. The user then sees
                // a warning, and the next click tries again.
                if (coordinator == null)
                {
                    var application = AddInContext.Application
                        ?? throw new InvalidOperationException("Word 加载项尚未完成初始化。");
                    coordinator = new CommandCoordinator(application);
                }

                return coordinator;
            }
        }

        public string GetCustomUI(string ribbonId)
        {
            // The ribbonId argument is not consulted, so every ribbon ID Word asks about gets the
            // same XML.
            var text = ReadEmbeddedText(typeof(PrideDorRibbon).Assembly, RibbonResource);
            if (text == null)
            {
                text = ReadEmbeddedText(typeof(PunctuationDirection).Assembly, CoreRibbonResource);
            }

            // Reached only when neither assembly carries its resource; Word then receives an
            // exception instead of an empty ribbon.
            return text ?? throw new InvalidOperationException("找不到 Word小黑盒 Ribbon 定义。 ");
        }

        /// <summary>
        /// Returns the resource text, or null when the assembly has no resource by that name;
        /// GetCustomUI relies on that null to fall through to the second assembly.
        /// </summary>
        private static string ReadEmbeddedText(Assembly assembly, string resourceName)
        {
            // GetManifestResourceStream gives null for an unknown name rather than throwing, which
            // is what makes the null return possible.
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    return null;
                }

                // StreamReader's default decoding is UTF-8 with byte-order-mark detection, so the
                // XML resource is read as UTF-8 unless a BOM says otherwise.
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public void OnLoad(IRibbonUI ribbonUi)
        {
            // Keeps the IRibbonUI handle that Word passes in once the ribbon has loaded.
            ribbon = ribbonUi;
            DiagnosticLog.Write("Ribbon loaded");
        }

        public object LoadRibbonImage(string imageId)
        {
            try
            {
                // Any failure for one icon is logged and returns null, so that control simply gets
                // no image instead of an exception escaping into Word's ribbon loading.
                return RibbonIconProvider.Load(imageId);
            }
            catch (Exception exception)
            {
                DiagnosticLog.Write("Ribbon icon failed: " + imageId + "\r\n" + exception);
                return null;
            }
        }

        public void OnReferenceFormat(IRibbonControl control)
        {
            ExecuteSafely(item => item.ApplyReferenceFormatting());
        }

        public void OnStylePresets(IRibbonControl control)
        {
            ExecuteSafely(item => item.ApplySavedStylePreset());
        }

        public void OnTenderFramework(IRibbonControl control)
        {
            ExecuteSafely(item => item.GenerateTenderFramework());
        }

        public void OnSmartInsert(IRibbonControl control)
        {
            ExecuteSafely(item => item.SmartInsertContent());
        }

        public void OnDocumentHealth(IRibbonControl control)
        {
            // Opens a task pane directly instead of going through ExecuteSafely, so it neither
            // waits on nor blocks the operation gate.
            try
            {
                Globals.ThisAddIn.ShowDocumentHealthCenter();
            }
            catch (Exception exception)
            {
                DiagnosticLog.Write("Command failed: DocumentHealth\r\n" + exception);
                // The message falls back to a fixed text when the exception message is blank, so
                // the user never gets a warning box with nothing after the colon.
                WordUi.ShowMessage(
                    AddInContext.Application,
                    "无法打开文档体检：" + (string.IsNullOrWhiteSpace(exception.Message) ? "Word 未能打开任务窗格。" : exception.Message),
                    "Word小黑盒",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        public void OnPaginationOptimize(IRibbonControl control)
        {
            // ShowHealthCategory uses the same try/log/warn pattern as OnDocumentHealth, but puts
            // the category name into both the log line and the message.
            ShowHealthCategory("分页优化", () => Globals.ThisAddIn.ShowPaginationOptimization());
        }

        public void OnDocumentFontUnify(IRibbonControl control)
        {
            ExecuteSafely(item => item.UnifyDocumentFonts());
        }

        public void OnSelectAllTables(IRibbonControl control)
        {
            ExecuteSafely(item => item.SelectAllTables());
        }

        public void OnSelectCurrentCell(IRibbonControl control)
        {
            // The cell, row and column handlers differ only in the CurrentTableSelectionPart they
            // pass.
            ExecuteSafely(item => item.SelectCurrentTablePart(CurrentTableSelectionPart.Cell));
        }

        public void OnSelectCurrentRow(IRibbonControl control)
        {
            ExecuteSafely(item => item.SelectCurrentTablePart(CurrentTableSelectionPart.Row));
        }

        public void OnSelectCurrentColumn(IRibbonControl control)
        {
            ExecuteSafely(item => item.SelectCurrentTablePart(CurrentTableSelectionPart.Column));
        }

        public void OnTableRemoveEmpty(IRibbonControl control)
        {
            // Simple table actions go through the private ExecuteTableTool helper, which also
            // gives each one its own log name.
            ExecuteTableTool(TableToolAction.RemoveEmptyParagraphs, "清除表格空行");
        }

        public void OnTableRepeatHeader(IRibbonControl control)
        {
            ExecuteTableTool(TableToolAction.RepeatHeader, "跨页重复标题行");
        }

        public void OnTablePreventRowSplit(IRibbonControl control)
        {
            ExecuteTableTool(TableToolAction.PreventRowSplit, "禁止表格行跨页");
        }

        public void OnTableAllowRowSplit(IRibbonControl control)
        {
            ExecuteTableTool(TableToolAction.AllowRowSplit, "允许表格行跨页");
        }

        public void OnTableCenter(IRibbonControl control)
        {
            ExecuteTableTool(TableToolAction.Center, "内容居中");
        }

        public void OnTableAlignLeft(IRibbonControl control)
        {
            ExecuteTableTool(TableToolAction.AlignLeft, "内容左对齐");
        }

        public void OnTableTranspose(IRibbonControl control)
        {
            ExecuteTableTool(TableToolAction.Transpose, "行列置换");
        }

        public void OnTableUnifyFormat(IRibbonControl control)
        {
            // This call bypasses the ExecuteTableTool helper because it needs extra options:
            // borders and shading, font and alignment are copied, but paragraph settings are not.
            // Because ExecuteSafely is called directly, it is logged under this method's name.
            ExecuteSafely(item => item.ExecuteTableTool("表格格式统一", new TableToolOptions
            {
                Action = TableToolAction.UnifyFormat,
                CopyBordersAndShading = true,
                CopyFont = true,
                CopyAlignment = true,
                CopyParagraph = false,
            }));
        }

        public void OnTableLockWidth(IRibbonControl control)
        {
            ExecuteTableTool(TableToolAction.LockWidth, "锁定宽度");
        }

        public void OnTableUnlockWidth(IRibbonControl control)
        {
            ExecuteTableTool(TableToolAction.UnlockWidth, "恢复自动列宽");
        }

        public void OnTableLockHeight(IRibbonControl control)
        {
            // Locking height uses a dedicated coordinator method, while unlocking height is an
            // ordinary TableToolAction.
            ExecuteSafely(item => item.LockTableHeight());
        }

        public void OnTableUnlockHeight(IRibbonControl control)
        {
            ExecuteTableTool(TableToolAction.UnlockHeight, "恢复自动行高");
        }

        public void OnTableSmartAlign1(IRibbonControl control)
        {
            // The three smart-align handlers differ only in CenterLineThreshold (1, 2 or 3) and
            // the title passed with it.
            ExecuteSafely(item => item.ExecuteTableTool("表格智能对齐（1 行）", new TableToolOptions
            {
                Action = TableToolAction.SmartAlign,
                CenterLineThreshold = 1,
            }));
        }

        public void OnTableSmartAlign2(IRibbonControl control)
        {
            ExecuteSafely(item => item.ExecuteTableTool("表格智能对齐（2 行）", new TableToolOptions
            {
                Action = TableToolAction.SmartAlign,
                CenterLineThreshold = 2,
            }));
        }

        public void OnTableSmartAlign3(IRibbonControl control)
        {
            ExecuteSafely(item => item.ExecuteTableTool("表格智能对齐（3 行）", new TableToolOptions
            {
                Action = TableToolAction.SmartAlign,
                CenterLineThreshold = 3,
            }));
        }

        public void OnTableFont(IRibbonControl control)
        {
            ExecuteSafely(item => item.AdjustTableFont());
        }

        public void OnTablePrevious(IRibbonControl control)
        {
            // Previous and next table share NavigateTable; -1 and +1 select the direction.
            ExecuteSafely(item => item.NavigateTable(-1));
        }

        public void OnTableHealthCheck(IRibbonControl control)
        {
            ShowHealthCategory("一键检查表格", () => Globals.ThisAddIn.ShowTableHealthCheck());
        }

        public void OnTableNext(IRibbonControl control)
        {
            ExecuteSafely(item => item.NavigateTable(1));
        }

        public void OnTableFitContents(IRibbonControl control)
        {
            ExecuteTableTool(TableToolAction.FitContents, "根据内容调整表格宽度");
        }

        public void OnTableFitWindow(IRibbonControl control)
        {
            ExecuteTableTool(TableToolAction.FitWindow, "根据窗口调整表格宽度");
        }

        public void OnPictureResize(IRibbonControl control)
        {
            ExecuteSafely(item => item.PictureResize());
        }

        public void OnSelectAllPictures(IRibbonControl control)
        {
            ExecuteSafely(item => item.SelectAllPictures());
        }

        public void OnPictureUnify(IRibbonControl control)
        {
            ExecuteSafely(item => item.PictureUnify());
        }

        public void OnPictureBorder(IRibbonControl control)
        {
            ExecuteSafely(item => item.PictureBorder());
        }

        public void OnPictureInsert(IRibbonControl control)
        {
            ExecuteSafely(item => item.PictureInsert());
        }

        public void OnPictureArrange(IRibbonControl control)
        {
            ExecuteSafely(item => item.PictureArrange());
        }

        public void OnPictureInline(IRibbonControl control)
        {
            ExecuteSafely(item => item.PictureSetInline());
        }

        public void OnPictureSquare(IRibbonControl control)
        {
            ExecuteSafely(item => item.PictureSetSquare());
        }

        public void OnPictureCenter(IRibbonControl control)
        {
            // OnPictureCenterAll differs only by passing true instead of false.
            ExecuteSafely(item => item.PictureCenter(false));
        }

        public void OnPictureCenterAll(IRibbonControl control)
        {
            ExecuteSafely(item => item.PictureCenter(true));
        }

        public void OnPictureRotateRight(IRibbonControl control)
        {
            // The same PictureRotate call receives 90 here and 180 in OnPictureRotate180.
            ExecuteSafely(item => item.PictureRotate(90f));
        }

        public void OnPictureRotate180(IRibbonControl control)
        {
            ExecuteSafely(item => item.PictureRotate(180f));
        }

        public void OnPictureGray(IRibbonControl control)
        {
            ExecuteSafely(item => item.PictureGray());
        }

        public void OnPictureCompress(IRibbonControl control)
        {
            ExecuteSafely(item => item.PictureCompress());
        }

        public void OnPicturePrevious(IRibbonControl control)
        {
            ExecuteSafely(item => item.NavigatePicture(-1));
        }

        public void OnPictureNext(IRibbonControl control)
        {
            ExecuteSafely(item => item.NavigatePicture(1));
        }

        public void OnPictureHealthCheck(IRibbonControl control)
        {
            ShowHealthCategory("图片体检", () => Globals.ThisAddIn.ShowPictureHealthCheck());
        }

        public void OnPictureExport(IRibbonControl control)
        {
            ExecuteSafely(item => item.PictureExport());
        }

        public void OnPictureDelete(IRibbonControl control)
        {
            ExecuteSafely(item => item.PictureDelete());
        }

        public void OnBlankLines(IRibbonControl control)
        {
            ExecuteSafely(item => item.ClearBlankLines());
        }

        public void OnSpaces(IRibbonControl control)
        {
            ExecuteSafely(item => item.ClearSpaces());
        }

        public void OnBlankPages(IRibbonControl control)
        {
            ExecuteSafely(item => item.ClearBlankPages());
        }

        public void OnSpecialCharacterCleanup(IRibbonControl control)
        {
            ShowHealthCategory("特殊符号清理", () => Globals.ThisAddIn.ShowSpecialCharacterCleanup());
        }

        public void OnZhToEn(IRibbonControl control)
        {
            // Both punctuation handlers call ConvertPunctuation and differ only in the
            // PunctuationDirection value.
            ExecuteSafely(item => item.ConvertPunctuation(PunctuationDirection.ZhToEn));
        }

        public void OnEnToZh(IRibbonControl control)
        {
            ExecuteSafely(item => item.ConvertPunctuation(PunctuationDirection.EnToZh));
        }

        public void OnClipboardHistory(IRibbonControl control)
        {
            // Like the health panes, this opens a task pane outside the operation gate and reports
            // failures itself.
            try
            {
                Globals.ThisAddIn.ShowClipboardHistory();
            }
            catch (Exception exception)
            {
                DiagnosticLog.Write("Command failed: ClipboardHistory\r\n" + exception);
                WordUi.ShowMessage(
                    AddInContext.Application,
                    "无法打开超级剪贴板：" + (string.IsNullOrWhiteSpace(exception.Message) ? "Word 未能打开任务窗格。" : exception.Message),
                    "Word小黑盒",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        public void OnHelp(IRibbonControl control)
        {
            ExecuteSafely(item => item.ShowHelp());
        }

        public void OnAbout(IRibbonControl control)
        {
            ExecuteSafely(item => item.ShowAbout());
        }

        private void ExecuteTableTool(TableToolAction action, string name)
        {
            // The command name is passed explicitly because CallerMemberName would otherwise
            // record "ExecuteTableTool" for every table action. For example, OnTableCenter logs
            // "Table: " followed by its display name.
            ExecuteSafely(item => item.ExecuteTableTool(name, new TableToolOptions { Action = action }), "Table: " + name);
        }

        /// <summary>
        /// Static because it touches neither the coordinator nor the gate; it only runs the
        /// supplied delegate, and on failure logs and warns.
        /// </summary>
        private static void ShowHealthCategory(string name, Action show)
        {
            try
            {
                show();
            }
            catch (Exception exception)
            {
                DiagnosticLog.Write("Command failed: " + name + "\r\n" + exception);
                WordUi.ShowMessage(
                    AddInContext.Application,
                    "无法打开“" + name + "”：" + (string.IsNullOrWhiteSpace(exception.Message) ? "Word 未能打开任务窗格。" : exception.Message),
                    "Word小黑盒",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Central runner for coordinator commands. Without an explicit name, CallerMemberName
        /// fills commandName with the calling handler, so OnReferenceFormat logs as
        /// "OnReferenceFormat".
        /// </summary>
        private void ExecuteSafely(Action<CommandCoordinator> action, [CallerMemberName] string commandName = null)
        {
            // When TryEnter declines, the user is told which operation AddInContext.Operations
            // reports as current, and the command is dropped rather than queued.
            if (!AddInContext.Operations.TryEnter(commandName, out var operation))
            {
                WordUi.ShowMessage(
                    AddInContext.Application,
                    "Word小黑盒正在执行“" + AddInContext.Operations.CurrentOperation + "”，请稍候。",
                    "Word小黑盒",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // Timing starts only after the gate is held, so the logged duration covers the command
            // itself and not any refused attempt.
            var watch = Stopwatch.StartNew();
            DiagnosticLog.Write("Command start: " + commandName);

            // Disposing the operation token on every path, including a failure while building
            // Coordinator, lets the next command pass the gate.
            using (operation)
            {
                try
                {
                    // Coordinator is evaluated inside the try, so a missing Word application is
                    // reported like any other command failure. A duration is logged only on
                    // success; failures log the exception instead.
                    action(Coordinator);
                    DiagnosticLog.Write("Command complete: " + commandName + " (" + watch.ElapsedMilliseconds + " ms)");
                }
                catch (Exception exception)
                {
                    DiagnosticLog.Write("Command failed: " + commandName + "\r\n" + exception);
                    // The exception is logged in full but shown only by its message, with a fixed
                    // fallback text when that message is blank.
                    WordUi.ShowMessage(
                        AddInContext.Application,
                        "操作未完成：" + (string.IsNullOrWhiteSpace(exception.Message) ? "Word 未能完成此操作。" : exception.Message),
                        "Word小黑盒",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
        }
    }
}
