using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PrideDor.WordAddIn.Dialogs;
using PrideDor.WordAddIn.Tests.Harness;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

namespace PrideDor.WordAddIn.Tests.Jobs;

public class PictureToolTests
{
    /// <summary>
    /// Describe's output for PictureDocument before any job runs.
    /// </summary>
    private const string Initial = "I288x144 | I288x216 | F300x300 Front";
    /// <summary>Word's wdWrapFront, a wrap the add-in never names.</summary>
    private const Word.WdWrapType WrapFront = (Word.WdWrapType)3;

    /// <summary>The jobs that run one action per picture through the shared batch loop, in one undo record.</summary>
    [Theory]
    [InlineData("OnPictureResize", 0, 3, "I340.2x170.1 center | I340.2x255.1 center | F340.2x340.2 Front center")]
    [InlineData("OnPictureInline", 3, 1, "I288x144 | I288x216 | I300x300")]
    [InlineData("OnPictureSquare", 1, 1, "F288x144 Square | I288x216 | F300x300 Front")]
    [InlineData("OnPictureCenter", 2, 1, "I288x144 | I288x216 center | F300x300 Front")]
    [InlineData("OnPictureCenterAll", 0, 3, "I288x144 center | I288x216 center | F300x300 Front center")]
    [InlineData("OnPictureRotateRight", 1, 1, "I288x144 r90 | I288x216 | F300x300 Front")]
    [InlineData("OnPictureRotate180", 3, 1, "I288x144 | I288x216 | F300x300 Front r180")]
    [InlineData("OnPictureGray", 0, 3, "I288x144 gray | I288x216 gray | F300x300 Front gray")]
    public void BatchJobChangesThePicturesInScopeAndUndoesInOneStep(string callback, int select, int count, string expected)
    {
        using var session = new AddInSession();
        var document = PictureDocument(session);
        Select(document, select);
        // Only resizing opens a form, and only graying asks for confirmation. Every other job runs
        // straight from the click.
        if (callback == "OnPictureResize")
        {
            // Whole document, width 12 cm, height by the aspect ratio, paragraphs centred.
            session.Dialogs.Answer<PictureSizeForm>(form => { Field<ComboBox>(form, "scope").SelectedIndex = 1; Field<NumericUpDown>(form, "width").Value = 12M; Ok(form); });
        }
        if (callback == "OnPictureGray") { session.Dialogs.AnswerMessage(DialogResult.OK); }

        session.Click(callback);

        Assert.Equal(expected, Describe(document));
        Assert.Contains("完成：已处理 " + count + " 张图片", session.Word.StatusBar);
        // One undo step restoring Initial shows that the whole batch was one undo record.
        document.Undo(1);
        Assert.Equal(Initial, Describe(document));
    }

    [Fact]
    public void SelectAllSelectsTheInlinePicturesAndNamesTheFloatingOne()
    {
        using var session = new AddInSession();
        var document = PictureDocument(session);
        // "中间正文" already has an everyone-editable range of the user's own.
        document.Range(10, 14).Editors.Add(Word.WdEditorType.wdEditorEveryone);

        session.Click("OnSelectAllPictures");

        Assert.StartsWith("已选中当前文档的 2 张嵌入式图片。 文档另有 1 张浮动图片", session.Word.StatusBar);
        var selection = session.Word.Selection;
        // The selection runs from the first inline picture at 6 to just past the second one at 15.
        Assert.Equal(new[] { 6, 16 }, new[] { selection.Start, selection.End });
        Assert.Equal(2, selection.InlineShapes.Count);
        // Adding and then removing the temporary ranges must not leave the document marked as
        // modified.
        Assert.True(document.Saved);
        // Only the temporary ranges on the pictures are removed.
        Assert.Equal(1, document.Range(10, 14).Editors.Count);
        Assert.Equal(0, document.InlineShapes[1].Range.Editors.Count);
    }

    [Fact]
    public void BorderDrawsThenClearsLinesOnInlineAndFloatingPictures()
    {
        using var session = new AddInSession();
        var document = PictureDocument(session);
        session.Dialogs.Answer<PictureBorderForm>(form =>
        {
            Field<ComboBox>(form, "scope").SelectedIndex = 1;
            Field<NumericUpDown>(form, "width").Value = 1.5M;
            // The colour is private state set directly, so no colour dialog opens. Red is 255 as a
            // Word colour value because red is the low byte.
            typeof(PictureBorderForm).GetField("selectedColor", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, Color.Red);
            Ok(form);
        });
        session.Click("OnPictureBorder");

        var borders = document.InlineShapes[2].Borders;
        // A width of 1.5 pt maps to wdLineWidth150pt on inline pictures and to Weight 1.5 on the
        // floating one.
        Assert.Equal((Word.WdLineStyle.wdLineStyleSingle, Word.WdLineWidth.wdLineWidth150pt, (Word.WdColor)255),
            (borders.OutsideLineStyle, borders.OutsideLineWidth, borders.OutsideColor));
        var line = document.Shapes[1].Line;
        Assert.Equal((Microsoft.Office.Core.MsoTriState.msoTrue, 1.5f, 255), (line.Visible, line.Weight, line.ForeColor.RGB));

        // A width of 0 clears the borders instead of drawing them, and it covers all 3 pictures.
        session.Dialogs.Answer<PictureBorderForm>(form => { Field<ComboBox>(form, "scope").SelectedIndex = 1; Field<NumericUpDown>(form, "width").Value = 0M; Ok(form); });
        session.Click("OnPictureBorder");

        Assert.Equal(0, document.InlineShapes[1].Borders.Enable);
        Assert.Equal(0, document.InlineShapes[2].Borders.Enable);
        Assert.Equal(Microsoft.Office.Core.MsoTriState.msoFalse, document.Shapes[1].Line.Visible);
        Assert.Contains("清除图片边框完成：已处理 3 张图片", session.Word.StatusBar);
    }

    [Fact]
    public void UnifyGivesEveryPictureTheSelectedOnesSizeAndLayout()
    {
        using var session = new AddInSession();
        var document = PictureDocument(session);
        // The second inline picture (288x216) is the template. The floating picture also becomes
        // inline and takes the template's size and centring.
        Select(document, 2);
        session.Dialogs.AnswerMessage(DialogResult.OK);

        session.Click("OnPictureUnify");

        Assert.Contains("将以当前图片为模板，把全文 3 张图片", session.Dialogs.Messages.Single());
        Assert.Equal("I288x216 center | I288x216 center | I288x216 center", Describe(document));
    }

    [Fact]
    public void InsertPutsTheChosenFilesInATableWithFileNameCaptions()
    {
        using var session = new AddInSession();
        // The caret goes in the empty second paragraph, where the table is inserted.
        var document = session.NewDocument("插图如下：", "");
        string[] files =
        {
            Image(session.Folder, "甲.png", 1200, 600),
            Image(session.Folder, "乙.jpg", 100, 80),
            Image(session.Folder, "丙.png", 400, 400)
        };
        int caret = document.Paragraphs[2].Range.Start;
        document.Range(caret, caret).Select();
        session.Dialogs.AnswerCommonDialog(files);
        session.Dialogs.Answer<PictureArrangeForm>(Ok);

        session.Click("OnPictureInsert");

        // With the default 2 columns, picture rows 1 and 3 alternate with caption rows 2 and 4.
        // The captions are file names without their extension.
        Assert.Equal("已插入 3 张图片，按 2 列排列并添加文件名注释。可按一次 Ctrl+Z 撤销。", session.Dialogs.Messages.Single());
        var table = document.Tables[1];
        Assert.Equal((4, 2), (table.Rows.Count, table.Columns.Count));
        Assert.Equal(new[] { "甲", "乙", "丙" }, new[] { (2, 1), (2, 2), (4, 1) }.Select(c => table.Cell(c.Item1, c.Item2).Range.Text.TrimEnd('\r', '\a')));
        var setup = document.PageSetup;
        // The cell width is the text width divided by the columns, less 10 pt. 甲 (1200x600) fills
        // the cell at half that height. 乙 is 100x80 px, which at 96 dpi is 75x60 pt; it already
        // fits, so it keeps that size.
        float cellWidth = (setup.PageWidth - setup.LeftMargin - setup.RightMargin) / 2 - 10f;
        var sizes = new[] { (1, 1), (1, 2), (3, 1) }.Select(c => table.Cell(c.Item1, c.Item2).Range.InlineShapes[1])
            .Select(p => $"{p.Width:0.#}x{p.Height:0.#}");
        Assert.Equal(new[] { $"{cellWidth:0.#}x{cellWidth / 2:0.#}", "75x60", $"{cellWidth:0.#}x{cellWidth:0.#}" }, sizes);
    }

    [Fact]
    public void ArrangeMovesThePicturesIntoATableAfterABackup()
    {
        using var session = new AddInSession();
        var document = PictureDocument(session);
        // Three pictures in 3 columns need one row, and no caption rows are expected here.
        session.Dialogs.Answer<PictureArrangeForm>(form => { Field<ComboBox>(form, "scope").SelectedIndex = 1; Field<NumericUpDown>(form, "columns").Value = 3M; Ok(form); });
        session.Dialogs.AnswerMessage(DialogResult.OK);

        session.Click("OnPictureArrange");

        Assert.Equal("将把 3 张图片重新放入 3 列表格，并删除原位置图片。是否继续？", session.Dialogs.Messages[0]);
        Assert.StartsWith("图片快速排列完成：已处理 3 张图片。", session.Dialogs.Messages[1]);
        // The backup path is everything after "备份：" in the completion message.
        Assert.True(File.Exists(session.Dialogs.Messages[1].Split(new[] { "备份：" }, StringSplitOptions.None)[1]));
        var table = document.Tables[1];
        Assert.Equal((1, 3), (table.Rows.Count, table.Columns.Count));
        Assert.Equal(new[] { 1, 1, 1 }, Enumerable.Range(1, 3).Select(c => table.Cell(1, c).Range.InlineShapes.Count));
        // The floating picture is also moved into the table as an inline picture.
        Assert.Equal((3, 0), (document.InlineShapes.Count, document.Shapes.Count));
        var setup = document.PageSetup;
        float cellWidth = (setup.PageWidth - setup.LeftMargin - setup.RightMargin) / 3 - 10f;
        Assert.All(document.InlineShapes.Cast<Word.InlineShape>(), picture => Assert.Equal(cellWidth, picture.Width, 2));
        // The table takes the first picture's place; the pictures' own paragraphs keep their text.
        Assert.Equal(new[] { "第一段正文", "\u0001", "\u0001", "\u0001", "", "图一", "中间正文", "图二", "浮动图所在段" }, AddInSession.Paragraphs(document));
    }

    [Fact]
    public void CompressWritesASmallerCopyAndLeavesTheDocumentAlone()
    {
        using var session = new AddInSession();
        var document = PictureDocument(session);
        string original = document.FullName;
        // The original bytes are read up front to prove the document file is never rewritten.
        byte[] before = File.ReadAllBytes(original);
        session.Dialogs.Answer<PictureCompressionForm>(Ok);
        // The save dialog opens on the document's folder with "<name>_压缩版.docx"; the user keeps it.
        session.Dialogs.AnswerCommonDialog();

        session.Click("OnPictureCompress");

        string output = Path.Combine(session.Folder, "图片_压缩版.docx");
        string message = session.Dialogs.Messages.Single();
        // The first two pictures are shown below their pixel size and can be made smaller. The
        // floating one is shown at its 96 dpi size, so its entry stays the same size.
        Assert.Contains("支持压缩：3 张\r\n实际缩小：2 张\r\n跳过：1 张", message);
        Assert.EndsWith("保存位置：" + output, message);
        Assert.True(new FileInfo(output).Length < before.Length);
        Assert.Equal(before, File.ReadAllBytes(original));
        Assert.True(document.Saved);
        Assert.Equal(Initial, Describe(document));
        var media = Media(original);
        var smaller = Media(output);
        // The copy has the same media names, so pictures are replaced in place rather than added
        // or renamed.
        Assert.Equal(media.Keys, smaller.Keys);
        Assert.Equal(new[] { true, true, false }, media.Keys.Select(k => smaller[k].Length < media[k].Length));
    }

    [Fact]
    public void ExportWritesThePackageImagesAndRenamesOnAClash()
    {
        using var session = new AddInSession();
        var document = PictureDocument(session);
        string folder = Path.Combine(session.Folder, "导出");
        Directory.CreateDirectory(folder);
        // One folder answer for each of the two runs. In the second run all three names are taken,
        // so "-2" goes before each extension.
        session.Dialogs.AnswerCommonDialog(folder);
        session.Dialogs.AnswerCommonDialog(folder);

        session.Click("OnPictureExport");
        session.Click("OnPictureExport");

        Assert.Equal("已导出 3 个原始图片文件到：\r\n" + folder, session.Dialogs.Messages[0]);
        Assert.EndsWith("其中 3 个文件因重名已自动改名。", session.Dialogs.Messages[1]);
        var media = Media(document.FullName);
        Assert.Equal(media.Keys.Concat(media.Keys.Select(k => Path.GetFileNameWithoutExtension(k) + "-2" + Path.GetExtension(k))).OrderBy(n => n),
            Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
        Assert.All(media, item => Assert.Equal(item.Value, File.ReadAllBytes(Path.Combine(folder, item.Key))));
        // The second package entry matches photo-b.jpg byte for byte, so export writes the package
        // bytes without re-encoding them.
        Assert.Equal(File.ReadAllBytes(Path.Combine(session.Folder, "photo-b.jpg")), media.Values.ElementAt(1));
    }

    [Fact]
    public void DeleteRemovesTheSelectedPictureAfterABackup()
    {
        using var session = new AddInSession();
        var document = PictureDocument(session);
        Select(document, 2);
        session.Dialogs.Answer<PictureScopeForm>(Ok);
        session.Dialogs.AnswerMessage(DialogResult.OK);

        session.Click("OnPictureDelete");

        Assert.Equal("即将删除 1 张图片。此操作会创建备份，是否继续？", session.Dialogs.Messages[0]);
        Assert.StartsWith("已删除 1 张图片。", session.Dialogs.Messages[1]);
        Assert.True(File.Exists(session.Dialogs.Messages[1].Split(new[] { "备份：" }, StringSplitOptions.None)[1]));
        Assert.Equal("I288x144 | F300x300 Front", Describe(document));
    }

    [Fact]
    public void NextAndPreviousSelectTheNeighbouringPictureAndScrollToIt()
    {
        using var session = new AddInSession();
        var document = PictureDocument(session);
        var scrolled = new List<int>();
        // The event is non-public, so its add accessor is called through reflection. The handler
        // records the start of every range that is scrolled to.
        typeof(Word.Application).GetEvent("ScrollRequested", BindingFlags.Instance | BindingFlags.NonPublic).GetAddMethod(true)
            .Invoke(session.Word, new object[] { (Action<Word.Document, int, int>)((doc, start, end) => scrolled.Add(start)) });
        Select(document, 1);
        var visited = new List<string>();
        // Starting on picture 1, two steps forward reach the floating picture at its anchor, 19.
        // Three steps back go 2, 1 and then stay on 1, with no wrap-around. The split keeps only
        // the first clause of the status text.
        foreach (string callback in new[] { "OnPictureNext", "OnPictureNext", "OnPicturePrevious", "OnPicturePrevious", "OnPicturePrevious" })
        {
            session.Click(callback);
            visited.Add(session.Word.Selection.Start + " " + session.Word.StatusBar.Split('；')[0]);
        }

        Assert.Equal(new[] { "15 已定位到图片 2 / 3", "19 已定位到图片 3 / 3", "15 已定位到图片 2 / 3", "6 已定位到图片 1 / 3", "6 已定位到图片 1 / 3" }, visited);
        Assert.Equal(new[] { 15, 19, 15, 6, 6 }, scrolled);
        Assert.Empty(session.Dialogs.Messages);
    }

    [Fact]
    public void JobsOnADocumentWithoutPicturesSaySoAndChangeNothing()
    {
        using var session = new AddInSession();
        var document = session.NewDocument("只有文字");

        // A batch job and a navigation command both stop with the same message.
        session.Click("OnPictureCenterAll");
        session.Click("OnPictureNext");

        Assert.Equal(new[] { "当前文档正文中没有图片。", "当前文档正文中没有图片。" }, session.Dialogs.Messages);
        Assert.Equal(new[] { "只有文字" }, AddInSession.Paragraphs(document));
    }

    [Fact]
    public void CompressRefusesAnUnsavedDocument()
    {
        using var session = new AddInSession();
        var document = PictureDocument(session);
        // The inserted text leaves the document with unsaved changes. The new document that
        // follows has no .docx or .docm extension, so each one is refused for its own reason, and
        // no compressed copy is written.
        document.Paragraphs[1].Range.InsertBefore("新");

        session.Click("OnPictureCompress");
        session.NewDocument("新文档");
        session.Click("OnPictureCompress");

        Assert.Equal(new[]
        {
            "当前文档还有未保存的修改。请先按 Ctrl+S 保存，再点击“图片压缩”。",
            "图片批量压缩一期仅支持 DOCX 和 DOCM 文档。请先将当前文档另存为 DOCX 或 DOCM。"
        }, session.Dialogs.Messages);
        Assert.Equal(new[] { "图片.docx" }, Directory.GetFiles(session.Folder, "*.docx").Select(Path.GetFileName));
    }

    /// <summary>
    /// Two inline pictures shown smaller than their pixels (PNG 1200x600 px at 288x144 pt in
    /// paragraph 2, JPEG 1600x1200 px at 288x216 pt in paragraph 4) and one floating PNG (400x400
    /// px at its 96 dpi size, 300x300 pt, in front of the text) anchored at paragraph 5, saved as
    /// 图片.docx.
    /// </summary>
    private static Word.Document PictureDocument(AddInSession session)
    {
        var document = session.NewDocument("第一段正文", "图一", "中间正文", "图二", "浮动图所在段");
        // Setting the width lets the height follow the aspect ratio: 1200x600 gives 288x144, and
        // 1600x1200 gives 288x216.
        AddPicture(document, 2, Image(session.Folder, "photo-a.png", 1200, 600)).Width = 288f;
        AddPicture(document, 4, Image(session.Folder, "photo-b.jpg", 1600, 1200)).Width = 288f;
        // 400 px at 96 dpi is 300 pt. The picture is converted to a floating shape only after it
        // has been inserted inline.
        AddPicture(document, 5, Image(session.Folder, "photo-c.png", 400, 400)).ConvertToShape()
            .WrapFormat.Type = WrapFront;
        session.Save(document, "图片.docx");
        Assert.Equal(Initial, Describe(document));
        return document;
    }

    private static Word.InlineShape AddPicture(Word.Document document, int paragraph, string file)
    {
        int start = document.Paragraphs[paragraph].Range.Start;
        // The picture is embedded, not linked, so the saved package holds it under word/media.
        return document.InlineShapes.AddPicture(file, false, true, document.Range(start, start));
    }

    private static string Image(string folder, string name, int width, int height)
    {
        string path = Path.Combine(folder, name);
        using (var bitmap = new Bitmap(width, height))
        {
            using (var graphics = Graphics.FromImage(bitmap))
            using (var brush = new LinearGradientBrush(new Rectangle(0, 0, width, height), Color.SteelBlue, Color.Orange, 35f))
            {
                graphics.FillRectangle(brush, 0, 0, width, height);
                graphics.FillEllipse(Brushes.White, width / 4, height / 4, width / 2, height / 2);
            }
            // Grain over the top third, as in a photo, so that fewer pixels take fewer bytes.
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height / 3), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            var grain = new byte[data.Stride * data.Height];
            // Seeding with the width makes every image the same on every run.
            new Random(width).NextBytes(grain);
            for (int alpha = 3; alpha < grain.Length; alpha += 4) { grain[alpha] = 255; }
            System.Runtime.InteropServices.Marshal.Copy(grain, 0, data.Scan0, grain.Length);
            bitmap.UnlockBits(data);
            bitmap.Save(path, name.EndsWith(".png") ? ImageFormat.Png : ImageFormat.Jpeg);
        }
        return path;
    }

    /// <summary>0: caret at the start; 1, 2: that inline picture; 3: the floating picture.</summary>
    private static void Select(Word.Document document, int picture)
    {
        // An index of 0 selects nothing and leaves the caret where it is.
        if (picture == 3) { document.Shapes[1].Select(); }
        else if (picture > 0) { document.InlineShapes[picture].Select(); }
    }

    /// <summary>
    /// The pictures in story order: I(nline) or F(loating), size in points, the floating wrap, and
    /// "center" (its paragraph centred), "rN" (rotation), "gray" (colour type) where they apply.
    /// </summary>
    private static string Describe(Word.Document document)
    {
        var items = new List<(int Position, string Text)>();
        foreach (Word.InlineShape picture in document.InlineShapes)
        {
            // Word has no Rotation on an inline picture; the stand-in keeps it on the picture it holds.
            var model = picture.GetType().GetProperty("Picture", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(picture);
            float rotation = (float)model.GetType().GetField("Rotation").GetValue(model);
            items.Add((picture.Range.Start, Text("I", picture.Width, picture.Height, null, picture.Range, rotation, picture.PictureFormat.ColorType)));
        }
        foreach (Word.Shape picture in document.Shapes)
        {
            // Front is matched by its value. Other wraps print their enum name without the
            // "wdWrap" prefix, so wdWrapSquare becomes Square.
            string wrap = picture.WrapFormat.Type == WrapFront ? "Front" : picture.WrapFormat.Type.ToString().Replace("wdWrap", "");
            items.Add((picture.Anchor.Start, Text("F", picture.Width, picture.Height, wrap, picture.Anchor, picture.Rotation, picture.PictureFormat.ColorType)));
        }
        // Ordering inline positions together with floating anchors gives story order.
        return string.Join(" | ", items.OrderBy(item => item.Position).Select(item => item.Text));
    }

    private static string Text(string kind, float width, float height, string wrap, Word.Range range, float rotation, Microsoft.Office.Core.MsoPictureColorType color)
    {
        return $"{kind}{width:0.#}x{height:0.#}" + (wrap == null ? "" : " " + wrap)
            + (range.ParagraphFormat.Alignment == Word.WdParagraphAlignment.wdAlignParagraphCenter ? " center" : "")
            + (rotation == 0f ? "" : $" r{rotation:0}")
            + (color == Microsoft.Office.Core.MsoPictureColorType.msoPictureGrayscale ? " gray" : "");
    }

    /// <summary>The word/media parts of a saved package by file name, in package order.</summary>
    private static Dictionary<string, byte[]> Media(string path)
    {
        using var archive = new ZipArchive(File.OpenRead(path), ZipArchiveMode.Read);
        // ToDictionary throws on a duplicate name, which cannot happen within one media folder.
        return archive.Entries.Where(e => e.FullName.StartsWith("word/media/")).ToDictionary(e => e.Name, e =>
        {
            using var stream = e.Open();
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return buffer.ToArray();
        });
    }

    /// <summary>A private field of a form or dialog (of <paramref name="type"/>, else of its own type).</summary>
    private static T Field<T>(object owner, string name, Type type = null)
    {
        // Pass type when the field is declared on a base class, because a non-public GetField on a
        // derived type does not return a base class's private fields.
        return (T)(type ?? owner.GetType()).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
    }

    private static void Ok(Form form)
    {
        ((Button)form.AcceptButton).PerformClick();
    }
}
