// Stand-in for AutoCAD's API (Autodesk.AutoCAD.ApplicationServices): one open document, only what the plug-in calls.
using System;
using System.Collections.Concurrent;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; }
    }

    public class Document
    {
        public Document(Database database) { Database = database; Editor = new Editor(this); }
        public Database Database { get; }
        public Editor Editor { get; }

        // The command-line input: one queue of entries, which GetString takes and the host runs.
        public BlockingCollection<string> Input { get; } = new BlockingCollection<string>();

        // Holds the document's lock until disposed.
        public DocumentLock LockDocument()
        {
            Monitor.Enter(this);
            return new DocumentLock(this);
        }

        // Adds the text's entries to the command-line input, to be run as if typed: Space and Enter both end an entry.
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            foreach (string entry in command.Split(new[] { ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) Input.Add(entry);
        }
    }

    public class DocumentLock : IDisposable
    {
        readonly Document document;
        internal DocumentLock(Document document) { this.document = document; }
        public void Dispose() { Monitor.Exit(document); }
    }
}
