using System.Web;
using System.Web.UI;

namespace AspMap.Web
{
  /// <summary>
  /// A map service drawn by the browser under the map image (see Map.BackgroundLayer). The map
  /// takes the service's zoom levels, coordinate system and full extent.
  /// </summary>
  public abstract class BackgroundLayer
  {
    /// <summary>The service name the client script reads ("bm", "xyz").</summary>
    internal abstract string GetServiceName();

    /// <summary>The URL of the script that draws the service in the browser.</summary>
    internal abstract string GetClientScriptInclude(ClientScriptManager csm);

    internal abstract string GetKey();

    internal abstract int GetMapType();

    internal abstract CoordSystem GetCoordinateSystem();

    internal abstract Rectangle GetFullExtent();

    internal abstract ZoomLevels GetZoomLevels();

    /// <summary>
    /// "https://" when the current request is secure, else "http://".
    /// </summary>
    internal static string GetProtocol()
    {
      HttpContext ctx = HttpContext.Current;
      return ctx != null && ctx.Request.IsSecureConnection ? "https://" : "http://";
    }

    /// <summary>One zoom level per scale, named by its index.</summary>
    internal static ZoomLevels CreateZoomLevels(double[] scales)
    {
      ZoomLevels levels = new ZoomLevels();
      for (int i = 0; i < scales.Length; i++)
        levels.Add(scales[i], i.ToString());
      return levels;
    }
  }
}
