/*
 * Runs two ASP.NET pages in the shared in-process site and checks the markup, hidden fields and
 * image responses they produce. One WebSiteFixture serves every test of the class, and the
 * constructor adds both pages to it before each test. The background-layer page reports zoom
 * levels, coordinate system and full extent through a label. The tile page registers one cached
 * TileLayer and adds it to the map, so its tiles can be fetched through MapImageHandler.axd.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using Xunit;

namespace AspMap.Tests
{
    /// <summary>
    /// Pages with a TileLayer and with background layers, run in the in-process site.
    /// </summary>
    public class TilesWebTests : IClassFixture<WebSiteFixture>
    {
        private readonly WebSiteFixture m_site;

        // ?bl=osm|bing sets a background layer; the labels tell what it did to the map
        private const string BackLayerPage = @"<%@ Page Language=""C#"" %>
<%@ Register TagPrefix=""aspmap"" Namespace=""AspMap.Web"" Assembly=""AspMap"" %>
<%@ Import Namespace=""AspMap.Web.Extensions"" %>
<script runat=""server"">
    void Page_Load(object sender, EventArgs e)
    {
        if (Request.QueryString[""bl""] == ""osm"")
            map.BackgroundLayer = new OSMLayer(""http://127.0.0.1/xyz/{z}/{x}/{y}.png"");
        else
            map.BackgroundLayer = new BingMapsLayer(""THEKEY"") { MapType = BingMapsType.Aerial };
        AspMap.Rectangle f = map.FullExtent;
        info.Text = map.ZoomLevels.Count + "";"" + map.CoordinateSystem.Code + "";"" + Math.Round(f.Left) + "";"" + Math.Round(f.Right);
    }
</script>
<html><body><form id=""form1"" runat=""server"">
<aspmap:Map id=""map"" runat=""server"" Width=""400px"" Height=""300px"" />
<asp:Label id=""info"" runat=""server"" />
</form></body></html>";

        /// <summary>
        /// TileLayer.Find keeps the layer across requests, so the folder, layer and cache mode are
        /// set up once; only the client-cache flag, taken from the cc query value, changes on each
        /// request.
        /// </summary>
        private const string TilePage = @"<%@ Page Language=""C#"" %>
<%@ Register TagPrefix=""aspmap"" Namespace=""AspMap.Web"" Assembly=""AspMap"" %>
<%@ Import Namespace=""AspMap.Web"" %>
<script runat=""server"">
    void Page_Load(object sender, EventArgs e)
    {
        TileLayer t = TileLayer.Find(""pg"");
        if (t == null)
        {
            System.IO.Directory.CreateDirectory(MapPath(""~/tilecache""));
            t = TileLayer.Create(""pg"", ""~/tilecache"");
            t.Map.AddLayer(MapPath(""~/App_Data/districts.shp""));
            t.TileSize = new System.Drawing.Size(256, 256);
            t.TileCacheMode = TileCacheMode.DynamicCache;
        }
        t.EnableClientCache = Request.QueryString[""cc""] == ""1"";
        t.ClientTimeout = 60;
        map.AddLayer(t);
        map.FullExtent = t.FullExtent;
        map.ZoomFull();
    }
</script>
<html><body><form id=""form1"" runat=""server"">
<aspmap:Map id=""map"" runat=""server"" Width=""400px"" Height=""300px"" />
</form></body></html>";

        public TilesWebTests(WebSiteFixture site)
        {
            m_site = site;
            site.AddPage("BackLayer.aspx", BackLayerPage);
            site.AddPage("TilePage.aspx", TilePage);
        }

        [Fact]
        public void BackgroundLayers_SetTheMapAndRegisterTheirScripts()
        {
            WebResponse r = m_site.Host.Get("BackLayer.aspx", "bl=osm", null);
            Assert.Equal(200, r.Status);
            // The label holds the zoom level count, the coordinate system code and the full
            // extent's left and right, rounded.
            Assert.Equal("19;PCS_PopularVisualisationMercator;-20037508;20037508", r.Span("info"));
            Assert.Equal("xyz", r.ElementAttr("mapblservice", "value"));
            Assert.Equal("1", r.ElementAttr("mapblvisible", "value"));
            // The {z}, {x} and {y} placeholders come back in ${z} form, URL-encoded in the hidden
            // field.
            Assert.Equal("http://127.0.0.1/xyz/${z}/${x}/${y}.png",
                HttpUtility.UrlDecode(r.ElementAttr("mapblkey", "value")));

            // one of the includes is aspmapol.js, served from the assembly
            bool found = false;
            // Every WebResource.axd include is fetched; |= does not short-circuit, so later
            // scripts are still requested after a match.
            foreach (Match src in Regex.Matches(r.Text, "<script src=\"([^\"]*WebResource\\.axd\\?[^\"]*)\""))
            {
                string url = HttpUtility.HtmlDecode(src.Groups[1].Value);
                found |= m_site.Host.Get("WebResource.axd", url.Substring(url.IndexOf('?') + 1), null).Text.Contains("aspmapol.js");
            }
            Assert.True(found, "aspmapol.js is not included");

            r = m_site.Host.Get("BackLayer.aspx", "bl=bing", null);
            // Bing gives one zoom level fewer than OSM but the same coordinate system and extent;
            // Aerial is posted as type 1, and the key passes through unchanged.
            Assert.Equal("18;PCS_PopularVisualisationMercator;-20037508;20037508", r.Span("info"));
            Assert.Equal("bm", r.ElementAttr("mapblservice", "value"));
            Assert.Equal("1", r.ElementAttr("mapbltype", "value"));
            Assert.Equal("THEKEY", r.ElementAttr("mapblkey", "value"));
            Assert.Contains("<script src=\"http://www.bing.com/api/maps/mapcontrol\"", r.Text);
        }

        [Fact]
        public void TileLayerPage_ShowsTilesTheHandlerServesAndCaches()
        {
            WebResponse page = m_site.Host.Get("TilePage.aspx", "cc=1", null);
            string src = page.ElementAttr("maptile0", "src");
            // The first request sets cc=1 and nothing is cached yet, so the first tile points to
            // the handler with the layer ID, tile indices and scale.
            Assert.StartsWith("MapImageHandler.axd?tile=pg&x=0&y=0&s=", src);

            WebResponse tile = m_site.Host.Get("MapImageHandler.axd", src.Substring(src.IndexOf('?') + 1), null);
            Assert.Equal(200, tile.Status);
            Assert.Equal("image/png", tile.ContentType);
            // A PNG file begins with the byte 0x89.
            Assert.Equal(0x89, tile.Body[0]);
            // With client caching on, the handler marks the response public.
            Assert.Contains("public", tile.Headers["Cache-Control"]);

            // now cached: the page links the file
            string cached = m_site.Host.Get("TilePage.aspx", null, null).ElementAttr("maptile0", "src");
            // This request has no cc, which turns client caching off on the shared layer for the
            // requests that follow.
            Assert.StartsWith("/tilecache/pg/", cached);
            // The linked file is the one the handler stored, resolved against the site folder.
            Assert.Equal(tile.Body, File.ReadAllBytes(Path.Combine(m_site.Dir, cached.TrimStart('/'))));

            // the handler answers from the cache file; EnableClientCache off: no client caching
            WebResponse again = m_site.Host.Get("MapImageHandler.axd", src.Substring(src.IndexOf('?') + 1), null);
            Assert.Equal(tile.Body, again.Body);
            Assert.Contains("no-cache", again.Headers["Cache-Control"]);
            // An unknown layer ID gives 404.
            Assert.Equal(404, m_site.Host.Get("MapImageHandler.axd", "tile=nosuchlayer&x=0&y=0&s=1", null).Status);
        }
    }
}
