/*
 * Reads a WordprocessingML zip package without modifying it and works out which styles matter,
 * using the style graph in word/styles.xml. Both public entry points open the file with shared
 * access and parse word/styles.xml into a map from style id to a record holding the name and the
 * basedOn, link and next ids. ReadUsedStyleNames gathers style ids referenced from content parts,
 * adds ids whose names match optional seed names, closes that set over the three relations and
 * maps the ids back to names. ReadStyleNamesWithDependencies instead resolves caller-selected
 * names to ids, emits each style's dependencies before the style, and translates between stored
 * XML names and local names through a caller map. IO, zip, access and XML failures are rethrown as
 * InvalidOperationException with the original as inner exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

namespace PrideDor.WordAddIn.Services
{
    internal sealed class OpenXmlStyleUsageReader
    {
        /// <summary>
        /// Every element and attribute lookup is qualified with this namespace, so attributes
        /// written without the w: prefix's namespace are not found.
        /// </summary>
        private static readonly XNamespace WordNamespace = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

        /// <summary>
        /// With no seed names, the result covers only styles referenced from content plus their
        /// basedOn, link and next dependencies.
        /// </summary>
        internal HashSet<string> ReadUsedStyleNames(string path)
        {
            return ReadUsedStyleNames(path, null);
        }

        /// <summary>
        /// Names are collected case-insensitively under the current culture, so two styles whose
        /// names differ only in case yield one entry. Ids referenced in content but absent from
        /// styles.xml, and styles without a name, contribute nothing.
        /// </summary>
        internal HashSet<string> ReadUsedStyleNames(
            string path,
            IEnumerable<string> dependencySeedNames)
        {
            // File.Exists is also false for a directory, so a folder path fails here before any
            // stream is opened.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                throw new ArgumentException("参考文件不存在。", "path");
            }

            try
            {
                // ReadWrite and Delete sharing lets the package be read while another handle has
                // it open for writing. Passing false for leaveOpen makes disposing the archive
                // close the stream as well.
                using (FileStream fileStream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                using (ZipArchive archive = new ZipArchive(fileStream, ZipArchiveMode.Read, false))
                {
                    Dictionary<string, StyleRecord> stylesById = ReadStyles(archive);
                    HashSet<string> usedIds = ReadUsedStyleIds(archive);
                    // Seed names must be merged before ExpandDependencies; otherwise their
                    // basedOn, link and next chains would not be pulled in.
                    AddNamedStyles(usedIds, stylesById, dependencySeedNames);
                    ExpandDependencies(usedIds, stylesById);
                    // Example: content references id "Heading1", whose record has name "heading 1"
                    // and basedOn "Normal"; expansion adds "Normal", and the result holds "heading
                    // 1" plus Normal's name.
                    HashSet<string> usedNames = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
                    foreach (string usedId in usedIds)
                    {
                        StyleRecord record;
                        if (stylesById.TryGetValue(usedId, out record) && !string.IsNullOrWhiteSpace(record.Name))
                        {
                            usedNames.Add(record.Name);
                        }
                    }
                    return usedNames;
                }
            }
            catch (Exception ex) when (
                ex is IOException
                || ex is InvalidDataException
                || ex is UnauthorizedAccessException
                || ex is XmlException)
            {
                // Only these four exception types are wrapped; anything else, such as the
                // ArgumentException above, propagates unchanged.
                throw new InvalidOperationException(
                    "无法读取参考文件中实际使用的样式。请确认文件未损坏且未被其他程序独占后重试。",
                    ex);
            }
        }

        /// <summary>
        /// Returns names in dependency order: a style's basedOn, link and next styles come before
        /// it. Every non-blank selected name appears once, even if the package has no such style.
        /// xmlNamesByLocalName maps a local name to the name stored in styles.xml and may be null.
        /// </summary>
        internal IReadOnlyList<string> ReadStyleNamesWithDependencies(
            string path,
            IEnumerable<string> selectedStyleNames,
            IReadOnlyDictionary<string, string> xmlNamesByLocalName)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                throw new ArgumentException("参考文件不存在。", "path");
            }
            if (selectedStyleNames == null)
            {
                throw new ArgumentNullException("selectedStyleNames");
            }

            try
            {
                using (FileStream fileStream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                using (ZipArchive archive = new ZipArchive(fileStream, ZipArchiveMode.Read, false))
                {
                    Dictionary<string, StyleRecord> stylesById = ReadStyles(archive);
                    // When several ids share a name, the first one enumerated keeps the slot and
                    // later ones are ignored.
                    Dictionary<string, string> styleIdsByName = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
                    foreach (KeyValuePair<string, StyleRecord> styleEntry in stylesById)
                    {
                        if (!string.IsNullOrWhiteSpace(styleEntry.Value.Name)
                            && !styleIdsByName.ContainsKey(styleEntry.Value.Name))
                        {
                            styleIdsByName.Add(styleEntry.Value.Name, styleEntry.Key);
                        }
                    }

                    List<string> orderedNames = new List<string>();
                    // addedNames stops repeats in the output; visiting holds ids on the current
                    // recursion path so cycles end; visited holds finished ids so shared
                    // dependencies are walked once.
                    HashSet<string> addedNames = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
                    HashSet<string> visiting = new HashSet<string>(StringComparer.Ordinal);
                    HashSet<string> visited = new HashSet<string>(StringComparer.Ordinal);
                    // Inverse of the caller map (XML name to local name), used to report
                    // dependencies in local form. Blank keys or values are skipped, and the first
                    // local name seen for an XML name wins.
                    Dictionary<string, string> localNamesByXmlName = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
                    if (xmlNamesByLocalName != null)
                    {
                        foreach (KeyValuePair<string, string> localNameEntry in xmlNamesByLocalName)
                        {
                            if (!string.IsNullOrWhiteSpace(localNameEntry.Key)
                                && !string.IsNullOrWhiteSpace(localNameEntry.Value)
                                && !localNamesByXmlName.ContainsKey(localNameEntry.Value))
                            {
                                localNamesByXmlName.Add(localNameEntry.Value, localNameEntry.Key);
                            }
                        }
                    }

                    foreach (string selectedName in selectedStyleNames)
                    {
                        if (string.IsNullOrWhiteSpace(selectedName))
                        {
                            continue;
                        }

                        string lookupName = selectedName;
                        string xmlName;
                        // The caller's dictionary is queried with its own comparer, because
                        // styles.xml stores XML names rather than local ones.
                        if (xmlNamesByLocalName != null && xmlNamesByLocalName.TryGetValue(selectedName, out xmlName))
                        {
                            lookupName = xmlName;
                        }

                        string styleId;
                        // An unknown name skips the dependency walk but is still appended below.
                        if (styleIdsByName.TryGetValue(lookupName, out styleId))
                        {
                            AppendStyleAndDependencies(
                                styleId,
                                stylesById,
                                visiting,
                                visited,
                                orderedNames,
                                addedNames,
                                localNamesByXmlName);
                        }

                        // The selected name is appended in the form the caller gave. Example:
                        // selected "Title Local" maps to XML name "Title"; the walk emits Normal's
                        // name and then "Title Local" through the inverse map, so this Add returns
                        // false and the name is not doubled.
                        if (addedNames.Add(selectedName))
                        {
                            orderedNames.Add(selectedName);
                        }
                    }
                    return orderedNames.AsReadOnly();
                }
            }
            catch (Exception ex) when (
                ex is IOException
                || ex is InvalidDataException
                || ex is UnauthorizedAccessException
                || ex is XmlException)
            {
                throw new InvalidOperationException(
                    "无法读取参考文件中的样式依赖关系。请确认文件未损坏且未被其他程序独占后重试。",
                    ex);
            }
        }

        /// <summary>
        /// A package without styles.xml yields an empty map, so every later lookup misses.
        /// ReadUsedStyleNames then returns an empty set, and the other method returns just the
        /// selected names.
        /// </summary>
        private static Dictionary<string, StyleRecord> ReadStyles(ZipArchive archive)
        {
            ZipArchiveEntry entry = archive.GetEntry("word/styles.xml");
            if (entry == null)
            {
                return new Dictionary<string, StyleRecord>(StringComparer.Ordinal);
            }

            XDocument document = LoadDocument(entry);
            Dictionary<string, StyleRecord> result = new Dictionary<string, StyleRecord>(StringComparer.Ordinal);
            foreach (XElement styleElement in document.Descendants(WordNamespace + "style"))
            {
                string id = GetAttribute(styleElement, "styleId");
                // A style without a styleId cannot be referenced, so it is skipped.
                if (string.IsNullOrWhiteSpace(id))
                {
                    continue;
                }
                XElement nameElement = styleElement.Element(WordNamespace + "name");
                XElement basedOnElement = styleElement.Element(WordNamespace + "basedOn");
                XElement linkedElement = styleElement.Element(WordNamespace + "link");
                XElement nextElement = styleElement.Element(WordNamespace + "next");
                // If two styles share an id, the later one overwrites the earlier.
                result[id] = new StyleRecord
                {
                    Name = GetAttribute(nameElement, "val"),
                    BasedOn = GetAttribute(basedOnElement, "val"),
                    Linked = GetAttribute(linkedElement, "val"),
                    Next = GetAttribute(nextElement, "val"),
                    IsCustom = IsOn(GetAttribute(styleElement, "customStyle"))
                };
            }
            return result;
        }

        /// <summary>
        /// Scans each content part chosen by IsContentPart and collects the val of every
        /// style-reference element. Elements match on local name in any namespace, but val is read
        /// from the WordprocessingML namespace.
        /// </summary>
        private static HashSet<string> ReadUsedStyleIds(ZipArchive archive)
        {
            HashSet<string> result = new HashSet<string>(StringComparer.Ordinal);
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                if (!IsContentPart(entry.FullName))
                {
                    continue;
                }

                XDocument document = LoadDocument(entry);
                foreach (XElement element in document.Descendants())
                {
                    string localName = element.Name.LocalName;
                    if (localName != "pStyle"
                        && localName != "rStyle"
                        && localName != "tblStyle"
                        && localName != "numStyleLink"
                        && localName != "styleLink")
                    {
                        continue;
                    }
                    string id = GetAttribute(element, "val");
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        result.Add(id);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Breadth-first closure over basedOn, link and next. usedIds doubles as the seen set, so
        /// each id is queued at most once and cycles terminate. Ids missing from the map stay in
        /// the set but are not followed.
        /// </summary>
        private static void ExpandDependencies(
            HashSet<string> usedIds,
            Dictionary<string, StyleRecord> styles)
        {
            Queue<string> pending = new Queue<string>(usedIds);
            while (pending.Count > 0)
            {
                string id = pending.Dequeue();
                StyleRecord record;
                if (!styles.TryGetValue(id, out record))
                {
                    continue;
                }
                AddDependency(record.BasedOn, usedIds, pending);
                AddDependency(record.Linked, usedIds, pending);
                AddDependency(record.Next, usedIds, pending);
            }
        }

        /// <summary>
        /// Every style whose name matches a requested name case-insensitively is added, so
        /// duplicate names add all their ids. A null sequence does nothing.
        /// </summary>
        private static void AddNamedStyles(
            HashSet<string> styleIds,
            Dictionary<string, StyleRecord> styles,
            IEnumerable<string> names)
        {
            if (names == null)
            {
                return;
            }

            HashSet<string> requestedNames = new HashSet<string>(names, StringComparer.CurrentCultureIgnoreCase);
            foreach (KeyValuePair<string, StyleRecord> styleEntry in styles)
            {
                if (!string.IsNullOrWhiteSpace(styleEntry.Value.Name)
                    && requestedNames.Contains(styleEntry.Value.Name))
                {
                    styleIds.Add(styleEntry.Key);
                }
            }
        }

        /// <summary>
        /// Depth-first, post-order walk. The early return covers blank ids, finished ids, and ids
        /// already on the path. Example: A basedOn B and B basedOn A; from A the walk reaches B,
        /// B's attempt to revisit A fails at visiting.Add, B is finished first, then A.
        /// </summary>
        private static void AppendStyleAndDependencies(
            string styleId,
            Dictionary<string, StyleRecord> styles,
            HashSet<string> visiting,
            HashSet<string> visited,
            List<string> orderedNames,
            HashSet<string> addedNames,
            IReadOnlyDictionary<string, string> localNamesByXmlName)
        {
            if (string.IsNullOrWhiteSpace(styleId) || visited.Contains(styleId) || !visiting.Add(styleId))
            {
                return;
            }

            StyleRecord record;
            if (styles.TryGetValue(styleId, out record))
            {
                AppendStyleAndDependencies(
                    record.BasedOn,
                    styles,
                    visiting,
                    visited,
                    orderedNames,
                    addedNames,
                    localNamesByXmlName);
                AppendStyleAndDependencies(
                    record.Linked,
                    styles,
                    visiting,
                    visited,
                    orderedNames,
                    addedNames,
                    localNamesByXmlName);
                AppendStyleAndDependencies(
                    record.Next,
                    styles,
                    visiting,
                    visited,
                    orderedNames,
                    addedNames,
                    localNamesByXmlName);

                // The stored name is swapped for its local name when the inverse map knows it.
                string styleName = record.Name;
                string localName;
                if (!string.IsNullOrWhiteSpace(styleName)
                    && localNamesByXmlName != null
                    && localNamesByXmlName.TryGetValue(styleName, out localName))
                {
                    styleName = localName;
                }

                // True only when the stored name has a mapping. Together with IsCustom, this
                // decides emission: styles with neither are still walked for dependencies but left
                // out of the list. The blank check also keeps ContainsKey from receiving a null
                // name.
                bool hasKnownLocalizedBuiltIn = !string.IsNullOrWhiteSpace(styleName)
                    && localNamesByXmlName != null
                    && localNamesByXmlName.ContainsKey(record.Name);

                if (record.IsCustom
                    || hasKnownLocalizedBuiltIn)
                {
                    if (!string.IsNullOrWhiteSpace(styleName) && addedNames.Add(styleName))
                    {
                        orderedNames.Add(styleName);
                    }
                }
            }

            // Ids not found in the map are marked visited too, so they are not retried.
            visiting.Remove(styleId);
            visited.Add(styleId);
        }

        /// <summary>
        /// HashSet.Add returns false for ids already present, so only new ids are queued.
        /// </summary>
        private static void AddDependency(
            string styleId,
            HashSet<string> usedIds,
            Queue<string> pending)
        {
            if (!string.IsNullOrWhiteSpace(styleId) && usedIds.Add(styleId))
            {
                pending.Enqueue(styleId);
            }
        }

        /// <summary>
        /// Separators are normalized first. The header and footer prefix tests match numbered parts
        /// such as header1.xml. styles.xml is not scanned, so links between styles come only from
        /// the dependency expansion. numbering.xml is included for its style links.
        /// </summary>
        private static bool IsContentPart(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }
            string normalized = name.Replace('\\', '/');
            return string.Equals(normalized, "word/document.xml", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "word/footnotes.xml", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "word/endnotes.xml", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "word/comments.xml", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "word/numbering.xml", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "word/glossary/document.xml", StringComparison.OrdinalIgnoreCase)
                || (normalized.StartsWith("word/header", StringComparison.OrdinalIgnoreCase)
                    && normalized.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                || (normalized.StartsWith("word/footer", StringComparison.OrdinalIgnoreCase)
                    && normalized.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// DTDs are prohibited and no resolver is set, so a DOCTYPE raises XmlException, which the
        /// public methods wrap, and no external resource is fetched.
        /// </summary>
        private static XDocument LoadDocument(ZipArchiveEntry entry)
        {
            using (Stream stream = entry.Open())
            using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            }))
            {
                return XDocument.Load(reader, LoadOptions.None);
            }
        }

        private static string GetAttribute(XElement element, string localName)
        {
            // A missing element or a missing attribute both give null, through the explicit string
            // conversion.
            return element == null ? null : (string)element.Attribute(WordNamespace + localName);
        }

        /// <summary>
        /// "1", "true" and "on" count as on, the last two in any case; null, "0", "false" and
        /// anything else count as off.
        /// </summary>
        private static bool IsOn(string value)
        {
            return string.Equals(value, "1", StringComparison.Ordinal)
                || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "on", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Name holds the w:name value; BasedOn, Linked and Next hold style ids, not names.
        /// </summary>
        private sealed class StyleRecord
        {
            internal string Name { get; set; }
            internal string BasedOn { get; set; }
            internal string Linked { get; set; }
            internal string Next { get; set; }
            internal bool IsCustom { get; set; }
        }
    }
}
