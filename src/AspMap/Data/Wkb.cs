/*
 * Decodes well-known binary into one Shape and encodes a Shape back into little-endian 2D WKB.
 * Read starts the shape as a Point, and ReadGeometry recurses into collections with that same
 * shape, so every member adds parts to it and can raise its type through SetType. Byte order is
 * set per geometry by its first byte, and ReadUInt and ReadDouble reverse bytes when that order
 * differs from the machine's. Z and M ordinates are read past and dropped.
 */
using System;
using System.IO;

namespace AspMap.Data
{
    /// <summary>
    /// Reads and writes OGC well-known binary (ISO and PostGIS extended forms are read; Z and M
    /// values are skipped). Collections are read as one shape of all their parts.
    /// </summary>
    internal static class Wkb
    {
        /// <summary>
        /// The shape of the WKB bytes; null for null, empty or an empty geometry.
        /// </summary>
        internal static Shape Read(byte[] wkb)
        {
            // Five bytes is the smallest header (order byte and 4-byte type), so anything shorter
            // gives null instead of a read error.
            if (wkb == null || wkb.Length < 5)
                return null;
            Shape shape = new Shape();
            shape.ShapeType = ShapeType.Point;
            using (BinaryReader r = new BinaryReader(new MemoryStream(wkb)))
                ReadGeometry(r, shape);
            // A geometry that added no part, such as an empty point or a polygon with zero rings,
            // gives null.
            return shape.m_parts.Count == 0 ? null : shape;
        }

        private static void ReadGeometry(BinaryReader r, Shape shape)
        {
            // Byte 1 means little-endian; any other value is read as big-endian.
            bool little = r.ReadByte() == 1;
            uint type = ReadUInt(r, little);
            int dims = 2;
            // PostGIS extended flags: the high bit adds Z, the next adds M, and 0x20000000 means
            // an SRID follows, which is read and discarded before the flags are masked off.
            if ((type & 0x80000000) != 0) dims++;
            if ((type & 0x40000000) != 0) dims++;
            if ((type & 0x20000000) != 0) ReadUInt(r, little);
            type &= 0x0FFFFFFF;
            // ISO codes add 1000 for Z, 2000 for M and 3000 for ZM. For example, 3002 gives
            // 3002/1000 = 3, so dims rises by 2 to 4, and the type becomes 2 (LineString).
            if (type >= 1000)
            {
                dims += type / 1000 == 3 ? 2 : 1;
                type %= 1000;
            }
            switch (type)
            {
                case 1:
                    Points pt = ReadPoints(r, little, dims, 1, ShapeType.Point);
                    // An empty point is encoded with NaN coordinates and adds nothing.
                    if (double.IsNaN(pt[0].X))
                        return;
                    // All points go into part 0, so a multipoint is one part holding many points.
                    // The second point turns the type into MultiPoint.
                    if (shape.m_parts.Count == 0)
                        shape.m_parts.Add(pt);
                    else
                        shape.m_parts[0].Add(pt[0]);
                    if (shape.m_parts[0].Count > 1)
                        SetType(shape, ShapeType.MultiPoint);
                    break;
                case 2:
                    SetType(shape, ShapeType.Line);
                    shape.m_parts.Add(ReadPoints(r, little, dims, (int)ReadUInt(r, little), ShapeType.Line));
                    break;
                case 3:
                    SetType(shape, ShapeType.Polygon);
                    // Each ring becomes its own part; outer rings and holes are not told apart.
                    uint rings = ReadUInt(r, little);
                    for (uint i = 0; i < rings; i++)
                        shape.m_parts.Add(ReadPoints(r, little, dims, (int)ReadUInt(r, little), ShapeType.Polygon));
                    break;
                // Multi types and collections recurse. MultiPoint is set here so that a multipoint
                // of one point is not left as Point.
                case 4: case 5: case 6: case 7:
                    if (type == 4)
                        SetType(shape, ShapeType.MultiPoint);
                    uint n = ReadUInt(r, little);
                    for (uint i = 0; i < n; i++)
                        ReadGeometry(r, shape);
                    break;
                default:
                    throw new InvalidDataException("Unsupported WKB geometry type " + type);
            }
        }

        /// <summary>
        /// A mixed collection takes the higher kind: polygon over line over points.
        /// </summary>
        private static void SetType(Shape shape, ShapeType type)
        {
            ShapeType cur = shape.ShapeType;
            // Polygon is never replaced, and Line only by Polygon. For example, a collection of a
            // point then a line goes from Point to Line.
            if (cur == ShapeType.Polygon || (cur == ShapeType.Line && type != ShapeType.Polygon))
                return;
            shape.ShapeType = type;
        }

        private static Points ReadPoints(BinaryReader r, bool little, int dims, int count, ShapeType type)
        {
            Points pts = new Points(type);
            for (int i = 0; i < count; i++)
            {
                double x = ReadDouble(r, little), y = ReadDouble(r, little);
                // Extra ordinates are still read so the reader moves on to the next coordinate.
                for (int d = 2; d < dims; d++)
                    ReadDouble(r, little);
                pts.Add(x, y);
            }
            return pts;
        }

        private static uint ReadUInt(BinaryReader r, bool little)
        {
            byte[] b = r.ReadBytes(4);
            // BitConverter uses the machine's byte order, so bytes are reversed when the WKB order
            // differs.
            if (little != BitConverter.IsLittleEndian)
                Array.Reverse(b);
            return BitConverter.ToUInt32(b, 0);
        }

        private static double ReadDouble(BinaryReader r, bool little)
        {
            byte[] b = r.ReadBytes(8);
            if (little != BitConverter.IsLittleEndian)
                Array.Reverse(b);
            return BitConverter.ToDouble(b, 0);
        }

        /// <summary>
        /// Little-endian 2D WKB: Point, MultiPoint, LineString (MultiLineString for several parts)
        /// or Polygon (all rings in one polygon, closed where open).
        /// </summary>
        internal static byte[] Write(Shape shape)
        {
            if (shape == null || shape.m_parts.Count == 0)
                throw new ArgumentException("The shape has no points.");
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            switch (shape.ShapeType)
            {
                case ShapeType.Point:
                    WritePoint(w, shape.m_parts[0][0]);
                    break;
                case ShapeType.MultiPoint:
                    int count = 0;
                    foreach (Points part in shape.m_parts)
                        count += part.Count;
                    // All parts are flattened into one MultiPoint, and each member is written as a
                    // full Point geometry with its own header.
                    Header(w, 4, count);
                    foreach (Points part in shape.m_parts)
                        for (int i = 0; i < part.Count; i++)
                            WritePoint(w, part[i]);
                    break;
                case ShapeType.Line:
                    // A single part is written as a plain LineString; several parts are wrapped in
                    // a MultiLineString header.
                    if (shape.m_parts.Count > 1)
                        Header(w, 5, shape.m_parts.Count);
                    foreach (Points part in shape.m_parts)
                    {
                        Header(w, 2, part.Count);
                        WriteCoords(w, part, false);
                    }
                    break;
                // Polygon and any other type are written as one polygon with every part as a ring.
                default:
                    Header(w, 3, shape.m_parts.Count);
                    foreach (Points ring in shape.m_parts)
                    {
                        // For example, an open four-point square is written as five points, with
                        // its first point repeated at the end.
                        bool open = ring.Count > 0 && (ring[0].X != ring[ring.Count - 1].X ||
                            ring[0].Y != ring[ring.Count - 1].Y);
                        w.Write(ring.Count + (open ? 1 : 0));
                        WriteCoords(w, ring, open);
                    }
                    break;
            }
            return ms.ToArray();
        }

        private static void Header(BinaryWriter w, int type, int count)
        {
            // Byte 1 declares little-endian, which matches BinaryWriter, since it always writes
            // little-endian.
            w.Write((byte)1);
            w.Write(type);
            w.Write(count);
        }

        private static void WritePoint(BinaryWriter w, Point p)
        {
            w.Write((byte)1);
            w.Write(1);
            w.Write(p.X);
            w.Write(p.Y);
        }

        private static void WriteCoords(BinaryWriter w, Points pts, bool close)
        {
            for (int i = 0; i < pts.Count; i++)
            {
                w.Write(pts[i].X);
                w.Write(pts[i].Y);
            }
            if (close)
            {
                w.Write(pts[0].X);
                w.Write(pts[0].Y);
            }
        }
    }
}
