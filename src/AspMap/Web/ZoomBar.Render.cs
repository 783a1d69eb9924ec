using System;
using System.Drawing;
using System.Web.UI;

namespace AspMap.Web
{
    public partial class ZoomBar
    {
        //--------------------------------------------------------------------
        /// <summary>
        /// The name of the client-side AspMapZoomBar variable of this zoom bar.
        /// </summary>
        internal string GetClientScriptVar()
        {
            return ClientID + "_zb";
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// Writes the buttons and level images into the zoom bar div (the m_writer field).
        /// Pan buttons form a 3x3 grid (north, west, home, east, south); the bar under it has
        /// zoom in at the top, one image per zoom level (the highest level first, the current
        /// one drawn with the thumb image) and zoom out at the bottom.
        /// </summary>
        private void Render()
        {
            // m_map is set at PreRender (SetMapZoomBar).
            if (!this.DesignMode && m_map == null)
            {
                return;
            }
            Size div = CalcDivSize();
            int top = 0;
            int bw = m_buttonSize.Width, bh = m_buttonSize.Height;
            if (m_showPanButtons)
            {
                int step = (int)Math.Round(m_panPercent);
                int x0 = (div.Width - (bw * 3 + m_indent * 2)) / 2;
                RenderImage("zbnorth.gif", x0 + bw + m_indent, 0, m_buttonSize, "n", step, "Pan north");
                RenderImage("zbwest.gif", x0, bh + m_indent, m_buttonSize, "w", step, "Pan west");
                if (m_showHomeButton)
                {
                    RenderImage("zbhome.gif", x0 + bw + m_indent, bh + m_indent, m_buttonSize, "home", 0, "Full extent");
                }
                RenderImage("zbeast.gif", x0 + (bw + m_indent) * 2, bh + m_indent, m_buttonSize, "e", step, "Pan east");
                RenderImage("zbsouth.gif", x0 + bw + m_indent, (bh + m_indent) * 2, m_buttonSize, "s", step, "Pan south");
                top = (bh + m_indent) * 3;
            }

            int cx = div.Width / 2;
            RenderImage("zbzoomin.gif", cx - bw / 2, top, m_buttonSize, "in", 0, "Zoom in");
            top += bh;
            int count = GetZoomCount();
            if (m_showBar && count > 0)
            {
                int current = GetZoomLevel();
                for (int level = count - 1; level >= 0; level--)
                {
                    if (level == current)
                    {
                        int ty = top + (m_levelSize.Height - m_thumbSize.Height) / 2;
                        RenderImage("zbthumb.gif", cx - m_thumbSize.Width / 2, ty, m_thumbSize, "level", level, "Zoom level " + level);
                    }
                    else
                    {
                        RenderImage("zblevel.gif", cx - m_levelSize.Width / 2, top, m_levelSize, "level", level, "Zoom level " + level);
                    }
                    top += m_levelSize.Height;
                }
            }
            else
            {
                top += m_indent;
            }
            RenderImage("zbzoomout.gif", cx - bw / 2, top, m_buttonSize, "out", 0, "Zoom out");

            RenderScript();
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// Writes one absolutely placed image that calls __doPanZoom(cmd, arg) when clicked.
        /// </summary>
        private void RenderImage(string file, int x, int y, Size size, string cmd, int arg, string title)
        {
            m_writer.AddAttribute(HtmlTextWriterAttribute.Src, GetImageUrl(file));
            m_writer.AddAttribute(HtmlTextWriterAttribute.Alt, title);
            m_writer.AddAttribute(HtmlTextWriterAttribute.Title, title);
            m_writer.AddAttribute(HtmlTextWriterAttribute.Width, size.Width.ToString());
            m_writer.AddAttribute(HtmlTextWriterAttribute.Height, size.Height.ToString());
            string click = GetClickCode(cmd, arg);
            if (click.Length > 0)
            {
                m_writer.AddAttribute(HtmlTextWriterAttribute.Onclick, click + ";return false;");
                m_writer.AddStyleAttribute(HtmlTextWriterStyle.Cursor, "pointer");
            }
            m_writer.AddAttribute("data-zb", cmd == "level" ? "level" + arg : cmd);
            m_writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "absolute");
            m_writer.AddStyleAttribute(HtmlTextWriterStyle.Left, x + "px");
            m_writer.AddStyleAttribute(HtmlTextWriterStyle.Top, y + "px");
            m_writer.AddStyleAttribute("border", "0");
            m_writer.RenderBeginTag(HtmlTextWriterTag.Img);
            m_writer.RenderEndTag();
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// The URL of a zoom bar image: ImagePath/file when ImagePath is set, otherwise the
        /// library's own embedded image.
        /// </summary>
        private string GetImageUrl(string file)
        {
            if (m_imagePath.Length > 0)
            {
                string path = m_imagePath.EndsWith("/") ? m_imagePath + file : m_imagePath + "/" + file;
                return ResolveUrl(path);
            }
            if (Page != null)
            {
                return Page.ClientScript.GetWebResourceUrl(typeof(ZoomBar), file);
            }
            return file;
        }
    }
}
