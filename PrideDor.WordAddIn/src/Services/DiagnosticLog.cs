/*
 * Appends one timestamped line per call to a text log under the user's local application data
 * folder, and rotates the log by size. Every step runs under one lock, so calls from different
 * threads in this process don't interleave rotation and appending. Any exception is swallowed, so
 * logging never reaches the caller.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

#pragma warning disable IDE0130
namespace PrideDor.WordAddIn.Services
#pragma warning restore IDE0130
{
    internal static class DiagnosticLog
    {
        private static readonly object Sync = new object();

        internal static string PathName
        {
            get
            {
                string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(root, "PrideDor", "logs", "addin.log");
            }
        }

        internal static void Write(string message)
        {
            try
            {
                lock (Sync)
                {
                    string path = PathName;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // 2097152 bytes is 2 MiB. Once the file exceeds it, the current log becomes
                    // the single ".previous" file, replacing any older one, and the next append
                    // starts a fresh file.
                    const long limit = 2097152L;
                    if (File.Exists(path) && new FileInfo(path).Length > limit)
                    {
                        string previous = path + ".previous";
                        if (File.Exists(previous)) { File.Delete(previous); }
                        File.Move(path, previous);
                    }
                    string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) +
                        " [T" + Thread.CurrentThread.ManagedThreadId.ToString() + "] " + (message ?? string.Empty) +
                        Environment.NewLine;
                    File.AppendAllText(path, line, new UTF8Encoding(false));
                }
            }
            catch
            {
                // Diagnostic logging must never alter the primary document workflow.
            }
        }
    }
}
