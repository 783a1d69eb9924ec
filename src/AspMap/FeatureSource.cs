/*
 * Describes a layer's records through an abstract source that reports geometry type, extent, field
 * schema and the records in a rectangle. Each record carries a shape, values in FieldNames order,
 * and a key the source uses. Sources that are not editable throw NotSupportedException from
 * NewRecord, Update and Delete. ShapeCodec converts shapes to and from shapefile record bytes, and
 * it is used wherever shapes are stored as blobs, as in DynamicLayer.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AspMap
{
    /// <summary>
    /// The records of one layer (a shapefile, a database table, a DataTable).
    /// </summary>
    internal abstract class FeatureSource
    {
        internal abstract ShapeType ShapeType { get; }

        /// <summary>
        /// The extent in the data's own coordinates.
        /// </summary>
        internal abstract Rectangle Extent { get; }

        /// <summary>
        /// The data's coordinate system; null means the map's.
        /// </summary>
        internal virtual CoordSystem CoordinateSystem { get { return null; } }

        internal abstract string[] FieldNames { get; }

        internal abstract FieldType[] FieldTypes { get; }

        /// <summary>
        /// The records whose bounds intersect rect (data coordinates); null rect = all records.
        /// </summary>
        internal abstract IEnumerable<FeatureRecord> Select(Rectangle rect);

        internal virtual FeatureRecord NewRecord() { throw new NotSupportedException(); }

        internal virtual void Update(FeatureRecord record) { throw new NotSupportedException(); }

        internal virtual void Delete(FeatureRecord record) { throw new NotSupportedException(); }
    }

    /// <summary>
    /// One record: its shape, its field values (in FieldNames order) and the source's own key.
    /// </summary>
    internal class FeatureRecord
    {
        internal Shape Shape;
        internal object[] Values;
        /// <summary>
        /// The source's own handle for the record, which Update and Delete can use to find it
        /// again.
        /// </summary>
        internal object Tag;
    }

    /// <summary>
    /// Reads and writes the content of one shapefile record (little endian, starting with its
    /// int32 shape type). Z and M variants are read as their 2D type; a null shape reads as null.
    /// </summary>
    internal static class ShapeCodec
    {
        internal static Shape Read(byte[] content)
        {
            // Fewer than 4 bytes cannot hold the type code, so such content counts as a null
            // shape.
            if (content == null || content.Length < 4)
                return null;
            using (BinaryReader r = new BinaryReader(new MemoryStream(content)))
                return Read(r);
        }

        internal static Shape Read(BinaryReader r)
        {
            int type = r.ReadInt32();
            if (type == 0)
                return null;
            // Z and M codes end in the same digit as their 2D type; for example 13 gives 3 (Line)
            // and 18 gives 8 (MultiPoint). Only the X and Y pairs are read.
            int baseType = type % 10;
            Shape shape = new Shape();
            switch (baseType)
            {
                case 1:
                    shape.ShapeType = ShapeType.Point;
                    Points pt = new Points(ShapeType.Point);
                    pt.Add(r.ReadDouble(), r.ReadDouble());
                    shape.m_parts.Add(pt);
                    break;
                case 8:
                    shape.ShapeType = ShapeType.MultiPoint;
                    // Skips the bounding box (four doubles); the extent is not stored on the Shape
                    // here.
                    r.ReadBytes(32);
                    int np = r.ReadInt32();
                    Points mp = new Points(ShapeType.MultiPoint);
                    for (int i = 0; i < np; i++)
                        mp.Add(r.ReadDouble(), r.ReadDouble());
                    shape.m_parts.Add(mp);
                    break;
                case 3:
                case 5:
                    ShapeType st = baseType == 3 ? ShapeType.Line : ShapeType.Polygon;
                    shape.ShapeType = st;
                    r.ReadBytes(32);
                    int nParts = r.ReadInt32();
                    int nPoints = r.ReadInt32();
                    // The extra slot holds nPoints as an end marker, so part p spans starts[p] up
                    // to starts[p+1]. For example, 2 parts and 7 points with starts {0,4} give
                    // parts of 4 and 3 points.
                    int[] starts = new int[nParts + 1];
                    for (int i = 0; i < nParts; i++)
                        starts[i] = r.ReadInt32();
                    starts[nParts] = nPoints;
                    for (int p = 0; p < nParts; p++)
                    {
                        Points part = new Points(st);
                        for (int i = starts[p]; i < starts[p + 1]; i++)
                            part.Add(r.ReadDouble(), r.ReadDouble());
                        shape.m_parts.Add(part);
                    }
                    break;
                default:
                    throw new InvalidDataException("Unsupported shape type " + type);
            }
            return shape;
        }

        internal static byte[] Write(Shape shape)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // A missing or partless shape becomes the 4-byte null record, which Read turns back
            // into null.
            if (shape == null || shape.m_parts.Count == 0)
            {
                w.Write(0);
                return ms.ToArray();
            }
            // The enum values are the shapefile type codes, so the cast writes the correct code.
            w.Write((int)shape.ShapeType);
            if (shape.ShapeType == ShapeType.Point)
            {
                // A Point record holds only one coordinate, so only the first point of the first
                // part is written.
                Point p = shape.m_parts[0][0];
                w.Write(p.X);
                w.Write(p.Y);
                return ms.ToArray();
            }
            Rectangle ext = shape.Extent;
            // The box order is Xmin, Ymin, Xmax, Ymax, which is the order of Left, Bottom, Right,
            // Top.
            w.Write(ext.Left);
            w.Write(ext.Bottom);
            w.Write(ext.Right);
            w.Write(ext.Top);
            int total = 0;
            foreach (Points part in shape.m_parts)
                total += part.Count;
            if (shape.ShapeType != ShapeType.MultiPoint)
            {
                w.Write(shape.m_parts.Count);
                w.Write(total);
                int start = 0;
                foreach (Points part in shape.m_parts)
                {
                    // Each part's start is the running total of the points before it; for example,
                    // parts of 4 and 3 points give starts 0 and 4.
                    w.Write(start);
                    start += part.Count;
                }
            }
            else
                w.Write(total);
            foreach (Points part in shape.m_parts)
                for (int i = 0; i < part.Count; i++)
                {
                    w.Write(part[i].X);
                    w.Write(part[i].Y);
                }
            return ms.ToArray();
        }
    }
}
