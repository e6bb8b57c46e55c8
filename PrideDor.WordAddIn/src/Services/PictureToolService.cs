/*
 * Holds settings objects for picture sizing, borders and arrangement, a set of counts about a
 * picture selection, and an entry type that lets callers handle an inline picture and a floating
 * shape the same way. PictureToolEntry holds either an Word InlineShape or a Shape, and routes
 * Width, Height, LockAspectRatio and the range lookup to whichever one is held. ReplaceWith
 * releases both old COM references before storing the new object, which can change the entry's
 * kind. Dispose releases both references and clears them.
 */
using System;
using System.Drawing;

namespace PrideDor.WordAddIn.Services
{
    internal sealed class PictureSizeSettings
    {
        internal PictureScope Scope { get; set; }
        internal PictureResizeMode Mode { get; set; }
        internal float WidthCentimeters { get; set; }
        internal float HeightCentimeters { get; set; }
        internal float ScalePercent { get; set; }
        internal bool Center { get; set; }
    }

    internal sealed class PictureBorderSettings
    {
        internal PictureScope Scope { get; set; }
        internal float WidthPoints { get; set; }
        internal Color Color { get; set; }
    }

    internal sealed class PictureArrangeSettings
    {
        internal PictureScope Scope { get; set; }
        internal int Columns { get; set; }
        internal bool AddCaptions { get; set; }
        internal bool ShowBorders { get; set; }
        internal float MaximumWidthCentimeters { get; set; }
    }

    internal sealed class PictureSelectionResult
    {
        internal int InlineCount { get; set; }
        internal int FloatingCount { get; set; }
        internal int SelectedCount { get; set; }
        internal bool SelectedInlinePictures { get; set; }
    }

    internal sealed class PictureToolEntry : IDisposable
    {
        private Microsoft.Office.Interop.Word.InlineShape inlineShape;
        private Microsoft.Office.Interop.Word.Shape shape;

        internal PictureToolEntry(Microsoft.Office.Interop.Word.InlineShape value, int position)
        {
            inlineShape = value;
            Position = position;
        }

        internal PictureToolEntry(Microsoft.Office.Interop.Word.Shape value, int position)
        {
            shape = value;
            Position = position;
        }

        /// <summary>
        /// Set once by the constructor; neither ReplaceWith overload changes it, so the entry keeps
        /// its position after its picture is swapped.
        /// </summary>
        internal int Position { get; }
        /// <summary>
        /// Every accessor below branches on this, so an entry built from a Shape reads and writes
        /// through the Shape.
        /// </summary>
        internal bool IsInline { get { return inlineShape != null; } }
        internal Microsoft.Office.Interop.Word.InlineShape InlineShape { get { return inlineShape; } }
        internal Microsoft.Office.Interop.Word.Shape Shape { get { return shape; } }
        internal float Width { get { return IsInline ? inlineShape.Width : shape.Width; } set { if (IsInline) inlineShape.Width = value; else shape.Width = value; } }
        internal float Height { get { return IsInline ? inlineShape.Height : shape.Height; } set { if (IsInline) inlineShape.Height = value; else shape.Height = value; } }
        /// <summary>
        /// Uses the Office MsoTriState enum rather than bool, as both Word interop types do.
        /// </summary>
        internal Microsoft.Office.Core.MsoTriState LockAspectRatio { get { return IsInline ? inlineShape.LockAspectRatio : shape.LockAspectRatio; } set { if (IsInline) inlineShape.LockAspectRatio = value; else shape.LockAspectRatio = value; } }

        internal Microsoft.Office.Interop.Word.Range GetRange()
        {
            // A floating shape has no range of its own, so its Anchor range is returned in its
            // place.
            return IsInline ? inlineShape.Range : shape.Anchor;
        }

        internal void ReplaceWith(Microsoft.Office.Interop.Word.InlineShape replacement)
        {
            // Both fields are released, whichever one was set, so a floating entry can become
            // inline without keeping the old Shape referenced.
            ComRelease.Final(inlineShape);
            ComRelease.Final(shape);
            inlineShape = replacement;
            shape = null;
        }

        internal void ReplaceWith(Microsoft.Office.Interop.Word.Shape replacement)
        {
            ComRelease.Final(inlineShape);
            ComRelease.Final(shape);
            inlineShape = null;
            shape = replacement;
        }

        public void Dispose()
        {
            ComRelease.Final(inlineShape);
            ComRelease.Final(shape);
            // Clearing the fields after release leaves IsInline false and keeps the released
            // objects from being used through this entry.
            inlineShape = null;
            shape = null;
        }
    }
}
