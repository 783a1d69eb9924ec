using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace AspMap
{
    /// <summary>
    /// A coordinate system named by its code, with the math done by ProjNET. Codes that work:
    /// geographic GCS_ codes of the datums below, PCS_PopularVisualisationMercator, and the UTM
    /// zone families (PCS_datumUTM_zoneN/S, PCS_GDA94MGA_zone) of those datums. Any other code is
    /// kept as given (a table's SRID round-trips), but its transforms leave points unchanged, as
    /// Unknown's do.
    /// </summary>
    [Serializable]
    public class CoordSystem
    {
        private CoordSystemCode m_code;

        private struct Datum
        {
            public double A, InvF;
            public string ToWgs84;
            public Datum(double a, double invF, string toWgs84) { A = a; InvF = invF; ToWgs84 = toWgs84; }
        }

        private static readonly Datum Grs80 = new Datum(6378137, 298.257222101, null);

        /// <summary>
        /// Datums by the name the codes use: ellipsoid and the EPSG shift to WGS84 (GRS80 datums
        /// are taken as WGS84, within about a metre).
        /// </summary>
        private static readonly Dictionary<string, Datum> s_datums = new Dictionary<string, Datum>
        {
            { "WGS84", new Datum(6378137, 298.257223563, null) },
            { "WGS72", new Datum(6378135, 298.26, "0,0,4.5,0,0,0.554,0.2263") },
            { "WGS72BE", new Datum(6378135, 298.26, "0,0,1.9,0,0,0.814,-0.38") },
            { "NAD27", new Datum(6378206.4, 294.978698213898, "-8,160,176,0,0,0,0") },
            { "ED50", new Datum(6378388, 297, "-87,-98,-121,0,0,0,0") },
            { "NAD83", Grs80 }, { "NAD83HARN", Grs80 }, { "NAD83CSRS", Grs80 }, { "NAD83CSRS98", Grs80 },
            { "ETRS89", Grs80 }, { "GDA94", Grs80 }, { "NZGD2000", Grs80 }, { "SIRGAS", Grs80 },
        };

        private static readonly Regex s_geographic = new Regex(@"^GCS_(\w+)$");
        private static readonly Regex s_utm = new Regex(@"^PCS_(\w+?)(?:UTM_(\d+)([NS])|MGA_(\d+))$");

        private static readonly Dictionary<CoordSystemCode, CoordinateSystem> s_systems =
            new Dictionary<CoordSystemCode, CoordinateSystem>();
        private static readonly Dictionary<long, MathTransform> s_transforms = new Dictionary<long, MathTransform>();

        /// <summary>
        /// A coordinate system with the Unknown code.
        /// </summary>
        public CoordSystem()
        {
            m_code = CoordSystemCode.Unknown;
        }

        /// <summary>
        /// A coordinate system for code.
        /// </summary>
        public CoordSystem(CoordSystemCode code)
        {
            Code = code;
        }

        /// <summary>
        /// A new WGS84 geographic coordinate system (EPSG 4326).
        /// </summary>
        public static CoordSystem WGS1984
        {
            get { return new CoordSystem(CoordSystemCode.GCS_WGS84); }
        }

        /// <summary>
        /// The code, as it was set.
        /// </summary>
        public CoordSystemCode Code
        {
            get { return m_code; }
            set { m_code = value; }
        }

        /// <summary>
        /// True when the code gives a system to transform with (false for Unknown and for codes
        /// kept as given).
        /// </summary>
        internal bool IsKnown
        {
            get { return GetSystem(m_code) != null; }
        }

        /// <summary>
        /// Converts p from source's coordinate system into this one. The same code, or Unknown or
        /// null on either side, or a code that gives no system, gives an unchanged copy.
        /// </summary>
        public Point TransformPoint(CoordSystem source, Point p)
        {
            return TransformPoint(source, p.X, p.Y);
        }

        /// <summary>
        /// Converts (x, y) from source's coordinate system into this one.
        /// </summary>
        public Point TransformPoint(CoordSystem source, double x, double y)
        {
            MathTransform t = GetTransform(source);
            if (t != null)
                lock (t)
                    t.Transform(ref x, ref y);
            return new Point(x, y);
        }

        /// <summary>
        /// Converts rect from source's coordinate system into this one: the rectangle enclosing
        /// points sampled along its four edges. Points that have no image (e.g. a pole in
        /// Mercator) are left out; none left gives an empty rectangle.
        /// </summary>
        public Rectangle TransformRectangle(CoordSystem source, Rectangle rect)
        {
            MathTransform t = GetTransform(source);
            if (t == null || rect.IsEmpty)
                return rect.Clone();
            const int n = 16;
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            double w = rect.Right - rect.Left, h = rect.Top - rect.Bottom;
            for (int i = 0; i <= n; i++)
            {
                double f = (double)i / n;
                double[,] edge = {
                    { rect.Left + w * f, rect.Bottom }, { rect.Left + w * f, rect.Top },
                    { rect.Left, rect.Bottom + h * f }, { rect.Right, rect.Bottom + h * f } };
                for (int k = 0; k < 4; k++)
                {
                    double x = edge[k, 0], y = edge[k, 1];
                    try { lock (t) t.Transform(ref x, ref y); }
                    catch (ArgumentException) { continue; }
                    if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y))
                        continue;
                    minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                    minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                }
            }
            if (minX > maxX)
                return new Rectangle();
            return new Rectangle(minX, maxY, maxX, minY);
        }

        /// <summary>
        /// Converts a WGS84 longitude/latitude into this coordinate system.
        /// </summary>
        public Point FromWgs84(double x, double y)
        {
            return TransformPoint(WGS1984, x, y);
        }

        /// <summary>
        /// True for a projected system (map units in meters), false for geographic or Unknown.
        /// </summary>
        internal bool IsProjected
        {
            get { return GetSystem(m_code) is ProjectedCoordinateSystem; }
        }

        /// <summary>
        /// Converts rect from this coordinate system into WGS84 longitude/latitude.
        /// </summary>
        public Rectangle ToWgs84(Rectangle rect)
        {
            return WGS1984.TransformRectangle(this, rect);
        }

        /// <summary>
        /// The ProjNET transform from source into this system, or null when none applies. Transforms
        /// are shared, so they are used under a lock (ProjNET does not say they are thread-safe).
        /// </summary>
        private MathTransform GetTransform(CoordSystem source)
        {
            if (source == null || !source.IsKnown || !IsKnown || source.m_code == m_code)
                return null;
            long key = ((long)source.m_code << 32) | (uint)m_code;
            lock (s_transforms)
            {
                MathTransform t;
                if (!s_transforms.TryGetValue(key, out t))
                {
                    t = new CoordinateTransformationFactory().CreateFromCoordinateSystems(
                        GetSystem(source.m_code), GetSystem(m_code)).MathTransform;
                    s_transforms[key] = t;
                }
                return t;
            }
        }

        /// <summary>
        /// The ProjNET system of code, built once, or null when the code gives none.
        /// </summary>
        private static CoordinateSystem GetSystem(CoordSystemCode code)
        {
            lock (s_systems)
            {
                CoordinateSystem cs;
                if (!s_systems.TryGetValue(code, out cs))
                {
                    string wkt = GetWkt(code);
                    if (code == CoordSystemCode.PCS_PopularVisualisationMercator)
                        cs = ProjectedCoordinateSystem.WebMercator;
                    else if (wkt != null)
                        cs = new CoordinateSystemFactory().CreateFromWkt(wkt);
                    s_systems[code] = cs;
                }
                return cs;
            }
        }

        /// <summary>
        /// The WKT of code, made from its name, or null.
        /// </summary>
        private static string GetWkt(CoordSystemCode code)
        {
            string name = Enum.GetName(typeof(CoordSystemCode), code);
            if (name == null)
                return null;
            Datum datum;
            Match m = s_geographic.Match(name);
            if (m.Success)
                return s_datums.TryGetValue(m.Groups[1].Value, out datum) ? GeogCs(m.Groups[1].Value, datum) : null;
            m = s_utm.Match(name);
            if (!m.Success || !s_datums.TryGetValue(m.Groups[1].Value, out datum))
                return null;
            bool mga = m.Groups[4].Success;
            int zone = int.Parse(mga ? m.Groups[4].Value : m.Groups[2].Value, CultureInfo.InvariantCulture);
            bool south = mga || m.Groups[3].Value == "S";
            if (zone < 1 || zone > 60)
                return null;
            return String.Format(CultureInfo.InvariantCulture,
                "PROJCS[\"{0}\",{1},PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"latitude_of_origin\",0]," +
                "PARAMETER[\"central_meridian\",{2}],PARAMETER[\"scale_factor\",0.9996]," +
                "PARAMETER[\"false_easting\",500000],PARAMETER[\"false_northing\",{3}]," +
                "UNIT[\"metre\",1],AXIS[\"East\",EAST],AXIS[\"North\",NORTH]]",
                name, GeogCs(m.Groups[1].Value, datum), zone * 6 - 183, south ? 10000000 : 0);
        }

        private static string GeogCs(string name, Datum d)
        {
            return String.Format(CultureInfo.InvariantCulture,
                "GEOGCS[\"{0}\",DATUM[\"{0}\",SPHEROID[\"{0}\",{1},{2}]{3}],PRIMEM[\"Greenwich\",0]," +
                "UNIT[\"degree\",0.0174532925199433],AXIS[\"Lon\",EAST],AXIS[\"Lat\",NORTH]]",
                name, d.A, d.InvF, d.ToWgs84 == null ? "" : ",TOWGS84[" + d.ToWgs84 + "]");
        }
    }
}
