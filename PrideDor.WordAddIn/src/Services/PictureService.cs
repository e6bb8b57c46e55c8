/*
 * Option enums for picture work: acting on the selection or the whole document, choosing a
 * compression preset or custom settings, and sizing by width or height proportionally, by fixed
 * size, or by percent.
 */
using Drawing = System.Drawing;
using Imaging = System.Drawing.Imaging;
using Core = Microsoft.Office.Core;
using Word = Microsoft.Office.Interop.Word;

namespace PrideDor.WordAddIn.Services
{
    internal enum PictureScope
    {
        Selection,
        Document
    }

    internal enum PictureCompressionMode
    {
        HighQuality,
        Standard,
        SmallFile,
        Custom
    }

    internal enum PictureResizeMode
    {
        WidthProportional,
        HeightProportional,
        Fixed,
        ScalePercent
    }
}
