/*
 * Builds small DataTables with geometry columns, adds them to a Map as layers, and checks drawing,
 * identifying, extents, and edits that write back to the table. It then tests the WKB reader and
 * writer directly. Table supplies the name and geometry table for the first two tests. The WKB
 * test builds its big-endian input by hand through WriteBig. Each test makes its own Map, so no
 * state passes between them.
 */
using System;
using System.Data;
using System.IO;
using AspMap;
using AspMap.Data;
using Xunit;
using Db = AspMap.Tests.DataTestDb;

namespace AspMap.Tests
{
    /// <summary>
    /// In-memory DataTables on the map (AddSpatialDataLayer, AddShapeDataLayer, AddPointDataLayer)
    /// and the WKB codec.
    /// </summary>
    public class DataTableLayerTests
    {
        /// <summary>
        /// Rectangle sorts its corners, so this box covers 0..20 on both axes and holds every test
        /// shape.
        /// </summary>
        private static readonly Rectangle Box = new Rectangle(0, 20, 20, 0);

        /// <summary>
        /// Rows come as flat name, geometry pairs: ("a", g1, "b", g2) gives two rows, and an odd
        /// count runs past the end of the array.
        /// </summary>
        private static DataTable Table(Type geometryType, params object[] rows)
        {
            DataTable dt = new DataTable("places");
            dt.Columns.Add("name", typeof(string));
            dt.Columns.Add("geom", geometryType);
            for (int i = 0; i < rows.Length; i += 2)
                dt.Rows.Add(rows[i], rows[i + 1]);
            return dt;
        }

        [Fact]
        public void SpatialDataLayer_DrawsIdentifiesAndFitsTheFullExtent()
        {
            // The two boxes span 2..8 and 12..18, so the layer extent must be their union, 2..18
            // on both axes.
            DataTable dt = Table(typeof(byte[]), "a", Wkb.Write(TestShapefiles.Box(2, 2, 8, 8)), "b", Wkb.Write(TestShapefiles.Box(12, 12, 18, 18)));
            Map map = new Map();
            Layer l = map.AddSpatialDataLayer(dt, "geom");
            Assert.Equal(LayerType.Polygon, l.LayerType);
            Assert.Equal(new[] { 2.0, 18.0, 2.0, 18.0 }, new[] { l.Extent.Left, l.Extent.Right, l.Extent.Bottom, l.Extent.Top });
            Db.AssertDrawnAt(map, Box, new Point(5, 5), new Point(15, 15));
            Assert.Equal("b", Db.IdentifyField(map, new Point(15, 15), "name"));
            // Only the name column comes back, so a count of 1 shows the geometry column is kept
            // out of the fields.
            Assert.Equal(1, map.Identify(new Point(15, 15), 1).FieldCount);   // the geometry is no field
            // The point (10, 10) falls in the gap between the two boxes.
            Assert.True(map.Identify(new Point(10, 10), 1).EOF);
            // Assert.Throws matches the exact type, so an unknown geometry column must throw a
            // plain Exception.
            Assert.Throws<Exception>(() => map.AddSpatialDataLayer(dt, "nothing"));
        }

        [Fact]
        public void ShapeDataLayer_EditsTheTable()
        {
            // This layer stores its geometry as ShapeCodec bytes rather than WKB.
            DataTable dt = Table(typeof(byte[]), "a", ShapeCodec.Write(TestShapefiles.Box(2, 2, 8, 8)));
            Map map = new Map();
            Layer l = map.AddShapeDataLayer(dt, "geom");
            Recordset rs = l.SearchShape(Box, SearchMethod.Intersect);
            int name = Db.FieldIndex(rs, "name");
            rs.AddNew();
            rs.set_FieldValue(name, "b");
            rs.Shape = TestShapefiles.Box(12, 12, 18, 18);
            // Update appends the new row to dt, so row 1 holds the box centred at x 15 and
            // identify finds it at once.
            rs.Update();
            Assert.Equal(2, dt.Rows.Count);
            Assert.Equal(15.0, ShapeCodec.Read((byte[])dt.Rows[1]["geom"]).Extent.Center.X);
            Assert.Equal("b", Db.IdentifyField(map, new Point(15, 15), "name"));

            // The recordset stays on the row just added, so this rename overwrites row 1 instead
            // of adding a third row.
            rs.set_FieldValue(name, "renamed");
            rs.Update();
            Assert.Equal("renamed", dt.Rows[1]["name"]);

            // Delete removes the current row from the table, leaving one row and one searchable
            // shape.
            rs.Delete();
            Assert.Equal(1, dt.Rows.Count);
            Assert.Equal(1, l.SearchShape(Box, SearchMethod.Intersect).RecordCount);
        }

        [Fact]
        public void PointDataLayer_DrawsAndIdentifiesXYColumns()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("city", typeof(string));
            dt.Columns.Add("lon", typeof(double));
            dt.Columns.Add("lat", typeof(double));
            dt.Columns.Add("pop", typeof(long));
            dt.Rows.Add("west", 5.0, 5.0, 10L);
            dt.Rows.Add("east", 15.0, 12.0, 20L);
            // A row with null coordinates gets no point, so three rows give a search count of 2.
            dt.Rows.Add("nowhere", DBNull.Value, DBNull.Value, 0L);
            Map map = new Map();
            Layer l = map.AddPointDataLayer(dt, "lon", "lat");
            Assert.Equal(LayerType.Point, l.LayerType);
            Assert.Equal(2, l.SearchShape(Box, SearchMethod.Intersect).RecordCount);
            Db.AssertDrawnAt(map, Box, new Point(5, 5), new Point(15, 12));
            Assert.Equal("east", Db.IdentifyField(map, new Point(15, 12), "city"));
            Assert.Equal(20, Db.IdentifyField(map, new Point(15, 12), "pop"));
            Assert.Throws<Exception>(() => map.AddPointDataLayer(dt, "lon", "missing"));
        }

        [Fact]
        public void Wkb_ReadsEwkbBigEndianWithZ_WritesClosedRingsAndMultiLines()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write((byte)0);
            // This is the EWKB type word: the high bit marks Z values, 0x20000000 marks an SRID
            // that follows, and 2 is LineString. The byte 0 written above selects big-endian
            // order.
            WriteBig(w, BitConverter.GetBytes(0x80000000u | 0x20000000u | 2u));
            WriteBig(w, BitConverter.GetBytes(4326));
            WriteBig(w, BitConverter.GetBytes(2));
            // The two points are written as x, y, z. The z of 99 is dropped, so the second point's
            // Y reads back as 4.
            foreach (double d in new[] { 1.0, 2.0, 99.0, 3.0, 4.0, 99.0 })
                WriteBig(w, BitConverter.GetBytes(d));
            Shape s = Wkb.Read(ms.ToArray());
            Assert.Equal(ShapeType.Line, s.ShapeType);
            Assert.Equal(2, s[0].Count);
            Assert.Equal(4.0, s[0][1].Y);

            // written: rings closed, several lines as a MultiLineString; an empty point reads as null
            Points open = new Points(ShapeType.Polygon);
            open.Add(0, 0); open.Add(1, 0); open.Add(1, 1); open.Add(0, 1);
            Shape ring = new Shape { ShapeType = ShapeType.Polygon };
            ring.Add(open);
            Shape square = Wkb.Read(Wkb.Write(ring));
            // The four open points come back with a fifth closing point equal to the first.
            Assert.Equal(5, square[0].Count);
            Assert.Equal(square[0][0].X, square[0][4].X);

            Shape lines = new Shape();
            lines.ShapeType = ShapeType.Line;
            foreach (double y in new[] { 0.0, 5.0 })
            {
                Points p = new Points(ShapeType.Line);
                p.Add(0, y);
                p.Add(10, y);
                lines.Add(p);
            }
            byte[] wkb = Wkb.Write(lines);
            // Offset 1 skips the byte-order byte. 5 is the MultiLineString type, read here in the
            // host's byte order.
            Assert.Equal(5u, BitConverter.ToUInt32(wkb, 1));
            Shape back = Wkb.Read(wkb);
            Assert.Equal(ShapeType.Line, back.ShapeType);
            Assert.Equal(2, back.Count);
            Assert.Null(Wkb.Read(new byte[] { 1, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 248, 127, 0, 0, 0, 0, 0, 0, 248, 127 }));
        }

        /// <summary>
        /// BitConverter gives host byte order, so on little-endian hosts the bytes are reversed to
        /// make them big-endian. The array passed in is changed in place.
        /// </summary>
        private static void WriteBig(BinaryWriter w, byte[] b)
        {
            if (BitConverter.IsLittleEndian)
                Array.Reverse(b);
            w.Write(b);
        }
    }
}
