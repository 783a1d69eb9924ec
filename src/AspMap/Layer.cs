using System;
using System.Collections.Generic;
using System.Drawing;

namespace AspMap
{
    /// <summary>
    /// A layer of the map: shapes with their records (a shapefile, a database table), or a tile
    /// or WMS layer that the browser shows under the map image.
    /// </summary>
    public class Layer
    {
        private static readonly Color[] s_palette = {
            Color.FromArgb(70, 130, 180), Color.FromArgb(205, 92, 92), Color.FromArgb(60, 179, 113),
            Color.FromArgb(218, 165, 32), Color.FromArgb(147, 112, 219), Color.FromArgb(112, 128, 144) };

        internal FeatureSource m_source;
        internal object m_tileLayer;
        internal object m_wmsLayer;
        private string m_name = string.Empty;
        private string m_description = string.Empty;
        private LayerType m_type;
        private Symbol m_symbol;
        private bool m_useDefaultSymbol = true;
        private FeatureRenderer m_renderer = new FeatureRenderer();
        private CoordSystem m_coordSys;
        private bool m_visible = true;
        private double m_minScale, m_maxScale;

        internal Layer(string name, FeatureSource source, int colorIndex)
        {
            m_name = name ?? string.Empty;
            m_source = source;
            m_type = LayerType.Image;
            if (source != null)
            {
                switch (source.ShapeType)
                {
                    case ShapeType.Point: m_type = LayerType.Point; break;
                    case ShapeType.MultiPoint: m_type = LayerType.MultiPoint; break;
                    case ShapeType.Line: m_type = LayerType.Line; break;
                    default: m_type = LayerType.Polygon; break;
                }
                m_coordSys = source.CoordinateSystem;
            }
            Color c = s_palette[Math.Abs(colorIndex) % s_palette.Length];
            bool isPoint = m_type == LayerType.Point || m_type == LayerType.MultiPoint;
            m_symbol = new Symbol(isPoint ? 7 : 1, c, m_type == LayerType.Line ? c : Color.Black);
        }

        public string Name
        {
            get { return m_name; }
            set { m_name = value ?? string.Empty; }
        }

        public string Description
        {
            get { return m_description; }
            set { m_description = value ?? string.Empty; }
        }

        public LayerType LayerType
        {
            get { return m_type; }
        }

        /// <summary>
        /// The symbol of the records no renderer feature draws.
        /// </summary>
        public Symbol Symbol
        {
            get { return m_symbol; }
            set { if (value != null) m_symbol = value; }
        }

        /// <summary>
        /// Whether records that no renderer feature matches are drawn with Symbol.
        /// </summary>
        public bool UseDefaultSymbol
        {
            get { return m_useDefaultSymbol; }
            set { m_useDefaultSymbol = value; }
        }

        public FeatureRenderer Renderer
        {
            get { return m_renderer; }
        }

        /// <summary>
        /// The coordinate system of the layer's data; null means the map's.
        /// </summary>
        public CoordSystem CoordinateSystem
        {
            get { return m_coordSys; }
            set { m_coordSys = value; }
        }

        public bool Visible
        {
            get { return m_visible; }
            set { m_visible = value; }
        }

        /// <summary>
        /// The layer is drawn only at map scales of at least MinScale (0 = no limit).
        /// </summary>
        public double MinScale
        {
            get { return m_minScale; }
            set { m_minScale = value; }
        }

        /// <summary>
        /// The layer is drawn only at map scales of at most MaxScale (0 = no limit).
        /// </summary>
        public double MaxScale
        {
            get { return m_maxScale; }
            set { m_maxScale = value; }
        }

        /// <summary>
        /// The extent in the layer's own coordinates (null for tile and WMS layers).
        /// </summary>
        public Rectangle Extent
        {
            get
            {
                Rectangle e = m_source == null ? null : m_source.Extent;
                return e == null ? null : e.Clone();
            }
        }

        /// <summary>
        /// The records whose shapes meet rect (layer coordinates) by the method.
        /// </summary>
        public Recordset SearchShape(Rectangle rect, SearchMethod method)
        {
            if (rect == null)
                throw new ArgumentNullException("rect");
            List<FeatureRecord> found = new List<FeatureRecord>();
            if (m_source != null)
                foreach (FeatureRecord rec in m_source.Select(rect))
                {
                    if (rec.Shape == null)
                        continue;
                    if (method == SearchMethod.Inside ? rect.Contains(rec.Shape.Extent) : rec.Shape.Intersects(rect))
                        found.Add(rec);
                }
            return new Recordset(this, found);
        }

        /// <summary>
        /// The WMS layer this layer shows, or null.
        /// </summary>
        public AspMap.Web.WmsLayer GetWmsLayer()
        {
            return m_wmsLayer as AspMap.Web.WmsLayer;
        }

        /// <summary>
        /// The ID of the tile layer this layer shows, or null.
        /// </summary>
        public string GetTileLayerID()
        {
            AspMap.Web.TileLayer t = m_tileLayer as AspMap.Web.TileLayer;
            return t == null ? null : t.ID;
        }

        internal bool IsVisibleAt(double scale)
        {
            return m_visible && InScaleRange(scale, m_minScale, m_maxScale);
        }

        /// <summary>
        /// False only when a positive scale lies below a positive min or above a positive max.
        /// </summary>
        internal static bool InScaleRange(double scale, double min, double max)
        {
            return !(scale > 0 && ((min > 0 && scale < min) || (max > 0 && scale > max)));
        }

        /// <summary>
        /// The symbol a record is drawn with at the scale, or null when it is not drawn.
        /// </summary>
        internal Symbol GetSymbol(FeatureRecord rec, double scale)
        {
            Feature f = m_renderer.Match(m_source, rec);
            if (f != null)
                return InScaleRange(scale, f.MinScale, f.MaxScale) ? f.Symbol : null;
            return m_useDefaultSymbol ? m_symbol : null;
        }
    }

    /// <summary>
    /// Draws records by the value of one field: a record whose Field value equals a Feature's
    /// Value is drawn with that Feature's Symbol.
    /// </summary>
    public class FeatureRenderer
    {
        private readonly List<Feature> m_features = new List<Feature>();
        private string m_field = string.Empty;

        /// <summary>
        /// The name of the field compared with each Feature's Value.
        /// </summary>
        public string Field
        {
            get { return m_field; }
            set { m_field = value ?? string.Empty; }
        }

        public int Count
        {
            get { return m_features.Count; }
        }

        public Feature get_Item(int index)
        {
            return m_features[index];
        }

        /// <summary>
        /// Adds a new Feature and returns it.
        /// </summary>
        public Feature Add()
        {
            Feature f = new Feature();
            m_features.Add(f);
            return f;
        }

        internal Feature Match(FeatureSource source, FeatureRecord rec)
        {
            if (m_features.Count == 0 || source == null || rec.Values == null)
                return null;
            int idx = Array.FindIndex(source.FieldNames, n => string.Equals(n, m_field, StringComparison.OrdinalIgnoreCase));
            if (idx < 0 || idx >= rec.Values.Length)
                return null;
            string v = Convert.ToString(rec.Values[idx], System.Globalization.CultureInfo.InvariantCulture);
            foreach (Feature f in m_features)
                if (f.Value != null && string.Equals(Convert.ToString(f.Value, System.Globalization.CultureInfo.InvariantCulture), v, StringComparison.OrdinalIgnoreCase))
                    return f;
            return null;
        }
    }

    /// <summary>
    /// One class of a FeatureRenderer.
    /// </summary>
    public class Feature
    {
        private Symbol m_symbol = new Symbol();
        private string m_description = string.Empty;

        internal Feature() { }

        /// <summary>
        /// The field value this feature draws.
        /// </summary>
        public object Value { get; set; }

        public Symbol Symbol
        {
            get { return m_symbol; }
            set { if (value != null) m_symbol = value; }
        }

        public string Description
        {
            get { return m_description; }
            set { m_description = value ?? string.Empty; }
        }

        /// <summary>
        /// The feature is drawn at map scales of at least MinScale (0 = no limit).
        /// </summary>
        public double MinScale { get; set; }

        /// <summary>
        /// The feature is drawn at map scales of at most MaxScale (0 = no limit).
        /// </summary>
        public double MaxScale { get; set; }

        /// <summary>
        /// True when MinScale or MaxScale limits the feature.
        /// </summary>
        public bool IsScaleBased
        {
            get { return MinScale > 0 || MaxScale > 0; }
        }
    }
}
