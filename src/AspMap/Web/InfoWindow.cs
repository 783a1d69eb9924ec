using System;

namespace AspMap.Web
{
    /// <summary>
    /// A popup shown on the map at a location after the InfoWindowTool event, holding HTML content.
    /// </summary>
    public class InfoWindow : IDisposable
    {
        private Point m_location;
        private string m_content = string.Empty;

        public InfoWindow(Point location)
        {
            m_location = location;
        }

        /// <summary>Gets or sets the map location the window points to.</summary>
        public Point Location
        {
            get { return m_location; }
            set { m_location = value; }
        }

        /// <summary>Gets or sets the HTML shown in the window.</summary>
        public string Content
        {
            get { return m_content; }
            set { m_content = value == null ? string.Empty : value; }
        }

        /// <summary>Width of the window in pixels.</summary>
        public int Width { get; set; } = 250;

        public void Dispose()
        {
            m_location = null;
            m_content = string.Empty;
        }
    }
}
