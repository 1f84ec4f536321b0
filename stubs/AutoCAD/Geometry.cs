// Stand-in for AutoCAD's API (Autodesk.AutoCAD.Geometry): only what the plug-in calls.
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public override string ToString() { return "(" + X + "," + Y + "," + Z + ")"; }
    }

    public class Point3dCollection
    {
        readonly List<Point3d> points = new List<Point3d>();
        public int Count { get { return points.Count; } }
        public Point3d this[int index] { get { return points[index]; } }
        /// <summary>
        /// Returns nothing in this stub, unlike AutoCAD's Add, which returns the new point's index.
        /// </summary>
        public void Add(Point3d point) { points.Add(point); }
    }
}
