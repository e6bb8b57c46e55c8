// Stand-in for Word, the host program: the host example. It does what Word does for the add-in and
// no more: creates the Word stand-in's Application, opens the file (or a blank document), creates
// ThisAddIn and raises its startup, asks it for the ribbon object, reads the ribbon XML, calls
// OnLoad, builds the tab's buttons (label, image through loadImage, onAction on click), shows the
// document's text one character per story position, docks task panes on the right and shows the
// status bar. Usage: WordHost.exe [file.docx]
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Office.Core;
using PrideDor.WordAddIn;
using Word = Microsoft.Office.Interop.Word;

namespace WordHost
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var word = new Word.Application();
            if (args.Length > 0)
            {
                word.Documents.Open(Path.GetFullPath(args[0]));
            }
            else
            {
                word.Documents.Add();
            }

            var addIn = new ThisAddIn();
            addIn.Initialize(word);
            addIn.OnStartup();
            var ribbon = (IRibbonExtensibility)addIn.GetRibbonExtensibilityObject();
            string ribbonXml = ribbon.GetCustomUI("Microsoft.Word.Document");

            using (var window = new HostWindow(word, addIn, ribbon, ribbonXml))
            {
                Application.Run(window);
            }

            addIn.OnShutdown();
            return 0;
        }
    }
}
