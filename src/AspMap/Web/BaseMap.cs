using System;

namespace AspMap.Web
{
    /// <summary>
    /// The engine of the Map control with its web-only state: zoom levels, background layer and
    /// markers. It is what the control keeps in Session when EnableSession is set.
    /// </summary>
    public class BaseMap : AspMap.Map
    {
        internal ZoomLevels m_levels;
        internal BackgroundLayer m_backLayer;
        internal Markers m_markers;
    }
}
