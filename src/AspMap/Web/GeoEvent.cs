using System;
using System.Drawing;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Runtime.InteropServices;

namespace AspMap.Web
{
    /// <summary>
    /// Represents a geographic event used by the GeoEventServer class.
    /// Examples of geographic events are map interactions such as mouse clicks, mouse movement, pan and zoom operations.
    /// </summary>
    public class GeoEvent
    {
        // Private members
        private Style m_style = null;
        private Point m_location = null;
        private String m_imageUrl;
        private String m_onClick = null;
        private String m_tooltip;
        private int m_height;
        private int m_width;
        private String m_target;
        private String m_navigateUrl = null;
        private Style m_labelStyle = null;
        private String m_label = null;
        private Color m_lineColor = Color.Blue;
        private int m_lineWidth = 1;
        private Points m_path = null;

        /// <summary>
        /// Used when implementing constructors.
        /// </summary>
        private void Init()
        {
            m_style = null;
            m_location = null;
            m_imageUrl = String.Empty;
            m_onClick = null;
            m_tooltip = String.Empty;
            m_height = 0;
            m_width = 0;
            m_navigateUrl = null;
            m_labelStyle = null;
            m_label = null;
            m_lineColor = Color.Blue;
            m_lineWidth = 1;
            m_path = null;
        }

        /// <summary>
        /// Constructs an empty geographic event object.
        /// </summary>
        public GeoEvent()
        {
            Init();
        }

        /// <summary>
        /// Constructs a geographic event object containing geographic coordinates, an image URL and an image size.
        /// </summary>
        /// <param name="location">A Point object indicating the geographic location.</param>
        /// <param name="imageUrl">A string indicating an image URL.</param>
        /// <param name="imageWidth">An integer indicating the image width in pixels.</param>
        /// <param name="imageHeight">An integer indicating the image height in pixels.</param>
        public GeoEvent(Point location, String imageUrl, int imageWidth, int imageHeight)
        {
            // Init runs first so that the arguments below override its defaults.
            Init();
            m_location = location;
            // Assigned directly rather than through ImageUrl, so a null imageUrl is stored, which
            // the setter would not do.
            m_imageUrl = imageUrl;
            m_width = imageWidth;
            m_height = imageHeight;
        }

        /// <summary>
        /// Gets or sets the Point object representing the display location associated with this event.
        /// </summary>
        public Point Location
        {
            get
            {
                // Creating the Point here means reading Location never returns null, but it also
                // makes IsLocationSet report true from then on.
                if (m_location == null)
                {
                    m_location = new Point();
                }
                return m_location;
            }
            set
            {
                m_location = value;
            }
        }

        /// <summary>
        ///  Gets or sets the image URL associated with this event. 
        /// </summary>
        public String ImageUrl
        {
            get
            {
                return m_imageUrl;
            }
            set
            {
                // A null value is ignored and the previous URL kept, so the getter returns null
                // only if a null URL came through the constructor.
                if (value != null)
                {
                    m_imageUrl = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the navigation URL associated with this event.
        /// </summary>
        public String NavigateUrl
        {
            get
            {
                return m_navigateUrl;
            }
            set
            {
                m_navigateUrl = value;
            }
        }

        /// <summary>
        /// Gets or sets the JavaScript run when the event's image is clicked.
        /// </summary>
        public String OnClick
        {
            get
            {
                return m_onClick;
            }
            set
            {
                m_onClick = value;
            }
        }

        /// <summary>
        /// Gets or sets the tooltip string associated with this event.
        /// </summary>
        public String Tooltip
        {
            get
            {
                return m_tooltip;
            }
            set
            {
                // A null value is ignored, so the tooltip stays a string once set.
                if (value != null)
                {
                    m_tooltip = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the text associated with the label for this event.
        /// </summary>
        public String Label
        {
            get
            {
                return m_label;
            }
            set
            {
                // A null value is ignored; Label is null only until text is first assigned and
                // cannot be cleared back to null.
                if (value != null)
                {
                    m_label = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the CSS style for the text label.
        /// </summary>
        public Style LabelStyle
        {
            get
            {
                if (m_labelStyle == null)
                {
                    m_labelStyle = new Style();
                }
                return m_labelStyle;
            }
            set
            {
                // A null value is ignored, so an existing label style is kept.
                if (value != null)
                {
                    m_labelStyle = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the image CSS style.
        /// </summary>
        public Style ImageStyle
        {
            get
            {
                if (m_style == null)
                {
                    m_style = new Style();
                }
                return m_style;
            }
            set
            {
                // Unlike LabelStyle, null is accepted here; the getter then creates a new empty
                // Style.
                m_style = value;
            }
        }

        /// <summary>
        /// Gets or sets the width of the image.
        /// </summary>
        public int ImageWidth
        {
            get
            {
                return m_width;
            }
            set
            {
                m_width = value;
            }
        }
        /// <summary>
        /// Gets or sets the height of the image.
        /// </summary>
        public int ImageHeight
        {
            get
            {
                return m_height;
            }
            set
            {
                m_height = value;
            }
        }

        /// <summary>
        /// Gets or sets the Points object associated with a path for reference.
        /// </summary>
        public Points Path
        {
            get
            {
                return m_path;
            }
            set
            {
                m_path = value;
            }
        }

        /// <summary>
        /// Gets or sets the line color when showing a path on the client side. This property is valid for event objects in the collection beyond the first object.
        /// </summary>
        public Color PathColor
        {
            get
            {
                return m_lineColor;
            }
            set
            {
                m_lineColor = value;
            }
        }

        /// <summary>
        /// Gets or sets the line width used when showing a path on the client side. This property is valid for event objects
        /// in the collection beyond the first object.
        /// </summary>
        public int PathWidth
        {
            get
            {
                return m_lineWidth;
            }
            set
            {
                // Zero and negative widths are ignored, keeping the previous width, which starts
                // at 1.
                if (value > 0)
                {
                    m_lineWidth = value;
                }
            }
        }

        /// <summary>
        /// Used internally to write a reference path. Writes JavaScript lines to the page.
        /// </summary>
        /// <param name="writer">Writes JavaScript commands to draw the event's reference path.</param>
        /// <param name="points">Point collection to draw.</param>
        internal void RenderPath(HtmlTextWriter writer, Points points)
        {
            if (points == null)
            {
                return;
            }
            // Only the points argument is drawn; m_path is not read here.
            int n = points.Count;
            // A line needs two ends, so null, empty or single-point input writes nothing.
            if (n < 2)
            {
                return;
            }

            JsGraphics g = new JsGraphics();
            // Colour and width are set once, before the loop, so every segment of one call shares
            // them.
            g.SetLineColor(m_lineColor);
            g.SetLineWidth(m_lineWidth);

            // Each adjacent pair gives one segment, so n points give n - 1 lines; 4 points give 3.
            for (int k = 1; k < n; k++)
            {
                Point pt0 = points[k - 1];
                Point pt1 = points[k];
                // The int casts truncate toward zero, so 12.7 becomes 12 and -3.6 becomes -3.
                writer.Write(g.DrawLine((int)pt0.X, (int)pt0.Y, (int)pt1.X, (int)pt1.Y));
            }
        }

        /// <summary>
        /// Writes the event's image (and label) centred on the pixel position x, y.
        /// </summary>
        internal void Render(HtmlTextWriter writer, int x, int y, String target, String tooltipId)
        {
            bool link = !String.IsNullOrEmpty(m_navigateUrl);
            if (link)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Href, m_navigateUrl);
                if (!String.IsNullOrEmpty(target))
                {
                    writer.AddAttribute(HtmlTextWriterAttribute.Target, target);
                }
                writer.RenderBeginTag(HtmlTextWriterTag.A);
            }
            if (!String.IsNullOrEmpty(m_onClick))
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Onclick, m_onClick);
            }
            Map.AddTooltipAttributes(writer, tooltipId, m_tooltip);
            Map.RenderSymbol(writer, x, y, m_imageUrl, m_width, m_height, m_style, "400");
            if (link)
            {
                writer.RenderEndTag();
            }

            if (!String.IsNullOrEmpty(m_label))
            {
                if (m_labelStyle != null)
                {
                    m_labelStyle.AddAttributesToRender(writer);
                }
                writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "absolute");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Left, (x + Math.Max(m_width, 8) / 2 + 2) + "px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Top, (y - 8) + "px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.WhiteSpace, "nowrap");
                writer.AddStyleAttribute(HtmlTextWriterStyle.ZIndex, "400");
                writer.RenderBeginTag(HtmlTextWriterTag.Span);
                writer.WriteEncodedText(m_label);
                writer.RenderEndTag();
            }
        }

        /// <summary>
        /// Checks whether a location has been set.
        /// </summary>
        /// <returns>Returns true if a location object has been set for this GeoEvent, else returns false.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        internal bool IsLocationSet()
        {
            // True after the Location getter has been read even once, because that getter creates
            // a Point when none was set.
            return m_location != null;
        }
    } // end class
}
