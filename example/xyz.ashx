<%@ WebHandler Language="C#" Class="XyzTile" %>
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Web;

// A stand-in xyz tile service on this machine: a 256 x 256 PNG per ?z=&x=&y=, in alternating
// colours with a grid line and its z/x/y written in it. libgdiplus text drawing is not safe
// across threads, so the tiles are drawn one at a time.
public class XyzTile : IHttpHandler
{
    private static readonly object s_draw = new object();

    public bool IsReusable { get { return true; } }

    public void ProcessRequest(HttpContext context)
    {
        int z = int.Parse(context.Request["z"]), x = int.Parse(context.Request["x"]), y = int.Parse(context.Request["y"]);
        lock (s_draw)
        using (Bitmap bmp = new Bitmap(256, 256))
        using (Graphics g = Graphics.FromImage(bmp))
        using (System.Drawing.Font font = new System.Drawing.Font(FontFamily.GenericSansSerif, 14))
        using (MemoryStream ms = new MemoryStream())
        {
            g.Clear((x + y) % 2 == 0 ? Color.FromArgb(238, 232, 214) : Color.FromArgb(214, 228, 238));
            g.DrawRectangle(Pens.Gray, 0, 0, 255, 255);
            g.DrawString(z + "/" + x + "/" + y, font, Brushes.DimGray, 8, 8);
            bmp.Save(ms, ImageFormat.Png);
            context.Response.ContentType = "image/png";
            context.Response.Cache.SetCacheability(HttpCacheability.Public);
            context.Response.Cache.SetMaxAge(TimeSpan.FromHours(1));
            context.Response.BinaryWrite(ms.ToArray());
        }
    }
}
