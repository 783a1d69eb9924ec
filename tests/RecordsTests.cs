/*
 * Builds a fresh sample map for each test and checks how its layers answer queries and how
 * records, renderers and map shapes behave. The constructor writes the sample shapefiles to a new
 * temporary folder, adds the polygon layer and then the point layer, so points lie above polygons,
 * and fixes the extent. Dispose releases the map and deletes the folder. xUnit creates a new
 * instance for every test, so each test starts from the state built here. With 2 pixels per map
 * unit and y flipped, pixel (px, py) shows map point (px / 2, 50 - py / 2).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using Xunit;

namespace AspMap.Tests
{
    /// <summary>
    /// Queries, recordsets and MapShapes on the sample layers (map 200 x 100 over 0..100 x 0..50).
    /// </summary>
    public class RecordsTests : IDisposable
    {
        private readonly string m_dir = TestShapefiles.NewDir();
        private readonly Map m_map = new Map { Width = 200, Height = 100, MapUnit = MeasureUnit.Meter };
        private readonly Layer m_polys, m_points;

        public RecordsTests()
        {
            TestShapefiles.WriteSample(m_dir);
            m_polys = m_map.AddLayer(Path.Combine(m_dir, "polygons.shp"));
            m_points = m_map.AddLayer(Path.Combine(m_dir, "points.shp"));
            // The arguments run left, top, right, bottom, so this covers x 0..100 and y 0..50, the
            // same 2:1 shape as the 200 x 100 image.
            m_map.Extent = new Rectangle(0, 50, 100, 0);
        }

        public void Dispose()
        {
            m_map.Dispose();
            Directory.Delete(m_dir, true);
        }

        /// <summary>
        /// Collects the first field of every record in cursor order; that field is NAME in both
        /// sample tables, and an empty recordset gives an empty list.
        /// </summary>
        private static List<string> Names(Recordset rs)
        {
            List<string> names = new List<string>();
            if (rs.RecordCount > 0) // MoveFirst throws when there is no record
                for (rs.MoveFirst(); !rs.EOF; rs.MoveNext())
                names.Add((string)rs.get_FieldValue(0));
            return names;
        }

        [Fact]
        public void IdentifyTakesTheTopmostLayerThenMisses()
        {
            // The point layer was added last, so it is searched first: p1 at (25, 25) lies 1 unit
            // from the click, within the tolerance of 3, and wins over square A beneath it.
            Recordset rs = m_map.Identify(new Point(26, 25), 3);
            Assert.Same(m_points, rs.Layer);
            Assert.Equal(new[] { "p1" }, Names(rs));
            // (15, 15) is inside square A and far from every point, so even a tolerance of 0 finds
            // A.
            Assert.Equal(new[] { "A" }, Names(m_map.Identify(new Point(15, 15), 0)));
            // (50, 30) lies in the gap between the squares (x 40..60) and 25 units above p3, so
            // nothing is hit; the result is an empty recordset with no fields, not null.
            Recordset none = m_map.Identify(new Point(50, 30), 2);
            Assert.True(none.EOF);
            Assert.Equal(0, none.FieldCount);
            // With the points hidden, the same click falls through to square A, so hidden layers
            // are skipped.
            m_points.Visible = false;
            Assert.Equal(new[] { "A" }, Names(m_map.Identify(new Point(26, 25), 3)));
        }

        [Fact]
        public void SearchShapeIntersectsOrTakesWhollyInside()
        {
            // This box spans x 35..65 and y 20..30, crossing A's right edge at x 40 and B's left
            // edge at x 60, so it meets both squares but holds neither.
            Rectangle r = new Rectangle(35, 30, 65, 20);
            Assert.Equal(new[] { "A", "B" }, Names(m_polys.SearchShape(r, SearchMethod.Intersect)));
            Assert.Empty(Names(m_polys.SearchShape(r, SearchMethod.Inside)));
            // x 50..95 by y 0..50 encloses all of B (60..90 x 10..40) and none of A.
            Assert.Equal(new[] { "B" }, Names(m_polys.SearchShape(new Rectangle(50, 50, 95, 0), SearchMethod.Inside)));
            // Inside the square but touching no edge or vertex still intersects it.
            Assert.Equal(new[] { "A" }, Names(m_polys.SearchShape(new Rectangle(20, 30, 30, 20), SearchMethod.Intersect)));
            // The top left corner, x 0..20 by y 30..50, holds none of the three points.
            Assert.Empty(Names(m_points.SearchShape(new Rectangle(0, 50, 20, 30), SearchMethod.Intersect)));
        }

        [Fact]
        public void RecordsetReadsEveryDbaseType()
        {
            // Searching with the layer's own extent returns every record, in file order.
            Recordset rs = m_points.SearchShape(m_points.Extent, SearchMethod.Intersect);
            Assert.Equal(3, rs.RecordCount);
            Assert.Equal(4, rs.FieldCount);
            // The indexer gives each field's type: the C, N(9), L and D columns come back as Char,
            // Integer, Boolean and Date.
            Assert.Equal(new[] { FieldType.Char, FieldType.Integer, FieldType.Boolean, FieldType.Date },
                new[] { rs[0], rs[1], rs[2], rs[3] });
            // One step moves to the second record, p2 at (75, 25), whose values the asserts below
            // read.
            rs.MoveNext();
            Assert.Equal("POP", rs.get_FieldName(1));
            Assert.Equal(20, rs.get_FieldValue(1));
            Assert.Equal(false, rs.get_FieldValue(2));
            Assert.Equal(new DateTime(2010, 12, 31), rs.get_FieldValue(3));
            Assert.Equal(75, rs.Shape[0][0].X);
            Recordset polys = m_polys.SearchShape(m_polys.Extent, SearchMethod.Intersect);
            // AREA was written as N(19,6) from a double, so it reads back as Double, unlike POP's
            // N(9) column.
            Assert.Equal(FieldType.Double, polys[1]);
            polys.MoveNext();
            Assert.Equal(900.5, polys.get_FieldValue(1));
            // From the second of three records, one step reaches the third and the next reaches
            // EOF; a further step past the end does not throw, but reading a field there does.
            rs.MoveNext();
            rs.MoveNext();
            rs.MoveNext();
            Assert.True(rs.EOF);
            Assert.Throws<InvalidOperationException>(() => rs.get_FieldValue(0));
        }

        [Fact]
        public void RecordsetBindsThroughItsEnumerator()
        {
            Recordset rs = m_points.SearchShape(m_points.Extent, SearchMethod.Intersect);
            // The cursor is moved first to show that the enumerator still starts at the first
            // record and yields all three.
            rs.MoveNext();
            List<string> rows = new List<string>();
            IEnumerator e = rs.GetEnumerator();
            while (e.MoveNext())
            {
                // Each item exposes its fields as typed properties, which is how data binding
                // reads a column by name.
                PropertyDescriptorCollection props = TypeDescriptor.GetProperties(e.Current);
                Assert.Equal(typeof(int), props["POP"].PropertyType);
                rows.Add(props["NAME"].GetValue(e.Current) + "=" + props["POP"].GetValue(e.Current));
            }
            Assert.Equal(new[] { "p1=10", "p2=20", "p3=30" }, rows);
        }

        [Fact]
        public void DataGridShowsNoRowsForAnEmptyRecordsetAndOneARecord()
        {
            System.Web.UI.WebControls.DataGrid grid = new System.Web.UI.WebControls.DataGrid();
            // This box holds no point, so binding gives no rows; the next box, y 20..50, holds p1
            // and p2 (y 25) but not p3 (y 5).
            grid.DataSource = m_points.SearchShape(new Rectangle(0, 50, 20, 30), SearchMethod.Intersect);
            grid.DataBind();
            Assert.Empty(grid.Items);
            grid.DataSource = m_points.SearchShape(new Rectangle(0, 50, 100, 20), SearchMethod.Intersect);
            grid.DataBind();
            Assert.Equal(2, grid.Items.Count);
            Assert.Equal("p2", grid.Items[1].Cells[0].Text);
        }

        [Fact]
        public void ShapefileRecordsCannotBeEdited()
        {
            Recordset rs = m_points.SearchShape(m_points.Extent, SearchMethod.Intersect);
            // Setting a value is accepted; the failure comes only when the change would be stored,
            // deleted or added.
            rs.set_FieldValue(1, 99);
            Assert.Throws<NotSupportedException>(() => rs.Update());
            Assert.Throws<NotSupportedException>(() => rs.Delete());
            Assert.Throws<NotSupportedException>(() => rs.AddNew());
        }

        [Fact]
        public void RendererDrawsRecordsByFieldValueAndScale()
        {
            m_points.Visible = false;
            // Records are matched on NAME: the one feature draws B red, and A, matching no
            // feature, falls back to the layer's blue symbol.
            m_polys.Renderer.Field = "NAME";
            Feature b = m_polys.Renderer.Add();
            b.Value = "B";
            b.Symbol.FillColor = Color.Red;
            m_polys.Symbol.FillColor = Color.Blue;
            using (Bitmap bmp = TestShapefiles.Decode(m_map.Image))
            {
                // Pixel (30, 30) is map point (15, 35) inside A; pixel (150, 30) is (75, 35)
                // inside B.
                Assert.Equal(Color.Blue.ToArgb(), bmp.GetPixel(30, 30).ToArgb());
                Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(150, 30).ToArgb());
            }
            // A maximum scale of half the current scale puts this view outside B's range; with the
            // default symbol also switched off, neither square is drawn and both pixels show the
            // white background.
            b.MaxScale = m_map.MapScale / 2;
            Assert.True(b.IsScaleBased);
            m_polys.UseDefaultSymbol = false;
            using (Bitmap bmp = TestShapefiles.Decode(m_map.Image))
            {
                Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(30, 30).ToArgb());
                Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(150, 30).ToArgb());
            }
        }

        [Fact]
        public void MapShapesDrawIdentifyAndRoundTrip()
        {
            // Removing the layers leaves only the map shapes to draw, identify and serialize.
            m_map.RemoveAllLayers();
            Shape circle = new Shape();
            circle.MakeCircle(50, 25, 10);
            MapShape ms = m_map.MapShapes.Add(circle);
            ms.Symbol.FillColor = Color.Red;
            MapShape line = m_map.MapShapes.Add(TestShapefiles.Line(0, 5, 100, 5));
            line.Symbol = new Symbol(3, Color.Black, Color.Green);
            using (Bitmap bmp = TestShapefiles.Decode(m_map.Image))
            {
                // Pixel (100, 50) is the circle's centre (50, 25); pixel (20, 90) is (10, 5), on
                // the line at y 5.
                Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(100, 50).ToArgb());
                Assert.Equal(Color.Green.ToArgb(), bmp.GetPixel(20, 90).ToArgb());
            }
            // (55, 25) is inside the circle, (30, 6) is 1 unit from the line and within 3, and
            // (90, 45) is far from both, so that lookup returns null.
            Assert.Equal(ms.ID, m_map.MapShapes.Identify(new Point(55, 25), 1).ID);
            Assert.Equal(line.ID, m_map.MapShapes.Identify(new Point(30, 6), 3).ID);
            Assert.Null(m_map.MapShapes.Identify(new Point(90, 45), 3));

            // At half opacity the red circle over white blends to about (255, 127, 127); the
            // comparer allows 2 per channel for rounding.
            m_map.MapShapes.Opacity = 0.5;
            using (Bitmap bmp = TestShapefiles.Decode(m_map.Image))
                Assert.Equal(Color.FromArgb(255, 255, 127, 127).ToArgb(), bmp.GetPixel(100, 50).ToArgb(), new ToleranceComparer());

            MemoryStream stream = new MemoryStream();
            m_map.MapShapes.Write(new BinaryWriter(stream));
            stream.Position = 0;
            // The second map has the same size and extent, so identify coordinates mean the same
            // there.
            Map other = new Map { Width = 200, Height = 100, Extent = m_map.Extent };
            other.MapShapes.Read(new BinaryReader(stream), 1);
            Assert.Equal(2, other.MapShapes.Count);
            Assert.Equal(0.5, other.MapShapes.Opacity);
            Assert.Equal(Color.Red.ToArgb(), other.MapShapes[0].Symbol.FillColor.ToArgb());
            Assert.Equal(ms.ID, other.MapShapes.Identify(new Point(50, 25), 0).ID);
            Assert.Equal(circle.Length, other.MapShapes[0].Shape.Length, 9);
            // A shape added after reading must get an ID unlike both read IDs, so IDs are not
            // handed out from the start again.
            MapShape third = other.MapShapes.Add(TestShapefiles.Pt(1, 1));
            Assert.NotEqual(ms.ID, third.ID);
            Assert.NotEqual(line.ID, third.ID);

            other.MapShapes.Visible = false;
            // Reading Image forces a render, after which IsAnythingPainted shows nothing was drawn
            // while the shapes are hidden.
            other.Image.ToString();
            Assert.False(other.IsAnythingPainted);
        }

        /// <summary>
        /// Compares two ARGB values channel by channel, allowing a difference of 2 in R, G and B
        /// but requiring equal alpha.
        /// </summary>
        private class ToleranceComparer : IEqualityComparer<int>
        {
            public bool Equals(int a, int b)
            {
                Color x = Color.FromArgb(a), y = Color.FromArgb(b);
                return Math.Abs(x.R - y.R) <= 2 && Math.Abs(x.G - y.G) <= 2 && Math.Abs(x.B - y.B) <= 2 && x.A == y.A;
            }

            /// <summary>
            /// A constant hash keeps values that Equals treats as close from landing in different
            /// buckets.
            /// </summary>
            public int GetHashCode(int v) { return 0; }
        }
    }
}
