// Stand-in for the CAD host's API (not the real product): the application, its documents and system variables.
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public enum DocumentLockMode { Write }

    public class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }

    public class Document
    {
        internal Document(Database db, string name)
        {
            Database = db;
            UnsavedName = name;
            Editor = new Editor(this);
        }

        internal string UnsavedName { get; }
        /// <summary>The full path of the drawing file, or DrawingN.dwg before the first save.</summary>
        public string Name => string.IsNullOrEmpty(Database.Filename) ? UnsavedName : Database.Filename;
        public Database Database { get; }
        public Editor Editor { get; }

        public DocumentLock LockDocument() => new();
        public DocumentLock LockDocument(DocumentLockMode mode, string globalCommandName, string localCommandName, bool promptIfFails) => new();

        public void CloseAndSave(string fileName)
        {
            Database.SaveAs(fileName);
            Application.DocumentManager.Remove(this);
        }

        public void CloseAndDiscard() => Application.DocumentManager.Remove(this);

        /// <summary>The COM-style document: Save, SaveAs.</summary>
        public object GetAcadDocument() => new AcadDocument(this);

        /// <summary>Queues a command line as if typed, run after the current command.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) =>
            HostLoop.Post(() => HostLoop.CommandRunner?.Invoke(command.Trim()));
    }

    /// <summary>The COM-style document object (dynamic callers need it public).</summary>
    public class AcadDocument
    {
        private readonly Document _doc;
        internal AcadDocument(Document doc) => _doc = doc;
        public void Save()
        {
            if (string.IsNullOrEmpty(_doc.Database.Filename)) throw new InvalidOperationException("The drawing has no file name yet; use SaveAs.");
            _doc.Database.SaveAs(_doc.Database.Filename);
        }

        public void SaveAs(string fileName, int saveAsType) => _doc.Database.SaveAs(fileName);
    }

    /// <summary>The COM-style document collection.</summary>
    public class AcadDocuments
    {
        public AcadDocument Add() => Add(null);

        /// <summary>A new document from a template drawing (or blank), made active.</summary>
        public AcadDocument Add(string? template)
        {
            var db = new Database(true, false);
            if (!string.IsNullOrEmpty(template))
            {
                db.ReadDwgFile(template, FileOpenMode.OpenForReadAndAllShare, true, "");
                db.Filename = "";
            }
            var doc = Application.DocumentManager.Add(db);
            return (AcadDocument)doc.GetAcadDocument();
        }
    }

    /// <summary>The COM-style application object.</summary>
    public class AcadApplication
    {
        public AcadDocuments Documents { get; } = new();
    }

    public class DocumentCollection : IEnumerable
    {
        private readonly List<Document> _docs = new();
        private Document? _active;
        private int _unnamed;

        public Document? MdiActiveDocument
        {
            get => _active;
            set
            {
                if (value != null && !_docs.Contains(value)) throw new ArgumentException("The document is not open.");
                _active = value;
            }
        }

        public int Count => _docs.Count;
        public IEnumerator GetEnumerator() => _docs.ToList().GetEnumerator();

        /// <summary>Opens a drawing file and makes it the active document.</summary>
        public Document Open(string fileName, bool forReadOnly)
        {
            var db = new Database(false, true);
            db.ReadDwgFile(fileName, FileOpenMode.OpenForReadAndAllShare, true, "");
            return Add(db);
        }

        internal Document Add(Database db)
        {
            var doc = new Document(db, "Drawing" + ++_unnamed + ".dwg");
            _docs.Add(doc);
            _active = doc;
            return doc;
        }

        internal void Remove(Document doc)
        {
            _docs.Remove(doc);
            if (_active == doc) _active = _docs.LastOrDefault();
        }
    }

    public static class Application
    {
        private static readonly Dictionary<string, object> Variables = new(StringComparer.OrdinalIgnoreCase) { ["TILEMODE"] = 1 };

        public static DocumentCollection DocumentManager { get; } = new();
        public static object AcadApplication { get; } = new AcadApplication();

        public static object GetSystemVariable(string name)
        {
            if (name.Equals("DBMOD", StringComparison.OrdinalIgnoreCase))
                return DocumentManager.MdiActiveDocument?.Database.Modified == true ? 1 : 0;
            return Variables.TryGetValue(name, out var v) ? v : throw new ArgumentException("Unknown system variable " + name + ".");
        }

        public static void SetSystemVariable(string name, object value)
        {
            if (name.Equals("DBMOD", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("DBMOD is read-only.");
            Variables[name] = value;
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    /// <summary>The same application, as the core namespace names it.</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => ApplicationServices.Application.DocumentManager;
        public static object AcadApplication => ApplicationServices.Application.AcadApplication;
        public static object GetSystemVariable(string name) => ApplicationServices.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => ApplicationServices.Application.SetSystemVariable(name, value);
    }
}
