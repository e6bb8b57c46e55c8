/*
 * Keeps style presets as pairs of files directly under one root directory: an {id}.preset.xml
 * metadata file and an {id}.reference{ext} copy of the source document. Save reuses the id of any
 * preset with the same full source path, copies the reference through a temporary file, writes the
 * metadata the same way, then removes an older reference whose name changed. LoadAll reads every
 * metadata file, drops invalid presets and presets whose reference copy is gone, and sorts the
 * newest first. Delete and Rename find the metadata by id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace PrideDor.WordAddIn.Services
{
    internal sealed class StylePreset
    {
        internal string Id { get; set; }
        internal string Name { get; set; }
        internal string SourcePath { get; set; }
        internal string ReferencePath { get; set; }
        internal DateTime UpdatedLocal { get; set; }
        internal IReadOnlyList<string> StyleNames { get; set; }
    }

    internal sealed class StylePresetStore
    {
        /// <summary>
        /// All metadata and reference files sit directly in this folder; no subdirectories are
        /// searched.
        /// </summary>
        private readonly string rootDirectory;

        internal StylePresetStore()
            : this(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PrideDor",
                "StylePresets"))
        {
        }

        internal StylePresetStore(string rootDirectory)
        {
            if (string.IsNullOrWhiteSpace(rootDirectory))
            {
                throw new ArgumentException("预设目录不能为空。", "rootDirectory");
            }
            this.rootDirectory = rootDirectory;
        }

        /// <summary>
        /// A missing directory gives an empty list and is not created here.
        /// </summary>
        internal IReadOnlyList<StylePreset> LoadAll()
        {
            if (!Directory.Exists(rootDirectory))
            {
                return Array.AsReadOnly(new StylePreset[0]);
            }

            List<StylePreset> result = new List<StylePreset>();
            foreach (string metadataPath in Directory.GetFiles(
                rootDirectory,
                "*.preset.xml",
                SearchOption.TopDirectoryOnly))
            {
                try
                {
                    StylePreset preset = Read(metadataPath);
                    // Presets whose reference copy no longer exists are silently left out.
                    if (preset != null && File.Exists(preset.ReferencePath))
                    {
                        result.Add(preset);
                    }
                }
                catch (Exception ex) when (
                    ex is IOException
                    || ex is UnauthorizedAccessException
                    || ex is XmlException
                    || ex is FormatException)
                {
                    // 单个坏预设不应影响其它预设使用。
                }
            }
            // Sorts by update time, newest first; List.Sort is unstable, so equal timestamps have
            // no fixed order.
            result.Sort((left, right) => right.UpdatedLocal.CompareTo(left.UpdatedLocal));
            return result.AsReadOnly();
        }

        /// <summary>
        /// The path and the names are validated before the directory is created, so invalid input
        /// leaves the disk untouched.
        /// </summary>
        internal StylePreset Save(string sourcePath, IReadOnlyList<string> selectedStyleNames)
        {
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            {
                throw new ArgumentException("参考文件不存在。", "sourcePath");
            }

            IReadOnlyList<string> names = NormalizeNames(selectedStyleNames);
            Directory.CreateDirectory(rootDirectory);
            string fullSourcePath = Path.GetFullPath(sourcePath);
            // Matching on the full source path, case-insensitively, means saving the same file
            // again updates that preset under the same id instead of adding one.
            StylePreset existing = LoadAll().FirstOrDefault(item =>
                string.Equals(item.SourcePath, fullSourcePath, StringComparison.OrdinalIgnoreCase));
            string id = existing == null ? Guid.NewGuid().ToString("N") : existing.Id;
            // Example: id "abc" and source extension ".DOCX" give the reference file
            // "abc.reference.docx".
            string extension = Path.GetExtension(sourcePath).ToLowerInvariant();
            string referenceFileName = id + ".reference" + extension;
            string referencePath = Path.Combine(rootDirectory, referenceFileName);
            // The reference copy is written before the metadata, so if copying fails the previous
            // metadata still stands.
            CopyFileAtomically(sourcePath, referencePath);

            StylePreset preset = new StylePreset
            {
                Id = id,
                Name = Path.GetFileNameWithoutExtension(sourcePath),
                SourcePath = fullSourcePath,
                ReferencePath = referencePath,
                UpdatedLocal = DateTime.Now,
                StyleNames = names
            };
            SaveMetadata(preset);

            // The old reference is deleted only when its file name differs, which happens when the
            // extension changed for the same id. A same-named file has already been overwritten by
            // the copy.
            if (existing != null
                && !string.Equals(existing.ReferencePath, referencePath, StringComparison.OrdinalIgnoreCase)
                && File.Exists(existing.ReferencePath))
            {
                File.Delete(existing.ReferencePath);
            }
            return preset;
        }

        /// <summary>
        /// A null preset or a blank id does nothing. The reference file is deleted only when it
        /// resolves inside the root, so a path elsewhere is left alone.
        /// </summary>
        internal void Delete(StylePreset preset)
        {
            if (preset == null || string.IsNullOrWhiteSpace(preset.Id))
            {
                return;
            }
            string metadata = GetMetadataPath(preset.Id);
            if (File.Exists(metadata))
            {
                File.Delete(metadata);
            }
            if (!string.IsNullOrWhiteSpace(preset.ReferencePath)
                && File.Exists(preset.ReferencePath)
                && IsUnderRoot(preset.ReferencePath))
            {
                File.Delete(preset.ReferencePath);
            }
        }

        /// <summary>
        /// The name must be 1 to 80 characters after trimming. The preset passed in is changed in
        /// place and its metadata rewritten; UpdatedLocal is not touched, so sort order stays the
        /// same.
        /// </summary>
        internal void Rename(StylePreset preset, string newName)
        {
            if (preset == null)
            {
                throw new ArgumentNullException("preset");
            }
            string trimmed = newName == null
                ? string.Empty
                : newName.Trim();
            if (trimmed.Length == 0)
            {
                throw new ArgumentException("预设名称不能为空。", "newName");
            }
            if (trimmed.Length > 80)
            {
                throw new ArgumentException("预设名称不能超过 80 个字符。", "newName");
            }
            preset.Name = trimmed;
            SaveMetadata(preset);
        }

        /// <summary>
        /// Returns null for a wrong root element, a blank id or referenceFile, a referenceFile with
        /// a directory part, or no usable style names. An unparsable date throws FormatException,
        /// which LoadAll catches.
        /// </summary>
        private StylePreset Read(string metadataPath)
        {
            XElement metadata = XDocument.Load(metadataPath, LoadOptions.None).Root;
            if (metadata == null || metadata.Name != "StylePreset")
            {
                return null;
            }

            string id = (string)metadata.Attribute("id");
            string referenceFile = (string)metadata.Attribute("referenceFile");
            DateTime updated = DateTime.Parse(
                (string)metadata.Attribute("updatedLocal"),
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind);
            if (string.IsNullOrWhiteSpace(id)
                || string.IsNullOrWhiteSpace(referenceFile)
                || Path.GetFileName(referenceFile) != referenceFile)
            {
                return null;
            }

            // Duplicates are removed case-insensitively, keeping the first occurrence in document
            // order.
            List<string> names = metadata.Elements("Style")
                .Select(item => (string)item.Attribute("name"))
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            if (names.Count == 0)
            {
                return null;
            }

            return new StylePreset
            {
                Id = id,
                Name = (string)metadata.Attribute("name") ?? id,
                SourcePath = (string)metadata.Attribute("sourcePath") ?? string.Empty,
                ReferencePath = Path.Combine(rootDirectory, referenceFile),
                UpdatedLocal = updated,
                StyleNames = names.AsReadOnly()
            };
        }

        /// <summary>
        /// The document is written to a temporary file and then swapped in, so the old metadata
        /// stays in place if writing fails.
        /// </summary>
        private void SaveMetadata(StylePreset preset)
        {
            XDocument document = new XDocument(
                new XElement(
                    "StylePreset",
                    new XAttribute("id", preset.Id),
                    new XAttribute("name", preset.Name),
                    new XAttribute("sourcePath", preset.SourcePath),
                    new XAttribute("referenceFile", Path.GetFileName(preset.ReferencePath)),
                    new XAttribute(
                        "updatedLocal",
                        preset.UpdatedLocal.ToString("o", CultureInfo.InvariantCulture)),
                    preset.StyleNames.Select(name => new XElement(
                        "Style",
                        new XAttribute("name", name)))));

            string metadataPath = GetMetadataPath(preset.Id);
            string temporaryPath = metadataPath + ".tmp";
            document.Save(temporaryPath);
            ReplaceFile(temporaryPath, metadataPath);
        }

        /// <summary>
        /// Blank and case-insensitive duplicate names are dropped in order; for example ["A", " ",
        /// "a", "B"] gives ["A", "B"]. Throws if nothing remains.
        /// </summary>
        private static IReadOnlyList<string> NormalizeNames(IReadOnlyList<string> selectedStyleNames)
        {
            if (selectedStyleNames == null || selectedStyleNames.Count == 0)
            {
                throw new ArgumentException("预设至少需要包含一个样式。", "selectedStyleNames");
            }

            List<string> result = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            for (int index = 0; index < selectedStyleNames.Count; index++)
            {
                string name = selectedStyleNames[index];
                if (!string.IsNullOrWhiteSpace(name) && seen.Add(name))
                {
                    result.Add(name);
                }
            }
            if (result.Count == 0)
            {
                throw new ArgumentException("预设至少需要包含一个有效样式。", "selectedStyleNames");
            }
            return result.AsReadOnly();
        }

        /// <summary>
        /// The source is read with shared access, so a document open elsewhere can still be copied.
        /// The temporary file is opened exclusively, and both streams are closed before the swap.
        /// </summary>
        private static void CopyFileAtomically(string sourcePath, string destinationPath)
        {
            string temporaryPath = destinationPath + ".tmp";
            using (FileStream source = new FileStream(
                sourcePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            using (FileStream destination = new FileStream(
                temporaryPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None))
            {
                source.CopyTo(destination);
            }
            ReplaceFile(temporaryPath, destinationPath);
        }

        /// <summary>
        /// File.Replace is used when the destination exists, with no backup file; otherwise the
        /// temporary file is just moved into place.
        /// </summary>
        private static void ReplaceFile(string temporaryPath, string destinationPath)
        {
            if (File.Exists(destinationPath))
            {
                File.Replace(temporaryPath, destinationPath, null);
            }
            else
            {
                File.Move(temporaryPath, destinationPath);
            }
        }

        private string GetMetadataPath(string id)
        {
            return Path.Combine(rootDirectory, id + ".preset.xml");
        }

        /// <summary>
        /// A separator is appended to the root, so a sibling such as "Root2" does not count as
        /// inside "Root", and the root itself does not count either.
        /// </summary>
        private bool IsUnderRoot(string path)
        {
            string root = Path.GetFullPath(rootDirectory).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            return Path.GetFullPath(path).StartsWith(
                root + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
