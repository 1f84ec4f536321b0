// Stand-in for AutoCAD itself: loads the plug-in DLL named first (as NETLOAD does), opens the ASCII DXF drawing named
// second, runs the plug-in's commands from the command line on standard input and, when that ends, prints model space.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace AutoCAD
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Database db = new Database();
            if (args.Length > 1) ReadDxf(args[1], db);
            Document doc = new Document(db);
            Application.DocumentManager.MdiActiveDocument = doc;
            HostApplicationServices.WorkingDatabase = db;
            SynchronizationContext.SetSynchronizationContext(new DocumentSynchronizationContext(doc));

            Dictionary<string, Action> commands = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);
            foreach (Type type in Assembly.LoadFrom(Path.GetFullPath(args[0])).GetTypes())
            {
                object instance = null; // the commands of one class share one instance
                foreach (MethodInfo method in type.GetMethods())
                {
                    CommandMethodAttribute command = method.GetCustomAttribute<CommandMethodAttribute>();
                    if (command == null) continue;
                    // The instance is made here when the plug-in loads, whereas AutoCAD makes one
                    // per document the first time one of the class's instance commands runs there.
                    if (instance == null && !method.IsStatic) instance = Activator.CreateInstance(type);
                    commands[command.GlobalName] = () => method.Invoke(instance, null);
                }
            }

            Thread reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) doc.SendStringToExecute(line, true, false, true);
                doc.Input.CompleteAdding();
            });
            reader.IsBackground = true;
            reader.Start();
            string entry;
            while (doc.TakeEntry(out entry))
            {
                Action command;
                double[] xyz = Array.ConvertAll(entry.Split(','), Number);
                try
                {
                    if (commands.TryGetValue(entry, out command)) command();
                    else if (xyz.Length >= 2 && xyz.Length <= 3 && !Array.Exists(xyz, double.IsNaN))
                        doc.Editor.MoveCursor(new Point3d(xyz[0], xyz[1], xyz.Length > 2 ? xyz[2] : 0));
                    else Console.WriteLine("Unknown command \"" + entry + "\".");
                }
                catch (TargetInvocationException e) { Console.WriteLine(e.InnerException.Message); }
            }

            using (doc.LockDocument())
            {
                foreach (Entity entity in db.ModelSpace.Entities)
                {
                    string line = entity.GetType().Name;
                    Polyline pl = entity as Polyline;
                    for (int i = 0; pl != null && i < pl.NumberOfVertices; i++) line += " " + pl.GetPoint3dAt(i);
                    Polyline2d pl2d = entity as Polyline2d;
                    if (pl2d != null) foreach (ObjectId id in pl2d) line += " " + pl2d.VertexPosition((Vertex2d)id.Object);
                    Console.WriteLine(line);
                }
            }
        }

        static double Number(string s)
        {
            double d;
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : double.NaN;
        }

        static readonly int[] AciColors = { 0xFF0000, 0xFFFF00, 0x00FF00, 0x00FFFF, 0x0000FF, 0xFF00FF, 0xFFFFFF };

        // Colour numbers 1 to 7; any other is no colour of its own.
        static Color Aci(string value)
        {
            double n = Number(value);
            return new Color { ColorValue = n >= 1 && n <= 7 ? System.Drawing.Color.FromArgb(AciColors[(int)n - 1]) : System.Drawing.Color.Empty };
        }

        // Reads the LAYER entries of TABLES (colour and lock), and LWPOLYLINE, POLYLINE with its VERTEX entries up to
        // SEQEND and XLINE of ENTITIES; skips the rest.
        static void ReadDxf(string path, Database db)
        {
            string[] lines = File.ReadAllLines(path);
            string section = null;
            Polyline2d polyline = null;
            List<KeyValuePair<int, string>> entry = new List<KeyValuePair<int, string>>();
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                int code = int.Parse(lines[i].Trim());
                if (code == 0 && entry.Count > 0)
                {
                    string type = entry[0].Value;
                    Func<int, string> get = c => entry.Find(p => p.Key == c).Value;
                    Entity e = null;
                    bool closed = Number(get(70)) % 2 == 1;
                    if (type == "SECTION") section = get(2);
                    else if (section == "TABLES" && type == "LAYER")
                    {
                        LayerTableRecord layer = db.Layer(get(2));
                        // A negative colour number, which in DXF marks a layer that is off but
                        // keeps the colour of its absolute value, gives no colour here.
                        layer.Color = Aci(get(62));
                        layer.IsLocked = Number(get(70)) % 8 >= 4;
                    }
                    else if (section != "ENTITIES") { }
                    else if (type == "LWPOLYLINE")
                    {
                        Polyline pl = new Polyline();
                        double x = 0;
                        foreach (KeyValuePair<int, string> p in entry)
                        {
                            if (p.Key == 10) x = Number(p.Value);
                            // Bulges (group 42) and widths are not read, so arc segments come in
                            // as straight ones, unlike in AutoCAD.
                            if (p.Key == 20) pl.AddVertexAt(pl.NumberOfVertices, new Point2d(x, Number(p.Value)), 0, 0, 0);
                        }
                        e = pl;
                        pl.Closed = closed;
                    }
                    else if (type == "POLYLINE") e = polyline = new Polyline2d { Closed = closed };
                    else if (type == "VERTEX" && polyline != null)
                        polyline.AppendVertex(new Vertex2d(new Point3d(Number(get(10)), Number(get(20)), Number(get(30) ?? "0"))));
                    else if (type == "SEQEND") polyline = null;
                    else if (type == "XLINE") e = new Xline();
                    if (e != null)
                    {
                        e.LayerId = db.Layer(get(8) ?? "0").ObjectId;
                        e.Color = Aci(get(62));
                        db.ModelSpace.AppendEntity(e);
                    }
                    entry.Clear();
                }
                entry.Add(new KeyValuePair<int, string>(code, lines[i + 1].Trim()));
            }
        }
    }
}
