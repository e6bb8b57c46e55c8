/*
 * Builds a backup file name by putting a fixed token and a local timestamp in front of the saved
 * document's extension, and checks whether a candidate path has that exact shape. Build rejects
 * paths it can't split into folder, name and extension. IsBackupOf does not throw on bad input and
 * returns false instead. A matching candidate must sit in the same folder, have the same extension
 * and carry the same token and a 15-character stamp, optionally followed by a sequence suffix of 2
 * or more.
 */
using System;

namespace PrideDor.WordAddIn.Core.Backup
{
    /// <summary>Builds deterministic backup names without adding native Word Interfaces to Core.</summary>
    public static class BackupPathBuilder
    {
        /// <summary>Inserts the localized backup token before the final file extension.</summary>
        public static string Build(string savedDocumentPath, DateTime localTimestamp)
        {
            if (savedDocumentPath == null) throw new ArgumentNullException("savedDocumentPath");
            if (string.IsNullOrWhiteSpace(savedDocumentPath)) throw new ArgumentException("文档路径不能为空白。", "savedDocumentPath");

            // Both separator kinds are checked, and whichever comes last wins; with no separator
            // this is -1 + 1 = 0. For "C:\a\b.docx" the last '\' is at 4, so the file name starts
            // at 5.
            int directoryLength = Math.Max(savedDocumentPath.LastIndexOf('\\'), savedDocumentPath.LastIndexOf('/')) + 1;
            int extensionIndex = savedDocumentPath.LastIndexOf('.');
            // A path ending in a separator names a folder, so there is no file name to stamp.
            if (directoryLength == savedDocumentPath.Length) throw new ArgumentException("文档路径不能以目录分隔符结尾。", "savedDocumentPath");
            // The dot must come after the first character of the file name and must not be the
            // last character, so "x\.docx", "x\name" and "x\name." are all rejected.
            if (extensionIndex <= directoryLength || extensionIndex == savedDocumentPath.Length - 1)
                throw new ArgumentException("文档路径必须包含文件名和扩展名。", "savedDocumentPath");

            // The invariant culture keeps the digits and the dash fixed at 15 characters whatever
            // the user's locale; IsBackupOf parses exactly this format.
            string stamp = localTimestamp.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            // The token goes in at the last dot, so "C:\a\b.docx" becomes "C:\a\b" + token + stamp
            // + ".docx", and the extension is kept.
            return savedDocumentPath.Insert(extensionIndex, ".Word小黑盒备份-" + stamp);
        }

        /// <summary>Checks exact token/timestamp structure.</summary>
        public static bool IsBackupOf(string savedDocumentPath, string candidatePath)
        {
            // Blank input is treated as "not a backup" rather than an error, unlike in Build.
            if (string.IsNullOrWhiteSpace(savedDocumentPath) || string.IsNullOrWhiteSpace(candidatePath))
                return false;
            string savedFullPath;
            string candidateFullPath;
            // Full paths make relative and absolute spellings of the same folder compare equal;
            // malformed paths end in false instead of an exception.
            try
            {
                savedFullPath = System.IO.Path.GetFullPath(savedDocumentPath);
                candidateFullPath = System.IO.Path.GetFullPath(candidatePath);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException ||
                                       ex is System.IO.PathTooLongException)
            {
                return false;
            }

            // A backup must be in the same folder as the document, compared without regard to
            // case.
            if (!string.Equals(
                System.IO.Path.GetDirectoryName(savedFullPath),
                System.IO.Path.GetDirectoryName(candidateFullPath),
                System.StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Build keeps the extension, so a different extension cannot be one of its outputs.
            if (!string.Equals(
                System.IO.Path.GetExtension(savedFullPath),
                System.IO.Path.GetExtension(candidateFullPath),
                System.StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // GetFileNameWithoutExtension drops only the last extension, so this matches where
            // Build inserted the token.
            string prefix = System.IO.Path.GetFileNameWithoutExtension(savedFullPath) + ".Word小黑盒备份-";
            string fileName = System.IO.Path.GetFileNameWithoutExtension(candidateFullPath);
            if (!fileName.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                return false;

            string suffix = fileName.Substring(prefix.Length);
            DateTime timestamp;
            // The first 15 characters must parse as the exact stamp format; a shorter suffix or an
            // invalid date or time fails here.
            if (suffix.Length < 15 || !DateTime.TryParseExact(
                    suffix.Substring(0, 15),
                    "yyyyMMdd-HHmmss",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out timestamp))
            {
                return false;
            }
            // A bare stamp is exactly what Build produces.
            if (suffix.Length == 15) return true;

            int sequence;
            // Otherwise the rest must be "-" followed by digits only (NumberStyles.None rejects
            // signs and spaces) with a value of at least 2: "-2" passes, but "-1", "-" and "-+3"
            // fail.
            return suffix.Length > 16 && suffix[15] == '-' &&
                   int.TryParse(
                       suffix.Substring(16),
                       System.Globalization.NumberStyles.None,
                       System.Globalization.CultureInfo.InvariantCulture,
                       out sequence) &&
                   sequence >= 2;
        }
    }
}
