/*
 * Turns the query string of the current HTTP request into fields of WmsService. ParseWmsRequest
 * runs first: it decides whether the request is a WMS GetCapabilities or GetMap call and stores
 * its type and version. ParseGetMap then reads the GetMap parameters into the SRS code, bounding
 * box, image size, format, transparency and background colour, and throws ArgumentException at the
 * first bad value. It uses the stored version to decide whether EPSG:4326 bounds arrive in
 * latitude/longitude order. Both methods get the query through GetQuery, which gives null outside
 * a request.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Web;

namespace AspMap.Web
{
    public partial class WmsService
    {
        //--------------------------------------------------------------------
        /// <summary>
        /// The query of the current request (null outside a request).
        /// </summary>
        private static NameValueCollection GetQuery()
        {
            HttpContext context = HttpContext.Current;
            return context == null ? null : context.Request.QueryString;
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// Reads SERVICE, REQUEST and VERSION of the current request. Returns true for a WMS
        /// GetCapabilities or GetMap request (SERVICE, when given, must be WMS) and remembers
        /// its type for ProcessRequest.
        /// </summary>
        private bool ParseWmsRequest()
        {
            // Both fields are reset first, so a false return never leaves the type of an earlier
            // request in place.
            m_isParsed = false;
            m_requestType = WmsRequestType.Unknown;
            NameValueCollection query = GetQuery();
            if (query == null)
            {
                return false;
            }
            string service = query["SERVICE"];
            // An absent or empty SERVICE is accepted; only a value other than WMS in any case
            // rejects the request, e.g. SERVICE=WFS gives false.
            if (!String.IsNullOrEmpty(service) && !String.Equals(service, "WMS", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // The value is trimmed and lowercased, so "GetMap" and " GETMAP " both match; the
            // short forms "map" and "capabilities" are accepted as well.
            string request = (query["REQUEST"] ?? String.Empty).Trim().ToLowerInvariant();
            switch (request)
            {
                case "getcapabilities":
                case "capabilities":
                    m_requestType = WmsRequestType.GetCapabilities;
                    break;
                case "getmap":
                case "map":
                    m_requestType = WmsRequestType.GetMap;
                    break;
                default:
                    return false;
            }
            // VERSION is used first, then WMTVER, then 1.1.1. The value is not validated;
            // ParseGetMap only checks whether it starts with "1.3".
            m_version = query["VERSION"] ?? query["WMTVER"] ?? "1.1.1";
            m_isParsed = true;
            return true;
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// Reads the GetMap parameters LAYERS, BBOX, SRS (CRS in 1.3.0), WIDTH, HEIGHT, FORMAT,
        /// TRANSPARENT and BGCOLOR; throws ArgumentException on a missing or invalid one.
        /// </summary>
        private void ParseGetMap()
        {
            NameValueCollection query = GetQuery();
            if (query == null)
            {
                throw new InvalidOperationException("No current request.");
            }
            // LAYERS is only checked for presence here; its names are not split or looked up.
            if (String.IsNullOrEmpty(query["LAYERS"]))
            {
                throw new ArgumentException("LAYERS is missing.");
            }

            // SRS: "EPSG:code"; CRS:84 is WGS84 in longitude/latitude order.
            string srs = query["SRS"] ?? query["CRS"];
            bool swapAxes = false;
            // m_srs stays 0 when neither SRS nor CRS is given.
            m_srs = 0;
            if (!String.IsNullOrEmpty(srs))
            {
                srs = srs.Trim().ToUpperInvariant();
                if (srs == "CRS:84")
                {
                    // CRS:84 maps to 4326 but leaves swapAxes false, because its bounds are
                    // already in longitude/latitude order.
                    m_srs = 4326;
                }
                else if (srs.StartsWith("EPSG:") && Int32.TryParse(srs.Substring(5), NumberStyles.Integer, CultureInfo.InvariantCulture, out m_srs))
                {
                    // WMS 1.3.0 gives EPSG:4326 bounds in latitude/longitude order.
                    swapAxes = m_srs == 4326 && m_version.StartsWith("1.3");
                }
                else
                {
                    // A failed TryParse has already set m_srs to 0 before this throw.
                    throw new ArgumentException("Invalid SRS: " + srs);
                }
            }

            // BBOX: minx,miny,maxx,maxy.
            m_bbox = null;
            // Without BBOX, m_bbox stays null and no error is raised.
            string bbox = query["BBOX"];
            if (!String.IsNullOrEmpty(bbox))
            {
                string[] parts = bbox.Split(',');
                double[] v = new double[4];
                // Exactly four comma-separated numbers are needed; NumberStyles.Float allows
                // spaces around each one.
                if (parts.Length != 4)
                {
                    throw new ArgumentException("Invalid BBOX: " + bbox);
                }
                for (int i = 0; i < 4; i++)
                {
                    if (!Double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]))
                    {
                        throw new ArgumentException("Invalid BBOX: " + bbox);
                    }
                }
                if (swapAxes)
                {
                    // For example, VERSION=1.3.0 with EPSG:4326 and BBOX=40,-75,41,-74 gives v =
                    // -75,40,-74,41.
                    v = new double[] { v[1], v[0], v[3], v[2] };
                }
                // The check runs after the swap, so it compares true x and y; a box with zero
                // width or height is rejected too.
                if (v[0] >= v[2] || v[1] >= v[3])
                {
                    throw new ArgumentException("Invalid BBOX: " + bbox);
                }
                // The arguments are passed as minx, maxy, maxx, miny, with the top edge second.
                m_bbox = new Rectangle(v[0], v[3], v[2], v[1]);
            }

            // A missing WIDTH or HEIGHT throws as well, because TryParse fails on null.
            m_width = ParseSize(query["WIDTH"], "WIDTH", m_MaxWidth);
            m_height = ParseSize(query["HEIGHT"], "HEIGHT", m_MaxHeight);

            // Without FORMAT, PNG is used. Matching is by substring in the order png, jpeg/jpg,
            // gif, bmp, so "image/png; mode=8bit" selects PNG.
            string format = (query["FORMAT"] ?? "image/png").Trim().ToLowerInvariant();
            if (format.Contains("png"))
            {
                m_imageFormat = ImageFormat.Png;
                m_contentType = "image/png";
            }
            else if (format.Contains("jpeg") || format.Contains("jpg"))
            {
                m_imageFormat = ImageFormat.Jpeg;
                m_contentType = "image/jpeg";
            }
            else if (format.Contains("gif"))
            {
                m_imageFormat = ImageFormat.Gif;
                m_contentType = "image/gif";
            }
            else if (format.Contains("bmp"))
            {
                m_imageFormat = ImageFormat.Bmp;
                m_contentType = "image/bmp";
            }
            else
            {
                throw new ArgumentException("Unsupported FORMAT: " + format);
            }

            // Only "TRUE" in any case turns transparency on; "1" or "yes" leave it off.
            m_isTransp = String.Equals((query["TRANSPARENT"] ?? String.Empty).Trim(), "TRUE", StringComparison.OrdinalIgnoreCase);

            // BGCOLOR: 0xRRGGBB.
            m_bgColor = System.Drawing.Color.Empty;
            // Without BGCOLOR, m_bgColor stays Color.Empty.
            string bg = query["BGCOLOR"];
            if (!String.IsNullOrEmpty(bg))
            {
                bg = bg.Trim();
                if (bg.StartsWith("0x", StringComparison.OrdinalIgnoreCase) || bg.StartsWith("#"))
                {
                    // Drops a "#" or "0x" prefix, e.g. "0xFF8800" becomes "FF8800".
                    bg = bg.Substring(bg[0] == '#' ? 1 : 2);
                }
                int rgb;
                // Exactly six hex digits are required, so a short form such as "FFF" is rejected.
                if (bg.Length != 6 || !Int32.TryParse(bg, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb))
                {
                    throw new ArgumentException("Invalid BGCOLOR: " + query["BGCOLOR"]);
                }
                // For example, FF8800 gives R 255, G 136, B 0, fully opaque.
                m_bgColor = System.Drawing.Color.FromArgb(255, (rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
            }
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// A WIDTH or HEIGHT value: a whole number from 1 to max.
        /// </summary>
        private static int ParseSize(string value, string name, int max)
        {
            int size;
            // For example, with max 2048 the values "0", "4000" and "abc" all throw the same
            // message.
            if (!Int32.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out size) || size < 1 || size > max)
            {
                throw new ArgumentException(String.Format("{0} must be from 1 to {1}.", name, max));
            }
            return size;
        }

        /// <summary>
        /// This initial value is what ParseGetMap sees if it runs before any ParseWmsRequest.
        /// </summary>
        private string m_version = "1.1.1";
    }
}
