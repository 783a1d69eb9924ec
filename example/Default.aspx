<%@ Page Language="C#" %>
<%@ Register TagPrefix="aspmap" Namespace="AspMap.Web" Assembly="AspMap" %>
<%@ Import Namespace="AspMap" %>
<%@ Import Namespace="AspMap.Web" %>
<script runat="server">
    // Layers are added on every request; the map keeps extent, zoom and tool in its view state.
    void Page_Load(object sender, EventArgs e)
    {
        string data = MapPath("~/App_Data/");

        AspMap.Layer districts = map.AddLayer(data + "districts.shp");
        districts.Symbol.FillColor = System.Drawing.Color.FromArgb(222, 235, 200);
        districts.Symbol.LineColor = System.Drawing.Color.FromArgb(120, 140, 100);

        AspMap.Layer roads = map.AddLayer(data + "roads.shp");
        roads.Symbol.LineColor = System.Drawing.Color.Firebrick;
        roads.Symbol.Size = 3;

        AspMap.Layer towns = map.AddLayer(data + "towns.shp");
        towns.Symbol.FillColor = System.Drawing.Color.RoyalBlue;
        towns.Symbol.Size = 9;

        // Six zoom levels for the zoom bar, from the whole data set, each twice as detailed.
        double full = map.CalculateScale(map.FullExtent.Width, map.MapUnit, (int)map.Width.Value);
        for (int i = 0; i < 6; i++)
        {
            map.ZoomLevels.Add(full / Math.Pow(2, i));
        }

        if (!IsPostBack)
        {
            map.ZoomFull();
        }
    }

    // The legend shows the layers as drawn after this request's events.
    void Page_PreRender(object sender, EventArgs e)
    {
        legend.Populate(map);
    }

    void map_InfoTool(object sender, InfoToolEventArgs e)
    {
        info.Text = string.Format("Clicked at {0:0.0000}, {1:0.0000}", e.Point.X, e.Point.Y);
        Recordset records = map.Identify(e.Point, 5);
        if (records != null && !records.EOF)
        {
            info.Text += ": " + HttpUtility.HtmlEncode(Convert.ToString(records.get_FieldValue(0)));
        }
    }

    // The client tools: each event shows what the map posted, in map coordinates.
    void map_InfoWindowTool(object sender, InfoWindowToolEventArgs e)
    {
        e.InfoWindow = new InfoWindow(e.Point);
        e.InfoWindow.Content = string.Format("<b>Info window</b><br/>{0:0.0000}, {1:0.0000}", e.Point.X, e.Point.Y);
        info.Text = "Info window at " + Xy(e.Point);
    }

    void map_PointTool(object sender, PointToolEventArgs e)
    {
        Marker marker = map.Markers.Add(e.Point);
        marker.Tooltip = "Marker " + map.Markers.Count + " at " + Xy(e.Point);
        info.Text = "Point: marker added at " + Xy(e.Point);
    }

    void map_MarkerClick(object sender, MarkerClickEventArgs e)
    {
        info.Text = "Marker " + (e.Index + 1) + " clicked";
    }

    void map_LineTool(object sender, LineToolEventArgs e)
    {
        info.Text = "Line from " + Xy(e.Line[0]) + " to " + Xy(e.Line[1]);
    }

    void map_PolylineTool(object sender, PolylineToolEventArgs e)
    {
        info.Text = string.Format("Polyline of {0:0.0000} map units", e.Polyline.Length);
    }

    void map_RectangleTool(object sender, RectangleToolEventArgs e)
    {
        info.Text = "Rectangle " + Xy(new AspMap.Point(e.Rectangle.Left, e.Rectangle.Top)) + " - " +
            Xy(new AspMap.Point(e.Rectangle.Right, e.Rectangle.Bottom));
    }

    void map_CircleTool(object sender, CircleToolEventArgs e)
    {
        info.Text = string.Format("Circle of radius {0:0.0000} map units", e.Radius);
    }

    void map_PolygonTool(object sender, PolygonToolEventArgs e)
    {
        info.Text = string.Format("Polygon of {0} vertices", e.Polygon[0].Count);
    }

    static string Xy(AspMap.Point p)
    {
        return string.Format("({0:0.0000}, {1:0.0000})", p.X, p.Y);
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>AspMap example</title>
</head>
<body>
    <form id="form1" runat="server">
        <h3>AspMap example: districts, roads and towns</h3>
        <div style="margin:4px 0">
            <aspmap:MapToolButton id="tbZoomIn" runat="server" Map="map" MapTool="ZoomIn" ImageUrl="images/zoomin.svg" ToolTip="Zoom in" />
            <aspmap:MapToolButton id="tbZoomOut" runat="server" Map="map" MapTool="ZoomOut" ImageUrl="images/zoomout.svg" ToolTip="Zoom out" />
            <aspmap:MapToolButton id="tbZoomExtent" runat="server" Map="map" MapTool="ZoomExtent" ImageUrl="images/center.svg" ToolTip="Center" />
            <aspmap:MapToolButton id="tbPan" runat="server" Map="map" MapTool="Pan" ImageUrl="images/pan.svg" ToolTip="Pan" />
            <aspmap:MapToolButton id="tbInfoTool" runat="server" Map="map" MapTool="InfoTool" ImageUrl="images/info.svg" ToolTip="Info" />
            <aspmap:MapToolButton id="tbInfoWindowTool" runat="server" Map="map" MapTool="InfoWindowTool" ImageUrl="images/infowindow.svg" ToolTip="Info window" />
            <aspmap:MapToolButton id="tbPointTool" runat="server" Map="map" MapTool="PointTool" ImageUrl="images/point.svg" ToolTip="Add a marker" />
            <aspmap:MapToolButton id="tbLineTool" runat="server" Map="map" MapTool="LineTool" ImageUrl="images/line.svg" ToolTip="Line" />
            <aspmap:MapToolButton id="tbPolylineTool" runat="server" Map="map" MapTool="PolylineTool" ImageUrl="images/polyline.svg" ToolTip="Polyline (double-click ends)" />
            <aspmap:MapToolButton id="tbRectangleTool" runat="server" Map="map" MapTool="RectangleTool" ImageUrl="images/rectangle.svg" ToolTip="Rectangle" />
            <aspmap:MapToolButton id="tbCircleTool" runat="server" Map="map" MapTool="CircleTool" ImageUrl="images/circle.svg" ToolTip="Circle" />
            <aspmap:MapToolButton id="tbPolygonTool" runat="server" Map="map" MapTool="PolygonTool" ImageUrl="images/polygon.svg" ToolTip="Polygon (double-click ends)" />
        </div>
        <br />
        <aspmap:Map id="map" runat="server" Width="600px" Height="400px" BackColor="#E8F0F8"
            OnInfoTool="map_InfoTool" OnInfoWindowTool="map_InfoWindowTool" OnPointTool="map_PointTool"
            OnLineTool="map_LineTool" OnPolylineTool="map_PolylineTool" OnRectangleTool="map_RectangleTool"
            OnCircleTool="map_CircleTool" OnPolygonTool="map_PolygonTool" OnMarkerClick="map_MarkerClick" />
        <div style="display:flex; gap:12px; align-items:flex-start; margin-top:6px">
            <aspmap:ZoomBar id="zoomBar" runat="server" Map="map" Position="TopLeft" />
            <aspmap:Legend id="legend" runat="server" BackColor="White" />
        </div>
        <p><asp:Label id="info" runat="server" /></p>
        <p><a href="Animation.aspx">Animation layer</a> | <a href="NoScript.aspx">Server-side tools (no script)</a></p>
    </form>
</body>
</html>
