/*
 * Serves a page with an animated map through the shared site fixture and posts two animation
 * callbacks to it. The tests then check that the callback answer carries an image URL only when
 * the handler asks for a map refresh, and that events are placed in pixels. A second test renders
 * a GeoEvent path directly and checks its segment divs. Each callback reuses the hidden fields of
 * the first GET, so the posted form carries that page's state.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using AspMap.Web;
using Xunit;

namespace AspMap.Tests
{
    /// <summary>
    /// The animation layer: a page whose RefreshAnimationLayer handler moves a GeoEvent to the
    /// posted argument, run through ASP.NET's callback in the site of WebSiteFixture; and the path markup of GeoEvent.
    /// </summary>
    public class ClientAnimationTests : IClassFixture<WebSiteFixture>
    {
        /// <summary>
        /// The page maps a 400 x 200 unit extent onto a 400 x 200 pixel map, so one unit is one
        /// pixel and pixel y = 200 − map y. Refresh places one event at (x, 50) and one 1000 units
        /// further right, which lies outside the extent. It sets the next argument to "next" + x
        /// and asks for a map refresh only when x &gt; 100.
        /// </summary>
        private const string PageText = @"<%@ Page Language=""C#"" %>
<%@ Register TagPrefix=""aspmap"" Namespace=""AspMap.Web"" Assembly=""AspMap"" %>
<script runat=""server"">
    void Page_Load(object sender, EventArgs e)
    {
        map1.Extent = new AspMap.Rectangle(0, 200, 400, 0);
        map1.AnimationLayer.Argument = ""20"";
    }

    void Refresh(object sender, AspMap.Web.RefreshAnimationLayerArgs e)
    {
        double x = double.Parse(e.Argument, System.Globalization.CultureInfo.InvariantCulture);
        map1.AnimationLayer.Add(new AspMap.Web.GeoEvent(new AspMap.Point(x, 50), ""car.png"", 10, 10));
        map1.AnimationLayer.Add(new AspMap.Web.GeoEvent(new AspMap.Point(x + 1000, 50), ""far.png"", 10, 10));
        map1.AnimationLayer.Argument = ""next"" + x;
        e.NeedRefreshMap = x > 100;
    }
</script>
<html><body><form id=""form1"" runat=""server"">
<aspmap:Map id=""map1"" runat=""server"" Width=""400px"" Height=""200px"" EnableAnimation=""true""
    AnimationInterval=""700"" OnRefreshAnimationLayer=""Refresh"" />
</form></body></html>";

        private readonly WebHost m_host;

        public ClientAnimationTests(WebSiteFixture site)
        {
            // xUnit makes a new instance of the class for each test, so this registration runs
            // before every test.
            site.AddPage("Anim.aspx", PageText);
            m_host = site.Host;
        }

        /// <summary>
        /// Setting __CALLBACKID to map1 and __CALLBACKPARAM to the argument makes ASP.NET treat the
        /// POST as a client callback on map1 rather than a full postback. map1:animarg carries the
        /// same value as the control's own field.
        /// </summary>
        private string Callback(WebResponse page, string argument)
        {
            Dictionary<string, string> form = page.HiddenFields();
            form["map1:animarg"] = argument;
            form["__CALLBACKID"] = "map1";
            form["__CALLBACKPARAM"] = argument;
            WebResponse answer = m_host.Post("Anim.aspx", form, null);
            WebSiteFixture.AssertOk(answer);
            return answer.Text;
        }

        [Fact]
        public void CallbackMovesTheEventAndAddsTheImageOnlyWhenAsked()
        {
            WebResponse page = m_host.Get("Anim.aspx", null, null);
            WebSiteFixture.AssertOk(page);
            // The init script must carry the callback function, the 700 ms interval and the first
            // argument '20' set in Page_Load.
            Assert.Contains("__aspmapInit('map1',function(arg,ctx){", page.Text);
            Assert.Contains("WebForm_DoCallback('map1',arg,__aspmapAnimDone,ctx,__aspmapAnimError,true)", page.Text);
            Assert.Contains(",700,'20');", page.Text);

            // x = 150: the event's 10 x 10 image is centred on pixel (150, 150); the other one
            // lies outside the extent.
            string moved = Callback(page, "150");
            // The answer is line-oriented: the first line holds the map image URL or nothing, and
            // the next argument follows on its own line.
            string first = moved.Substring(0, moved.IndexOf('\n'));
            Assert.Matches("(MapImageHandler\\.axd\\?image=|WebResource\\.axd)", first);
            Assert.Contains("\nnext150\n", moved);
            // For x = 150 the event sits at pixel (150, 200 − 50 = 150), and half of the 10 x 10
            // image is taken off each coordinate, giving left 145 and top 145.
            Assert.Matches("src=\"car.png\"[^>]*left:145px;top:145px;width:10px;height:10px", moved);
            Assert.DoesNotContain("far.png", moved);

            string still = Callback(page, "60");
            // x = 60 is not above 100, so no refresh is requested and the first line, newline
            // included, has no image URL. The event is still moved, to left 60 − 5 = 55.
            Assert.DoesNotMatch("(MapImageHandler|WebResource)", still.Substring(0, still.IndexOf('\n') + 1));
            Assert.Contains("left:55px;top:145px", still);
        }

        [Fact]
        public void PathOfNPointsRendersNMinusOneSegments()
        {
            var points = new Points();
            points.Add(0, 0);
            points.Add(30, 40);
            points.Add(30, 100);
            points.Add(-10, 100);
            var evt = new GeoEvent { PathColor = System.Drawing.Color.Red, PathWidth = 4 };

            // The points are taken as pixel positions here, so the first segment starts at left 0,
            // top 0.
            string html = ClientToolTests.Render(w => evt.RenderPath(w, points));

            Assert.Equal(3, Regex.Matches(html, "<div ").Count);
            // The first segment runs from (0,0) to (30,40), so its length is √(900 + 1600) = 50
            // and its angle is atan2(40, 30) = 53.13°. The height is PathWidth 4, and margin-top
            // −2 centres the bar on the line.
            Assert.Contains("left:0px;top:0px;width:50px;height:4px;margin-top:-2px;background:#FF0000", html);
            Assert.Contains("rotate(53.13deg)", html);
            // The last segment runs from (30,100) to (−10,100), pointing left, hence 180°.
            Assert.Contains("rotate(180deg)", html);
        }
    }
}
