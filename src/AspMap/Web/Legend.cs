using System;
using System.Collections;
using System.Security.Permissions;
using System.Web.Caching;
using System.Web.UI;
using System.Drawing;
using System.Web.UI.WebControls;

namespace AspMap.Web
{
    /// <summary>
    /// Legend item as part of the control.
    /// </summary>
    public class LegendItem
    {
        /// <summary>
        /// Wraps one item index of the shared AspMap.Legend. Nothing is copied, so every get and
        /// set goes straight to the underlying legend and depends on that index still being valid.
        /// </summary>
        private AspMap.Legend m_legend;
        private int m_nItem;

        internal LegendItem(AspMap.Legend legend, int nItem)
        {
            m_legend = legend;
            m_nItem = nItem;
        }

        /// <summary>
        /// The symbol for the specified item in the legend.
        /// </summary>
        public AspMap.Symbol Symbol
        {
            get
            {
                return m_legend.get_ItemSymbol(m_nItem);
            }
            set
            {
                m_legend.set_ItemSymbol(m_nItem, value);
            }
        }

        /// <summary>
        /// The text for the specified item in the legend.
        /// </summary>
        public string Text
        {
            get
            {
                return m_legend.get_ItemText(m_nItem);
            }
            set
            {
                m_legend.set_ItemText(m_nItem, value);
            }
        }

        /// <summary>
        /// The type of the specified item in the legend.
        /// </summary>
        public LayerType LayerType
        {
            get
            {
                return m_legend.get_ItemType(m_nItem);
            }
            set
            {
                m_legend.set_ItemType(m_nItem, value);
            }
        }
    }

    /// <summary>
    /// Web control for displaying a legend.
    /// </summary>
    [ToolboxBitmap(typeof(AspMap.Web.Legend))]
    public partial class Legend : System.Web.UI.WebControls.WebControl, System.Collections.IEnumerable, System.Collections.IEnumerator
    {
        /// <summary>
        /// m_legend is created lazily by DelayLoad, and every member that reads it calls DelayLoad
        /// first. The class serves as its own enumerator through m_index, so two foreach loops over
        /// the same instance at once will disturb each other.
        /// </summary>
        private AspMap.Legend m_legend;
        private string m_errorMessage;
        private int m_nImageTimeout;
        private string m_imageTempDirectory;
        private bool m_autoSize;
        private string m_imageTempFolder;
        private bool m_designMode;
        private int m_index;
        private CacheItemPriority m_imageCachePriority;

        /// <summary>
        /// Constructor
        /// </summary>
        public Legend()
        {
            m_legend = null;
            // Images are kept for 5 minutes by default, in the cache or in the temp folder.
            m_nImageTimeout = 5;
            m_imageTempDirectory = string.Empty;
            m_autoSize = true;
            m_imageTempFolder = null;
            m_designMode = MapEnv.DesignMode;
            m_index = -1;
            // Defaults to NotRemovable, so memory pressure cannot evict a cached image before its
            // timeout runs out.
            m_imageCachePriority = CacheItemPriority.NotRemovable;
        }

        /// <summary>
        /// Adds items to the legend based on the map object.
        /// </summary>
        /// <param name="map">The map object to use.</param>
        public void Populate(Map map)
        {
            // Needed in case we want to use the legend without adding it to a web page.
            DelayLoad();

            if (map != null)
            {
                int nLayerCount = map.LayerCount;
                for (int i = 0; i < nLayerCount; i++)
                {
                    // Hidden layers contribute nothing. For each visible layer, every renderer
                    // feature visible at the current scale becomes one item, and its description
                    // falls back to the layer's.
                    if (map.IsLayerVisible(i))
                    {
                        AspMap.Layer layer = map[i];
                        string layerDesc = layer.Description;
                        if (layerDesc.Length == 0)
                        {
                            layerDesc = layer.Name;
                        }

                        bool bScaleDepFeat = false;
                        AspMap.FeatureRenderer renderer = layer.Renderer;
                        for (int j = 0; j < renderer.Count; j++)
                        {
                            Feature f = renderer.get_Item(j);
                            if (IsFeatureVisible(f, map.MapScale))
                            {
                                string featDesc = f.Description;
                                featDesc = (featDesc.Length != 0) ? featDesc : layerDesc;
                                this.Add(featDesc, layer.LayerType, f.Symbol);
                                bScaleDepFeat |= f.IsScaleBased;
                            }
                        }
                        // The default symbol gets its own item unless a visible feature is
                        // scale-based.
                        if (layer.UseDefaultSymbol && !bScaleDepFeat)
                        {
                            this.Add(layerDesc, layer.LayerType, layer.Symbol);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Color of the background of the control.
        /// </summary>
        [System.ComponentModel.Description("Color of the background of the control.")]
        public override Color BackColor
        {
            get
            {
                DelayLoad();
                return m_legend.BackColor;
            }
            set
            {
                DelayLoad();

                base.BackColor = value;
                m_legend.BackColor = value;
            }
        }

        /// <summary>
        /// The width of the control.
        /// </summary>
        [System.ComponentModel.Description("The width of the control.")]
        public override Unit Width
        {
            get
            {
                DelayLoad();

                // The default is 0, so set it here
                // Must be set to 0 for autosize to work.
                if (m_legend.Width == 0)
                {
                    m_legend.Width = 100;
                    base.Width = new Unit(100);
                }
                return Unit.Pixel(m_legend.Width);
            }
            set
            {
                DelayLoad();
                base.Width = value;
                // Only the numeric part is kept and any unit type is dropped: 50% turns into 50
                // pixels.
                m_legend.Width = (int)value.Value;
            }
        }

        /// <summary>
        /// The height of the control.
        /// </summary>
        [System.ComponentModel.Description("The height of the control.")]
        public override Unit Height
        {
            get
            {
                DelayLoad();

                // The default is 0, so set it here
                // Must be set to 0 for autosize to work.
                if (m_legend.Height == 0)
                {
                    m_legend.Height = 150;
                    base.Height = new Unit(150);
                }
                return Unit.Pixel(m_legend.Height);
            }
            set
            {
                DelayLoad();
                base.Height = value;
                m_legend.Height = (int)value.Value;
            }
        }

        /// <summary>
        /// Automatically adjusts the legend size.
        /// </summary>
        public bool AutoSize
        {
            get { return m_autoSize; }
            set { m_autoSize = value; }
        }

        /// <summary>
        /// The format of the legend image.
        /// </summary>
        [System.ComponentModel.Category("Legend Image")]
        [System.ComponentModel.Description("The format of the legend image.")]
        public ImageFormat ImageFormat
        {
            get
            {
                DelayLoad();
                return m_legend.ImageFormat;
            }
            set
            {
                DelayLoad();
                m_legend.ImageFormat = value;
            }
        }

        /// <summary>
        /// The temporary virtual directory to store image files in.
        /// </summary>
        [System.ComponentModel.Category("Legend Image")]
        [System.ComponentModel.Description("The temporary virtual directory to store image files in.")]
        public string ImageTempDirectory
        {
            get
            {
                return m_imageTempDirectory;
            }
            set
            {
                m_imageTempDirectory = value;
            }
        }

        /// <summary>
        /// The time-out period (in minutes) that specifies how long to keep the legend image.
        /// </summary>
        [System.ComponentModel.Category("Legend Image")]
        [System.ComponentModel.Description("The time-out period (in minutes) that specifies how long to keep the legend image.")]
        public int ImageTimeout
        {
            get
            {
                return m_nImageTimeout;
            }
            set
            {
                // Values below 1 are ignored, so the timeout is always at least one minute.
                if (value >= 1)
                {
                    m_nImageTimeout = value;
                }
            }
        }

        /// <summary>
        /// Specifies the priority of the legend image (ASP.NET Cache).
        /// </summary>
        [System.ComponentModel.DefaultValue(CacheItemPriority.NotRemovable)]
        [System.ComponentModel.Category("Legend Image")]
        [System.ComponentModel.Description("Specifies the priority of the legend image (ASP.NET Cache).")]
        public CacheItemPriority ImagePriority
        {
            get
            {
                return m_imageCachePriority;
            }
            set
            {
                m_imageCachePriority = value;
            }
        }

        /// <summary>
        /// The quality of the JPEG image.
        /// </summary>
        [System.ComponentModel.Category("Legend Image")]
        [System.ComponentModel.Description("The quality of the JPEG image.")]
        public int ImageQuality
        {
            get
            {
                DelayLoad();
                return m_legend.ImageQuality;
            }
            set
            {
                DelayLoad();
                m_legend.ImageQuality = value;
            }
        }

        /// <summary>
        /// The font used by the legend.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public Font LegendFont
        {
            get
            {
                // Needed in case we want to use the legend without adding it to a web page.
                DelayLoad();
                return m_legend.Font;
            }
        }

        /// <summary>
        /// The height of the symbol icons in pixels.
        /// </summary>
        [System.ComponentModel.Category("Appearance")]
        [System.ComponentModel.Description("The height of the symbol icons in pixels.")]
        public int IconHeight
        {
            get
            {
                DelayLoad();
                return m_legend.IconHeight;
            }
            set
            {
                DelayLoad();
                m_legend.IconHeight = value;
            }
        }

        /// <summary>
        /// The width of the symbol icons in pixels.
        /// </summary>
        [System.ComponentModel.Category("Appearance")]
        [System.ComponentModel.Description("The width of the symbol icons in pixels.")]
        public int IconWidth
        {
            get
            {
                DelayLoad();
                return m_legend.IconWidth;
            }
            set
            {
                DelayLoad();
                m_legend.IconWidth = value;
            }
        }

        /// <summary>
        /// The number of legend items.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public int Count
        {
            get
            {
                DelayLoad();
                return m_legend.Count;
            }
        }

        /// <summary>
        /// Gets the legend image.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public object Image
        {
            get
            {
                DelayLoad();
                return m_legend.Image;
            }
        }

        /// <summary>
        /// Adds an item to the legend.
        /// </summary>
        /// <param name="text">Text for the specified legend item.</param>
        /// <param name="type">Type of the legend item.</param>
        /// <param name="symbol">Symbol of the specified legend item.</param>
        public LegendItem Add(string text, AspMap.LayerType type, AspMap.Symbol symbol)
        {
            // Needed in case we want to use the legend without adding it to a web page.
            DelayLoad();

            return new LegendItem(m_legend, m_legend.Add(text, type, symbol));
        }

        /// <summary>
        /// Adds an item to the legend.
        /// </summary>
        /// <param name="text">Text for the specified legend item.</param>
        public LegendItem Add(string text)
        {
            // Needed in case we want to use the legend without adding it to a web page.
            DelayLoad();

            return new LegendItem(m_legend, m_legend.Add(text));
        }

        /// <summary>
        /// Adds an item to the legend.
        /// </summary>
        public LegendItem Add()
        {
            // Needed in case we want to use the legend without adding it to a web page.
            DelayLoad();

            return new LegendItem(m_legend, m_legend.Add());
        }


        /// <summary>
        /// Manually calculate the width and height of the legend.
        /// Call this method if you want to change the width and height of the legend manually
        /// and AutoSize is False.
        /// </summary>
        public void CalculateSize()
        {
            // Needed in case we want to use the legend without adding it to a web page.
            DelayLoad();

            m_legend.CalculateSize();
        }

        /// <summary>
        /// Save the image to a file.
        /// </summary>
        /// <param name="filename">The fully qualified name of the file.</param>
        public bool SaveImage(string filename)
        {
            // Needed in case we want to use the legend without adding it to a web page.
            DelayLoad();

            return m_legend.SaveImage(filename);
        }

        /// <summary>
        /// Insert a new item into the legend by index.
        /// </summary>
        public LegendItem Insert(int index)
        {
            // Needed in case we want to use the legend without adding it to a web page.
            DelayLoad();

            return new LegendItem(m_legend, m_legend.Insert(index));
        }

        /// <summary>
        /// Item at the specified index.
        /// </summary>
        /// <param name="index"></param>
        [System.ComponentModel.Browsable(false)]
        public LegendItem this[int index]
        {
            get
            {
                // Needed in case we want to use the legend without adding it to a web page.
                DelayLoad();

                return new LegendItem(m_legend, index);
            }
        }

        /// <summary>
        /// Gets an enumerator to use in a foreach loop
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        public virtual System.Collections.IEnumerator GetEnumerator()
        {
            // Set index to -1 so that MoveNext()
            // points to the first item
            m_index = -1;
            return this;
        }

        /// <summary>
        /// Resets the enumerator to point to the first item
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        public virtual void Reset()
        {
            m_index = -1;
        }

        /// <summary>
        /// Moves the enumerator to the next feature in the collection
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        public virtual bool MoveNext()
        {
            // m_index stops increasing at Count, so calling again after the end keeps returning
            // false instead of overflowing.
            if (this.m_index < this.Count)
                ++m_index;

            if (this.m_index < this.Count)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the Feature object that the enumerator currently
        /// points to
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        public virtual object Current
        {
            get
            {
                int nIndex = m_index;
                if (nIndex < 0)
                {
                    // Before the first MoveNext this returns a string, not a LegendItem, and does
                    // not throw.
                    return "Error: Invalid Operation";
                }
                // Not checked against Count; past the end this produces a LegendItem whose index
                // is out of range.
                return this[nIndex];
            }
        }

        /// <summary>
        /// The foreground color. Not implemented for this type of control.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        public override Color ForeColor
        {
            get
            {
                return base.ForeColor;
            }
            // Ignored on purpose; the legend's look comes from the image.
            set
            {
                // Do nothing.
            }
        }

        /// <summary>
        /// The font. Not implemented for this type of control.
        /// </summary>
        public override FontInfo Font
        {
            get
            {
                return base.Font;
            }
        }

        /// <summary>
        /// Event that is raised when the control is initially loaded.
        /// </summary>
        protected override void OnInit(System.EventArgs e)
        {
            // Needed in case we want to use the legend without adding it to a web page.
            DelayLoad();

            base.OnInit(e);
        }

        /// <summary>
        /// Event that is raised before the control is rendered to the output stream.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            // Auto-sizing runs here, before Render writes the img width and height, so the tag
            // reports the calculated size. It is skipped in the designer.
            if ((AutoSize) && (!IsDesignMode))
            {
                this.CalculateSize();
                this.Width = new Unit(m_legend.Width);
                this.Height = new Unit(m_legend.Height);
            }
        }

        /// <summary>
        /// Event that is raised when the legend is rendered.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            // Needed in case we want to use the legend without adding it to a web page.
            DelayLoad();

            if (IsDesignMode)
            {
                this.DesignModeHtml(writer);
            }
            else
            {
                // Any failure while making the image is written into the page as an error, so one
                // bad legend does not fail the whole request.
                try
                {
                    string fileName = GetImageLink();
                    base.ControlStyle.AddAttributesToRender(writer, this);
                    writer.AddAttribute(HtmlTextWriterAttribute.Src, fileName);
                    // Uses the numeric value without a unit; Width and Height as written here are
                    // always in pixels.
                    writer.AddAttribute(HtmlTextWriterAttribute.Width, this.Width.Value.ToString());
                    writer.AddAttribute(HtmlTextWriterAttribute.Height, this.Height.Value.ToString());
                    writer.RenderBeginTag(HtmlTextWriterTag.Img);
                    writer.RenderEndTag();
                }
                catch (Exception ex)
                {
                    this.WriteError(writer, ex.Message);
                }
            }
        }

        /// <summary>
        /// Event that is raised when the control is unloaded.
        /// </summary>
        protected override void OnUnload(EventArgs e)
        {
            base.OnUnload(e);

            // m_imageTempFolder is set only once an image has been written to disk, so pages that
            // use the memory cache never clean up files.
            if (m_imageTempFolder != null)
            {
                // Deletes temp files older than the timeout. Any error message is thrown as an
                // exception during unload.
                string err = new Tools().RemoveTempFiles(m_imageTempFolder, m_nImageTimeout);
                if (err.Length > 0)
                {
                    throw new Exception(err);
                }
            }
        }

        /// <summary>
        /// Generates the legend image file and returns the URL.
        /// </summary>
        private string GetImageLink()
        {
            return GenerateLegend();
        }

        /// <summary>
        /// Creates the legend image and returns a URL that points to the
        /// image file.
        /// </summary>
        private string GenerateLegend()
        {
            // A temp directory that is set sends the image to disk. Null or empty sends it to the
            // ASP.NET cache.
            if ((ImageTempDirectory != null) && (ImageTempDirectory != string.Empty))
            {
                string filename = m_legend.SaveTempImage(this.Page.MapPath(m_imageTempDirectory));
                string fullPath = System.IO.Path.Combine(this.Page.MapPath(m_imageTempDirectory), filename);
                m_imageTempFolder = this.Page.MapPath(m_imageTempDirectory);
                // SaveTempImage can return a file name even when the file was not written, so the
                // file's existence is checked to catch that.
                if (!System.IO.File.Exists(fullPath))
                {
                    throw new Exception("Can't save legend image at " + this.Page.MapPath(m_imageTempDirectory));
                }
                // Adds the separator only when needed: "~/temp" plus "a.png" gives "~/temp/a.png".
                if (m_imageTempDirectory.EndsWith("/"))
                {
                    return this.ResolveUrl(m_imageTempDirectory + filename);
                }
                else
                {
                    filename = "/" + filename;
                    return this.ResolveUrl(m_imageTempDirectory + filename);
                }
            }
            else
            {
                // Generate the image in memory and add it to the ASP.NET cache.
                return GenerateMemImage();
            }
        }

        /// <summary>
        /// Generates an in-memory image for the control. The image is added
        /// to the ASP.NET memory cache and expires after a user-defined interval
        /// of time.
        /// </summary>
        private string GenerateMemImage()
        {
            // Save the image to an in-memory cache
            string tempFilename = GetTempFilename();
            // Absolute expiration of now plus the timeout; TimeSpan.Zero means there is no sliding
            // expiration.
            DateTime expiration = DateTime.Now.AddMinutes(m_nImageTimeout);
            this.Page.Cache.Add(tempFilename, m_legend.Image, null, expiration, TimeSpan.Zero, m_imageCachePriority, null);
            // The cache key is a GUID, so concurrent requests never overwrite each other's images.
            // MapImageHandler.axd serves the image from the cache using this key.
            return string.Format("MapImageHandler.axd?image={0}", tempFilename);
        }

        /// <summary>
        /// Generates a random filename for an image.
        /// </summary>
        private string GetTempFilename()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder("temp_");
            sb.Append(System.Guid.NewGuid().ToString());
            // A format not listed here gets no extension; the key stays unique but has no file
            // type.
            switch (ImageFormat)
            {
                case ImageFormat.Bmp:
                    sb.Append(".bmp");
                    break;

                case ImageFormat.Gif:
                    sb.Append(".gif");
                    break;

                case ImageFormat.Jpeg:
                    sb.Append(".jpg");
                    break;

                case ImageFormat.Png:
                    sb.Append(".png");
                    break;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns true if the control is rendered in Design Mode. Designed Mode means that
        /// the control is being rendered in a IDE (Integrated Development Evironment) 
        /// such as Visual Studio .NET or an HTML editor.
        /// </summary>
        private bool IsDesignMode
        {
            get { return m_designMode; }
        }

        /// <summary>
        /// Loads the map extension object for this control instance. Creating a map 
        /// extension object is expensive, so a map extension object is only created 
        /// when it is needed.
        /// </summary>
        private void DelayLoad()
        {
            // Created at most once for each control. In the designer, the project directory and
            // image handler are set up first.
            if (m_legend == null)
            {
                if (IsDesignMode)
                {
                    // We need to set the project directory so that the map
                    // will draw correctly in the IDE.
                    MapEnv.SetProjectDir(this.Site);
                    // Register the image handler so that the images are properly displayed at design time if using the in-memory cache option.
                    MapEnv.RegisterImageHandler(this.Site);
                }

                try
                {
                    m_legend = new AspMap.Legend();
                }
                catch (Exception e)
                {
                    // No reason to crash the Visual Studio IDE; a page gets the error.
                    if (!IsDesignMode) { throw; }
                }
            }
        }

        /// <summary>
        /// Stub code to show the control on the designer surface.
        /// </summary>
        private void DesignModeHtml(System.Web.UI.HtmlTextWriter writer)
        {
            // Copy the styles from the control's style.  Rendering off of the control
            // style will lead to some serious errors due to the applied border style
            // and the way that the style is copied below.  This ensures a clean copy
            // of the style without modifying the control itself.
            System.Web.UI.WebControls.Style style = new Style();
            // Works on a copy, so the default border added below never changes the control's own
            // style.
            style.CopyFrom(this.ControlStyle);

            // Provide a default border style so that border is seen in designer
            if ((BorderStyle == BorderStyle.NotSet) && (style.BorderWidth == new Unit(0)))
            {
                style.BorderStyle = BorderStyle.Solid;
                style.BorderWidth = new Unit(1);
                style.BorderColor = System.Drawing.Color.Gray;
            }

            style.Width = Width;
            style.Height = Height;

            style.AddAttributesToRender(writer, this);

            writer.AddStyleAttribute("position", "relative");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);

            // The designer shows the control's ID as a placeholder, not a drawn legend.
            writer.Write(this.ID);

            writer.RenderEndTag();
        }

        /// <summary>
        /// Writes an error message in place of the legend image.
        /// </summary>
        private void WriteError(HtmlTextWriter writer, string message)
        {
            m_errorMessage = message;
            writer.AddStyleAttribute(HtmlTextWriterStyle.Color, "red");
            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            writer.WriteEncodedText("Legend error: " + message);
            writer.RenderEndTag();
        }

        /// <summary>
        /// Returns true if this feature is visible according to the map scale.
        /// </summary>
        /// <param name="f">The feature to check.</param>
        /// <param name="scale">The current map scale.</param>
        /// <returns>True if feature is visible.</returns>
        private bool IsFeatureVisible(AspMap.Feature f, double scale)
        {
            // A scale of 0 or less turns off the check. A MinScale or MaxScale of 0 or less means
            // that side has no limit.
            if (scale > 0d)
            {
                if ((f.MinScale > 0d) && (scale < f.MinScale))
                {
                    return false;
                }
                if ((f.MaxScale > 0d) && (scale > f.MaxScale))
                {
                    return false;
                }
            }
            return true;
        }

    }
}
