/*
 * Checks the value types and codecs under the map: rectangle arithmetic and binary round trips,
 * nearest zoom level lookup, and scale bar settings through Write and Read. It also covers lengths
 * and perimeters of shapes, the copying of parts on Shape.Add, and ShapeCodec round trips of holes
 * and multipoints. Each test builds its own objects, so none depends on another.
 */
using System;
using System.IO;
using Xunit;

namespace AspMap.Tests
{
    public class GeometryTests
    {
        [Fact]
        public void RectangleSortsMeasuresIntersectsUnitesAndRoundTrips()
        {
            // Corners may come in any order and are sorted: x values of 10 and -10 give left -10,
            // width 20, centred on 0.
            Rectangle r = new Rectangle(10, -5, -10, 5);
            Assert.Equal(-10, r.Left);
            Assert.Equal(5, r.Top);
            Assert.Equal(20, r.Width);
            Assert.Equal(10, r.Height);
            Assert.Equal(0, r.Center.X);
            Assert.Equal(0, r.Center.Y);

            // edges count
            r = new Rectangle(0, 10, 10, 0);
            // Sharing only the corner (10, 10) counts as intersecting, but a gap of 0.1 does not.
            Assert.True(r.Intersects(new Rectangle(10, 20, 20, 10)));
            Assert.False(r.Intersects(new Rectangle(10.1, 20, 20, 10)));
            // An empty rectangle intersects nothing.
            Assert.False(r.Intersects(new Rectangle()));
            Assert.True(r.IsPointIn(new Point(10, 0)));
            Assert.False(r.IsPointIn(new Point(5, -0.1)));

            // an empty rectangle's union starts at the point
            r = new Rectangle();
            // The first point sets both corners, so the width is 0. The second point grows the
            // rectangle to -1..3 by 4..8.
            r.Union(new Point(3, 4));
            Assert.Equal(0, r.Width);
            r.Union(new Point(-1, 8));
            Assert.Equal(-1, r.Left);
            Assert.Equal(8, r.Top);
            Assert.Equal(3, r.Right);
            Assert.Equal(4, r.Bottom);
            // Inflate adds to every side: width 4 + 2 x 1 = 6 and height 4 + 2 x 2 = 8.
            r.Inflate(1, 2);
            Assert.Equal(6, r.Width);
            Assert.Equal(8, r.Height);

            MemoryStream ms = new MemoryStream();
            new Rectangle(1.5, 4, 3, -2).Write(new BinaryWriter(ms));
            ms.Position = 0;
            r = new Rectangle();
            r.Read(new BinaryReader(ms));
            // ToString lists the four values in the order given to the constructor.
            Assert.Equal("1.5 4 3 -2", r.ToString());
        }

        [Fact]
        public void ZoomLevelsPickTheNearestLevelAndRejectUnorderedScales()
        {
            ZoomLevels levels = new ZoomLevels();
            // With no levels, the nearest level is -1.
            Assert.Equal(-1, levels.GetNearestLevel(100));
            levels.Add(1000);
            levels.Add(500);
            levels.Add(250);
            // 800 is 200 from 1000 and 300 from 500, so it picks level 0. 700 is 200 from 500, so
            // it picks level 1. 10 is nearest the last level, 250.
            Assert.Equal(0, levels.GetNearestLevel(800));
            Assert.Equal(1, levels.GetNearestLevel(700));
            Assert.Equal(2, levels.GetNearestLevel(10));
            // Levels must go down in scale, so 300 after 250 is refused, as is 0, and neither call
            // changes the count.
            Assert.Throws<ArgumentOutOfRangeException>(() => levels.Add(300));
            Assert.Throws<ArgumentOutOfRangeException>(() => levels.Add(0));
            Assert.Equal(3, levels.Count);
        }

        [Fact]
        public void ScaleBarReadWriteRoundTrip()
        {
            ScaleBar a = new ScaleBar { Visible = true, BarUnit = UnitSystem.Metric, Position = ScaleBarPosition.TopCenter, MaxWidth = 150, MetersString = "meters" };
            a.Symbol.FillColor = System.Drawing.Color.Red;
            a.Symbol.Size = 3;
            a.Font.Size = 9;
            MemoryStream ms = new MemoryStream();
            a.Write(new BinaryWriter(ms));
            ms.Position = 0;
            ScaleBar b = new ScaleBar();
            b.Read(new BinaryReader(ms), 1);
            Assert.True(b.Visible);
            Assert.Equal(UnitSystem.Metric, b.BarUnit);
            Assert.Equal(ScaleBarPosition.TopCenter, b.Position);
            Assert.Equal(150, b.MaxWidth);
            Assert.Equal("meters", b.MetersString);
            Assert.Equal(System.Drawing.Color.Red.ToArgb(), b.Symbol.FillColor.ToArgb());
            Assert.Equal(3, b.Symbol.Size);
            Assert.Equal(9, b.Font.Size);
            // Read must consume exactly the bytes that Write produced.
            Assert.Equal(ms.Length, ms.Position);
        }

        [Fact]
        public void MakeCircleAndPerimeter()
        {
            Shape s = new Shape();
            // The length of a circle of radius 2 is 4π, about 12.57, checked to one decimal. Its
            // left edge is 5 - 2 = 3.
            s.MakeCircle(5, 5, 2);
            Assert.Equal(ShapeType.Polygon, s.ShapeType);
            Assert.Equal(2 * Math.PI * 2, s.Length, 1);
            Assert.Equal(3, s.Extent.Left, 6);

            Polygon square = (Polygon)TestShapefiles.Box(0, 0, 3, 4);
            // The perimeter includes the closing edge: 3 + 4 + 3 + 4 = 14.
            Assert.Equal(14, square.Perimeter);
            Points open = new Points();
            open.Add(0, 0); open.Add(3, 0); open.Add(3, 4);
            // An open ring is closed for the perimeter (3 + 4 + 5 = 12), while a polyline of the
            // same points only sums 3 + 4 = 7.
            Assert.Equal(12, new Polygon(open).Perimeter);
            Assert.Equal(7, new Polyline(open).Length);
            // A point has length 0.
            Assert.Equal(0, TestShapefiles.Pt(1, 1).Length);
        }

        [Fact]
        public void ShapeAddCopiesThePartWithTheShapeType()
        {
            Points p = new Points();
            p.Add(new Point(1, 2));
            p.Add(3, 4);
            Polyline line = new Polyline();
            line.Add(p);
            // Add copied the part, so this change does not reach line, and the copy takes the Line
            // type.
            p[0].X = 100;
            Assert.Equal(ShapeType.Line, line[0].ShapeType);
            Assert.Equal(1, line[0][0].X);
            // A null second point leaves a single-point part.
            Assert.Equal(1, new Polyline(new Point(0, 0), null)[0].Count);
        }

        [Fact]
        public void ShapeCodecRoundTripsMultiPartPolygonsAndMultiPoints()
        {
            Polygon poly = (Polygon)TestShapefiles.Box(0, 0, 10, 10);
            Points hole = new Points();
            hole.Add(2, 2); hole.Add(4, 2); hole.Add(4, 4); hole.Add(2, 2);
            poly.Add(hole);
            Shape back = ShapeCodec.Read(ShapeCodec.Write(poly));
            Assert.Equal(ShapeType.Polygon, back.ShapeType);
            Assert.Equal(2, back.Count);
            Assert.Equal(4, back[1].Count);
            // The hole is the triangle (2, 2), (4, 2), (4, 4). (3.5, 2.5) lies inside it and so
            // outside the polygon, while (5, 5) is in the solid area.
            Assert.False(back.Contains(3.5, 2.5));
            Assert.True(back.Contains(5, 5));

            Shape mp = new Shape { ShapeType = ShapeType.MultiPoint };
            Points pts = new Points();
            pts.Add(1, 2); pts.Add(3, 4);
            mp.Add(pts);
            Shape mpBack = ShapeCodec.Read(ShapeCodec.Write(mp));
            Assert.Equal(ShapeType.MultiPoint, mpBack.ShapeType);
            Assert.Equal(4, mpBack[0][1].Y);
            // An empty shape writes bytes that read back as null.
            Assert.Null(ShapeCodec.Read(ShapeCodec.Write(new Shape())));
        }
    }
}
