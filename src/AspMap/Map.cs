using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;

namespace AspMap
{
    /// <summary>
    /// The map engine: layers, the view (extent and scale), conversions between map and image
    /// coordinates, and the map image. Layer 0 is drawn first (at the bottom).
    /// </summary>
    public partial class Map : IDisposable, IEnumerable
    {
        internal const double MetersPerDegree = 111319.490793;

        internal readonly List<Layer> m_layers = new List<Layer>();
        private int m_width = 400;
        private int m_height = 200;
        private Color m_backColor = Color.White;
        private Rectangle m_extent;
        private Rectangle m_fullExtent;
        private MeasureUnit m_mapUnit = MeasureUnit.Degree;
        private DrawingUnits m_drawingUnits = DrawingUnits.Pixel;
        private int m_ppi = 96;
        private CoordSystem m_coordSys;
        private bool m_useCenter;
        private ScaleBar m_scaleBar;
        private MapShapes m_mapShapes;
        private readonly Callouts m_callouts = new Callouts();
        internal static string m_licenseKey;
        private int m_layerSeq;

        public Map() { }

        /// <summary>
        /// Records the runtime license key (nothing checks it).
        /// </summary>
        public void SetLicenseKey(string key)
        {
            m_licenseKey = key;
        }

        /// <summary>
        /// The image width in pixels (at least 1).
        /// </summary>
        public int Width
        {
            get { return m_width; }
            set { m_width = Math.Max(1, value); }
        }

        public int Height
        {
            get { return m_height; }
            set { m_height = Math.Max(1, value); }
        }

        public Color BackColor
        {
            get { return m_backColor; }
            set { m_backColor = value; }
        }

        public MeasureUnit MapUnit
        {
            get { return m_mapUnit; }
            set { m_mapUnit = value; }
        }

        public DrawingUnits DrawingUnits
        {
            get { return m_drawingUnits; }
            set { m_drawingUnits = value; }
        }

        /// <summary>
        /// Screen pixels per inch used for MapScale.
        /// </summary>
        public int PixelPerInch
        {
            get { return m_ppi; }
            set { if (value > 0) m_ppi = value; }
        }

        /// <summary>
        /// The map's coordinate system; layers in another system are transformed into it. Null
        /// means no transformation. A known system also sets MapUnit (meters when projected,
        /// degrees when geographic).
        /// </summary>
        public CoordSystem CoordinateSystem
        {
            get { return m_coordSys; }
            set
            {
                m_coordSys = value;
                if (value != null && value.IsKnown)
                    m_mapUnit = value.IsProjected ? MeasureUnit.Meter : MeasureUnit.Degree;
            }
        }

        public Callouts Callouts
        {
            get { return m_callouts; }
        }

        public ScaleBar ScaleBar
        {
            get
            {
                if (m_scaleBar == null)
                    m_scaleBar = new ScaleBar();
                return m_scaleBar;
            }
        }

        /// <summary>
        /// Whether ScaleBar has been used (so it has state to save).
        /// </summary>
        public bool ScaleBarCreated
        {
            get { return m_scaleBar != null; }
        }

        public MapShapes MapShapes
        {
            get
            {
                if (m_mapShapes == null)
                {
                    m_mapShapes = new MapShapes();
                    m_mapShapes.m_map = this;
                }
                return m_mapShapes;
            }
        }

        public bool MapShapesCreated
        {
            get { return m_mapShapes != null; }
        }

        /*
         * Layers
         */

        public int LayerCount
        {
            get { return m_layers.Count; }
        }

        /// <summary>
        /// A layer by index, name, or the Layer itself; null when there is none.
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("Layer")]
        public Layer this[object layer]
        {
            get
            {
                if (layer is Layer)
                    return m_layers.Contains((Layer)layer) ? (Layer)layer : null;
                if (layer is string)
                    return FindLayer((string)layer);
                if (layer != null)
                {
                    int i = Convert.ToInt32(layer);
                    return i >= 0 && i < m_layers.Count ? m_layers[i] : null;
                }
                return null;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return m_layers.GetEnumerator();
        }

        /// <summary>
        /// Adds a layer on top: a path to a shapefile (.shp with its .dbf), a SpatialDatabaseLayer
        /// or PointDataTableLayer, a TileLayer or a WmsLayer.
        /// </summary>
        public Layer AddLayer(object layerSource)
        {
            if (layerSource == null)
                throw new ArgumentNullException("layerSource");
            Layer layer;
            string path = layerSource as string;
            if (path != null)
                layer = new Layer(System.IO.Path.GetFileNameWithoutExtension(path), ShapefileSource.Open(path), m_layerSeq);
            else if (layerSource is AspMap.Web.TileLayer)
            {
                layer = new Layer("TileLayer", null, m_layerSeq);
                layer.m_tileLayer = layerSource;
            }
            else if (layerSource is AspMap.Web.WmsLayer)
            {
                layer = new Layer("WmsLayer", null, m_layerSeq);
                layer.m_wmsLayer = layerSource;
            }
            else
            {
                FeatureSource src = AspMap.Data.LayerSources.Create(layerSource);
                if (src == null)
                    throw new ArgumentException("Unsupported layer source: " + layerSource.GetType().Name, "layerSource");
                AspMap.Data.SpatialDatabaseLayer db = layerSource as AspMap.Data.SpatialDatabaseLayer;
                string name = db != null && !string.IsNullOrEmpty(db.m_tableName) ? db.m_tableName : "Layer" + (m_layerSeq + 1);
                layer = new Layer(name, src, m_layerSeq);
            }
            m_layerSeq++;
            m_layers.Add(layer);
            return layer;
        }

        public Layer AddPointDataLayer(DataTable dataTable, string xField, string yField)
        {
            return AddLayer(new AspMap.Data.PointDataTableLayer(dataTable, xField, yField));
        }

        public Layer AddShapeDataLayer(DataTable dataTable, string shapeField)
        {
            return AddLayer(new AspMap.Data.DataTableLayer(dataTable, shapeField, AspMap.Data.SpatialDataFormat.Shape));
        }

        public Layer AddSpatialDataLayer(DataTable dataTable, string geometryField)
        {
            return AddLayer(new AspMap.Data.DataTableLayer(dataTable, geometryField, AspMap.Data.SpatialDataFormat.WKB));
        }

        public void RemoveLayer(Layer layer)
        {
            m_layers.Remove(layer);
        }

        public void RemoveLayer(string layerName)
        {
            int i = GetLayerIndex(layerName);
            if (i >= 0)
                m_layers.RemoveAt(i);
        }

        public void RemoveLayer(int index)
        {
            if (index >= 0 && index < m_layers.Count)
                m_layers.RemoveAt(index);
        }

        /// <summary>
        /// Moves the layer at from to the position to (0 = bottom).
        /// </summary>
        public void MoveLayer(int from, int to)
        {
            if (from < 0 || from >= m_layers.Count || to < 0 || to >= m_layers.Count)
                throw new ArgumentOutOfRangeException(from < 0 || from >= m_layers.Count ? "from" : "to");
            Layer l = m_layers[from];
            m_layers.RemoveAt(from);
            m_layers.Insert(to, l);
        }

        public void RemoveAllLayers()
        {
            m_layers.Clear();
        }

        /// <summary>
        /// The first layer of that name (case-insensitive), or null.
        /// </summary>
        public Layer FindLayer(string layerName)
        {
            int i = GetLayerIndex(layerName);
            return i < 0 ? null : m_layers[i];
        }

        public int GetLayerIndex(string layerName)
        {
            return m_layers.FindIndex(l => string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Whether the layer (index, name or Layer) is visible at the current scale.
        /// </summary>
        public bool IsLayerVisible(object layer)
        {
            Layer l = this[layer];
            return l != null && l.IsVisibleAt(MapScale);
        }

        /*
         * View
         */

        /// <summary>
        /// The visible map area. A rectangle set here is widened in one direction to the image's
        /// aspect, about its centre. Before any is set it is the full extent.
        /// </summary>
        public Rectangle Extent
        {
            get { return Fit(m_extent ?? FullExtent); }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                m_extent = Fit(value);
            }
        }

        /// <summary>
        /// The union of the layers' extents (in the map's coordinates) unless one is set; with
        /// neither, -180,-90 to 180,90.
        /// </summary>
        public Rectangle FullExtent
        {
            get
            {
                if (m_fullExtent != null)
                    return m_fullExtent.Clone();
                Rectangle r = new Rectangle();
                foreach (Layer l in m_layers)
                {
                    Rectangle e = l.Extent;
                    if (e != null && !e.IsEmpty)
                        r.Union(ToMapCoords(l, e));
                }
                return r.IsEmpty ? new Rectangle(-180, 90, 180, -90) : r;
            }
            set { m_fullExtent = value == null ? null : value.Clone(); }
        }

        private Rectangle Fit(Rectangle r)
        {
            double w = r.Width, h = r.Height;
            if (w <= 0 && h <= 0)
                w = h = 1;
            double aspect = (double)m_width / m_height;
            if (h <= 0 || w / h > aspect)
                h = w / aspect;
            else
                w = h * aspect;
            Point c = r.Center;
            return new Rectangle(c.X - w / 2, c.Y + h / 2, c.X + w / 2, c.Y - h / 2);
        }

        private void SetView(Point center, double width, double height)
        {
            m_extent = Fit(new Rectangle(center.X - width / 2, center.Y + height / 2, center.X + width / 2, center.Y - height / 2));
        }

        public void ZoomFull()
        {
            m_extent = Fit(FullExtent);
        }

        /// <summary>
        /// Halves the extent about the point.
        /// </summary>
        public void ZoomIn(Point point)
        {
            Rectangle e = Extent;
            SetView(point, e.Width / 2, e.Height / 2);
        }

        /// <summary>
        /// Doubles the extent about the point.
        /// </summary>
        public void ZoomOut(Point point)
        {
            Rectangle e = Extent;
            SetView(point, e.Width * 2, e.Height * 2);
        }

        public void CenterAt(Point point)
        {
            Rectangle e = Extent;
            SetView(point, e.Width, e.Height);
        }

        /// <summary>
        /// Moves the view by percentage of its width/height in the direction.
        /// </summary>
        public void Pan(CompassDirection direction, int percentage)
        {
            Rectangle e = Extent;
            double dx = e.Width * percentage / 100.0, dy = e.Height * percentage / 100.0;
            int sx = 0, sy = 0;
            switch (direction)
            {
                case CompassDirection.North: sy = 1; break;
                case CompassDirection.NorthEast: sx = 1; sy = 1; break;
                case CompassDirection.East: sx = 1; break;
                case CompassDirection.SouthEast: sx = 1; sy = -1; break;
                case CompassDirection.South: sy = -1; break;
                case CompassDirection.SouthWest: sx = -1; sy = -1; break;
                case CompassDirection.West: sx = -1; break;
                case CompassDirection.NorthWest: sx = -1; sy = 1; break;
            }
            Point c = e.Center;
            SetView(new Point(c.X + sx * dx, c.Y + sy * dy), e.Width, e.Height);
        }

        /// <summary>
        /// Whether MapScale measures degrees at the latitude of the map centre (else at the
        /// equator).
        /// </summary>
        public void UseMapCenterInScaleCalculation(bool use)
        {
            m_useCenter = use;
        }

        /// <summary>
        /// Meters in one map unit at the latitude (used for Degree maps with the map-centre option).
        /// </summary>
        private double MetersPerUnit(double latitude)
        {
            if (m_mapUnit == MeasureUnit.Degree && m_useCenter)
                return MetersPerDegree * Math.Max(1e-9, Math.Cos(Math.Max(-89.9, Math.Min(89.9, latitude)) * Math.PI / 180));
            return UnitMeters(m_mapUnit);
        }

        /// <summary>
        /// The scale denominator N of 1:N: ground meters shown by one meter of screen at
        /// PixelPerInch. Setting it zooms about the centre.
        /// </summary>
        public double MapScale
        {
            get { return ScaleOf(Extent); }
            set { ZoomScale(Extent.Center, value); }
        }

        /// <summary>
        /// The MapScale of the view e.
        /// </summary>
        private double ScaleOf(Rectangle e)
        {
            return e.Width / m_width * MetersPerUnit(e.Center.Y) * m_ppi / 0.0254;
        }

        /// <summary>
        /// Centres the view at the point at the scale (1:scale).
        /// </summary>
        public void ZoomScale(Point point, double scale)
        {
            if (scale <= 0)
                throw new ArgumentOutOfRangeException("scale");
            double upp = scale * 0.0254 / m_ppi / MetersPerUnit(point.Y);
            SetView(point, upp * m_width, upp * m_height);
        }

        /// <summary>
        /// The scale at which mapWidth (in unit) fills imageWidth pixels.
        /// </summary>
        public double CalculateScale(double mapWidth, MeasureUnit unit, int imageWidth)
        {
            if (imageWidth <= 0)
                throw new ArgumentOutOfRangeException("imageWidth");
            return mapWidth * UnitMeters(unit) / imageWidth * m_ppi / 0.0254;
        }

        /*
         * Conversions
         */

        public Point ToMapPoint(int x, int y)
        {
            return ToMapPoint((double)x, (double)y);
        }

        /// <summary>
        /// The map point at image pixel x, y (0, 0 = top left corner).
        /// </summary>
        public Point ToMapPoint(double x, double y)
        {
            Rectangle e = Extent;
            return new Point(e.Left + x * e.Width / m_width, e.Top - y * e.Height / m_height);
        }

        /// <summary>
        /// The image position (in pixels, not rounded) of the map point.
        /// </summary>
        public Point FromMapPoint(Point mapPoint)
        {
            Rectangle e = Extent;
            return new Point((mapPoint.X - e.Left) * m_width / e.Width, (e.Top - mapPoint.Y) * m_height / e.Height);
        }

        /// <summary>
        /// The image pixel of the map point.
        /// </summary>
        public System.Drawing.Point GetMapPoint(Point mapPoint)
        {
            Point p = FromMapPoint(mapPoint);
            return new System.Drawing.Point((int)Math.Round(p.X), (int)Math.Round(p.Y));
        }

        public double ToMapDistance(int distance)
        {
            return distance * Extent.Width / m_width;
        }

        public int FromMapDistance(double distance)
        {
            return (int)Math.Round(distance * m_width / Extent.Width);
        }

        /// <summary>
        /// The distance between two map points: in map units, or on a Degree map the great-circle
        /// distance in meters.
        /// </summary>
        public double MeasureDistance(Point point1, Point point2)
        {
            if (m_mapUnit != MeasureUnit.Degree)
                return Shape.Dist(point1, point2);
            double r = Math.PI / 180;
            double lat1 = point1.Y * r, lat2 = point2.Y * r;
            double a = Math.Pow(Math.Sin((lat2 - lat1) / 2), 2) +
                Math.Cos(lat1) * Math.Cos(lat2) * Math.Pow(Math.Sin((point2.X - point1.X) * r / 2), 2);
            return 2 * 6378137.0 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
        }

        /// <summary>
        /// Converts a distance between units (a degree counts as its length at the equator).
        /// </summary>
        public double ConvertDistance(double distance, MeasureUnit fromUnit, MeasureUnit toUnit)
        {
            return distance * UnitMeters(fromUnit) / UnitMeters(toUnit);
        }

        public double ConvertArea(double area, MeasureUnit fromUnit, MeasureUnit toUnit)
        {
            double f = UnitMeters(fromUnit) / UnitMeters(toUnit);
            return area * f * f;
        }

        internal static double UnitMeters(MeasureUnit unit)
        {
            switch (unit)
            {
                case MeasureUnit.Degree: return MetersPerDegree;
                case MeasureUnit.Kilometer: return 1000;
                case MeasureUnit.Centimeter: return 0.01;
                case MeasureUnit.Millimeter: return 0.001;
                case MeasureUnit.Foot: return 0.3048;
                case MeasureUnit.Inch: return 0.0254;
                case MeasureUnit.Yard: return 0.9144;
                case MeasureUnit.Mile: return 1609.344;
                case MeasureUnit.NauticalMile: return 1852;
                default: return 1;
            }
        }

        /*
         * Coordinate systems of layers
         */

        private bool NeedsTransform(Layer l)
        {
            CoordSystem cs = l.CoordinateSystem;
            return cs != null && m_coordSys != null && cs != m_coordSys && cs.Code != m_coordSys.Code;
        }

        internal Rectangle ToMapCoords(Layer l, Rectangle r)
        {
            return NeedsTransform(l) ? m_coordSys.TransformRectangle(l.CoordinateSystem, r) : r;
        }

        internal Rectangle ToLayerCoords(Layer l, Rectangle r)
        {
            return NeedsTransform(l) ? l.CoordinateSystem.TransformRectangle(m_coordSys, r) : r;
        }

        internal Shape ToMapCoords(Layer l, Shape s)
        {
            if (!NeedsTransform(l) || s == null)
                return s;
            Shape t = new Shape();
            t.ShapeType = s.ShapeType;
            foreach (Points part in s.m_parts)
            {
                Points p = new Points(s.ShapeType);
                for (int i = 0; i < part.Count; i++)
                    p.Add(m_coordSys.TransformPoint(l.CoordinateSystem, part[i]));
                t.m_parts.Add(p);
            }
            return t;
        }

        /*
         * Queries
         */

        /// <summary>
        /// The records of the topmost visible layer that has shapes within distance pixels of the
        /// map point (an empty Recordset when none has).
        /// </summary>
        public Recordset Identify(Point point, int distance)
        {
            double tol = ToMapDistance(Math.Max(0, distance));
            Rectangle box = new Rectangle(point.X - tol, point.Y + tol, point.X + tol, point.Y - tol);
            double scale = MapScale;
            for (int i = m_layers.Count - 1; i >= 0; i--)
            {
                Layer l = m_layers[i];
                if (l.m_source == null || !l.IsVisibleAt(scale))
                    continue;
                List<FeatureRecord> hits = new List<FeatureRecord>();
                foreach (FeatureRecord rec in l.m_source.Select(ToLayerCoords(l, box)))
                {
                    Shape s = ToMapCoords(l, rec.Shape);
                    if (s != null && s.DistanceTo(point) <= tol)
                        hits.Add(rec);
                }
                if (hits.Count > 0)
                    return new Recordset(l, hits);
            }
            return new Recordset(null, null);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_layers.Clear();
                m_drawings.Clear();
                if (m_mapShapes != null)
                    m_mapShapes.Dispose();
                m_mapShapes = null;
            }
        }
    }
}
