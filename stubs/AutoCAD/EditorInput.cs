// Stand-in for AutoCAD's API (Autodesk.AutoCAD.EditorInput): the command line on the console, only what the
// plug-in calls.
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { OK, Cancel, Error }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult) { Status = status; StringResult = stringResult; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public class SelectionSet
    {
        readonly ObjectId[] ids;
        internal SelectionSet(ObjectId[] ids) { this.ids = ids; }
        public ObjectId[] GetObjectIds() { return ids; }
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public class InputPointContext
    {
        internal InputPointContext(Point3d computedPoint) { ComputedPoint = computedPoint; }
        public Point3d ComputedPoint { get; }
    }

    public class PointMonitorEventArgs : EventArgs
    {
        internal PointMonitorEventArgs(Point3d point) { Context = new InputPointContext(point); }
        public InputPointContext Context { get; }
    }

    public delegate void PointMonitorEventHandler(object sender, PointMonitorEventArgs e);

    public class Editor
    {
        readonly Document document;
        readonly ViewTableRecord view = new ViewTableRecord();
        internal Editor(Document document) { this.document = document; }

        public event PointMonitorEventHandler PointMonitor;

        public void WriteMessage(string message) { Console.WriteLine(message); }

        // Prints the prompt and takes the next entry of the document's command-line input; cancelled once it has ended.
        public PromptResult GetString(string prompt)
        {
            Console.WriteLine(prompt);
            string entry;
            if (document.TakeEntry(out entry)) return new PromptResult(PromptStatus.OK, entry);
            return new PromptResult(PromptStatus.Cancel, "");
        }

        // The entities of model space; an error when there are none.
        public PromptSelectionResult SelectAll()
        {
            ObjectId[] ids = document.Database.ModelSpace.ToArray();
            return new PromptSelectionResult(ids.Length > 0 ? PromptStatus.OK : PromptStatus.Error, new SelectionSet(ids));
        }

        // No mouse here: the selection takes all.
        public PromptSelectionResult GetSelection() { return SelectAll(); }

        public ViewTableRecord GetCurrentView() { return new ViewTableRecord { CenterPoint = view.CenterPoint, Height = view.Height }; }

        public void SetCurrentView(ViewTableRecord value)
        {
            view.CenterPoint = value.CenterPoint;
            view.Height = value.Height;
        }

        // Moves the cursor to the point and raises PointMonitor: how the host and the tests move it.
        public void MoveCursor(Point3d point)
        {
            PointMonitorEventHandler handler = PointMonitor;
            if (handler != null) handler(this, new PointMonitorEventArgs(point));
        }
    }
}
