/*
 * Copies a saved Word document byte by byte into a backup file next to it, and keeps at most three
 * backups of that document in its folder. A static, lock-guarded map remembers the first backup
 * made for each full path for the life of the process. Repeat calls return that file while it
 * still exists instead of copying again. The target name comes from BackupPathBuilder and is made
 * unique with numbered suffixes. After a successful copy, older backups recognized by
 * BackupPathBuilder.IsBackupOf are pruned, keeping the newest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PrideDor.WordAddIn.Core.Backup;

#pragma warning disable IDE0130
namespace PrideDor.WordAddIn.Services
#pragma warning restore IDE0130
{
    internal sealed class DocumentBackupService
    {
        private const int MaximumBackupsPerDocument = 3;
        private static readonly object BackupLock = new object();
        /// <summary>
        /// Keys are full document paths compared case-insensitively, and values are the backup path
        /// made for that document. The map is shared by all instances and only touched under
        /// BackupLock.
        /// </summary>
        private static readonly Dictionary<string, string> SessionBackups =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal string CreateBackup(Microsoft.Office.Interop.Word.Document document, DateTime localTimestamp,
            Action<long, long> reportProgress = null)
        {
            if (document == null) { throw new ArgumentNullException("document"); }
            string directory = document.Path;
            string fileName = document.Name;
            if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(fileName))
            {
                throw new InvalidOperationException("当前文档尚未保存，请先保存后再执行智能排版。 ");
            }
            if (!Directory.Exists(directory))
            {
                throw new InvalidOperationException("当前文档所在目录不存在，无法创建备份。 ");
            }
            string originalPath = Path.GetFullPath(Path.Combine(directory, fileName));
            // The backup is copied from the file on disk, so unsaved edits would be missing from
            // the copy; this check refuses that case.
            if (!document.Saved) { throw new InvalidOperationException("当前文档有尚未保存的修改，请先保存后再执行智能排版。 "); }
            lock (BackupLock)
            {
                string existing;
                if (SessionBackups.TryGetValue(originalPath, out existing))
                {
                    if (File.Exists(existing))
                    {
                        // A reused backup reports (1, 1), so a progress display shows completion
                        // without a copy.
                        if (reportProgress != null) { reportProgress(1L, 1L); }
                        return existing;
                    }
                    // The remembered backup no longer exists, so the entry is dropped and a new
                    // copy is made below.
                    SessionBackups.Remove(originalPath);
                }
                string candidate = GetUniquePath(BackupPathBuilder.Build(originalPath, localTimestamp));
                try
                {
                    CopySavedDocument(originalPath, candidate, reportProgress);
                }
                catch (Exception exception)
                {
                    try { if (File.Exists(candidate)) { File.Delete(candidate); } } catch { }
                    throw new InvalidOperationException("无法在文档同目录创建备份，请检查目录写入权限。", exception);
                }
                if (!File.Exists(candidate)) { throw new InvalidOperationException("Word 未能生成备份文件，已停止样式修改。 "); }
                SessionBackups[originalPath] = candidate;
                TrimOldBackups(originalPath, candidate);
                return candidate;
            }
        }

        private static void CopySavedDocument(string sourcePath, string destinationPath, Action<long, long> reportProgress)
        {
            // The source is shared for read, write and delete, so it opens while other handles
            // hold the file. CreateNew makes the copy fail rather than overwrite an existing file.
            using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1024 * 1024, FileOptions.SequentialScan))
            using (var destination = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan))
            {
                long total = source.Length;
                long copied = 0L;
                // Progress starts at (0, total) and then reports the running byte count after each
                // 1 MiB chunk; an empty file reports only (0, 0).
                if (reportProgress != null) { reportProgress(0L, total); }
                var buffer = new byte[1024 * 1024];
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    destination.Write(buffer, 0, read);
                    copied += read;
                    if (reportProgress != null) { reportProgress(copied, total); }
                }
                destination.Flush();
            }
        }

        private static string GetUniquePath(string candidate)
        {
            if (!File.Exists(candidate)) { return candidate; }
            string directory = Path.GetDirectoryName(candidate);
            string extension = Path.GetExtension(candidate);
            string stem = Path.GetFileNameWithoutExtension(candidate);
            // Example: if report.docx exists, report-2.docx, then report-3.docx and so on are
            // tried in the same folder until one is free.
            for (int index = 2; index < int.MaxValue; index++)
            {
                string next = Path.Combine(directory, stem + "-" + index.ToString() + extension);
                if (!File.Exists(next)) { return next; }
            }
            throw new IOException("无法生成不重复的备份文件名。 ");
        }

        private static void TrimOldBackups(string originalPath, string currentBackupPath)
        {
            try
            {
                string directory = Path.GetDirectoryName(originalPath);
                var backups = new List<string>();
                foreach (string candidate in Directory.EnumerateFiles(directory))
                {
                    if (string.Equals(candidate, currentBackupPath, StringComparison.OrdinalIgnoreCase)) { continue; }
                    if (BackupPathBuilder.IsBackupOf(originalPath, candidate)) { backups.Add(candidate); }
                }
                backups.Sort(CompareNewestFirst);
                // Starting at index MaximumBackupsPerDocument - 1 keeps the two newest older
                // backups, which with the current one makes three. Example: five older backups
                // sorted newest first at 0..4 lose those at 2, 3 and 4.
                for (int index = MaximumBackupsPerDocument - 1; index < backups.Count; index++)
                {
                    try { File.Delete(backups[index]); }
                    catch { }
                }
            }
            catch { }
        }

        private static int CompareNewestFirst(string left, string right)
        {
            DateTime leftTime = File.GetLastWriteTimeUtc(left);
            DateTime rightTime = File.GetLastWriteTimeUtc(right);
            int result = rightTime.CompareTo(leftTime);
            // A newer last-write time sorts first. Equal times fall back to reverse
            // case-insensitive ordinal path order, so the order is deterministic.
            return result == 0 ? StringComparer.OrdinalIgnoreCase.Compare(right, left) : result;
        }
    }
}
