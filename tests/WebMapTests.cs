using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Xunit;

namespace AspMap.Tests
{
    /// <summary>
    /// A Web Forms site in a temporary folder (test pages, the example's shapefiles, the library
    /// in bin/), run in-process by <see cref="WebHost"/>.
    /// </summary>
    public class WebSiteFixture : IDisposable
    {
        public readonly string Dir;
        public readonly WebHost Host;

        // The map is 400 x 300 pixels; the labels tell the state after the request ran.
        private const string PageTemplate = @"<%@ Page Language=""C#"" %>
<%@ Register TagPrefix=""aspmap"" Namespace=""AspMap.Web"" Assembly=""AspMap"" %>
<%@ Import Namespace=""AspMap.Web"" %>
<script runat=""server"">
    void Page_Load(object sender, EventArgs e)
    {
        if (!map.IsSessionRestored)
        {
            foreach (string name in new string[] { ""districts"", ""roads"", ""towns"" })
                map.AddLayer(MapPath(""~/App_Data/"" + name + "".shp""));
        }
        {1}
        if (!IsPostBack)
        {
            map.ZoomFull();
            if (Request.QueryString[""tool""] != null)
                map.MapTool = (MapTool)Enum.Parse(typeof(MapTool), Request.QueryString[""tool""]);
        }
    }
    void map_InfoTool(object sender, InfoToolEventArgs e)
    {
        clicked.Text = R(e.Point.X) + "","" + R(e.Point.Y);
    }
    static string R(double v) { return v.ToString(""R"", System.Globalization.CultureInfo.InvariantCulture); }
    protected override void OnPreRenderComplete(EventArgs e)
    {
        base.OnPreRenderComplete(e);
        AspMap.Rectangle x = map.Extent;
        extent.Text = R(x.Left) + "","" + R(x.Top) + "","" + R(x.Right) + "","" + R(x.Bottom);
        tool.Text = map.MapTool.ToString();
        state.Text = map.IsSessionRestored + "","" + map.LayerCount;
        level.Text = map.ZoomLevel + "","" + R(map.MapScale);
    }
</script>
<html><body><form id=""form1"" runat=""server"">
<aspmap:Map id=""map"" runat=""server"" Width=""400px"" Height=""300px"" ClientScript=""NoScript""
    OnInfoTool=""map_InfoTool"" {0} />
<asp:Label id=""extent"" runat=""server"" /><asp:Label id=""tool"" runat=""server"" />
<asp:Label id=""clicked"" runat=""server"" /><asp:Label id=""state"" runat=""server"" />
<asp:Label id=""level"" runat=""server"" />
</form></body></html>";

        private const string WebConfig = @"<?xml version=""1.0""?>
<configuration>
  <system.web>
    <compilation debug=""true"" targetFramework=""4.5"" />
    <sessionState mode=""InProc"" />
    <machineKey validationKey=""9FCB316A2572851AB79A3BCCF6199B71C5E9D392A3467BF3DB019E3103DD0CDEDE37E25DC2C6960D3D079B6011C3B04ED03C81F63C60006F76FE1FB1E3C8FC16""
      decryptionKey=""80CB07064257F4512A06BAADC944027D993EB1E821763649"" validation=""SHA1"" decryption=""AES"" />
    <httpHandlers>
      <add verb=""*"" path=""MapImageHandler.axd"" type=""AspMap.Web.MapImageHandler, AspMap"" />
    </httpHandlers>
  </system.web>
</configuration>";

        public WebSiteFixture()
        {
            Dir = Path.Combine(Path.GetTempPath(), "aspmap-web-" + Guid.NewGuid().ToString("N"));
            string bin = Path.Combine(Dir, "bin");
            string data = Path.Combine(Dir, "App_Data");
            Directory.CreateDirectory(bin);
            Directory.CreateDirectory(data);

            // the library, what it references from the test output, and this assembly (the host)
            string output = Path.GetDirectoryName(FileOf(typeof(WebSiteFixture).Assembly));
            var pending = new Queue<Assembly>(new[] { typeof(AspMap.Web.Map).Assembly });
            var copied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (pending.Count > 0)
            {
                Assembly assembly = pending.Dequeue();
                string file = Path.Combine(output, Path.GetFileName(FileOf(assembly)));
                if (!File.Exists(file) || !copied.Add(file)) continue;
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
                foreach (AssemblyName reference in assembly.GetReferencedAssemblies())
                {
                    if (File.Exists(Path.Combine(output, reference.Name + ".dll")))
                        pending.Enqueue(Assembly.Load(reference));
                }
            }
            File.Copy(FileOf(typeof(WebHost).Assembly), Path.Combine(bin, "AspMap.Tests.dll"));

            foreach (string file in Directory.GetFiles(Path.Combine(RepositoryRoot(), "example", "App_Data")))
                File.Copy(file, Path.Combine(data, Path.GetFileName(file)));

            File.WriteAllText(Path.Combine(Dir, "web.config"), WebConfig);
            File.WriteAllText(Path.Combine(Dir, "Map.aspx"), Page(string.Empty, string.Empty));
            File.WriteAllText(Path.Combine(Dir, "Session.aspx"), Page("EnableSession=\"true\"", string.Empty));
            File.WriteAllText(Path.Combine(Dir, "Levels.aspx"), Page(string.Empty,
                "foreach (double scale in new double[] { 2e6, 1e6, 5e5, 2.5e5 }) map.ZoomLevels.Add(scale);"));

            // Mono recompiles a page whose file looks newer than its first compilation, which
            // changes the page's view-state key between the first two requests: date them back.
            foreach (string file in Directory.GetFiles(Dir, "*", SearchOption.AllDirectories))
                File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddHours(-1));

            Host = WebHost.Create(Dir);
        }

        private static string Page(string mapAttributes, string loadCode)
        {
            return PageTemplate.Replace("{0}", mapAttributes).Replace("{1}", loadCode);
        }

        private static string FileOf(Assembly assembly)
        {
            return new Uri(assembly.CodeBase).LocalPath;   // not a shadow copy
        }

        /// <summary>The repository this file was compiled from (holding example/App_Data).</summary>
        public static string RepositoryRoot([System.Runtime.CompilerServices.CallerFilePath] string source = null)
        {
            return Path.GetDirectoryName(Path.GetDirectoryName(source));
        }

        public void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }
    }

    public class WebMapTests : IClassFixture<WebSiteFixture>
    {
        private const int ImageWidth = 400, ImageHeight = 300;
        private readonly WebHost m_host;

        public WebMapTests(WebSiteFixture site)
        {
            m_host = site.Host;
        }

        private static double[] Extent(WebResponse page)
        {
            string text = page.Span("extent");
            Assert.False(string.IsNullOrEmpty(text), "no extent label in the page");
            double[] v = text.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            // left, bottom, right, top whatever way up the rectangle keeps them
            return new[] { Math.Min(v[0], v[2]), Math.Min(v[1], v[3]), Math.Max(v[0], v[2]), Math.Max(v[1], v[3]) };
        }

        /// <summary>The map point under an image pixel of the map showing the extent.</summary>
        private static double[] MapPoint(double[] e, int x, int y)
        {
            return new[] { e[0] + x * (e[2] - e[0]) / ImageWidth, e[3] - y * (e[3] - e[1]) / ImageHeight };
        }

        private static Dictionary<string, string> Click(WebResponse page, int x, int y)
        {
            Dictionary<string, string> form = page.HiddenFields();
            form["map:Image.x"] = x.ToString();
            form["map:Image.y"] = y.ToString();
            return form;
        }

        private static void AssertOk(WebResponse page)
        {
            Assert.True(page.Status == 200, "HTTP " + page.Status + ": " + page.Text);
        }

        [Fact]
        public void Render_WritesAnImageUrlThatTheHandlerAnswersWithAnImage()
        {
            WebResponse page = m_host.Get("Map.aspx", null, null);
            AssertOk(page);

            Assert.Equal("image", page.ElementAttr("map_Image", "type"));
            string src = page.ElementAttr("map_Image", "src");
            Assert.StartsWith("MapImageHandler.axd?image=", src);
            Assert.EndsWith(".png", src);
            Assert.NotNull(page.Input("map:viewst"));

            WebResponse image = m_host.Get("MapImageHandler.axd", src.Substring(src.IndexOf('?') + 1), null);
            Assert.Equal(200, image.Status);
            Assert.StartsWith("image/png", image.ContentType);
            using (var bitmap = new System.Drawing.Bitmap(new MemoryStream(image.Body)))
            {
                Assert.Equal(ImageWidth, bitmap.Width);
                Assert.Equal(ImageHeight, bitmap.Height);
                // the layers are drawn: more than the background colour is in the image
                var colors = new HashSet<int>();
                for (int x = 0; x < bitmap.Width; x += 4)
                    for (int y = 0; y < bitmap.Height; y += 4)
                        colors.Add(bitmap.GetPixel(x, y).ToArgb());
                Assert.True(colors.Count > 2, "the map image has " + colors.Count + " colours");
            }
        }

        [Fact]
        public void Handler_AnswersAnUnknownImageKeyWith404()
        {
            WebResponse image = m_host.Get("MapImageHandler.axd", "image=temp_missing.png", null);
            Assert.Equal(404, image.Status);
        }

        [Fact]
        public void NoScriptClick_ZoomsInAroundTheClickedPoint()
        {
            WebResponse first = m_host.Get("Map.aspx", null, null);
            double[] before = Extent(first);
            double[] target = MapPoint(before, 100, 75);

            WebResponse second = m_host.Post("Map.aspx", Click(first, 100, 75), null);
            AssertOk(second);
            double[] after = Extent(second);

            Assert.True(after[2] - after[0] < (before[2] - before[0]) * 0.75, "the extent did not shrink");
            Assert.Equal(target[0], (after[0] + after[2]) / 2, 3);
            Assert.Equal(target[1], (after[1] + after[3]) / 2, 3);
            Assert.Equal("ZoomIn", second.Span("tool"));
        }

        [Fact]
        public void ViewState_RestoresExtentAndToolInTheNextRequest()
        {
            // Pan centres the map on the click: the extent moves away from the full extent
            WebResponse first = m_host.Get("Map.aspx", "tool=Pan", null);
            double[] full = Extent(first);
            WebResponse panned = m_host.Post("Map.aspx", Click(first, 300, 150), null);
            double[] extent = Extent(panned);
            Assert.Equal(MapPoint(full, 300, 150)[0], (extent[0] + extent[2]) / 2, 6);
            Assert.Equal(full[2] - full[0], extent[2] - extent[0], 6);

            // a postback that does not touch the map keeps that extent and the tool
            WebResponse again = m_host.Post("Map.aspx", panned.HiddenFields(), null);
            AssertOk(again);
            Assert.Equal("Pan", again.Span("tool"));
            Assert.Equal(extent, Extent(again), new ToleranceComparer());

            // and the restored tool runs on the next click
            WebResponse twice = m_host.Post("Map.aspx", Click(again, 300, 150), null);
            Assert.Equal(MapPoint(extent, 300, 150)[0], (Extent(twice)[0] + Extent(twice)[2]) / 2, 6);
        }

        [Fact]
        public void ViewState_ThatWasTamperedWithIsIgnored()
        {
            WebResponse first = m_host.Get("Map.aspx", "tool=Pan", null);
            WebResponse panned = m_host.Post("Map.aspx", Click(first, 300, 150), null);
            Dictionary<string, string> form = panned.HiddenFields();
            byte[] state = Convert.FromBase64String(form["map:viewst"]);
            state[8] ^= 0x55;   // (Mono's MachineKey.Unprotect misses changes to some later bytes)
            form["map:viewst"] = Convert.ToBase64String(state);

            WebResponse again = m_host.Post("Map.aspx", form, null);
            AssertOk(again);
            Assert.Equal("ZoomIn", again.Span("tool"));
            Assert.NotEqual(Extent(panned), Extent(again), new ToleranceComparer());
        }

        [Fact]
        public void ZoomLevel_StepsOnAClickAndSurvivesThePostbacks()
        {
            WebResponse first = m_host.Get("Levels.aspx", null, null);
            AssertOk(first);
            Assert.Equal("0,2000000", first.Span("level"));

            WebResponse zoomed = m_host.Post("Levels.aspx", Click(first, 100, 75), null);
            Assert.Equal("1,1000000", zoomed.Span("level"));
            double[] extent = Extent(zoomed);
            Assert.Equal(MapPoint(Extent(first), 100, 75)[0], (extent[0] + extent[2]) / 2, 6);

            WebResponse again = m_host.Post("Levels.aspx", zoomed.HiddenFields(), null);
            Assert.Equal("1,1000000", again.Span("level"));
            Assert.Equal(extent, Extent(again), new ToleranceComparer());
        }

        [Fact]
        public void NoScriptInfoTool_RaisesTheEventWithTheMapPoint()
        {
            WebResponse first = m_host.Get("Map.aspx", "tool=InfoTool", null);
            double[] extent = Extent(first);
            double[] target = MapPoint(extent, 40, 260);

            WebResponse second = m_host.Post("Map.aspx", Click(first, 40, 260), null);
            double[] clicked = second.Span("clicked").Split(',')
                .Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            Assert.Equal(target[0], clicked[0], 6);
            Assert.Equal(target[1], clicked[1], 6);
            Assert.Equal(extent, Extent(second), new ToleranceComparer());
        }

        [Fact]
        public void EnableSession_KeepsTheMapWithItsLayersBetweenRequests()
        {
            WebResponse first = m_host.Get("Session.aspx", null, null);
            AssertOk(first);
            Assert.Equal("False,3", first.Span("state"));
            string sessionId = first.Input("mapSID");
            Assert.False(string.IsNullOrEmpty(sessionId));
            string cookie = first.Cookies.Select(c => c.Split(';')[0]).FirstOrDefault(c => c.StartsWith("ASP.NET_SessionId"));
            Assert.NotNull(cookie);

            WebResponse second = m_host.Post("Session.aspx", Click(first, 200, 150), cookie);
            AssertOk(second);
            // the page adds no layers when the map comes from the session
            Assert.Equal("True,3", second.Span("state"));
            Assert.Equal(sessionId, second.Input("mapSID"));
            Assert.StartsWith("MapImageHandler.axd?image=", second.ElementAttr("map_Image", "src"));
        }

        [Fact]
        public void DesignMode_RendersAPlaceholderBox()
        {
            string html = m_host.RenderInDesignMode("map1");
            Assert.Contains("map1", html);
            Assert.Contains("border", html);
            Assert.DoesNotContain("<img", html);
        }

        [Fact]
        public void RegisterImageHandler_AddsTheHandlerToWebConfigOnce()
        {
            string path = Path.Combine(Path.GetTempPath(), "aspmap-web-" + Guid.NewGuid().ToString("N") + ".config");
            try
            {
                File.WriteAllText(path, "<configuration><system.web><compilation debug=\"true\" /></system.web></configuration>");
                MapEnv.RegisterImageHandler(path);
                MapEnv.RegisterImageHandler(path);

                var doc = new XmlDocument();
                doc.Load(path);
                Assert.NotNull(doc.SelectSingleNode("/configuration/system.web/compilation"));
                XmlNodeList classic = doc.SelectNodes("/configuration/system.web/httpHandlers/add[@path='MapImageHandler.axd']");
                XmlNodeList integrated = doc.SelectNodes("/configuration/system.webServer/handlers/add[@path='MapImageHandler.axd']");
                Assert.Equal(1, classic.Count);
                Assert.Equal(1, integrated.Count);
                Assert.Equal("AspMap.Web.MapImageHandler, AspMap", ((XmlElement)classic[0]).GetAttribute("type"));
            }
            finally
            {
                File.Delete(path);
            }
        }

        private class ToleranceComparer : IEqualityComparer<double>
        {
            public bool Equals(double x, double y) { return Math.Abs(x - y) < 1e-6; }
            public int GetHashCode(double obj) { return 0; }
        }
    }
}
