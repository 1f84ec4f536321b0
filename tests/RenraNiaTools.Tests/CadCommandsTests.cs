/*
 * Drives CadCommands against the stub document and checks what each command leaves behind: the
 * written text file, model space, the view, the command-line queue or a socket. Every
 * CadCommandsTests test first empties the command line and model space with Drawing, then queues
 * typed entries with SendStringToExecute or sends text to port 16006, and runs a command.
 * YhFixture starts the services once, under a DocumentSynchronizationContext, so work they post
 * lands in doc.Input, and the test thread plays the command line's thread by running that work
 * with Pump. The tests share the fixture's document and files in the working directory, so the
 * order in which they run must not matter. PortTests checks the port helpers on their own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using RenraNiaTools;
using Xunit;

namespace RenraNiaTools.Tests
{
    // yh binds fixed ports, so the test process runs it once, on one document, as the host does.
    public class YhFixture
    {
        public readonly Document Doc = new Document(new Database());
        public readonly CadCommands Cad = new CadCommands();

        public YhFixture()
        {
            Application.DocumentManager.MdiActiveDocument = Doc;
            HostApplicationServices.WorkingDatabase = Doc.Database;
            // As in the host, yh runs on the command line's thread; the tests run the work posted there with Pump.
            SynchronizationContext test = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new DocumentSynchronizationContext(Doc));
            Cad.StartServices();
            // Put back at once, so only what StartServices captured posts to doc.Input and the
            // test thread keeps its own context.
            SynchronizationContext.SetSynchronizationContext(test);
        }
    }

    public class CadCommandsTests : IClassFixture<YhFixture>
    {
        readonly Document doc;
        readonly CadCommands cad;

        public CadCommandsTests(YhFixture yh)
        {
            doc = yh.Doc;
            cad = yh.Cad;
        }

        [Fact]
        public void GetlExportsEachPolylineWithItsOwnOrItsLayersColourAndTellsTheListener()
        {
            LayerTableRecord green = doc.Database.Layer("green");
            green.Color = new Color { ColorValue = System.Drawing.Color.FromArgb(0, 255, 0) };
            // Locked, so the export has to read these entities without opening them for write,
            // which the stub would refuse.
            green.IsLocked = true;
            Polyline closed = Pline(true, 500000, 3000000, 620000, 3380000);
            closed.LayerId = green.ObjectId;
            Polyline2d own = new Polyline2d { LayerId = green.ObjectId, Color = new Color { ColorValue = System.Drawing.Color.FromArgb(255, 0, 0) } };
            own.AppendVertex(new Vertex2d(new Point3d(620000, 3380000, 0)));
            Drawing(closed, own, new Xline());
            TcpListener listener = new TcpListener(IPAddress.Loopback, 16086);
            listener.Start();
            // Queued as two entries, "111" and "10", for the command's prompts to take in turn.
            doc.SendStringToExecute("111 10", false, false, false);

            new CadCommands().getPL(); // before any yh

            string[] lines = File.ReadAllLines("1.txt");
            Assert.Equal(4, lines.Length);
            // Longitude 111 equals the meridian entered, as it must for an easting of 500000 (eta
            // = 0), so the point's X is expected to go in as easting and its Y as northing.
            Row(lines[0], 111, 27.111635508, "10,0,1,0,255,0");
            Row(lines[1], 112.250403453, 30.534213472, "10,1,1,0,255,0");
            Row(lines[2], 111, 27.111635508, "10,2,1,0,255,0");
            // The entity's own red is expected here instead of its layer's green.
            Row(lines[3], 112.250403453, 30.534213472, "10,2,2,255,0,0");
            // A connection to 16086 has to be waiting already when getPL returns, and it carries
            // just "getl".
            Assert.True(listener.Pending());
            Assert.Equal("getl", new StreamReader(listener.AcceptTcpClient().GetStream()).ReadToEnd());
            listener.Stop();
        }

        [Fact]
        public void GetlWritesNothingWhenTheMeridianIsNotANumber()
        {
            Drawing(Pline(false, 500000, 3000000, 620000, 3380000));
            // Deleted first, so a file left by another test can't make this one pass.
            File.Delete("1.txt");
            doc.SendStringToExecute("abc", false, false, false);

            cad.getPL();

            Assert.False(File.Exists("1.txt"));
        }

        [Fact]
        public void GetPLWritesTheVerticesOfEveryPolyline()
        {
            Polyline locked = Pline(true, 380000, 4000000, 500000, 3000000);
            locked.LayerId = LockedLayer();
            Drawing(locked, new Xline());

            // The path and meridian are passed in, so nothing is queued for prompts; the Xline
            // gives no rows.
            new CadCommands().getPL("pl.txt", 117);

            string[] lines = File.ReadAllLines("pl.txt");
            Assert.Equal(3, lines.Length);
            Row(lines[0], 115.667053349, 36.122876183, "0,0,1");
            Row(lines[1], 117, 27.111635508, "0,1,1");
            Row(lines[2], 115.667053349, 36.122876183, "0,2,1");
        }

        [Fact]
        public void DxlErasesTheXlinesAndLeavesTheRest()
        {
            if (Directory.Exists("d:")) Directory.Delete("d:", true); // d:/1.txt can't be written
            Polyline locked = Pline(false, 0, 0, 1, 1);
            locked.LayerId = LockedLayer();
            Drawing(new Xline(), locked, new Xline());

            new CadCommands().DelXLine(); // before any yh

            Assert.Equal(new[] { typeof(Polyline) }, ModelSpace().Select(e => e.GetType()));
        }

        [Fact]
        public void YhAddsPolylinesSetsTheViewServesTheCursorAndPassesOtherCommandsOn()
        {
            Drawing();

            // The text goes to 16006; Pump then runs the work posted for it, and each "x,y" pair
            // is expected to become one vertex.
            Send("yh_pline 1,2 3,4 5,6");
            Pump();
            Polyline pl = (Polyline)Assert.Single(ModelSpace());
            Assert.Equal("(1,2,0) (3,4,0) (5,6,0)", string.Join(" ", Enumerable.Range(0, 3).Select(i => pl.GetPoint3dAt(i))));

            // Only the centre is checked here; the 300 is expected back later, after the cursor
            // position, on port 16000.
            Send("yh_ZC,10,20,300");
            Pump();
            Assert.Equal(new[] { 10.0, 20.0 }, new[] { doc.Editor.GetCurrentView().CenterPoint.X, doc.Editor.GetCurrentView().CenterPoint.Y });

            // Raises PointMonitor; the reply on 16000 uses Point3d.ToString's "(x,y,z)" form.
            doc.Editor.MoveCursor(new Point3d(7, 8, 0));
            using (TcpClient client = Connect(16000))
                Assert.Equal("(7,8,0),300", new StreamReader(client.GetStream()).ReadToEnd());

            new CadCommands().StartServices(); // a second document's yh finds the ports taken, and the host goes on
            Send("dxl 1,1");
            Pump();
            // After the posted work ran, the command line holds exactly these two entries, so yh
            // is expected to pass "dxl 1,1" on without running it.
            Assert.Equal(new object[] { "dxl", "1,1" }, doc.Input.ToArray());
        }

        // Runs here, as on the command line's thread, the work that a message to 16006 posts there.
        void Pump()
        {
            // Waits for exactly one item, the posted work; a string entry there instead would make
            // the cast throw.
            Until(() => doc.Input.Count == 1);
            ((Action)doc.Input.Take())();
        }

        ObjectId LockedLayer()
        {
            LayerTableRecord layer = doc.Database.Layer("locked");
            layer.IsLocked = true;
            return layer.ObjectId;
        }

        static Polyline Pline(bool closed, params double[] xy)
        {
            Polyline pl = new Polyline { Closed = closed };
            // Takes x,y pairs; an odd count throws at xy[i + 1].
            for (int i = 0; i < xy.Length; i += 2)
                pl.AddVertexAt(i / 2, new Point2d(xy[i], xy[i + 1]), 0, 0, 0);
            return pl;
        }

        // Model space holds just these entities, and the command line is empty.
        void Drawing(params Entity[] entities)
        {
            object entry;
            // Drops entries left over from an earlier test.
            while (doc.Input.TryTake(out entry)) { }
            using (Transaction ts = doc.Database.TransactionManager.StartTransaction())
            {
                // ModelSpace() returns a list of its own, so erasing while looping over it is
                // allowed.
                foreach (Entity e in ModelSpace())
                    e.Erase(true);
                BlockTable bt = (BlockTable)ts.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                BlockTableRecord ms = (BlockTableRecord)ts.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                foreach (Entity e in entities)
                    ms.AppendEntity(e);
                ts.Commit();
            }
        }

        List<Entity> ModelSpace()
        {
            PromptSelectionResult all = doc.Editor.SelectAll();
            using (Transaction ts = doc.Database.TransactionManager.StartTransaction())
                return all.Status == PromptStatus.OK ? all.Value.GetObjectIds().Select(id => (Entity)ts.GetObject(id, OpenMode.ForRead)).ToList() : new List<Entity>();
        }

        static void Row(string line, double l, double b, string rest)
        {
            string[] f = line.Split(',');
            // Tolerance of 1e-7 degrees on each coordinate.
            Assert.Equal(l, double.Parse(f[0], CultureInfo.InvariantCulture), 1e-7);
            Assert.Equal(b, double.Parse(f[1], CultureInfo.InvariantCulture), 1e-7);
            Assert.Equal(rest, string.Join(",", f.Skip(2)));
        }

        static TcpClient Connect(int port)
        {
            // Up to 51 tries with 100 ms between them, about 5 s; the last failure is thrown.
            for (int i = 0; ; i++)
            {
                try { return new TcpClient("127.0.0.1", port); }
                catch (SocketException) when (i < 50) { Thread.Sleep(100); }
            }
        }

        static void Send(string text)
        {
            using (TcpClient client = Connect(16006))
                client.GetStream().Write(Encoding.UTF8.GetBytes(text));
        }

        static void Until(Func<bool> done)
        {
            // Polls for about 5 s, then asserts once more so a timeout fails the test.
            for (int i = 0; i < 50 && !done(); i++)
                Thread.Sleep(100);
            Assert.True(done());
        }
    }

    public class PortTests
    {
        [Fact]
        public void AListeningPortIsNotAvailableAndTheFirstAvailableIsNotInUse()
        {
            // Port 0 lets the system pick a free port, read back from LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();

            Assert.False(CadCommands.PortIsAvailable(((IPEndPoint)listener.LocalEndpoint).Port));
            Assert.DoesNotContain(CadCommands.GetFirstAvailablePort(), CadCommands.PortIsUsed().Cast<int>());
            listener.Stop();
        }
    }
}
