/*
 * Two test classes. WidgetsLegendTests builds legends directly, outside any web site, from a map
 * over TestShapefiles samples or from hand-added items, and checks item order, image size, format
 * and error rendering. WidgetsWebTests adds Zoom.aspx and Wms.aspx to the shared WebSiteFixture
 * and drives them through WebHost. It reads the zoom bar's level images and a state label, and
 * posts the hidden fields the client pan/zoom call would set. It also sends WMS GetCapabilities
 * and GetMap queries and checks the answers by parsing the XML or the image pixels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Xml.Linq;
using Xunit;

namespace AspMap.Tests
{
    public class WidgetsLegendTests
    {
        /// <summary>
        /// The folder comes back through the out parameter so the caller can delete it. Layers are
        /// polygons, lines, points at indices 0, 1, 2. The pixel size is set before ZoomFull so
        /// MapScale has a value the tests can scale feature limits from.
        /// </summary>
        private static AspMap.Web.Map SampleMap(out string dir)
        {
            dir = TestShapefiles.NewDir();
            TestShapefiles.WriteSample(dir);
            AspMap.Web.Map map = new AspMap.Web.Map();
            map.Width = System.Web.UI.WebControls.Unit.Pixel(400);
            map.Height = System.Web.UI.WebControls.Unit.Pixel(300);
            foreach (string name in new[] { "polygons", "lines", "points" })
                map.AddLayer(Path.Combine(dir, name + ".shp"));
            map.ZoomFull();
            return map;
        }

        private static string[] Texts(AspMap.Web.Legend legend)
        {
            // Item texts in legend order, for one comparison against the expected array.
            return Enumerable.Range(0, legend.Count).Select(i => legend[i].Text).ToArray();
        }

        [Fact]
        public void Populate_AddsOneItemPerVisibleLayerAndVisibleFeature()
        {
            string dir;
            AspMap.Web.Map map = SampleMap(out dir);
            map[1].Visible = false;                       // lines: no item
            map[0].Description = "Areas";
            Feature a = map[0].Renderer.Add();
            a.Description = "Square A";
            Feature far = map[0].Renderer.Add();          // only at scales far above the map's
            far.Description = "Hidden";
            far.MinScale = map.MapScale * 1000;
            Feature b = map[0].Renderer.Add();            // no description: the layer's
            b.Symbol.FillColor = Color.Red;

            AspMap.Web.Legend legend = new AspMap.Web.Legend();
            legend.Populate(map);

            // Hidden lines and the out-of-scale feature give no item. Feature b, which has no
            // description, and the trailing default symbol both show the layer's "Areas". The
            // points layer, with no description set, shows as "points".
            Assert.Equal(new[] { "Square A", "Areas", "Areas", "points" }, Texts(legend));
            // The legend holds the feature's own symbol object, not a copy.
            Assert.Same(b.Symbol, legend[1].Symbol);
            Assert.Same(map[0].Symbol, legend[2].Symbol);  // the default symbol comes last
            Assert.Equal(LayerType.Point, legend[3].LayerType);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void Populate_LeavesOutTheDefaultSymbolWhenAVisibleFeatureIsScaleBased()
        {
            string dir;
            AspMap.Web.Map map = SampleMap(out dir);
            // Only the polygon layer stays visible, so every item comes from its features.
            map[1].Visible = map[2].Visible = false;
            Feature f = map[0].Renderer.Add();
            f.Description = "Near";
            // With MaxScale at twice the current scale the feature shows now, but only because of
            // its scale range.
            f.MaxScale = map.MapScale * 2;
            map[0].Renderer.Add().Description = "Plain";   // after the scale-based one

            AspMap.Web.Legend legend = new AspMap.Web.Legend();
            legend.Populate(map);

            // No default-symbol item follows the two features once a visible feature depends on
            // scale.
            Assert.Equal(new[] { "Near", "Plain" }, Texts(legend));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void LegendImage_HasTheSizeCalculateSizeGives()
        {
            AspMap.Legend legend = new AspMap.Legend();
            legend.Add("Roads", LayerType.Line, new Symbol(2, Color.White, Color.Red));
            // Width and Height are read only after CalculateSize has set them from the items.
            legend.CalculateSize();
            int w1 = legend.Width, h1 = legend.Height;
            Assert.True(h1 >= legend.IconHeight && w1 > legend.IconWidth, w1 + "x" + h1);

            // a longer text widens the image, a second row makes it taller by at least an icon
            legend.Add("Districts of the region", LayerType.Polygon, new Symbol(1, Color.Green, Color.Black));
            legend.CalculateSize();
            Assert.True(legend.Width > w1, "width " + legend.Width + " <= " + w1);
            Assert.True(legend.Height >= h1 + legend.IconHeight, "height " + legend.Height);

            using (Bitmap bmp = TestShapefiles.Decode(legend.Image))
            {
                Assert.Equal(legend.Width, bmp.Width);
                Assert.Equal(legend.Height, bmp.Height);
                // the polygon icon of the second row is drawn in its fill colour
                int y = legend.Height - 4 - legend.IconHeight / 2 - 1;
                Assert.Equal(Color.Green.ToArgb(), bmp.GetPixel(4 + legend.IconWidth / 2, y).ToArgb());
            }
        }

        [Fact]
        public void LegendImage_KeepsAGivenSizeAndFormat()
        {
            AspMap.Legend legend = new AspMap.Legend();
            legend.Add("Towns", LayerType.Point, new Symbol(8, Color.Blue, Color.Black));
            legend.Width = 150;
            legend.Height = 40;
            legend.ImageFormat = ImageFormat.Jpeg;
            // The image comes back as bytes; a JPEG stream starts with the FF D8 start-of-image
            // marker.
            byte[] jpeg = (byte[])legend.Image;
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2).ToArray());
            using (Bitmap bmp = TestShapefiles.Decode(jpeg))
                Assert.Equal(new Size(150, 40), bmp.Size);

            string dir = TestShapefiles.NewDir();
            // Returns only the file name inside dir, with an extension that follows ImageFormat.
            string name = legend.SaveTempImage(dir);
            Assert.EndsWith(".jpg", name);
            Assert.True(File.Exists(Path.Combine(dir, name)));
            // Saving into a folder that does not exist returns false rather than throwing.
            Assert.False(legend.SaveImage(Path.Combine(dir, "missing", "x.jpg")));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void WebLegend_WritesAnErrorWhenTheImageCantBeMade()
        {
            // outside a page there is no cache to keep the image in
            AspMap.Web.Legend legend = new AspMap.Web.Legend();
            legend.Add("Item");
            StringWriter sw = new StringWriter();
            // Rendering outside a page must write an error text and no image tag.
            legend.RenderControl(new HtmlTextWriter(sw));
            Assert.Contains("Legend error", sw.ToString());
            Assert.DoesNotContain("<img", sw.ToString());
        }
    }

    /// <summary>
    /// Two more pages in the web test site: Zoom.aspx (a JavaScript map with five zoom levels,
    /// a zoom bar and a tool button) and Wms.aspx (a WmsService over the example layers, and a
    /// map "viewer" whose only layer is a WmsLayer).
    /// </summary>
    public class WidgetsWebTests : IClassFixture<WebSiteFixture>
    {
        /// <summary>
        /// Five zoom levels, each half the previous scale, starting from the scale that fits the
        /// full extent's width into 400 pixels. The state label holds level, centre x, centre y and
        /// extent width, separated by ';'. The button's MapCursor is set to null after the markup
        /// gave it "help", and the cursor test still expects "help" in the output.
        /// </summary>
        private const string ZoomPage = @"<%@ Page Language=""C#"" %>
<%@ Register TagPrefix=""aspmap"" Namespace=""AspMap.Web"" Assembly=""AspMap"" %>
<script runat=""server"">
    void Page_Load(object sender, EventArgs e)
    {
        foreach (string name in new string[] { ""districts"", ""roads"", ""towns"" })
            map.AddLayer(MapPath(""~/App_Data/"" + name + "".shp""));
        double full = map.CalculateScale(map.FullExtent.Width, map.MapUnit, 400);
        for (int i = 0; i < 5; i++)
            map.ZoomLevels.Add(full / Math.Pow(2, i));
        if (!IsPostBack)
            map.ZoomFull();
        tb.MapCursor = null;
    }
    protected override void OnPreRenderComplete(EventArgs e)
    {
        base.OnPreRenderComplete(e);
        AspMap.Point c = map.Extent.Center;
        state.Text = map.ZoomLevel + "";"" + c.X.ToString(""R"", System.Globalization.CultureInfo.InvariantCulture)
            + "";"" + c.Y.ToString(""R"", System.Globalization.CultureInfo.InvariantCulture)
            + "";"" + map.Extent.Width.ToString(""R"", System.Globalization.CultureInfo.InvariantCulture);
    }
</script>
<html><body><form id=""form1"" runat=""server"">
<aspmap:Map id=""map"" runat=""server"" Width=""400px"" Height=""300px"" />
<aspmap:ZoomBar id=""zb"" runat=""server"" Map=""map"" Position=""TopRight"" PanPercentage=""50"" />
<aspmap:MapToolButton id=""tb"" runat=""server"" Map=""map"" MapTool=""InfoTool"" MapCursor=""help"" Argument=""O'Brien"" />
<asp:Label id=""state"" runat=""server"" />
</form></body></html>";

        /// <summary>
        /// The source map answers WMS requests itself and ends the response before any page markup
        /// is written; other requests show the viewer with one WmsLayer. The extent label is
        /// written in left, bottom, right, top order, as a WMS BBOX is. Title and Abstract contain
        /// '&amp;' and '&lt;' so the capabilities test can check escaping. The first layer's fill
        /// colour is what the GetMap pixel checks expect.
        /// </summary>
        private const string WmsPage = @"<%@ Page Language=""C#"" %>
<%@ Register TagPrefix=""aspmap"" Namespace=""AspMap.Web"" Assembly=""AspMap"" %>
<%@ Import Namespace=""AspMap"" %>
<script runat=""server"">
    void Page_Load(object sender, EventArgs e)
    {
        wms.Abstract = ""Towns < 1000 & roads"";
        source.CoordinateSystem = CoordSystem.WGS1984;
        foreach (string name in new string[] { ""districts"", ""roads"", ""towns"" })
            source.AddLayer(MapPath(""~/App_Data/"" + name + "".shp""));
        source[0].Symbol.FillColor = System.Drawing.Color.FromArgb(0, 128, 0);
        wms.CoordinateSystems.Add((CoordSystemCode)3857);
        if (wms.IsWmsRequest)
        {
            wms.ProcessRequest(source);
            Response.End();
            return;
        }
        viewer.CoordinateSystem = CoordSystem.WGS1984;
        viewer.AddLayer(new AspMap.Web.WmsLayer(""http://wms.test/wms?map=demo"", ""roads,towns""));
        viewer.Extent = new AspMap.Rectangle(10.5, 46.5, 11.5, 45.5);
        AspMap.Rectangle x = viewer.Extent;
        extent.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture,
            ""{0:R},{1:R},{2:R},{3:R}"", x.Left, x.Bottom, x.Right, x.Top);
    }
</script>
<html><body><form id=""form1"" runat=""server"">
<aspmap:WmsService id=""wms"" runat=""server"" Title=""Roads & towns"" MaxWidth=""800"" MaxHeight=""600"" />
<aspmap:Map id=""source"" runat=""server"" Width=""400px"" Height=""300px"" />
<aspmap:Map id=""viewer"" runat=""server"" Width=""320px"" Height=""240px"" ClientScript=""NoScript"" />
<asp:Label id=""extent"" runat=""server"" />
</form></body></html>";

        private readonly WebHost m_host;

        public WidgetsWebTests(WebSiteFixture site)
        {
            // xUnit builds this class once per test, and AddPage writes each page only the first
            // time.
            site.AddPage("Zoom.aspx", ZoomPage);
            site.AddPage("Wms.aspx", WmsPage);
            m_host = site.Host;
        }

        /// <summary>The level images of the zoom bar: level number -> src.</summary>
        private static Dictionary<int, string> Levels(WebResponse page)
        {
            var levels = new Dictionary<int, string>();
            // Collects img tags marked data-zb="levelN" and keeps each src as it appears in the
            // HTML, still entity-encoded.
            foreach (Match m in Regex.Matches(page.Text, "<img[^>]*data-zb=\"level(\\d+)\"[^>]*>"))
                levels[int.Parse(m.Groups[1].Value)] = Regex.Match(m.Value, "src=\"([^\"]*)\"").Groups[1].Value;
            return levels;
        }

        /// <summary>The level drawn with an image of its own (the thumb).</summary>
        private static int Current(Dictionary<int, string> levels)
        {
            // The thumb is the one level whose src no other level shares. For example, levels 1 to
            // 4 sharing "a" and level 0 having "b" gives 0. Assert.Single fails when no level, or
            // more than one, has a unique src.
            var marked = levels.GroupBy(l => l.Value).Where(g => g.Count() == 1).SelectMany(g => g).ToList();
            Assert.Single(marked);
            return marked[0].Key;
        }

        private static double[] State(WebResponse page)
        {
            // Splits the state label on ';' into level, centre x, centre y and width.
            return page.Span("state").Split(';').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>The form __doPanZoom(zoomBarVar, 'map', cmd, arg) posts (aspmapclient.js).</summary>
        private static Dictionary<string, string> PanZoom(WebResponse page, int otool, string arg, string x, string y)
        {
            // Starts from the page's hidden fields so the view state travels. A posted tool
            // outside 1 to 12 is replaced by 1. The otool code chooses the action: in these tests,
            // 104 sets the level from arg, 102 zooms in, 100 goes home, and 101 pans by the x and
            // y pixels.
            Dictionary<string, string> form = page.HiddenFields();
            int tool = int.Parse(form["map:tool"]);
            if (tool < 1 || tool > 12) form["map:tool"] = "1";
            form["map:api"] = "1";
            form["map:otool"] = otool.ToString();
            form["map:arg"] = arg;
            form["map:x"] = x;
            form["map:y"] = y;
            return form;
        }

        [Fact]
        public void ZoomBar_RendersOneImagePerZoomLevelAndTheClientObject()
        {
            WebResponse page = m_host.Get("Zoom.aspx", null, null);
            WebSiteFixture.AssertOk(page);
            Dictionary<int, string> levels = Levels(page);
            // One image per zoom level, numbered 0 to 4, with the thumb at level 0 after ZoomFull.
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, levels.Keys.OrderBy(k => k));
            Assert.Equal(0, Current(levels));
            string html = HttpUtility.HtmlDecode(page.Text);
            // Decoded first, because the script calls sit inside HTML attributes where quotes are
            // entity-encoded.
            Assert.Contains("__doPanZoom('zb_zb','map','level',3)", html);
            Assert.Contains("__doPanZoom('zb_zb','map','e',50)", html);
            Assert.Contains("var zb_zb= new AspMapZoomBar('zb','map',5,9,true,2);", html);
            // the div is sized for the 3x3 pan grid and a bar of two buttons and five levels
            Assert.Contains("width:60px;height:144px;", page.Text);

            // the library's own images are served
            string src = HttpUtility.HtmlDecode(levels[1]);
            // Drops the first character of src and splits the path from the query at '?'. A body
            // starting with 'G' matches the GIF signature.
            WebResponse image = m_host.Get(src.Substring(1, src.IndexOf('?') - 1), src.Substring(src.IndexOf('?') + 1), null);
            Assert.Equal(200, image.Status);
            Assert.Equal((byte)'G', image.Body[0]);
        }

        [Fact]
        public void MapToolButton_KeepsItsCursorAndEscapesItsArgument()
        {
            WebResponse page = m_host.Get("Zoom.aspx", null, null);
            WebSiteFixture.AssertOk(page);
            Assert.Equal("help", page.ElementAttr("tb", "curs"));
            // The apostrophe in the argument must come out as \' so the JavaScript string literal
            // stays closed; the tool is posted as its enum number.
            Assert.Equal("__selectMapTool('map', " + (int)AspMap.Web.MapTool.InfoTool + ", this, 'O\\'Brien');", page.ElementAttr("tb", "onclick"));
        }

        [Fact]
        public void ZoomBarPostback_SetsTheZoomLevelAndZoomsInAndOut()
        {
            WebResponse first = m_host.Get("Zoom.aspx", null, null);

            // Posts level 3 from the zoom bar; the label and the thumb must both move to level 3.
            WebResponse level = m_host.Post("Zoom.aspx", PanZoom(first, 104, "3", "", ""), null);
            WebSiteFixture.AssertOk(level);
            Assert.Equal(3, State(level)[0]);
            Assert.Equal(3, Current(Levels(level)));

            WebResponse zoomIn = m_host.Post("Zoom.aspx", PanZoom(level, 102, "0", "", ""), null);
            // Zoom in from level 3 goes to 4, and home returns to level 0.
            Assert.Equal(4, State(zoomIn)[0]);
            WebResponse home = m_host.Post("Zoom.aspx", PanZoom(zoomIn, 100, "0", "", ""), null);
            Assert.Equal(0, State(home)[0]);
        }

        [Fact]
        public void ZoomBarPostback_PansByThePostedPixels()
        {
            WebResponse first = m_host.Get("Zoom.aspx", null, null);
            double[] before = State(first);
            // east by 50% of the 400 pixels wide map, then north by 50% of its 300 pixels
            WebResponse east = m_host.Post("Zoom.aspx", PanZoom(first, 101, "0", "200", "0"), null);
            double[] after = State(east);
            // 200 pixels of a 400-pixel map is half the extent width. For example, a width of 2.0
            // moves the centre x by 1.0, while y and the level stay the same.
            Assert.Equal(before[1] + before[3] / 2, after[1], 6);
            Assert.Equal(before[2], after[2], 6);
            Assert.Equal(0, after[0]);

            WebResponse north = m_host.Post("Zoom.aspx", PanZoom(east, 101, "0", "0", "-150"), null);
            // North is a negative y; 150 pixels at width/400 map units per pixel moves y up by
            // 150/400 of the width. For example, a width of 2.0 gives +0.75.
            Assert.Equal(after[2] + after[3] * 150 / 400, State(north)[2], 6);
        }

        [Fact]
        public void GetCapabilities_ListsTheSrsAndBoundsAndEscapesTheTexts()
        {
            WebResponse caps = m_host.Get("Wms.aspx", "SERVICE=WMS&REQUEST=GetCapabilities&VERSION=1.1.1", null);
            WebSiteFixture.AssertOk(caps);
            Assert.StartsWith("text/xml", caps.ContentType);
            // Parsing as XML already proves that '&' and '<' were escaped; the parsed values are
            // the unescaped texts.
            XElement layer = XDocument.Parse(caps.Text).Descendants("Layer").Single();
            Assert.Equal("Roads & towns", (string)layer.Element("Name"));
            Assert.Equal("Towns < 1000 & roads", (string)layer.Element("Abstract"));
            // EPSG:4326 comes from the source map's WGS1984 system, and EPSG:3857 is the code the
            // page added, in that order.
            Assert.Equal(new[] { "EPSG:4326", "EPSG:3857" }, layer.Elements("SRS").Select(e => e.Value));
            XElement box = layer.Element("LatLonBoundingBox");
            // Expected bounds of the example layers in longitude and latitude.
            Assert.Equal(new[] { 10.0, 45.0, 12.0, 47.0 }, new[] { "minx", "miny", "maxx", "maxy" }
                .Select(a => double.Parse((string)box.Attribute(a), CultureInfo.InvariantCulture)));
        }

        private Bitmap GetMap(string query, out WebResponse answer)
        {
            // Fixed WMS 1.1.1 parts, with longitude-first EPSG:4326 bounds; each test appends its
            // BBOX, size and format.
            answer = m_host.Get("Wms.aspx", "SERVICE=WMS&VERSION=1.1.1&REQUEST=GetMap&LAYERS=Demo&STYLES=&SRS=EPSG:4326&" + query, null);
            WebSiteFixture.AssertOk(answer);
            return new Bitmap(new MemoryStream(answer.Body));
        }

        [Fact]
        public void GetMap_AnswersAnImageOfTheRequestedSizeAndBbox()
        {
            WebResponse answer;
            // inside the south-east district (filled green) every pixel is the district
            using (Bitmap inside = GetMap("BBOX=11.2,45.05,11.8,45.35&WIDTH=120&HEIGHT=60&FORMAT=image/png&BGCOLOR=0xFF0000", out answer))
            {
                Assert.Equal("image/png", answer.ContentType);
                Assert.Equal(new Size(120, 60), inside.Size);
                // The centre pixel must be the exact fill colour, so PNG output is expected to be
                // lossless.
                Assert.Equal(Color.FromArgb(0, 128, 0).ToArgb(), inside.GetPixel(60, 30).ToArgb());
            }
            // away from the data, only the requested background
            using (Bitmap outside = GetMap("BBOX=20,20,21,21&WIDTH=64&HEIGHT=64&FORMAT=image/jpeg&BGCOLOR=0xFF0000", out answer))
            {
                // JPEG is lossy, so the background is checked only approximately as red.
                Assert.Equal("image/jpeg", answer.ContentType);
                Color c = outside.GetPixel(32, 32);
                Assert.True(c.R > 240 && c.G < 16 && c.B < 16, c.ToString());
            }
            // WMS 1.3.0 gives EPSG:4326 bounds latitude first
            answer = m_host.Get("Wms.aspx", "SERVICE=WMS&VERSION=1.3.0&REQUEST=GetMap&LAYERS=Demo&STYLES=&CRS=EPSG:4326&BBOX=45.05,11.2,45.35,11.8&WIDTH=120&HEIGHT=60&FORMAT=image/png", null);
            // Same area with the BBOX axes swapped for 1.3.0, so the centre pixel must again be
            // the district's fill colour.
            using (Bitmap swapped = new Bitmap(new MemoryStream(answer.Body)))
                Assert.Equal(Color.FromArgb(0, 128, 0).ToArgb(), swapped.GetPixel(60, 30).ToArgb());
            // a transparent image keeps the data and clears the background
            using (Bitmap transparent = GetMap("BBOX=9,45.1,10.4,45.4&WIDTH=140&HEIGHT=30&TRANSPARENT=TRUE", out answer))
            {
                // The west edge, away from the data, is fully transparent, while a pixel over the
                // data stays opaque.
                Assert.Equal(0, transparent.GetPixel(2, 15).A);
                Assert.Equal(255, transparent.GetPixel(130, 15).A);
            }
        }

        [Fact]
        public void GetMap_AnswersNoImageOverTheSizeLimitOrForABadBbox()
        {
            // Tests a width of 801, above MaxWidth 800, a BBOX whose min x exceeds its max x, and
            // a BBOX with only three numbers.
            foreach (string query in new[] { "BBOX=10,45,12,47&WIDTH=801&HEIGHT=100", "BBOX=12,45,10,47&WIDTH=100&HEIGHT=100", "BBOX=10,45,12&WIDTH=100&HEIGHT=100" })
            {
                WebResponse answer = m_host.Get("Wms.aspx", "SERVICE=WMS&REQUEST=GetMap&LAYERS=Demo&SRS=EPSG:4326&" + query, null);
                // None of these may come back as an image: no image content type and no body
                // starting with the PNG signature's first byte, 0x89.
                Assert.False(answer.ContentType != null && answer.ContentType.StartsWith("image/"), query);
                Assert.True(answer.Body.Length == 0 || answer.Body[0] != 0x89, query);
            }
        }

        [Fact]
        public void WmsLayer_UrlCarriesTheMapsBboxSizeAndSrs()
        {
            WebResponse page = m_host.Get("Wms.aspx", null, null);
            WebSiteFixture.AssertOk(page);
            // The WMS layer is drawn as an element with id viewerwms0 whose src is the GetMap URL.
            string src = page.ElementAttr("viewerwms0", "src");
            Assert.NotNull(src);
            Assert.StartsWith("http://wms.test/wms?map=demo&", src);
            var q = HttpUtility.ParseQueryString(src.Substring(src.IndexOf('?') + 1));
            Assert.Equal("GetMap", q["REQUEST"]);
            Assert.Equal("roads,towns", q["LAYERS"]);
            Assert.Equal("EPSG:4326", q["SRS"]);
            Assert.Equal("320", q["WIDTH"]);
            Assert.Equal("240", q["HEIGHT"]);
            // The BBOX must equal the viewer's extent label, which uses the same round-trip number
            // format and left, bottom, right, top order.
            Assert.Equal(page.Span("extent"), q["BBOX"]);
        }
    }
}
