/*
 * Tests the Web Map control end to end through the shared WebSiteFixture. Each page test GETs a
 * generated page and reads the labels filled in OnPreRenderComplete (extent, tool, state, level,
 * clicked). It then posts the page's hidden fields back together with image-button click
 * coordinates, and checks how the extent, tool and zoom level change. The helpers turn the extent
 * label into ordered bounds and a pixel into the map point under it for the 400 x 300 image. Other
 * tests cover design-mode rendering inside the host, web.config handler registration, the license
 * key, and Module1 helpers with stub design-time services.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.UI.Design;
using System.Xml;
using Xunit;

namespace AspMap.Tests
{
    public class WebMapTests : IClassFixture<WebSiteFixture>
    {
        /// <summary>
        /// Must match the Width and Height in the fixture's page template, or MapPoint computes the
        /// wrong map points.
        /// </summary>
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
            // The label holds left, top, right and bottom. For example, "0,10,20,5" becomes [0, 5,
            // 20, 10], that is, min x, min y, max x, max y.
            double[] v = text.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            // left, bottom, right, top whatever way up the rectangle keeps them
            return new[] { Math.Min(v[0], v[2]), Math.Min(v[1], v[3]), Math.Max(v[0], v[2]), Math.Max(v[1], v[3]) };
        }

        /// <summary>The map point under an image pixel of the map showing the extent.</summary>
        private static double[] MapPoint(double[] e, int x, int y)
        {
            // Maps x from the left edge and y downward from the top. For example, with extent [0,
            // 0, 400, 300], pixel (100, 75) gives map point (100, 225).
            return new[] { e[0] + x * (e[2] - e[0]) / ImageWidth, e[3] - y * (e[3] - e[1]) / ImageHeight };
        }

        private static Dictionary<string, string> Click(WebResponse page, int x, int y)
        {
            // Posts like a browser clicking an image input named map:Image: the .x and .y fields
            // carry the pixel, and the hidden fields carry the view state back.
            Dictionary<string, string> form = page.HiddenFields();
            form["map:Image.x"] = x.ToString();
            form["map:Image.y"] = y.ToString();
            return form;
        }

        [Fact]
        public void Render_WritesAnImageUrlThatTheHandlerAnswersWithAnImage()
        {
            WebResponse page = m_host.Get("Map.aspx", null, null);
            WebSiteFixture.AssertOk(page);

            // The map is drawn as an input of type image with id map_Image, which is what Click's
            // field names rely on.
            Assert.Equal("image", page.ElementAttr("map_Image", "type"));
            string src = page.ElementAttr("map_Image", "src");
            Assert.StartsWith("MapImageHandler.axd?image=", src);
            Assert.EndsWith(".png", src);
            Assert.NotNull(page.Input("map:viewst"));

            // Passes only the part after '?' as the query, because Get takes the page and the
            // query separately.
            WebResponse image = m_host.Get("MapImageHandler.axd", src.Substring(src.IndexOf('?') + 1), null);
            Assert.Equal(200, image.Status);
            Assert.StartsWith("image/png", image.ContentType);
            using (var bitmap = new System.Drawing.Bitmap(new MemoryStream(image.Body)))
            {
                Assert.Equal(ImageWidth, bitmap.Width);
                Assert.Equal(ImageHeight, bitmap.Height);
                // the layers are drawn: more than the background colour is in the image
                var colors = new HashSet<int>();
                // Samples every fourth pixel in both directions; more than two distinct colours
                // means more than the background was drawn.
                for (int x = 0; x < bitmap.Width; x += 4)
                    for (int y = 0; y < bitmap.Height; y += 4)
                        colors.Add(bitmap.GetPixel(x, y).ToArgb());
                Assert.True(colors.Count > 2, "the map image has " + colors.Count + " colours");
            }
            // An image name with no stored file gets 404.
            Assert.Equal(404, m_host.Get("MapImageHandler.axd", "image=temp_missing.png", null).Status);
        }

        [Fact]
        public void NoScriptClick_ZoomsInAroundTheClickedPoint()
        {
            WebResponse first = m_host.Get("Map.aspx", null, null);
            double[] before = Extent(first);
            // The target is computed from the extent before the click, because the click's pixel
            // refers to the image that was shown.
            double[] target = MapPoint(before, 100, 75);

            WebResponse second = m_host.Post("Map.aspx", Click(first, 100, 75), null);
            WebSiteFixture.AssertOk(second);
            double[] after = Extent(second);

            // The default tool must zoom in: the width drops below 75% of what it was, and the
            // centre lands on the clicked point to three decimals.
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
            // Pan keeps the width and moves the centre to the clicked point. For example, pixel
            // 300 of 400 puts the new centre x at the full extent's left plus 0.75 of its width.
            Assert.Equal(MapPoint(full, 300, 150)[0], (extent[0] + extent[2]) / 2, 6);
            Assert.Equal(full[2] - full[0], extent[2] - extent[0], 6);

            // a postback that does not touch the map keeps that extent and the tool
            WebResponse again = m_host.Post("Map.aspx", panned.HiddenFields(), null);
            WebSiteFixture.AssertOk(again);
            Assert.Equal("Pan", again.Span("tool"));
            // Compares element by element within 1e-6, so label rounding does not fail the test.
            Assert.Equal(extent, Extent(again), new ToleranceComparer());

            // and the restored tool runs on the next click
            WebResponse twice = m_host.Post("Map.aspx", Click(again, 300, 150), null);
            // The expected centre comes from the restored extent, so the check shows that both the
            // tool and the extent came back from view state.
            Assert.Equal(MapPoint(extent, 300, 150)[0], (Extent(twice)[0] + Extent(twice)[2]) / 2, 6);
        }

        [Fact]
        public void ViewState_ThatWasTamperedWithIsIgnored()
        {
            WebResponse first = m_host.Get("Map.aspx", "tool=Pan", null);
            WebResponse panned = m_host.Post("Map.aspx", Click(first, 300, 150), null);
            Dictionary<string, string> form = panned.HiddenFields();
            // Flips one byte of the decoded view state and re-encodes it, so only the protected
            // content changes, not its base64 form.
            byte[] state = Convert.FromBase64String(form["map:viewst"]);
            state[8] ^= 0x55;   // (Mono's MachineKey.Unprotect misses changes to some later bytes)
            form["map:viewst"] = Convert.ToBase64String(state);

            WebResponse again = m_host.Post("Map.aspx", form, null);
            WebSiteFixture.AssertOk(again);
            // Altered view state is expected to be dropped: the tool falls back to ZoomIn and the
            // extent is not the panned one.
            Assert.Equal("ZoomIn", again.Span("tool"));
            Assert.NotEqual(Extent(panned), Extent(again), new ToleranceComparer());
        }

        [Fact]
        public void ZoomLevel_StepsOnANoScriptClick()
        {
            WebResponse first = m_host.Get("Levels.aspx", null, null);
            WebSiteFixture.AssertOk(first);
            // Level 0 is the first added scale, 2e6, printed with the round-trip format as
            // "2000000".
            Assert.Equal("0,2000000", first.Span("level"));

            WebResponse zoomed = m_host.Post("Levels.aspx", Click(first, 100, 75), null);
            // A ZoomIn click on a page with zoom levels steps one level, to 1e6, rather than
            // zooming freely, and centres on the clicked x.
            Assert.Equal("1,1000000", zoomed.Span("level"));
            double[] extent = Extent(zoomed);
            Assert.Equal(MapPoint(Extent(first), 100, 75)[0], (extent[0] + extent[2]) / 2, 6);
        }

        [Fact]
        public void NoScriptInfoTool_RaisesTheEventWithTheMapPoint()
        {
            WebResponse first = m_host.Get("Map.aspx", "tool=InfoTool", null);
            double[] extent = Extent(first);
            // A pixel near the bottom-left corner, so both coordinates differ clearly from the
            // centre.
            double[] target = MapPoint(extent, 40, 260);

            WebResponse second = m_host.Post("Map.aspx", Click(first, 40, 260), null);
            double[] clicked = second.Span("clicked").Split(',')
                .Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            Assert.Equal(target[0], clicked[0], 6);
            Assert.Equal(target[1], clicked[1], 6);
            // The info tool reports a point without changing the extent.
            Assert.Equal(extent, Extent(second), new ToleranceComparer());
        }

        [Fact]
        public void EnableSession_KeepsTheMapWithItsLayersBetweenRequests()
        {
            WebResponse first = m_host.Get("Session.aspx", null, null);
            WebSiteFixture.AssertOk(first);
            // "False,3": the first request does not restore the map, and the page adds its three
            // layers.
            Assert.Equal("False,3", first.Span("state"));
            string sessionId = first.Input("mapSID");
            Assert.False(string.IsNullOrEmpty(sessionId));
            // Keeps the name=value part before the first ';' of each Set-Cookie and picks the
            // session cookie, as a browser would send it back.
            string cookie = first.Cookies.Select(c => c.Split(';')[0]).FirstOrDefault(c => c.StartsWith("ASP.NET_SessionId"));
            Assert.NotNull(cookie);

            WebResponse second = m_host.Post("Session.aspx", Click(first, 200, 150), cookie);
            WebSiteFixture.AssertOk(second);
            // the page adds no layers when the map comes from the session
            Assert.Equal("True,3", second.Span("state"));
            // The hidden session-id input keeps its value across the postback, so both requests
            // used the same stored map.
            Assert.Equal(sessionId, second.Input("mapSID"));
            Assert.StartsWith("MapImageHandler.axd?image=", second.ElementAttr("map_Image", "src"));
        }

        [Fact]
        public void SetLicenseKey_KeepsTheKeyForTheProcess()
        {
            // The key is static, so it stays set for the rest of the process, including other
            // tests.
            AspMap.License.SetLicenseKey("key-15");
            Assert.Equal("key-15", AspMap.Map.m_licenseKey);
        }

        [Fact]
        public void DesignMode_RendersAPlaceholderBox()
        {
            // Runs inside the site's domain through the host proxy.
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
                // Called twice to check that registration does not duplicate entries: one classic
                // httpHandlers entry and one system.webServer/handlers entry, with the existing
                // compilation element kept.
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
                // Runs even when an assertion fails, so no temporary config file is left behind.
                File.Delete(path);
            }
        }

        [Fact]
        public unsafe void Module1BstrAndProjectDirectory()
        {
            // new string on the pointer reads characters up to the first NUL. The non-ASCII
            // character checks that the conversion keeps UTF-16 text.
            using (Bstr b = new Bstr("héllo"))
                Assert.Equal("héllo", new string(b.bstr()));
            // Null input gives a null pointer and an empty directory. A site without an
            // IWebApplication service also gives an empty directory, and the stub application
            // gives its root item's physical path.
            Assert.Equal(IntPtr.Zero, Module1.ConvertToBSTR(null));
            Assert.Equal(string.Empty, Module1.GetProjectDirectory(null));
            Assert.Equal(string.Empty, Module1.GetProjectDirectory(new Site(null)));
            Assert.Equal("/srv/site", Module1.GetProjectDirectory(new Site(new WebApp())));
        }

        /// <summary>
        /// A stub site whose GetService answers only IWebApplication, with whatever object it was
        /// given.
        /// </summary>
        private class Site : ISite
        {
            private readonly object m_app;
            public Site(object app) { m_app = app; }
            public object GetService(Type t) { return t == typeof(IWebApplication) ? m_app : null; }
            public IComponent Component { get { return null; } }
            public IContainer Container { get { return null; } }
            public bool DesignMode { get { return true; } }
            public string Name { get; set; }
        }

        /// <summary>
        /// Implements both interfaces and returns itself as the root project item, so the
        /// project-directory lookup can read the "/srv/site" physical path from it.
        /// </summary>
        private class WebApp : IWebApplication, IProjectItem
        {
            public IProjectItem RootProjectItem { get { return this; } }
            public IProjectItem GetProjectItemFromUrl(string url) { return null; }
            public System.Configuration.Configuration OpenWebConfiguration(bool readOnly) { return null; }
            public object GetService(Type t) { return null; }
            public string AppRelativeUrl { get { return "~/"; } }
            public string Name { get { return "site"; } }
            public IProjectItem Parent { get { return null; } }
            public string PhysicalPath { get { return "/srv/site"; } }
        }

        /// <summary>
        /// A constant hash sends every value to the same bucket, so Equals, with its 1e-6
        /// tolerance, decides each comparison.
        /// </summary>
        private class ToleranceComparer : IEqualityComparer<double>
        {
            public bool Equals(double x, double y) { return Math.Abs(x - y) < 1e-6; }
            public int GetHashCode(double obj) { return 0; }
        }
    }
}
