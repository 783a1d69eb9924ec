<%@ Page Language="C#" %>
<%@ Register TagPrefix="aspmap" Namespace="AspMap.Web" Assembly="AspMap" %>
<%@ Import Namespace="AspMap" %>
<%@ Import Namespace="AspMap.Web" %>
<script runat="server">
    // With ClientScript="NoScript" the map is an image input: a click posts back and the map runs
    // its current tool on the server. Layers are added on every request; the map keeps extent,
    // zoom level and tool in its view state.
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

    void tools_Changed(object sender, EventArgs e)
    {
        map.MapTool = (MapTool)Enum.Parse(typeof(MapTool), tools.SelectedValue);
    }

    void fullExtent_Click(object sender, EventArgs e)
    {
        map.ZoomFull();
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
</script>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>AspMap example: server-side tools</title>
</head>
<body>
    <form id="form1" runat="server">
        <h3>Server-side tools (no script): click the map to run the selected tool</h3>
        <asp:RadioButtonList id="tools" runat="server" AutoPostBack="true" RepeatDirection="Horizontal"
            OnSelectedIndexChanged="tools_Changed">
            <asp:ListItem Value="ZoomIn" Selected="True">Zoom in</asp:ListItem>
            <asp:ListItem Value="ZoomOut">Zoom out</asp:ListItem>
            <asp:ListItem Value="Pan">Center</asp:ListItem>
            <asp:ListItem Value="InfoTool">Info</asp:ListItem>
        </asp:RadioButtonList>
        <asp:Button id="fullExtent" runat="server" Text="Full extent" OnClick="fullExtent_Click" />
        <br />
        <aspmap:Map id="map" runat="server" Width="600px" Height="400px" BackColor="#E8F0F8"
            ClientScript="NoScript" OnInfoTool="map_InfoTool" />
        <div style="display:flex; gap:12px; align-items:flex-start; margin-top:6px">
            <aspmap:ZoomBar id="zoomBar" runat="server" Map="map" />
            <aspmap:Legend id="legend" runat="server" BackColor="White" />
        </div>
        <p><asp:Label id="info" runat="server" /></p>
        <p><a href="Default.aspx">Client-side tools</a></p>
    </form>
</body>
</html>
