<%@ Page Language="C#" %>
<%@ Register TagPrefix="aspmap" Namespace="AspMap.Web" Assembly="AspMap" %>
<%@ Import Namespace="AspMap" %>
<%@ Import Namespace="AspMap.Web" %>
<script runat="server">
    // A bus drives round the map: every second the page calls back, RefreshAnimationLayer moves
    // it one step (the step number travels in AnimationLayer.Argument), without a postback.
    void Page_Load(object sender, EventArgs e)
    {
        string data = MapPath("~/App_Data/");
        map.AddLayer(data + "districts.shp").Symbol.FillColor = System.Drawing.Color.FromArgb(222, 235, 200);
        map.AddLayer(data + "roads.shp").Symbol.LineColor = System.Drawing.Color.Firebrick;
        if (!IsPostBack)
        {
            map.ZoomFull();
            ShowBus(0);
        }
    }

    void map_RefreshAnimationLayer(object sender, RefreshAnimationLayerArgs e)
    {
        int step;
        int.TryParse(e.Argument, out step);
        ShowBus(step);
    }

    void ShowBus(int step)
    {
        AspMap.Rectangle full = map.FullExtent;
        Points path = new Points();
        for (int i = Math.Max(0, step - 5); i <= step; i++)
        {
            path.Add(Position(full, i));
        }
        GeoEvent bus = new GeoEvent(Position(full, step), "", 14, 14);
        bus.Label = "Bus, step " + step;
        bus.Tooltip = "<b>Bus</b><br/>step " + step;
        bus.Path = path;
        bus.PathColor = System.Drawing.Color.RoyalBlue;
        bus.PathWidth = 3;
        map.AnimationLayer.CoordinateSystem = map.CoordinateSystem;   // positions in map coordinates
        map.AnimationLayer.Clear();
        map.AnimationLayer.Add(bus);
        map.AnimationLayer.Argument = (step + 1).ToString();
    }

    static AspMap.Point Position(AspMap.Rectangle full, int step)
    {
        double angle = step * Math.PI / 12;
        return new AspMap.Point(full.Center.X + full.Width / 3 * Math.Cos(angle),
            full.Center.Y + full.Height / 3 * Math.Sin(angle));
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>AspMap animation layer</title>
</head>
<body>
    <form id="form1" runat="server">
        <h3>Animation layer: a bus moving without postbacks</h3>
        <aspmap:Map id="map" runat="server" Width="600px" Height="400px" BackColor="#E8F0F8"
            EnableAnimation="true" AnimationInterval="1000" OnRefreshAnimationLayer="map_RefreshAnimationLayer" />
        <p><a href="Default.aspx">Back to the example</a></p>
    </form>
</body>
</html>
