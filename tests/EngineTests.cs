/*
 * Renders shapefile layers, direct drawing calls, a scale bar and callouts into map images and
 * checks chosen pixels. It also tests the layer collection, zooming, panning, scale and coordinate
 * conversion. xUnit builds a new instance for every test, so each test gets its own temp directory
 * and its own 200 x 100 map in meters. Dispose frees the map and deletes the directory with
 * everything in it. Add writes the sample shapefiles on its first call, then loads one by name.
 * Argb reads a pixel by map coordinates and is right only while the extent is the one in the class
 * summary.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace AspMap.Tests
{
    /// <summary>
    /// The sample layers on a 200 x 100 map show 0..100 x 0..50 at 2 pixels per unit, so map
    /// (x, y) is pixel (2x, 100 - 2y).
    /// </summary>
    public class EngineTests : IDisposable
    {
        private readonly string m_dir = TestShapefiles.NewDir();
        private readonly Map m_map = new Map { Width = 200, Height = 100, MapUnit = MeasureUnit.Meter };

        public void Dispose()
        {
            m_map.Dispose();
            Directory.Delete(m_dir, true);
        }

        private Layer Add(string name)
        {
            // Add treats the presence of points.shp as proof that the whole sample set exists, so
            // it writes the set once per directory and later calls only add a layer.
            if (!File.Exists(Path.Combine(m_dir, "points.shp")))
                TestShapefiles.WriteSample(m_dir);
            return m_map.AddLayer(Path.Combine(m_dir, name + ".shp"));
        }

        private static int Argb(Bitmap b, double x, double y)
        {
            // The casts truncate toward zero, so (15, 35) is pixel (30, 30). An x of 100 or a y of
            // 0 would land one past the edge of the 200 x 100 bitmap.
            return b.GetPixel((int)(2 * x), (int)(100 - 2 * y)).ToArgb();
        }

        [Fact]
        public void ThreeLayersRenderInTheirColours()
        {
            Layer polys = Add("polygons"), lines = Add("lines"), points = Add("points");
            polys.Symbol.FillColor = Color.Blue;
            lines.Symbol.LineColor = Color.Red;
            lines.Symbol.Size = 3;
            points.Symbol.FillColor = Color.Lime;
            // ZoomFull fits the extent of all layers. The asserts pin it to left 0 and top 50,
            // which keeps Argb's mapping valid.
            m_map.ZoomFull();
            Assert.Equal(0, m_map.Extent.Left, 9);
            Assert.Equal(50, m_map.Extent.Top, 9);
            using (Bitmap b = TestShapefiles.Decode(m_map.Image))
            {
                Assert.Equal(200, b.Width);
                Assert.Equal(Color.Blue.ToArgb(), Argb(b, 15, 35));
                Assert.Equal(Color.Red.ToArgb(), Argb(b, 50, 45));
                Assert.Equal(Color.Lime.ToArgb(), Argb(b, 25, 25));
                // Nothing is drawn at (95, 25), so it shows the white background.
                Assert.Equal(Color.White.ToArgb(), Argb(b, 95, 25));
            }
            Assert.True(m_map.IsAnythingPainted);
            // Image renders again on each read, so hiding the layer leaves white where the blue
            // polygon was.
            polys.Visible = false;
            using (Bitmap b = TestShapefiles.Decode(m_map.Image))
                Assert.Equal(Color.White.ToArgb(), Argb(b, 15, 35));
        }

        [Fact]
        public void LayerCollectionFindsMovesAndRemoves()
        {
            Layer polys = Add("polygons"), lines = Add("lines"), points = Add("points");
            Assert.Equal(LayerType.Polygon, polys.LayerType);
            Assert.Equal(LayerType.Line, lines.LayerType);
            // Lookup by name ignores case.
            Assert.Same(lines, m_map["LINES"]);
            Assert.Same(points, m_map[2]);
            Assert.Equal(0, m_map.GetLayerIndex("polygons"));
            Assert.Null(m_map.FindLayer("nothing"));
            // Moving index 2 to 0 puts points first and shifts the other two layers down.
            m_map.MoveLayer(2, 0);
            Assert.Same(points, m_map[0]);
            // Layers can be removed by name, by reference and by index. After the first two
            // removals only one layer remains.
            m_map.RemoveLayer("lines");
            m_map.RemoveLayer(points);
            Assert.Equal(1, m_map.LayerCount);
            m_map.RemoveLayer(0);
            Add("points");
            m_map.RemoveAllLayers();
            Assert.Equal(0, m_map.LayerCount);
            // A missing shapefile throws FileNotFoundException instead of returning null.
            Assert.Throws<FileNotFoundException>(() => m_map.AddLayer(Path.Combine(m_dir, "missing.shp")));
        }

        [Fact]
        public void ScaleLimitsHideLayers()
        {
            Layer polys = Add("polygons");
            m_map.ZoomFull();
            double scale = m_map.MapScale;
            // A minimum scale of twice the full-view scale hides the layer at full view. Zooming
            // to three times that scale passes the limit, and the layer shows again.
            polys.MinScale = scale * 2;
            Assert.False(m_map.IsLayerVisible("polygons"));
            m_map.ZoomScale(new Point(50, 25), scale * 3);
            Assert.True(m_map.IsLayerVisible(0));
        }

        [Fact]
        public void ExtentKeepsTheImageAspect()
        {
            // A 10 x 10 extent on a 200 x 100 image widens to 20 x 10 around the same centre x of
            // 5, keeping 10 pixels per unit on both axes.
            m_map.Extent = new Rectangle(0, 10, 10, 0);
            Rectangle e = m_map.Extent;
            Assert.Equal(20, e.Width, 9);
            Assert.Equal(10, e.Height, 9);
            Assert.Equal(5, e.Center.X, 9);
            // Making the image square keeps the width of 20 and grows the height to 20.
            m_map.Height = 200;
            Assert.Equal(20, m_map.Extent.Height, 9);
        }

        [Fact]
        public void ZoomAndPanMoveTheExtent()
        {
            Add("polygons");
            m_map.FullExtent = new Rectangle(0, 50, 100, 0);
            m_map.ZoomFull();
            // ZoomIn halves the extent around the point, so width 100 becomes 50, centred on (20,
            // 10). ZoomOut doubles it back.
            m_map.ZoomIn(new Point(20, 10));
            Assert.Equal(50, m_map.Extent.Width, 9);
            Assert.Equal(20, m_map.Extent.Center.X, 9);
            Assert.Equal(10, m_map.Extent.Center.Y, 9);
            m_map.ZoomOut(new Point(30, 30));
            Assert.Equal(100, m_map.Extent.Width, 9);
            m_map.CenterAt(new Point(0, 0));
            // Pan 50 moves the centre 50 across the 100-wide extent and 25 up the 50-high extent,
            // ending at (50, 25). Pan 100 west then moves it a full width, to x -50.
            m_map.Pan(CompassDirection.NorthEast, 50);
            Assert.Equal(50, m_map.Extent.Center.X, 9);
            Assert.Equal(25, m_map.Extent.Center.Y, 9);
            m_map.Pan(CompassDirection.West, 100);
            Assert.Equal(-50, m_map.Extent.Center.X, 9);
        }

        [Fact]
        public void MapScaleFollowsPixelsPerInchAndLatitude()
        {
            m_map.Extent = new Rectangle(0, 100, 200, 0);
            // 200 m on 200 pixels is 1 m per pixel. At 72 pixels per inch a pixel is 0.0254 / 72 m
            // wide, so the scale is 72 / 0.0254, about 2835.
            m_map.PixelPerInch = 72;
            Assert.Equal(72 / 0.0254, m_map.MapScale, 6);
            m_map.MapScale = 10000;
            Assert.Equal(10000, m_map.MapScale, 6);
            // Setting the scale zooms around the current centre, so x stays at 100.
            Assert.Equal(100, m_map.Extent.Center.X, 9);
            // CalculateScale takes a ground width, its unit and a pixel width. For the current
            // 200-pixel view it returns 10000.
            Assert.Equal(10000, m_map.CalculateScale(m_map.Extent.Width, MeasureUnit.Meter, 200), 6);

            m_map.MapUnit = MeasureUnit.Degree;
            m_map.Extent = new Rectangle(-1, 61, 1, 59);
            // Without the centre option the scale comes out as if at the equator. Using the map
            // centre at latitude 60, where cos 60 is 0.5, halves it.
            double equator = m_map.MapScale;
            m_map.UseMapCenterInScaleCalculation(true);
            Assert.Equal(equator / 2, m_map.MapScale, 0);
        }

        [Fact]
        public void ConversionsRoundTrip()
        {
            // 200 x 100 units on 200 x 100 pixels is one unit per pixel, with pixel (0, 0) at the
            // top-left corner, map (100, 60).
            m_map.Extent = new Rectangle(100, 60, 300, -40);
            Point p = new Point(123.25, 7.5);
            Point back = m_map.ToMapPoint(m_map.FromMapPoint(p).X, m_map.FromMapPoint(p).Y);
            Assert.Equal(p.X, back.X, 9);
            Assert.Equal(p.Y, back.Y, 9);
            // Pixel (0, 100) is the bottom-left corner, map (100, -40).
            Point corner = m_map.ToMapPoint(0, 100);
            Assert.Equal(100, corner.X, 9);
            Assert.Equal(-40, corner.Y, 9);
            Assert.Equal(new System.Drawing.Point(200, 0), m_map.GetMapPoint(new Point(300, 60)));
            Assert.Equal(10, m_map.ToMapDistance(10), 9);
            // FromMapDistance returns whole pixels, so 5.2 units gives 5.
            Assert.Equal(5, m_map.FromMapDistance(5.2));
            // In meters this is plain planar distance: the 3-4-5 triangle gives 5.
            Assert.Equal(5, m_map.MeasureDistance(new Point(0, 0), new Point(3, 4)), 9);
            m_map.MapUnit = MeasureUnit.Degree;
            // In degrees, distance is measured on the ground: one degree along the equator is
            // about 111319.49 m.
            Assert.Equal(111319.49, m_map.MeasureDistance(new Point(0, 0), new Point(1, 0)), 1);
            Assert.Equal(1.609344, m_map.ConvertDistance(1, MeasureUnit.Mile, MeasureUnit.Kilometer), 9);
            // Areas convert by the square of the length factor, so 1 km² is 1e6 m².
            Assert.Equal(1e6, m_map.ConvertArea(1, MeasureUnit.Kilometer, MeasureUnit.Meter), 6);
        }

        [Fact]
        public void DrawCallsPaintOnceOverTheLayers()
        {
            m_map.Extent = new Rectangle(0, 50, 100, 0);
            // Reading Image renders a map with no layers and nothing queued, so nothing counts as
            // painted.
            m_map.Image.ToString();
            Assert.False(m_map.IsAnythingPainted);
            // Draw calls are held and painted into the next image only. The second read below
            // shows white again where the yellow rectangle was.
            m_map.DrawRectangle(10, 40, 30, 20, new Symbol(0, Color.Yellow, Color.Black));
            m_map.DrawLine(0, 5, 100, 5, new Symbol(3, Color.Black, Color.Red));
            m_map.DrawPoint(80, 30, new Symbol(9, Color.Blue, Color.Blue));
            m_map.DrawEllipse(50, 40, 70, 20, new Symbol(0, Color.Green, Color.Green));
            m_map.DrawString(0, 50, "Hi", new Font { Size = 20 });
            m_map.DrawLabel("X", TestShapefiles.Box(40, 0, 50, 4), null);
            using (Bitmap b = TestShapefiles.Decode(m_map.Image))
            {
                Assert.Equal(Color.Yellow.ToArgb(), Argb(b, 20, 30));
                Assert.Equal(Color.Red.ToArgb(), Argb(b, 50, 5));
                Assert.Equal(Color.Blue.ToArgb(), Argb(b, 80, 30));
                Assert.Equal(Color.Green.ToArgb(), Argb(b, 60, 30));
            }
            Assert.True(m_map.IsAnythingPainted);
            using (Bitmap b = TestShapefiles.Decode(m_map.Image))
                Assert.Equal(Color.White.ToArgb(), Argb(b, 20, 30));
            // DrawShape takes an object and rejects one that is not a shape with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => m_map.DrawShape("no shape", null));
        }

        [Fact]
        public void ScaleBarIsDrawnWhereItIsPlaced()
        {
            // With the height of 100, 4000 x 1000 m on 400 x 100 pixels is 10 m per pixel.
            m_map.Width = 400;
            m_map.Extent = new Rectangle(0, 1000, 4000, 0);
            ScaleBar sb = m_map.ScaleBar;
            sb.Visible = true;
            sb.BarUnit = UnitSystem.Metric;
            sb.Position = ScaleBarPosition.BottomLeft;
            sb.Symbol.FillColor = Color.Red;
            sb.MaxWidth = 300;
            using (Bitmap b = TestShapefiles.Decode(m_map.Image))
            {
                // 300 px = 3000 m, so the bar shows 2 km = 200 px from x = 10, its bar 11 to 17 px above the bottom.
                Assert.Equal(Color.Red.ToArgb(), b.GetPixel(200, 86).ToArgb());
                // The 200-pixel bar starts at x 10 and ends at 210, so x 215 lies past it.
                Assert.NotEqual(Color.Red.ToArgb(), b.GetPixel(215, 86).ToArgb());
            }
            Assert.True(m_map.IsAnythingPainted);
        }

        [Fact]
        public void ImageHonoursFormatOpacityAndResolution()
        {
            Add("polygons").Symbol.FillColor = Color.Blue;
            Add("points");
            // Quality 10 and quality 100 on the same map must give a smaller and a larger JPEG.
            // Byte 1 is the second byte of the 0xFFD8 start marker.
            m_map.ImageFormat = ImageFormat.Jpeg;
            m_map.ImageQuality = 10;
            byte[] low = (byte[])m_map.Image;
            m_map.ImageQuality = 100;
            byte[] high = (byte[])m_map.Image;
            Assert.Equal(0xD8, low[1]);
            Assert.True(high.Length > low.Length);
            // A GIF file begins with the ASCII letters GIF.
            Assert.Equal("GIF", System.Text.Encoding.ASCII.GetString((byte[])Switch(ImageFormat.Gif), 0, 3));
            m_map.ImageOpacity = 0.5;
            // Opacity 0.5 makes the empty background about half transparent (alpha 126 to 129).
            // Pixel (30, 30), map (15, 35) inside the polygon, keeps full blue. The resolution
            // sets the stored DPI.
            m_map.ImageResolution = 150;
            byte[] png = (byte[])Switch(ImageFormat.Png);
            // Byte 28 of a PNG is the interlace flag in its IHDR header. It is 1 by default here
            // and 0 once Interlaced is off.
            Assert.Equal(1, png[28]);
            using (Bitmap b = TestShapefiles.Decode(png))
            {
                Assert.InRange(b.GetPixel(199, 0).A, 126, 129);
                Assert.Equal(255, b.GetPixel(30, 30).B);
                Assert.Equal(150, b.HorizontalResolution, 0);
            }
            m_map.Interlaced = false;
            Assert.Equal(0, ((byte[])m_map.Image)[28]);
        }

        /// <summary>
        /// Sets the format and renders once, returning the encoded bytes in that format.
        /// </summary>
        private object Switch(ImageFormat f)
        {
            m_map.ImageFormat = f;
            return m_map.Image;
        }

        [Fact]
        public void SavedImagesAndTheirCleanup()
        {
            Add("points");
            string file = Path.Combine(m_dir, "map.png");
            // The default format is PNG, whose signature starts with 0x89. SaveImage reports a
            // missing directory by returning false instead of throwing.
            Assert.True(m_map.SaveImage(file));
            Assert.Equal(0x89, File.ReadAllBytes(file)[0]);
            Assert.False(m_map.SaveImage(Path.Combine(m_dir, "no", "such", "dir.png")));
            string temp = Path.Combine(m_dir, "temp");
            // Each call creates the folder if needed, writes a new file in it and returns the
            // file's name, so two calls give different names.
            string name = m_map.SaveTempImage(temp);
            Assert.NotEqual(name, m_map.SaveTempImage(temp));
            Assert.True(File.Exists(Path.Combine(temp, name)));
            File.WriteAllText(Path.Combine(temp, "keep.txt"), "x");
            // Both files are backdated an hour, older than the limit passed below, yet only the
            // image is removed and keep.txt stays.
            File.SetLastWriteTime(Path.Combine(temp, name), DateTime.Now.AddHours(-1));
            File.SetLastWriteTime(Path.Combine(temp, "keep.txt"), DateTime.Now.AddHours(-1));
            // After removal the folder holds keep.txt and the second, fresh image.
            Assert.Equal("", new Tools().RemoveTempFiles(temp, 30));
            Assert.False(File.Exists(Path.Combine(temp, name)));
            Assert.Equal(2, Directory.GetFiles(temp).Length);
        }

        [Fact]
        public void CalloutsRoundTripAndDraw()
        {
            m_map.Extent = new Rectangle(0, 50, 100, 0);
            // The callouts are written to a stream and read into a second map with the same
            // extent. Rendering that map paints them.
            m_map.Callouts.Add(50, 25, "Here");
            m_map.Callouts.BackColor = Color.Orange;
            MemoryStream ms = new MemoryStream();
            m_map.Callouts.Write(new BinaryWriter(ms));
            ms.Position = 0;
            Map other = new Map { Width = 200, Height = 100, Extent = m_map.Extent };
            other.Callouts.Read(new BinaryReader(ms), 1);
            Assert.Equal("Here", other.Callouts[0].Text);
            Assert.Equal(25, other.Callouts[0].Location.Y);
            other.Image.ToString();
            Assert.True(other.IsAnythingPainted);
        }
    }
}
