/*
 * Shrinks the JPEG and PNG parts of a word-processing package into a new file and reports counts
 * for the caller. Analyze opens the package read-only and only tallies its media parts. Compress
 * first maps each media part to its largest displayed size (ReadDisplaySizes), then re-encodes
 * each supported picture (Recompress). It keeps only results that came out smaller, in a map keyed
 * by part name. WritePackage then copies the whole archive into a temporary file, swapping in
 * those bytes, and the file is moved onto the output path. PictureCompressionSettings turns a mode
 * into a target DPI and JPEG quality; the analysis and result classes carry the counts back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace PrideDor.WordAddIn.Services
{
    /// <summary>
    /// Compresses the JPEG and PNG media of a saved .docx/.docm package into a separate copy. The
    /// document XML tells how large each picture is shown; a picture is resampled to the target
    /// DPI at that size (or kept at its pixel size when no drawing gives one), re-encoded, and
    /// replaced only when it came out smaller. Every other part is copied unchanged.
    /// </summary>
    internal sealed class PictureCompressionService
    {
        /// <summary>
        /// Matched case-insensitively as a prefix, so parts in subfolders below it also count as
        /// media.
        /// </summary>
        private const string MediaFolder = "word/media/";
        /// <summary>
        /// Drawing extents are in EMU; for example a wp:extent cx of 2743200 is 3 inches.
        /// </summary>
        private const double EmuPerInch = 914400.0;
        /// <summary>
        /// These four namespaces match wp:inline/anchor/extent, a:blip/srcRect, the r:embed
        /// attribute and the Relationship elements of .rels parts.
        /// </summary>
        private static readonly XNamespace Wp = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
        private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
        private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private static readonly XNamespace PackageRelationships = "http://schemas.openxmlformats.org/package/2006/relationships";

        /// <summary>
        /// A null path yields an empty extension and so false; the comparison ignores case, so
        /// "REPORT.DOCX" passes.
        /// </summary>
        internal static bool IsSupportedDocumentPath(string path)
        {
            string extension = Path.GetExtension(path ?? string.Empty);
            return string.Equals(extension, ".docx", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".docm", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Counts the package's media: JPEG and PNG as supported (with their bytes), anything else
        /// as unsupported, summarised by extension, e.g. "EMF 2 张，GIF 1 张".
        /// </summary>
        internal PictureCompressionAnalysis Analyze(string packagePath)
        {
            // Whitespace-only paths are rejected with ArgumentNullException as well, not only
            // null.
            if (string.IsNullOrWhiteSpace(packagePath))
            {
                throw new ArgumentNullException(nameof(packagePath));
            }

            // DocumentBytes is the size of the whole file on disk, read before the archive is
            // opened, so a missing file fails here.
            var analysis = new PictureCompressionAnalysis { DocumentBytes = new FileInfo(packagePath).Length };
            // Keys are upper-cased below and the dictionary is sorted, so the summary lists kinds
            // alphabetically with each kind once.
            var unsupported = new SortedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Sharing ReadWrite and Delete lets the package be read while another process, such as
            // Word, still holds it open.
            using (FileStream stream = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read, false))
            {
                foreach (ZipArchiveEntry entry in archive.Entries.Where(IsMediaEntry))
                {
                    analysis.PictureCount++;
                    if (GetFormat(entry.Name) != null)
                    {
                        analysis.SupportedCount++;
                        // ZipArchiveEntry.Length is the uncompressed size, so PictureBytes can
                        // exceed the share the pictures take in DocumentBytes.
                        analysis.PictureBytes += entry.Length;
                        continue;
                    }

                    analysis.UnsupportedCount++;
                    // For example "image3.gif" gives "GIF"; an entry without an extension gives an
                    // empty kind, replaced by a fixed label on the next line.
                    string kind = Path.GetExtension(entry.Name).TrimStart('.').ToUpperInvariant();
                    kind = kind.Length == 0 ? "无扩展名" : kind;
                    unsupported[kind] = unsupported.TryGetValue(kind, out int count) ? count + 1 : 1;
                }
            }

            // With no unsupported media the dictionary is empty and the summary is an empty
            // string.
            analysis.UnsupportedSummary = string.Join("，", unsupported.Select(item => item.Key + " " + item.Value.ToString() + " 张"));
            return analysis;
        }

        /// <summary>
        /// Writes the compressed copy to a temporary file beside outputPath and moves it there only
        /// at the end, so a failure or a cancellation thrown by the progress callback leaves no
        /// partial output. A picture that cannot be decoded is counted as failed and copied as is.
        /// </summary>
        internal PictureCompressionResult Compress(string sourcePath, string outputPath, PictureCompressionSettings settings, Action<int, int, string> progress)
        {
            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                throw new ArgumentNullException(nameof(sourcePath));
            }
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                throw new ArgumentNullException(nameof(outputPath));
            }
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            // BeforeBytes is taken from the source before anything is written, so it is unaffected
            // by outputPath being the same folder.
            var result = new PictureCompressionResult { OutputPath = outputPath, BeforeBytes = new FileInfo(sourcePath).Length };
            var failures = new List<string>();
            // The temporary file sits in the output folder so the final File.Move stays on the
            // same volume; the GUID keeps concurrent runs from picking the same name.
            string tempPath = Path.Combine(
                Path.GetDirectoryName(Path.GetFullPath(outputPath)),
                "~" + Path.GetFileName(outputPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            // Set only after the move succeeds; the finally block uses it to decide whether a
            // leftover temporary file must be deleted.
            bool moved = false;
            try
            {
                int mediaCount;
                using (FileStream stream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (ZipArchive source = new ZipArchive(stream, ZipArchiveMode.Read, false))
                {
                    // Materialised so the count is known up front for the progress callback and
                    // the loop can index by position.
                    List<ZipArchiveEntry> media = source.Entries.Where(IsMediaEntry).ToList();
                    mediaCount = media.Count;
                    if (progress != null)
                    {
                        progress(0, mediaCount, "正在读取图片在文档中的显示尺寸");
                    }

                    // Display sizes are read once for all parts before any picture is processed;
                    // the map is keyed by full part name ignoring case.
                    Dictionary<string, DisplaySize> displaySizes = ReadDisplaySizes(source);
                    // Keyed by entry.FullName with ordinal comparison; WritePackage looks entries
                    // up by the same FullName, so the key must be copied exactly.
                    var replacements = new Dictionary<string, byte[]>(StringComparer.Ordinal);
                    for (int index = 0; index < mediaCount; index++)
                    {
                        ZipArchiveEntry entry = media[index];
                        ImageFormat format = GetFormat(entry.Name);
                        if (format != null)
                        {
                            result.SupportedCount++;
                            try
                            {
                                byte[] original;
                                using (Stream input = entry.Open())
                                using (MemoryStream buffer = new MemoryStream())
                                {
                                    // The whole picture is buffered because Recompress works on a
                                    // byte array and the sizes must be compared afterwards.
                                    input.CopyTo(buffer);
                                    original = buffer.ToArray();
                                }

                                // A part with no drawing leaves displaySize null, and Recompress
                                // then keeps the pixel dimensions and only re-encodes.
                                displaySizes.TryGetValue(entry.FullName, out DisplaySize displaySize);
                                byte[] compressed = Recompress(original, format, displaySize, settings);
                                // Only a strictly smaller result is kept; an equal or larger one
                                // leaves the original in place and is later counted as skipped.
                                if (compressed.Length < original.Length)
                                {
                                    replacements[entry.FullName] = compressed;
                                    result.CompressedCount++;
                                }
                            }
                            catch (Exception exception) when (exception is ArgumentException || exception is ExternalException || exception is OutOfMemoryException || exception is InvalidDataException)
                            {
                                // GDI+ reports undecodable data with these; the picture stays as
                                // it was and the run goes on.
                                result.FailedCount++;
                                failures.Add(entry.Name + "：" + exception.Message);
                            }
                        }

                        // Called outside the per-picture handler, so a cancellation thrown here
                        // ends the whole run.
                        if (progress != null)
                        {
                            progress(index + 1, mediaCount, "正在压缩图片 " + (index + 1).ToString() + " / " + mediaCount.ToString());
                        }
                    }

                    if (progress != null)
                    {
                        progress(mediaCount, mediaCount, "正在写入压缩副本");
                    }

                    WritePackage(source, tempPath, replacements);
                }

                // File.Move throws if the destination exists, so an earlier output file is deleted
                // first.
                if (File.Exists(outputPath))
                {
                    File.Delete(outputPath);
                }

                File.Move(tempPath, outputPath);
                moved = true;
                result.AfterBytes = new FileInfo(outputPath).Length;
                // Skipped covers everything neither compressed nor failed, including unsupported
                // formats: 10 media with 6 compressed and 1 failed gives 3 skipped.
                result.SkippedCount = mediaCount - result.CompressedCount - result.FailedCount;
                result.FailureMessages = failures.AsReadOnly();
                return result;
            }
            finally
            {
                // Only reached without a successful move; IO and access errors are swallowed so
                // the original exception is what propagates.
                if (!moved)
                {
                    try
                    {
                        if (File.Exists(tempPath))
                        {
                            File.Delete(tempPath);
                        }
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// "word/media/image1.png" qualifies; the folder entry "word/media/" has an empty Name and
        /// is excluded.
        /// </summary>
        private static bool IsMediaEntry(ZipArchiveEntry entry)
        {
            return entry.FullName.StartsWith(MediaFolder, StringComparison.OrdinalIgnoreCase) &&
                   !string.IsNullOrWhiteSpace(entry.Name);
        }

        /// <summary>
        /// The encoder a supported picture is written back with, by extension; null for anything
        /// that is not JPEG or PNG.
        /// </summary>
        private static ImageFormat GetFormat(string name)
        {
            // Compared lower-cased, so ".JPG" and ".jpg" both select JPEG; a null name becomes
            // empty and returns null.
            switch (Path.GetExtension(name ?? string.Empty).ToLowerInvariant())
            {
                case ".jpg":
                case ".jpeg":
                case ".jpe":
                case ".jfif":
                    return ImageFormat.Jpeg;
                case ".png":
                    return ImageFormat.Png;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Scales the picture down to the pixels the target DPI needs at its displayed size (the
        /// larger of the two axis ratios, so a stretched picture keeps enough on both axes; never
        /// up) and encodes it in its own format, JPEG at the settings' quality. A resampled
        /// picture is tagged with the resolution it now has at that displayed size.
        /// </summary>
        private static byte[] Recompress(byte[] original, ImageFormat format, DisplaySize displaySize, PictureCompressionSettings settings)
        {
            // The input stream must outlive the Image, which the nested using blocks guarantee;
            // both flags ask GDI+ to use embedded colour management and validate the data.
            using (MemoryStream input = new MemoryStream(original))
            using (Image image = Image.FromStream(input, true, true))
            {
                int width = image.Width;
                int height = image.Height;
                int targetWidth = width;
                int targetHeight = height;
                // A picture with no stored resolution is treated as 96 DPI so the tag written
                // below is never zero.
                float horizontalDpi = image.HorizontalResolution > 0f ? image.HorizontalResolution : 96f;
                float verticalDpi = image.VerticalResolution > 0f ? image.VerticalResolution : 96f;
                if (displaySize != null && settings.TargetDpi > 0)
                {
                    double displayWidthInches = displaySize.WidthEmu / EmuPerInch;
                    double displayHeightInches = displaySize.HeightEmu / EmuPerInch;
                    // Example at 220 DPI: a 3000×2000 px picture shown at 3×2 in gives 660/3000
                    // and 440/2000, both 0.22, so it becomes 660×440. Shown at 3×1 in, the ratios
                    // are 0.22 and 0.11, and the larger, 0.22, still wins.
                    double scale = Math.Max(
                        displayWidthInches * settings.TargetDpi / width,
                        displayHeightInches * settings.TargetDpi / height);
                    // A ratio of 1 or more would need upsampling, so the picture keeps its pixel
                    // size and resolution.
                    if (scale < 1.0)
                    {
                        // The small allowance keeps rounding noise from adding a pixel.
                        targetWidth = Math.Max(1, (int)Math.Ceiling(width * scale - 0.001));
                        targetHeight = Math.Max(1, (int)Math.Ceiling(height * scale - 0.001));
                        // The new DPI follows from the pixel count over the shown inches: 660 px
                        // across 3 in gives 220.
                        horizontalDpi = (float)(targetWidth / displayWidthInches);
                        verticalDpi = (float)(targetHeight / displayHeightInches);
                    }
                }

                // Formats are compared by their Guid.
                bool jpeg = format.Guid == ImageFormat.Jpeg.Guid;
                // JPEG is written without alpha in 24-bit RGB; PNG uses 32-bit ARGB to keep
                // transparency, so a paletted PNG can grow and then fails the size check.
                using (Bitmap bitmap = new Bitmap(targetWidth, targetHeight, jpeg ? PixelFormat.Format24bppRgb : PixelFormat.Format32bppArgb))
                {
                    // The resolution tag is written into the encoded file along with the pixels.
                    bitmap.SetResolution(horizontalDpi, verticalDpi);
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                    using (ImageAttributes attributes = new ImageAttributes())
                    {
                        // Source copy keeps PNG transparency as it is; flipped tiling keeps the
                        // bicubic filter from darkening the edges.
                        graphics.CompositingMode = CompositingMode.SourceCopy;
                        graphics.CompositingQuality = CompositingQuality.HighQuality;
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        attributes.SetWrapMode(WrapMode.TileFlipXY);
                        // The full source pixel rectangle is drawn into the full target rectangle,
                        // so the picture is scaled and not cropped.
                        graphics.DrawImage(image, new Rectangle(0, 0, targetWidth, targetHeight), 0, 0, width, height, GraphicsUnit.Pixel, attributes);
                    }

                    // An EXIF orientation tag decides how the picture is shown, so it is carried
                    // over.
                    if (Array.IndexOf(image.PropertyIdList, 0x0112) >= 0)
                    {
                        // Only the orientation property is copied; other metadata of the source is
                        // not carried into the new file.
                        bitmap.SetPropertyItem(image.GetPropertyItem(0x0112));
                    }

                    using (MemoryStream output = new MemoryStream())
                    {
                        if (jpeg)
                        {
                            ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().First(item => item.FormatID == ImageFormat.Jpeg.Guid);
                            using (EncoderParameters parameters = new EncoderParameters(1))
                            {
                                // Quality is clamped to 1–100, so 0 becomes 1 and 120 becomes 100.
                                parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Math.Max(1, Math.Min(100, settings.JpegQuality)));
                                bitmap.Save(output, codec, parameters);
                            }
                        }
                        else
                        {
                            // PNG is written with the default encoder and no quality parameter.
                            bitmap.Save(output, ImageFormat.Png);
                        }

                        return output.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Maps each media part to the largest size it is shown at, in EMU: the wp:extent of every
        /// drawing whose a:blip embeds it through the relationships of the part holding the
        /// drawing. A crop (a:srcRect) widens the size to that of the whole picture. Media shown
        /// only in other ways (VML, for instance) get no entry and keep their pixel size.
        /// </summary>
        private static Dictionary<string, DisplaySize> ReadDisplaySizes(ZipArchive archive)
        {
            // Keys are resolved part names such as "word/media/image1.png", compared ignoring
            // case.
            var sizes = new Dictionary<string, DisplaySize>(StringComparer.OrdinalIgnoreCase);
            foreach (ZipArchiveEntry part in archive.Entries)
            {
                // Only XML parts can hold drawings; .rels files end in ".rels" and are skipped
                // here.
                if (!part.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // For "word/document.xml" the folder is "word/", the base for relative targets and
                // for the _rels lookup.
                string folder = part.FullName.Substring(0, part.FullName.Length - part.Name.Length);
                // For "word/document.xml" this is "word/_rels/document.xml.rels"; a part without
                // one cannot reference images and is skipped.
                ZipArchiveEntry relationshipsEntry = archive.GetEntry(folder + "_rels/" + part.Name + ".rels");
                if (relationshipsEntry == null)
                {
                    continue;
                }

                var targets = new Dictionary<string, string>(StringComparer.Ordinal);
                using (Stream stream = relationshipsEntry.Open())
                {
                    foreach (XElement relationship in XDocument.Load(stream).Descendants(PackageRelationships + "Relationship"))
                    {
                        string id = (string)relationship.Attribute("Id");
                        string type = (string)relationship.Attribute("Type") ?? string.Empty;
                        string target = (string)relationship.Attribute("Target");
                        // Only internal image relationships count; external (linked) images and
                        // other relationship types are ignored.
                        if (id == null || target == null || !type.EndsWith("/image", StringComparison.Ordinal) ||
                            string.Equals((string)relationship.Attribute("TargetMode"), "External", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        targets[id] = ResolvePartName(folder, target);
                    }
                }

                // A part with no image relationships is never parsed, which avoids loading every
                // XML part.
                if (targets.Count == 0)
                {
                    continue;
                }

                XDocument xml;
                using (Stream stream = part.Open())
                {
                    xml = XDocument.Load(stream);
                }

                // Descendants finds inline and anchored drawings at any depth, including those
                // inside tables and text boxes.
                foreach (XElement drawing in xml.Descendants().Where(item => item.Name == Wp + "inline" || item.Name == Wp + "anchor"))
                {
                    XElement extent = drawing.Element(Wp + "extent");
                    // A drawing with a missing, unparsable or non-positive extent gives no size.
                    if (extent == null ||
                        !long.TryParse((string)extent.Attribute("cx"), out long cx) ||
                        !long.TryParse((string)extent.Attribute("cy"), out long cy) ||
                        cx <= 0 || cy <= 0)
                    {
                        continue;
                    }

                    // Every blip under the drawing receives that drawing's extent, so several
                    // pictures in one group or canvas each get the whole size.
                    foreach (XElement blip in drawing.Descendants(A + "blip"))
                    {
                        string id = (string)blip.Attribute(R + "embed");
                        if (id == null || !targets.TryGetValue(id, out string mediaName))
                        {
                            continue;
                        }

                        // srcRect is a sibling of the blip inside its fill element.
                        XElement crop = blip.Parent == null ? null : blip.Parent.Element(A + "srcRect");
                        // With cx 2743200 (3 in) and l=r=25000 only half the width shows, so the
                        // whole picture is 5486400 EMU, 6 in wide.
                        double width = cx / VisibleFraction(crop, "l", "r");
                        double height = cy / VisibleFraction(crop, "t", "b");
                        // A picture used several times keeps the per-axis maximum, so width and
                        // height may come from different drawings.
                        if (sizes.TryGetValue(mediaName, out DisplaySize known))
                        {
                            known.WidthEmu = Math.Max(known.WidthEmu, width);
                            known.HeightEmu = Math.Max(known.HeightEmu, height);
                        }
                        else
                        {
                            sizes.Add(mediaName, new DisplaySize { WidthEmu = width, HeightEmu = height });
                        }
                    }
                }
            }

            return sizes;
        }

        /// <summary>
        /// The shown share of one axis after a crop, from the a:srcRect offsets in thousandths of a
        /// percent (100000 is the whole picture); 1 without a crop, never below 1 %.
        /// </summary>
        private static double VisibleFraction(XElement crop, string first, string second)
        {
            if (crop == null)
            {
                return 1.0;
            }

            // Missing or unparsable attributes leave the offset at 0, i.e. no crop on that side.
            int.TryParse((string)crop.Attribute(first), out int start);
            int.TryParse((string)crop.Attribute(second), out int end);
            // The 0.01 floor keeps the caller's division finite when crops add up to 100000 or
            // more; for example l=r=60000 yields 0.01 rather than a negative fraction.
            return Math.Max(0.01, 1.0 - (start + end) / 100000.0);
        }

        /// <summary>
        /// Resolves a relationship target against the folder of the part that holds it, e.g.
        /// "media/image1.png" from "word/" gives "word/media/image1.png"; "/" makes it absolute.
        /// </summary>
        private static string ResolvePartName(string folder, string target)
        {
            var segments = new List<string>();
            // "/word/media/a.png" drops the slash; a relative "media/a.png" from "word/" becomes
            // "word/media/a.png".
            string path = target.StartsWith("/", StringComparison.Ordinal) ? target.Substring(1) : folder + target;
            foreach (string segment in path.Split('/'))
            {
                // ".." removes the previous segment: "word/" plus "../media/a.png" gives
                // "media/a.png"; surplus ".." at the root is ignored.
                if (segment == "..")
                {
                    if (segments.Count > 0)
                    {
                        segments.RemoveAt(segments.Count - 1);
                    }
                }
                else if (segment.Length > 0 && segment != ".")
                {
                    segments.Add(segment);
                }
            }

            return string.Join("/", segments);
        }

        /// <summary>
        /// Copies every entry in its order, with its name and time, writing the replacement bytes
        /// for the media that got smaller.
        /// </summary>
        private static void WritePackage(ZipArchive source, string path, IDictionary<string, byte[]> replacements)
        {
            // CreateNew throws if the temporary file already exists instead of overwriting it.
            using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (ZipArchive target = new ZipArchive(stream, ZipArchiveMode.Create, false))
            {
                foreach (ZipArchiveEntry entry in source.Entries)
                {
                    // Every entry is deflated again at Optimal level, so even unchanged parts may
                    // take a different size than in the source.
                    ZipArchiveEntry copy = target.CreateEntry(entry.FullName, CompressionLevel.Optimal);
                    copy.LastWriteTime = entry.LastWriteTime;
                    using (Stream output = copy.Open())
                    {
                        if (replacements.TryGetValue(entry.FullName, out byte[] bytes))
                        {
                            output.Write(bytes, 0, bytes.Length);
                            // The continue still disposes the entry stream through the using block
                            // before the next entry.
                            continue;
                        }

                        using (Stream input = entry.Open())
                        {
                            input.CopyTo(output);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Kept mutable so a repeated picture widens its stored size in place.
        /// </summary>
        private sealed class DisplaySize
        {
            internal double WidthEmu { get; set; }
            internal double HeightEmu { get; set; }
        }
    }

    /// <summary>
    /// A mode maps to a target DPI for resampling and a quality for JPEG encoding; PNG uses only
    /// the DPI.
    /// </summary>
    internal sealed class PictureCompressionSettings
    {
        internal PictureCompressionMode Mode { get; set; }

        internal int TargetDpi { get; set; }

        internal int JpegQuality { get; set; }

        /// <summary>
        /// HighQuality gives 300 DPI / 90, SmallFile 150 DPI / 70, and any other mode 220 DPI / 82.
        /// </summary>
        internal static PictureCompressionSettings Create(PictureCompressionMode mode)
        {
            switch (mode)
            {
                case PictureCompressionMode.HighQuality:
                    return new PictureCompressionSettings
                    {
                        Mode = mode,
                        TargetDpi = 300,
                        JpegQuality = 90
                    };
                case PictureCompressionMode.SmallFile:
                    return new PictureCompressionSettings
                    {
                        Mode = mode,
                        TargetDpi = 150,
                        JpegQuality = 70
                    };
                default:
                    return new PictureCompressionSettings
                    {
                        Mode = mode,
                        TargetDpi = 220,
                        JpegQuality = 82
                    };
            }
        }
    }

    /// <summary>
    /// PictureCount equals SupportedCount plus UnsupportedCount; PictureBytes counts uncompressed
    /// bytes of supported pictures only.
    /// </summary>
    internal sealed class PictureCompressionAnalysis
    {
        internal long DocumentBytes { get; set; }

        internal long PictureBytes { get; set; }

        internal int PictureCount { get; set; }

        internal int SupportedCount { get; set; }

        internal int UnsupportedCount { get; set; }

        internal string UnsupportedSummary { get; set; }
    }

    /// <summary>
    /// After a run, CompressedCount, SkippedCount and FailedCount add up to the number of media
    /// parts, which may exceed SupportedCount.
    /// </summary>
    internal sealed class PictureCompressionResult
    {
        internal string OutputPath { get; set; }

        internal long BeforeBytes { get; set; }

        internal long AfterBytes { get; set; }

        internal int SupportedCount { get; set; }

        internal int CompressedCount { get; set; }

        internal int SkippedCount { get; set; }

        internal int FailedCount { get; set; }

        internal IReadOnlyList<string> FailureMessages { get; set; }
    }
}
