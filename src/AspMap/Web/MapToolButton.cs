/*
 * An image control that stands for one map tool and is tied to a Map control found by ID. During
 * prerender it records itself as the map's tool button when its tool is the map's current tool.
 * While adding render attributes it writes custom attributes and an onclick call to
 * __selectMapTool, and draws itself selected when it is the active button. Select performs the
 * same switch on the server.
 */
using System;
using System.ComponentModel;
using System.Resources;
using System.Drawing;
using System.Web.UI;
using System.Web.UI.WebControls;
using AspMap;
using System.Drawing.Design;
using System.Security.Permissions;
using System.Security;


namespace AspMap.Web
{
	[
	DefaultProperty("MapTool"),
	ToolboxBitmap(typeof(MapToolButton))
	]
	public class MapToolButton : System.Web.UI.WebControls.Image
	{
		private MapTool m_tool;
		private string m_mapID;
		private string m_selectedImageUrl;
		private System.Web.UI.WebControls.BorderStyle m_selectedBorder;
		private bool m_designMode;
		private string m_arg;
		private string m_cursor;

		/// <summary>
		/// The defaults are the zoom-in tool, a white 1-pixel outset border when idle and an inset
		/// border when selected. Argument, cursor and map ID start empty.
		/// </summary>
		public MapToolButton()
		{
			m_tool = MapTool.ZoomIn;
			m_mapID = string.Empty;
			m_selectedBorder = System.Web.UI.WebControls.BorderStyle.Inset;
			this.BorderStyle = System.Web.UI.WebControls.BorderStyle.Outset;
			this.BorderWidth = new Unit(1);
			this.BorderColor = System.Drawing.Color.White;
			m_designMode = MapEnv.DesignMode;
			m_selectedImageUrl = string.Empty;
			m_arg = string.Empty;
			m_cursor = string.Empty;
		}

		
		[
		Description("The map tool this button represents.")
		]
		public MapTool MapTool
		{
			get
			{ 
				return m_tool;
			}
			set
			{
				m_tool = value;			
			}
		}

		[Description("Gets or sets an optional argument.")]
		public string Argument
		{
			get
			{
				return m_arg;
			}
			set
			{
				// Null is ignored, so m_arg stays a string for Map.JsString in the onclick call.
				if (value != null)
				{
					m_arg = value;
				}
			}
		}
		
		
		[
		Category("Appearance"),
		Description("The URL of the image to be shown when this button is selected."),
		Editor(typeof(System.Web.UI.Design.ImageUrlEditor), typeof(System.Drawing.Design.UITypeEditor))
		]
		public string SelectedImageUrl
		{
			get
			{
				return m_selectedImageUrl;
			}
			set
			{
				m_selectedImageUrl = value;
			}
		}
		
		
		[
		TypeConverterAttribute(typeof(MapControlConverter)),
		Description("The ID of the Map control associated with this button."),
		DefaultValue("")	
		]
		public string Map
		{
			get
			{
				return m_mapID;
			}
			set
			{
				// Null is ignored; other values are trimmed before FindControl looks them up.
				if (value != null)
				{
					m_mapID = value.Trim();
				}
			}
		}
		
		[
		Category("Appearance"),
		Description("Style of the border around the selected button.")
		]
		public System.Web.UI.WebControls.BorderStyle SelectedBorderStyle
		{
			get
			{
				return m_selectedBorder;
			}
			set
			{
				m_selectedBorder = value;
			}
		}

		
		/// <summary>
		/// The cursor to display when this tool button has been selected.
		/// </summary>
		[
		TypeConverterAttribute(typeof(WebCursorConverter)),
		Description("Specifies the type of cursor that is displayed when this tool button is selected."),
		]
		public string MapCursor
		{
			get
			{
				return m_cursor;
			}
			set
			{
				// A null value is ignored, so the button keeps its cursor.
				if (value != null) 
				{
					m_cursor = value;
				} 
			}
		}
		
		/// <summary>
		/// Sets the MapTool property of the Map control to the value
		/// specified by the MapTool property of this toolbutton.
		/// 
		/// Use this method when autopost is false to manually set the active tool.
		/// </summary>
		public void Select()
		{
			// Does nothing when no Map with the given ID is found.
			Map map = GetMap();
			if (map != null)
			{
				map.MapTool = MapTool;
				map.Cursor = m_cursor;
				map.SetToolButton(ClientID);
			}		
		}
		
		/// <summary>
		/// Event method called before rendering to output stream.
		/// </summary>	
		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender (e);

			Map map = GetMap();
			if (map != null) 
			{		
				if (map.MapTool == MapTool)
				{
					// On the first request a matching button claims the map. On postback it does
					// so only if no button is recorded yet or it is already the recorded one, so a
					// different button already recorded for the same tool keeps its place.
					if ( (!Page.IsPostBack) || (IsMapToolButtonEmpty(map)) || (IsThisButtonSelected(map)) )
						map.SetToolButton(this.ClientID);
				}
			}
		}
		
		
		protected bool IsMapToolButtonEmpty(Map map)
		{		
			if (string.IsNullOrEmpty(map.GetToolButton())) {
				return true;
			} else {
				return false;
			}
		}
		
		protected bool IsThisButtonSelected(Map map)
		{
			string strButton = map.GetToolButton();
			if (strButton == null) 
			{
				return false;			
			} 
			else 
			{
				// Compares case-insensitively against this button's ClientID; a null recording
				// counts as not selected.
				if (string.Compare(strButton, this.ClientID, true) == 0) 
				{
					return true;
				} 
				else 
				{
					return false;
				}
			}
		}
		
		protected override void AddAttributesToRender(HtmlTextWriter writer)
		{		
			// Need to make sure that the border style remains unmodified after
			// this method returns.
			BorderStyle bs = this.BorderStyle;

			try 
			{
				// Runs first so that the selected border style it may set is the one the base call
				// writes. Any exception is discarded, and the image still gets its base
				// attributes.
				RenderAttributes(writer);
			} 
			catch (Exception e)
			{}
			
			base.AddAttributesToRender(writer);
			this.BorderStyle = bs;
		}

		private void RenderAttributes(HtmlTextWriter writer)
		{
			if (!IsDesignMode) 
			{
				Map map = GetMap();
				if ( (map != null) && (map.Interactive) ) 
				{
					// Enum names are lower-cased, e.g. Inset becomes "inset", so the client gets
					// both CSS border styles to switch between.
					writer.AddAttribute("selbord", SelectedBorderStyle.ToString().ToLower());
					writer.AddAttribute("normbord", this.BorderStyle.ToString().ToLower());

					writer.AddAttribute("curs", m_cursor);

					if (m_selectedImageUrl.Length > 0)
					{
						writer.AddAttribute("normimg", this.ResolveUrl(ImageUrl));
						writer.AddAttribute("selimg", this.ResolveUrl(m_selectedImageUrl));						
					}
					
					if (map.MapTool == MapTool) 
					{
						// Drawn selected on the first request, or on postback when the map records
						// this button.
						if ( (!Page.IsPostBack) || (IsThisButtonSelected(map)) )
						{
							if (m_selectedImageUrl.Length != 0)
							{
								this.ImageUrl = m_selectedImageUrl;
							}
							this.BorderStyle = SelectedBorderStyle;
						} 
					}

					// For a map whose ClientID is Map1 this writes __selectMapTool('Map1', n,
					// this, arg), where n is the tool's integer value and arg is the JsString form
					// of Argument.
					if (map.ClientScript != ClientScriptType.NoScript)
					{
						// MapTool is sent as its integer value.
						writer.AddAttribute("onclick", 
							String.Format(
								"__selectMapTool('{0}', {1}, this, {2});", 
								map.ClientID, 
								Convert.ToString((int)MapTool), 
								AspMap.Web.Map.JsString(m_arg))
							);
					}
				} 
			}				
		}		
		
		private Map GetMap()
		{			
			// Returns null when the ID finds no control or the control is not a Map, which every
			// caller checks.
			return FindControl(m_mapID) as Map;
		}
		
		private bool IsDesignMode
		{
			get
			{ 
				return m_designMode;
			}
		}		
	}
}
