<%@ Page Language="C#" %>
<%@ Register TagPrefix="aspmap" Namespace="AspMap.Web" Assembly="AspMap" %>
<%@ Import Namespace="AspMap" %>
<%@ Import Namespace="AspMap.Web" %>
<script runat="server">
    // The page is a WMS server for the map "source" (Wms.aspx?SERVICE=WMS&REQUEST=GetCapabilities,
    // ...&REQUEST=GetMap&LAYERS=AspMap&SRS=EPSG:4326&BBOX=...&WIDTH=...&HEIGHT=...&FORMAT=image/png).
    // Without a WMS request it shows the map "viewer", whose only layer is a WmsLayer of this page.
    void Page_Load(object sender, EventArgs e)
    {
        string data = MapPath("~/App_Data/");
        source.CoordinateSystem = CoordSystem.WGS1984;
        source.AddLayer(data + "districts.shp").Symbol.FillColor = System.Drawing.Color.FromArgb(222, 235, 200);
        AspMap.Layer roads = source.AddLayer(data + "roads.shp");
        roads.Symbol.LineColor = System.Drawing.Color.Firebrick;
        roads.Symbol.Size = 3;
        source.AddLayer(data + "towns.shp").Symbol.Size = 9;

        if (wms.IsWmsRequest)
        {
            wms.ProcessRequest(source);
            Response.End();
            return;
        }

        viewer.CoordinateSystem = CoordSystem.WGS1984;
        viewer.AddLayer(new WmsLayer(Request.Url.GetLeftPart(UriPartial.Path), "AspMap"));
        if (!IsPostBack)
        {
            source.ZoomFull();
            viewer.Extent = source.FullExtent;
        }
        capabilities.NavigateUrl = "Wms.aspx?SERVICE=WMS&REQUEST=GetCapabilities";
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>AspMap WMS example</title>
</head>
<body>
    <form id="form1" runat="server">
        <h3>AspMap WMS example</h3>
        <aspmap:WmsService id="wms" runat="server" Title="AspMap" Abstract="Districts, roads and towns" MaxWidth="1024" MaxHeight="1024" />
        <p><asp:HyperLink id="capabilities" runat="server" Text="GetCapabilities" /></p>
        <p>A map whose only layer is a WmsLayer of this page:</p>
        <%-- The WMS image lies under the map image, so the viewer's own image is transparent. --%>
        <aspmap:Map id="viewer" runat="server" Width="500px" Height="400px" BackColor="Transparent" ClientScript="NoScript" />
        <%-- The map the service draws; it is not shown on the page. --%>
        <asp:PlaceHolder id="hidden" runat="server" Visible="false">
            <aspmap:Map id="source" runat="server" Width="500px" Height="400px" />
        </asp:PlaceHolder>
    </form>
</body>
</html>
