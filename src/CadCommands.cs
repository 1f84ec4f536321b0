/*
 * Adds AutoCAD commands that link the drawing to local TCP clients on the loopback address and
 * export polyline vertices to a text file. The "yh" command records the active document, editor
 * and the command thread's synchronization context, then starts two background threads. One thread
 * answers each connection on port 16000 with the latest cursor text, which the point-monitor
 * handler keeps updated. The other accepts messages on port 16006 and runs each one on the
 * captured context, where it either draws a polyline, sets the view, or is typed into the command
 * line. The export commands pass each vertex through a coordinate converter, write comma-separated
 * rows, and the interactive one then notifies a listener on port 16086.
 */
using System.Net.Sockets;
using System.Net;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System.IO;
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using System.Threading;
using CoordConvert;
using System.Net.NetworkInformation;
using System.Collections;

namespace RenraNiaTools
{
    /// <summary>
    /// Holds the state shared between the command thread, the event handler and the two socket
    /// threads; the message and cursor services depend on fields that only StartServices assigns.
    /// </summary>
    public class CadCommands
    {
        /// <summary>
        /// Assigned by StartServices and used later by SetView and the point-monitor handler; it
        /// stays tied to the document that was active when "yh" ran.
        /// </summary>
        Editor acEd;
        /// <summary>
        /// The document captured at startup; addPline and the command-line fallback use it rather
        /// than whichever document is active later.
        /// </summary>
        Document acDoc;
        /// <summary>
        /// Last cursor position plus view height, written by acEd_PointMonitor and read by
        /// serveCursor; it is null until the first point-monitor event.
        /// </summary>
        string cursorText;
        /// <summary>
        /// Starts the services once per class instance: it captures context and document, hooks the
        /// cursor monitor, then starts the cursor and message threads. Every exception is
        /// swallowed, so a failure here leaves the services partly started without any message.
        /// </summary>
        [CommandMethod("yh")]
        public void StartServices()
        {
            try
            {
                // Guards against a second "yh" starting duplicate threads; the second bind to the
                // same ports would fail anyway and those threads would exit.
                if (isRun) return;
                // Must be the context of the thread running the command, because takeMessages
                // calls Send on it so that all drawing work runs on the command-line thread rather
                // than on the socket thread.
                commandLineContext = SynchronizationContext.Current;
                acDoc = Application.DocumentManager.MdiActiveDocument;
                acEd = acDoc.Editor;
                acEd.WriteMessage("欢迎使用 PSG 3D 2019 !示例科技: 000-0000-0000 ");
                // From now on every cursor move refreshes cursorText, which serveCursor hands out.
                acEd.PointMonitor += new PointMonitorEventHandler(acEd_PointMonitor);
                Thread cursorThread = new Thread(serveCursor);
                // Background threads do not keep the process alive at shutdown; both loops never
                // end on their own.
                cursorThread.IsBackground = true;
                cursorThread.Start();
                isRun = true;
                Thread messageThread = new Thread(takeMessages);
                messageThread.IsBackground = true;
                messageThread.Start();
            }
            catch { }
        }

        /// <summary>
        /// Erases every construction line in the working database. Ids are gathered in a read pass
        /// and then erased in a second pass inside the same transaction.
        /// </summary>
        [CommandMethod("dxl")]
        public void DelXLine()
        {

            string text = "";
            Document acDoc = Application.DocumentManager.MdiActiveDocument;
            Editor acEd = acDoc.Editor;
            Database db = HostApplicationServices.WorkingDatabase;
            using (acDoc.LockDocument())
            {

                // SelectAll gives a status other than OK when nothing can be selected, and then
                // nothing is erased.
                PromptSelectionResult psr = acEd.SelectAll();

                if (psr.Status == PromptStatus.OK)
                {
                    using (Transaction ts = db.TransactionManager.StartTransaction())
                    {
                        List<ObjectId> ids = new List<ObjectId>();
                        foreach (ObjectId id in psr.Value.GetObjectIds())
                        {
                            Entity entity = ts.GetObject(id, OpenMode.ForRead) as Entity;
                            // The full runtime type name must match exactly, so classes derived
                            // from Xline are not matched.
                            string ename = entity.GetType().ToString();
                            if (ename.Equals("Autodesk.AutoCAD.DatabaseServices.Xline"))
                            {
                                ids.Add(id);

                            }

                        }
                        // Each collected entity is reopened for write just before it is erased.
                        for (int ix = 0; ix < ids.Count; ix++)
                        {
                            Entity entity = ts.GetObject(ids[ix], OpenMode.ForWrite) as Entity;
                            entity.Erase(true);
                        }
                        // Without Commit, disposing the transaction aborts it and every erase is
                        // undone.
                        ts.Commit();
                    }




                }
                // Write errors are ignored, so the command still counts as done if the path cannot
                // be opened.
                try
                {
                    StreamWriter sw = new StreamWriter("d:/1.txt");
                    sw.Write(text);
                    sw.Close();
                }
                catch { }



            }
        }
        private void takeMessages()
        {
            int hostPort = 16006;
            string host = "127.0.0.1";
            IPAddress ip = IPAddress.Parse(host);

            IPEndPoint ipe = new IPEndPoint(ip, hostPort);
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                s.Bind(ipe);
                s.Listen(0);
            }
            catch { s.Close(); return; }
            // Runs for the life of the process; a failure while handling one connection is
            // swallowed and the next Accept follows.
            while (true)
            {
                try
                {
                    
                    Socket c = s.Accept();
                    // A single Receive reads whatever has arrived, up to this buffer size. A
                    // message split across several network reads is handled only as far as its
                    // first part, and only the len bytes actually read are decoded.
                    byte[] clientdata = new byte[204888];
                    int len = c.Receive(clientdata);
                    c.Close();
                    string message = System.Text.Encoding.UTF8.GetString(clientdata, 0, len);
                    // Send blocks this thread until the delegate has run on the command thread, so
                    // messages are processed strictly in arrival order and never overlap.
                    commandLineContext.Send(delegate
                    {
                        // IndexOf == 0 means the message starts with the tag. For example
                        // "yh_pline 0,0 10,0 10,5" draws a three-vertex polyline, and
                        // "yh_ZC,100,200,50" centres the view.
                        if (message.IndexOf("yh_pline") == 0)
                        {
                            addPline(message);
                        }
                        else
                            if (message.IndexOf("yh_ZC") == 0)
                            {
                                SetView(message);
                            }
                            else
                            {
                                // Any other text is queued to the command line as typed input of
                                // the captured document; the document is locked while it is
                                // queued.
                                using (acDoc.LockDocument())
                                {
                                    acDoc.SendStringToExecute(message, false, false, false);
                                }
                            }
                    }, null);
                   

                }
                catch { }
            }
        }
        void SetView(string str)
        {
            string[] s = str.Split(',');
                using (ViewTableRecord vt = new ViewTableRecord())
                {
                    vt.CenterPoint = new Point2d(Convert.ToDouble(s[1]), Convert.ToDouble(s[2]));
                    vt.Height = Convert.ToDouble(s[3]);
                    acEd.SetCurrentView(vt);
                }
            


        }
        public void addPline(string str)
        {
            // Tokens are split on single spaces; token 0 is the tag and each later token is "x,y".
            string[] s = str.Split(' ');
            List<Point2d> plist = new List<Point2d>();
            for(int i=1;i<s.Length;i++)
            {
                // A malformed token, such as "5" or "a,b", throws and is skipped, so the polyline
                // is built from the valid points only. Doubled spaces produce empty tokens that
                // are skipped the same way.
                try
                {
                    string[] p = s[i].Split(',');
                    plist.Add(new Point2d(Convert.ToDouble(p[0]), Convert.ToDouble(p[1])));
                }
                catch { }
            }
            addPline(plist);
        }
        /// <summary>
        /// Appends a lightweight polyline to model space of the captured document's database. The
        /// whole build sits in one try block; on any failure Commit is never reached, the
        /// transaction is aborted and nothing is added.
        /// </summary>
        public void addPline(List<Point2d> plist)
        {
            Database acCurDb = acDoc.Database;
            using (acDoc.LockDocument())
            {

                using (Transaction acTrans = acCurDb.TransactionManager.StartTransaction())
                {


                    try
                    {
                        BlockTable acBlkTbl = acTrans.GetObject(acCurDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                        BlockTableRecord acBlkTblRecord = acTrans.GetObject(acBlkTbl[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                       

                        Polyline acPoly = new Polyline();
                        for (int i = 0; i < plist.Count; i++)
                            acPoly.AddVertexAt(i, plist[i], 0, 0, 0);
                        
                        acBlkTblRecord.AppendEntity(acPoly);
                        acTrans.AddNewlyCreatedDBObject(acPoly, true);
                        acTrans.Commit();
                    }
                    catch { }
                }
            }

        }
        /// <summary>
        /// Exports every lightweight polyline in the drawing. Each row holds ll[1], ll[0], the
        /// vertex Z, a running vertex index idx that continues across polylines, and a 1-based
        /// polyline number ply. The converter receives the vertex Y first and X second.
        /// </summary>
        public void getPL(string fileName, decimal l0)
        {
            GSCoordConvertionClass_2000 cc = new GSCoordConvertionClass_2000();
            cc.L0 = l0;
            int idx = 0;
            int ply = 0;
            string text = "";
            Document acDoc = Application.DocumentManager.MdiActiveDocument;
            Editor acEd = acDoc.Editor;
            Database db = HostApplicationServices.WorkingDatabase;
            using (acDoc.LockDocument())
            {

                PromptSelectionResult psr = acEd.SelectAll();

                if (psr.Status == PromptStatus.OK)
                {
                    using (Transaction ts = db.TransactionManager.StartTransaction())
                    {

                        foreach (ObjectId id in psr.Value.GetObjectIds())
                        {
                            Entity entity = ts.GetObject(id, OpenMode.ForRead) as Entity;
                            string ename = entity.GetType().ToString();
                            if (ename.Equals("Autodesk.AutoCAD.DatabaseServices.Polyline"))
                            {
                                ply++;
                                Polyline polyline = (Polyline)entity;
                                int i1 = 0;
                                // There is no count check: the loop stops when GetPoint3dAt throws
                                // past the last vertex, so any other exception in the body also
                                // ends the polyline early.
                                while (true)
                                {
                                    try
                                    {
                                        Point3d p1 = polyline.GetPoint3dAt(i1);
                                        double[] ll = cc.GetBL(Convert.ToDecimal(p1.Y), Convert.ToDecimal(p1.X));
                                        text += ll[1] + "," + ll[0] + "," + p1.Z + "," + idx + "," + ply + "\r\n";
                                        idx++;
                                        i1++;
                                    }
                                    catch { break; }
                                }
                                // A closed polyline gets its first vertex written again as an
                                // extra row, without advancing idx, so the next polyline's first
                                // row reuses that index.
                                if (polyline.Closed)
                                {
                                    Point3d p1 = polyline.GetPoint3dAt(0);
                                    double[] ll = cc.GetBL(Convert.ToDecimal(p1.Y), Convert.ToDecimal(p1.X));
                                    text += ll[1] + "," + ll[0] + "," + p1.Z + "," + idx + "," + ply + "\r\n";
                                }
                            }
                        }
                    }




                }


                // The file is written even when the selection failed, and then it holds an empty
                // string; an existing file at fileName is overwritten.
                StreamWriter sw = new StreamWriter(fileName);
                sw.Write(text);
                sw.Close();
                acEd.WriteMessage("数据导出成功！");
            }
        }

        /// <summary>
        /// Interactive export. It asks for the converter's L0 value and a plane height z, lets the
        /// user pick objects, and handles both lightweight and old-style 2D polylines. Rows carry z
        /// in place of each vertex's own height, plus an RGB colour. Any failure, including a
        /// non-numeric answer to either prompt, ends the command silently.
        /// </summary>
        [CommandMethod("getl")]
        public void getPL()
        {
            try
            {
                Document acDoc = Application.DocumentManager.MdiActiveDocument;
                Editor acEd = acDoc.Editor;
                decimal l0 = Convert.ToDecimal(acEd.GetString("").StringResult);
                acEd.WriteMessage("");
               decimal z = Convert.ToDecimal(acEd.GetString("输入放置平面高度").StringResult);
                acEd.WriteMessage("放置平面高度为：" + z + "M");
                GSCoordConvertionClass_2000 cc = new GSCoordConvertionClass_2000();
                cc.L0 = l0;
                int idx = 0;
                int ply = 0;
                string text = "";
                Database db = HostApplicationServices.WorkingDatabase;
                using (acDoc.LockDocument())
                {

                    PromptSelectionResult psr = acEd.GetSelection();

                    if (psr.Status == PromptStatus.OK)
                    {
                        using (Transaction ts = db.TransactionManager.StartTransaction())
                        {

                            // Each entity has its own try block, so an entity that throws is
                            // skipped, but rows already appended for it stay in the text.
                            foreach (ObjectId id in psr.Value.GetObjectIds())
                            {
                                try
                                {

                                    Entity entity =
                                        ts.GetObject(id, OpenMode.ForRead) as Entity;
                                    string ename = entity.GetType().ToString();
                                    if (ename.Equals("Autodesk.AutoCAD.DatabaseServices.Polyline"))
                                    {
                                        ply++;

                                        Polyline polyline = (Polyline)entity;
                                        int i1 = 0;
                                        LayerTableRecord ltr = (LayerTableRecord)ts.GetObject(polyline.LayerId, OpenMode.ForWrite);
                                        // The colour rule: the layer colour is used unless the
                                        // entity's own ColorValue is anything other than black. A
                                        // red entity (255,0,0) exports 255,0,0; an entity
                                        // resolving to 0,0,0 exports its layer's colour. Alpha is
                                        // dropped.
                                        System.Drawing.Color lcolor = ltr.Color.ColorValue;
                                        System.Drawing.Color ownColor = polyline.Color.ColorValue;
                                        if (ownColor.R != 0 || ownColor.G != 0 || ownColor.B != 0)
                                            lcolor = System.Drawing.Color.FromArgb(ownColor.R, ownColor.G, ownColor.B);
                                        while (true)
                                        {
                                            try
                                            {
                                                Point3d p1 = polyline.GetPoint3dAt(i1);
                                                double[] ll = cc.GetBL(Convert.ToDecimal(p1.Y), Convert.ToDecimal(p1.X));
                                                text += ll[1] + "," + ll[0] + "," + z + "," + idx + "," + ply + "," + lcolor.R + "," + lcolor.G + "," + lcolor.B + "\r\n";
                                                idx++;
                                                i1++;
                                            }
                                            catch { break; }
                                        }
                                        if (polyline.Closed)
                                        {
                                            Point3d p1 = polyline.GetPoint3dAt(0);
                                            double[] ll = cc.GetBL(Convert.ToDecimal(p1.Y), Convert.ToDecimal(p1.X));

                                            text += ll[1] + "," + ll[0] + "," + z + "," + idx + "," + ply + "," + lcolor.R + "," + lcolor.G + "," + lcolor.B + "\r\n";

                                        }
                                    }
                                    // A separate if, not else: an entity matching the first type
                                    // name cannot match this one. Vertices of this type are
                                    // separate objects, so each is opened and its position
                                    // collected before any row is written.
                                    if (ename.Equals("Autodesk.AutoCAD.DatabaseServices.Polyline2d"))
                                    {

                                        ply++;
                                        Polyline2d polyline = (Polyline2d)entity;
                                        Point3dCollection pcol = new Point3dCollection();
                                        foreach (ObjectId id1 in polyline)
                                        {
                                            Vertex2d v = (Vertex2d)ts.GetObject(id1, OpenMode.ForRead);
                                            pcol.Add(polyline.VertexPosition(v));
                                        }
                                        // Unlike the lightweight loop, this one is bounded by the
                                        // collected count.
                                        int i1 = 0;

                                        LayerTableRecord ltr = (LayerTableRecord)ts.GetObject(polyline.LayerId, OpenMode.ForWrite);
                                        System.Drawing.Color lcolor = ltr.Color.ColorValue;
                                        System.Drawing.Color ownColor = polyline.Color.ColorValue;
                                            if (ownColor.R != 0 || ownColor.G != 0 || ownColor.B != 0)
                                            lcolor = System.Drawing.Color.FromArgb(ownColor.R, ownColor.G, ownColor.B);
                                        while (i1 < pcol.Count)
                                        {
                                            try
                                            {
                                                Point3d p1 = pcol[i1];
                                                double[] ll = cc.GetBL(Convert.ToDecimal(p1.Y), Convert.ToDecimal(p1.X));
                                                text += ll[1] + "," + ll[0] + "," + z + "," + idx + "," + ply + "," + lcolor.R + "," + lcolor.G + "," + lcolor.B + "\r\n";
                                                idx++;
                                                i1++;
                                            }
                                            catch { break; }
                                        }
                                        // An empty vertex collection makes pcol[0] throw, and the
                                        // per-entity catch then skips the closing row.
                                        if (polyline.Closed)
                                        {
                                            Point3d p1 = pcol[0];
                                            double[] ll = cc.GetBL(Convert.ToDecimal(p1.Y), Convert.ToDecimal(p1.X));

                                            text += ll[1] + "," + ll[0] + "," + z + "," + idx + "," + ply + "," + lcolor.R + "," + lcolor.G + "," + lcolor.B + "\r\n";
                                        }
                                    }
                                }
                                catch { }
                            }
                        }




                    }

                    // Uses the process's current working directory, and "1.txt" there is
                    // overwritten on every run.
                    string fileName = Environment.CurrentDirectory + "/1.txt";
                    StreamWriter sw = new StreamWriter(fileName);
                    sw.Write(text);
                    sw.Close();
                    acEd.WriteMessage("数据导出完成" + fileName);

                    // Sends the command name to the local listener, which signals that the export
                    // file is ready.
                    postCmd("getl");
                }
            }
            catch { }


        }




        /// <summary>
        /// One-shot notification: connect, send the UTF-8 bytes, close. If nothing listens on port
        /// 16086, the connect failure is swallowed and the caller sees no difference.
        /// </summary>
        private void postCmd(string cmd)
        {
            try
            {
                int hostPort = 16086;
                string host = "127.0.0.1";
                IPAddress ip = IPAddress.Parse(host);
                IPEndPoint ipe = new IPEndPoint(ip, hostPort);
                using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    s.Connect(ipe);
                    s.Send(System.Text.Encoding.UTF8.GetBytes(cmd));
                    s.Close();
                }
            }
            catch { }


        }
        /// <summary>
        /// Null until StartServices runs; the message thread dereferences it inside its try block.
        /// </summary>
        SynchronizationContext commandLineContext = null;
        /// <summary>
        /// Set once the cursor thread has started; StartServices checks it so the services start
        /// only once per instance.
        /// </summary>
        private bool isRun = false;
        private void serveCursor()
        {
            int hostPort = 16000;
            string host = "127.0.0.1";
            IPAddress ip = IPAddress.Parse(host);

            IPEndPoint ipe = new IPEndPoint(ip, hostPort);
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                s.Bind(ipe);
                s.Listen(0);
            }
            catch { s.Close(); return; }
            while(true)
            {
                try
                {
                    using (Socket c = s.Accept())
                    {
                        c.Send(System.Text.Encoding.UTF8.GetBytes(cursorText));
                        c.Close();
                    }
                }
                catch { }
            }




        }

        /// <summary>
        /// Scans ports 6001 to 9999 in order and returns the first one not reported in use, or -1
        /// if every one is. Each check takes a fresh system snapshot through PortIsAvailable.
        /// </summary>
        public static int GetFirstAvailablePort()//获取主机的第一个可用的端口号
        {
            int MAX_PORT = 10000;  //系统默认最大端口, 65535;
            int BEGIN_PORT = 6001;  //系统默认开始端口, 1024;
            for (int i = BEGIN_PORT; i < MAX_PORT; i++)
            {
                if (PortIsAvailable(i))
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// A linear search of the in-use list; a port found free here is not reserved, so another
        /// process can still take it before it is bound.
        /// </summary>
        public static bool PortIsAvailable(int port)//判断指定端口是否可用, true: 表示可用, false: 表示不可用
        {
            bool res = true;
            IList list = PortIsUsed();
            foreach (int p in list)
            {
                if (p == port)
                {
                    res = false;
                    break;
                }
            }
            return res;
        }

        /// <summary>
        /// Collects the ports of TCP listeners, UDP listeners and the local ends of active TCP
        /// connections into one list. The same port can appear more than once, and the values are
        /// boxed ints, which the foreach in PortIsAvailable unboxes.
        /// </summary>
        public static IList PortIsUsed() //检查系统端口是否可用
        {
            IPGlobalProperties ipProperties = IPGlobalProperties.GetIPGlobalProperties(); //获取本地计算机的网络连接和通信统计数据的信息
            IPEndPoint[] ipEndPoints1 = ipProperties.GetActiveTcpListeners();//返回本地计算机上的 Internet 协议版本 4 (IPv4) 传输控制协议 (TCP) 监听程序的终结点。
            IPEndPoint[] ipEndPoints2 = ipProperties.GetActiveUdpListeners();//返回本地计算机上的 Internet 协议版本 4 (IPv4) 用户数据报协议 (UDP) 监听程序的终结点。
            TcpConnectionInformation[] tcpConnInfo = ipProperties.GetActiveTcpConnections();//返回有关本地计算机上的活动 Internet 协议版本 4 (IPv4) 传输控制协议 (TCP) 连接的信息。
            IList allPorts = new ArrayList();
            foreach (IPEndPoint ep in ipEndPoints1)
                allPorts.Add(ep.Port);
            foreach (IPEndPoint ep in ipEndPoints2)
                allPorts.Add(ep.Port);
            foreach (TcpConnectionInformation conn in tcpConnInfo)
                allPorts.Add(conn.LocalEndPoint.Port);
            return allPorts;

        }


        /// <summary>
        /// Runs on the editor's thread for each cursor move. It stores the computed point, a comma,
        /// then the current view height; if reading the view fails, only the point text is stored.
        /// </summary>
        private void acEd_PointMonitor(object sender, PointMonitorEventArgs e)
        {
            try
            {
                cursorText = e.Context.ComputedPoint + "," + acEd.GetCurrentView().Height;
            }
            catch { cursorText = e.Context.ComputedPoint.ToString(); }

        }
    }

}
namespace CoordConvert
{
    /// <summary>
    /// Each member's value equals the number in its name.
    /// </summary>
    public enum EnumStrip
    {
        Strip3 = 3,
        Strip6 = 6

    }
    /// <summary>
    /// Paired conversions between B/L and x/y values, with the results returned through the ref
    /// parameters.
    /// </summary>
    public interface IProjectionConversion2
    {
        void GetBLFromXY(decimal x, decimal y, ref decimal B, ref decimal L);
        void GetXYFromBL(decimal B, decimal L, ref decimal x, ref decimal y);
    }
}
