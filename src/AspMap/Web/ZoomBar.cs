/*
 * Two web controls that work with a Map control: ZoomBar renders a div-based pan and zoom
 * navigator, and WmsService answers WMS GetCapabilities and GetMap requests by driving a Map. In
 * OnPreRender, ZoomBar finds its Map by ID through SetMapZoomBar and caches it in m_map.
 * GetZoomCount, GetZoomLevel, GetClickCode and RenderScript then read that cached Map.
 * RenderContents stores the writer in m_writer before calling Render, so helpers such as
 * RenderScript can write without a writer parameter, and CalcDivSize sizes the outer div from the
 * pan button block plus GetBarSize. WmsService dispatches a parsed request on m_requestType, and
 * for GetMap it changes the map's size, coordinate system, extent, format and colors for one
 * image, then restores them in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Web;
using System.Web.UI;

namespace AspMap.Web
{
    //--------------------------------------------------------------------
    /// <summary>
    /// Zoombar for panning and zooming map.
    /// </summary>
    [ToolboxBitmap(typeof(ZoomBar))]
    public partial class ZoomBar : System.Web.UI.WebControls.WebControl
    {
        //--------------------------------------------------------------------
        /// <summary>
        /// Constructor.
        /// </summary>
        public ZoomBar() : base()
        {
            // Stays empty until the Map property receives a nonempty value; GetMap passes this ID
            // to FindControl.
            m_mapID = String.Empty;
            // Null until SetMapZoomBar runs in OnPreRender; while it is null, GetZoomCount and
            // GetZoomLevel return 0 outside design mode.
            m_map = null;
            // These sizes match the DefaultValue attributes on ButtonSize, ThumbSize and
            // LevelSize, so the designer treats them as unchanged.
            m_buttonSize = new Size(18,18);
            m_thumbSize = new Size(18,9);
            m_levelSize = new Size(18,9);
            m_showPanButtons = true;
            m_indent = 3;
            m_showBar = true;
            m_showZoomButtons = true;
            m_imagePath = String.Empty;
			m_writer = null;
            // NotSet makes AddAttributesToRender lay the div out in the page flow with position
            // relative, instead of absolute and hidden.
            m_pos = ZoomBarPosition.NotSet;
            // The PanPercentage setter only accepts values above zero, so this starting value
            // keeps the field positive.
            m_panPercent = 40;
            m_showHomeButton = true;
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// Gets or sets the Map control ID associated with this Zoombar.
        /// </summary>
	    [ System.ComponentModel.Category("Zoom Bar") ]
	    [ System.ComponentModel.Description("The ID of the Map control associated with this zoom bar.") ]
	    [ System.ComponentModel.DefaultValue( "" ) ]
	    [ System.ComponentModel.TypeConverter(typeof(MapControlConverter)) ]
	    public string Map { 
		    get { 
			    return m_mapID; 
		    } set { 
			    // Null or empty values are ignored, so this setter can never clear the ID. Other
			    // values are trimmed: "  Map1 " is stored as "Map1", and a string of only spaces
			    // passes the check and becomes empty.
			    if ( value != null && value.Length > 0 )
			    {
				    m_mapID = value.Trim();
			    }	
		    }
	    }

        //--------------------------------------------------------------------
        /// <summary>
        /// Gets or sets the size of the 4 navigation buttons.
        /// </summary>
        [System.ComponentModel.Category("Zoom Bar")]
        [System.ComponentModel.Description("Specifies the width and height of the button images in pixels.")]
        [System.ComponentModel.DefaultValue(typeof(Size), "18,18")]
        public Size ButtonSize 
        {
	        get { 
		        return m_buttonSize; 
	        }
	        set { 
		        // A negative width or height is ignored and the previous size is kept, while zero
		        // is accepted. The button size feeds both CalcDivSize and GetBarSize.
		        if ( value.Width >= 0 && value.Height >= 0 )
		        {
			        m_buttonSize = value;
		        }	
	        }
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// Gets or sets the pan/zoom thumb size.
        /// </summary>
	    [ System.ComponentModel.Category("Zoom Bar") ]
	    [ System.ComponentModel.Description("Specifies the width and height of the thumb image in pixels.") ]
	    [ System.ComponentModel.DefaultValue( typeof(Size), "18,9") ]
	    public Size ThumbSize { 
		    get { 
			    return m_thumbSize; 
		    } set { 
			    // Same rule as ButtonSize: negative sizes are dropped and zero is allowed. The
			    // thumb width only widens the bar when levels are shown.
			    if ( value.Width >= 0 && value.Height >= 0 )
			    {
				    m_thumbSize = value;
			    }	
		    }
	    }

        //--------------------------------------------------------------------
        /// <summary>
        /// Gets or sets the zoom level size.
        /// </summary>
        [System.ComponentModel.Category("Zoom Bar")]
        [System.ComponentModel.Description("Specifies the width and height of the zoom level image in pixels.")]
        [System.ComponentModel.DefaultValue(typeof(Size), "18,9")]
        public Size LevelSize 
        {
	        get { 
		        return m_levelSize; 
	        } set { 
		        // Negative sizes are ignored. The level height is multiplied by the zoom level
		        // count in GetBarSize and also goes into the client script.
		        if ( value.Width >= 0 && value.Height >= 0 )
		        {
			        m_levelSize = value;
		        }	
	        }
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// Gets or sets whether to show the pan buttons.
        /// </summary>
        [System.ComponentModel.Category("Zoom Bar")]
        [System.ComponentModel.Description("Specifies whether the pan buttons are visible or hidden.")]
        [System.ComponentModel.DefaultValue(true)]
        public bool ShowPanButtons
        {
	        get { 
		        return m_showPanButtons; 
	        }
	        set { 
		        m_showPanButtons = value;
	        }
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// Gets or sets whether to show the home button.
        /// </summary>
        [System.ComponentModel.Category("Zoom Bar")]
        [System.ComponentModel.Description("Specifies whether the home button is visible or hidden.")]
        [System.ComponentModel.DefaultValue(true)]
        public bool ShowHomeButton
        {
	        get { 
		        return m_showHomeButton; 
	        }
	        set { 
		        m_showHomeButton = value;
	        }
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// Gets or sets whether to show the zoom bar.
        /// </summary>
	    [ System.ComponentModel.Category("Zoom Bar") ]
	    [ System.ComponentModel.Description("Specifies whether the zoom level images are visible or hidden.") ]
	    [ System.ComponentModel.DefaultValue( true ) ]
	    public bool ShowLevels { 
		    get { 
			    return m_showBar; 
		    } set { 
			    m_showBar = value;
		    }
	    }

        //--------------------------------------------------------------------
        /// <summary>
        /// Gets or sets the path of the default images.
        /// </summary>
	    [ System.ComponentModel.Category("Zoom Bar") ]
	    [ System.ComponentModel.Description("Specifies the location of the images used by the zoom bar.") ]
	    [ System.ComponentModel.DefaultValue( "" ) ]
	    public String ImagePath { 
		    get { 
			    return m_imagePath; 
		    } set { 
			    // Null is ignored and other values are trimmed, so the path can be reset to empty
			    // but never to null.
			    if ( value != null )
			    {
				    m_imagePath = value.Trim();
			    }	
		    }
	    }

        //--------------------------------------------------------------------
        /// <summary>
        /// Gets or sets the size of the indentation within the control, in pixels.
        /// </summary>
	    [ System.ComponentModel.Category("Zoom Bar") ]
	    [ System.ComponentModel.Description("Specifies the indent between the elements of the zoom bar.") ]
	    [ System.ComponentModel.DefaultValue( 3 ) ]
	    public int Indent { 
		    get { 
			    return m_indent; 
		    } set { 
			    // Negative indents are ignored. The indent is the gap used in CalcDivSize and the
			    // fallback bar height in GetBarSize.
			    if ( value >= 0 )
			    {
				    m_indent = value;
			    }	
		    }
	    }

        //--------------------------------------------------------------------
        /// <summary>
        /// Gets or sets the position of the ZoomBar control.
        /// </summary>
        [System.ComponentModel.Category("Zoom Bar")]
        [System.ComponentModel.Description("Specifies the position of the zoom bar within the associated Map control.")]
        [System.ComponentModel.DefaultValue(ZoomBarPosition.NotSet)]
        public ZoomBarPosition Position
        {
	        get { 
		        return m_pos; 
	        }
	        set { 
                // Only non-negative underlying values are stored. RenderScript later writes the
                // position to the client script as its integer value.
                if ( (int)value >= 0 )
		        {
                    m_pos = value;
		        }	
	        }
        }
        //--------------------------------------------------------------------
        /// <summary>
        /// Gets or sets the pan zoom percentage.
        /// </summary>
        [System.ComponentModel.Category("Zoom Bar")]
        [System.ComponentModel.Description("Specifies the percentage to move the map.")]
        [System.ComponentModel.DefaultValue(40)]
        public double PanPercentage
        {
	        get { 
		        return m_panPercent; 
	        }
	        set { 
		        // Zero and negative percentages are rejected, so the stored percentage stays
		        // positive.
		        if ( value > 0.0 )
		        {
			        m_panPercent = value;
		        }	
	        }
        }
        //--------------------------------------------------------------------
        /// <summary>
        /// Handles the OnPreRender event of the zoom bar.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            //Set zoombar variable on map
            SetMapZoomBar();

            //Base OnPreRender 
            base.OnPreRender(e);
        }
        //--------------------------------------------------------------------
        /// <summary>
        /// Renders the contents of the zoom bar.
        /// </summary>
        /// <param name="htmlWriter">Renders controls to an HTML element on a Web page</param>
        protected override void RenderContents(HtmlTextWriter htmlWriter)
        {
            // Any exception thrown while rendering is caught here, so rendering stops at that
            // point without failing the page.
            try 
            {
                // Render and RenderScript write through this field rather than a parameter, so
                // they produce output only while RenderContents is running.
                m_writer = htmlWriter;

                //Render
                Render();
            } 
            catch (Exception)
            {
            }
        }
        //--------------------------------------------------------------------
        /// <summary>
        /// Renders the client-side variable.
        /// </summary>
        internal void RenderScript()
        {
            // The script variable is written only at run time and only when the map renders
            // client-side UI; Render calls this only once m_map is set (SetMapZoomBar).
            if (!this.DesignMode && m_map.RenderClientSideUI)
            {
                // Placeholders: {0} is the script variable name, {1} the div's client ID, {2} the
                // map's client ID, {3} the zoom level count, {4} the level height in pixels, {5}
                // whether levels are shown, and {6} the position as an integer. With 5 levels,
                // height 9, levels shown and position 0, the call ends in ",5,9,true,0);".
                String format = "<script type=\"text/javascript\">var {0}= new AspMapZoomBar('{1}','{2}',{3},{4},{5},{6});</script>";
                // A C# bool formats as "True" or "False", which are not JavaScript literals, so
                // lowercase strings are chosen explicitly.
                string show = (m_showBar) ? "true":"false";
                m_writer.Write(String.Format(format, 
                    GetClientScriptVar(), 
			        ClientID, 
                    m_map.ClientID, 
                    GetZoomCount().ToString(),
                    m_levelSize.Height.ToString(),
                    show,
                    Convert.ToString((int)m_pos)));
            }
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// Calculates the size of the outer zoombar div element.
        /// </summary>
        internal Size CalcDivSize()
        {
            // Both start at zero, so when the pan buttons are hidden the div takes exactly the
            // bar's size.
            int width = 0;
            int height = 0;
            if (m_showPanButtons)
            {
                // The pan block is three buttons wide with two indents between them, and three
                // rows of button plus indent high. With defaults that gives 18*3+3*2=60 wide and
                // (18+3)*3=63 high.
                width = m_buttonSize.Width*3+m_indent*2;
                height = (m_buttonSize.Height+m_indent)*3;
            }
            Size barSize = GetBarSize();

            // The div is as wide as the wider of the pan block and the bar, and the bar is stacked
            // below the pan block. With defaults and 5 levels in the designer, the bar is 18x81,
            // so the div is 60x144.
            width = Math.Max(width,barSize.Width);
            height += barSize.Height;
            return new Size(width,height);
        }
        //--------------------------------------------------------------------
        /// <summary>
        /// Gets the Map control from the collection.
        /// </summary>
        internal Map GetMap()
        {
            // FindControl searches this control's naming container, so the Map must share it. The
            // `as` cast yields null when the control found is not a Map.
            return (FindControl(m_mapID) as Map);
        }
        //--------------------------------------------------------------------
        /// <summary>
        /// Gets the size of the zoombar in pixels.
        /// </summary>
        internal Size GetBarSize()
        {
            // The bar always reserves two button heights, 36 pixels with defaults, whether or not
            // levels are shown.
            int width = m_buttonSize.Width;
            int height = m_buttonSize.Height*2;

            //Zoom bar
            if (m_showBar)
            {
                // A count of 0, from no Map or a Map with no levels, leaves only an indent of
                // extra height, so the bar never collapses to the buttons alone.
                int count = GetZoomCount();
                if (count > 0)
                {
                    height += m_levelSize.Height*count;
                }
                else
                {
                    height += m_indent;
                }
                // When levels are shown, the bar is as wide as the widest of the button, level and
                // thumb images.
                width = Math.Max(width,m_levelSize.Width);
                width = Math.Max(width,m_thumbSize.Width);
            }
            else
            {
                // Without levels, the bar is two buttons plus one indent: 36+3=39 with defaults.
                height += m_indent;
            }
            return new Size(width,height);
        }
        //--------------------------------------------------------------------
        /// <summary>
        /// Gets the number of zoom levels in attached Map control.
        /// </summary>
        internal int GetZoomCount()
        {
            if (this.DesignMode)
            {
                // In the designer there is no live Map, so a fixed count lets the bar be drawn
                // with levels.
                return 5;
            }
            Map map = m_map;
            if (map != null)
            {
                // This count drives both the bar's height in GetBarSize and the level count passed
                // to the client script.
                return map.GetZoomLevelCount();
            }
            else
            {
                return 0;
            }
        }
        //--------------------------------------------------------------------
        /// <summary>
        /// Gets the zoomLevel of the zoombar.
        /// </summary>
        internal int GetZoomLevel()
        {
            if (this.DesignMode)
            {
                // Fixed level for the designer, matching the fixed count of 5 in GetZoomCount.
                return 2;
            }
            Map map = m_map;
            if (map != null)
            {
                return map.ZoomLevel;
            }
            else
            {
                return 0;
            }
        }
        //--------------------------------------------------------------------
        /// <summary>
        /// Gets the width of the zoom bar.
        /// </summary>
        internal int GetBarWidth()
        {
            // Equals the width GetBarSize returns with levels shown, but it ignores ShowLevels.
            return Math.Max(m_buttonSize.Width,Math.Max(m_levelSize.Width,m_thumbSize.Width));
        }
        //--------------------------------------------------------------------
        /// <summary>
        /// Gets the click code to call the javascript __doPanZoom() function.
        /// </summary>
        internal string GetClickCode(string cmd, int arg)
        {
            // No click code is emitted in the designer, or when the map renders no client-side UI,
            // so the elements get no handler. Otherwise cmd is quoted and arg is a bare number,
            // for example __doPanZoom('var','Map1','cmd',2).
            if (this.DesignMode)
            {
                return String.Empty;
            }
            if (!m_map.RenderClientSideUI)
            {
                return String.Empty;
            }
            return String.Format("__doPanZoom('{0}','{1}','{2}',{3})", 
	            GetClientScriptVar(),
                m_map.ClientID, 
                cmd, 
                Convert.ToString(arg));
        }
        //--------------------------------------------------------------------
        /// <summary>
        /// Sets the zoom bar client-side variable on the associated Map control.
        /// </summary>
        internal void SetMapZoomBar()
        {
            if (!this.DesignMode)
            {
                // Assigns the cache and the local variable together. The lookup repeats on every
                // prerender, and a failed lookup leaves m_map null, so no variable is registered.
                Map map = m_map = GetMap();
                if (map != null )
                {
                    // Hands the Map this bar's client script variable name, the same name
                    // RenderScript declares.
                    map.SetZoomBarVar(GetClientScriptVar());
                }
            }
        }
        //--------------------------------------------------------------------
        /// <summary>
        /// Overrides the AddAttributesToRender method
        /// </summary>
        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            // Width and Height are cleared before the base call, so the base adds no size style
            // and the computed pixel size below is the only one. Any Width or Height set on the
            // control is overwritten here.
            this.Width = System.Web.UI.WebControls.Unit.Empty;
            this.Height = System.Web.UI.WebControls.Unit.Empty;
            base.AddAttributesToRender(writer);

            //Style
            System.Web.UI.WebControls.Unit left, top, width, height;

            //Size
            Size size = CalcDivSize();

            // Unit.Pixel formats as a CSS length, so a width of 60 becomes "60px".
            width = System.Web.UI.WebControls.Unit.Pixel(size.Width);
            writer.AddStyleAttribute(HtmlTextWriterStyle.Width,width.ToString());

            height = System.Web.UI.WebControls.Unit.Pixel(size.Height);
            writer.AddStyleAttribute(HtmlTextWriterStyle.Height,height.ToString());

            //Location
            if (m_pos != ZoomBarPosition.NotSet && !DesignMode)
            {
                //Hide the zoom bar div tag
                left = System.Web.UI.WebControls.Unit.Pixel(0);
                // A positioned bar starts absolute at 0,0, hidden and above other content with
                // z-index 1000. Nothing here moves it or shows it; RenderScript passes the
                // position to the client-side AspMapZoomBar object.
                writer.AddStyleAttribute(HtmlTextWriterStyle.Left,left.ToString());

                top = System.Web.UI.WebControls.Unit.Pixel(0);
                writer.AddStyleAttribute(HtmlTextWriterStyle.Top,top.ToString());

                writer.AddStyleAttribute(HtmlTextWriterStyle.Position,"absolute");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Visibility,"hidden");
                writer.AddStyleAttribute(HtmlTextWriterStyle.ZIndex, "1000");
            }
            else //Flows with the webpage
            {
                // Used when the position is NotSet or in the designer, so the div stays in the
                // page flow and is visible.
                writer.AddStyleAttribute(HtmlTextWriterStyle.Position,"relative");
            }
        }
        //--------------------------------------------------------------------
        /// <summary>
        /// Overrides the HtmlTextWriterTag property.
        /// </summary>
        protected override HtmlTextWriterTag TagKey
        {
            // The control's outer element is a div, which receives the size and position styles
            // above.
            get { return HtmlTextWriterTag.Div; }
        }
        //--------------------------------------------------------------------
        private string m_mapID;
        /// <summary>
        /// Cached Map, assigned only by SetMapZoomBar; it is null before OnPreRender or when the ID
        /// matches no Map.
        /// </summary>
        private Map m_map;
        private Size m_buttonSize;
        private Size m_thumbSize;
        private Size m_levelSize;
        private bool m_showPanButtons;
        private bool m_showHomeButton;
        private bool m_showBar;
        /// <summary>
        /// Set in the constructor but not read by any method in this class.
        /// </summary>
        private bool m_showZoomButtons;
        private int m_indent;
        private string m_imagePath;
        /// <summary>
        /// Holds the writer only for the current RenderContents call.
        /// </summary>
        private HtmlTextWriter m_writer;
        private ZoomBarPosition m_pos;
        /// <summary>
        /// Always positive, because the setter rejects zero and negative values.
        /// </summary>
        private double m_panPercent;
    }

    //------------------------------------------------------------------------
    /// <summary>
    /// Provides a WMS service for a Map control.
    /// </summary>
    [ToolboxBitmap(typeof(WmsService))]
	public partial class WmsService : System.Web.UI.Control
	{
        //--------------------------------------------------------------------
        /// <summary>
        /// Constructor
        /// </summary>
        public WmsService() : base()
        {
            // These limits match the DefaultValue(2048) attributes on MaxWidth and MaxHeight.
            m_MaxWidth = 2048;
            m_MaxHeight = 2048;
            m_title = System.String.Empty;
            m_abstract = System.String.Empty;

            // No request is parsed yet, so the first _ProcessRequest call runs ParseWmsRequest.
            m_isParsed = false;
            m_requestType = WmsRequestType.Unknown;
            // Starts empty. Callers add codes through the CoordinateSystems getter, which returns
            // this same list.
            m_crsList = new List<CoordSystemCode>();
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// Sets and returns the Title, otherwise "WMS" will be used.
        /// </summary>
	    [ System.ComponentModel.Description("Defines the title of the service.") ]
	    public string Title
	    {
		    get
		    {
			    return m_title;
		    }
		    set 
		    {
			    // Any value is stored, including null; ProcessGetCapabilities falls back to "WMS"
			    // for a null or empty title.
			    m_title = value;
		    }
	    }
        //--------------------------------------------------------------------
        /// <summary>
        /// Gets or sets the abstract.
        /// </summary>
	    [ System.ComponentModel.Description("Provides a detailed narrative description of the service.") ]
	    public string Abstract
	    {
		    get
		    {
			    return m_abstract;
		    }
		    set 
		    {
			    // Like Title, null or empty falls back to "WMS" in the capabilities document.
			    m_abstract = value;
		    }
	    }
        //--------------------------------------------------------------------
        /// <summary>
        /// Gets or sets the maximum width.
        /// </summary>
	    [ System.ComponentModel.Description("Specifies the maximum width of the output image.") ]
	    [ System.ComponentModel.DefaultValue( 2048 ) ]
	    public int MaxWidth
	    {
		    get
		    {
			    return m_MaxWidth;
		    }
		    set 
		    {
			    // Zero and negative values are ignored, so the limit stays positive.
			    if (value > 0)
			    {
				    m_MaxWidth = value;
			    }
		    }
	    }
        //--------------------------------------------------------------------
        /// <summary>
        /// Gets or sets the maximum height.
        /// </summary>
	    [ System.ComponentModel.Description("Specifies the maximum height of the output image.") ]
        [System.ComponentModel.DefaultValue(2048)]
	    public int MaxHeight
	    {
		    get
		    {
			    return m_MaxHeight;
		    }
		    set 
		    {
			    // Same rule as MaxWidth: only positive values replace the current limit.
			    if (value > 0)
			    {
				    m_MaxHeight = value;
			    }
		    }
	    }
        //--------------------------------------------------------------------
        /// <summary>
        /// Returns the list of supported coordinate systems.
        /// </summary>
	    [ System.ComponentModel.Browsable( false ) ]
	    public List<CoordSystemCode> CoordinateSystems
	    {
		    get
		    {
			    // Returns the live list, not a copy. Entries equal to Unknown are skipped when the
			    // SRS lines are built.
			    return m_crsList;
		    }
	    }
        //--------------------------------------------------------------------
        /// <summary>
        /// Gets whether the current request is a WMS request.
        /// </summary>
	    [ System.ComponentModel.Browsable( false ) ]
	    public bool IsWmsRequest
	    {
		    get
		    {
			    // Not cached here: every read calls ParseWmsRequest again.
			    return ParseWmsRequest();
		    }
	    }
        //--------------------------------------------------------------------
        /// <summary>
        /// Processes the WMS request for the specified map control.
        /// </summary>
        /// <param name="map">A valid AspMap.Web.Map control declared on the page.</param>
        public void ProcessRequest(Map map)
        {
            // A null map is silently ignored.
            if (map != null)
            {
                _ProcessRequest(map);
            }
        }
        //--------------------------------------------------------------------
        /// <summary>
        /// Internal process request.
        /// </summary>
        private void _ProcessRequest(Map map)
        {
            // Short-circuits: a request that is already parsed is not parsed again.
            if (m_isParsed ||  ParseWmsRequest())
            {
                try
                {
                    switch (m_requestType)
                    {
                        case WmsRequestType.GetCapabilities:
                            ProcessGetCapabilities(map);
                            break;
                        case WmsRequestType.GetMap:
                            ProcessGetMap(map);
                            break;
                        default:
                            break;
                    }
                }
                catch (Exception)
                {
                }            
                // Reset after every dispatch, even one that threw, so the next call parses again.
                m_isParsed = false;
            }
        }
        //--------------------------------------------------------------------
        /// <summary>
        /// Processes the GetCapabilities request.
        /// </summary>
        private void ProcessGetCapabilities(Map map)
        {
            // Thirteen values fill placeholders {0} to {12} of the getcapabilities.xml template,
            // in this order.
            Object[] args = new Object[13];
            string title;
            if (String.IsNullOrEmpty(m_title))
            {
                title = "WMS";
            }
            else
            {
                title = m_title;
            }
            // SecurityElement.Escape replaces <, >, &, " and ' with XML entities, so the title
            // cannot break the document.
            args[0] = System.Security.SecurityElement.Escape(title);

            Uri url = HttpContext.Current.Request.Url;
            int port = url.Port;
            args[1] = String.Format("http://{0}:{1}{2}",
                url.Host, 
                port.ToString(), 
                url.AbsolutePath);
            CoordSystem crs = map.CoordinateSystem;
            // Only codes above Unknown are advertised as the map's own system; otherwise EPSG
            // 4326, WGS 84 longitude/latitude, is used.
            if (crs != null && crs.Code > CoordSystemCode.Unknown)
            {
                args[2] = Convert.ToString((int)crs.Code);
            }
            else
            {
                args[2] = "4326";
            }
            // The full extent is converted to WGS 84 when a coordinate system exists, filling args
            // 3 to 6 as left, bottom, right and top.
            Rectangle env = map.FullExtent;
            if (crs != null)
            {
                env = crs.ToWgs84(env);
            }
            args[3] = map.ConvertToString(env.Left);
            args[4] = map.ConvertToString(env.Bottom);
            args[5] = map.ConvertToString(env.Right);
            args[6] = map.ConvertToString(env.Top);
            // The current extent fills args 7 to 10 in the map's own units, without conversion.
            env = map.Extent;
            args[7] = map.ConvertToString(env.Left);
            args[8] = map.ConvertToString(env.Bottom);
            args[9] = map.ConvertToString(env.Right);
            args[10] = map.ConvertToString(env.Top);

            string abs;
            if (String.IsNullOrEmpty(m_abstract))
            {
                abs = "WMS";
            }
            else
            {
                abs = m_abstract;
            }
            args[11] = System.Security.SecurityElement.Escape(abs);

            System.Text.StringBuilder sb = new System.Text.StringBuilder(string.Empty);
            // Each known code becomes one line, so 4326 gives "<SRS>EPSG:4326</SRS>\n". An empty
            // list leaves {12} as an empty string.
            if (CoordinateSystems.Count > 0)
            {
                for (int i = 0; i < CoordinateSystems.Count; i++)
                {
                    if (CoordinateSystems[i] != CoordSystemCode.Unknown)
                    {
                        sb.Append("<SRS>EPSG:");
                        sb.Append(Convert.ToString((int)CoordinateSystems[i]));
                        sb.Append("</SRS>\n");
                    }
                }
            }
            args[12] = sb.ToString();

            // The template is loaded through MapEnv, and String.Format throws if its placeholders
            // and literal braces don't match the 13 arguments.
            string xml = MapEnv.GetMapClientScript("getcapabilities.xml");
            xml = String.Format(xml, args);
            HttpResponse response = HttpContext.Current.Response;
            response.ContentType = "text/xml";
            response.Write(xml);
        }
        //--------------------------------------------------------------------
        /// <summary>
        /// Processes the GetMap reqests.
        /// </summary>
        private void ProcessGetMap(Map map)
        {
            // A snapshot of the map state this method changes; the finally block restores it, so
            // the page's Map keeps its settings after the image is sent.
            Rectangle env = map.Extent;
            System.Web.UI.WebControls.Unit width = map.Width;
            System.Web.UI.WebControls.Unit height = map.Height;
            CoordSystem crs = map.CoordinateSystem;
            System.Drawing.Color bgColor = map.BackColor;
            ImageFormat mapFormat = map.ImageFormat;
            double imageOpacity = map.ImageOpacity;
            try 
            {
                // ParseGetMap runs before any m_ request field below is read.
                ParseGetMap();
                map.Width = new System.Web.UI.WebControls.Unit(m_width);
                map.Height = new System.Web.UI.WebControls.Unit(m_height);
                // m_srs holds an EPSG code, and zero means no SRS was requested.
                int srs = m_srs;
                // An SRS of zero means none was requested; a code that gives no coordinate
                // system to transform with is ignored and the map keeps its own.
                if (srs != 0)
                {
                    CoordSystem newCrs = new CoordSystem((CoordSystemCode)srs);    
                    if (newCrs.IsKnown)
                    {
                        map.CoordinateSystem = newCrs;
                    }
                }
                // The map zooms to full extent first, so a request without a bounding box renders
                // the whole map.
                map.ForceZoomFull();
                Rectangle newEnv = m_bbox;
                // A null box leaves the full extent in place.
                if (newEnv != null)
                {
                    map.ForceExtent(newEnv);
                }
                map.ImageFormat = m_imageFormat;
                // Color.Empty means no background color was requested, so the map's own color
                // stays.
                if (m_bgColor != System.Drawing.Color.Empty)
                {
                    map.BackColor = m_bgColor;
                }                

                // A transparent request gets a transparent background (ImageOpacity would fade
                // the whole image); the original color is restored in the finally block.
                if (m_isTransp)
                {
                    map.BackColor = System.Drawing.Color.Transparent;
                }

                HttpResponse response = HttpContext.Current.Response;
                response.ContentType = m_contentType;
                // The rendered image is cast to bytes and written raw under the content type set
                // just before.
                response.BinaryWrite(map.Image as byte[]);
            } 
            finally
            {
                // A null coordinate system in the snapshot is not written back.
                if (crs != null)
                {
                    map.CoordinateSystem = crs;
                }
                map.Width = width;
                map.Height = height;
                // The extent is restored only if the snapshot held one; size, opacity, color and
                // format are always written back.
                if (env != null)
                {
                    map.Extent = env;
                }
                map.ImageOpacity = imageOpacity;
                map.BackColor = bgColor;
                map.ImageFormat = mapFormat;
            }
        }

        //--------------------------------------------------------------------
        private string m_title;
        /// <summary>
        /// Null or empty falls back to "WMS" in the capabilities output.
        /// </summary>
        private string m_abstract;
        private int m_MaxWidth;
        private int m_MaxHeight;

        /// <summary>
        /// Set while a parsed request is pending, and cleared by _ProcessRequest once it has
        /// dispatched.
        /// </summary>
        private bool m_isParsed;
        /// <summary>
        /// Selects the branch in _ProcessRequest; values other than GetCapabilities and GetMap are
        /// ignored.
        /// </summary>
        private WmsRequestType m_requestType;
        /// <summary>
        /// EPSG code from the request; zero means none, and a code giving an unknown system is
        /// ignored.
        /// </summary>
        private int m_srs;
        private ImageFormat m_imageFormat;
        private string m_contentType;
        /// <summary>
        /// Requested extent; when null, the map stays at full extent.
        /// </summary>
        private Rectangle m_bbox;
        private int m_width;
        private int m_height;
        /// <summary>
        /// When true, the background is forced to Transparent after any requested color.
        /// </summary>
        private bool m_isTransp;
        /// <summary>
        /// Color.Empty means no color was requested.
        /// </summary>
        private System.Drawing.Color m_bgColor;
        /// <summary>
        /// Advertised EPSG codes, returned directly by CoordinateSystems.
        /// </summary>
        private List<CoordSystemCode> m_crsList;
	}
}
