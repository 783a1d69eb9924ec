/*
 * Collects circular hotspots placed at map coordinates and writes them into the map's HTML. Add
 * and AddInfo store MapHotspot records. RenderDivs writes each one as a round, absolutely placed
 * link, and RenderAreas writes each one as a circle in an HTML image map. Both convert points to
 * pixels with Map.FromMapPoint and share AddLinkAttributes to choose between a postback and a
 * plain URL.
 */
using System;
using System.Collections;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Security.Permissions;


namespace AspMap.Web
{
	/// <summary>
	/// HotPoint is in map coordinates and becomes pixels only at render time. Radius is used
	/// directly as pixels and is 6 by default. Action holds a URL, a postback value or, for info
	/// hotspots, the argument.
	/// </summary>
	internal class MapHotspot
	{
		internal Point HotPoint;
		internal int Radius;
		internal string Text;
		internal string Action;
		/// <summary>
		/// Set only by AddInfo; it makes the link post back with the HI prefix whatever
		/// Map.HotspotPostBack says.
		/// </summary>
		internal bool isInfoClick;

		public MapHotspot()
		{
			HotPoint = null;
			Radius   = 6;
			Text     = string.Empty;
			Action   = null;
			isInfoClick = false;
		}
	}

	public class MapHotspots
	{
		private Style m_style;
		private Map m_map;
		private ArrayList m_list;
		private string m_imageMapName;
		private string m_targetWin;
		private string m_toolTipDiv;

		internal MapHotspots(Map map)
		{
			m_list = new ArrayList();
			m_targetWin = null;
			m_map = map;
		}
		
		/// <summary>
		/// With no action, the hotspot gets an href only when the map posts hotspots back, and then
		/// its tooltip text becomes the postback value.
		/// </summary>
		public void Add(Point point, int radius, string toolTip)
		{
			MapHotspot hotSpot  = new MapHotspot();

			hotSpot.HotPoint  = point;
			hotSpot.Radius    = radius;
			hotSpot.Text      = toolTip;
			hotSpot.Action    = null;

			m_list.Add(hotSpot);
		}

		public void Add(Point point, int radius, string toolTip, string action)
		{
			MapHotspot hotSpot  = new MapHotspot();

			hotSpot.HotPoint  = point;
			hotSpot.Radius    = radius;
			hotSpot.Text      = toolTip;
            hotSpot.Action    = action;

			m_list.Add(hotSpot);
		}

		public void AddInfo(Point point, int radius, string toolTip, string argument)
		{
			MapHotspot hotSpot  = new MapHotspot();

			hotSpot.HotPoint  = point;
			hotSpot.Radius    = radius;
			hotSpot.Text      = toolTip;
            hotSpot.Action    = argument;
			hotSpot.isInfoClick = true;

			m_list.Add(hotSpot);
		}
		
		public void Clear()
		{
			m_list.Clear();
		}
		
        /// <summary>
        /// This property has been deprecated. Use the Map.TooltipStyle property instead. 
        /// </summary>
        [System.ObsoleteAttribute("This property has been deprecated. Use the Map.TooltipStyle property instead.")]
        public System.Web.UI.WebControls.Style TooltipStyle
		{
			get
			{
				return m_map.TooltipStyle;
			}
		}
		
		public int Count
		{
			get
			{
				return m_list.Count;
			}
		}
		
		/// <summary>
		/// Written as the link target only for URL hotspots, never for postbacks.
		/// </summary>
		public string Target
		{
			get
			{
				return m_targetWin;
			}
			set
			{
				m_targetWin = value;
			}
		}


		/// <summary>
		/// Writes one round link per hotspot (interactive map) showing its text as a tooltip.
		/// </summary>
		internal void RenderDivs(HtmlTextWriter writer)
		{
			string tooltipId = m_map.GetTooltipId();
			foreach (MapHotspot hotSpot in m_list)
			{
				if (hotSpot.HotPoint == null)
				{
					continue;
				}
				Point p = m_map.FromMapPoint(hotSpot.HotPoint);
				int r = hotSpot.Radius;
				AddLinkAttributes(writer, hotSpot);
				Map.AddTooltipAttributes(writer, tooltipId, hotSpot.Text);
				writer.AddAttribute(HtmlTextWriterAttribute.Class, "aspmapitem");
				writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "absolute");
				writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "block");
				// The link's box is centred on the pixel point: with p = (100, 50) and r = 6 it
				// spans left 94, top 44, 12 by 12 pixels, and border-radius 50% makes it round.
				writer.AddStyleAttribute(HtmlTextWriterStyle.Left, ((int)p.X - r) + "px");
				writer.AddStyleAttribute(HtmlTextWriterStyle.Top, ((int)p.Y - r) + "px");
				writer.AddStyleAttribute(HtmlTextWriterStyle.Width, (2 * r) + "px");
				writer.AddStyleAttribute(HtmlTextWriterStyle.Height, (2 * r) + "px");
				writer.AddStyleAttribute("border-radius", "50%");
				writer.AddStyleAttribute(HtmlTextWriterStyle.ZIndex, "405");
				writer.RenderBeginTag(HtmlTextWriterTag.A);
				writer.RenderEndTag();
			}
		}

		/// <summary>
		/// Writes an image map of circle areas (non-interactive map) on a transparent image laid
		/// over the map image.
		/// </summary>
		internal void RenderAreas(HtmlTextWriter writer)
		{
			// An empty list writes nothing at all, not even the overlay image or an empty map
			// element.
			if (m_list.Count == 0)
			{
				return;
			}
			// Built from the map's ClientID so each map's image map gets its own name; usemap
			// refers to it with a leading #.
			m_imageMapName = m_map.ClientID + "_hsmap";
			writer.AddAttribute(HtmlTextWriterAttribute.Src, m_map.GetEmbedFileUrl("pixel.gif"));
			writer.AddAttribute(HtmlTextWriterAttribute.Alt, string.Empty);
			writer.AddAttribute("usemap", "#" + m_imageMapName);
			writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "absolute");
			writer.AddStyleAttribute(HtmlTextWriterStyle.Left, "0px");
			writer.AddStyleAttribute(HtmlTextWriterStyle.Top, "0px");
			writer.AddStyleAttribute(HtmlTextWriterStyle.Width, (int)m_map.Width.Value + "px");
			writer.AddStyleAttribute(HtmlTextWriterStyle.Height, (int)m_map.Height.Value + "px");
			writer.AddStyleAttribute(HtmlTextWriterStyle.ZIndex, "350");
			writer.AddStyleAttribute("border", "0px");
			writer.RenderBeginTag(HtmlTextWriterTag.Img);
			writer.RenderEndTag();

			writer.AddAttribute(HtmlTextWriterAttribute.Name, m_imageMapName);
			writer.RenderBeginTag("map");
			foreach (MapHotspot hotSpot in m_list)
			{
				if (hotSpot.HotPoint == null)
				{
					continue;
				}
				Point p = m_map.FromMapPoint(hotSpot.HotPoint);
				writer.AddAttribute(HtmlTextWriterAttribute.Shape, "circle");
				// A point at pixel (100, 50) with radius 6 gives "100,50,6"; unlike RenderDivs, no
				// offset by the radius is needed.
				writer.AddAttribute(HtmlTextWriterAttribute.Coords,
					(int)p.X + "," + (int)p.Y + "," + hotSpot.Radius);
				AddLinkAttributes(writer, hotSpot);
				writer.AddAttribute(HtmlTextWriterAttribute.Title, hotSpot.Text);
				writer.RenderBeginTag("area");
				writer.RenderEndTag();
			}
			writer.RenderEndTag();
		}

		/// <summary>
		/// An info hotspot posts back "HI" + argument (HotspotInfoClick); with Map.HotspotPostBack
		/// a hotspot posts back "HS" + action (HotspotClick); otherwise its action is a URL
		/// opened in Target.
		/// </summary>
		private void AddLinkAttributes(HtmlTextWriter writer, MapHotspot hotSpot)
		{
			string href = hotSpot.Action;
			// An AddInfo hotspot with argument "42" posts back "HI42". With HotspotPostBack on, a
			// hotspot added without an action and with text "Park" posts back "HSPark". Target is
			// only added on the URL branch.
			if (hotSpot.isInfoClick || m_map.HotspotPostBack)
			{
				href = "javascript:" + m_map.Page.ClientScript.GetPostBackEventReference(m_map,
					(hotSpot.isInfoClick ? "HI" : "HS") + (hotSpot.Action ?? hotSpot.Text));
			}
			else if (href != null && m_targetWin != null)
			{
				writer.AddAttribute(HtmlTextWriterAttribute.Target, m_targetWin);
			}
			// A hotspot with neither an action nor a postback gets no href, leaving a link that
			// carries only its tooltip.
			if (href != null)
			{
				writer.AddAttribute(HtmlTextWriterAttribute.Href, href);
			}
		}
	}
}
