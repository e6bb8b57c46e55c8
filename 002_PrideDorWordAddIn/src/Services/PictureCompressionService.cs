using System.Collections.Generic;
using System.IO.Compression;
using WordApplication = Microsoft.Office.Interop.Word.Application;
using WordComAddIn = Microsoft.Office.Core.COMAddIn;
using PrideDor.WordAddIn.Services;
using WordDocument = Microsoft.Office.Interop.Word.Document;
using WordSettings = Microsoft.Office.Interop.Word.Settings;
using WordXmlMap = Microsoft.Office.Interop.Word.XMLMap;

namespace PrideDor.WordAddIn.Services
{
    internal sealed class PictureCompressionSettings
    {
        internal PictureCompressionMode Mode { get; set; }

        internal int TargetDpi { get; set; }

        internal int JpegQuality { get; set; }

        /// <summary>
        /// Unknown or balanced modes fall back to the middle preset, which sits between HighQuality
        /// and SmallFile in both DPI and JPEG quality.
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
    /// Size figures are in bytes. The supported and unsupported counts together describe the
    /// pictures that were found.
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
    /// Holds the before and after sizes in bytes, along with the counts of pictures that were
    /// compressed, skipped or failed.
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
