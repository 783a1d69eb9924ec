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

        /// <summary>
        /// The WMS 1.1.1 GetMap URL of a transparent PNG for the map's current extent, image size
        /// and coordinate system (EPSG:4326 when the map's system is unknown).
        /// </summary>
        internal string GetMapUrl(BaseMap baseMap, Map map)
        {
            Rectangle ext = baseMap.Extent;
            CoordSystem crs = baseMap.CoordinateSystem;
            int code = (crs != null && crs.Code > CoordSystemCode.Unknown) ? (int)crs.Code : 4326;
            double[] bbox = { ext.Left, ext.Bottom, ext.Right, ext.Top };

            StringBuilder sb = new StringBuilder(m_url);
            sb.Append(m_url.IndexOf('?') < 0 ? "?" : (m_url.EndsWith("?") || m_url.EndsWith("&") ? "" : "&"));
            sb.Append("SERVICE=WMS&REQUEST=GetMap&VERSION=1.1.1");
            sb.Append("&LAYERS=").Append(Uri.EscapeDataString(m_layers));
            sb.Append("&STYLES=&SRS=EPSG:").Append(code.ToString(CultureInfo.InvariantCulture));
            sb.Append("&BBOX=");
            for (int i = 0; i < 4; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(bbox[i].ToString("R", CultureInfo.InvariantCulture));
            }
            sb.Append("&WIDTH=").Append(((int)map.Width.Value).ToString(CultureInfo.InvariantCulture));
            sb.Append("&HEIGHT=").Append(((int)map.Height.Value).ToString(CultureInfo.InvariantCulture));
            sb.Append("&FORMAT=image%2Fpng&TRANSPARENT=TRUE");
            return sb.ToString();
        }
    }
}
