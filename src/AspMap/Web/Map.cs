/*
 * Wraps a BaseMap drawing engine in an ASP.NET server control that renders the map image, tiles,
 * markers and animation content, and turns clicks and shapes posted back from the browser into
 * navigation calls and tool events. The BaseMap is taken from Session or created lazily by
 * DelayLoad in OnInit, and nearly every public member forwards to it after making sure it exists.
 * Per-request settings travel in a MachineKey-protected binary block and in hidden form fields;
 * LoadPostData decodes them, OnLoad reapplies the posted extent and zoom level, and
 * RaisePostDataChangedEvent then runs the server-side, API and client-side handlers. When a
 * ZoomLevels list is present, extent and scale changes are snapped to its levels and m_zoomLevel
 * holds the current index. OnPreRender registers client scripts and hidden fields, and OnUnload
 * stores the map in Session when enabled and removes expired temporary image files.
 */
using System;
using System.IO;
using System.Data;
using System.Text;
using System.Drawing;
using System.Collections;
using System.Reflection;
using System.Globalization;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Web;
using System.Web.UI;
using System.Web.UI.Design;
using System.Web.UI.WebControls;
using System.Web.Caching;


namespace AspMap.Web
{
	[Designer(typeof(MapControlDesigner), typeof(IDesigner))]
    [ToolboxBitmap(typeof(Map))]
    public partial class Map : WebControl, IEnumerable, IPostBackDataHandler,
        IPostBackEventHandler, ICallbackEventHandler
    {
          
        
        /// <summary>
        /// Created on first read of AnimationLayer; while it stays null, RenderAnimationContent
        /// emits nothing.
        /// </summary>
        private AnimationLayer m_AnimationLayer = null;
        private bool m_enableAnimation = false;
        private int m_AnimationInterval = 2500;
        /// <summary>
        /// Set by DoAnimation to Animation, or to AnimationUpdateMap when a RefreshAnimationLayer
        /// handler reports that the map itself must be redrawn.
        /// </summary>
        private CallbackCommand m_callbackCommand = CallbackCommand.None;

        /// <summary>
        /// The engine every forwarding member works on. It is null until DelayLoad or
        /// RestoreSession fills it, and OnUnload sets it back to null when it was stored in Session
        /// or when AutoDispose is false, so a later Dispose leaves that instance alone.
        /// </summary>
        private BaseMap m_map = null;
        private bool m_autoDispose = true;
        private string m_errorMessage = null;
        /// <summary>
        /// Minutes. Used both as the absolute expiry of in-memory images in Page.Cache and as the
        /// age passed to RemoveTempFiles; the ImageTimeout setter keeps it at 1 or more.
        /// </summary>
        private int m_nImageTimeout = 3;
        private string m_imageTempDirectory = null;
        private ClientScriptType m_clientScript = ClientScriptType.JavaScript;
        private MapTool m_mapTool = MapTool.ZoomIn;
        private MapToolShape m_toolShape = new MapToolShape();
        private string m_cursor = "default";
        private string m_panCursor = "move";
        /// <summary>
        /// Tool posted in the override field, reset to NoTool each time client-side post data is
        /// loaded. Any value above NoTool replaces MapTool in HandleClientSidePostback and selects
        /// the action in HandleApiCall.
        /// </summary>
        private MapTool m_overrideTool = MapTool.NoTool;
        private bool m_enablePan = true;
        private bool m_enableMouseWheel = true;
        private bool m_enableZoomAnim = true;
        private bool m_UseMapCenterForScale = false;
        private bool m_visible = true;
        private bool m_serverSidePostback = false;
        /// <summary>
        /// Pixel position of a click on the image input, kept from LoadServerSidePostData until
        /// HandleServerSidePostback converts it to a map point.
        /// </summary>
        private int m_serverSideX;
        private int m_serverSideY;
        private bool m_clientSidePostback = false;
        /// <summary>
        /// Points parsed from the semicolon-separated x and y fields. HandleClientSidePostback
        /// converts them to map coordinates in place, while HandleApiCall uses them exactly as
        /// posted.
        /// </summary>
        private Points m_toolPoints = null;
        /// <summary>
        /// Numeric tool argument from the arg field, truncated to int; depending on the tool it is
        /// a circle radius in pixels, a zoom level or a map scale.
        /// </summary>
        private int m_args = 0;
        /// <summary>
        /// Extent decoded from the posted state. RestoreExtent reapplies it whenever it is not
        /// null, and _LoadViewState clears it first, so a decode that fails before the extent is
        /// read leaves nothing to restore.
        /// </summary>
        private Rectangle m_postBackExtent = null;
        /// <summary>
        /// Key of the map in Session: taken from the posted or query-string SID value, or created
        /// as a new GUID by GetSessionID.
        /// </summary>
        private string m_sessionID = null;
        private bool m_isSessionRestored = false;
        private bool m_enableSession = false;
        private bool m_hotspotCausesPostback = false;
        private MapHotspots m_hotspots;
        /// <summary>
        /// Priority passed to Page.Cache.Add for in-memory map images.
        /// </summary>
        private CacheItemPriority m_imageCachePriority = CacheItemPriority.NotRemovable;
        /// <summary>
        /// Physical temp folder, set only after GenerateMap has saved an image file there; OnUnload
        /// uses it to delete expired files.
        /// </summary>
        internal string m_imageTempFolder = null;
        /// <summary>
        /// Read by IsDesignMode; while true, DelayLoad registers the designer environment before
        /// creating the map and RestoreSession skips Session lookup.
        /// </summary>
        internal bool m_designMode = false;
        internal string m_bkImageUrl = null;
        internal string m_toolArgument = null;
        internal string m_toolButton = null;
        internal InfoWindow m_infoWindow = null;
        /// <summary>
        /// Index into ZoomLevels; higher indexes are closer views, since ZoomIn increments it.
        /// _LoadViewState writes it directly without touching the map scale, and RestoreZoomLevel
        /// later pushes it through the ZoomLevel setter.
        /// </summary>
        internal int m_zoomLevel = 0;
        internal string m_zoomBarVar = null;
        /// <summary>
        /// True when the post carried api=1; such posts are acted on by HandleApiCall instead of
        /// HandleClientSidePostback.
        /// </summary>
        internal bool m_isApiCall = false;
        /// <summary>
        /// Decides whether points sent by API calls are longitude/latitude, which
        /// ApiConvertToMapPoint then converts from WGS84 into map coordinates.
        /// </summary>
        internal ClientCoordinateType m_clientCoordType = ClientCoordinateType.ProviderCoordinates;
        internal Style m_tooltipStyle = new Style();
        

        /// <summary>
        /// The tool events are raised by HandleServerSidePostback and HandleClientSidePostback
        /// after the posted pixels have been turned into map coordinates; the marker and hotspot
        /// click events come from RaisePostBackEvent, and RefreshAnimationLayer from DoAnimation.
        /// </summary>
        [Description("Occurs when the map is clicked.")]
        public event PointToolEventHandler PointTool;

        [Description("Occurs when the user clicks the map to request information about a map feature.")]
        public event InfoToolEventHandler InfoTool;

        [Description("Occurs when the user clicks the map to request information about a map feature in a popup window.")]
        public event InfoWindowToolEventHandler InfoWindowTool;

        [Description("Occurs when the user draws a line on the map.")]
        public event LineToolEventHandler LineTool;

        [Description("Occurs when the user draws a polyline on the map.")]
        public event PolylineToolEventHandler PolylineTool;

        [Description("Occurs when the user draws a rectangle on the map.")]
        public event RectangleToolEventHandler RectangleTool;

        [Description("Occurs when the user draws a circle on the map.")]
        public event CircleToolEventHandler CircleTool;

        [Description("Occurs when the user draws a polygon on the map.")]
        public event PolygonToolEventHandler PolygonTool;

        [Description("Occurs when the AnimationLayer needs to be refreshed.")]
        public event RefreshAnimationLayerHandler RefreshAnimationLayer;

        [Description("Occurs when the user clicked on a marker.")]
        public event MarkerClickEventHandler MarkerClick;

        [Description("Occurs when the user clicked on a hotspot.")]
        public event HotspotClickEventHandler HotspotClick;

        [Description("Occurs when the user clicked on an information hotspot.")]
        public event HotspotClickEventHandler HotspotInfoClick;


        /// <summary>
        /// Client posts overwrite it only with values from ZoomIn through PolygonTool, and the view
        /// state restores it from a single byte.
        /// </summary>
        [DefaultValue(MapTool.ZoomIn)]
        [Description("The current map tool.")]
        public MapTool MapTool
        {
            get { return m_mapTool; }
            set { m_mapTool = value; }
        }

        /// <summary>
        /// Read-only; its LineColor and LineWidth are saved and restored with the view state.
        /// </summary>
        [Browsable(false)]
        public MapToolShape ToolShape 
        {
            get { return m_toolShape; }
        }

        
        /// <summary>
        /// NoScript switches the control to the server-side UI: the map renders as an image input
        /// and clicks arrive as x/y pixel pairs instead of tool fields.
        /// </summary>
        [DefaultValue(ClientScriptType.JavaScript)]
        [Description("Enables client-side scripting.")]
        public ClientScriptType ClientScript
        {
            get { return m_clientScript; }
            set
            {
                m_clientScript = value; 
            }
        }

        [DefaultValue(true)]
        [Description("Enables or disables zooming using a mouse's scroll wheel.")]
        public bool EnableScrollWheelZoom
        {
            get { return m_enableMouseWheel; }
            set { m_enableMouseWheel = value; }
        }
        
        [DefaultValue(true)]
        [Description("Enables or disables zoom animation.")]
        public bool EnableZoomAnimation
        {
            get { return m_enableZoomAnim; }
            set { m_enableZoomAnim = value; }
        }

        /// <summary>
        /// When true, the BaseMap itself is kept in Session between requests and its key goes to
        /// the page as a hidden field; RestoreSession reads it back in OnInit.
        /// </summary>
        [DefaultValue(false)]
        [Description("Indicates whether session state is enabled for the Map.")]
        public bool EnableSession
        {
            get { return m_enableSession; }
            set { m_enableSession = value; }
        }

        /// <summary>
        /// True only when OnInit found a BaseMap in Session under the posted key.
        /// </summary>
        [Browsable(false)]
        public bool IsSessionRestored
        {
            get { return m_isSessionRestored; }
        }

        [DefaultValue(false)]
        [Description("Enables refreshing of the AnimationLayer associated with the Map.")]
        public bool EnableAnimation
        {
            get { return m_enableAnimation; }
            set { m_enableAnimation = value; }
        }

        /// <summary>
        /// Also overwritten from the animint post field, but only when the auto-track field is
        /// posted as well.
        /// </summary>
        [DefaultValue(2500)]
        [Description("The refreshing interval of the AnimationLayer.")]
        public int AnimationInterval
        {
            get { return m_AnimationInterval; }
            set { m_AnimationInterval = value; }
        }

        /// <summary>
        /// A virtual path; when set, GenerateMap writes image files there instead of caching images
        /// in memory.
        /// </summary>
        [Category("Map Image")]
        [Description("The temporary virtual directory to store image files in.")]
        public string ImageTempDirectory 
        {
            get { return m_imageTempDirectory; }
            set
            {
                m_imageTempDirectory = value;
                ImageTempDirectoryChanged();
            }

        }

        [Category("Appearance")]
        [Editor(typeof(System.Web.UI.Design.ImageUrlEditor), typeof(System.Drawing.Design.UITypeEditor))]
        [Description("The URL of the background image for the Map control.")]
        public string BackImageUrl
        {
            get 
            {
                DelayLoad();
                return m_bkImageUrl; 
            }
            set 
            {
                DelayLoad();
                // Null assignments are ignored, so the URL can be changed but not reset to null.
                if (value != null)
                {
                    m_bkImageUrl = value;
                }
            }
        }
        
        [DefaultValue(3)]
        [Category("Map Image")]
        [Description("The time-out period (in minutes) that specifies how long to keep the map image.")]
        public int ImageTimeout 
        {
            get { return m_nImageTimeout; } 
            set
            {
                // Values below 1 are ignored, so assigning 0 keeps the previous timeout.
                if (value >= 1)
                {
                    m_nImageTimeout = value;
                }
            }
        }

        [DefaultValue(72)]
        [Category("Map Image")]
        [Description("Represents the number of dots per inch (DPI) of the output image.")]
        public int ImageResolution 
        {
            get 
            {
                // Like most properties here, the getter calls DelayLoad so the value is always
                // read from an existing BaseMap, even before one has been restored or created.
                DelayLoad();
                return m_map.ImageResolution; 
            }
            set
            {
                DelayLoad();
                m_map.ImageResolution = value; 
            }
        }

        [DefaultValue(true)]
        [Category("Map Image")]
        [Description("Specifies whether the map image can be progressively displayed when it is " +
            "decompressed (PNG/GIF images).")]
        public bool ImageInterlace
        {
            get 
            {
                DelayLoad();
                return m_map.Interlaced; 
            }
            set 
            {
                DelayLoad();
                m_map.Interlaced = value; 
            }
        }

        [Description("Color of the background of the control.")]
        public override Color BackColor
        {
            get 
            {
                DelayLoad();
                return m_map.BackColor; 
            }
            set 
            { 
                DelayLoad(); 
                // The color is kept in the WebControl style and on the BaseMap, but reads return
                // the BaseMap's value.
                base.BackColor = value; 
                m_map.BackColor = value; 
            }
        }

        [DefaultValue("400px")]
        [Description("The width of the control.")]
        public override Unit Width
        {
            get 
            {
                DelayLoad();
                // The BaseMap holds the size in pixels; each read copies it back into base.Width
                // so the control style matches the map.
                base.Width = Unit.Pixel(m_map.Width);
                return Unit.Pixel(m_map.Width); 
            }
            set
            {
                DelayLoad(); 
                base.Width = value;
                // Only the Unit's number is kept as the pixel width; 400px gives 400 and the unit
                // type is not looked at.
                m_map.Width = (int)value.Value; 
            }
        }

        [DefaultValue("200px")]
        [Description("The height of the control.")]
        public override Unit Height
        {
            get 
            {
                DelayLoad();
                base.Height = Unit.Pixel(m_map.Height);
                return Unit.Pixel(m_map.Height); 
            }
            set 
            { 
                DelayLoad(); 
                base.Height = value; 
                m_map.Height = (int)value.Value; 
            }
        }

        [Category("Map Image")]
        [Description("The format of the map image.")]
        public ImageFormat ImageFormat
        {
            get 
            {
                DelayLoad();
                return m_map.ImageFormat; 
            }
            set 
            { 
                DelayLoad(); 
                m_map.ImageFormat = value; 
            }
        }

        [DefaultValue(1)]
        [Category("Map Image")]
        [Description("The opacity of the map image (GIF/PNG).")]
        public double ImageOpacity
        {
            get 
            {
                DelayLoad();
                return m_map.ImageOpacity; 
            }
            set
			{
                DelayLoad();
                m_map.ImageOpacity = value; 
            }
        }

        [Browsable(false)]
        public Rectangle Extent
        { 
            get 
            {
                DelayLoad();
                return m_map.Extent; 
            }
            set 
            { 
                DelayLoad();
                m_map.Extent = value; 
                SnapZoom(); 

                // Snapping can leave the map showing less than was asked for. If either side of
                // the snapped extent is smaller than requested, one coarser level is taken; asking
                // for a 10-unit-wide extent that snaps to 8 units drops ZoomLevel by one.
                if (IsZoomLevelNavigation())
                {
                    Rectangle zoomed = m_map.Extent;
                    if (zoomed.Width < value.Width || zoomed.Height < value.Height)
                    {
                        ZoomLevel--;
                    }
                }
            }
        }

        [Browsable(false)]
        public int ZoomLevel
        {
            get { return m_zoomLevel; }
            set
            {
                DelayLoad();
                // Ignored when there are no zoom levels or the value lies outside 0 to Count-1;
                // with 5 levels, 5 or -1 change nothing. A valid level sets the map scale to that
                // level's scale.
                if (m_map.m_levels != null)
                {
                    ZoomLevels level = ZoomLevels;
                    if (value >= 0 && value < level.Count)
                    {
                        m_map.MapScale = level[value].Scale;
                        m_zoomLevel = value;
                    }
                }
            }
        }

        [Browsable(false)]
        public Rectangle FullExtent 
        {
            get 
            {
                DelayLoad();
                return m_map.FullExtent; 
            }
            set 
            {
                DelayLoad();
                m_map.FullExtent = value; 
            }
        }

        [Browsable(false)]
        public int LayerCount 
        {
            get 
            {
                DelayLoad();
                return m_map.LayerCount; 
            }
        }

        [Browsable(false)]
        public Callouts Callouts 
        {
            get
            {
                DelayLoad();
                return m_map.Callouts; 
            }
        }

        [Browsable(false)]
        public DrawingUnits DrawingUnits
        {
            get 
            {
                DelayLoad();
                return m_map.DrawingUnits; 
            }
            set 
            { 
                DelayLoad();
                m_map.DrawingUnits = value; 
            }
        }

        [DefaultValue(MeasureUnit.Degree)]
        [Description("The measure unit of the map.")]
        public MeasureUnit MapUnit 
        {
            get 
            {
                DelayLoad();
                return m_map.MapUnit; 
            }
            set 
            { 
                DelayLoad();
                m_map.MapUnit = value; 
            }
        }

        [Browsable(false)]
        public double MapScale 
        {
            get
            {
                DelayLoad();

                // With zoom levels active and a valid index, the reported scale is
                // ToScale(ZoomLevel) rather than the engine's own scale value.
                if (IsZoomLevelNavigation() && 
                    ZoomLevel >= 0 && ZoomLevel < m_map.m_levels.Count)
                {
                    return ToScale(ZoomLevel);
                }

                return m_map.MapScale; 
            }
            set 
            { 
                DelayLoad();
                // The new scale is snapped afterwards, so with zoom levels present an arbitrary
                // scale is replaced by the nearest level's scale.
                m_map.MapScale = value;
                SnapZoom(); 
            }
        }

        [Browsable(false)]
        public MapShapes MapShapes
        {
            get
            {
                DelayLoad();
                return m_map.MapShapes; 
            }
        }

        [Browsable(false)]
        public CoordSystem CoordinateSystem 
        {
            get 
            { 
                DelayLoad(); 
                return m_map.CoordinateSystem; 
            }
            set 
            { 
                DelayLoad();
                // Assignments are ignored while a background layer is set, keeping the system that
                // BackgroundLayer copied from that layer; that setter clears m_backLayer before
                // assigning so this check lets its own value through.
                if (m_map.m_backLayer == null) 
                {
                    m_map.CoordinateSystem = value;
                    SnapZoom();
                }
                
            }
        }

        /// <summary>
        /// Lookup by any key object is passed to BaseMap; RenderWmsLayer and RenderTileLayer use it
        /// with an int index.
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("Layer")]
        [Browsable(false)]
        public Layer this[object layer] 
        {
            get 
            { 
                DelayLoad(); 
                return m_map[layer]; 
            }         
        }

        [DefaultValue(SmoothingMode.Default)]
        [Category("Appearance")]
        [Description("The line rendering quality.")]
        public SmoothingMode SmoothingMode 
        {
            get 
            {
                DelayLoad();
                return m_map.SmoothingMode; 
            }
            set 
            { 
                DelayLoad();
                m_map.SmoothingMode = value; 
            }
        }

        [DefaultValue(FontQuality.SimpleType)]
        [Category("Appearance")]
        [Description("The font rendering quality.")]
        public FontQuality FontQuality 
        {
            get 
            {
                DelayLoad();
                return m_map.FontQuality; 
            }
            set 
            { 
                DelayLoad();
                m_map.FontQuality = value; 
            }
        }

        [Category("Map Image")]
        [Description("The quality of the JPEG image.")]
        public int ImageQuality 
        {
            get 
            {
                DelayLoad();
                return m_map.ImageQuality; 
            }
            set 
            { 
                DelayLoad();
                m_map.ImageQuality = value; 
            }
        }

        [Browsable(false)]
        public ScaleBar ScaleBar
        { 
            get 
            {
                DelayLoad();
                return m_map.ScaleBar; 
            }
        }

        [Browsable(false)]
        public ZoomLevels ZoomLevels 
        {
            get 
            {
                DelayLoad();
                // Created on first read and hooked to ZoomLevelsChangedHandler, so adding the
                // first level selects level 0 at once. An empty list still counts as no level
                // navigation.
                if (m_map.m_levels == null)
                {
                    m_map.m_levels = new ZoomLevels();
                    m_map.m_levels.onchange += ZoomLevelsChangedHandler;
                }

                return m_map.m_levels; 
            }
        }

        [Browsable(false)]
        public MapHotspots Hotspots 
        {
            get { return m_hotspots; }
        }

        [Browsable(false)]
        public AnimationLayer AnimationLayer 
        {
            get 
            { 
                DelayLoad();
                if (m_AnimationLayer == null)
                {
                    m_AnimationLayer = new AnimationLayer();
                }
                return m_AnimationLayer;
            }
        }

        [Description("The number of pixels per inch to calculate the map scale.")]
        public int PixelPerInch
        { 
            get 
            {
                DelayLoad();
                return m_map.PixelPerInch; 
            }
            set 
            {
                DelayLoad();
                m_map.PixelPerInch = value; 
            }
        }

        /// <summary>
        /// The engine's rendered image object, which GenerateMemImage stores in the ASP.NET cache.
        /// </summary>
        [Browsable(false)]
        public object Image 
        {
            get 
            {
                DelayLoad();
                return m_map.Image; 
            }
        }

        [DefaultValue(false)]
        [Description("Specifies whether clicking on a hotspot causes postback.")]
        public bool HotspotPostBack
        {
            get { return m_hotspotCausesPostback; }
            set { m_hotspotCausesPostback = value; }
        }

        [DefaultValue(CacheItemPriority.NotRemovable)]
        [Category("Map Image")]
        [Description("Specifies the priority of the map image (ASP.NET Cache).")]
        public CacheItemPriority ImagePriority
        {
            get { return m_imageCachePriority; }
            set { m_imageCachePriority = value; }
        }

        [Category("Appearance")]
        [TypeConverter(typeof(WebCursorConverter))]
        [Description("Specifies the type of cursor to be displayed for the Map control.")]
        public string Cursor 
        {
            // Null is ignored; client-side posts may also replace the value from the curs field.
            get { return m_cursor; }
            set 
            {
                if (value != null) 
                {
                    m_cursor = value;
                }
            }
        }
        
        [DefaultValue("move")]
        [Category("Appearance")]
        [TypeConverter(typeof(WebCursorConverter))]
        [Description("Specifies the type of cursor to be displayed is panned.")]
        public string PanCursor 
        {
            get { return m_panCursor; }
            set 
            {
                if (value != null) 
                {
                    m_panCursor = value;
                }
            }
        }

        [DefaultValue(true)]
        [Description("Allows the user to pan the map if a map tool other than the Pan tool is selected.")]
        public bool EnablePan 
        {
            get { return m_enablePan; }
            set { m_enablePan = value; }
        }

        [DefaultValue(ClientCoordinateType.ProviderCoordinates)]
        [Description("Specifies the type of coordinates used in the client-side API.")]
        public ClientCoordinateType ClientCoordinateType 
        {
            get { return m_clientCoordType; }
            set { m_clientCoordType = value; }
        }

        [Browsable(false)]
        public BackgroundLayer BackgroundLayer 
        {
            get { return m_map.m_backLayer; }
            set  
            { 
                if (value != null)
                {
                    // Clearing m_backLayer first lets the CoordinateSystem setter below accept the
                    // layer's system. The layer is attached only after its zoom levels, coordinate
                    // system and full extent have been copied, and ZoomFull then resets to level
                    // 0.
                    m_map.m_backLayer = null;
                    m_map.m_levels = value.GetZoomLevels();
                    m_map.m_levels.onchange += ZoomLevelsChangedHandler;

                    CoordinateSystem = value.GetCoordinateSystem();
                    FullExtent = value.GetFullExtent();

                    m_map.m_backLayer = value;
                    ZoomFull();
                }
                else
                {
                    // Removing the layer drops its zoom levels, coordinate system and full extent
                    // together, which returns the map to free scale navigation.
                    m_map.m_backLayer = null;
                    m_map.m_levels = null;
                    CoordinateSystem = null;
                    FullExtent = null;                    
                    ZoomFull();
                }
            }
        }

        /// <summary>
        /// When false the control does not dispose the BaseMap: OnUnload drops its reference, so a
        /// later Dispose finds nothing to dispose.
        /// </summary>
        [Browsable(false)]
        public bool AutoDispose 
        {
            get { return m_autoDispose; }
            set { m_autoDispose = value; }
        }

        [Browsable(false)]
        public Markers Markers 
        {
            get 
            {
                // Created on first read; MarkersCreated reports whether that has happened without
                // creating the collection.
                if (m_map.m_markers == null)
                {
                    m_map.m_markers = new Markers();
                }

                return m_map.m_markers;
            }
        }

        [Browsable(false)]
        public Style TooltipStyle 
        {
            get { return m_tooltipStyle; }
        }

        public override bool Visible
        {
            get
            {
                // Calls coming from System.Web always see true, so the framework keeps treating
                // the control as visible, while page code and the view state see the stored flag.
                string callingAssemblyName = Assembly.GetCallingAssembly().FullName;
                if (callingAssemblyName.StartsWith("System.Web,"))
                {
                    return true;
                }

                return m_visible; 
            }
            set { m_visible = value; }
        }

        
        /// <summary>
        /// Each On method below raises its event only when a handler is attached, passing this
        /// control as the sender.
        /// </summary>
        protected virtual void OnPointTool(PointToolEventArgs e) 
        {
            if (PointTool != null) 
            {
                PointTool(this, e);
            }
        }

        protected virtual void OnInfoTool(InfoToolEventArgs e) 
        {
            if (InfoTool != null) 
            {
                InfoTool(this, e);
            }
        }

        protected virtual void OnInfoWindowTool(InfoWindowToolEventArgs e)
        {
            if (InfoWindowTool != null)
            {
                InfoWindowTool(this, e);
            }
        }
        
        protected virtual void OnLineTool(LineToolEventArgs e) 
        {
            if (LineTool != null) 
            {
                LineTool(this, e);
            }
        }

        protected virtual void OnPolylineTool(PolylineToolEventArgs e) 
        {
            if (PolylineTool != null) 
            {
                PolylineTool(this, e);
            }
        }

        protected virtual void OnRectangleTool(RectangleToolEventArgs e) 
        {
            if (RectangleTool != null) 
            {
                RectangleTool(this, e);
            }
        }

        protected virtual void OnCircleTool(CircleToolEventArgs e) 
        {
            if (CircleTool != null) 
            {
                CircleTool(this, e);
            }
        }

        protected virtual void OnPolygonTool(PolygonToolEventArgs e) 
        {
            if (PolygonTool != null) 
            {
                PolygonTool(this, e);
            }
        }

        protected virtual void OnRefreshAnimationLayer(RefreshAnimationLayerArgs e)
        {
            if (RefreshAnimationLayer != null)
            {
                RefreshAnimationLayer(this, e);
            }
        }

        protected virtual void OnMarkerClick(MarkerClickEventArgs e)
        {
            if (MarkerClick != null)
            {
                MarkerClick(this, e);
            }
        }

        protected virtual void OnHotspotClick(HotspotClickEventArgs e)
        {
            if (HotspotClick != null)
            {
                HotspotClick(this, e);
            }
        }

        protected virtual void OnHotspotInfoClick(HotspotClickEventArgs e)
        {
            if (HotspotInfoClick != null)
            {
                HotspotInfoClick(this, e);
            }
        }


        /// <summary>
        /// Assignments are discarded; the getter returns the base value.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        public override Color ForeColor
        {
            get { return base.ForeColor; }
            set { }
        }

        /// <summary>
        /// Read-only override: no setter is declared here.
        /// </summary>
        public override FontInfo Font { get { return base.Font; } }

        // IPostBackEventHandler
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        public virtual void RaisePostBackEvent(string eventArgument)
        {
            // The argument is a two-letter prefix plus payload: HS and HI carry a hotspot
            // argument, MC a marker index. For example MC3 raises MarkerClick for marker 3 only if
            // markers exist and there are at least four; other prefixes are ignored.
            if (eventArgument != null && eventArgument.Length > 0)
            {
                if (eventArgument.StartsWith("HS"))
                {
                    OnHotspotClick(new HotspotClickEventArgs(eventArgument.Substring(2)));
                    return;
                }

                if (eventArgument.StartsWith("HI"))
                {
                    OnHotspotInfoClick(new HotspotClickEventArgs(eventArgument.Substring(2)));
                    return;
                }

                if (eventArgument.StartsWith("MC"))
                {
                    // A non-numeric payload makes Convert.ToInt32 throw, and nothing in this
                    // method catches it.
                    int index = Convert.ToInt32(eventArgument.Substring(2));
                    if (MarkersCreated &&
                        index >= 0 && index < Markers.Count)
                    {
                        OnMarkerClick(new MarkerClickEventArgs(index));
                    }
                    return;
                }
            }
        }

        
        /*
         * Map Methods
         */

        public Layer AddLayer(object layerSource)
        {
            // Like the other public wrappers that follow, it makes sure m_map exists through
            // DelayLoad, then forwards the call unchanged and returns the BaseMap's result.
            DelayLoad(); 
            return m_map.AddLayer(layerSource);
        }

        public Layer AddPointDataLayer(DataTable dataTable, string xField, string yField)
        {
            DelayLoad(); 
            return m_map.AddPointDataLayer(dataTable, xField, yField);
        }

        public Layer AddShapeDataLayer(DataTable dataTable, string shapeField)
        {
            DelayLoad(); 
            return m_map.AddShapeDataLayer(dataTable, shapeField);
        }

        public Layer AddSpatialDataLayer(DataTable dataTable, string geometryField)
        {
            DelayLoad(); 
            return m_map.AddSpatialDataLayer(dataTable, geometryField);
        }

        /*
         * Cleanup
         */
        public override void Dispose() 
        {
            // The BaseMap is disposed only when the control owns it and still holds it; OnUnload
            // has already dropped the reference if the map went to Session. The info window is
            // released in every case.
            if (m_map != null && m_autoDispose) 
            {
                m_map.Dispose();
                m_map = null;
            }

            DisposeInfoWindow();

            base.Dispose();
        }


        /*
         * Map Navigation
         */
        public void CenterAt(Point point)
        {
            DelayLoad(); 
            m_map.CenterAt(point);
        }

        public void CenterAndZoom(Point point, int zoomLevel)
        {
            // The level is applied before the center, so the result is centered on the point at
            // the new scale. A null point only changes the level, and an invalid level is ignored
            // while centering still happens.
            ZoomLevel = zoomLevel;
            if (point != null)
            {
                CenterAt(point);
            }
        }

        public void Pan(int deltaX, int deltaY) 
        {
            // Deltas are screen pixels. X is added but Y subtracted because screen y grows
            // downward while map y grows upward; a deltaY of 10 moves the center ten pixels' worth
            // of map units toward lower y. CenterAt keeps the scale.
            double mDeltaX = ToMapDistance(deltaX);
            double mDeltaY = ToMapDistance(deltaY);
            Point center = Extent.Center;

            center.X += mDeltaX;
            center.Y -= mDeltaY;
            CenterAt(center);
        }

        public void Pan(CompassDirection direction ,int percentage)
        {
            DelayLoad(); 
            m_map.Pan(direction, percentage);
        }

        public void ZoomIn(Point point) 
        {
            DelayLoad(); 
            // Without zoom levels the BaseMap zooms by its own rule. With levels the point becomes
            // the center and the level rises by one, unless it is already the last level, in which
            // case nothing happens, not even centering; with 5 levels, level 4 stays.
            if (!IsZoomLevelNavigation())
            {
                m_map.ZoomIn(point);
            }
            else
            {
                if (ZoomLevel < ZoomLevels.Count - 1)
                {
                    CenterAt(point);
                    ZoomLevel++;
                }
            }
        }

        public void ZoomOut(Point point) 
        {
            DelayLoad(); 
            // Mirror of ZoomIn: with zoom levels, a call at level 0 does nothing at all.
            if (!IsZoomLevelNavigation())
            {
                m_map.ZoomOut(point);
            }
            else 
            {
                if (ZoomLevel > 0)
                {
                    CenterAt(point);
                    ZoomLevel--;
                }
            }
        }

        public void ZoomFull()
        {
            DelayLoad(); 
            m_map.ZoomFull();

            // With zoom levels the full extent is followed by level 0, whose scale then replaces
            // the one ZoomFull produced.
            if (IsZoomLevelNavigation())
            {
                ZoomLevel = 0;
            }
        }

        /*
         * Coordinate conversion
         */
        public Point ToMapPoint(int x, int y) 
        {
            // ToMapPoint turns control pixels into map units and FromMapPoint does the reverse;
            // the render methods use FromMapPoint to place markers, animation events and paths.
            DelayLoad(); 
            return m_map.ToMapPoint(x, y);
        }

        public Point FromMapPoint(Point mapPoint) 
        {
            DelayLoad(); 
            return m_map.FromMapPoint(mapPoint);
        }

        public double MeasureDistance(Point point1, Point point2) 
        {
            DelayLoad(); 
            return m_map.MeasureDistance(point1, point2);
        }

        public double ToMapDistance(int distance) 
        {
            // Pixel length to map units at the current scale; Pan, the circle tool, tile sizing
            // and GetCenterCoordInfo rely on it.
            DelayLoad(); 
            return m_map.ToMapDistance(distance);
        }

        public int FromMapDistance(double distance) 
        {
            DelayLoad();
            return m_map.FromMapDistance(distance);
        }

        /*
         * Layer management
         */
        public void RemoveLayer(Layer layer) 
        {
            DelayLoad(); 
            m_map.RemoveLayer(layer);
        }

         public void RemoveLayer(string layerName) 
        {
            DelayLoad(); 
            m_map.RemoveLayer(layerName);
        }

        public void RemoveLayer(int index)   
        {
            DelayLoad(); 
            m_map.RemoveLayer(index);
        }

        public void MoveLayer(int from, int to) 
        {
            DelayLoad(); 
            m_map.MoveLayer(from, to);
        }

        public void RemoveAllLayers()
        {
            DelayLoad(); 
            m_map.RemoveAllLayers();
        }

        /*
         * Query, General Information
         */
        public double CalculateScale(double mapWidth, MeasureUnit unit, int imageWidth)
        {
            DelayLoad(); 
            return m_map.CalculateScale(mapWidth, unit, imageWidth);
        }

        
        /*
         * Drawing
         */

        public void DrawPoint(double x, double y, Symbol symbol)
        {
            DelayLoad(); 
            m_map.DrawPoint(x, y, symbol);
        }

        /// <summary>
        /// The Point overloads unpack coordinates and defer to the double-based versions, which do
        /// the DelayLoad.
        /// </summary>
        public void DrawPoint(Point point, Symbol symbol)
        {
            DrawPoint(point.X, point.Y, symbol);
        }

        public void DrawRectangle(Rectangle rectangle, Symbol symbol)
        {
            DrawRectangle(rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Bottom, symbol);
        }
        
        public void DrawRectangle(double left, double top, double right, double bottom, Symbol symbol)
        {
            DelayLoad(); 
            m_map.DrawRectangle(left, top, right, bottom, symbol);
        }

        public void DrawLine(Point p1, Point p2, Symbol symbol)
        {
            DrawLine(p1.X, p1.Y, p2.X, p2.Y, symbol);
        }
        public void DrawLine(double x1, double y1, double x2, double y2, Symbol symbol)
        {
            DelayLoad(); 
            m_map.DrawLine(x1, y1, x2, y2, symbol);
        }

        public void DrawEllipse(double left, double top, double right, double bottom, Symbol symbol)
        {
            DelayLoad(); 
            m_map.DrawEllipse(left, top, right, bottom, symbol);
        }

        public void DrawString(double x, double y, string strText, Font font)
        {
            DelayLoad(); 
            m_map.DrawString(x, y, strText, font);
        }

        public void DrawShape(object shape, Symbol symbol)
        {
            DelayLoad(); 
            m_map.DrawShape(shape, symbol);
        }

        public void DrawLabel(string text, object shape, Font font)
        {
            DelayLoad(); 
            m_map.DrawLabel(text, shape, font);
        }

        /*
         * Zoom
         */
        public void ZoomScale(Point point, double scale)
        {
            DelayLoad(); 
            // Snapping afterwards means that with zoom levels the requested scale is replaced by
            // the nearest level's scale.
            m_map.ZoomScale(point, scale);
            SnapZoom();
        }

        public bool IsLayerVisible(object layer)
        { 
            DelayLoad();
            return m_map.IsLayerVisible(layer); 
        }

        public double ConvertDistance(double distance, MeasureUnit fromUnit, MeasureUnit toUnit)
        {
            DelayLoad(); 
            return m_map.ConvertDistance(distance, fromUnit, toUnit);
        }

        public double ConvertArea(double area, MeasureUnit fromUnit, MeasureUnit toUnit)
        {
            DelayLoad(); 
            return m_map.ConvertArea(area, fromUnit, toUnit);
        }

        public Recordset Identify(Point point, int distance)
        {
            DelayLoad(); 
            return m_map.Identify(point, distance);
        }

        public string SaveTempImage(string tempDir)
        {
            DelayLoad(); 
            return m_map.SaveTempImage(tempDir);
        }

        public bool SaveImage(string filename)
        { 
            DelayLoad(); 
            return m_map.SaveImage(filename);
        }


        public Layer FindLayer(string layerName)
        {
            DelayLoad(); 
            return m_map.FindLayer(layerName);
        }

        public int GetLayerIndex(string layerName)
        {
            DelayLoad(); 
            return m_map.GetLayerIndex(layerName);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        public virtual IEnumerator GetEnumerator()
        {
            // Enumerating the control enumerates the BaseMap, which is what the IEnumerable
            // implementation exposes.
            DelayLoad(); 
            return m_map.GetEnumerator();
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        public virtual bool LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection)
        {
            string strVal;

            // The control's own state field is read first, so properties restored from it can be
            // overridden by the posted fields handled after it.
            string strViewState = postCollection[ViewStateName];
            if (strViewState != null)
            {
                _LoadViewState(strViewState);
            }

            // Both loaders run, but each returns at once unless the ClientScript mode matches, so
            // only one of them can set its postback flag.
            LoadServerSidePostData(postDataKey, postCollection);
            LoadClientSidePostData(postDataKey, postCollection);

            // Any parse error in the animation or visibility fields is swallowed and the values
            // read so far stay. The interval is read only when the auto-track field is present; 1
            // enables animation, any other number disables it.
            try
            {
                strVal = postCollection[InputAutoTrackName];
                if (strVal != null)
                {
                    EnableAnimation = (Convert.ToInt32(strVal) == 1);
                    string strInterval = postCollection[AnimationIntervalName];
                    if (strInterval != null)
                    {
                        AnimationInterval = Convert.ToInt32(strInterval);
                    }
                }
                
                strVal = postCollection[VisibleName];
                if (strVal != null)
                {
                    Visible = (Convert.ToInt32(strVal) == 1);
                }
            }
            catch (Exception)
            {
            }

            // Returning true makes ASP.NET call RaisePostDataChangedEvent for this control on
            // every postback.
            return true;
        }
        

        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        public virtual void RaisePostDataChangedEvent()
        {
            // Nothing is done when the control is disabled. Each handler checks its own flag from
            // LoadPostData; server-side needs NoScript, the other two need scripting, and the
            // client flag is never set for API posts, so at most one of them acts.
            if (Interactive)
            {
                HandleServerSidePostback();
                HandleApiCall();
                HandleClientSidePostback();
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        public void UseMapCenterForScale(bool bUse)
        {
            // Passes the flag to the engine only; the m_UseMapCenterForScale field that the view
            // state saves is set separately by _LoadViewState.
            DelayLoad(); 
            m_map.UseMapCenterInScaleCalculation(bUse);
        }

        

        protected override void OnPreRender(EventArgs e)
        {
            // The stored level is reapplied first so the map scale matches m_zoomLevel.
            // RegisterRequiresPostBack makes ASP.NET call LoadPostData on the next postback even
            // though no form field carries this control's UniqueID.
            RestoreZoomLevel();
            Page.RegisterRequiresPostBack(this);

            RegisterToolsScript();
            PreRenderHotspots();
            RegisterAjaxScript();

            RegisterInfoCacheDiv();
            RegisterZoomInOutGifs();
            RegisterSession();
            RegisterBackLayer();
            RegisterPrintFrame();

            base.OnPreRender(e);
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // The BaseMap is obtained this early, from Session or freshly created, so every later
            // stage finds it.
            RestoreSession();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Sets the extent and zoom level back to the values decoded from the post;
            // RestoreZoomLevel pushes m_zoomLevel through the ZoomLevel setter so the map scale
            // follows it.
            RestoreExtentAndZoomLevel();
        }

        protected override void OnUnload(EventArgs e)
        {
            base.OnUnload(e);
            // SaveSession runs first: with session enabled it stores the BaseMap and clears m_map,
            // so neither the AutoDispose check nor Dispose touches the stored instance.
            SaveSession();

            if (m_autoDispose == false)
            {
                m_map = null;
            }

            // Temp files are cleaned only when this request saved an image file; RemoveTempFiles
            // gets the folder and the timeout in minutes, and any error text it returns is thrown
            // as an exception.
            if (m_imageTempFolder != null)
            {
                Tools tools = new Tools();
                string strError = tools.RemoveTempFiles(m_imageTempFolder, m_nImageTimeout);
                if (strError.Length != 0)
                {
                    throw new Exception(strError);
                }
            }
        }

        protected override void LoadViewState(object savedState)
        {
            base.LoadViewState(savedState);
        }

        protected override object SaveViewState()
        {
            return base.SaveViewState();
        }
        
        /// <summary>
        /// The control renders as a div element.
        /// </summary>
        protected override HtmlTextWriterTag TagKey 
        {
            get { return HtmlTextWriterTag.Div; }
        }
        

        /// <summary>
        /// Creates the BaseMap on first need and again only after m_map has been set back to null.
        /// In design mode it first hands the designer Site to MapEnv before the map is created.
        /// </summary>
        private void DelayLoad() 
        {
            if (m_map == null) 
            {
                m_errorMessage = string.Empty;

                if (IsDesignMode == true) 
                {
                    MapEnv.SetProjectDir(Site);
                    MapEnv.RegisterImageHandler(Site);
                }

                m_map = new BaseMap();
            }
        }

        private bool IsDesignMode 
        {
            get { return m_designMode; }
        }


        /// <summary>
        /// When something was painted, the image object goes into Page.Cache under a new temp name,
        /// expiring at now plus ImageTimeout minutes with no sliding expiry, and the returned URL
        /// asks MapImageHandler.axd for that name. With nothing painted, the embedded pixel.gif URL
        /// is returned.
        /// </summary>
        private string GenerateMemImage()
        {
            object img = m_map.Image;
            if (m_map.IsAnythingPainted == true)
            {
                string imageName = GetTempFilename();
                DateTime dtExpires = DateTime.Now.AddMinutes(m_nImageTimeout);

                Page.Cache.Add(imageName, img, null, dtExpires, TimeSpan.Zero, m_imageCachePriority, null);
                return string.Format("MapImageHandler.axd?image={0}", imageName);
            }
            else
            {
                return GetEmbedFileUrl("pixel.gif");
            }
        }

        /// <summary>
        /// Builds names such as temp_ followed by a GUID and the extension for the image format;
        /// formats other than the four listed get no extension.
        /// </summary>
        private string GetTempFilename()
        {
            StringBuilder builder = new StringBuilder("temp_");
            builder.Append(Guid.NewGuid().ToString());
            switch (ImageFormat)
            {
                case ImageFormat.Bmp:
                    builder.Append(".bmp");
                    break;
                case ImageFormat.Jpeg:
                    builder.Append(".jpg");
                    break;
                case ImageFormat.Png:
                    builder.Append(".png");
                    break;
                case ImageFormat.Gif:
                    builder.Append(".gif");
                    break;
            }

            return builder.ToString();
        }


        /// <summary>
        /// Any exception while generating the image falls back to the embedded pixel.gif URL.
        /// </summary>
        private string GetImageLink() 
        {
            try
            {
                return GenerateMap(); 
            }
            catch(Exception) 
            {
            }

            return GetEmbedFileUrl("pixel.gif");
        }

        

        private string GenerateMap()
        {
            // A non-empty ImageTempDirectory selects file output; otherwise the image is served
            // from memory through the cache.
            if (ImageTempDirectory != null && ImageTempDirectory != string.Empty)
            {
                // save to temporary directory and returns its URL.
				string tempFile = m_map.SaveTempImage(Page.MapPath(m_imageTempDirectory));

				// The saved file's presence is checked on disk; a missing file raises an
				// exception, which GetImageLink turns into the pixel.gif fallback.
				if(!File.Exists(Path.Combine(Page.MapPath(m_imageTempDirectory), tempFile)))
				{
					throw new Exception("Can't save map image at " + Page.MapPath(m_imageTempDirectory));
				}

                // location of temporary files
                m_imageTempFolder =  Page.MapPath(m_imageTempDirectory);

				// A slash is added between directory and file name when the directory lacks one:
				// ~/temp and temp_x.png become ~/temp/temp_x.png before ResolveUrl.
				if(m_imageTempDirectory.EndsWith("/"))
				{
					return ResolveUrl(m_imageTempDirectory + tempFile);
				}
				else
				{
					tempFile = "/" + tempFile;
					return ResolveUrl(m_imageTempDirectory + tempFile);
				}
            }
            else
            {
                return GenerateMemImage();
            }
        }

        /// <summary>
        /// With the server-side UI on an enabled control the map is an input of type image, so a
        /// click submits its pixel position as Name.x and Name.y, which LoadServerSidePostData
        /// reads; otherwise a plain img is written. The cursor style is set here only when the
        /// client-side UI is not rendered.
        /// </summary>
        private void RenderMapImageTag(HtmlTextWriter writer)
        {
            if (!RenderClientSideUI)
            {
                writer.AddStyleAttribute(HtmlTextWriterStyle.Cursor, m_cursor);
            }

            if (IsServerSideUI == true && Interactive)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Type, "image");
                writer.AddAttribute(HtmlTextWriterAttribute.Name, MapImageName);
                writer.RenderBeginTag(HtmlTextWriterTag.Input);
                writer.RenderEndTag();
            }
            else
            {
                writer.RenderBeginTag(HtmlTextWriterTag.Img);
                writer.RenderEndTag();
            }
        }

        private void ImageTempDirectoryChanged() 
        {
            if (IsDesignMode == true) 
            {
                if (m_imageTempDirectory.Length == 0) 
                {
                }
            }
        }


        /*
         * ViewState
         */
        private void _LoadViewState(object savedState)
        {
            // Restores settings in exactly the order and with the same field widths that
            // _SaveViewState writes them; adding, removing or reordering a field on one side
            // breaks every field after it. Nothing is restored when view state is disabled, and
            // any exception, including a failed Unprotect, ends the restore silently with the
            // fields read so far applied.
            if (EnableViewState == false) 
            {
                return;
            }

            m_postBackExtent = null;

            try 
            {
                byte[] settings = null;
                string encodedSettings = savedState as string;
                // A state object that is not a string leaves settings null, and nothing is
                // restored.
                if (encodedSettings != null)
                {
                    // Signed and encrypted by MachineKey.Protect. (Mono's LosFormatter(true, key)
                    // overwrites the machine key, and the page's own view state then fails.)
                    settings = System.Web.Security.MachineKey.Unprotect(
                        Convert.FromBase64String(encodedSettings), "AspMap.Web.Map", UniqueID);
                }

                if (settings != null) 
                {
                    BinaryReader reader = new BinaryReader(new MemoryStream(settings));
                    ClientScript = (ClientScriptType) reader.ReadByte();
                    MapTool = (MapTool) reader.ReadByte();
                    ImageFormat = (ImageFormat) reader.ReadByte();
                    ImageTimeout = reader.ReadInt32();
                    MapUnit = (MeasureUnit) reader.ReadInt16();
                    SmoothingMode = (SmoothingMode) reader.ReadByte();
                    FontQuality = (FontQuality) reader.ReadByte();
                    ImageQuality = reader.ReadInt16();
                    BackColor = Color.FromArgb(reader.ReadInt32());
                    m_toolShape.LineColor = Color.FromArgb(reader.ReadInt32());
                    m_toolShape.LineWidth = reader.ReadInt32();
                    PixelPerInch = reader.ReadInt16();
                    Enabled = reader.ReadBoolean();
                    EnableAnimation = reader.ReadBoolean();
                    AnimationInterval = reader.ReadInt32();
                    EnableSession = reader.ReadBoolean();
                    ImageOpacity = reader.ReadDouble();
                    Cursor =  reader.ReadString();
                    PanCursor = reader.ReadString();
                    EnablePan = reader.ReadBoolean();
                    // Written straight to the field as one byte, bypassing the setter;
                    // RestoreZoomLevel applies it to the map later, and levels above 255 do not
                    // survive the round trip.
                    this.m_zoomLevel = reader.ReadByte();

                    Visible = reader.ReadBoolean();

                    // The flag is both kept for the next save and passed to the engine.
                    bool useMapCenter = reader.ReadBoolean();
                    m_UseMapCenterForScale = useMapCenter;
                    UseMapCenterForScale(useMapCenter);
                    Callouts.Read(reader, MapEnv.Version);
                    bool scaleBarExists = reader.ReadBoolean();
                    if (scaleBarExists) 
                    {
                        m_map.ScaleBar.Read(reader, MapEnv.Version);
                    }

                    // The size is restored before the extent, so the extent is applied to a map of
                    // the posted pixel size.
                    Width = Unit.Pixel(reader.ReadInt32());
                    Height = Unit.Pixel(reader.ReadInt32());
                    m_postBackExtent = new Rectangle();
                    m_postBackExtent.Read(reader);
                    // Assigning through Extent snaps to zoom levels, while the unsnapped rectangle
                    // stays in m_postBackExtent for RestoreExtent.
                    Extent = m_postBackExtent;

                    // Shapes and markers are each preceded by a presence flag and read only when
                    // the flag is true.
                    bool bRestoreShapes = reader.ReadBoolean();
                    if (bRestoreShapes == true)
                    {
                        m_map.MapShapes.Read(reader, MapEnv.Version);
                    }

                    bool createdMarkers = reader.ReadBoolean();
                    if (createdMarkers)
                    {
                        Markers.Read(reader, MapEnv.Version);
                    }
                }
            }
            catch (Exception) 
            {
                // error loading state
            }
        }

        /// <summary>
        /// Serializes the settings with a BinaryWriter, then signs and encrypts the bytes with
        /// MachineKey.Protect using this control's UniqueID as a purpose, so a block made for one
        /// control fails to unprotect in a control with a different UniqueID. Returns Base64 text,
        /// or null when view state is disabled or any write fails.
        /// </summary>
        private object _SaveViewState()
        {
            if (EnableViewState == false) 
            {
                return null;
            }

            BinaryWriter writer;
            MemoryStream stream;
            try 
            {
                stream = new MemoryStream();
                writer = new BinaryWriter(stream);

                writer.Write((byte) ClientScript);
                writer.Write((byte) MapTool);
                writer.Write((byte)ImageFormat);
                writer.Write(ImageTimeout);
                writer.Write((short)MapUnit);
                writer.Write((byte)SmoothingMode);
                writer.Write((byte)FontQuality);
                writer.Write((short)ImageQuality);
                writer.Write(BackColor.ToArgb());
                writer.Write(m_toolShape.LineColor.ToArgb());
                writer.Write(m_toolShape.LineWidth);
                writer.Write((short)PixelPerInch);
                writer.Write(Enabled);
                writer.Write(EnableAnimation);
                writer.Write(AnimationInterval);
                writer.Write(m_enableSession);
                writer.Write(ImageOpacity);
                writer.Write(Cursor);
                writer.Write(PanCursor);
                writer.Write(EnablePan);
                // Cast to byte to match the ReadByte in _LoadViewState.
                writer.Write((byte)m_zoomLevel);
                writer.Write(Visible);
                writer.Write(m_UseMapCenterForScale);
                Callouts.Write(writer);
                // Optional parts are written as a flag, then the data only when it exists, so
                // saving creates no scale bar, shapes or markers.
                writer.Write(m_map.ScaleBarCreated);
                if (m_map.ScaleBarCreated) 
                {
                    m_map.ScaleBar.Write(writer);
                }

                writer.Write((int)Width.Value);
                writer.Write((int)Height.Value);
                Extent.Write(writer);

                writer.Write(m_map.MapShapesCreated);
                if (m_map.MapShapesCreated)
                {
                    m_map.MapShapes.Write(writer);
                }
                
                writer.Write(MarkersCreated);
                if (MarkersCreated)
                {
                    m_map.m_markers.Write(writer);
                }

                // MemoryStream.ToArray still works after Close, so the bytes are taken after the
                // stream is closed.
                stream.Close();

                return Convert.ToBase64String(System.Web.Security.MachineKey.Protect(
                    stream.ToArray(), "AspMap.Web.Map", UniqueID));
            }
            catch (Exception) 
            {
            }

            return null;
        }


        /// <summary>
        /// The Name properties give the keys looked up in the posted form, built from UniqueID with
        /// colon suffixes; the ID properties give element ids built from ClientID.
        /// </summary>
        private string MapImageName 
        {
            get { return UniqueID + ":Image"; }
        }

        private string MapImageID 
        {
            get { return ClientID + "_Image"; }
        }

        private string MapCanvasName
        {
            get { return this.UniqueID + ":Canvas"; }
        }

        private string MapCanvasID
        {
            get { return this.ClientID + "_Canvas"; }
        }

        private string MapToolName 
        {
            get { return UniqueID + ":tool"; }
        }

        private string MapToolID 
        {
            get { return ClientID + "_tool"; }
        }

        private string OverrideToolName
        {
            get { return UniqueID + ":otool"; }
        }

        private string OverrideToolID
        {
            get { return ClientID + "_otool"; }
        }

        private string InputCoordName_X 
        {
            get { return UniqueID + ":x"; }
        }

        private string InputCoordID_X 
        {
            get { return ClientID + "_x"; }
        }

        private string InputCoordName_Y 
        {
            get { return UniqueID + ":y"; }
        }

        private string InputCoordID_Y
        {
            get { return ClientID + "_y"; }
        }

        private string InputArgsName 
        {
            get { return UniqueID + ":arg"; }
        }

        private string InputArgsID 
        {
            get { return ClientID + "_arg"; }
        }

        private string VisibleName 
        {
            get { return UniqueID + ":vis"; }
        }

        private string VisibleID 
        {
            get { return ClientID + "_vis"; }
        }

        private string ToolArgName 
        {
            get { return UniqueID + ":targ"; }
        }

        private string ToolArgID 
        {
            get { return ClientID + "_targ"; }
        }

        private string ToolButtonName 
        {
            get { return UniqueID + ":tbutt"; }
        }

        private string ToolButtonID 
        {
            get { return ClientID + "_tbutt"; }
        }

        private string InputAutoTrackName 
        {
            get { return UniqueID + ":at"; }
        }

        private string InputAutoTrackID 
        {
            get { return ClientID + "at"; }
        }

        private string MetersPerPixelName 
        {
            get { return UniqueID + ":mpp"; }
        }

        private string MetersPerPixelID 
        {
            get { return ClientID + "_mpp"; }
        }

        private string DegreesPerPixelID
        {
            get { return ClientID + "_dpp"; }
        }

        private string XDegreesID
        {
            get { return ClientID + "_xd"; }
        }

        private string YDegreesID
        {
            get { return ClientID + "_yd"; }
        }

        private string UnitsPerPixelID
        {
            get { return ClientID + "_upp"; }
        }

        private string XUnitsID
        {
            get { return ClientID + "_xu"; }
        }

        private string YUnitsID
        {
            get { return ClientID + "_yu"; }
        }

        private string LineWidthID
        {
            get { return ClientID + "_tlw"; }
        }

        private string LineColorID
        {
            get { return ClientID + "_tlc"; }
        }

        private string MilesStringID
        {
            get { return ClientID + "_mis"; }
        }


        private string FeetStringID
        {
            get { return ClientID + "_fts"; }
        }

        private string KilometersStringID
        {
            get { return ClientID + "_kms"; }
        }

        private string MetersStringID
        {
            get { return ClientID + "_mts"; }
        }

        private string RefreshFlagID 
        {
            get { return ClientID + "_rf"; }
        }

        private string ViewStateName 
        {
            get { return UniqueID + ":viewst"; }
        }

        private string ViewStateID 
        {
            get { return ClientID + "_viewst"; }
        }

        private string AnimationArgumentName
        {
            get { return UniqueID + ":animarg"; }
        }

        private string AnimationArgumentID
        {
            get { return ClientID + "_animarg"; }
        }

        private string AnimationIntervalName
        {
            get { return UniqueID + ":animint"; }
        }

        private string AnimationIntervalID
        {
            get { return ClientID + "animint"; }
        }

        private string CursorName
        {
            get { return UniqueID + ":curs"; }
        }

        private string CursorID
        {
            get { return ClientID + "_curs"; }
        }

        private string PanCursorName
        {
            get { return UniqueID + ":curspan"; }
        }

        private string PanCursorID
        {
            get { return ClientID + "_curspan"; }
        }

        private string AnimationDivID
        {
            get { return ClientID + "_animdiv"; }
        }

        private string InfoDivID
        {
            get { return ClientID + "_infodiv"; }
        }

        private string InfoContentDivID
        {
            get { return ClientID + "_infodivc"; }
        }

        private string CalloutImgID
        {
            get { return ClientID + "_infoct"; }
        }

        private string EnablePanID
        {
            get { return ClientID + "_enpan"; }
        }


        private string EnableMouseWheelID
        {
            get { return ClientID + "_emw"; }
        }

        private string ApiCallName
        {
            get { return UniqueID + ":api"; }
        }

        private string ApiCallID
        {
            get { return ClientID + "_api"; }
        }

        private string ZoomLevelID
        {
            get { return ClientID + "zoom"; }
        }

        private string ZoomLevelCountID
        {
            get { return ClientID + "zlct"; }
        }

        private string MapScaleID
        {
            get { return ClientID + "scl"; }
        }

        /// <summary>
        /// NoScript is the only setting that selects the server-side UI; every other ClientScript
        /// value means the client-side UI.
        /// </summary>
        private bool IsServerSideUI
        {
            get { return m_clientScript == ClientScriptType.NoScript; }
        }

        private bool IsClientSideUI
        {
            get { return !IsServerSideUI; }
        }

        private bool IsServerSidePostback
        {
            get { return m_serverSidePostback; }
        }

        private bool IsClientSidePostback
        {
            get { return m_clientSidePostback; }
        }

        private bool IsApiCall
        {
            get { return m_isApiCall; }
        }
        
        private string BackLayerServiceID 
        {
            get { return ClientID + "blservice"; }
        }

        private string BackLayerTypeID 
        {
            get { return ClientID + "bltype"; }
        }

        private string BackLayerVisibleID 
        {
            get { return ClientID + "blvisible"; }
        }

        /// <summary>
        /// Lower-cased ClientID followed by _tools.
        /// </summary>
        private string ToolsScriptVariable 
        {
            get { return ClientID.ToLower() + "_tools"; }
        }

        
        /*
         * Server-side handlers
         */

        private bool LoadServerSidePostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection)
        {
            string strYValue = null;
            // The flag is cleared at the start of each load. Both Name.x and Name.y must be
            // present and numeric; otherwise the method returns false with the flag off, and a
            // parse error is swallowed.
            m_serverSidePostback = false;

            if (IsServerSideUI == false)
            {
                return false;
            }

            try
            {
                string strXValue = postCollection[MapImageName + ".x"];
                if (strXValue != null && strXValue != string.Empty)
                {
                    strYValue = postCollection[MapImageName + ".y"];
                    if (strYValue != null && strYValue != string.Empty)
                    {
                        m_serverSideX = System.Convert.ToInt32(strXValue);
                        m_serverSideY = System.Convert.ToInt32(strYValue);
                        m_serverSidePostback = true;
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        private void HandleServerSidePostback()
        {
            // The posted extent is restored before converting the click, so the pixel is mapped
            // against the extent the user saw. ZoomExtent and Pan both just recenter on the click;
            // tools not listed are ignored in this mode.
            if (IsServerSidePostback)
            {
                RestoreExtentAndZoomLevel();
                Point mapPoint = m_map.ToMapPoint(m_serverSideX, m_serverSideY);
                switch (MapTool)
                {               
                    case MapTool.ZoomIn:
                        ZoomIn(mapPoint);
                        break;

                    case MapTool.ZoomOut:
                        ZoomOut(mapPoint);
                        break;

                    case MapTool.ZoomExtent:
                    case MapTool.Pan:
                        CenterAt(mapPoint);
                        break;

                    case MapTool.InfoTool:
                        OnInfoTool(new InfoToolEventArgs(mapPoint, m_toolArgument));
                        break;

                    case MapTool.PointTool:
                        OnPointTool(new PointToolEventArgs(mapPoint, m_toolArgument));
                        break;
                }
            }
        }


        /*
         * Client-side handlers
         */

        private bool LoadClientSidePostData(string postDataKey, 
            System.Collections.Specialized.NameValueCollection postCollection)
        {
            string[] xValues = null;
            string[] yValues = null;
            char[] separators = null;
            string strVal = null;
            string strVal2 = null;

            int i = 0;

            // All client flags are reset before the mode check, so a post handled in server-side
            // mode leaves them false.
            m_clientSidePostback = false;
            m_isApiCall = false;
            m_overrideTool = MapTool.NoTool;

            if (IsClientSideUI == false)
            {
                return false;
            }

            // Points and args are cleared only in client-side mode.
            m_toolPoints = null;
            m_args = 0;
            try 
            {
                // Override tool, cursor and tool button are read before the tool check, so they
                // apply even when the tool field is missing.
                string strOverrideTool = postCollection[OverrideToolName];
                if (!string.IsNullOrEmpty(strOverrideTool))
                {
                    m_overrideTool = (MapTool)System.Convert.ToInt32(strOverrideTool);
                }

                string strCursor = postCollection[CursorName];
                if (!string.IsNullOrEmpty(strCursor))
                {
                    Cursor = strCursor;
                }

                SetToolButton(postCollection[ToolButtonName]);

                string strMapTool = postCollection[MapToolName];
                if (string.IsNullOrEmpty(strMapTool))
                {
                    return false;
                }

                MapTool maptool = (MapTool)Convert.ToInt32(strMapTool);
                // Only ZoomIn through PolygonTool are accepted; any other number leaves MapTool
                // unchanged, reads no points and makes the method return false.
                if (maptool >= MapTool.ZoomIn && maptool <= MapTool.PolygonTool)
                {
                    MapTool = maptool;

                    strVal = postCollection[ApiCallName];
                    if (strVal != null && Convert.ToInt32(strVal) == 1)
                    {
                        m_isApiCall = true;
                    }

                    double dblArgs;
                    // The arg field must be posted, though it may be empty, which counts as 0; a
                    // value such as 25000.7 is parsed in invariant culture and truncated to 25000.
                    strVal = postCollection[InputArgsName];
                    if (strVal == null)
                    {
                        return false;
                    }

                    if (strVal == string.Empty)
                    {
                        dblArgs = 0;
                    }
                    else
                    {
                        dblArgs = ConvertToDouble(strVal);
                    }
                    
                    m_args = (int)dblArgs;            
                    
                    // An absent tool argument keeps the previous m_toolArgument.
                    strVal = postCollection[ToolArgName];
                    if (strVal != null)
                    {
                        m_toolArgument = strVal;
                    }

                    // The x and y lists are split on semicolons and paired by position: x 10;30
                    // with y 20;40 gives (10,20) and (30,40). A y list shorter than the x list
                    // throws inside the loop, and the catch makes the method return false with
                    // m_toolPoints still null.
                    strVal = postCollection[InputCoordName_X];            
                    if (strVal != null && strVal != string.Empty)
                    {
                        strVal2 = postCollection[InputCoordName_Y];
                        if (strVal2 != null && strVal2 != string.Empty)
                        {
                            // parse the semicolon separated coordinates
                            separators = new Char[1];
                            separators[0] = ';';			
                            xValues = strVal.Split(separators);
                            
                            yValues = strVal2.Split(separators);

                            if (xValues.Length == 0)
                            {
                                return false; // error 
                            }

                            Points points = new Points();
                            for (i = 0; i < xValues.Length; i++)
                            {
                                points.Add(System.Convert.ToDouble(xValues[i], 
									NumberFormatInfo.InvariantInfo), 
                                    System.Convert.ToDouble(yValues[i], 
									NumberFormatInfo.InvariantInfo));
                            }
                            m_toolPoints = points;

                            // API posts carry points too, but only ordinary tool posts set the
                            // client postback flag; API posts are acted on by HandleApiCall.
                            if (!m_isApiCall)
                            {
                                m_clientSidePostback = true;
                            }

                            return true;
                        }
                        else 
                        {
                            return false;
                        }
                    }
                    return false;
                }
            }
            catch (Exception) 
            {
            }

            return false;
        }

        private void HandleClientSidePostback()
        {
            if (!IsClientSidePostback)
            {
                return;
            }

            // The extent is restored first, so the posted pixels converted in place below are read
            // against the extent shown when the user drew.
            RestoreExtentAndZoomLevel();

            int i;
            Point p;
            // Pixel coordinates are truncated to int before conversion to map units.
            for(i = 0; i < m_toolPoints.Count; i++)
            {			
                p = m_toolPoints[i];
                p = m_map.ToMapPoint((int)p.X, (int)p.Y);
                m_toolPoints[i] = p;
            }

            Point center;
            
            // Override tool?
            MapTool maptool = MapTool;
            // Any override above NoTool takes precedence over the selected tool for this post
            // only.
            maptool = (m_overrideTool <= MapTool.NoTool ? maptool : m_overrideTool);
            switch (maptool)
            {               
                case MapTool.ZoomIn:
                    // One point is a click zoom; two points are opposite corners of a dragged box,
                    // which becomes the new extent through the snapping Extent setter.
                    if (m_toolPoints.Count == 1)
                    {
                        ZoomIn(m_toolPoints[0]);
                    }
                    else
                    {
                        Point p1 = m_toolPoints[0];
                        Point p2 = m_toolPoints[1];
                        Rectangle zoomRect =  new Rectangle(p1.X, p1.Y, p2.X, p2.Y);
                        Extent = zoomRect;
                    }

                    break;

                case MapTool.ZoomOut:
                    ZoomOut(m_toolPoints[0]);
                    break;

                case MapTool.ZoomExtent:
                    CenterAt(m_toolPoints[0]);
                    break;

                case MapTool.Pan:
                    // The center moves by point 0 minus point 1, both already in map units: with
                    // (5,2) and (3,1) it moves by (2,1).
                    Point panedTo = m_toolPoints[0];
                    Point panedFrom = m_toolPoints[1];
                    center = Extent.Center;
                    double deltaX = (panedTo.X - panedFrom.X);
                    center.X += deltaX;
                    double deltaY = (panedTo.Y - panedFrom.Y);
                    center.Y += deltaY;
                    CenterAt(center);
                    break;

                case MapTool.InfoTool:
                    OnInfoTool(new InfoToolEventArgs(m_toolPoints[0], m_toolArgument));
                    break;

                case MapTool.InfoWindowTool:
                    // The info window is reset and replaced only when a handler is attached; the
                    // window the handler puts on the event args is kept in m_infoWindow, and
                    // Dispose releases it.
                    if (InfoWindowTool != null)
                    {
                        m_infoWindow = null;
                        InfoWindowToolEventArgs iwe = new InfoWindowToolEventArgs(
                            m_toolPoints[0], m_toolArgument);
                        OnInfoWindowTool(iwe);
                        m_infoWindow = iwe.InfoWindow;
                    }
                    break;

                case MapTool.PointTool:
                    OnPointTool(new PointToolEventArgs(m_toolPoints[0], m_toolArgument));
                    break;

                case MapTool.LineTool:
                    // The same point list is tagged as a line before being handed to LineTool, or
                    // wrapped in a Polyline below.
                    m_toolPoints.ShapeType = ShapeType.Line;
                    OnLineTool(new LineToolEventArgs(m_toolPoints, m_toolArgument));	
                    break;

                case MapTool.PolylineTool:
                    m_toolPoints.ShapeType = ShapeType.Line;
                    Polyline polyline = new Polyline();
                    polyline.Add(m_toolPoints);
                            
                    OnPolylineTool(new PolylineToolEventArgs(polyline, m_toolArgument));
                    break;

                case MapTool.RectangleTool:
                    Point r1 = m_toolPoints[0];
                    Point r2 = m_toolPoints[1];
                    // Built from the two corner points, both in map units.
                    Rectangle rect =  new Rectangle(r1.X, r1.Y, r2.X, r2.Y);
                    OnRectangleTool(new RectangleToolEventArgs(rect, m_toolArgument));
                    break;

                case MapTool.CircleTool:
                    Point center1 = m_toolPoints[0];
                    // The radius arrives in pixels through m_args and is converted at the current
                    // scale; if one pixel spans 0.5 map units, 20 pixels give a radius of 10.
                    double dblRadius = m_map.ToMapDistance(m_args);
                    Shape shape = new Shape();
                    shape.MakeCircle(center1.X, center1.Y, dblRadius);
                    OnCircleTool(new CircleToolEventArgs(shape, dblRadius, m_toolArgument));
                    break;

                case MapTool.PolygonTool:
                    m_toolPoints.ShapeType = ShapeType.Polygon;
                    Polygon polygon = new Polygon();
                    polygon.Add(m_toolPoints);
                    OnPolygonTool(new PolygonToolEventArgs(polygon, m_toolArgument));
                    break;
            }
        }

        private void RegisterToolsScript()
        {
            // Registration happens once per page: if either script include or the submit block is
            // already registered, nothing is added. __submitMapToolCmd wraps this control's
            // postback reference with an empty argument.
            if (Page.ClientScript.IsClientScriptIncludeRegistered("aspmapclient.js") == false &&
                Page.ClientScript.IsClientScriptIncludeRegistered("aspmapapi.js") == false && 
                Page.ClientScript.IsClientScriptBlockRegistered("__submitMapToolCmd") == false)
            {
                MapEnv.RegisterClientScript(Page, "aspmapclient.js", typeof(Map));
                MapEnv.RegisterClientScript(Page, "aspmapapi.js", typeof(Map));

                Page.RegisterClientScriptBlock("__submitMapToolCmd", string.Format(
                        "<script language=\"JavaScript\">" +
                        "function __submitMapToolCmd()" +
                        "{{ {0}; }}" + 
                        "</script>", 
                        Page.ClientScript.GetPostBackEventReference(this, string.Empty)));
            }
        }
        
        
        /*
         * Callback
         * */
        private void DoAnimation()
        {
            // Reads the animation argument from the posted form, lets RefreshAnimationLayer
            // handlers update events, and upgrades the callback command when a handler asks for
            // the map to be redrawn as well.
            m_callbackCommand = CallbackCommand.Animation;
            string args = GetRequestString(AnimationArgumentName);
            RefreshAnimationLayerArgs refreshArg = new RefreshAnimationLayerArgs(args);
            OnRefreshAnimationLayer(refreshArg);
            if (refreshArg.NeedRefreshMap == true)
            {
                m_callbackCommand = CallbackCommand.AnimationUpdateMap;
            }
        }

        private void RenderAnimationDiv(HtmlTextWriter writer)
        {
            // An absolutely placed div at z-index 400 holding the animation content for the
            // current extent.
            writer.AddAttribute(HtmlTextWriterAttribute.Id, AnimationDivID);
            writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "absolute");
            writer.AddStyleAttribute(HtmlTextWriterStyle.ZIndex, "400");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            
            RenderAnimationContent(writer, Extent);

            writer.RenderEndTag();
        }

        private void RenderAnimationContent(HtmlTextWriter writer, Rectangle extent)
        {
            // All paths are written before any event, so event markup always follows path markup
            // in the output.
            if (m_AnimationLayer != null)
            {
                int i;
                CoordSystem mapCoordSystem = CoordinateSystem;

                // render paths first 
                for (i = 0; i < m_AnimationLayer.Count; i++)
                {
                    GeoEvent evt = m_AnimationLayer[i];
                    if (evt.Path != null && evt.Path.Count > 0)
                    {
                        Point p;
                        int j;
                        Points pts = new Points();
                        Points path = evt.Path;
                        for (j = 0; j < path.Count; j++)
                        {
                            p = path[j];
                            // Path points are transformed from the animation layer's coordinate
                            // system only when the map has one, then converted to pixels. Unlike
                            // events, paths are not clipped to the extent.
                            if (mapCoordSystem != null)
                            {
                                p = mapCoordSystem.TransformPoint(
                                    m_AnimationLayer.CoordinateSystem, p);
                            }
                            p = FromMapPoint(p);
                            pts.Add(p);
                        }
                        evt.RenderPath(writer, pts);
                    }
                }

                // then the events
                for (i = 0; i < m_AnimationLayer.Count; i++)
                {
                    GeoEvent evt = m_AnimationLayer[i];

                    // Events without a location are skipped, and located ones are drawn only when
                    // inside the given extent.
                    if (evt.IsLocationSet())
                    {
                        Point p = evt.Location;
                        if (mapCoordSystem != null)
                        {
                            p = mapCoordSystem.TransformPoint(m_AnimationLayer.CoordinateSystem, p);
                        }
                        
                        if (extent.IsPointIn(p))
                        {     
                            p = FromMapPoint(p);
                            evt.Render(writer, (int)p.X, (int)p.Y, m_AnimationLayer.Target, GetTooltipId());
                        }
                    }
                }
            }
        }
        
        private double GetRequestDouble(string paramName)
        {
            // Reads straight from Request.Form; a missing or empty value gives 0, and a
            // non-numeric one throws from ConvertToDouble.
            string str = this.Context.Request.Form[paramName];
            if (str != null && str.Length > 0)            
            {
                return ConvertToDouble(str);
            }
            return 0;
        }

        private string GetRequestString(string paramName)
        {
            // Missing or empty values become string.Empty, never null.
            string str = this.Context.Request.Form[paramName];
            if (str != null && str.Length > 0)            
            {
                return str;
            }
            return string.Empty;
        }


        /*
         * UI rendering
         */
        private void DesignModeHtml(HtmlTextWriter writer) 
        {
            // Design-time placeholder: a div of the control's size showing its ID, with a 1px
            // solid gray border when no border style is set or the border width is zero.
            Style style = new Style();
            style.CopyFrom(ControlStyle);
            Unit width = Width;
            Unit height = Height;

            if (BorderStyle == BorderStyle.NotSet || 
                style.BorderWidth == new Unit(0)) 
            {
                style.BorderStyle = BorderStyle.Solid;
                style.BorderWidth = new Unit(1);
                style.BorderColor = Color.Gray;
            }

            style.Width = width;
            style.Height = height;
            style.AddAttributesToRender(writer, this);
            writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Overflow, "hidden");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            writer.Write(this.ID);
            writer.RenderEndTag();
        }

        private void RegisterBackLayer() 
        {
            // The background layer supplies its own script URL, registered under the key
            // BackLayer, so only one such include is added per page.
            if (this.BackgroundLayer != null) 
            {
                Page.ClientScript.RegisterClientScriptInclude(typeof(Map), 
                    "BackLayer", this.BackgroundLayer.GetClientScriptInclude(Page.ClientScript));
            }            
        }

        /*
         * 
         * Extent and Zoom Level 
         * 
         * */
        private void RestoreExtent() 
        {
            // restore extent from last postback        
            if (m_postBackExtent != null) 
            {
                Extent = m_postBackExtent;
            }
        }

        private void RestoreExtentAndZoomLevel() 
        {            
            // The extent goes first and the level second, so the level's scale wins over the scale
            // implied by the extent.
            RestoreExtent();

            RestoreZoomLevel();
        }

        /*
         * Session
         */
        private string GetSessionID() 
        {
            // Returns null when sessions are off; otherwise reuses the restored key or creates one
            // GUID for this control instance.
            if (!m_enableSession)
            {
                return null;
            }

            if (m_sessionID == null) 
            {
                m_sessionID = Guid.NewGuid().ToString();
            }

            return m_sessionID;
        }

        private void RestoreSession() 
        {
            // The key is taken from the form and, if absent there, from the query string; a hit in
            // Session replaces m_map and keeps the key. Errors are swallowed, and whenever nothing
            // was restored a fresh BaseMap is created.
            if (m_enableSession && !IsDesignMode) 
            {
                m_isSessionRestored = false;
                try 
                {
                    string strSID = Context.Request.Form[SessionIDName];
                    if (strSID == null) 
                    {
                        strSID = Context.Request.QueryString[SessionIDName];
                    }

                    if (strSID != null && strSID.Length > 0) 
                    {
                        BaseMap map = Context.Session[strSID] as BaseMap;
                        if (map != null) 
                        {
                            m_map = map;
                            m_isSessionRestored = true;
                            m_sessionID = strSID;
                        }
                    }
                }
                catch (Exception) 
                {
                }

                if (m_isSessionRestored == false)
                {
                    DelayLoad();
                }
            }
            else 
            {
                DelayLoad();
            }
        }
        
        private void SaveSession() 
        {
            // Stores under the same key each time, replacing any earlier entry, then drops the
            // reference so this request's Dispose leaves the stored map alone. Errors are
            // swallowed.
            if (m_enableSession) 
            {
                try 
                {
                    Context.Session.Add(GetSessionID(), m_map);
                    m_map = null;
                }
                catch (Exception) 
                {
                }
            }
        }

        private void RegisterSession() 
        {
            // Writes the key into a hidden field so RestoreSession finds it on the next post.
            string strSID = GetSessionID();
            if (strSID != null) 
            {
                Page.RegisterHiddenField(SessionIDName, strSID);
            }
        }          
        
        private string SessionIDName 
        {
            get { return UniqueID + "SID"; }
        }



        /*
         * Hotspots
         */

        private void PreRenderHotspots()
        { 
            // The tooltip script and its container block are added once per page, keyed by the
            // script include.
            if (Page.ClientScript.IsClientScriptIncludeRegistered("aspmaptooltip.js") == false)
            {
                MapEnv.RegisterClientScript(Page, "aspmaptooltip.js", typeof(Map));
                Page.RegisterClientScriptBlock(GetTooltipId(), GetTooltipDiv());
            }
        }

        private void RenderHotspots(HtmlTextWriter writer)
        {
            // Enabled controls get div hotspots; disabled ones get area elements.
            if (Interactive)
            {
                m_hotspots.RenderDivs(writer);
            }
            else
            {
                m_hotspots.RenderAreas(writer);
            }
        }
        
        /// <summary>
        /// Interactivity is exactly the Enabled flag.
        /// </summary>
        internal bool Interactive 
        {
            get 
            {
                return Enabled;
            }
        }

        /* 
         * Tools member function
         */

        internal void SetToolButton(string id)
        {
            // Null keeps the previous button, so a post without the field leaves it unchanged.
            if (id != null)
            {
                m_toolButton = id;
            }
        }

        internal string GetToolButton()
        {
            return m_toolButton;
        }

        // info window
        internal void DisposeInfoWindow()
        {
            if (m_infoWindow != null)
            {
                m_infoWindow.Dispose();
                m_infoWindow = null;
            }
        }

        /*
         * Zoom Level Navigation
         * */
        internal void SnapZoom()
        {
            // Moves to the level nearest the BaseMap's current scale; through the ZoomLevel
            // setter, that level's exact scale replaces the current one.
            if (IsZoomLevelNavigation())
            {
                ZoomLevel = ZoomLevels.GetNearestLevel(m_map.MapScale);
            }
        }

        internal bool IsZoomLevelNavigation()
        {
            // Level navigation needs at least one level; calling this also makes sure m_map
            // exists.
            DelayLoad();
            return m_map.m_levels != null && m_map.m_levels.Count > 0;
        }

        internal void RestoreZoomLevel()
        {
            // Pushes the stored index through the setter so the map scale matches it; an index out
            // of range is ignored.
            if (IsZoomLevelNavigation())
            {
                ZoomLevel = m_zoomLevel;
            }
        }

        internal void ZoomLevelsChangedHandler()
        {
            // Runs on changes to the list; when it holds exactly one level, that level is
            // selected, so the first added level takes effect at once.
            if (IsZoomLevelNavigation() && ZoomLevels.Count == 1)
            {
                ZoomLevel = 0;
            }
        }

        internal void SetZoomBarVar(string zoomBarVar)
        {
            this.m_zoomBarVar = zoomBarVar;
        }

        /*
         * API 
         */
        internal void HandleApiCall()
        {
            // Acts only on API posts carrying an override tool above NoTool, after restoring the
            // posted extent and level. Points here are used as posted, not converted to map units
            // as in HandleClientSidePostback.
            if (IsApiCall && m_overrideTool > MapTool.NoTool)
            {
                RestoreExtentAndZoomLevel();
                switch (m_overrideTool)
                {
                    case MapTool.ApiZoomToExtent:
                        ZoomFull();
                        break;

                    case MapTool.ApiPanTo:
                        Points pan = m_toolPoints;

                        if (pan == null)
                        {
                            break;
                        }

                        // The first point is a pixel offset for Pan, truncated to ints.
                        Point panArg = pan[0];
                        Pan((int)panArg.X, (int)panArg.Y);
                        break;

                    case MapTool.ApiZoomIn:                        
                        ZoomIn(Extent.Center);
                        break;

                    case MapTool.ApiZoomOut:
                        ZoomOut(Extent.Center);
                        break;

                    case MapTool.ApiSetZoomLevel:                        
                        // An out-of-range level is ignored by the setter.
                        ZoomLevel = m_args;
                        break;

                    case MapTool.ApiCenterAt:
                        Points center = m_toolPoints;
                        if (center == null)
                        {
                            break;
                        }

                        // ApiConvertToMapPoint turns longitude/latitude into map coordinates when
                        // the client uses them.
                        Point mapPoint = ApiConvertToMapPoint(center[0]);
                        CenterAt(mapPoint);
                        break;

                    case MapTool.ApiSetMapScale:
                        int scale = m_args;
                        // Negative scales are ignored; m_args is already truncated, so scales
                        // arrive as whole numbers.
                        if (scale < 0)
                        {
                            break;
                        }

                        MapScale = scale;
                        break;

                    case MapTool.ApiCenterAndZoom:
                        Points panAndZoom = m_toolPoints;
                        if (panAndZoom == null)
                        {
                            break;
                        }

                        Point argCenter1 = ApiConvertToMapPoint(panAndZoom[0]);
                        // Here m_args is the zoom level.
                        CenterAndZoom(argCenter1, m_args);
                        break;

                    case MapTool.ApiSetCenterAndScale:
                        Points panAndScale = m_toolPoints;
                        if (panAndScale == null)
                        {
                            break;
                        }

                        Point argCenter = ApiConvertToMapPoint(panAndScale[0]);
                        // Here m_args is the scale, passed to ZoomScale, which snaps it when zoom
                        // levels exist.
                        ZoomScale(argCenter, m_args);
                        break;

                    case MapTool.ApiResizeMap:
                        // The first point carries the new width in X and height in Y, in pixels.
                        Point size = m_toolPoints[0];
                        Width = new Unit(size.X);
                        Height = new Unit(size.Y);
                        break;
                }
            }
        }

        internal Point ApiConvertToMapPoint(Point clientPoint)
        {
            // Only LongitudeLatitude with a known map coordinate system triggers conversion from
            // WGS84; in every other case the point is returned unchanged.
            if (m_clientCoordType == ClientCoordinateType.LongitudeLatitude)
            {
                CoordSystem coordSys = CoordinateSystem;
                if (coordSys != null)
                {
                    return coordSys.FromWgs84(clientPoint.X, clientPoint.Y);
                }
            }

            return clientPoint;
        }

        /*
         * WmsLayer
         * */
        internal void RenderWmsLayer(HtmlTextWriter writer, int layerIndex, int zIndex, int wmsIndex)
        {
            // Layers without a WMS source render nothing. Otherwise one absolutely placed img at
            // 0,0 covers the whole control, sized by both style and width/height attributes, with
            // an id from wmsIndex, the given z-index and a URL written without encoding.
            WmsLayer wmsLayer = this[layerIndex].GetWmsLayer();
            if (wmsLayer != null)
            {
                string url = wmsLayer.GetMapUrl(m_map, this);
                writer.AddAttribute(HtmlTextWriterAttribute.Src, url, false);
                writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID + "wms" + Convert.ToString(wmsIndex));
                writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "absolute");
                Unit u = Unit.Pixel(0);
                writer.AddStyleAttribute(HtmlTextWriterStyle.Left, u.ToString());
                u = Unit.Pixel(0);
                writer.AddStyleAttribute(HtmlTextWriterStyle.Top, u.ToString());
                u = Unit.Pixel((int)Width.Value);
                writer.AddStyleAttribute(HtmlTextWriterStyle.Width, u.ToString());
                u = Unit.Pixel((int)Height.Value);
                writer.AddStyleAttribute(HtmlTextWriterStyle.Height, u.ToString());
                writer.AddStyleAttribute(HtmlTextWriterStyle.ZIndex, Convert.ToString(zIndex));
                double value = Width.Value;
                writer.AddAttribute(HtmlTextWriterAttribute.Width, value.ToString());
                value = Height.Value;
                writer.AddAttribute(HtmlTextWriterAttribute.Height, value.ToString());
                writer.RenderBeginTag(HtmlTextWriterTag.Img);
                writer.RenderEndTag();
            }
        }

        /*
         * Tiled layer
         */
        internal unsafe void RenderTileLayer(HtmlTextWriter writer, int layerIndex, 
            int zIndex, int* tileIndex)
        {
            // Emits one img per tile of a tile layer within a widened map extent. tileIndex is a
            // counter shared with the caller: each tile takes its current value for its element id
            // and increments it, so ids stay distinct across several tile layers.
            Rectangle mapExtent;
            Rectangle layerExtent;
            long tileCountX, tileCountY;
            TileLayer layer;
            long tileXEnd, tileYEnd;
            double tileMWidth, tileMHeight;
            Point mapPoint;
            long tileYStart, tileXStart;

            string layerId = this[layerIndex].GetTileLayerID();
            if (!string.IsNullOrEmpty(layerId))
            {
                layer = TileLayer.Find(layerId);
                if (layer != null)
                {
                    try
                    {
                        // The layer receives the map's coordinate system, resolution, unit,
                        // center-scale flag and background color before any tile is placed. Any
                        // exception in this block stops tile output silently.
                        layer.SetMapParams(CoordinateSystem, PixelPerInch, MapUnit, m_UseMapCenterForScale, this.BackColor);
                        mapExtent = Extent;
                        layerExtent = layer.FullExtent;
                        // The scale passed to tile URLs is the level's scale when zoom levels are
                        // used.
                        double scale = !IsZoomLevelNavigation() ? MapScale : ToScale(ZoomLevel);
                        if (mapExtent.Intersects(layerExtent))
                        {
                            Size tileSize = layer.TileSize;
                            tileMWidth = ToMapDistance(tileSize.Width);
                            tileMHeight = ToMapDistance(tileSize.Height);
                            // The extent is enlarged in proportion to its size, by 0.4 of its
                            // width and 0.5 of its height, so the tile range covers a margin
                            // beyond the visible view.
                            mapExtent.Inflate(mapExtent.Width * 0.4, mapExtent.Height * 0.5);
                            
                            // get the index of the tile has max/min indexes
                            tileCountX = (long)Math.Ceiling(layerExtent.Width / tileMWidth);
                            tileCountY = (long)Math.Ceiling(layerExtent.Height / tileMHeight);
                      
                            // figure out which tiles are visible in map extent
                            tileXStart = GetTileIndexByX(mapExtent.Left, layerExtent.Left, layerExtent.Right, tileMWidth);
                            tileXStart = tileXStart <= 0 ? 0 : tileXStart;

                            tileXEnd = GetTileIndexByX(mapExtent.Right, layerExtent.Left, layerExtent.Right, tileMWidth);
                            tileXEnd = tileXEnd < 0 ? tileCountX - 1 : tileXEnd;
                            
                            tileYStart = GetTileIndexByY(mapExtent.Top, layerExtent.Top, layerExtent.Bottom, tileMHeight);
                            tileYStart = tileYStart <= 0 ? 0 : tileYStart;
                            
                            tileYEnd = GetTileIndexByY(mapExtent.Bottom, layerExtent.Top, layerExtent.Bottom, tileMHeight);
                            tileYEnd = tileYEnd < 0 ? tileCountY - 1 : tileYEnd;
               
                            mapPoint = new Point();
                            
                            for (long i = tileXStart; i < tileXEnd + 1; i ++)
                            {
                                for (long j = tileYStart; j < tileYEnd + 1; j ++)
                                {
                                    // Tile corners are counted right from the layer's left edge
                                    // and down from its top; GetMapPoint then gives the pixel
                                    // position of the img.
                                    mapPoint.X = layerExtent.Left + (i * tileMWidth);
                                    mapPoint.Y = layerExtent.Top - (j * tileMHeight);
                                    
                                    System.Drawing.Point coord = m_map.GetMapPoint(mapPoint);
                                    System.Drawing.Point tile = new System.Drawing.Point((int)i, (int)j);

                                    RenderTile(layer, writer, layerId, coord, scale, tile, tileSize, *tileIndex , zIndex);

                                    *tileIndex = *tileIndex + 1;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        
        /// <summary>
        /// Columns grow with x from the layer's left edge; coordinates outside the layer return -1.
        /// Example: x 600, left 0, tile width 256 gives column 2.
        /// </summary>
        internal long GetTileIndexByX(double indexCoord, double tilesStartCoord, 
            double tilesEndCoord, double tileDistance)
        {
            if (indexCoord < tilesStartCoord)
            {
                return -1; //underflow
            }
            
            if (indexCoord > tilesEndCoord)
            {
                return -1; // overflow
            }

            return (long)(Math.Abs(indexCoord - tilesStartCoord) / tileDistance);
        }

        /// <summary>
        /// Rows grow downward from the layer's top, which has the larger y, so the tests are
        /// reversed compared with x; y outside the layer returns -1. Top 1000, y 700, tile height
        /// 256 gives row 1.
        /// </summary>
        internal long GetTileIndexByY(double indexCoord, double tilesStartCoord, 
            double tilesEndCoord, double tileDistance)
        {
            if (indexCoord > tilesStartCoord)
            {
                return -1; //underflow
            }
            
            if (indexCoord < tilesEndCoord)
            {
                return -1; // overflow
            }

            return (long)(Math.Abs(indexCoord - tilesStartCoord) / tileDistance);
        }
        
        internal void RenderTile(TileLayer layer, HtmlTextWriter writer, string id, System.Drawing.Point coord, 
            double scale, System.Drawing.Point tile, Size tileSize, int tileIndex, int zIndex)
        {
            // Uses a pre-generated tile URL when the layer has one for this scale and tile;
            // otherwise asks MapImageHandler.axd with the layer id, the tile column and row, and
            // the scale in invariant culture.
            string urlTxt = layer.GetPreGeneratedTileUrl(scale, tile.X, tile.Y);
            if (urlTxt == null)
            {
                urlTxt = string.Format("MapImageHandler.axd?tile={0}&x={1}&y={2}&s={3}", 
                    id, tile.X.ToString(), tile.Y.ToString(), ConvertToString(scale));
            }

            // Each img is absolutely placed at the computed pixel corner with the layer's tile
            // size and the layer's z-index.
            writer.AddAttribute(HtmlTextWriterAttribute.Src, urlTxt, false);
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID + "tile" + 
                Convert.ToString(tileIndex));
            writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "absolute");
            Unit u = Unit.Pixel(coord.X);
            writer.AddStyleAttribute(HtmlTextWriterStyle.Left, u.ToString());
            u = Unit.Pixel(coord.Y);
            writer.AddStyleAttribute(HtmlTextWriterStyle.Top, u.ToString());
            u = Unit.Pixel(tileSize.Width);
            writer.AddStyleAttribute(HtmlTextWriterStyle.Width, u.ToString());
            u = Unit.Pixel(tileSize.Height);
            writer.AddStyleAttribute(HtmlTextWriterStyle.Height, u.ToString());
            writer.AddStyleAttribute(HtmlTextWriterStyle.ZIndex, Convert.ToString(zIndex));
            writer.RenderBeginTag(HtmlTextWriterTag.Img);
            writer.RenderEndTag();
        }

        /*
         * Marker
         * */

        internal bool MarkersCreated 
        {
            get
            {
                // Tests the BaseMap field directly, so checking does not create the collection.
                return m_map.m_markers != null;
            }
        }

        internal void RenderMarkers(HtmlTextWriter writer)
        {
            // Positions are transformed from the markers' coordinate system when both it and the
            // map's are set, and only markers inside the extent are rendered. Each keeps its
            // collection index i, while renderIndex counts only rendered ones: with markers 0 and
            // 2 visible, they get render indexes 0 and 1.
            if (MarkersCreated)
            {
                int i;
                Rectangle extent = Extent;
                Point p;
                int renderIndex;
                Marker marker;
                CoordSystem mapCoordSys;

                mapCoordSys = CoordinateSystem;
                renderIndex = 0;
                for (i = 0; i < Markers.Count; i ++)
                {
                    marker = Markers[i];
                    p = marker.m_position;
                    if (Markers.m_coordSys != null && mapCoordSys != null)
                    {
                        p = mapCoordSys.TransformPoint(Markers.m_coordSys, p);
                    }

                    if (extent.IsPointIn(p))
                    {
                        p = FromMapPoint(p);
                        RenderMarker(writer, marker, i, (int)p.X, (int)p.Y, GetTooltipId(), renderIndex);
                        renderIndex ++;
                    }
                }
            }
        }


        /*
         * Helper
         * */

        internal string ConvertToString(double value)
        {
            // Invariant culture keeps a dot as the decimal separator, giving 0.5 rather than 0,5
            // in URLs and posted values.
            return Convert.ToString(value, System.Globalization.NumberFormatInfo.InvariantInfo);
        }

        internal double ConvertToDouble(string value)
        {
            return Convert.ToDouble(value, System.Globalization.NumberFormatInfo.InvariantInfo);
        }

        internal CenterCoordInfo GetCenterCoordInfo()
        {
            // Per-pixel sizes come from ToMapDistance(1), with degreesPerPixel converted from
            // MapUnit to degrees. The center is transformed to WGS84 when a coordinate system
            // exists and used as is otherwise; x and y then get the same values as longitude and
            // latitude, because p has already been replaced.
            CenterCoordInfo info;
            info.longitude = 0;
            info.latitude = 0;
            info.x = 0;
            info.y = 0;
            info.degreesPerPixel = ConvertDistance(ToMapDistance(1), MapUnit, MeasureUnit.Degree);
            info.unitsPerPixel = ToMapDistance(1);

            try
            {
                //** transform the center point to WGS84
                CoordSystem coord = CoordinateSystem;
                Point p = Extent.Center;
                if (coord != null)
                {                
                    p = CoordSystem.WGS1984.TransformPoint(coord, p.X, p.Y);                
                    info.longitude = p.X;                
                    info.latitude = p.Y;
                }
                else
                {
                    info.longitude = p.X;                
                    info.latitude = p.Y;
                }
                info.x = p.X;
                info.y = p.Y;
            }
            catch (Exception)
            {
                // when error transfrming to WGS84, set lon/lat to 0s.
            }

            return info;
        }

        internal void ForceExtent(Rectangle extent)
        {
            // Sets the extent on the BaseMap without snapping to zoom levels or adjusting
            // ZoomLevel, unlike the Extent setter.
            DelayLoad();
            m_map.Extent = extent;
        }

        internal void ForceZoomFull()
        {
            // Unlike ZoomFull, leaves the zoom level untouched.
            DelayLoad();
            m_map.ZoomFull();
        }

        internal bool RenderClientSideUI
        {
            // The client-side UI is rendered only for enabled controls with scripting on.
            get { return IsClientSideUI && Interactive; }
        }

        internal int GetZoomLevelCount()
        {
            // Zero when zoom levels are absent or the list is empty.
            return IsZoomLevelNavigation() ? m_map.m_levels.Count : 0;
        }
    }
}
