using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using DataFormats = System.Windows.Forms.DataFormats;
using DataObject = System.Windows.Forms.DataObject;
using SystemClipboard = System.Windows.Forms.Clipboard;

namespace PrideDor.WordAddIn.Clipboard
{
    internal enum ClipboardEntryKind
    {
        Text,
        RichText,
        Picture
    }

    /// <summary>
    /// One recorded clipboard content. Rich text keeps its plain text beside the RTF, so it can
    /// also be pasted as text only; a picture has no text.
    /// </summary>
    internal sealed class ClipboardEntry : IDisposable
    {
        internal ClipboardEntry(ClipboardEntryKind kind, string text, string richText, Bitmap picture)
        {
            Kind = kind;
            Text = text ?? string.Empty;
            RichText = richText;
            Picture = picture;
            if (picture != null)
            {
                PictureSize = picture.Size;
                pictureHash = ComputePictureHash(picture);
            }
        }

        private readonly long pictureHash;

        internal ClipboardEntryKind Kind { get; }
        internal string Text { get; }
        internal string RichText { get; }
        internal Bitmap Picture { get; }
        internal Size PictureSize { get; }

        internal string KindName
        {
            get
            {
                switch (Kind)
                {
                    case ClipboardEntryKind.RichText: return "富文本";
                    case ClipboardEntryKind.Picture: return "图片";
                    default: return "文本";
                }
            }
        }

        /// <summary>
        /// The text on one line, whitespace collapsed and cut at 60 characters; a picture shows its
        /// size in pixels.
        /// </summary>
        internal string Preview
        {
            get
            {
                if (Kind == ClipboardEntryKind.Picture)
                {
                    return "图片 " + PictureSize.Width + "×" + PictureSize.Height;
                }

                string line = string.Join(" ", Text.Split(
                    new[] { ' ', '\t', '\r', '\n', '\u0007', '\u000b' }, StringSplitOptions.RemoveEmptyEntries));
                return line.Length <= 60 ? line : line.Substring(0, 60) + "…";
            }
        }

        internal bool IsSameContent(ClipboardEntry other)
        {
            return other != null
                && other.Kind == Kind
                && string.Equals(other.Text, Text, StringComparison.Ordinal)
                && string.Equals(other.RichText, RichText, StringComparison.Ordinal)
                && other.PictureSize == PictureSize
                && other.pictureHash == pictureHash;
        }

        /// <summary>
        /// Frees the picture. Comparison still works afterwards, since it uses the size and hash
        /// taken when the entry was read.
        /// </summary>
        public void Dispose()
        {
            Picture?.Dispose();
        }

        /// <summary>
        /// The formats the entry was recorded from, ready to be put back on the system clipboard.
        /// </summary>
        internal DataObject CreateDataObject()
        {
            var data = new DataObject();
            if (Text.Length > 0)
            {
                data.SetData(DataFormats.UnicodeText, Text);
            }

            if (RichText != null)
            {
                data.SetData(DataFormats.Rtf, RichText);
            }

            if (Picture != null)
            {
                data.SetData(DataFormats.Bitmap, true, Picture);
            }

            return data;
        }

        /// <summary>
        /// FNV-1a over the 32-bit pixels, so the same picture copied again is recognised without
        /// comparing the bitmaps pixel by pixel.
        /// </summary>
        private static long ComputePictureHash(Bitmap picture)
        {
            var bounds = new Rectangle(0, 0, picture.Width, picture.Height);
            BitmapData bits = picture.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                ulong hash = 14695981039346656037UL;
                var row = new byte[picture.Width * 4];
                for (int y = 0; y < picture.Height; y++)
                {
                    Marshal.Copy(IntPtr.Add(bits.Scan0, y * bits.Stride), row, 0, row.Length);
                    foreach (byte value in row)
                    {
                        hash = (hash ^ value) * 1099511628211UL;
                    }
                }

                return (long)hash;
            }
            finally
            {
                picture.UnlockBits(bits);
            }
        }
    }

    /// <summary>
    /// Records the system clipboard for this Word session: text, rich text (tables come as rich
    /// text) and pictures, newest first, at most 20 entries, held in memory only. The clipboard is
    /// polled on the UI thread every 500 ms, from the add-in's start until its shutdown, whether
    /// or not a pane is open.
    /// </summary>
    internal sealed class ClipboardHistory : IDisposable
    {
        internal const int MaximumEntries = 20;

        private readonly List<ClipboardEntry> entries = new List<ClipboardEntry>();
        private readonly System.Windows.Forms.Timer timer;
        private ClipboardEntry lastSeen;
        private bool disposed;

        internal ClipboardHistory()
        {
            timer = new System.Windows.Forms.Timer { Interval = 500 };
            timer.Tick += (sender, args) => Capture();
        }

        /// <summary>
        /// Raised on the UI thread whenever an entry is added.
        /// </summary>
        internal event EventHandler Changed;

        internal IReadOnlyList<ClipboardEntry> Entries
        {
            get { return entries; }
        }

        /// <summary>
        /// What is on the clipboard when recording starts was copied before this session, so it is
        /// only noted as seen, not recorded.
        /// </summary>
        internal void Start()
        {
            try
            {
                lastSeen = Read();
                lastSeen?.Dispose();
            }
            catch (Exception)
            {
            }

            timer.Start();
        }

        /// <summary>
        /// Reads the clipboard once. Content already seen, or equal to the newest entry, is not
        /// added again. When the clipboard can't be read (another program holds it open, or its
        /// content can't be converted), the next tick tries again.
        /// </summary>
        internal void Capture()
        {
            if (disposed)
            {
                return;
            }

            ClipboardEntry current;
            try
            {
                current = Read();
            }
            catch (Exception)
            {
                return;
            }

            if (current == null)
            {
                lastSeen = null;
                return;
            }

            bool added = false;
            if (!current.IsSameContent(lastSeen))
            {
                lastSeen = current;
                if (entries.Count == 0 || !entries[0].IsSameContent(current))
                {
                    entries.Insert(0, current);
                    added = true;
                    while (entries.Count > MaximumEntries)
                    {
                        entries[entries.Count - 1].Dispose();
                        entries.RemoveAt(entries.Count - 1);
                    }
                }
            }

            if (!added)
            {
                // Only its size and hash are kept, as lastSeen, for the next comparison.
                current.Dispose();
                return;
            }

            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Puts the entry back on the system clipboard. It is noted as seen, so putting an older
        /// entry back does not record it a second time.
        /// </summary>
        internal void CopyToClipboard(ClipboardEntry entry)
        {
            if (entry == null)
            {
                throw new ArgumentNullException("entry");
            }

            SystemClipboard.SetDataObject(entry.CreateDataObject(), true);
            lastSeen = entry;
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            timer.Stop();
            timer.Dispose();
            foreach (ClipboardEntry entry in entries)
            {
                entry.Dispose();
            }

            entries.Clear();
            lastSeen = null;
        }

        /// <summary>
        /// Null when the clipboard holds none of the recorded kinds. Rich text needs text beside
        /// it; a picture copied from Word with no text is recorded as a picture.
        /// </summary>
        private static ClipboardEntry Read()
        {
            System.Windows.Forms.IDataObject data = SystemClipboard.GetDataObject();
            if (data == null)
            {
                return null;
            }

            string text = data.GetData(DataFormats.UnicodeText) as string
                ?? data.GetData(DataFormats.Text) as string;
            string richText = data.GetDataPresent(DataFormats.Rtf)
                ? data.GetData(DataFormats.Rtf) as string : null;
            if (!string.IsNullOrEmpty(richText) && !string.IsNullOrWhiteSpace(text))
            {
                return new ClipboardEntry(ClipboardEntryKind.RichText, text, richText, null);
            }

            if (data.GetDataPresent(DataFormats.Bitmap)
                && data.GetData(DataFormats.Bitmap) is Image image)
            {
                using (image)
                {
                    return new ClipboardEntry(ClipboardEntryKind.Picture, null, null, new Bitmap(image));
                }
            }

            if (!string.IsNullOrEmpty(text))
            {
                return new ClipboardEntry(ClipboardEntryKind.Text, text, null, null);
            }

            return null;
        }
    }
}
