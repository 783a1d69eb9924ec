/*
 * Checks how a TileLayer draws square tiles from its own map and how its static and dynamic tile
 * caches are written, found and trimmed. The constructor writes two polygon shapefiles into a
 * fresh folder. Each test builds a new, uniquely named layer over them through NewLayer, at a
 * scale where the data spans 2 x 2 tiles. Dispose removes the folder and with it any tiles written
 * there.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using AspMap.Web;
using Xunit;

namespace AspMap.Tests
{
    /// <summary>
    /// TileLayer: tiles drawn from the layer's own map, the static and dynamic caches (the
    /// handler's answer: TilesWebTests).
    /// </summary>
    public class TilesTests : IDisposable
    {
        private readonly string m_dir = TestShapefiles.NewDir();
        private readonly string m_area, m_corner;

        public TilesTests()
        {
            // a 100 x 100 square and, in its lower right, the corner 60..100 x 0..40
            m_area = TestShapefiles.Write(Path.Combine(m_dir, "area"), ShapeType.Polygon,
                new[] { TestShapefiles.Box(0, 0, 100, 100) }, new[] { "ID" }, new[] { new object[] { 1 } });
            m_corner = TestShapefiles.Write(Path.Combine(m_dir, "corner"), ShapeType.Polygon,
                new[] { TestShapefiles.Box(60, 0, 100, 40) }, new[] { "ID" }, new[] { new object[] { 2 } });
        }

        public void Dispose()
        {
            // A failure to delete is ignored, so cleanup cannot fail a test.
            try { Directory.Delete(m_dir, true); } catch (Exception) { }
        }

        private TileLayer NewLayer(TileCacheMode mode, out double scale)
        {
            // A new GUID per layer keeps its ID apart from layers created by other tests.
            TileLayer t = TileLayer.Create("t" + Guid.NewGuid().ToString("N"), m_dir);
            t.TileSize = new Size(256, 256);
            t.TileCacheMode = mode;
            AspMap.Map m = t.Map;
            m.MapUnit = MeasureUnit.Meter;
            // The corner is added second, so it is drawn over the green square.
            Symbol(m.AddLayer(m_area), Color.Green);
            Symbol(m.AddLayer(m_corner), Color.Red);
            // A 256-pixel tile at the full-extent scale covers the 100 units; dividing the scale
            // by 1.9 makes it cover 100 / 1.9, about 52.6 units, so two tiles go across and two
            // down.
            scale = FullScale(m) / 1.9;            // tiles of 52.6 units: 2 x 2 tiles
            return t;
        }

        private static void Symbol(Layer l, Color c)
        {
            l.Symbol.FillColor = c;
            l.Symbol.LineColor = c;
        }

        private static double FullScale(AspMap.Map m)
        {
            // The map is sized to one tile before zooming full, so the returned scale is the one
            // at which a single tile shows all the data; the map keeps this size afterwards.
            m.Width = 256;
            m.Height = 256;
            m.ZoomFull();
            return m.MapScale;
        }

        private string[] StaticTiles(TileLayer t, double scale)
        {
            string dir = Path.GetDirectoryName(t.GetStaticTilePath(scale, 0, 0));
            // Names are sorted so the expected list does not depend on the order the file system
            // returns them in.
            return Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void GetTile_DrawsTheMapAtTheTileExtent()
        {
            double scale;
            TileLayer t = NewLayer(TileCacheMode.NoCache, out scale);
            // The tile map gets the same pixels per inch, unit and blue back colour as the
            // reference map built below, so the two images can be compared pixel for pixel.
            t.SetMapParams(null, t.Map.PixelPerInch, MeasureUnit.Meter, false, Color.Blue);
            byte[] tile = t.GetTile(scale, 1, 1);

            // the same layers on a new map at the extent of tile (1, 1): 52.6..105.3, -5.3..47.4
            AspMap.Map m = new AspMap.Map();
            m.MapUnit = MeasureUnit.Meter;
            m.PixelPerInch = t.Map.PixelPerInch;
            m.BackColor = Color.Blue;
            Symbol(m.AddLayer(m_area), Color.Green);
            Symbol(m.AddLayer(m_corner), Color.Red);
            double w = 100 / 1.9;
            m.Width = 256;
            m.Height = 256;
            // Tiles count down from the top edge at y 100, so tile (1, 1) spans x w..2w and y 100
            // - 2w..100 - w.
            m.Extent = new Rectangle(w, 100 - w, 2 * w, 100 - 2 * w);

            using (Bitmap a = TestShapefiles.Decode(tile))
            using (Bitmap b = TestShapefiles.Decode((byte[])m.Image))
            {
                Assert.Equal(new Size(256, 256), a.Size);
                int differ = 0;
                for (int y = 0; y < 256; y++)
                    for (int x = 0; x < 256; x++)
                        if (a.GetPixel(x, y) != b.GetPixel(x, y)) differ++;
                // At about 0.2056 units per pixel, pixel (60, 150) is map point (65.0, 16.5),
                // inside the corner, and pixel (250, 250) is about (104.0, -4.0), beyond the data
                // on both axes.
                Assert.True(differ <= 256 * 2, differ + " pixels differ");   // an edge's rounding at most
                // the corner's red in the middle, the back color beyond the data (right, bottom)
                Assert.Equal(Color.Red.ToArgb(), a.GetPixel(60, 150).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), a.GetPixel(250, 250).ToArgb());
            }
        }

        [Fact]
        public void GenerateTiles_WritesEveryTileOfTheScale()
        {
            double scale;
            TileLayer t = NewLayer(TileCacheMode.StaticCache, out scale);
            // Before generating, this scale has no static folder.
            Assert.False(t.IsStaticTileDir(scale));
            t.GenerateTiles(scale, m_dir);

            Assert.True(t.IsStaticTileDir(scale));
            Assert.False(t.IsStaticTileDir(scale * 2));
            Assert.Equal(new[] { "0_0.png", "0_1.png", "1_0.png", "1_1.png" }, StaticTiles(t, scale));
            // A stored tile matches, byte for byte, the one GetTile draws now.
            Assert.Equal(t.GetTile(scale, 1, 0), File.ReadAllBytes(t.GetStaticTilePath(scale, 1, 0)));
        }

        [Fact]
        public void GetPreGeneratedTileUrl_FollowsTheCacheMode()
        {
            double scale;
            TileLayer t = NewLayer(TileCacheMode.NoCache, out scale);
            string dynamicFile = t.GetTilePath(scale, 0, 0);
            Assert.NotNull(t.SaveTile(dynamicFile, scale, 0, 0));
            Assert.Null(t.GetPreGeneratedTileUrl(scale, 0, 0));       // NoCache: always the handler

            t.TileCacheMode = TileCacheMode.DynamicCache;
            string url = t.GetPreGeneratedTileUrl(scale, 0, 0);
            // The URL ends with the layer ID, the scale with up to four decimals in the invariant
            // culture, and the tile's file name.
            Assert.EndsWith("/" + t.ID + "/" + scale.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + "/0_0.png", url);
            Assert.Null(t.GetPreGeneratedTileUrl(scale, 1, 0));       // not cached yet

            // The corner spans x 60..100 and y 0..40, which lies only in the tile covering x
            // 52.6..105.3 and y -5.3..47.4, so only 1_1.png is written.
            t.GenerateTiles(scale, t.Map[1], m_dir);                  // a layer: only its tiles
            Assert.Equal(new[] { "1_1.png" }, StaticTiles(t, scale));
            Assert.Contains("/" + t.ID + "/static/", t.GetPreGeneratedTileUrl(scale, 1, 1));
            Assert.Null(t.GetPreGeneratedTileUrl(scale, 0, 0));       // discarded: the handler draws it
            // Once a static tile exists, the tile path for it is the static one.
            Assert.Equal(t.GetStaticTilePath(scale, 1, 1), t.GetTilePath(scale, 1, 1));
            t.GenerateTiles(scale * 1.1, m_dir);                      // the layer was for that call only
            Assert.Equal(4, StaticTiles(t, scale * 1.1).Length);
        }

        [Fact]
        public void OnTileRemoval_TrimsTheDynamicCacheOldestFirst()
        {
            double scale;
            TileLayer t = NewLayer(TileCacheMode.DynamicCache, out scale);
            // The four 400 KB files total 1600 KB against a 1024 KB limit; removing the oldest
            // leaves 1200 KB, still too much, and removing the next leaves 800 KB, so exactly the
            // two oldest go.
            t.MaxDynamicCacheSize = 1;                                 // megabytes
            DateTime now = DateTime.UtcNow;
            string[] files = new string[4];
            for (int i = 0; i < 4; i++)
            {
                // Alternate tiles go to the folders of the scale and twice the scale, so the trim
                // has to weigh both folders together.
                files[i] = t.GetTilePath(scale * (1 + i % 2), i, 0);   // two scale folders
                Directory.CreateDirectory(Path.GetDirectoryName(files[i]));
                File.WriteAllBytes(files[i], new byte[400 * 1024]);
                // Write times one minute apart make files[0] the oldest.
                File.SetLastWriteTimeUtc(files[i], now.AddMinutes(i));
            }
            // This makes a static folder for a third scale; the 2 MB tile put there exceeds the
            // limit by itself, yet it must be neither counted nor removed.
            t.GenerateTiles(scale * 4, m_dir);
            string staticTile = t.GetStaticTilePath(scale * 4, 0, 0);
            File.WriteAllBytes(staticTile, new byte[2 * 1024 * 1024]);

            // The handler receives no sender or arguments and still trims this layer's cache.
            TileLayer.OnTileRemoval(null, null);

            Assert.Equal(new[] { false, false, true, true }, files.Select(File.Exists).ToArray());
            Assert.True(File.Exists(staticTile));

            t.TileCacheMode = TileCacheMode.NoCache;                   // a layer without a cache is left alone
            // Restoring the oldest file puts the cache back over the limit, yet with NoCache
            // nothing is removed.
            File.WriteAllBytes(files[0], new byte[400 * 1024]);
            TileLayer.OnTileRemoval(null, null);
            Assert.True(File.Exists(files[0]));
        }
    }
}
