<%@ Page Language="C#" %>
<%@ Register TagPrefix="aspmap" Namespace="AspMap.Web" Assembly="AspMap" %>
<%@ Import Namespace="AspMap" %>
<%@ Import Namespace="AspMap.Web" %>
<script runat="server">
    // The tile layer is created once for the application; its tiles are drawn by
    // MapImageHandler.axd and kept in ~/tilecache. The map image itself is transparent.
    void Page_Load(object sender, EventArgs e)
    {
        TileLayer tiles = TileLayer.Find("districts");
        if (tiles == null)
        {
            System.IO.Directory.CreateDirectory(MapPath("~/tilecache"));
            tiles = TileLayer.Create("districts", "~/tilecache");
            tiles.TileSize = new System.Drawing.Size(256, 256);
            tiles.TileCacheMode = TileCacheMode.DynamicCache;
            tiles.MaxDynamicCacheSize = 20;
            tiles.EnableClientCache = true;
            string data = MapPath("~/App_Data/");
            AspMap.Layer districts = tiles.Map.AddLayer(data + "districts.shp");
            districts.Symbol.FillColor = System.Drawing.Color.FromArgb(222, 235, 200);
            districts.Symbol.LineColor = System.Drawing.Color.FromArgb(120, 140, 100);
            AspMap.Layer roads = tiles.Map.AddLayer(data + "roads.shp");
            roads.Symbol.LineColor = System.Drawing.Color.Firebrick;
            roads.Symbol.Size = 3;
        }
        map.AddLayer(tiles);
        AspMap.Layer towns = map.AddLayer(MapPath("~/App_Data/towns.shp"));
        towns.Symbol.FillColor = System.Drawing.Color.RoyalBlue;
        towns.Symbol.Size = 9;
        map.FullExtent = tiles.FullExtent;
        if (!IsPostBack)
        {
            map.ZoomFull();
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
    <title>AspMap example: tile layer</title>
</head>
<body>
    <form id="form1" runat="server">
        <h3>Districts and roads as tiles (MapImageHandler.axd, cached in ~/tilecache), towns on the map image</h3>
        <asp:RadioButtonList id="tools" runat="server" AutoPostBack="true" RepeatDirection="Horizontal"
            OnSelectedIndexChanged="tools_Changed">
            <asp:ListItem Value="ZoomIn" Selected="True">Zoom in</asp:ListItem>
            <asp:ListItem Value="ZoomOut">Zoom out</asp:ListItem>
            <asp:ListItem Value="Pan">Center</asp:ListItem>
        </asp:RadioButtonList>
        <aspmap:Map id="map" runat="server" Width="600px" Height="400px" BackColor="Transparent"
            ClientScript="NoScript" style="background-color:#E8F0F8" />
    </form>
</body>
</html>
