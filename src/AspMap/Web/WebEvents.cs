using System;

namespace AspMap.Web
{
    public delegate void PointToolEventHandler(object sender, PointToolEventArgs e);
    public delegate void InfoToolEventHandler(object sender, InfoToolEventArgs e);
    public delegate void InfoWindowToolEventHandler(object sender, InfoWindowToolEventArgs e);
    public delegate void LineToolEventHandler(object sender, LineToolEventArgs e);
    public delegate void PolylineToolEventHandler(object sender, PolylineToolEventArgs e);
    public delegate void RectangleToolEventHandler(object sender, RectangleToolEventArgs e);
    public delegate void CircleToolEventHandler(object sender, CircleToolEventArgs e);
    public delegate void PolygonToolEventHandler(object sender, PolygonToolEventArgs e);
    public delegate void RefreshAnimationLayerHandler(object sender, RefreshAnimationLayerArgs e);
    public delegate void MarkerClickEventHandler(object sender, MarkerClickEventArgs e);
    public delegate void HotspotClickEventHandler(object sender, HotspotClickEventArgs e);

    /// <summary>Base of the tool events: the tool argument set on the client.</summary>
    public class ToolEventArgs : EventArgs
    {
        private string m_argument;

        public ToolEventArgs(string argument)
        {
            m_argument = argument;
        }

        /// <summary>The argument of the tool button (or of the API call).</summary>
        public string Argument
        {
            get { return m_argument; }
        }
    }

    /// <summary>A click at a point of the map (map coordinates).</summary>
    public class PointToolEventArgs : ToolEventArgs
    {
        private Point m_point;

        public PointToolEventArgs(Point point, string argument) : base(argument)
        {
            m_point = point;
        }

        public Point Point
        {
            get { return m_point; }
        }
    }

    /// <summary>A request for information at a point of the map.</summary>
    public class InfoToolEventArgs : PointToolEventArgs
    {
        public InfoToolEventArgs(Point point, string argument) : base(point, argument)
        {
        }
    }

    /// <summary>A request for information in a popup window; the handler sets InfoWindow.</summary>
    public class InfoWindowToolEventArgs : PointToolEventArgs
    {
        private InfoWindow m_infoWindow;

        public InfoWindowToolEventArgs(Point point, string argument) : base(point, argument)
        {
        }

        /// <summary>The window to show at the point; null shows none.</summary>
        public InfoWindow InfoWindow
        {
            get { return m_infoWindow; }
            set { m_infoWindow = value; }
        }
    }

    /// <summary>A line drawn on the map (two points, map coordinates).</summary>
    public class LineToolEventArgs : ToolEventArgs
    {
        private Points m_line;

        public LineToolEventArgs(Points line, string argument) : base(argument)
        {
            m_line = line;
        }

        public Points Line
        {
            get { return m_line; }
        }
    }

    /// <summary>A polyline drawn on the map.</summary>
    public class PolylineToolEventArgs : ToolEventArgs
    {
        private Polyline m_polyline;

        public PolylineToolEventArgs(Polyline polyline, string argument) : base(argument)
        {
            m_polyline = polyline;
        }

        public Polyline Polyline
        {
            get { return m_polyline; }
        }
    }

    /// <summary>A rectangle drawn on the map.</summary>
    public class RectangleToolEventArgs : ToolEventArgs
    {
        private Rectangle m_rectangle;

        public RectangleToolEventArgs(Rectangle rectangle, string argument) : base(argument)
        {
            m_rectangle = rectangle;
        }

        public Rectangle Rectangle
        {
            get { return m_rectangle; }
        }
    }

    /// <summary>A circle drawn on the map: its shape and radius in map units.</summary>
    public class CircleToolEventArgs : ToolEventArgs
    {
        private Shape m_circle;
        private double m_radius;

        public CircleToolEventArgs(Shape circle, double radius, string argument) : base(argument)
        {
            m_circle = circle;
            m_radius = radius;
        }

        public Shape Circle
        {
            get { return m_circle; }
        }

        public double Radius
        {
            get { return m_radius; }
        }
    }

    /// <summary>A polygon drawn on the map.</summary>
    public class PolygonToolEventArgs : ToolEventArgs
    {
        private Polygon m_polygon;

        public PolygonToolEventArgs(Polygon polygon, string argument) : base(argument)
        {
            m_polygon = polygon;
        }

        public Polygon Polygon
        {
            get { return m_polygon; }
        }
    }

    /// <summary>A refresh of the animation layer; set NeedRefreshMap to redraw the map image too.</summary>
    public class RefreshAnimationLayerArgs : EventArgs
    {
        private string m_argument;
        private bool m_needRefreshMap;

        public RefreshAnimationLayerArgs(string argument)
        {
            m_argument = argument;
        }

        /// <summary>The argument sent by the client script.</summary>
        public string Argument
        {
            get { return m_argument; }
        }

        public bool NeedRefreshMap
        {
            get { return m_needRefreshMap; }
            set { m_needRefreshMap = value; }
        }
    }

    /// <summary>A click on a marker: its index in Map.Markers.</summary>
    public class MarkerClickEventArgs : EventArgs
    {
        private int m_index;

        public MarkerClickEventArgs(int index)
        {
            m_index = index;
        }

        public int Index
        {
            get { return m_index; }
        }
    }

    /// <summary>A click on a hotspot: the argument the hotspot was added with.</summary>
    public class HotspotClickEventArgs : EventArgs
    {
        private string m_argument;

        public HotspotClickEventArgs(string argument)
        {
            m_argument = argument;
        }

        public string Argument
        {
            get { return m_argument; }
        }
    }
}
