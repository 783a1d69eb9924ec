/*
 * A background layer for an XYZ tile service given as a URL template. It uses the same Web
 * Mercator system and clamped world extent as the Bing layer. It loads its client script from an
 * embedded web resource and passes the template, URL-encoded, through GetKey. Zoom levels are
 * built lazily from its scale table and cached.
 */
using System.Web;
using System.Web.UI;

namespace AspMap.Web.Extensions
{
  public class OSMLayer : BackgroundLayer
  {

    /// <summary>
    /// Nineteen scales; the first, 295828775.3, is twice Bing's first, so this table starts one
    /// zoom level further out.
    /// </summary>
    internal static double[] scales =
        { 295828775.3, 147914387.6, 73957193.82, 36978596.91,
          18489298.45, 9244649.227, 4622324.614, 2311162.307, 1155581.153,
          577790.5767, 288895.2884, 144447.6442, 72223.82209, 36111.91104,
          18055.95552, 9027.977761, 4513.98888, 2256.99444, 1128.49722 };

    internal CoordSystem m_coordSys;

    internal Rectangle m_fullExtent;

    internal ZoomLevels m_levels;

    internal string m_serviceUrl;

    public OSMLayer(string serviceUrl)
    {
      Init();
      // Every "{" becomes "${", so ".../{z}/{x}/{y}.png" becomes ".../${z}/${x}/${y}.png"; a null
      // serviceUrl throws here.
      m_serviceUrl = serviceUrl.Replace("{", "${");
    }

    #region Methods

    internal void Init()
    {
      m_coordSys = new CoordSystem(CoordSystemCode.PCS_PopularVisualisationMercator);
      CoordSystem geoSys = new CoordSystem();
      geoSys.Code = CoordSystemCode.GCS_WGS84;
      m_fullExtent = m_coordSys.TransformRectangle(geoSys, new Rectangle(-180, 89.9, 180, -89.9));
      m_levels = null;
    }

    internal override string GetServiceName()
    {
      return "xyz";
    }

    internal override string GetClientScriptInclude(ClientScriptManager csm)
    {
      return csm.GetWebResourceUrl(typeof(Web.Map), "aspmapol.js");
    }

    internal override string GetKey()
    {
      // UrlEncode escapes characters such as "/", "$" and "{" in the template.
      return HttpUtility.UrlEncode(m_serviceUrl);
    }

    internal override int GetMapType()
    {
      // Always 0, because this layer has no map-type choice.
      return 0;
    }

    internal override CoordSystem GetCoordinateSystem()
    {
      return m_coordSys;
    }

    internal override Rectangle GetFullExtent()
    {
      return m_fullExtent;
    }

    internal override ZoomLevels GetZoomLevels()
    {
      // Built once from scales, then cached in m_levels.
      ZoomLevels levels = m_levels;
      if (levels != null) return levels;

      levels = CreateZoomLevels(scales);
      m_levels = levels;
      return levels;
    }

    #endregion Methods

  }
}
