using System;
using System.Collections;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Security.Permissions;


namespace AspMap.Web
{
	/// <summary>
	/// One clickable circle on the map: a point, a radius in pixels, tooltip text and an optional
	/// action.
	/// </summary>
	internal class MapHotspot
	{
		internal Point HotPoint;
		internal int Radius;
		internal string Text;
		internal string Action;
		internal bool isInfoClick;

		public MapHotspot()
		{
			HotPoint = null;
			// Default radius of 6 pixels, used only when an instance is built without going
			// through an Add method.
			Radius   = 6;
			Text     = string.Empty;
			Action   = null;
			isInfoClick = false;
		}
	}

	/// <summary>
	/// Hotspots collected for a single map. Add never checks its input, so null points, duplicates
	/// and non-positive radii are all stored as given.
	/// </summary>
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
		
		public void Add(Point point, int radius, string toolTip)
		{
			MapHotspot hotSpot  = new MapHotspot();

			hotSpot.HotPoint  = point;
			hotSpot.Radius    = radius;
			hotSpot.Text      = toolTip;
			// A null Action marks a hotspot that has a tooltip and nothing else.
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
            // In this case Action holds the info argument rather than an action; isInfoClick says
            // how Action should be read.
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

	}
}
