using System;

namespace AspMap.Web
{
    /// <summary>
    /// The map tools. ZoomIn…PolygonTool are contiguous; NoTool is below every tool, and the Api*
    /// commands of the client-side API come after the tools. The client script posts the numbers.
    /// </summary>
    public enum MapTool
    {
        NoTool = 0,
        ZoomIn = 1,
        ZoomOut = 2,
        ZoomExtent = 3,
        Pan = 4,
        InfoTool = 5,
        InfoWindowTool = 6,
        PointTool = 7,
        LineTool = 8,
        PolylineTool = 9,
        RectangleTool = 10,
        CircleTool = 11,
        PolygonTool = 12,

        ApiZoomToExtent = 100,
        ApiPanTo = 101,
        ApiZoomIn = 102,
        ApiZoomOut = 103,
        ApiSetZoomLevel = 104,
        ApiCenterAt = 105,
        ApiSetMapScale = 106,
        ApiCenterAndZoom = 107,
        ApiSetCenterAndScale = 108,
        ApiResizeMap = 109
    }

    /// <summary>
    /// How the shapes of the drawing tools look on the client.
    /// </summary>
    public class MapToolShape
    {
        private System.Drawing.Color m_lineColor = System.Drawing.Color.Red;
        private int m_lineWidth = 2;

        /// <summary>The line color of the tool shape.</summary>
        public System.Drawing.Color LineColor
        {
            get { return m_lineColor; }
            set { m_lineColor = value; }
        }

        /// <summary>The line width of the tool shape in pixels.</summary>
        public int LineWidth
        {
            get { return m_lineWidth; }
            set { m_lineWidth = value; }
        }
    }

    /// <summary>Whether the map runs client-side script.</summary>
    public enum ClientScriptType
    {
        JavaScript = 0,
        NoScript = 1
    }

    /// <summary>The coordinates the client-side API takes.</summary>
    public enum ClientCoordinateType
    {
        ProviderCoordinates = 0,
        LongitudeLatitude = 1
    }

    /// <summary>What a callback asks of the map.</summary>
    public enum CallbackCommand
    {
        None = 0,
        Animation = 1,
        AnimationUpdateMap = 2
    }

    /// <summary>The map centre and pixel size handed to the client script.</summary>
    public struct CenterCoordInfo
    {
        public double longitude;
        public double latitude;
        public double x;
        public double y;
        public double degreesPerPixel;
        public double unitsPerPixel;
    }

    /// <summary>Where the zoom bar sits over the map.</summary>
    public enum ZoomBarPosition
    {
        NotSet = 0,
        TopLeft = 1,
        TopRight = 2,
        BottomLeft = 3,
        BottomRight = 4
    }

    /// <summary>The kind of a WMS request.</summary>
    public enum WmsRequestType
    {
        Unknown = 0,
        GetCapabilities = 1,
        GetMap = 2
    }

    /// <summary>How a tile layer caches its tiles on the server.</summary>
    public enum TileCacheMode
    {
        NoCache = 0,
        DynamicCache = 1,
        StaticCache = 2
    }
}
