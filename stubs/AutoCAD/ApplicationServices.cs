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

        // The command-line input: one queue of entries, which GetString takes and the host runs, and of the work that other
        // threads post to the command line's thread (AutoCAD's UI thread).
        public BlockingCollection<object> Input { get; } = new BlockingCollection<object>();

        // Takes the next entry, first running the work posted before it; false once the input has ended.
        public bool TakeEntry(out string entry)
        {
            object next;
            while (Input.TryTake(out next, Timeout.Infinite))
            {
                entry = next as string;
                if (entry != null) return true;
                ((Action)next)();
            }
            entry = null;
            return false;
        }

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

    // The command line's thread as a SynchronizationContext: posted work joins the input, and Send waits for it to run
    // there and throws what it threw.
    public class DocumentSynchronizationContext : SynchronizationContext
    {
        readonly Document document;
        public DocumentSynchronizationContext(Document document) { this.document = document; }

        public override void Post(SendOrPostCallback d, object state) { document.Input.Add(new Action(() => d(state))); }

        public override void Send(SendOrPostCallback d, object state)
        {
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                Post(s => { try { d(s); } catch (Exception e) { error = e; } done.Set(); }, state);
                done.Wait();
            }
            if (error != null) throw error;
        }
    }

    public class DocumentLock : IDisposable
    {
        readonly Document document;
        internal DocumentLock(Document document) { this.document = document; }
        public void Dispose() { Monitor.Exit(document); }
    }
}
