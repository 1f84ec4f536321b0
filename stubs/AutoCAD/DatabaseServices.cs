// Stand-in for AutoCAD's API (Autodesk.AutoCAD.DatabaseServices): a drawing held in memory, with only what the
// plug-in calls. An ObjectId holds its object; a transaction changes the drawing at once.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.Colors
{
    public class Color
    {
        // Black where the entity has no colour of its own (ByLayer).
        public System.Drawing.Color ColorValue { get; set; }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite }

    public struct ObjectId
    {
        internal ObjectId(DBObject obj) { Object = obj; }
        internal DBObject Object { get; }
        public bool IsNull { get { return Object == null; } }
    }

    public abstract class DBObject : IDisposable
    {
        public ObjectId ObjectId { get { return new ObjectId(this); } }
        public void Dispose() { }
    }

    public static class HostApplicationServices
    {
        public static Database WorkingDatabase { get; set; }
    }

    public class Database
    {
        readonly BlockTable blockTable = new BlockTable();
        readonly Dictionary<string, LayerTableRecord> layers = new Dictionary<string, LayerTableRecord>();
        public Database() { blockTable.ModelSpace = new BlockTableRecord(this); }
        public ObjectId BlockTableId { get { return blockTable.ObjectId; } }
        public TransactionManager TransactionManager { get; } = new TransactionManager();
        internal BlockTableRecord ModelSpace { get { return blockTable.ModelSpace; } }

        // The layer of that name, made on first use.
        public LayerTableRecord Layer(string name)
        {
            LayerTableRecord layer;
            if (!layers.TryGetValue(name, out layer)) layers[name] = layer = new LayerTableRecord();
            return layer;
        }
    }

    public class TransactionManager
    {
        public Transaction StartTransaction() { return new Transaction(); }
    }

    public class Transaction : IDisposable
    {
        // An entity on a locked layer can't be opened for write.
        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            Entity entity = id.Object as Entity;
            if (mode == OpenMode.ForWrite && entity != null && !entity.LayerId.IsNull && ((LayerTableRecord)entity.LayerId.Object).IsLocked)
                throw new InvalidOperationException("The entity is on a locked layer.");
            return id.Object;
        }
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }
        public void Commit() { }
        /// <summary>
        /// Disposing without Commit keeps every change in this stub, whereas AutoCAD aborts the
        /// transaction and rolls the changes back.
        /// </summary>
        public void Dispose() { }
    }

    public class BlockTable : DBObject
    {
        internal BlockTableRecord ModelSpace;
        /// <summary>
        /// Any other name gives a null id in this stub; AutoCAD returns the id of any block the
        /// table holds and throws for a name it lacks.
        /// </summary>
        public ObjectId this[string name] { get { return name == BlockTableRecord.ModelSpace ? ModelSpace.ObjectId : new ObjectId(); } }
    }

    public class BlockTableRecord : DBObject, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        internal readonly List<Entity> Entities = new List<Entity>();
        readonly Database database;
        internal BlockTableRecord(Database database) { this.database = database; }

        // An entity with no layer goes on layer 0.
        public ObjectId AppendEntity(Entity entity)
        {
            if (entity.LayerId.IsNull) entity.LayerId = database.Layer("0").ObjectId;
            entity.Owner = this;
            Entities.Add(entity);
            return entity.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator() { return Entities.ConvertAll(e => e.ObjectId).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class LayerTableRecord : DBObject
    {
        public Color Color { get; set; } = new Color();
        public bool IsLocked { get; set; }
    }

    public abstract class Entity : DBObject
    {
        internal BlockTableRecord Owner;
        public ObjectId LayerId { get; set; }
        public Color Color { get; set; } = new Color();

        // Takes the entity out of model space.
        public void Erase(bool erasing)
        {
            // Erase(false), which unerases in AutoCAD, does nothing here, and an erased entity
            // leaves the list instead of staying in the database marked as erased.
            if (erasing && Owner != null) Owner.Entities.Remove(this);
        }
    }

    public class Xline : Entity { }

    public class Polyline : Entity
    {
        readonly List<Point2d> vertices = new List<Point2d>();
        public bool Closed { get; set; }
        public int NumberOfVertices { get { return vertices.Count; } }
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) { vertices.Insert(index, pt); }

        // Throws past the last vertex.
        public Point3d GetPoint3dAt(int index) { return new Point3d(vertices[index].X, vertices[index].Y, 0); }
    }

    // Enumerates the ObjectIds of its vertices.
    public class Polyline2d : Entity, IEnumerable
    {
        readonly List<Vertex2d> vertices = new List<Vertex2d>();
        public bool Closed { get; set; }
        public void AppendVertex(Vertex2d vertex) { vertex.LayerId = LayerId; vertices.Add(vertex); } // on the polyline's layer
        public Point3d VertexPosition(Vertex2d vertex) { return vertex.Position; }
        public IEnumerator GetEnumerator() { return vertices.ConvertAll(v => v.ObjectId).GetEnumerator(); }
    }

    public class Vertex2d : Entity
    {
        public Vertex2d(Point3d position) { Position = position; }
        public Point3d Position { get; }
    }

    public class ViewTableRecord : DBObject
    {
        public Point2d CenterPoint { get; set; }
        public double Height { get; set; }
    }
}
