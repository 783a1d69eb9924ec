using System;
using System.ComponentModel;
using System.Web.UI.Design;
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
        public void CodesWithoutParametersAreUnknown()
        {
            Assert.Equal(CoordSystemCode.Unknown, new CoordSystem((CoordSystemCode)123456).Code);
            Assert.Equal(CoordSystemCode.Unknown, new CoordSystem(CoordSystemCode.GCS_Tokyo).Code);
            Assert.Equal(CoordSystemCode.Unknown, new CoordSystem(CoordSystemCode.PCS_WGS84UTMNorthern).Code);
            CoordSystem cs = new CoordSystem(CoordSystemCode.GCS_WGS84);
            cs.Code = CoordSystemCode.PCS_NAD83OregonLambert;
            Assert.Equal(CoordSystemCode.Unknown, cs.Code);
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
        public unsafe void Module1BstrAndProjectDirectory()
        {
            using (Bstr b = new Bstr("héllo"))
                Assert.Equal("héllo", new string(b.bstr()));
            Assert.Equal(IntPtr.Zero, Module1.ConvertToBSTR(null));
            Assert.Equal(string.Empty, Module1.GetProjectDirectory(null));
            Assert.Equal(string.Empty, Module1.GetProjectDirectory(new Site(null)));
            Assert.Equal("/srv/site", Module1.GetProjectDirectory(new Site(new WebApp())));
        }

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
    }
}
