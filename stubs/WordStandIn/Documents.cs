// Stand-in for Word: the Documents collection (Open, Add) and a Document's file members
// (FullName, Name, Path, Saved, ReadOnly, ProtectionType, Save, SaveAs2, Close, Activate). Files
// are read and written by DocxReader/DocxWriter; .doc, .pdf and anything else that is not a Word
// package fail to open as an unreadable file does.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using DocumentFormat.OpenXml;

namespace Microsoft.Office.Interop.Word
{
    public partial class Documents : IEnumerable
    {
        private readonly Application app;
        private int newDocuments;

        internal Documents(Application application) { app = application; }

        public int Count { get { return app.DocumentList.Count; } }

        public IEnumerator GetEnumerator() { return app.DocumentList.ToList().GetEnumerator(); }

        public Document Open(object FileName, object ConfirmConversions = null, object ReadOnly = null, object AddToRecentFiles = null,
            object PasswordDocument = null, object PasswordTemplate = null, object Revert = null, object WritePasswordDocument = null,
            object WritePasswordTemplate = null, object Format = null, object Encoding = null, object Visible = null,
            object OpenAndRepair = null, object DocumentDirection = null, object NoEncodingDialog = null, object XMLTransform = null)
        {
            // Revert, the passwords, Format and the other options are ignored; Word with Revert
            // set to True would reload a document that is already open.
            string path = Given(FileName) ? System.Convert.ToString(FileName) : null;
            if (string.IsNullOrWhiteSpace(path)) { throw new COMException("文件名无效。"); }
            string full;
            try { full = System.IO.Path.GetFullPath(path); }
            catch (Exception ex) { throw new COMException("文件名无效: " + path + " (" + ex.Message + ")"); }
            bool visible = Flag(Visible, true);
            var open = app.FindOpenDocument(full);
            if (open != null)
            {
                if (visible && !open.Visible) { open.Show(); }
                return open;
            }
            if (!File.Exists(full)) { throw new COMException("找不到文件: " + full); }
            byte[] bytes;
            try { bytes = File.ReadAllBytes(full); }
            catch (Exception ex) { throw new COMException("无法打开文件: " + full + " (" + ex.Message + ")"); }
            var loaded = DocxReader.Load(bytes);
            var doc = new Document(app);
            doc.LoadFrom(loaded, bytes);
            doc.SetFile(full);
            doc.IsReadOnly = Flag(ReadOnly, false) || (File.GetAttributes(full) & FileAttributes.ReadOnly) != 0;
            Register(doc, visible);
            return doc;
        }

        /// <summary>A new document: blank (built-in styles, one empty paragraph), or from a .docx/.dotx's styles, page setup and content.</summary>
        public Document Add(object Template = null, object NewTemplate = null, object DocumentType = null, object Visible = null)
        {
            var doc = new Document(app);
            string template = Given(Template) ? System.Convert.ToString(Template) : null;
            if (!string.IsNullOrWhiteSpace(template) && !string.Equals(template, "Normal", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(System.IO.Path.GetFileName(template), "Normal.dotm", StringComparison.OrdinalIgnoreCase))
            {
                string full = System.IO.Path.GetFullPath(template);
                if (!File.Exists(full)) { throw new COMException("找不到模板: " + full); }
                byte[] bytes = File.ReadAllBytes(full);
                doc.LoadFrom(DocxReader.Load(bytes), bytes);
            }
            else
            {
                var state = doc.Model.State;
                state.Styles.AddRange(BuiltinStyles.Create());
                state.Chars.Add(new Ch('\r', CharFormat.Empty) { P = new ParaFormat() });
            }
            bool newTemplate = Flag(NewTemplate, false);
            doc.NewName = (newTemplate ? "Template" : "Document") + (++newDocuments);
            Register(doc, Flag(Visible, true));
            return doc;
        }

        private void Register(Document doc, bool visible)
        {
            doc.Visible = visible;
            doc.HookSaved();
            if (visible)
            {
                app.Attach(doc);
            }
            else
            {
                // A hidden document is open but never becomes the active (shown) one.
                app.DocumentList.Add(doc);
            }
        }

        internal static bool Given(object value) { return value != null && !(value is Missing); }

        internal static bool Flag(object value, bool fallback)
        {
            if (!Given(value)) { return fallback; }
            if (value is bool b) { return b; }
            if (value is string s) { return bool.TryParse(s, out bool parsed) ? parsed : fallback; }
            try { return System.Convert.ToInt32(value) != 0; } catch (Exception) { return fallback; }
        }
    }

    /// <summary>Word's document interface; callers cast to it to reach Close without the Close event's name clash.</summary>
    public interface _Document
    {
        void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument);
    }

    public partial class Document : _Document
    {
        private string fullName;
        private bool saved = true;
        private bool closed;
        private bool savedHooked;
        internal string NewName = "Document1";
        internal bool IsReadOnly;
        /// <summary>False for a document opened with Visible:=False; it is open but not shown or made active.</summary>
        internal bool Visible = true;
        /// <summary>The package the document came from; a save writes over a copy of it so the parts the model lacks survive.</summary>
        internal byte[] PackageBytes;
        internal WdProtectionType Protection = WdProtectionType.wdNoProtection;

        internal void LoadFrom(LoadedDocx loaded, byte[] bytes)
        {
            loaded.ApplyTo(Model);
            PackageBytes = bytes;
            Protection = loaded.Protection;
            TocList.Clear();
            foreach (var span in loaded.Tocs)
            {
                if (span.End > span.Start) { TocList.Add(new TableOfContents(this, span.Start, span.End, span.Instruction)); }
            }
        }

        internal void SetFile(string full) { fullName = full; }

        internal void HookSaved()
        {
            if (savedHooked) { return; }
            savedHooked = true;
            Model.Changed += () => saved = false;
        }

        internal void Show()
        {
            if (Visible) { return; }
            Visible = true;
            App.DocumentList.Remove(this);
            App.Attach(this);
        }

        private void CheckOpen()
        {
            if (closed) { throw new COMException("该对象已被删除。"); }
        }

        public string FullName { get { return fullName ?? NewName; } }
        public string Name { get { return fullName == null ? NewName : System.IO.Path.GetFileName(fullName); } }
        public string Path { get { return fullName == null ? string.Empty : System.IO.Path.GetDirectoryName(fullName); } }

        public bool Saved
        {
            get { return saved; }
            set { saved = value; }
        }

        public bool ReadOnly { get { return IsReadOnly; } }

        public WdProtectionType ProtectionType { get { return Protection; } }

        public void Save()
        {
            CheckOpen();
            // Word would show the Save As dialog for a document never saved; this stub throws.
            if (fullName == null) { throw new COMException("文档尚未保存到文件，请使用“另存为”。"); }
            if (IsReadOnly) { throw new COMException("此文档以只读方式打开，无法保存到原文件。"); }
            WriteFile(fullName, TypeFor(fullName, null));
        }

        public void SaveAs2(object FileName = null, object FileFormat = null, object LockComments = null, object Password = null,
            object AddToRecentFiles = null, object WritePassword = null, object ReadOnlyRecommended = null, object EmbedTrueTypeFonts = null,
            object SaveNativePictureFormat = null, object SaveFormsData = null, object SaveAsAOCELetter = null, object Encoding = null,
            object InsertLineBreaks = null, object AllowSubstitutions = null, object LineEnding = null, object AddBiDiMarks = null,
            object CompatibilityMode = null)
        {
            CheckOpen();
            string path = Documents.Given(FileName) ? System.Convert.ToString(FileName) : FullName;
            if (string.IsNullOrWhiteSpace(path)) { throw new COMException("文件名无效。"); }
            string full = System.IO.Path.GetFullPath(path);
            var other = App.FindOpenDocument(full);
            if (other != null && other != this) { throw new COMException("无法用一个已打开的文档的文件名保存: " + full); }
            WriteFile(full, TypeFor(full, Documents.Given(FileFormat) ? (int?)System.Convert.ToInt32(FileFormat) : null));
            fullName = full;
            IsReadOnly = false;
        }

        /// <summary>The package type for a save: from the format when given (XML formats only), else from the extension.</summary>
        private WordprocessingDocumentType TypeFor(string path, int? format)
        {
            if (format.HasValue)
            {
                switch (format.Value)
                {
                    case 12:
                    case 16: return WordprocessingDocumentType.Document;
                    case 13: return WordprocessingDocumentType.MacroEnabledDocument;
                    case 14: return WordprocessingDocumentType.Template;
                    case 15: return WordprocessingDocumentType.MacroEnabledTemplate;
                    // Word would also save binary, RTF, PDF, text and other formats; this stub
                    // throws for every format but the XML ones above.
                    default: throw new COMException("不支持此保存格式 (" + format.Value + ")，只能保存为 Word XML 文档。");
                }
            }
            switch (System.IO.Path.GetExtension(path).ToLowerInvariant())
            {
                case ".dotx": return WordprocessingDocumentType.Template;
                case ".docm": return WordprocessingDocumentType.MacroEnabledDocument;
                case ".dotm": return WordprocessingDocumentType.MacroEnabledTemplate;
                case ".doc":
                case ".pdf":
                case ".rtf": throw new COMException("不支持此保存格式，只能保存为 Word XML 文档。");
                default: return WordprocessingDocumentType.Document;
            }
        }

        private void WriteFile(string full, WordprocessingDocumentType type)
        {
            var spans = TocList.Where(t => t.IsAlive).Select(t => t.Span()).ToList();
            byte[] bytes = DocxWriter.Build(Model, PackageBytes, spans, type);
            try
            {
                string directory = System.IO.Path.GetDirectoryName(full);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory)) { throw new DirectoryNotFoundException(directory); }
                File.WriteAllBytes(full, bytes);
            }
            catch (Exception ex)
            {
                throw new COMException("无法保存文件: " + full + " (" + ex.Message + ")");
            }
            PackageBytes = bytes;
            saved = true;
        }

        public void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
            Close(SaveChanges, OriginalFormat, RouteDocument);
        }

        void _Document.Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
            Close(SaveChanges, OriginalFormat, RouteDocument);
        }

        /// <summary>
        /// Closes the document (saving first for wdSaveChanges; without a dialog, wdPromptToSaveChanges
        /// closes unsaved). The next shown document becomes active.
        /// </summary>
        public void Close(object SaveChanges = null, object OriginalFormat = null, object RouteDocument = null)
        {
            CheckOpen();
            // With SaveChanges omitted this closes without saving, where Word would prompt to save
            // a changed document.
            int option = Documents.Given(SaveChanges) ? System.Convert.ToInt32(SaveChanges) : (int)WdSaveOptions.wdDoNotSaveChanges;
            // For a document never saved, Save throws here, where Word would ask for a file name.
            if (option == (int)WdSaveOptions.wdSaveChanges && !saved) { Save(); }
            App.Detach(this);
            closed = true;
        }

        public void Activate()
        {
            CheckOpen();
            if (!Visible) { Show(); }
            App.ActiveDoc = this;
        }
    }
}
