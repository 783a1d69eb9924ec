<%@ Page Language="C#" %>
<%@ Register TagPrefix="aspmap" Namespace="AspMap.Web" Assembly="AspMap" %>
<%@ Import Namespace="AspMap" %>
<%@ Import Namespace="AspMap.Web" %>
<%@ Import Namespace="AspMap.Web.Extensions" %>
<script runat="server">
    // A BingMapsLayer under the map (?type=Road, Aerial, Auto or Hybrid): aspmapclient.js drives
    // the Bing Maps control the page includes. The shapefiles are in WGS84.
    void Page_Load(object sender, EventArgs e)
    {
        map.BackgroundLayer = new BingMapsLayer("YOUR_BING_MAPS_KEY") { MapType = (BingMapsType)Enum.Parse(
            typeof(BingMapsType), Request.QueryString["type"] ?? "Aerial") };
        AspMap.Layer roads = map.AddLayer(MapPath("~/App_Data/roads.shp"));
        roads.CoordinateSystem = new CoordSystem(CoordSystemCode.GCS_WGS84);
        roads.Symbol.LineColor = System.Drawing.Color.Firebrick;
        roads.Symbol.Size = 3;
        if (!IsPostBack)
        {
            map.CenterAt(map.CoordinateSystem.FromWgs84(11, 46));
            map.ZoomLevel = 5;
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
    <title>AspMap example: Bing Maps background layer</title>
</head>
<body>
    <form id="form1" runat="server">
        <h3>Roads over Bing Maps (BingMapsLayer)</h3>
        <asp:RadioButtonList id="tools" runat="server" AutoPostBack="true" RepeatDirection="Horizontal"
            OnSelectedIndexChanged="tools_Changed">
            <asp:ListItem Value="ZoomIn" Selected="True">Zoom in</asp:ListItem>
            <asp:ListItem Value="Pan">Pan</asp:ListItem>
        </asp:RadioButtonList>
        <aspmap:Map id="map" runat="server" Width="600px" Height="400px" BackColor="Transparent" />
    </form>
</body>
</html>
