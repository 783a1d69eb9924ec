/*
 * A background layer that supplies the Bing Maps settings through the BackgroundLayer hooks: a
 * service name, a script URL built on GetProtocol(), an optional key, and the map type as an int.
 * It uses a Web Mercator coordinate system and a full extent projected from a WGS84 world
 * rectangle. Zoom levels are built from the scale table on first request and then cached.
 */
using System.Web.UI;

namespace AspMap.Web.Extensions
{
  public class BingMapsLayer : BackgroundLayer
  {

    /// <summary>
    /// Eighteen scales, each half of the one before, for example 147914387.6 / 2 = 73957193.8;
    /// CreateZoomLevels turns them into levels 0 to 17.
    /// </summary>
    internal static double[] scales =
        { 147914387.6, 73957193.82, 36978596.91,
          18489298.45, 9244649.227, 4622324.614, 2311162.307, 1155581.153,
          577790.5767, 288895.2884, 144447.6442, 72223.82209, 36111.91104,
          18055.95552, 9027.977761, 4513.98888, 2256.99444,1128.49722 };

    internal BingMapsType m_type;

    internal CoordSystem m_coordSys;

    internal Rectangle m_fullExtent;

    internal ZoomLevels m_levels;

    internal string m_key;

    /// <summary>
    /// Init runs first because it resets m_key to null; assigning the key afterwards keeps it.
    /// </summary>
    public BingMapsLayer(string key)
    {
      Init();
      m_key = key;
    }

    public BingMapsLayer()
    {
      Init();
    }

    public BingMapsType MapType
    {
      set
      {
        m_type = value;
      }
      get
      {
        return m_type;
      }
    }

    #region Methods

    internal void Init()
    {
      m_key = null;
      m_type = BingMapsType.Road;
      m_coordSys = new CoordSystem(CoordSystemCode.PCS_PopularVisualisationMercator);
      CoordSystem geoSys = new CoordSystem();
      geoSys.Code = CoordSystemCode.GCS_WGS84;
      // Web Mercator maps ±90° latitude to infinite y, so the world rectangle stops at ±89.9°
      // before it is transformed.
      m_fullExtent = m_coordSys.TransformRectangle(geoSys, new Rectangle(-180, 89.9, 180, -89.9));
      m_levels = null;
    }

    internal override string GetServiceName()
    {
      return "bm";
    }

    internal override string GetClientScriptInclude(ClientScriptManager csm)
    {
      return GetProtocol() + "www.bing.com/api/maps/mapcontrol";
    }

    internal override string GetKey()
    {
      return m_key;
    }

    internal override int GetMapType()
    {
      // Sends the enum ordinal: Road 0, Aerial 1, Auto 2, Hybrid 3.
      return (int)m_type;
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
      // The first call builds levels from scales and stores them in m_levels; later calls return
      // that same instance.
      ZoomLevels levels = m_levels;
      if (levels != null) return levels;

      levels = CreateZoomLevels(scales);
      m_levels = levels;
      return levels;
    }

    #endregion Methods

  }
}
