using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Core;
using PrideDor.WordAddIn.Ribbon;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrideDor.WordAddIn.Tests.Harness;

/// <summary>
/// Starts the add-in as the host does: the Word stand-in's Application, ThisAddIn initialised and
/// started, the ribbon object from CreateRibbonExtensibilityObject. Ribbon buttons are clicked by
/// their onAction callback name; dialogs are answered through <see cref="Dialogs"/>.
/// </summary>
internal sealed class AddInSession : IDisposable
{
    public AddInSession()
    {
        Word = new Word.Application();
        AddIn = new ThisAddIn();
        AddIn.Initialize(Word);
        AddIn.OnStartup();
        Ribbon = (PrideDorRibbon)AddIn.GetRibbonExtensibilityObject();
        Dialogs = new DialogAnswerer();
        Folder = Path.Combine(Path.GetTempPath(), "wordaddin-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
    }

    public Word.Application Word { get; }
    public ThisAddIn AddIn { get; }
    public PrideDorRibbon Ribbon { get; }
    public DialogAnswerer Dialogs { get; }
    /// <summary>A temporary folder for this test's files.</summary>
    public string Folder { get; }

    /// <summary>Calls a ribbon callback as the host does on a button click.</summary>
    public void Click(string callback)
    {
        var method = typeof(PrideDorRibbon).GetMethod(callback) ?? throw new ArgumentException(callback);
        method.Invoke(Ribbon, new object[] { new Control() });
        Application.DoEvents();
    }

    /// <summary>A new active document whose paragraphs hold the given texts.</summary>
    public Word.Document NewDocument(params string[] paragraphs)
    {
        var document = Word.Documents.Add();
        document.Content.Text = string.Join("\r", paragraphs);
        return document;
    }

    /// <summary>Saves the document into the test folder under the given name and returns its path.</summary>
    public string Save(Word.Document document, string name)
    {
        string path = Path.Combine(Folder, name);
        document.SaveAs2(path);
        return path;
    }

    /// <summary>The paragraph texts of a document, without their marks.</summary>
    public static string[] Paragraphs(Word.Document document)
    {
        return document.Paragraphs.Cast<Word.Paragraph>()
            .Select(paragraph => paragraph.Range.Text.TrimEnd('\r', '\a'))
            .ToArray();
    }

    public void Dispose()
    {
        Dialogs.Dispose();
        foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
        {
            form.Close();
        }
        AddIn.OnShutdown();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }

    private sealed class Control : IRibbonControl
    {
    }
}
