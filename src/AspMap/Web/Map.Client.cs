using System;
using System.IO;
using System.Text;
using System.Globalization;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace AspMap.Web
{
    /// <summary>
    /// The client-side half of the Map control: the script start-up, tooltips, markers, the info
    /// window and the animation callback.
    /// </summary>
    public partial class Map
    {
        /// <summary>
        /// Starts the client script of this map (aspmapclient.js) and, with EnableAnimation, its
        /// timer calling back every AnimationInterval ms.
        /// </summary>
        private void RegisterAjaxScript()
        {
            if (!RenderClientSideUI || IsDesignMode)
            {
                return;
            }

            string callback = "null";
            if (m_enableAnimation && m_AnimationInterval > 0)
            {
                callback = "function(arg,ctx){" + Page.ClientScript.GetCallbackEventReference(
                    this, "arg", "__aspmapAnimDone", "ctx", "__aspmapAnimError", true) + ";}";
            }

            string arg = m_AnimationLayer != null ? m_AnimationLayer.Argument : string.Empty;
            Page.ClientScript.RegisterStartupScript(typeof(Map), ClientID + "_init", string.Format(
                CultureInfo.InvariantCulture, "__aspmapInit('{0}',{1},{2},{3});\n",
                ClientID, callback, m_AnimationInterval, JsString(arg)), true);
        }

        /// <summary>
        /// Opens the InfoWindow an InfoWindowTool handler set, at its location.
        /// </summary>
        private void RegisterInfoCacheDiv()
        {
            InfoWindow info = m_infoWindow;
            if (info == null || info.Location == null || !RenderClientSideUI)
            {
                return;
            }

            Point p = FromMapPoint(info.Location);
            Page.ClientScript.RegisterStartupScript(typeof(Map), InfoDivID, string.Format(
                CultureInfo.InvariantCulture, "__aspmapInfoWindow('{0}',{1},{2},{3},{4});\n",
                ClientID, (int)p.X, (int)p.Y, JsString(info.Content), info.Width), true);
        }

        /// <summary>
        /// With EnableZoomAnimation, the client scales the map image toward the new view while a
        /// zoom posts back.
        /// </summary>
        private void RegisterZoomInOutGifs()
        {
            if (m_enableZoomAnim && RenderClientSideUI && !IsDesignMode)
            {
                Page.ClientScript.RegisterStartupScript(typeof(Map), ClientID + "_zanim",
                    "__aspmapZoomAnimation('" + ClientID + "');\n", true);
            }
        }

        /// <summary>The id of the page's one tooltip div.</summary>
        internal string GetTooltipId()
        {
            return "__aspmapTooltip";
        }

        /// <summary>The tooltip div, hidden until the mouse is over a hotspot, marker or event.</summary>
        internal string GetTooltipDiv()
        {
            StringWriter sw = new StringWriter(CultureInfo.InvariantCulture);
            HtmlTextWriter writer = new HtmlTextWriter(sw);
            writer.AddAttribute(HtmlTextWriterAttribute.Id, GetTooltipId());
            writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "fixed");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Visibility, "hidden");
            writer.AddStyleAttribute(HtmlTextWriterStyle.ZIndex, "1000");
            if (m_tooltipStyle.IsEmpty)
            {
                writer.AddStyleAttribute("background", "#ffffe1");
                writer.AddStyleAttribute("border", "1px solid #767676");
                writer.AddStyleAttribute("padding", "2px 4px");
                writer.AddStyleAttribute("font", "12px sans-serif");
            }
            else
            {
                m_tooltipStyle.AddAttributesToRender(writer);
            }
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            writer.RenderEndTag();
            return sw.ToString();
        }

        /// <summary>
        /// Writes a marker centred on x, y; a click posts back "MC" + markerIndex (MarkerClick).
        /// </summary>
        internal void RenderMarker(HtmlTextWriter writer, Marker marker, int markerIndex,
            int x, int y, string tooltipId, int renderIndex)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID + "_mk" + renderIndex);
            writer.AddAttribute(HtmlTextWriterAttribute.Onclick,
                Page.ClientScript.GetPostBackEventReference(this, "MC" + markerIndex) + ";return false;");
            AddTooltipAttributes(writer, tooltipId, marker.Tooltip);
            RenderSymbol(writer, x, y, marker.ImageUrl, marker.ImageWidth, marker.ImageHeight, null, "410");
        }

        /// <summary>
        /// Runs the animation refresh a client callback asks for (RefreshAnimationLayer with the
        /// posted animation argument).
        /// </summary>
        public void RaiseCallbackEvent(string eventArgument)
        {
            DoAnimation();
        }

        /// <summary>
        /// Answers "image URL (empty unless NeedRefreshMap) \n escaped AnimationLayer.Argument \n
        /// the animation layer's markup".
        /// </summary>
        public string GetCallbackResult()
        {
            StringWriter sw = new StringWriter(CultureInfo.InvariantCulture);
            RenderAnimationContent(new HtmlTextWriter(sw), Extent);
            string url = m_callbackCommand == CallbackCommand.AnimationUpdateMap ? GetImageLink() : string.Empty;
            string arg = m_AnimationLayer != null ? m_AnimationLayer.Argument : string.Empty;
            return url + "\n" + Uri.EscapeDataString(arg) + "\n" + sw.ToString();
        }

        /// <summary>
        /// Writes an image (or, without an image URL, a round dot) centred on x, y, with the
        /// attributes already added to the writer.
        /// </summary>
        internal static void RenderSymbol(HtmlTextWriter writer, int x, int y, string imageUrl,
            int width, int height, Style style, string zIndex)
        {
            if (string.IsNullOrEmpty(imageUrl))
            {
                width = height = Math.Max(Math.Min(width, height), 8);
            }
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "aspmapitem");
            if (style != null)
            {
                style.AddAttributesToRender(writer);
            }
            writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "absolute");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Left, (x - width / 2) + "px");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Top, (y - height / 2) + "px");
            if (width > 0 && height > 0)
            {
                writer.AddStyleAttribute(HtmlTextWriterStyle.Width, width + "px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Height, height + "px");
            }
            writer.AddStyleAttribute(HtmlTextWriterStyle.Cursor, "pointer");
            writer.AddStyleAttribute(HtmlTextWriterStyle.ZIndex, zIndex);
            if (string.IsNullOrEmpty(imageUrl))
            {
                writer.AddStyleAttribute("box-sizing", "border-box");
                writer.AddStyleAttribute("border-radius", "50%");
                writer.AddStyleAttribute("border", "2px solid #fff");
                writer.AddStyleAttribute("background", "#d22");
                writer.RenderBeginTag(HtmlTextWriterTag.Div);
            }
            else
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Src, imageUrl);
                writer.AddAttribute(HtmlTextWriterAttribute.Alt, string.Empty);
                writer.RenderBeginTag(HtmlTextWriterTag.Img);
            }
            writer.RenderEndTag();
        }

        /// <summary>Adds the mouse handlers showing text (HTML) in the page's tooltip div.</summary>
        internal static void AddTooltipAttributes(HtmlTextWriter writer, string tooltipId, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            string id = JsString(tooltipId);
            writer.AddAttribute("onmouseover", "__aspmapShowTip(" + id + ",event," + JsString(text) + ")");
            writer.AddAttribute("onmousemove", "__aspmapMoveTip(" + id + ",event)");
            writer.AddAttribute("onmouseout", "__aspmapHideTip(" + id + ")");
        }

        /// <summary>A JavaScript string literal (single quotes) of s.</summary>
        internal static string JsString(string s)
        {
            StringBuilder sb = new StringBuilder("'");
            foreach (char c in s ?? string.Empty)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\'': sb.Append("\\'"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '<': sb.Append("\\x3c"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.Append('\'').ToString();
        }
    }
}
