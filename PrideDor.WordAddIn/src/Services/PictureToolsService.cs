/*
 * Runs picture operations on an open Word document through COM. Capture collects the main-story
 * inline and floating pictures into PictureToolEntry objects sorted by position. The per-entry
 * methods then resize, center, border, grayscale, rewrap, rotate or delete them; where a change
 * needs the other form, they switch between inline and floating and repoint the entry with
 * ReplaceWith. SelectAllPictures counts first and then selects either the inline pictures, through
 * temporary everyone-editor ranges, or the floating ones. InsertPictureTable and ArrangeIntoTable
 * fill a grid table with optional caption rows, and ExportPackageImages copies media parts out of
 * the saved file. Intermediate COM objects are released with ComRelease.Final in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using WordDocument = Microsoft.Office.Interop.Word.Document;
using WordRange = Microsoft.Office.Interop.Word.Range;
using WordSelection = Microsoft.Office.Interop.Word.Selection;
using WordTable = Microsoft.Office.Interop.Word.Table;
using MsoTriState = Microsoft.Office.Core.MsoTriState;

namespace PrideDor.WordAddIn.Services
{
    internal sealed partial class PictureToolsService
    {
        /// <summary>
        /// Selects either the inline pictures or the floating ones, never both at once; inline
        /// takes priority whenever at least one exists.
        /// </summary>
        internal PictureSelectionResult SelectAllPictures(
            WordDocument document,
            Action<int, int> progress = null)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            var result = CountPictures(document);
            // With 3 inline and 2 floating pictures, total is 3 and only the inline ones get
            // selected; with none inline and 2 floating, total is 2.
            int total = result.InlineCount > 0 ? result.InlineCount : result.FloatingCount;
            if (total == 0)
            {
                // With no pictures the counts are returned as they are and the current selection
                // is left untouched.
                return result;
            }

            if (result.InlineCount > 0)
            {
                SelectAllInlinePictures(document, total, progress);
                result.SelectedCount = result.InlineCount;
                result.SelectedInlinePictures = true;
            }
            else
            {
                SelectAllFloatingPictures(document, total, progress);
                result.SelectedCount = result.FloatingCount;
                result.SelectedInlinePictures = false;
            }

            return result;
        }

        /// <summary>
        /// Collects picture entries from the inline and floating collections and returns them in
        /// document order. A selection is used only when it lies in the main text story; otherwise
        /// hasSelection stays false, and a Selection scope then matches no inline picture.
        /// </summary>
        internal List<PictureToolEntry> Capture(
            WordDocument document,
            WordSelection selection,
            PictureScope scope)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            int selectionStart = 0;
            int selectionEnd = 0;
            bool hasSelection = false;
            WordRange selectionRange = null;

            try
            {
                // A selection in a header, footnote or other story is ignored, so positions are
                // only ever compared within the main story.
                if (selection != null &&
                    selection.StoryType == Microsoft.Office.Interop.Word.WdStoryType.wdMainTextStory)
                {
                    selectionRange = selection.Range;
                    selectionStart = selectionRange.Start;
                    selectionEnd = selectionRange.End;
                    hasSelection = true;
                }

                List<PictureToolEntry> entries = new List<PictureToolEntry>();
                CaptureInlineShapes(
                    document,
                    scope,
                    hasSelection,
                    selectionStart,
                    selectionEnd,
                    entries);
                CaptureFloatingShapes(
                    document,
                    scope,
                    hasSelection,
                    selectionStart,
                    selectionEnd,
                    entries);

                // Inline entries use their own start and floating ones their anchor start, so
                // sorting interleaves both kinds; List.Sort is not stable, so equal positions may
                // end up in either order.
                entries.Sort((left, right) => left.Position.CompareTo(right.Position));
                return entries;
            }
            finally
            {
                // Only the range taken here is released; the selection object itself belongs to
                // the caller.
                ComRelease.Final(selectionRange);
            }
        }

        internal void Resize(PictureToolEntry entry, PictureSizeSettings settings)
        {
            if (entry == null)
            {
                throw new ArgumentNullException(nameof(entry));
            }
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            // Both values are converted even when the chosen mode uses just one of them.
            float width = CentimetersToPoints(settings.WidthCentimeters);
            float height = CentimetersToPoints(settings.HeightCentimeters);

            switch (settings.Mode)
            {
                // With the aspect ratio locked, setting one dimension lets Word adjust the other.
                case PictureResizeMode.WidthProportional:
                    entry.LockAspectRatio = MsoTriState.msoTrue;
                    entry.Width = width;
                    break;
                case PictureResizeMode.HeightProportional:
                    entry.LockAspectRatio = MsoTriState.msoTrue;
                    entry.Height = height;
                    break;
                // Scales from the current width: 200 pt at 50 % gives 100 pt; a percentage below 1
                // is raised to 1.
                case PictureResizeMode.ScalePercent:
                    entry.LockAspectRatio = MsoTriState.msoTrue;
                    entry.Width = entry.Width * Math.Max(1.0F, settings.ScalePercent) / 100.0F;
                    break;
                // Any other mode unlocks the aspect ratio so width and height are applied
                // independently and the picture may be stretched.
                default:
                    entry.LockAspectRatio = MsoTriState.msoFalse;
                    entry.Width = width;
                    entry.Height = height;
                    break;
            }

            // Centering runs after sizing.
            if (settings.Center)
            {
                Center(entry);
            }
        }

        /// <summary>
        /// Centers the whole paragraph under the entry's range, so any other content in that
        /// paragraph moves as well.
        /// </summary>
        internal void Center(PictureToolEntry entry)
        {
            WordRange range = null;
            try
            {
                range = entry.GetRange();
                range.ParagraphFormat.Alignment =
                    Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter;
            }
            finally
            {
                ComRelease.Final(range);
            }
        }

        /// <summary>
        /// Inline pictures are framed through paragraph-style Borders, floating ones through their
        /// shape outline; a width of zero or less removes the frame.
        /// </summary>
        internal void SetBorder(PictureToolEntry entry, PictureBorderSettings settings)
        {
            if (entry.IsInline)
            {
                Microsoft.Office.Interop.Word.Borders borders = null;
                try
                {
                    borders = entry.InlineShape.Borders;
                    if (settings.WidthPoints <= 0.0F)
                    {
                        borders.Enable = 0;
                    }
                    else
                    {
                        borders.Enable = 1;
                        // Word takes colours with red in the low byte: pure red (255, 0, 0)
                        // becomes 0x0000FF.
                        borders.OutsideColor = ToWordColor(settings.Color);
                        borders.OutsideLineStyle =
                            Microsoft.Office.Interop.Word.WdLineStyle.wdLineStyleSingle;
                        // Inline borders accept only fixed widths, so the requested width is
                        // rounded up to the next step, while a floating outline below gets the
                        // exact weight.
                        borders.OutsideLineWidth = ToBorderWidth(settings.WidthPoints);
                    }
                }
                finally
                {
                    ComRelease.Final(borders);
                }
            }
            else
            {
                Microsoft.Office.Interop.Word.LineFormat line = null;
                Microsoft.Office.Interop.Word.ColorFormat foreColor = null;
                try
                {
                    line = entry.Shape.Line;
                    if (settings.WidthPoints <= 0.0F)
                    {
                        line.Visible = MsoTriState.msoFalse;
                    }
                    else
                    {
                        line.Visible = MsoTriState.msoTrue;
                        line.Weight = settings.WidthPoints;
                        foreColor = line.ForeColor;
                        // Same low-byte-red packing as ToWordColor.
                        foreColor.RGB = settings.Color.R |
                                        (settings.Color.G << 8) |
                                        (settings.Color.B << 16);
                    }
                }
                finally
                {
                    ComRelease.Final(foreColor);
                    ComRelease.Final(line);
                }
            }
        }

        internal void SetGrayscale(PictureToolEntry entry)
        {
            Microsoft.Office.Interop.Word.PictureFormat format = null;
            try
            {
                // Both kinds expose PictureFormat, so only the source object differs.
                format = entry.IsInline
                    ? entry.InlineShape.PictureFormat
                    : entry.Shape.PictureFormat;
                format.ColorType = Microsoft.Office.Core.MsoPictureColorType.msoPictureGrayscale;
            }
            finally
            {
                ComRelease.Final(format);
            }
        }

        internal void SetInline(PictureToolEntry entry)
        {
            if (entry.IsInline)
            {
                return;
            }

            // The entry is repointed at the new inline object so later calls act on the converted
            // picture.
            Microsoft.Office.Interop.Word.InlineShape inline = entry.Shape.ConvertToInlineShape();
            entry.ReplaceWith(inline);
        }

        internal void SetSquare(PictureToolEntry entry)
        {
            SetWrap(entry, Microsoft.Office.Interop.Word.WdWrapType.wdWrapSquare);
        }

        internal void SetWrap(
            PictureToolEntry entry,
            Microsoft.Office.Interop.Word.WdWrapType wrapType)
        {
            // An inline picture is converted first because only a floating shape has a WrapFormat;
            // the picture stays floating afterwards.
            if (entry.IsInline)
            {
                Microsoft.Office.Interop.Word.Shape shape = entry.InlineShape.ConvertToShape();
                entry.ReplaceWith(shape);
            }

            entry.Shape.WrapFormat.Type = wrapType;
        }

        /// <summary>
        /// Inline pictures are made floating for the rotation and converted back, so only their
        /// orientation changes. IncrementRotation adds to the current angle: two calls with 90 give
        /// 180.
        /// </summary>
        internal void Rotate(PictureToolEntry entry, float degrees)
        {
            bool wasInline = entry.IsInline;
            if (wasInline)
            {
                Microsoft.Office.Interop.Word.Shape shape = entry.InlineShape.ConvertToShape();
                entry.ReplaceWith(shape);
            }

            entry.Shape.IncrementRotation(degrees);

            if (wasInline)
            {
                Microsoft.Office.Interop.Word.InlineShape inline = entry.Shape.ConvertToInlineShape();
                entry.ReplaceWith(inline);
            }
        }

        internal void Delete(PictureToolEntry entry)
        {
            if (entry.IsInline)
            {
                entry.InlineShape.Delete();
            }
            else
            {
                entry.Shape.Delete();
            }
        }

        internal int ExportPackageImages(
            WordDocument document,
            string outputDirectory,
            out int renamedCount)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }
            if (String.IsNullOrWhiteSpace(outputDirectory))
            {
                throw new ArgumentNullException(nameof(outputDirectory));
            }
            // The media are read from the file on disk, so unsaved edits would be missing from the
            // export.
            if (!document.Saved)
            {
                throw new InvalidOperationException("当前文档有尚未保存的修改，请先保存再导出图片。");
            }

            // A document that was never saved has no such extension in FullName and is rejected by
            // the check below.
            string sourcePath = document.FullName;
            string extension = Path.GetExtension(sourcePath);
            if (!String.Equals(extension, ".docx", StringComparison.OrdinalIgnoreCase) &&
                !String.Equals(extension, ".docm", StringComparison.OrdinalIgnoreCase) &&
                !String.Equals(extension, ".dotx", StringComparison.OrdinalIgnoreCase) &&
                !String.Equals(extension, ".dotm", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "导出原始图片仅支持已保存的 .docx、.docm、.dotx 或 .dotm 文件。");
            }

            // Does nothing when the folder already exists.
            Directory.CreateDirectory(outputDirectory);

            int exportedCount = 0;
            renamedCount = 0;

            using (FileStream stream = new FileStream(
                       sourcePath,
                       FileMode.Open,
                       FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete))
            using (ZipArchive archive = new ZipArchive(
                       stream,
                       ZipArchiveMode.Read,
                       false))
            {
                // Every media part is exported whatever its format, not only JPEG and PNG.
                foreach (ZipArchiveEntry item in archive.Entries
                    .Where(item => item.FullName.StartsWith("word/media/", StringComparison.OrdinalIgnoreCase) &&
                                   !String.IsNullOrWhiteSpace(item.Name)))
                {
                    // Only the file name is kept, so parts with the same name in different media
                    // subfolders are renamed on export.
                    string fileName = Path.GetFileName(item.Name);
                    bool renamed;
                    // If image1.png already exists in the folder, the picture is written as
                    // image1-2.png and counted in renamedCount.
                    string targetPath = GetUniquePath(
                        Path.Combine(outputDirectory, fileName),
                        out renamed);

                    if (renamed)
                    {
                        renamedCount += 1;
                    }

                    // CreateNew fails rather than overwrite a file that appeared after the
                    // uniqueness check.
                    using (Stream source = item.Open())
                    using (FileStream target = new FileStream(
                               targetPath,
                               FileMode.CreateNew,
                               FileAccess.Write,
                               FileShare.None))
                    {
                        source.CopyTo(target);
                    }

                    exportedCount += 1;
                }
            }

            return exportedCount;
        }

        internal int InsertPictureTable(
            WordDocument document,
            WordRange insertionRange,
            IReadOnlyList<string> imagePaths,
            PictureArrangeSettings settings,
            Action checkpoint)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }
            if (insertionRange == null)
            {
                throw new ArgumentNullException(nameof(insertionRange));
            }
            // Nothing to insert returns 0 without creating a table.
            if (imagePaths == null || imagePaths.Count == 0)
            {
                return 0;
            }

            // The column count is clamped to 1–6, so 0 becomes 1 and 8 becomes 6.
            int columns = Math.Max(1, Math.Min(6, settings.Columns));
            // Rows round up: 7 pictures in 3 columns need 3 rows, which become 6 table rows when
            // captions add a row beneath each picture row.
            int rows = (imagePaths.Count + columns - 1) / columns;
            int rowsPerBand = settings.AddCaptions ? 2 : 1;
            WordRange start = null;
            Microsoft.Office.Interop.Word.Tables tables = null;
            WordTable table = null;

            try
            {
                // A duplicate is collapsed so the caller's range keeps its extent.
                start = insertionRange.Duplicate;
                start.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseStart);
                tables = document.Tables;
                table = tables.Add(
                    start,
                    rows * rowsPerBand,
                    columns,
                    Type.Missing,
                    Type.Missing);
                // Fitting to the window makes the table span the text width before picture sizes
                // are calculated.
                table.AllowAutoFit = true;
                table.AutoFitBehavior(
                    Microsoft.Office.Interop.Word.WdAutoFitBehavior.wdAutoFitWindow);
                ConfigureTableBorders(table, settings.ShowBorders);

                // The width limit is the smaller of the per-column width and the user maximum; a
                // maximum of zero or less leaves only the column limit.
                float availableWidth = CalculateCellPictureWidth(document, columns);
                float maximumWidth = settings.MaximumWidthCentimeters <= 0.0F
                    ? availableWidth
                    : Math.Min(availableWidth, CentimetersToPoints(settings.MaximumWidthCentimeters));
                int inserted = 0;

                for (int index = 0; index < imagePaths.Count; index++)
                {
                    // The checkpoint runs before each picture and may throw to stop; pictures
                    // already inserted stay in the table.
                    if (checkpoint != null)
                    {
                        checkpoint();
                    }

                    // With 3 columns and captions, index 4 lands in item row 1 and column 2, so
                    // its picture goes in table row 3 and its caption in row 4.
                    int itemRow = index / columns;
                    int itemColumn = (index % columns) + 1;
                    int pictureRow = (itemRow * rowsPerBand) + 1;
                    Microsoft.Office.Interop.Word.Cell cell = null;
                    WordRange cellRange = null;
                    Microsoft.Office.Interop.Word.InlineShape shape = null;

                    try
                    {
                        cell = table.Cell(pictureRow, itemColumn);
                        cell.VerticalAlignment =
                            Microsoft.Office.Interop.Word.WdCellVerticalAlignment.wdCellAlignVerticalCenter;
                        cellRange = cell.Range;
                        // The cell's range ends with the end-of-cell mark; dropping the last
                        // character keeps the mark out, and the Max guards an empty cell.
                        cellRange.End = Math.Max(cellRange.Start, cellRange.End - 1);
                        cellRange.Text = String.Empty;
                        cellRange.ParagraphFormat.Alignment =
                            Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter;
                        cellRange.ParagraphFormat.FirstLineIndent = 0.0F;

                        // Not linked and saved with the document, so the picture is embedded.
                        object linkToFile = false;
                        object saveWithDocument = true;
                        object imageRange = cellRange;
                        shape = cellRange.InlineShapes.AddPicture(
                            imagePaths[index],
                            ref linkToFile,
                            ref saveWithDocument,
                            ref imageRange);
                        shape.LockAspectRatio = MsoTriState.msoTrue;

                        // Pictures are only shrunk to the limit, never enlarged; the locked aspect
                        // ratio scales the height with them.
                        if (shape.Width > maximumWidth)
                        {
                            shape.Width = maximumWidth;
                        }

                        inserted += 1;
                    }
                    finally
                    {
                        ComRelease.Final(shape);
                        ComRelease.Final(cellRange);
                        ComRelease.Final(cell);
                    }

                    // The caption is the file name without its extension.
                    if (settings.AddCaptions)
                    {
                        SetCaptionCell(
                            table,
                            pictureRow + 1,
                            itemColumn,
                            Path.GetFileNameWithoutExtension(imagePaths[index]));
                    }
                }

                // Rows may not split across a page break.
                SetRowsKeepTogether(table);
                return inserted;
            }
            finally
            {
                ComRelease.Final(table);
                ComRelease.Final(tables);
                ComRelease.Final(start);
            }
        }

        /// <summary>
        /// Moves existing pictures into a new grid table at the position of the earliest one,
        /// copying each into a cell and deleting the originals afterwards.
        /// </summary>
        internal int ArrangeIntoTable(
            WordDocument document,
            IReadOnlyList<PictureToolEntry> entries,
            PictureArrangeSettings settings,
            Action checkpoint)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }
            if (entries == null || entries.Count == 0)
            {
                return 0;
            }

            // Captions are read before SetInline changes the picture's form.
            List<string> captions = new List<string>();
            for (int index = 0; index < entries.Count; index++)
            {
                captions.Add(settings.AddCaptions ? TryReadCaption(entries[index]) : String.Empty);
                // Floating pictures are made inline so each entry can be copied by its range and
                // later deleted through InlineShape.
                if (!entries[index].IsInline)
                {
                    SetInline(entries[index]);
                }
            }

            int columns = Math.Max(1, Math.Min(6, settings.Columns));
            int rows = (entries.Count + columns - 1) / columns;
            int rowsPerBand = settings.AddCaptions ? 2 : 1;
            // The table is inserted at the smallest captured position among the entries.
            int anchor = entries.Min(item => item.Position);
            WordRange range = null;
            Microsoft.Office.Interop.Word.Tables tables = null;
            WordTable table = null;

            try
            {
                range = document.Range(anchor, anchor);
                tables = document.Tables;
                table = tables.Add(
                    range,
                    rows * rowsPerBand,
                    columns,
                    Type.Missing,
                    Type.Missing);
                table.AllowAutoFit = true;
                table.AutoFitBehavior(
                    Microsoft.Office.Interop.Word.WdAutoFitBehavior.wdAutoFitWindow);
                ConfigureTableBorders(table, settings.ShowBorders);

                float availableWidth = CalculateCellPictureWidth(document, columns);
                float maximumWidth = settings.MaximumWidthCentimeters <= 0.0F
                    ? availableWidth
                    : Math.Min(availableWidth, CentimetersToPoints(settings.MaximumWidthCentimeters));

                for (int index = 0; index < entries.Count; index++)
                {
                    if (checkpoint != null)
                    {
                        checkpoint();
                    }

                    int itemRow = index / columns;
                    int itemColumn = (index % columns) + 1;
                    int pictureRow = (itemRow * rowsPerBand) + 1;
                    Microsoft.Office.Interop.Word.Cell cell = null;
                    WordRange cellRange = null;
                    WordRange sourceRange = null;
                    Microsoft.Office.Interop.Word.InlineShapes shapes = null;
                    Microsoft.Office.Interop.Word.InlineShape shape = null;

                    try
                    {
                        cell = table.Cell(pictureRow, itemColumn);
                        cell.VerticalAlignment =
                            Microsoft.Office.Interop.Word.WdCellVerticalAlignment.wdCellAlignVerticalCenter;
                        cellRange = cell.Range;
                        cellRange.End = Math.Max(cellRange.Start, cellRange.End - 1);
                        sourceRange = entries[index].GetRange();
                        // Copying FormattedText brings the picture into the cell with its
                        // formatting; the original stays in the text until the deletion pass
                        // below.
                        cellRange.FormattedText = sourceRange.FormattedText;
                        cellRange.ParagraphFormat.Alignment =
                            Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter;
                        cellRange.ParagraphFormat.FirstLineIndent = 0.0F;
                        shapes = cellRange.InlineShapes;
                        // The InlineShapes collection is 1-based; only the first picture in the
                        // cell is limited to the maximum width.
                        if (shapes.Count > 0)
                        {
                            shape = shapes[1];
                            shape.LockAspectRatio = MsoTriState.msoTrue;
                            if (shape.Width > maximumWidth)
                            {
                                shape.Width = maximumWidth;
                            }
                        }
                    }
                    finally
                    {
                        ComRelease.Final(shape);
                        ComRelease.Final(shapes);
                        ComRelease.Final(sourceRange);
                        ComRelease.Final(cellRange);
                        ComRelease.Final(cell);
                    }

                    if (settings.AddCaptions)
                    {
                        SetCaptionCell(table, pictureRow + 1, itemColumn, captions[index]);
                    }
                }

                // Originals are deleted only after every copy is placed, from the last entry to
                // the first.
                for (int index = entries.Count - 1; index >= 0; index--)
                {
                    if (checkpoint != null)
                    {
                        checkpoint();
                    }
                    entries[index].InlineShape.Delete();
                }

                SetRowsKeepTogether(table);
                // Returns the number of entries processed, not a count of cells that ended up
                // holding a picture.
                return entries.Count;
            }
            finally
            {
                ComRelease.Final(table);
                ComRelease.Final(tables);
                ComRelease.Final(range);
            }
        }

        /// <summary>
        /// Extensions accepted for insertion, compared ignoring case; this covers more formats than
        /// the compression service re-encodes.
        /// </summary>
        internal static bool IsSupportedImagePath(string path)
        {
            string extension = Path.GetExtension(path);
            return String.Equals(extension, ".jpg", StringComparison.OrdinalIgnoreCase) ||
                   String.Equals(extension, ".jpeg", StringComparison.OrdinalIgnoreCase) ||
                   String.Equals(extension, ".png", StringComparison.OrdinalIgnoreCase) ||
                   String.Equals(extension, ".bmp", StringComparison.OrdinalIgnoreCase) ||
                   String.Equals(extension, ".gif", StringComparison.OrdinalIgnoreCase) ||
                   String.Equals(extension, ".tif", StringComparison.OrdinalIgnoreCase) ||
                   String.Equals(extension, ".tiff", StringComparison.OrdinalIgnoreCase) ||
                   String.Equals(extension, ".emf", StringComparison.OrdinalIgnoreCase) ||
                   String.Equals(extension, ".wmf", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// One inch is 2.54 cm and 72 points, so 5 cm gives about 141.7 pt.
        /// </summary>
        internal static float CentimetersToPoints(float value)
        {
            return value * 72.0F / 2.54F;
        }

        /// <summary>
        /// Marks each main-story picture range as editable for everyone, selects all such ranges in
        /// one call, and removes the editors it added afterwards.
        /// </summary>
        private static void SelectAllInlinePictures(
            WordDocument document,
            int total,
            Action<int, int> progress)
        {
            Microsoft.Office.Interop.Word.InlineShapes shapes = null;
            object editorType = Microsoft.Office.Interop.Word.WdEditorType.wdEditorEveryone;
            // Adding editors changes the document, so its saved state is captured here and
            // restored at the end.
            bool savedState = document.Saved;
            List<Microsoft.Office.Interop.Word.Editor> addedTemporaryEditors =
                new List<Microsoft.Office.Interop.Word.Editor>();
            int selected = 0;

            try
            {
                shapes = document.InlineShapes;
                // Count is read each iteration.
                for (int index = 1; index <= shapes.Count; index++)
                {
                    Microsoft.Office.Interop.Word.InlineShape shape = null;
                    WordRange range = null;
                    Microsoft.Office.Interop.Word.Editors editors = null;
                    Microsoft.Office.Interop.Word.Editor temporary = null;
                    try
                    {
                        shape = shapes[index];
                        if (!IsPicture(shape.Type))
                        {
                            continue;
                        }

                        range = shape.Range;
                        if (range.StoryType != Microsoft.Office.Interop.Word.WdStoryType.wdMainTextStory)
                        {
                            continue;
                        }

                        editors = range.Editors;
                        int before = editors.Count;
                        temporary = editors.Add(ref editorType);
                        // Cleanup is needed only when Add actually created an editor; if the count
                        // did not grow, nothing new was added. An added editor is kept for cleanup.
                        if (editors.Count > before)
                        {
                            addedTemporaryEditors.Add(temporary);
                            temporary = null;
                        }
                        selected += 1;
                        if (progress != null)
                        {
                            progress(selected, total);
                        }
                    }
                    finally
                    {
                        ComRelease.Final(temporary);
                        ComRelease.Final(editors);
                        ComRelease.Final(range);
                        ComRelease.Final(shape);
                    }
                }

                // Selects every range editable by everyone, which also includes such ranges that
                // existed before this method.
                document.SelectAllEditableRanges(ref editorType);
            }
            finally
            {
                foreach (Microsoft.Office.Interop.Word.Editor added in addedTemporaryEditors)
                {
                    try
                    {
                        // This removes only the everyone-editor ranges added above, so ranges that
                        // existed before stay; a failure is only logged so the selection still
                        // stands.
                        added.Delete();
                    }
                    catch (Exception exception)
                    {
                        DiagnosticLog.Write(
                            "SelectAllPictures: temporary editor cleanup failed\r\n" + exception);
                    }
                    finally
                    {
                        ComRelease.Final(added);
                    }
                }

                ComRelease.Final(shapes);
                // The saved flag is restored only if the document was unchanged before; errors are
                // ignored.
                if (savedState)
                {
                    try
                    {
                        document.Saved = true;
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Entries take over the shape they wrap: shape is set to null after being added so the
        /// finally block does not release it.
        /// </summary>
        private static void CaptureInlineShapes(
            WordDocument document,
            PictureScope scope,
            bool hasSelection,
            int selectionStart,
            int selectionEnd,
            List<PictureToolEntry> entries)
        {
            Microsoft.Office.Interop.Word.InlineShapes shapes = null;
            try
            {
                shapes = document.InlineShapes;
                // The count is read once before the loop.
                int count = shapes.Count;
                for (int index = 1; index <= count; index++)
                {
                    Microsoft.Office.Interop.Word.InlineShape shape = null;
                    WordRange range = null;
                    try
                    {
                        shape = shapes[index];
                        if (!IsPicture(shape.Type))
                        {
                            // Released and nulled here, so the finally block releases only what is
                            // still held.
                            ComRelease.Final(shape);
                            shape = null;
                            continue;
                        }

                        range = shape.Range;
                        if (range.StoryType != Microsoft.Office.Interop.Word.WdStoryType.wdMainTextStory)
                        {
                            ComRelease.Final(shape);
                            shape = null;
                            continue;
                        }

                        if (scope == PictureScope.Selection &&
                            (!hasSelection ||
                             !Matches(range.Start, range.End, selectionStart, selectionEnd)))
                        {
                            ComRelease.Final(shape);
                            shape = null;
                            continue;
                        }

                        // An inline picture's position is the start of its own range.
                        entries.Add(new PictureToolEntry(shape, range.Start));
                        shape = null;
                    }
                    finally
                    {
                        ComRelease.Final(range);
                        ComRelease.Final(shape);
                    }
                }
            }
            finally
            {
                ComRelease.Final(shapes);
            }
        }

        /// <summary>
        /// The floating counterpart of CaptureInlineShapes: picture shapes anchored in the main
        /// story, matched against the selection by their anchor range.
        /// </summary>
        private static void CaptureFloatingShapes(
            WordDocument document,
            PictureScope scope,
            bool hasSelection,
            int selectionStart,
            int selectionEnd,
            List<PictureToolEntry> entries)
        {
            Microsoft.Office.Interop.Word.Shapes shapes = null;
            try
            {
                shapes = document.Shapes;
                int count = shapes.Count;
                for (int index = 1; index <= count; index++)
                {
                    Microsoft.Office.Interop.Word.Shape shape = null;
                    WordRange anchor = null;
                    try
                    {
                        shape = shapes[index];
                        // Uses the MsoShapeType overload; linked pictures count as pictures too.
                        if (!IsPicture(shape.Type))
                        {
                            continue;
                        }

                        // A floating shape's position and selection test use its anchor range, not
                        // where it is drawn.
                        anchor = shape.Anchor;
                        if (anchor.StoryType != Microsoft.Office.Interop.Word.WdStoryType.wdMainTextStory)
                        {
                            continue;
                        }

                        if (scope == PictureScope.Selection &&
                            (!hasSelection ||
                             !Matches(anchor.Start, anchor.End, selectionStart, selectionEnd)))
                        {
                            continue;
                        }

                        entries.Add(new PictureToolEntry(shape, anchor.Start));
                        shape = null;
                    }
                    finally
                    {
                        ComRelease.Final(anchor);
                        ComRelease.Final(shape);
                    }
                }
            }
            finally
            {
                ComRelease.Final(shapes);
            }
        }

        /// <summary>
        /// Counts the main story's inline and floating pictures by the rules the capture passes
        /// use; nothing is selected yet.
        /// </summary>
        private static PictureSelectionResult CountPictures(WordDocument document)
        {
            var result = new PictureSelectionResult();
            List<PictureToolEntry> entries = new List<PictureToolEntry>();
            try
            {
                // Document scope with no selection applies only the picture and main-story
                // filters, so the counts match what SelectAll would pick.
                CaptureInlineShapes(document, PictureScope.Document, false, 0, 0, entries);
                result.InlineCount = entries.Count;
                CaptureFloatingShapes(document, PictureScope.Document, false, 0, 0, entries);
                // Both passes append to one list, so the floating count is what the second pass
                // added.
                result.FloatingCount = entries.Count - result.InlineCount;
                return result;
            }
            finally
            {
                foreach (PictureToolEntry entry in entries)
                {
                    // The entries were needed only for counting, so each is disposed at once.
                    entry.Dispose();
                }
            }
        }

        /// <summary>
        /// Builds one native selection of the main story's floating pictures: the first picture
        /// replaces the selection and each later one is added to it.
        /// </summary>
        private static void SelectAllFloatingPictures(
            WordDocument document,
            int total,
            Action<int, int> progress)
        {
            List<PictureToolEntry> entries = new List<PictureToolEntry>();
            try
            {
                CaptureFloatingShapes(document, PictureScope.Document, false, 0, 0, entries);
                for (int index = 0; index < entries.Count; index++)
                {
                    // true replaces the current selection for the first picture; false extends it
                    // for the rest.
                    object replace = index == 0;
                    entries[index].Shape.Select(replace);
                    if (progress != null)
                    {
                        progress(index + 1, total);
                    }
                }
            }
            finally
            {
                foreach (PictureToolEntry entry in entries)
                {
                    entry.Dispose();
                }
            }
        }

        /// <summary>
        /// A caret matches a picture it touches: caret at 10 matches a picture spanning 10–11. A
        /// range must overlap: 5–10 does not match 10–11, since touching at the edge is not enough.
        /// </summary>
        private static bool Matches(int start, int end, int selectionStart, int selectionEnd)
        {
            if (selectionStart == selectionEnd)
            {
                return start <= selectionStart && end >= selectionStart;
            }
            return start < selectionEnd && end > selectionStart;
        }

        private static bool IsPicture(Microsoft.Office.Interop.Word.WdInlineShapeType type)
        {
            return type == Microsoft.Office.Interop.Word.WdInlineShapeType.wdInlineShapePicture ||
                   type == Microsoft.Office.Interop.Word.WdInlineShapeType.wdInlineShapeLinkedPicture;
        }

        private static bool IsPicture(Microsoft.Office.Core.MsoShapeType type)
        {
            return type == Microsoft.Office.Core.MsoShapeType.msoPicture ||
                   type == Microsoft.Office.Core.MsoShapeType.msoLinkedPicture;
        }

        private static Microsoft.Office.Interop.Word.WdColor ToWordColor(Color color)
        {
            return (Microsoft.Office.Interop.Word.WdColor)
                ((color.R) | (color.G << 8) | (color.B << 16));
        }

        /// <summary>
        /// Rounds up to the next step Word offers: 0.6 pt gives 0.75 pt, 1.2 pt gives 1.5 pt, and
        /// anything above 4.5 pt gives 6 pt.
        /// </summary>
        private static Microsoft.Office.Interop.Word.WdLineWidth ToBorderWidth(float points)
        {
            if (points <= 0.25F)
            {
                return Microsoft.Office.Interop.Word.WdLineWidth.wdLineWidth025pt;
            }
            if (points <= 0.5F)
            {
                return Microsoft.Office.Interop.Word.WdLineWidth.wdLineWidth050pt;
            }
            if (points <= 0.75F)
            {
                return Microsoft.Office.Interop.Word.WdLineWidth.wdLineWidth075pt;
            }
            if (points <= 1.0F)
            {
                return Microsoft.Office.Interop.Word.WdLineWidth.wdLineWidth100pt;
            }
            if (points <= 1.5F)
            {
                return Microsoft.Office.Interop.Word.WdLineWidth.wdLineWidth150pt;
            }
            if (points <= 2.25F)
            {
                return Microsoft.Office.Interop.Word.WdLineWidth.wdLineWidth225pt;
            }
            if (points <= 3.0F)
            {
                return Microsoft.Office.Interop.Word.WdLineWidth.wdLineWidth300pt;
            }
            if (points <= 4.5F)
            {
                return Microsoft.Office.Interop.Word.WdLineWidth.wdLineWidth450pt;
            }
            return Microsoft.Office.Interop.Word.WdLineWidth.wdLineWidth600pt;
        }

        private static void ConfigureTableBorders(WordTable table, bool showBorders)
        {
            Microsoft.Office.Interop.Word.Borders borders = null;
            try
            {
                borders = table.Borders;
                // Enable takes 1 or 0; without borders the line styles are left as they are.
                borders.Enable = showBorders ? 1 : 0;
                if (showBorders)
                {
                    borders.OutsideLineStyle =
                        Microsoft.Office.Interop.Word.WdLineStyle.wdLineStyleSingle;
                    borders.InsideLineStyle =
                        Microsoft.Office.Interop.Word.WdLineStyle.wdLineStyleSingle;
                    borders.OutsideLineWidth =
                        Microsoft.Office.Interop.Word.WdLineWidth.wdLineWidth050pt;
                    borders.InsideLineWidth =
                        Microsoft.Office.Interop.Word.WdLineWidth.wdLineWidth050pt;
                }
            }
            finally
            {
                ComRelease.Final(borders);
            }
        }

        /// <summary>
        /// Example: a 595 pt page with 90 pt margins leaves 415 pt, so 3 columns give 415/3 − 10 ≈
        /// 128 pt. The text width never drops below 72 pt and the result never below 24 pt.
        /// </summary>
        private static float CalculateCellPictureWidth(WordDocument document, int columns)
        {
            Microsoft.Office.Interop.Word.PageSetup setup = null;
            try
            {
                setup = document.PageSetup;
                float contentWidth = Math.Max(
                    72.0F,
                    setup.PageWidth - setup.LeftMargin - setup.RightMargin);
                return Math.Max(24.0F, (contentWidth / Math.Max(1, columns)) - 10.0F);
            }
            finally
            {
                ComRelease.Final(setup);
            }
        }

        private static void SetCaptionCell(WordTable table, int row, int column, string text)
        {
            Microsoft.Office.Interop.Word.Cell cell = null;
            WordRange range = null;
            try
            {
                cell = table.Cell(row, column);
                range = cell.Range;
                // Excludes the end-of-cell mark as in the picture cells.
                range.End = Math.Max(range.Start, range.End - 1);
                range.Text = text ?? String.Empty;
                range.ParagraphFormat.Alignment =
                    Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter;
                range.ParagraphFormat.FirstLineIndent = 0.0F;
                range.ParagraphFormat.LeftIndent = 0.0F;
                range.ParagraphFormat.RightIndent = 0.0F;
                float size = range.Font.Size;
                // A size outside 5–100 pt (exclusive) falls back to 10.5 pt; otherwise the caption
                // goes one step smaller.
                range.Font.Size = size > 5.0F && size < 100.0F
                    ? GetNextSmallerChineseFontSize(size)
                    : 10.5F;
            }
            finally
            {
                ComRelease.Final(range);
                ComRelease.Final(cell);
            }
        }

        private static void SetRowsKeepTogether(WordTable table)
        {
            Microsoft.Office.Interop.Word.Rows rows = null;
            try
            {
                rows = table.Rows;
                // 0 means false: no row may break across a page.
                rows.AllowBreakAcrossPages = 0;
            }
            finally
            {
                ComRelease.Final(rows);
            }
        }

        private static string TryReadCaption(PictureToolEntry entry)
        {
            WordRange range = null;
            WordRange first = null;
            Microsoft.Office.Interop.Word.Paragraphs paragraphs = null;
            Microsoft.Office.Interop.Word.Paragraph paragraph = null;
            try
            {
                range = entry.GetRange();
                paragraphs = range.Paragraphs;
                paragraph = paragraphs[1];
                first = paragraph.Range;
                string text = (first.Text ?? String.Empty)
                    .Replace("\r", String.Empty)
                    .Replace("\u0007", String.Empty)
                    .Replace("\u0001", String.Empty)
                    .Trim();
                return text.Length <= 80 ? text : String.Empty;
            }
            catch
            {
                return String.Empty;
            }
            finally
            {
                ComRelease.Final(first);
                ComRelease.Final(paragraph);
                ComRelease.Final(paragraphs);
                ComRelease.Final(range);
            }
        }

        /// <summary>
        /// The table is ordered largest first, and a size within 0.1 of a step counts as that step.
        /// For example 12 gives 10.5, 11 gives 9, and 5 stays 5; anything below every step drops by
        /// 1 pt but not below 5.
        /// </summary>
        private static float GetNextSmallerChineseFontSize(float current)
        {
            float[] sizes = new float[]
            {
                42.0F, 36.0F, 26.0F, 24.0F, 22.0F, 18.0F,
                16.0F, 15.0F, 14.0F, 12.0F,
                10.5F, 9.0F, 7.5F, 6.5F, 5.5F, 5.0F
            };

            for (int index = 0; index < sizes.Length; index++)
            {
                if (current >= sizes[index] - 0.1F)
                {
                    return index + 1 < sizes.Length
                        ? sizes[index + 1]
                        : sizes[index];
                }
            }
            return Math.Max(5.0F, current - 1.0F);
        }

        /// <summary>
        /// When photo.png exists, photo-2.png, photo-3.png and so on are tried in turn until a free
        /// name is found.
        /// </summary>
        private static string GetUniquePath(string candidate, out bool renamed)
        {
            if (!File.Exists(candidate))
            {
                renamed = false;
                return candidate;
            }

            renamed = true;
            string directory = Path.GetDirectoryName(candidate);
            string extension = Path.GetExtension(candidate);
            string fileName = Path.GetFileNameWithoutExtension(candidate);
            for (int number = 2; number < int.MaxValue; number++)
            {
                string path = Path.Combine(directory, fileName + "-" + number + extension);
                if (!File.Exists(path))
                {
                    return path;
                }
            }

            throw new IOException("无法生成不重复的图片文件名。");
        }
    }
}
