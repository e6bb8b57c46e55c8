/*
 * Loads ribbon icons from embedded PNG resources and converts them to IPictureDisp objects,
 * caching the result per image id. Load accepts only ids that start with ws_ and derives a
 * resource name from the id. It searches this assembly first, then the assembly holding
 * PunctuationDirection, and throws when neither contains the resource. All cache reads and writes
 * happen under a single lock, and each id stores both its bitmap and its converted picture.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using PrideDor.WordAddIn.Core.Text;

namespace PrideDor.WordAddIn.Ribbon
{
    internal static class RibbonIconProvider
    {
        private const string ImagePrefix = "ws_";
        private const string ResourcePrefix = "WordSmallBox.RibbonIcons.";

        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Holds each bitmap beside its picture, so the bitmaps stay referenced for as long as
        /// their pictures remain cached.
        /// </summary>
        private static readonly Dictionary<string, Image> Images =
            new Dictionary<string, Image>(StringComparer.Ordinal);
        private static readonly Dictionary<string, object> Pictures =
            new Dictionary<string, object>(StringComparer.Ordinal);

        internal static object Load(string imageId)
        {
            // Ids that are null, blank or lack the prefix return null without touching the cache.
            if (string.IsNullOrWhiteSpace(imageId) ||
                !imageId.StartsWith(ImagePrefix, StringComparison.Ordinal))
            {
                return null;
            }

            lock (SyncRoot)
            {
                object cached;
                if (Pictures.TryGetValue(imageId, out cached))
                {
                    return cached;
                }

                // For example, "ws_clear_blank" becomes "clear-blank.png", and the resource name
                // becomes "WordSmallBox.RibbonIcons.clear-blank.png". Every underscore is
                // replaced, not just the first.
                string fileName = imageId.Substring(ImagePrefix.Length).Replace('_', '-') + ".png";
                string resourceName = ResourcePrefix + fileName;

                Image image = ReadImage(typeof(RibbonIconProvider).Assembly, resourceName)
                    ?? ReadImage(typeof(PunctuationDirection).Assembly, resourceName);

                if (image == null)
                {
                    throw new InvalidOperationException("找不到 Ribbon 图标资源：“" + imageId + "”。");
                }

                object picture = PictureDispConverter.ToPictureDisp(image);
                // Entries are added only after a successful conversion, and because the lock is
                // held, no duplicate key can arise.
                Images.Add(imageId, image);
                Pictures.Add(imageId, picture);
                return picture;
            }
        }

        /// <summary>
        /// Returns null when the assembly has no such resource, which lets Load fall through to the
        /// second assembly.
        /// </summary>
        private static Image ReadImage(Assembly assembly, string resourceName)
        {
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    return null;
                }

                // Copying into a new Bitmap detaches the image from the stream, which GDI+ needs
                // to keep open for an image created by FromStream, so both usings can dispose
                // safely.
                using (Image original = Image.FromStream(stream))
                {
                    return new Bitmap(original);
                }
            }
        }

        /// <summary>
        /// Derives from AxHost only to reach its protected static GetIPictureDispFromPicture. The
        /// private constructor keeps the class usable through its static method alone.
        /// </summary>
        private sealed class PictureDispConverter : AxHost
        {
            private PictureDispConverter() : base(string.Empty)
            {
            }

            internal static object ToPictureDisp(Image image)
            {
                return GetIPictureDispFromPicture(image);
            }
        }
    }
}
