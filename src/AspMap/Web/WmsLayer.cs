using System;
using System.Globalization;
using System.Text;

namespace AspMap.Web
{
    /// <summary>
    /// A layer of a WMS server, shown as an image over the map. Add it with Map.AddLayer.
    /// </summary>
    public class WmsLayer
    {
        private string m_url;
        private string m_layers;
        private string m_styles = String.Empty;
        private string m_format = "image/png";
        private string m_version = "1.1.1";
        private bool m_transparent = true;

        /// <summary>
        /// Creates a WMS layer.
        /// </summary>
        /// <param name="url">The URL of the WMS server (it may carry its own query).</param>
        /// <param name="layers">Comma-separated names of the server's layers.</param>
        public WmsLayer(string url, string layers)
        {
            if (String.IsNullOrEmpty(url))
            {
                throw new ArgumentNullException("url");
            }
            m_url = url;
            m_layers = layers ?? String.Empty;
        }

        /// <summary>The URL of the WMS server.</summary>
        public string Url { get { return m_url; } set { m_url = value; } }

        /// <summary>Comma-separated layer names (LAYERS).</summary>
        public string Layers { get { return m_layers; } set { m_layers = value ?? String.Empty; } }

        /// <summary>Comma-separated style names (STYLES).</summary>
        public string Styles { get { return m_styles; } set { m_styles = value ?? String.Empty; } }

        /// <summary>The image MIME type (FORMAT), image/png by default.</summary>
        public string Format { get { return m_format; } set { m_format = value; } }

        /// <summary>The WMS version, 1.1.1 by default.</summary>
        public string Version { get { return m_version; } set { m_version = value; } }

        /// <summary>Whether to ask for a transparent image (TRANSPARENT).</summary>
        public bool Transparent { get { return m_transparent; } set { m_transparent = value; } }

        /// <summary>
        /// The GetMap URL for the map's current extent, image size and coordinate system
        /// (EPSG:4326 when the map's system is unknown).
        /// </summary>
        internal string GetMapUrl(BaseMap baseMap, Map map)
        {
            Rectangle ext = baseMap.Extent;
            CoordSystem crs = baseMap.CoordinateSystem;
            int code = (crs != null && crs.Code > CoordSystemCode.Unknown) ? (int)crs.Code : 4326;
            bool v13 = m_version.StartsWith("1.3");
            double[] bbox = { ext.Left, ext.Bottom, ext.Right, ext.Top };
            if (v13 && code == 4326)
            {
                bbox = new double[] { ext.Bottom, ext.Left, ext.Top, ext.Right };
            }

            StringBuilder sb = new StringBuilder(m_url);
            sb.Append(m_url.IndexOf('?') < 0 ? "?" : (m_url.EndsWith("?") || m_url.EndsWith("&") ? "" : "&"));
            sb.Append("SERVICE=WMS&REQUEST=GetMap&VERSION=").Append(Uri.EscapeDataString(m_version));
            sb.Append("&LAYERS=").Append(Uri.EscapeDataString(m_layers));
            sb.Append("&STYLES=").Append(Uri.EscapeDataString(m_styles));
            sb.Append(v13 ? "&CRS=EPSG:" : "&SRS=EPSG:").Append(code.ToString(CultureInfo.InvariantCulture));
            sb.Append("&BBOX=");
            for (int i = 0; i < 4; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(bbox[i].ToString("R", CultureInfo.InvariantCulture));
            }
            sb.Append("&WIDTH=").Append(((int)map.Width.Value).ToString(CultureInfo.InvariantCulture));
            sb.Append("&HEIGHT=").Append(((int)map.Height.Value).ToString(CultureInfo.InvariantCulture));
            sb.Append("&FORMAT=").Append(Uri.EscapeDataString(m_format));
            sb.Append("&TRANSPARENT=").Append(m_transparent ? "TRUE" : "FALSE");
            return sb.ToString();
        }
    }
}
