using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PrideDor.WordAddIn.Dialogs;
using PrideDor.WordAddIn.Tests.Harness;
using static PrideDor.WordAddIn.Tests.Harness.DialogAnswerer;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

namespace PrideDor.WordAddIn.Tests.Jobs;

/// <summary>
/// Reference formatting (参考文件套版) and style presets (样式预设). Presets are saved under the
/// user's local application data, which Mono takes from XDG_DATA_HOME at each call: every test
/// points it at a temporary folder and puts it back afterwards.
/// </summary>
public class ReferenceStyleTests : IDisposable
{
    /// <summary>
    /// Field initialisers run before the constructor body, so this reads the value from before the
    /// test changed it.
    /// </summary>
    private readonly string previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets its own folder.
    /// </summary>
    private readonly string dataHome = Path.Combine(Path.GetTempPath(), "wordaddin-presets-" + Guid.NewGuid().ToString("N"));

    public ReferenceStyleTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
        // A failed delete is ignored. A missing folder raises DirectoryNotFoundException, which is
        // an IOException.
        try { Directory.Delete(dataHome, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// This is the folder where the add-in keeps its .preset.xml and .reference.docx files.
    /// </summary>
    private string PresetFolder { get { return Path.Combine(dataHome, "PrideDor", "StylePresets"); } }

    [Fact]
    public void ImportToGalleryCopiesTheReferenceStylesBacksUpAndSavesAPreset()
    {
        using var session = new AddInSession();
        string reference = MakeReference(session);
        var document = MakeTarget(session, "target.docx");
        string[] text = AddInSession.Paragraphs(document);

        string[] affected = null;
        session.Dialogs.AnswerCommonDialog(reference);
        session.Dialogs.Answer<StylePreviewForm>(form =>
        {
            // The conflict list is the ListView without check boxes. Column 1 counts the target
            // paragraphs that use each style: Normal and Heading 1–4 have one each.
            var conflicts = Find<ListView>(form, list => !list.CheckBoxes);
            affected = conflicts.Items.Cast<ListViewItem>().Select(item => item.SubItems[1].Text).ToArray();
            Press(form, "导入到样式库");
        });
        session.Click("OnReferenceFormat");

        Assert.Equal(0, session.Dialogs.Pending);
        Assert.Equal(new[] { "1", "1", "1", "1", "1" }, affected);
        string message = Assert.Single(session.Dialogs.Messages);
        Assert.StartsWith("已向当前文档导入", message);
        AssertReferenceStyles(document);
        Assert.Equal(text, AddInSession.Paragraphs(document));
        // "备份：" is 3 characters long. Trim removes any trailing line break, leaving just the path
        // of the backup, which sits beside the document.
        string backup = message.Substring(message.IndexOf("备份：") + 3).Trim();
        Assert.True(File.Exists(backup), backup);
        Assert.Equal(session.Folder, Path.GetDirectoryName(backup));
        Assert.Single(Directory.GetFiles(PresetFolder, "*.preset.xml"));
        Assert.Single(Directory.GetFiles(PresetFolder, "*.reference.docx"));
    }

    [Fact]
    public void ApplyToDocumentRestylesTheParagraphsVerifiesAllAndUndoesInOneStep()
    {
        using var session = new AddInSession();
        string reference = MakeReference(session);
        var document = MakeTarget(session, "target.docx");
        var heading = document.Paragraphs[1].Range;
        // Direct formatting is added and then saved, because an unsaved document would be refused.
        // Applying the styles replaces it: 22 = 24 − 2 × 1 and 6 = 6 × 1.
        heading.Font.Size = 30f;
        heading.ParagraphFormat.SpaceBefore = 40f;
        document.Save();

        session.Dialogs.AnswerCommonDialog(reference);
        session.Dialogs.Answer<StylePreviewForm>(form => Press(form, "应用到文档"));
        session.Click("OnReferenceFormat");

        Assert.Equal(2, session.Dialogs.Messages.Count);
        Assert.True(session.Dialogs.Messages[0].Contains("全部成功"), session.Dialogs.Messages[0]);
        Assert.Contains("已保存为预设", session.Dialogs.Messages[1]);
        AssertReferenceStyles(document);
        Assert.Equal(22f, document.Paragraphs[1].Range.Font.Size);
        Assert.Equal(6f, document.Paragraphs[1].Range.ParagraphFormat.SpaceBefore);
        // The body paragraph takes the Chinese font from the reference's Normal style.
        Assert.Equal("仿宋", document.Paragraphs[5].Range.Font.NameFarEast);

        // A single undo step brings back both the direct formatting and Normal's 10.5 pt.
        document.Undo(1);
        Assert.Equal(30f, document.Paragraphs[1].Range.Font.Size);
        Assert.Equal(10.5f, document.Styles[Word.WdBuiltinStyle.wdStyleNormal].Font.Size);
    }

    [Fact]
    public void PresetListRenamesAppliesToAnotherDocumentAndDeletes()
    {
        using var session = new AddInSession();
        string reference = MakeReference(session);
        MakeTarget(session, "first.docx");
        session.Dialogs.AnswerCommonDialog(reference);
        session.Dialogs.Answer<StylePreviewForm>(form => Press(form, "导入到样式库"));
        session.Click("OnReferenceFormat");
        string metadata = Assert.Single(Directory.GetFiles(PresetFolder, "*.preset.xml"));

        string listed = null;
        session.Dialogs.Answer<StylePresetForm>(form =>
        {
            // The preset is listed under the reference file's name without its extension.
            listed = Find<ListView>(form, list => true).Items[0].Text;
            // The single-line text box is the name field; the multi-line one is not.
            Find<TextBox>(form, box => !box.Multiline).Text = "投标样式";
            Press(form, "重命名");
            DialogAnswerer.Close(form, DialogResult.Cancel);
        });
        session.Click("OnStylePresets");
        Assert.Equal("reference", listed);
        Assert.Contains("name=\"投标样式\"", File.ReadAllText(metadata));

        var second = MakeTarget(session, "second.docx");
        session.Dialogs.Answer<StylePresetForm>(form => Press(form, "应用预设"));
        session.Click("OnStylePresets");
        Assert.StartsWith("已应用预设“投标样式”，导入 ", session.Dialogs.Messages.Last());
        AssertReferenceStyles(second);
        // Applying a preset backs up the target document first.
        Assert.Single(Directory.GetFiles(session.Folder, "second.*备份*.docx"));

        // The delete button asks for confirmation in a message box of its own, so it is pressed
        // after this answer returns, from the preset form's modal loop.
        session.Dialogs.Answer<StylePresetForm>(form => form.BeginInvoke(new Action(() =>
        {
            Press(form, "删除预设");
            DialogAnswerer.Close(form, DialogResult.Cancel);
        })));
        session.Dialogs.AnswerMessage(DialogResult.Yes);
        session.Click("OnStylePresets");
        Assert.StartsWith("确定删除预设“投标样式”吗", session.Dialogs.Messages.Last());
        // Deleting removes both the metadata and the stored reference copy.
        Assert.Empty(Directory.GetFiles(PresetFolder));

        // When no presets are left, a message is shown instead of the form.
        session.Click("OnStylePresets");
        Assert.StartsWith("还没有保存的样式预设", session.Dialogs.Messages.Last());
        Assert.Equal(0, session.Dialogs.Pending);
    }

    [Fact]
    public void AWrongFileTypeIsRefused()
    {
        using var session = new AddInSession();
        MakeTarget(session, "target.docx");
        string notes = Path.Combine(session.Folder, "notes.txt");
        File.WriteAllText(notes, "标题");

        session.Dialogs.AnswerCommonDialog(notes);
        session.Click("OnReferenceFormat");

        Assert.Equal("请选择扩展名为 .docx 或 .dotx 的参考文件。", Assert.Single(session.Dialogs.Messages).Trim());
        // A refused file must not stay open as a second document.
        Assert.Single(session.Word.Documents.Cast<Word.Document>());
    }

    [Fact]
    public void CancellingThePreviewChangesNothingAndSaysNothing()
    {
        using var session = new AddInSession();
        string reference = MakeReference(session);
        var document = MakeTarget(session, "target.docx");

        session.Dialogs.AnswerCommonDialog(reference);
        session.Dialogs.Answer<StylePreviewForm>(form => Press(form, "取消"));
        session.Click("OnReferenceFormat");

        Assert.Equal(0, session.Dialogs.Pending);
        Assert.Empty(session.Dialogs.Messages);
        Assert.Equal(10.5f, document.Styles[Word.WdBuiltinStyle.wdStyleNormal].Font.Size);
        // The Styles indexer throws COMException for a name that does not exist.
        Assert.Throws<System.Runtime.InteropServices.COMException>(() => document.Styles["参考条款"]);
        // There is no backup and no stored preset: only the two files the test created.
        Assert.Equal(new[] { "reference.docx", "target.docx" }, Directory.GetFiles(session.Folder).Select(Path.GetFileName).OrderBy(n => n));
        Assert.False(Directory.Exists(PresetFolder));
        Assert.Single(session.Word.Documents.Cast<Word.Document>());
    }

    [Fact]
    public void AnUnsavedDocumentIsRefusedBeforeAnyChange()
    {
        using var session = new AddInSession();
        string reference = MakeReference(session);
        var document = session.NewDocument("总则", "这是正文。");

        session.Dialogs.AnswerCommonDialog(reference);
        session.Dialogs.Answer<StylePreviewForm>(form => Press(form, "导入到样式库"));
        session.Click("OnReferenceFormat");

        // An unsaved document has no folder for a backup, so it is refused before styles or
        // presets are touched.
        Assert.StartsWith("当前文档尚未保存", Assert.Single(session.Dialogs.Messages));
        Assert.Equal(10.5f, document.Styles[Word.WdBuiltinStyle.wdStyleNormal].Font.Size);
        Assert.Throws<System.Runtime.InteropServices.COMException>(() => document.Styles["参考条款"]);
        Assert.False(Directory.Exists(PresetFolder));
    }

    // --- helpers ---

    private static void Press(Form form, string text)
    {
        Find<Button>(form, b => b.Text == text).PerformClick();
    }

    /// <summary>
    /// A reference .docx: Heading 1–4 and Normal with fonts, sizes and spacing of their own, and
    /// the custom paragraph style 参考条款 in use.
    /// </summary>
    private static string MakeReference(AddInSession session)
    {
        var document = session.NewDocument("第一章", "第一节", "第一条", "第一款", "正文内容", "条款内容");
        var styles = document.Styles;
        for (int level = 0; level <= 4; level++)
        {
            // (WdBuiltinStyle)(-1 - level) gives wdStyleHeading1 through wdStyleHeading4 for
            // levels 1–4. Level 0 is Normal.
            var style = styles[level == 0 ? Word.WdBuiltinStyle.wdStyleNormal : (Word.WdBuiltinStyle)(-1 - level)];
            style.Font.NameFarEast = level == 0 ? "仿宋" : "黑体";
            style.Font.NameAscii = "Arial";
            // Normal is 12 pt and Heading n is 24 − 2n pt (22, 20, 18, 16). Spacing is 6n pt
            // before and 3n pt after, so Normal gets 0.
            style.Font.Size = level == 0 ? 12f : 24f - 2 * level;
            style.ParagraphFormat.SpaceBefore = 6f * level;
            style.ParagraphFormat.SpaceAfter = 3f * level;
        }
        var custom = styles.Add("参考条款", Word.WdStyleType.wdStyleTypeParagraph);
        custom.Font.NameFarEast = "楷体";
        custom.Font.Size = 13f;
        var paragraphs = document.Paragraphs;
        for (int index = 1; index <= 4; index++) { paragraphs[index].Range.set_Style((Word.WdBuiltinStyle)(-1 - index)); }
        paragraphs[6].Range.set_Style("参考条款");
        string path = session.Save(document, "reference.docx");
        // The reference is closed, so only the target stays open. Other tests assert that a single
        // document is open.
        document.Close(Word.WdSaveOptions.wdDoNotSaveChanges);
        return path;
    }

    /// <summary>A saved target document with a heading of each level and body text; it is left active.</summary>
    private static Word.Document MakeTarget(AddInSession session, string name)
    {
        // The target's text differs from the reference's, so text that stays the same shows that
        // only styles were carried over.
        var document = session.NewDocument("总则", "范围", "定义", "术语", "这是正文。");
        var paragraphs = document.Paragraphs;
        for (int index = 1; index <= 4; index++) { paragraphs[index].Range.set_Style((Word.WdBuiltinStyle)(-1 - index)); }
        session.Save(document, name);
        return document;
    }

    private static void AssertReferenceStyles(Word.Document document)
    {
        var styles = document.Styles;
        for (int level = 0; level <= 4; level++)
        {
            var style = styles[level == 0 ? Word.WdBuiltinStyle.wdStyleNormal : (Word.WdBuiltinStyle)(-1 - level)];
            Assert.Equal(level == 0 ? "仿宋" : "黑体", style.Font.NameFarEast);
            Assert.Equal("Arial", style.Font.NameAscii);
            Assert.Equal(level == 0 ? 12f : 24f - 2 * level, style.Font.Size);
            Assert.Equal(6f * level, style.ParagraphFormat.SpaceBefore);
            Assert.Equal(3f * level, style.ParagraphFormat.SpaceAfter);
        }
        var custom = styles["参考条款"];
        Assert.Equal("楷体", custom.Font.NameFarEast);
        Assert.Equal(13f, custom.Font.Size);
    }
}
