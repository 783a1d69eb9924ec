/*
 * Drives the map control's postback handling with no web server. NewMap puts a 400 x 200 pixel map
 * over a 400 x 200 unit extent on a bare Page. Post builds the fields the client script sends and
 * calls LoadPostData, then RaisePostDataChangedEvent only when LoadPostData reports a change, as
 * ASP.NET does. Each test reads the new extent or the arguments its handlers captured. Since pixel
 * y runs down and map y up, map y = 200 − pixel y. Render is shared with the animation tests.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using AspMap.Web;
using Xunit;

namespace AspMap.Tests
{
    /// <summary>
    /// The fields aspmapclient.js posts for each tool, read by LoadPostData and turned into the
    /// server's events; a 400 x 200 map over (0,0)-(400,200) makes one pixel one map unit.
    /// </summary>
    public class ClientToolTests
    {
        /// <summary>
        /// Adding the map to a Page gives it a naming container, so its fields are named "map1:…".
        /// With the extent below, pixel (40, 30) is map point (40, 170).
        /// </summary>
        internal static AspMap.Web.Map NewMap()
        {
            var page = new Page();
            var map = new AspMap.Web.Map { ID = "map1" };
            page.Controls.Add(map);
            map.Width = Unit.Pixel(400);
            map.Height = Unit.Pixel(200);
            map.Extent = new Rectangle(0, 200, 400, 0);
            return map;
        }

        /// <summary>
        /// x and y hold one value for a click, or semicolon-separated lists for drags and drawn
        /// shapes. An empty otool means no override tool. targ is always "targ", which the
        /// point-tool tests read back as the event's Argument, and api "1" marks a script API call.
        /// </summary>
        internal static void Post(AspMap.Web.Map map, MapTool tool, string x, string y,
            string arg = "", MapTool otool = MapTool.NoTool, bool api = false)
        {
            var form = new NameValueCollection
            {
                { "map1:tool", ((int)tool).ToString() },
                { "map1:otool", otool == MapTool.NoTool ? "" : ((int)otool).ToString() },
                { "map1:x", x }, { "map1:y", y }, { "map1:arg", arg },
                { "map1:targ", "targ" }, { "map1:api", api ? "1" : "0" }
            };
            if (((IPostBackDataHandler)map).LoadPostData("map1", form))
            {
                map.RaisePostDataChangedEvent();
            }
        }

        [Fact]
        public void ZoomInClickZoomsAboutThePoint()
        {
            var map = NewMap();
            // Pixel (100, 50) is map (100, 150), which becomes the new centre while the width
            // shrinks.
            Post(map, MapTool.ZoomIn, "100", "50");
            Assert.Equal(100, map.Extent.Center.X, 6);
            Assert.Equal(150, map.Extent.Center.Y, 6);
            Assert.True(map.Extent.Width < 400);
        }

        [Fact]
        public void ZoomInBoxBecomesTheExtent()
        {
            var map = NewMap();
            // A pixel box from x 100..300 and y 50..150 becomes map left 100, top 200 − 50 = 150,
            // right 300 and bottom 200 − 150 = 50.
            Post(map, MapTool.ZoomIn, "100;300", "50;150");
            Rectangle e = map.Extent;
            Assert.Equal(new[] { 100.0, 150, 300, 50 }, new[] { e.Left, e.Top, e.Right, e.Bottom });
        }

        [Fact]
        public void PanDragMovesTheCentreAgainstTheDrag()
        {
            var map = NewMap();
            // dragged 50 px right and 20 px down: the view moves left and up
            Post(map, MapTool.Pan, "100;150", "100;120");
            Assert.Equal(150, map.Extent.Center.X, 6);
            Assert.Equal(120, map.Extent.Center.Y, 6);
        }

        [Fact]
        public void PanOverrideWithAnotherToolPansWithoutItsEvent()
        {
            var map = NewMap();
            bool raised = false;
            map.PointTool += (s, e) => raised = true;
            // The Pan override takes the drag from pixel x 200 to 190 (−10 px), so the centre
            // moves to 200 + 10 = 210. The selected tool stays PointTool, and its event does not
            // fire.
            Post(map, MapTool.PointTool, "200;190", "100;100", otool: MapTool.Pan);
            Assert.False(raised);
            Assert.Equal(210, map.Extent.Center.X, 6);
            Assert.Equal(MapTool.PointTool, map.MapTool);
        }

        [Fact]
        public void WheelZoomOutPostsTheZoomOutOverride()
        {
            var map = NewMap();
            // A wheel step is posted as the Pan tool with a ZoomOut override at the centre pixel,
            // so the extent grows wider.
            Post(map, MapTool.Pan, "200", "100", otool: MapTool.ZoomOut);
            Assert.True(map.Extent.Width > 400);
        }

        [Fact]
        public void ZoomExtentClickCentresTheMap()
        {
            var map = NewMap();
            // Pixel (300, 20) is map (300, 180), which becomes the centre while the width stays
            // 400.
            Post(map, MapTool.ZoomExtent, "300", "20");
            Assert.Equal(300, map.Extent.Center.X, 6);
            Assert.Equal(180, map.Extent.Center.Y, 6);
            Assert.Equal(400, map.Extent.Width, 6);
        }

        [Theory]
        [InlineData(MapTool.InfoTool)]
        [InlineData(MapTool.InfoWindowTool)]
        [InlineData(MapTool.PointTool)]
        public void PointToolsRaiseTheirEventAtTheMapPoint(MapTool tool)
        {
            var map = NewMap();
            PointToolEventArgs args = null;
            // All three handlers write the same variable, so the runtime type of args shows which
            // event fired.
            map.InfoTool += (s, e) => args = e;
            map.InfoWindowTool += (s, e) => args = e;
            map.PointTool += (s, e) => args = e;
            Post(map, tool, "40", "30");
            Assert.Equal(tool == MapTool.InfoTool ? typeof(InfoToolEventArgs)
                : tool == MapTool.InfoWindowTool ? typeof(InfoWindowToolEventArgs)
                : typeof(PointToolEventArgs), args.GetType());
            Assert.Equal(40, args.Point.X, 6);
            // Pixel y 30 becomes map y 200 − 30 = 170, and Argument comes from the map1:targ
            // field.
            Assert.Equal(170, args.Point.Y, 6);
            Assert.Equal("targ", args.Argument);
        }

        [Fact]
        public void LineToolGivesTwoMapPoints()
        {
            var map = NewMap();
            Points line = null;
            map.LineTool += (s, e) => line = e.Line;
            Post(map, MapTool.LineTool, "10;390", "10;190");
            Assert.Equal(2, line.Count);
            Assert.Equal(ShapeType.Line, line.ShapeType);
            // The second pixel point (390, 190) becomes map (390, 10).
            Assert.Equal(390, line[1].X, 6);
            Assert.Equal(10, line[1].Y, 6);
        }

        [Fact]
        public void PolylineAndPolygonToolsGiveAllVertices()
        {
            var map = NewMap();
            Polyline polyline = null;
            Polygon polygon = null;
            map.PolylineTool += (s, e) => polyline = e.Polyline;
            map.PolygonTool += (s, e) => polygon = e.Polygon;
            // Pixel y values 200;100;200 become map y 0, 100, 0, so the middle vertex has Y 100.
            Post(map, MapTool.PolylineTool, "0;100;200", "200;100;200");
            Post(map, MapTool.PolygonTool, "0;100;200;50", "200;100;200;0");
            Assert.Equal(ShapeType.Line, polyline.ShapeType);
            Assert.Equal(3, polyline.m_parts[0].Count);
            Assert.Equal(100, polyline.m_parts[0][1].Y, 6);
            Assert.Equal(ShapeType.Polygon, polygon.ShapeType);
            // The count is checked with >= 4 so that a closing vertex may follow the four posted
            // ones. Pixel y 0 of the fourth vertex is map y 200.
            Assert.True(polygon.m_parts[0].Count >= 4);
            Assert.Equal(200, polygon.m_parts[0][3].Y, 6);
        }

        [Fact]
        public void RectangleToolGivesTheDraggedBox()
        {
            var map = NewMap();
            Rectangle rect = null;
            map.RectangleTool += (s, e) => rect = e.Rectangle;
            Post(map, MapTool.RectangleTool, "20;60", "30;90");
            // A pixel box from x 20..60 and y 30..90 gives top 200 − 30 = 170 and bottom 200 − 90
            // = 110.
            Assert.Equal(new[] { 20.0, 170, 60, 110 }, new[] { rect.Left, rect.Top, rect.Right, rect.Bottom });
        }

        [Fact]
        public void CircleToolTakesTheRadiusInPixels()
        {
            var map = NewMap();
            CircleToolEventArgs args = null;
            map.CircleTool += (s, e) => args = e;
            Post(map, MapTool.CircleTool, "200", "100", arg: "25");
            // The radius of 25 px is 25 map units at one unit per pixel. Every ring vertex must
            // therefore lie 25 units from map centre (200, 200 − 100 = 100).
            Assert.Equal(25, args.Radius, 6);
            Assert.Equal(ShapeType.Polygon, args.Circle.ShapeType);
            Points ring = args.Circle.m_parts[0];
            for (int i = 0; i < ring.Count; i++)
            {
                double dx = ring[i].X - 200, dy = ring[i].Y - 100;
                Assert.Equal(25, Math.Sqrt(dx * dx + dy * dy), 3);
            }
        }

        [Fact]
        public void ApiPostbacksChangeTheViewAndRaiseNoToolEvent()
        {
            var map = NewMap();
            bool raised = false;
            map.PointTool += (s, e) => raised = true;
            // With api set to "1", ApiCenterAt reads x and y as map coordinates rather than pixels
            // (50.5 is no pixel value). No PointTool event fires even though PointTool is the
            // posted tool.
            Post(map, MapTool.PointTool, "50.5", "20", otool: MapTool.ApiCenterAt, api: true);
            Assert.False(raised);
            Assert.Equal(50.5, map.Extent.Center.X, 6);
            Assert.Equal(20, map.Extent.Center.Y, 6);

            // ApiPanTo moves by pixels
            Post(map, MapTool.ZoomIn, "40", "-10", otool: MapTool.ApiPanTo, api: true);
            Assert.Equal(90.5, map.Extent.Center.X, 6);
            Assert.Equal(30, map.Extent.Center.Y, 6);
        }

        [Fact]
        public void HotspotAndMarkerPostbacksRaiseTheirEvents()
        {
            var map = NewMap();
            string hotspot = null, info = null;
            int marker = -1;
            map.HotspotClick += (s, e) => hotspot = e.Argument;
            map.HotspotInfoClick += (s, e) => info = e.Argument;
            map.MarkerClick += (s, e) => marker = e.Index;
            map.Markers.Add(new Point(1, 1));
            map.Markers.Add(new Point(2, 2));

            // The prefix picks the event and the rest is passed on: "HS" raises HotspotClick, "HI"
            // raises HotspotInfoClick, and "MC" plus an index raises MarkerClick.
            map.RaisePostBackEvent("HStown 7");
            map.RaisePostBackEvent("HIrow 3");
            map.RaisePostBackEvent("MC5");
            // With only two markers, index 5 is out of range and raises no MarkerClick.
            Assert.Equal(-1, marker);
            map.RaisePostBackEvent("MC1");

            Assert.Equal("town 7", hotspot);
            Assert.Equal("row 3", info);
            Assert.Equal(1, marker);
        }

        [Fact]
        public void MarkersSurviveTheMapState()
        {
            var markers = new Markers { CoordinateSystem = new CoordSystem(CoordSystemCode.GCS_WGS84) };
            Marker m = markers.Add(new Point(12.5, -3));
            m.Tooltip = "<b>here</b>";
            m.ImageUrl = "pin.png";
            var stream = new MemoryStream();
            markers.Write(new BinaryWriter(stream));
            // The stream must be rewound, or Read would start at the end of what Write produced.
            stream.Position = 0;
            var copy = new Markers();
            copy.Read(new BinaryReader(stream), 0);

            Assert.Equal(1, copy.Count);
            Assert.Equal(CoordSystemCode.GCS_WGS84, copy.CoordinateSystem.Code);
            Assert.Equal(-3, copy[0].Position.Y);
            Assert.Equal("<b>here</b>", copy[0].Tooltip);
            Assert.Equal("pin.png", copy[0].ImageUrl);
        }

        [Fact]
        public void HotspotsLinkToPostbackOrAction()
        {
            var map = NewMap();
            map.Hotspots.Add(new Point(100, 100), 5, "tip", "page.aspx?id=1");
            map.Hotspots.AddInfo(new Point(200, 50), 6, "info", "row3");
            map.Hotspots.Target = "_blank";

            string html = Render(map.Hotspots.RenderDivs);
            Assert.Contains("href=\"page.aspx?id=1\"", html);
            Assert.Contains("target=\"_blank\"", html);
            // The hotspot at (100, 100) with radius 5 becomes a 10 x 10 div at pixel (95, 95).
            // Pixel y is 200 − 100 = 100.
            Assert.Contains("left:95px;top:95px;width:10px;height:10px", html);
            // An info hotspot posts back "HI" plus its argument instead of linking to a URL.
            Assert.Matches("href=\"javascript:__doPostBack\\('map1','HIrow3'\\)\"", html);
            Assert.Contains("__aspmapShowTip('__aspmapTooltip',event,'tip')", html);

            // With HotspotPostBack set, an ordinary hotspot's area also posts back, as "HS" plus
            // its URL, instead of linking.
            map.HotspotPostBack = true;
            string areas = Render(map.Hotspots.RenderAreas);
            Assert.Contains("coords=\"100,100,5\"", areas);
            Assert.Contains("__doPostBack('map1','HSpage.aspx?id=1')", areas);
            Assert.Contains("usemap=\"#map1_hsmap\"", areas);
        }

        internal static string Render(Action<HtmlTextWriter> render)
        {
            var sw = new StringWriter();
            render(new HtmlTextWriter(sw));
            // The output is HTML-decoded so the assertions can compare plain quotes, ampersands
            // and angle brackets instead of their entities.
            return HttpUtility.HtmlDecode(sw.ToString());
        }
    }
}
