using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace AspMap.Tests
{
    public class CoordSystemTests
    {
        private static readonly CoordSystem WebMercator = new CoordSystem(CoordSystemCode.PCS_PopularVisualisationMercator);

        [Fact]
        public void Wgs84ToWebMercatorAndBack()
        {
            // Berlin: x = R * lon, y = R * ln(tan(pi/4 + lat/2)) with R = 6378137.
            Point p = WebMercator.FromWgs84(13.4, 52.5);
            Assert.Equal(1491681.177, p.X, 3);
            Assert.Equal(6891041.724, p.Y, 3);
            Point back = CoordSystem.WGS1984.TransformPoint(WebMercator, p);
            Assert.Equal(13.4, back.X, 9);
            Assert.Equal(52.5, back.Y, 9);
        }

        [Fact]
        public void UtmZonePoints()
        {
            // On the central meridian of zone 33 (15 E): easting 500000, northing 5761038.21 at 52 N;
            // the southern zone adds the 10 000 km false northing.
            Point n = new CoordSystem(CoordSystemCode.PCS_WGS84UTM_33N).FromWgs84(15, 52);
            Assert.Equal(500000, n.X, 3);
            Assert.Equal(5761038.213, n.Y, 3);
            Point s = new CoordSystem(CoordSystemCode.PCS_WGS84UTM_33S).FromWgs84(15, -52);
            Assert.Equal(10000000 - 5761038.213, s.Y, 3);
        }

        [Fact]
        public void WorldExtentOfTheBackgroundLayers()
        {
            // BingMapsLayer and OSMLayer: new Rectangle(-180, 89.9, 180, -89.9) from GCS_WGS84.
            CoordSystem geo = new CoordSystem();
            geo.Code = CoordSystemCode.GCS_WGS84;
            Rectangle r = WebMercator.TransformRectangle(geo, new Rectangle(-180, 89.9, 180, -89.9));
            Assert.Equal(-20037508.343, r.Left, 3);
            Assert.Equal(20037508.343, r.Right, 3);
            Assert.Equal(44927335.427, r.Top, 3);
            Assert.Equal(-44927335.427, r.Bottom, 3);

            Rectangle g = WebMercator.ToWgs84(new Rectangle(-20037508.343, 20037508.343, 20037508.343, -20037508.343));
            Assert.Equal(-180, g.Left, 6);
            Assert.Equal(85.051129, g.Top, 6);
        }

        [Fact]
        public void PolesAreLeftOutOfAMercatorExtent()
        {
            Rectangle r = WebMercator.TransformRectangle(CoordSystem.WGS1984, new Rectangle(-180, 90, 180, -90));
            Assert.False(double.IsInfinity(r.Top) || double.IsNaN(r.Top));
            Assert.True(r.Top > 10000000);
        }

        [Fact]
        public void RectangleEnclosesItsCurvedEdges()
        {
            // In transverse Mercator a parallel bends towards the pole away from the central
            // meridian, so the lowest northing of the bottom edge is mid-edge, not at a corner.
            CoordSystem utm = new CoordSystem(CoordSystemCode.PCS_WGS84UTM_33N);
            Rectangle r = utm.TransformRectangle(CoordSystem.WGS1984, new Rectangle(9, 60, 21, 40));
            Assert.True(r.Bottom <= utm.FromWgs84(15, 40).Y);
            Assert.True(r.Bottom < utm.FromWgs84(9, 40).Y - 1000);
        }

        [Fact]
        public void CodesWithoutParametersAreKeptButLeavePointsUnchanged()
        {
            CoordSystem bng = new CoordSystem(CoordSystemCode.PCS_OSGB1936BritishNationalGrid);
            Assert.Equal(CoordSystemCode.PCS_OSGB1936BritishNationalGrid, bng.Code);
            Assert.Equal((CoordSystemCode)123456, new CoordSystem((CoordSystemCode)123456).Code);
            Point p = CoordSystem.WGS1984.TransformPoint(bng, new Point(530000, 180000));
            Assert.Equal(530000, p.X);
            Assert.Equal(-1.0, bng.FromWgs84(-1, 51).X);
            // The map unit stays as it was: the code does not say what the system's unit is.
            Map map = new Map { CoordinateSystem = new CoordSystem(CoordSystemCode.PCS_WGS84UTM_33N) };
            map.CoordinateSystem = bng;
            Assert.Equal(MeasureUnit.Meter, map.MapUnit);
        }

        [Fact]
        public void UnknownOrNullSourceGivesAnUnchangedCopy()
        {
            Point p = new Point(13.4, 52.5);
            foreach (CoordSystem source in new[] { null, new CoordSystem(), CoordSystem.WGS1984 })
            {
                Point q = CoordSystem.WGS1984.TransformPoint(source, p);
                Assert.NotSame(p, q);
                Assert.Equal(13.4, q.X);
                Assert.Equal(52.5, q.Y);
            }
            Assert.Equal(13.4, new CoordSystem().TransformPoint(WebMercator, p).X);
        }

        [Fact]
        public void DatumShiftApplies()
        {
            // ED50 -> WGS84 (EPSG 1133: -87, -98, -121 m) moves a point in France by about 100 m;
            // NAD83 (GRS80) is taken as WGS84.
            Point ed50 = new CoordSystem(CoordSystemCode.GCS_ED50).FromWgs84(3, 45);
            double dx = (ed50.X - 3) * 111320 * Math.Cos(45 * Math.PI / 180), dy = (ed50.Y - 45) * 111132;
            Assert.InRange(Math.Sqrt(dx * dx + dy * dy), 50, 200);
            Point nad83 = new CoordSystem(CoordSystemCode.GCS_NAD83).FromWgs84(-100, 40);
            Assert.Equal(-100, nad83.X, 7);
            Assert.Equal(40, nad83.Y, 7);
        }

        [Fact]
        public void Wgs84LayerOnAWebMercatorMapLandsOnTheRightPixels()
        {
            // A box lon 10..20, lat 40..50 in a WGS84 shapefile, drawn on a 400 x 400 web-mercator
            // map showing x 0..40 degrees' worth of metres from lat 30 up.
            const double R = 6378137, W = R * 40 * Math.PI / 180;
            Func<double, double> mercY = lat => R * Math.Log(Math.Tan(Math.PI / 4 + lat * Math.PI / 360));
            string dir = TestShapefiles.NewDir();
            try
            {
                string shp = TestShapefiles.Write(Path.Combine(dir, "box.shp"), ShapeType.Polygon,
                    new[] { TestShapefiles.Box(10, 40, 20, 50) }, new[] { "NAME" }, new[] { new object[] { "box" } });
                using (Map map = new Map())
                {
                    map.Width = 400;
                    map.Height = 400;
                    map.BackColor = Color.White;
                    map.ImageFormat = ImageFormat.Png;
                    map.CoordinateSystem = new CoordSystem(CoordSystemCode.PCS_PopularVisualisationMercator);
                    Layer layer = map.AddLayer(shp);
                    layer.CoordinateSystem = CoordSystem.WGS1984;
                    layer.Symbol.FillColor = Color.Red;
                    layer.Symbol.LineColor = Color.Red;
                    double bottom = mercY(30), top = bottom + W;
                    Assert.Equal(10 * R * Math.PI / 180, map.FullExtent.Left, 0);
                    map.Extent = new AspMap.Rectangle(0, top, W, bottom);

                    // Pixel row of a latitude; columns are linear: 10 px per degree.
                    Func<double, int> row = lat => (int)Math.Round((top - mercY(lat)) / W * 400);
                    Assert.Equal(136, row(50));
                    Assert.Equal(278, row(40));
                    using (Bitmap bmp = TestShapefiles.Decode(map.Image))
                    {
                        Func<int, int, bool> red = (x, y) => bmp.GetPixel(x, y).ToArgb() == Color.Red.ToArgb();
                        Assert.True(red(150, 140) && red(150, 274) && red(104, 200) && red(196, 200));
                        Assert.False(red(150, 131) || red(150, 283) || red(95, 200) || red(205, 200));
                    }

                    // Search and identify work in the map's system too.
                    AspMap.Point inside = map.CoordinateSystem.FromWgs84(15, 45);
                    Assert.False(map.Identify(inside, 0).EOF);
                    Assert.True(map.Identify(map.CoordinateSystem.FromWgs84(15, 35), 0).EOF);
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
