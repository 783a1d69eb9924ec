using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web;
using AspMap.Web;
using Xunit;

namespace AspMap.Tests
{
    /// <summary>
    /// TileLayer: tiles drawn from the layer's own map, the static and dynamic caches, the
    /// handler's answer.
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
            try { Directory.Delete(m_dir, true); } catch (Exception) { }
        }

        private TileLayer NewLayer(TileCacheMode mode, out double scale)
        {
            TileLayer t = TileLayer.Create("t" + Guid.NewGuid().ToString("N"), m_dir);
            t.TileSize = new Size(256, 256);
            t.TileCacheMode = mode;
            AspMap.Map m = t.Map;
            m.MapUnit = MeasureUnit.Meter;
            Symbol(m.AddLayer(m_area), Color.Green);
            Symbol(m.AddLayer(m_corner), Color.Red);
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
            m.Width = 256;
            m.Height = 256;
            m.ZoomFull();
            return m.MapScale;
        }

        private static Bitmap Decode(byte[] png)
        {
            return new Bitmap(new MemoryStream(png));
        }

        private string[] StaticTiles(TileLayer t, double scale)
        {
            string dir = Path.GetDirectoryName(t.GetStaticTilePath(scale, 0, 0));
            return Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void GetTile_DrawsTheMapAtTheTileExtent()
        {
            double scale;
            TileLayer t = NewLayer(TileCacheMode.NoCache, out scale);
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
            m.Extent = new Rectangle(w, 100 - w, 2 * w, 100 - 2 * w);

            using (Bitmap a = Decode(tile))
            using (Bitmap b = Decode((byte[])m.Image))
            {
                Assert.Equal(new Size(256, 256), a.Size);
                int differ = 0;
                for (int y = 0; y < 256; y++)
                    for (int x = 0; x < 256; x++)
                        if (a.GetPixel(x, y) != b.GetPixel(x, y)) differ++;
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
            Assert.False(t.IsStaticTileDir(scale));
            t.GenerateTiles(scale, m_dir);

            Assert.True(t.IsStaticTileDir(scale));
            Assert.False(t.IsStaticTileDir(scale * 2));
            Assert.Equal(new[] { "0_0.png", "0_1.png", "1_0.png", "1_1.png" }, StaticTiles(t, scale));
            Assert.Equal(t.GetTile(scale, 1, 0), File.ReadAllBytes(t.GetStaticTilePath(scale, 1, 0)));
        }

        [Fact]
        public void GenerateTiles_WithALayer_SkipsTilesWithoutItsShapes()
        {
            double scale;
            TileLayer t = NewLayer(TileCacheMode.StaticCache, out scale);
            t.GenerateTiles(scale, t.Map[1], m_dir);
            Assert.Equal(new[] { "1_1.png" }, StaticTiles(t, scale));

            // the layer was for that call only
            t.GenerateTiles(scale * 1.1, m_dir);
            Assert.Equal(4, StaticTiles(t, scale * 1.1).Length);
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
            Assert.EndsWith("/" + t.ID + "/" + scale.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + "/0_0.png", url);
            Assert.Null(t.GetPreGeneratedTileUrl(scale, 1, 0));       // not cached yet

            t.GenerateTiles(scale, t.Map[1], m_dir);                  // only 1_1 is written
            Assert.Contains("/" + t.ID + "/static/", t.GetPreGeneratedTileUrl(scale, 1, 1));
            Assert.Null(t.GetPreGeneratedTileUrl(scale, 0, 0));       // discarded: the handler draws it
            Assert.Equal(t.GetStaticTilePath(scale, 1, 1), t.GetTilePath(scale, 1, 1));
        }

        [Fact]
        public void OnTileRemoval_TrimsTheDynamicCacheOldestFirst()
        {
            double scale;
            TileLayer t = NewLayer(TileCacheMode.DynamicCache, out scale);
            t.MaxDynamicCacheSize = 1;                                 // megabytes
            DateTime now = DateTime.UtcNow;
            string[] files = new string[4];
            for (int i = 0; i < 4; i++)
            {
                files[i] = t.GetTilePath(scale * (1 + i % 2), i, 0);   // two scale folders
                Directory.CreateDirectory(Path.GetDirectoryName(files[i]));
                File.WriteAllBytes(files[i], new byte[400 * 1024]);
                File.SetLastWriteTimeUtc(files[i], now.AddMinutes(i));
            }
            t.GenerateTiles(scale * 4, m_dir);
            string staticTile = t.GetStaticTilePath(scale * 4, 0, 0);
            File.WriteAllBytes(staticTile, new byte[2 * 1024 * 1024]);

            TileLayer.OnTileRemoval(null, null);

            Assert.Equal(new[] { false, false, true, true }, files.Select(File.Exists).ToArray());
            Assert.True(File.Exists(staticTile));

            t.TileCacheMode = TileCacheMode.NoCache;                   // a layer without a cache is left alone
            File.WriteAllBytes(files[0], new byte[400 * 1024]);
            TileLayer.OnTileRemoval(null, null);
            Assert.True(File.Exists(files[0]));
        }

        [Fact]
        public void ServeTile_AnswersTheTileAndSavesItInTheDynamicCache()
        {
            double scale;
            TileLayer t = NewLayer(TileCacheMode.DynamicCache, out scale);
            t.EnableClientCache = true;
            t.ClientTimeout = 60;
            string query = "tile=" + t.ID + "&x=1&y=0&s=" + scale.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

            Request r = Serve(query);
            Assert.Equal("image/png", r.Headers["Content-Type"]);
            Assert.Contains("public", r.Headers["Cache-Control"]);
            Assert.Equal(t.GetTile(scale, 1, 0), r.Body.ToArray());
            Assert.True(File.Exists(t.GetTilePath(scale, 1, 0)));

            t.EnableClientCache = false;
            Assert.Contains("no-cache", Serve(query).Headers["Cache-Control"]);
            Assert.Equal(404, Serve("tile=nosuchlayer&x=0&y=0&s=1").Status);
        }

        private static Request Serve(string query)
        {
            Request r = new Request(query);
            HttpContext context = new HttpContext(r);
            TileLayer.ServeTile(context);
            context.Response.Flush();
            return r;
        }

        /// <summary>A GET of MapImageHandler.axd that keeps the answer.</summary>
        private class Request : HttpWorkerRequest
        {
            private readonly string m_query;
            public int Status = 200;
            public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public readonly MemoryStream Body = new MemoryStream();

            public Request(string query) { m_query = query; }
            public override string GetUriPath() { return "/MapImageHandler.axd"; }
            public override string GetQueryString() { return m_query; }
            public override string GetRawUrl() { return "/MapImageHandler.axd?" + m_query; }
            public override string GetHttpVerbName() { return "GET"; }
            public override string GetHttpVersion() { return "HTTP/1.0"; }      // no chunks
            public override string GetRemoteAddress() { return "127.0.0.1"; }
            public override int GetRemotePort() { return 1; }
            public override string GetLocalAddress() { return "127.0.0.1"; }
            public override int GetLocalPort() { return 80; }
            public override void SendStatus(int statusCode, string statusDescription) { Status = statusCode; }
            public override void SendKnownResponseHeader(int index, string value) { Headers[GetKnownResponseHeaderName(index)] = value; }
            public override void SendUnknownResponseHeader(string name, string value) { Headers[name] = value; }
            public override void SendResponseFromMemory(byte[] data, int length) { Body.Write(data, 0, length); }
            public override void SendResponseFromFile(string filename, long offset, long length) { }
            public override void SendResponseFromFile(IntPtr handle, long offset, long length) { }
            public override void FlushResponse(bool finalFlush) { }
            public override void EndOfRequest() { }
        }
    }
}
