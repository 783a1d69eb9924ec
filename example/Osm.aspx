<%@ Page Language="C#" %>
<%@ Register TagPrefix="aspmap" Namespace="AspMap.Web" Assembly="AspMap" %>
<%@ Import Namespace="AspMap" %>
<%@ Import Namespace="AspMap.Web" %>
<%@ Import Namespace="AspMap.Web.Extensions" %>
<script runat="server">
    // An OSMLayer under the map: aspmapol.js draws its xyz tiles, here from xyz.ashx on this
    // site. The shapefiles are in WGS84 and drawn in web mercator over the tiles.
    void Page_Load(object sender, EventArgs e)
    {
        map.BackgroundLayer = new OSMLayer(ResolveUrl("~/xyz.ashx") + "?z={z}&x={x}&y={y}");
        CoordSystem wgs84 = new CoordSystem(CoordSystemCode.GCS_WGS84);
        string data = MapPath("~/App_Data/");
        AspMap.Layer roads = map.AddLayer(data + "roads.shp");
        roads.CoordinateSystem = wgs84;
        roads.Symbol.LineColor = System.Drawing.Color.Firebrick;
        roads.Symbol.Size = 3;
        AspMap.Layer towns = map.AddLayer(data + "towns.shp");
        towns.CoordinateSystem = wgs84;
        towns.Symbol.FillColor = System.Drawing.Color.RoyalBlue;
        towns.Symbol.Size = 9;
        if (!IsPostBack)
        {
            map.CenterAt(map.CoordinateSystem.FromWgs84(11, 46));
            map.ZoomLevel = 7;
        }
    }

    void tools_Changed(object sender, EventArgs e)
    {
        map.MapTool = (MapTool)Enum.Parse(typeof(MapTool), tools.SelectedValue);
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>AspMap example: OSM background layer</title>
</head>
<body>
    <form id="form1" runat="server">
        <h3>Roads and towns over xyz tiles (OSMLayer, tiles from xyz.ashx)</h3>
        <asp:RadioButtonList id="tools" runat="server" AutoPostBack="true" RepeatDirection="Horizontal"
            OnSelectedIndexChanged="tools_Changed">
            <asp:ListItem Value="ZoomIn" Selected="True">Zoom in</asp:ListItem>
            <asp:ListItem Value="ZoomOut">Zoom out</asp:ListItem>
            <asp:ListItem Value="Pan">Center</asp:ListItem>
        </asp:RadioButtonList>
        <aspmap:Map id="map" runat="server" Width="600px" Height="400px" BackColor="Transparent" />
    </form>
</body>
</html>
