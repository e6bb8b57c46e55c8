/*
 * Explains and applies automatic repairs for health issues, choosing the action by the issue's
 * rule id. Describe returns user-facing text for a rule without touching the document. Repair
 * resolves the issue's location to a range, in the main document or in a named text box, and sends
 * that range to one rule-specific routine. Before editing, each routine checks that the target
 * still looks as it did at scan time, such as a page break character, a single picture, a simple
 * table or the expected special text, and throws InvalidOperationException when it does not. Every
 * COM object each routine obtains is released in a finally block.
 */
using System;
using PrideDor.WordAddIn.Core.Health;
using PrideDor.WordAddIn.Services;
using Office = Microsoft.Office.Core;
using WordDocument = Microsoft.Office.Interop.Word.Document;
using WordRange = Microsoft.Office.Interop.Word.Range;
using WordTable = Microsoft.Office.Interop.Word.Table;
using WordTables = Microsoft.Office.Interop.Word.Tables;
using WordRow = Microsoft.Office.Interop.Word.Row;
using WordRows = Microsoft.Office.Interop.Word.Rows;
using WordSections = Microsoft.Office.Interop.Word.Sections;
using WordSection = Microsoft.Office.Interop.Word.Section;
using WordPageSetup = Microsoft.Office.Interop.Word.PageSetup;
using WordTextColumns = Microsoft.Office.Interop.Word.TextColumns;
using WordFont = Microsoft.Office.Interop.Word.Font;

namespace PrideDor.WordAddIn.Health
{
    internal sealed partial class DocumentHealthRepairer
    {
        /// <summary>
        /// The rule checks run in the same order as in Repair. The == comparisons are ordinal just
        /// like string.Equals with Ordinal, so both styles match the same ids.
        /// </summary>
        internal string Describe(HealthIssue issue)
        {
            if (issue == null)
            {
                throw new ArgumentNullException("issue");
            }

            if (string.Equals(issue.RuleId, "format.font-style-deviation", StringComparison.Ordinal))
            {
                return "将该段落的中西文字体恢复为当前段落样式的字体定义；不会修改字号、加粗、颜色、行距或缩进。";
            }
            if (string.Equals(issue.RuleId, "pagination.heading-orphan", StringComparison.Ordinal))
            {
                return "为该标题启用 Word 原生“与下段同页”属性，不插入分页符，也不修改后续正文。";
            }
            if (issue.RuleId == "pagination.redundant-page-break" || issue.RuleId == "pagination.trailing-page-break")
            {
                return "只删除产生空白页的这个手动分页符；不会清理其他分页符、分节符或正文。";
            }
            if (issue.RuleId == "pagination.trailing-blank-paragraphs")
            {
                return "只删除文档末尾连续的多余空段，并保留 Word 必需的最后一个段落标记。";
            }
            if (string.Equals(issue.RuleId, "picture.caption-separated", StringComparison.Ordinal))
            {
                return "为嵌入式图片所在段落启用 Word 原生“与下段同页”属性，使图片尽量与紧随其后的图注保持同页；不会改变图片环绕方式。";
            }
            if (string.Equals(issue.RuleId, "picture.inline-page-overflow", StringComparison.Ordinal))
            {
                return "保持当前宽高比例，将这张嵌入式图片缩小至所在正文栏或表格单元格的可用区域内；不会放大图片，也不会改变环绕方式。";
            }
            if (string.Equals(issue.RuleId, "table.page-width-overflow", StringComparison.Ordinal))
            {
                return "使用 Word 原生“根据窗口调整表格”使表格适配当前分节的正文宽度；负数左缩进会恢复为 0。";
            }
            if (issue.RuleId == "table.header-not-repeated")
            {
                return "请确认第一行是表头；修复后将第一物理行设置为跨页重复标题行。";
            }
            if (issue.RuleId == "table.row-split")
            {
                return "仅禁止这一行的内容跨页。表格仍可跨页，上一页可能增加留白；超过单页或复杂布局的行会跳过。";
            }

            string replacement;
            string description;
            // For special character rules there is no live text here, so ExpectedSourceText
            // rebuilds what the scan would have found. The policy then builds its description from
            // that text, and the replacement is discarded.
            if (SpecialCharacterRepairPolicy.TryCreateReplacement(issue.RuleId, ExpectedSourceText(issue.RuleId, issue.Location), out replacement, out description))
            {
                return description + "。";
            }

            return "该问题暂不支持自动修复。";
        }

        /// <summary>
        /// The issue must be marked fixable. The range given to the lambda is released by
        /// WithTargetRange after the lambda returns or throws.
        /// </summary>
        internal void Repair(WordDocument document, HealthIssue issue)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }
            if (issue == null)
            {
                throw new ArgumentNullException("issue");
            }
            if (!issue.CanFix)
            {
                throw new InvalidOperationException("该问题仅支持定位，暂不支持自动修复。");
            }

            WithTargetRange(document, issue.Location, range =>
            {
                if (string.Equals(issue.RuleId, "format.font-style-deviation", StringComparison.Ordinal))
                {
                    RestoreStyleFonts(range);
                    return;
                }
                if (string.Equals(issue.RuleId, "pagination.heading-orphan", StringComparison.Ordinal))
                {
                    KeepHeadingWithNext(range);
                    return;
                }
                if (issue.RuleId == "pagination.redundant-page-break" || issue.RuleId == "pagination.trailing-page-break")
                {
                    RemoveManualPageBreak(range);
                    return;
                }
                if (issue.RuleId == "pagination.trailing-blank-paragraphs")
                {
                    RemoveTrailingBlankParagraphs(range);
                    return;
                }
                if (string.Equals(issue.RuleId, "picture.caption-separated", StringComparison.Ordinal))
                {
                    // The picture caption rule reuses the heading routine. Keeping the picture's
                    // paragraph with the next one is the whole repair.
                    KeepHeadingWithNext(range);
                    return;
                }
                if (string.Equals(issue.RuleId, "picture.inline-page-overflow", StringComparison.Ordinal))
                {
                    FitInlinePictureToAvailableArea(range);
                    return;
                }
                if (string.Equals(issue.RuleId, "table.page-width-overflow", StringComparison.Ordinal))
                {
                    FitTableToWindow(range);
                    return;
                }
                if (issue.RuleId == "table.header-not-repeated" || issue.RuleId == "table.row-split")
                {
                    RepairTablePagination(range, issue.RuleId);
                    return;
                }

                // Any rule not matched above is treated as a special character rule. An unknown id
                // makes ReplaceSpecialCharacter throw, because the policy gives no replacement.
                ReplaceSpecialCharacter(range, issue.RuleId);
            });
        }

        /// <summary>
        /// Only the East Asian and Latin font names are copied from the paragraph's style, and only
        /// for the scripts the paragraph's text uses. It throws if the style cannot be read or if
        /// nothing needed changing.
        /// </summary>
        private static void RestoreStyleFonts(WordRange range)
        {
            Microsoft.Office.Interop.Word.Style style = null;
            WordFont styleFont = null;
            WordFont repairedFont = null;

            try
            {
                // Trailing paragraph marks, line feeds and Word's end-of-cell mark are removed so
                // only the visible text decides which scripts are present.
                string text = (range.Text ?? "").TrimEnd('\r', '\n', '\u0007');
                style = range.get_Style() as Microsoft.Office.Interop.Word.Style;
                if (style == null)
                {
                    throw new InvalidOperationException("无法读取该段落当前使用的样式。");
                }
                styleFont = style.Font;
                repairedFont = range.Font;
                bool changed = false;
                // A blank style font name is never copied, and names are compared ignoring case,
                // so a difference only in casing does not count as a deviation.
                if (FontStylePolicy.UsesEastAsianFont(text) && !string.IsNullOrWhiteSpace(styleFont.NameFarEast) && !string.Equals(styleFont.NameFarEast, repairedFont.NameFarEast, StringComparison.OrdinalIgnoreCase))
                {
                    repairedFont.NameFarEast = styleFont.NameFarEast;
                    changed = true;
                }

                if (FontStylePolicy.UsesLatinFont(text) && !string.IsNullOrWhiteSpace(styleFont.NameAscii) && !string.Equals(styleFont.NameAscii, repairedFont.NameAscii, StringComparison.OrdinalIgnoreCase))
                {
                    repairedFont.NameAscii = styleFont.NameAscii;
                    // NameOther follows the Latin font only when the style defines one. It never
                    // counts as a change by itself.
                    if (!string.IsNullOrWhiteSpace(styleFont.NameOther))
                    {
                        repairedFont.NameOther = styleFont.NameOther;
                    }
                    changed = true;
                }

                // Reporting no change as an error tells the user the scan result is stale instead
                // of silently doing nothing.
                if (!changed)
                {
                    throw new InvalidOperationException("该段落字体已经符合当前样式，建议重新检查文档。");
                }
            }
            finally
            {
                ComRelease.Final(repairedFont);
                ComRelease.Final(styleFont);
                ComRelease.Final(style);
            }
        }

        private static void ReplaceSpecialCharacter(WordRange range, string ruleId)
        {
            string currentText = range.Text ?? "";
            string replacement;
            string description;
            // The live range text is checked again here. If it no longer matches what the rule
            // expects, the document is left alone.
            if (!SpecialCharacterRepairPolicy.TryCreateReplacement(ruleId, currentText, out replacement, out description))
            {
                throw new InvalidOperationException("目标内容已经变化，为避免误改，请重新检查文档。");
            }

            range.Text = replacement;
        }

        private static void KeepHeadingWithNext(WordRange range)
        {
            Microsoft.Office.Interop.Word.ParagraphFormat paragraphFormat = null;
            try
            {
                paragraphFormat = range.ParagraphFormat;
                // Word's interop uses -1 for true, so this turns keep-with-next on for every
                // paragraph in the range.
                paragraphFormat.KeepWithNext = -1;
            }
            finally
            {
                ComRelease.Final(paragraphFormat);
            }
        }

        private static void RemoveManualPageBreak(WordRange range)
        {
            // The range must be exactly one form feed character, Word's manual page break. Any
            // other text, or a null, throws instead of deleting.
            if (!string.Equals(range.Text, "\f", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("目标分页符已经变化，为避免误删，请重新检查文档。");
            }
            range.Text = "";
        }

        private static void RemoveTrailingBlankParagraphs(WordRange range)
        {
            // The current text is checked with the policy before anything is deleted. A null text
            // counts as empty.
            if (!PaginationAnomalyPolicy.IsBlankParagraphCleanupText(range.Text ?? "", 2))
            {
                throw new InvalidOperationException("文末空段已经变化，为避免误删，请重新检查文档。");
            }
            range.Text = "";
        }

        private static void FitInlinePictureToAvailableArea(WordRange range)
        {
            Microsoft.Office.Interop.Word.InlineShapes inlineShapes = null;
            Microsoft.Office.Interop.Word.InlineShape shape = null;
            try
            {
                inlineShapes = range.InlineShapes;
                // Exactly one inline shape must be in the range. Word collections start at index
                // 1, so the next line takes that one shape.
                if (inlineShapes.Count != 1)
                {
                    throw new InvalidOperationException("目标图片已发生变化，请重新检查文档。");
                }

                shape = inlineShapes[1];
                if (shape.Type != Microsoft.Office.Interop.Word.WdInlineShapeType.wdInlineShapePicture && shape.Type != Microsoft.Office.Interop.Word.WdInlineShapeType.wdInlineShapeLinkedPicture)
                {
                    throw new InvalidOperationException("目标对象已经不是普通图片，请重新检查文档。");
                }

                float areaWidth;
                float areaHeight;
                string areaType;
                float scale;
                // Both calls must succeed: the scanner must find the column or cell area, and the
                // policy must report that scaling is needed.
                if (!DocumentHealthScanner.TryGetInlinePictureAvailableArea(range, out areaWidth, out areaHeight, out areaType) ||
                    !PictureLayoutPolicy.TryGetFitScale(shape.Width, shape.Height, areaWidth, areaHeight, out scale))
                {
                    throw new InvalidOperationException("图片已经位于可用区域内，或当前布局无法安全计算，请重新检查。");
                }

                // Whichever side has the smaller ratio is the one that limits the fit. For a 600
                // by 300 picture in a 400 by 400 area, the ratios are about 0.67 for width and
                // 1.33 for height, so the width is scaled and the locked aspect ratio makes the
                // height follow.
                float widthRatio = areaWidth / shape.Width;
                float heightRatio = areaHeight / shape.Height;
                // The aspect ratio is locked before the resize, so setting one dimension also
                // changes the other in proportion.
                shape.LockAspectRatio = Office.MsoTriState.msoTrue;
                if (widthRatio <= heightRatio)
                {
                    shape.Width = shape.Width * scale;
                }
                else
                {
                    shape.Height = shape.Height * scale;
                }
            }
            finally
            {
                ComRelease.Final(shape);
                ComRelease.Final(inlineShapes);
            }
        }

        private static void FitTableToWindow(WordRange range)
        {
            WordTables tables = null;
            WordTable table = null;
            WordRows rows = null;
            WordRange tableRange = null;
            WordTables touchedTables = null;
            try
            {
                tables = range.Tables;
                if (tables.Count == 0)
                {
                    throw new InvalidOperationException("目标表格已不存在，请重新检查文档。");
                }

                table = tables[1];
                tableRange = table.Range;
                touchedTables = tableRange.Tables;
                // Only a top-level table with uniform rows whose range touches no other table is
                // changed. Nested, irregular or merged layouts are left for manual work.
                if (table.NestingLevel != 1 || !table.Uniform || touchedTables.Count > 1)
                {
                    throw new InvalidOperationException("该表格结构较复杂，仅支持定位和人工调整。");
                }

                table.AutoFitBehavior(Microsoft.Office.Interop.Word.WdAutoFitBehavior.wdAutoFitWindow);
                rows = table.Rows;
                // AutoFit to window sizes the table but can leave a negative left indent, which
                // would still push it past the margin. Only a negative indent is reset.
                if (rows.LeftIndent < 0)
                {
                    rows.LeftIndent = 0;
                }
            }
            finally
            {
                ComRelease.Final(touchedTables);
                ComRelease.Final(tableRange);
                ComRelease.Final(rows);
                ComRelease.Final(table);
                ComRelease.Final(tables);
            }
        }

        private static void RepairTablePagination(WordRange range, string ruleId)
        {
            WordTables tables = null;
            WordTable table = null;
            WordRows tableRows = null;
            WordRows selectedRows = null;
            WordRow row = null;
            WordSections sections = null;
            WordSection section = null;
            WordPageSetup pageSetup = null;
            WordTextColumns columns = null;
            WordRange tableRange = null;
            WordTables touchedTables = null;
            try
            {
                tables = range.Tables;
                if (tables.Count == 0)
                {
                    throw new InvalidOperationException("表格已不存在，请重新检查。");
                }
                table = tables[1];
                tableRange = table.Range;
                touchedTables = tableRange.Tables;
                tableRows = table.Rows;
                sections = range.Sections;
                section = sections[1];
                pageSetup = section.PageSetup;
                columns = pageSetup.TextColumns;

                // The same simplicity checks as FitTableToWindow, plus no text wrapping around the
                // table and a single text column in the section of the issue's range.
                bool safe = table.NestingLevel == 1 && table.Uniform && touchedTables.Count == 1 && tableRows.WrapAroundText == 0 && columns.Count == 1;
                if (!safe)
                {
                    throw new InvalidOperationException("该表格布局较复杂，请定位后人工调整。");
                }

                if (ruleId == "table.header-not-repeated")
                {
                    // The header repair ends here, so the row checks below apply only to the
                    // row-split rule.
                    TableToolsService.RepeatFirstHeader(table, null);
                    return;
                }

                selectedRows = range.Rows;
                // The range must cover exactly one row of the table.
                if (selectedRows.Count != 1)
                {
                    throw new InvalidOperationException("目标表格行已变化，请重新检查。");
                }
                row = selectedRows[1];
                // The usable page height is the page height minus the top and bottom margins. For
                // example, 842 minus 72 minus 72 gives 698 points, and the policy compares the row
                // height with that.
                float contentHeight = pageSetup.PageHeight - pageSetup.TopMargin - pageSetup.BottomMargin;
                // The row's current break setting is passed to the policy as a boolean, so a row
                // that already cannot break is reported instead of being set again.
                if (!TablePaginationPolicy.CanPreventRowSplit(row.Height, contentHeight, safe, row.AllowBreakAcrossPages != 0))
                {
                    throw new InvalidOperationException("这一行已禁止跨页或高度无法安全处理，请人工确认。");
                }
                // Zero is false in Word's interop, so the row can no longer split across pages.
                // The table as a whole can still flow across pages.
                row.AllowBreakAcrossPages = 0;
            }
            finally
            {
                ComRelease.Final(touchedTables);
                ComRelease.Final(tableRange);
                ComRelease.Final(columns);
                ComRelease.Final(pageSetup);
                ComRelease.Final(section);
                ComRelease.Final(sections);
                ComRelease.Final(row);
                ComRelease.Final(selectedRows);
                ComRelease.Final(tableRows);
                ComRelease.Final(table);
                ComRelease.Final(tables);
            }
        }

        /// <summary>
        /// Rebuilds the text a special character rule expects at a location, so Describe can word
        /// its message without reading the document. Rules not listed here get an empty string.
        /// </summary>
        private static string ExpectedSourceText(string ruleId, DocumentLocation location)
        {
            if (string.Equals(ruleId, "cleanup.consecutive-spaces", StringComparison.Ordinal))
            {
                // The length comes from the location's span but is at least 2. Start 10 and End 13
                // give three spaces, while an empty span still gives two.
                return new string(' ', Math.Max(2, location.End - location.Start));
            }
            if (string.Equals(ruleId, "cleanup.tab", StringComparison.Ordinal))
            {
                return "\t";
            }
            if (string.Equals(ruleId, "cleanup.manual-line-break", StringComparison.Ordinal))
            {
                return "\v";
            }
            if (string.Equals(ruleId, "cleanup.nonbreaking-space", StringComparison.Ordinal))
            {
                return "\u00A0";
            }
            if (string.Equals(ruleId, "cleanup.ideographic-space", StringComparison.Ordinal))
            {
                return "\u3000";
            }

            return "";
        }

        /// <summary>
        /// Sends text box locations to the named text box lookup. Any other location becomes a main
        /// document range from Start to End.
        /// </summary>
        private static void WithTargetRange(WordDocument document, DocumentLocation location, Action<WordRange> action)
        {
            if (string.Equals(location.ObjectKind, "TextBox", StringComparison.Ordinal))
            {
                WithTextBoxRange(document, location, action);
                return;
            }

            WordRange range = null;
            try
            {
                // The action runs inside the try block, so the range is released even when a
                // repair throws to reject a changed target.
                range = document.Range(location.Start, location.End);
                action(range);
            }
            finally
            {
                ComRelease.Final(range);
            }
        }

        /// <summary>
        /// Resolves a text box location inside the text box the scan recorded by name, runs the
        /// action, and always releases the range. A missing or changed text box throws.
        /// </summary>
        private static void WithTextBoxRange(WordDocument document, DocumentLocation location, Action<WordRange> action)
        {
            WordRange range = null;
            try
            {
                range = DocumentHealthScanner.FindTextBoxRange(document, location);
                action(range);
            }
            finally
            {
                ComRelease.Final(range);
            }
        }
    }
}
