using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace AspMap.Tests
{
    public class CoordSystemMapTests
    {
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
                    map.Extent = new AspMap.Rectangle(0, top, W, bottom);

                    // Pixel row of a latitude; columns are linear: 10 px per degree.
                    Func<double, int> row = lat => (int)Math.Round((top - mercY(lat)) / W * 400);
                    Assert.Equal(136, row(50));
                    Assert.Equal(278, row(40));
                    using (Bitmap bmp = new Bitmap(new MemoryStream((byte[])map.Image)))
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
