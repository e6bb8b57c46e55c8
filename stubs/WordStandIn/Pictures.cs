// Stand-in for Word's pictures: InlineShapes/InlineShape (a '\u0001' story character holding a
// PictureModel), Shapes/Shape/ShapeRange (floating ShapeModels anchored at a story position) and
// their PictureFormat, LineFormat, ColorFormat and WrapFormat. See Model.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Word
{
    internal sealed partial class DocModel
    {
        /// <summary>A picture character for insertion at a position: it takes the run formatting and the cell of the character it goes before.</summary>
        internal Ch NewPictureChar(int position, PictureModel picture)
        {
            var ch = new Ch('\u0001', null) { Pic = picture };
            if (position < Length)
            {
                ch.F = Chars[position].F;
                ch.Cell = Chars[position].Cell;
            }
            else if (Length > 0)
            {
                ch.F = Chars[Length - 1].F;
            }
            return ch;
        }

        /// <summary>Positions of the inline pictures in [start, end).</summary>
        internal List<int> PicturePositions(int start, int end)
        {
            var list = new List<int>();
            for (int i = Math.Max(0, start); i < Math.Min(end, Length); i++)
            {
                if (Chars[i].Pic != null) { list.Add(i); }
            }
            return list;
        }

        /// <summary>Floating shapes anchored in [start, end); a collapsed span takes the shapes anchored exactly there.</summary>
        internal List<ShapeModel> ShapesAnchoredIn(int start, int end)
        {
            var list = new List<ShapeModel>();
            foreach (var shape in State.Shapes)
            {
                bool inside = start == end ? shape.Anchor == start : shape.Anchor >= start && shape.Anchor < end;
                if (inside) { list.Add(shape); }
            }
            return list;
        }

        /// <summary>"Picture n" with the next free n, as Word names new shapes.</summary>
        internal string NextPictureName()
        {
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var shape in State.Shapes) { used.Add(shape.Pic.Name); }
            foreach (var ch in Chars) { if (ch.Pic != null) { used.Add(ch.Pic.Name); } }
            int n = 1;
            while (used.Contains("Picture " + n)) { n++; }
            return "Picture " + n;
        }
    }

    internal static partial class PictureFiles
    {
        /// <summary>Reads an image file into a PictureModel at its natural size in points (pixels at the file's DPI, 96 when it has none).</summary>
        public static PictureModel Load(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
            {
                throw new COMException("找不到图片文件：" + fileName);
            }
            byte[] bytes = File.ReadAllBytes(fileName);
            string extension = Path.GetExtension(fileName).ToLowerInvariant();
            var picture = new PictureModel { Bytes = bytes, ContentType = ContentTypeOf(extension) };
            if (!MetafileSize(bytes, out float width, out float height))
            {
                try
                {
                    using (var stream = new MemoryStream(bytes))
                    using (var image = Image.FromStream(stream))
                    {
                        float dpiX = image.HorizontalResolution > 1f ? image.HorizontalResolution : 96f;
                        float dpiY = image.VerticalResolution > 1f ? image.VerticalResolution : 96f;
                        width = image.Width * 72f / dpiX;
                        height = image.Height * 72f / dpiY;
                    }
                }
                catch (Exception exception) when (!(exception is COMException))
                {
                    throw new COMException("无法读取图片文件：" + fileName, exception);
                }
            }
            picture.Width = picture.OriginalWidth = width;
            picture.Height = picture.OriginalHeight = height;
            return picture;
        }

        private static string ContentTypeOf(string extension)
        {
            switch (extension)
            {
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".bmp": return "image/bmp";
                case ".tif": case ".tiff": return "image/tiff";
                case ".emf": return "image/x-emf";
                case ".wmf": return "image/x-wmf";
                default: return "image/png";
            }
        }

        /// <summary>Size of an EMF (header frame, 0.01 mm) or placeable WMF (bounding box and units per inch).</summary>
        private static bool MetafileSize(byte[] bytes, out float width, out float height)
        {
            width = height = 0f;
            if (bytes.Length >= 44 && BitConverter.ToInt32(bytes, 0) == 1 && BitConverter.ToInt32(bytes, 40) == 0x464D4520)
            {
                width = (BitConverter.ToInt32(bytes, 32) - BitConverter.ToInt32(bytes, 24)) / 100f * 72f / 25.4f;
                height = (BitConverter.ToInt32(bytes, 36) - BitConverter.ToInt32(bytes, 28)) / 100f * 72f / 25.4f;
                return width > 0f && height > 0f;
            }
            if (bytes.Length >= 22 && BitConverter.ToUInt32(bytes, 0) == 0x9AC6CDD7)
            {
                float unitsPerInch = BitConverter.ToUInt16(bytes, 14);
                if (unitsPerInch <= 0f) { return false; }
                width = (BitConverter.ToInt16(bytes, 10) - BitConverter.ToInt16(bytes, 6)) * 72f / unitsPerInch;
                height = (BitConverter.ToInt16(bytes, 12) - BitConverter.ToInt16(bytes, 8)) * 72f / unitsPerInch;
                return width > 0f && height > 0f;
            }
            return false;
        }

        /// <summary>Sets a width or height; with the aspect ratio locked the other side follows at the current ratio.</summary>
        public static void Resize(PictureModel picture, float? width, float? height)
        {
            float value = width ?? height.Value;
            if (!(value > 0f)) { throw new COMException("值超出范围"); }
            if (width.HasValue)
            {
                if (picture.LockAspectRatio && picture.Width > 0f) { picture.Height = picture.Height * value / picture.Width; }
                picture.Width = value;
            }
            else
            {
                if (picture.LockAspectRatio && picture.Height > 0f) { picture.Width = picture.Width * value / picture.Height; }
                picture.Height = value;
            }
        }

        public static float Scale(float size, float original)
        {
            return original > 0f ? size / original * 100f : 100f;
        }

        public static float Normalize(float degrees)
        {
            float value = degrees % 360f;
            return value < 0f ? value + 360f : value;
        }

        public static COMException Deleted()
        {
            return new COMException("对象已被删除");
        }
    }

    public partial class InlineShapes : IEnumerable
    {
        private readonly Document doc;
        /// <summary>The span the collection covers; null for the whole document.</summary>
        private readonly Range span;

        internal InlineShapes(Document document, Range range)
        {
            doc = document;
            span = range;
        }

        private List<int> Positions()
        {
            return span == null
                ? doc.Model.PicturePositions(0, doc.Model.Length)
                : doc.Model.PicturePositions(span.Start, span.End);
        }

        public int Count { get { return Positions().Count; } }

        public InlineShape this[int index]
        {
            get
            {
                var positions = Positions();
                if (index < 1 || index > positions.Count) { throw new COMException("集合中所要求的成员不存在"); }
                return new InlineShape(doc, positions[index - 1]);
            }
        }

        public IEnumerator GetEnumerator()
        {
            foreach (int position in Positions()) { yield return new InlineShape(doc, position); }
        }

        /// <summary>Inserts a picture from a file at Range (replacing its text), or at the collection's start.</summary>
        public InlineShape AddPicture(string FileName, object LinkToFile = null, object SaveWithDocument = null, object Range = null)
        {
            // SaveWithDocument is ignored here, unlike Word, where it decides whether a linked
            // picture is also stored in the document.
            bool link = LinkToFile != null && LinkToFile != Type.Missing && Convert.ToBoolean(LinkToFile);
            var target = Range as Microsoft.Office.Interop.Word.Range;
            if (target != null && target.Doc != doc) { throw new COMException("范围不在此文档中"); }
            var picture = PictureFiles.Load(FileName);
            if (link) { picture.LinkPath = Path.GetFullPath(FileName); }
            var model = doc.Model;
            using (model.Change())
            {
                int start = target != null ? target.Start : span != null ? span.Start : 0;
                int end = target != null ? target.End : start;
                // The range's text is replaced (cell and row marks and the last paragraph mark stay).
                if (end > start) { model.DeleteText(start, end); }
                start = model.InsertPosition(Math.Min(start, Math.Max(0, model.Length - 1)));
                picture.Name = model.NextPictureName();
                model.Insert(start, new[] { model.NewPictureChar(start, picture) });
                return new InlineShape(doc, start);
            }
        }

        public InlineShape AddPicture(string FileName, ref object LinkToFile, ref object SaveWithDocument, ref object Range)
        {
            return AddPicture(FileName, LinkToFile, SaveWithDocument, Range);
        }
    }

    public partial class InlineShape
    {
        private readonly Document doc;
        /// <summary>Tracks the picture's character, so the object follows edits made before it.</summary>
        private readonly Range place;
        private PictureModel picture;

        internal InlineShape(Document document, int position)
        {
            doc = document;
            place = new Range(document, position, position + 1);
            picture = document.Model.Chars[position].Pic;
        }

        /// <summary>The position of the picture character now; throws once the picture is gone.</summary>
        private int Position
        {
            get
            {
                var chars = doc.Model.Chars;
                int found = -1;
                for (int i = place.Start; i < place.End; i++)
                {
                    if (chars[i].Pic != null && chars[i].Pic == picture) { found = i; break; }
                }
                if (found < 0 && place.End - place.Start == 1 && chars[place.Start].Pic != null)
                {
                    found = place.Start;
                    picture = chars[found].Pic;
                }
                if (found < 0) { throw PictureFiles.Deleted(); }
                if (place.Start != found || place.End != found + 1) { place.Start = found; place.End = found + 1; }
                return found;
            }
        }

        internal PictureModel Picture
        {
            get { int position = Position; return doc.Model.Chars[position].Pic; }
        }

        private void Edit(Action<PictureModel> edit)
        {
            var pic = Picture;
            using (doc.Model.Change()) { edit(pic); }
        }

        public WdInlineShapeType Type
        {
            // Only the picture and linked-picture kinds come back here, while Word's
            // InlineShape.Type also reports other kinds of inline objects.
            get { return Picture.LinkPath != null ? WdInlineShapeType.wdInlineShapeLinkedPicture : WdInlineShapeType.wdInlineShapePicture; }
        }

        public float Width
        {
            get { return Picture.Width; }
            set { Edit(pic => PictureFiles.Resize(pic, value, null)); }
        }

        public float Height
        {
            get { return Picture.Height; }
            set { Edit(pic => PictureFiles.Resize(pic, null, value)); }
        }

        /// <summary>Width as a percentage of the picture's original width.</summary>
        public float ScaleWidth
        {
            get { var pic = Picture; return PictureFiles.Scale(pic.Width, pic.OriginalWidth); }
            set { Edit(pic => PictureFiles.Resize(pic, pic.OriginalWidth * value / 100f, null)); }
        }

        public float ScaleHeight
        {
            get { var pic = Picture; return PictureFiles.Scale(pic.Height, pic.OriginalHeight); }
            set { Edit(pic => PictureFiles.Resize(pic, null, pic.OriginalHeight * value / 100f)); }
        }

        public MsoTriState LockAspectRatio
        {
            get { return Picture.LockAspectRatio ? MsoTriState.msoTrue : MsoTriState.msoFalse; }
            set { Edit(pic => pic.LockAspectRatio = value != MsoTriState.msoFalse); }
        }

        public Range Range
        {
            get { int position = Position; return new Range(doc, position, position + 1); }
        }

        public PictureFormat PictureFormat { get { return new PictureFormat(doc, () => Picture); } }

        public Borders Borders { get { return new Borders(doc, Picture.Borders); } }

        /// <summary>Removes the picture character and floats the picture, anchored where the character was.</summary>
        public Shape ConvertToShape()
        {
            int position = Position;
            var model = doc.Model;
            using (model.Change())
            {
                var pic = model.Chars[position].Pic;
                model.Delete(position, position + 1);
                var shape = new ShapeModel
                {
                    Pic = pic,
                    Anchor = position,
                    ShapeType = pic.LinkPath != null ? (int)MsoShapeType.msoLinkedPicture : (int)MsoShapeType.msoPicture
                };
                if (string.IsNullOrEmpty(pic.Name) || pic.Name == "Picture") { pic.Name = model.NextPictureName(); }
                model.State.Shapes.Add(shape);
                return new Shape(doc, shape);
            }
        }

        public void Delete()
        {
            int position = Position;
            using (doc.Model.Change()) { doc.Model.Delete(position, position + 1); }
        }

        public void Select()
        {
            int position = Position;
            doc.App.Selection.Set(doc, position, position + 1);
        }
    }

    public partial class Shapes : IEnumerable
    {
        private readonly Document doc;

        internal Shapes(Document document)
        {
            doc = document;
        }

        public int Count { get { return doc.Model.State.Shapes.Count; } }

        /// <summary>By 1-based number or by name.</summary>
        public Shape this[object Index]
        {
            get
            {
                var shapes = doc.Model.State.Shapes;
                if (Index is string name)
                {
                    foreach (var shape in shapes)
                    {
                        if (string.Equals(shape.Pic.Name, name, StringComparison.OrdinalIgnoreCase)) { return new Shape(doc, shape); }
                    }
                    throw new COMException("集合中所要求的成员不存在");
                }
                int index = Convert.ToInt32(Index);
                if (index < 1 || index > shapes.Count) { throw new COMException("集合中所要求的成员不存在"); }
                return new Shape(doc, shapes[index - 1]);
            }
        }

        public IEnumerator GetEnumerator()
        {
            foreach (var shape in doc.Model.State.Shapes.ToArray()) { yield return new Shape(doc, shape); }
        }
    }

    public partial class ShapeRange : IEnumerable
    {
        private readonly Document doc;
        private readonly List<ShapeModel> items;

        internal ShapeRange(Document document, List<ShapeModel> shapes)
        {
            doc = document;
            items = shapes;
        }

        internal static ShapeRange Anchored(Document document, int start, int end)
        {
            return new ShapeRange(document, document.Model.ShapesAnchoredIn(start, end));
        }

        public int Count { get { return items.Count; } }

        public IEnumerator GetEnumerator()
        {
            foreach (var shape in items) { yield return new Shape(doc, shape); }
        }
    }

    public partial class Shape
    {
        private readonly Document doc;
        private ShapeModel model;

        internal Shape(Document document, ShapeModel shape)
        {
            doc = document;
            model = shape;
        }

        internal Document Doc { get { return doc; } }

        /// <summary>
        /// The shape's model while it is in the document. An undo puts copies in place of the
        /// shapes, so a shape no longer there is found again by its (unique) name; else it is gone.
        /// </summary>
        internal ShapeModel Model
        {
            get
            {
                var shapes = doc.Model.State.Shapes;
                if (shapes.Contains(model)) { return model; }
                var named = shapes.FindAll(shape => shape.Pic.Name == model.Pic.Name);
                if (named.Count != 1) { throw PictureFiles.Deleted(); }
                model = named[0];
                return model;
            }
        }

        private void Edit(Action<ShapeModel> edit)
        {
            var shape = Model;
            using (doc.Model.Change()) { edit(shape); }
        }

        public MsoShapeType Type { get { return (MsoShapeType)Model.ShapeType; } }

        public string Name
        {
            get { return Model.Pic.Name; }
            set { Edit(shape => shape.Pic.Name = value ?? string.Empty); }
        }

        public float Left
        {
            get { return Model.Left; }
            set { Edit(shape => shape.Left = value); }
        }

        public float Top
        {
            get { return Model.Top; }
            set { Edit(shape => shape.Top = value); }
        }

        public float Width
        {
            get { return Model.Pic.Width; }
            set { Edit(shape => PictureFiles.Resize(shape.Pic, value, null)); }
        }

        public float Height
        {
            get { return Model.Pic.Height; }
            set { Edit(shape => PictureFiles.Resize(shape.Pic, null, value)); }
        }

        public MsoTriState LockAspectRatio
        {
            get { return Model.Pic.LockAspectRatio ? MsoTriState.msoTrue : MsoTriState.msoFalse; }
            set { Edit(shape => shape.Pic.LockAspectRatio = value != MsoTriState.msoFalse); }
        }

        public WdRelativeHorizontalPosition RelativeHorizontalPosition
        {
            get { return Model.RelativeHorizontalPosition; }
            set { Edit(shape => shape.RelativeHorizontalPosition = value); }
        }

        public WdRelativeVerticalPosition RelativeVerticalPosition
        {
            get { return Model.RelativeVerticalPosition; }
            set { Edit(shape => shape.RelativeVerticalPosition = value); }
        }

        public float Rotation
        {
            get { return Model.Pic.Rotation; }
            set { Edit(shape => shape.Pic.Rotation = PictureFiles.Normalize(value)); }
        }

        public void IncrementRotation(float Increment)
        {
            Edit(shape => shape.Pic.Rotation = PictureFiles.Normalize(shape.Pic.Rotation + Increment));
        }

        public WrapFormat WrapFormat { get { return new WrapFormat(this); } }

        public LineFormat Line { get { return new LineFormat(doc, () => Model.Pic); } }

        public PictureFormat PictureFormat { get { return new PictureFormat(doc, () => Model.Pic); } }

        /// <summary>The anchoring range: the story character the shape is anchored at.</summary>
        public Range Anchor
        {
            get { int anchor = Model.Anchor; return new Range(doc, anchor, anchor + 1); }
        }

        /// <summary>Puts the picture back in the text as a '\u0001' at the anchor and removes the shape.</summary>
        public InlineShape ConvertToInlineShape()
        {
            var shape = Model;
            var docModel = doc.Model;
            using (docModel.Change())
            {
                int position = docModel.InsertPosition(Math.Min(shape.Anchor, Math.Max(0, docModel.Length - 1)));
                docModel.State.Shapes.Remove(shape);
                docModel.Insert(position, new[] { docModel.NewPictureChar(position, shape.Pic) });
                return new InlineShape(doc, position);
            }
        }

        public void Delete()
        {
            var shape = Model;
            using (doc.Model.Change()) { doc.Model.State.Shapes.Remove(shape); }
        }

        public void Select(object Replace = null)
        {
            bool replace = Replace == null || Replace == System.Type.Missing || Convert.ToBoolean(Replace);
            doc.App.Selection.SelectShape(doc, Model, replace);
        }
    }

    public partial class PictureFormat
    {
        private readonly Document doc;
        private readonly Func<PictureModel> picture;

        internal PictureFormat(Document document, Func<PictureModel> resolve)
        {
            doc = document;
            picture = resolve;
        }

        public MsoPictureColorType ColorType
        {
            get { return (MsoPictureColorType)picture().ColorType; }
            set
            {
                var pic = picture();
                using (doc.Model.Change()) { pic.ColorType = (int)value; }
            }
        }
    }

    public partial class LineFormat
    {
        private readonly Document doc;
        private readonly Func<PictureModel> picture;

        internal LineFormat(Document document, Func<PictureModel> resolve)
        {
            doc = document;
            picture = resolve;
        }

        public MsoTriState Visible
        {
            get { return picture().LineVisible ? MsoTriState.msoTrue : MsoTriState.msoFalse; }
            set
            {
                var pic = picture();
                using (doc.Model.Change()) { pic.LineVisible = value != MsoTriState.msoFalse; }
            }
        }

        public float Weight
        {
            get { return picture().LineWeight; }
            set
            {
                var pic = picture();
                using (doc.Model.Change()) { pic.LineWeight = value; }
            }
        }

        public ColorFormat ForeColor { get { return new ColorFormat(doc, picture); } }
    }

    public partial class ColorFormat
    {
        private readonly Document doc;
        private readonly Func<PictureModel> picture;

        internal ColorFormat(Document document, Func<PictureModel> resolve)
        {
            doc = document;
            picture = resolve;
        }

        /// <summary>The line colour as 0x00BBGGRR.</summary>
        public int RGB
        {
            get { return picture().LineColor; }
            set
            {
                var pic = picture();
                using (doc.Model.Change()) { pic.LineColor = value; }
            }
        }
    }

    public partial class WrapFormat
    {
        private readonly Shape owner;

        internal WrapFormat(Shape shape)
        {
            owner = shape;
        }

        /// <summary>Setting wdWrapInline puts the picture back in the text, as Word does.</summary>
        public WdWrapType Type
        {
            get { return owner.Model.WrapType; }
            set
            {
                if (value == WdWrapType.wdWrapInline) { owner.ConvertToInlineShape(); return; }
                var shape = owner.Model;
                using (owner.Doc.Model.Change()) { shape.WrapType = value; }
            }
        }
    }

    public partial class Document
    {
        public InlineShapes InlineShapes { get { return new InlineShapes(this, null); } }
        public Shapes Shapes { get { return new Shapes(this); } }
    }

    public partial class Range
    {
        public InlineShapes InlineShapes { get { return new InlineShapes(Doc, new Range(Doc, Start, End)); } }
        public ShapeRange ShapeRange { get { return ShapeRange.Anchored(Doc, Start, End); } }
    }
}
