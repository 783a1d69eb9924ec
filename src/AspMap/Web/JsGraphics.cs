using System;
using System.Drawing;
using System.Globalization;

namespace AspMap.Web
{
    /// <summary>
    /// Writes the markup of lines drawn on the client, one element per segment.
    /// </summary>
    internal class JsGraphics
    {
        private Color m_color = Color.Blue;
        private int m_width = 1;

        internal void SetLineColor(Color color)
        {
            m_color = color;
        }

        internal void SetLineWidth(int width)
        {
            m_width = width;
        }

        /// <summary>
        /// A div of the line's width and length, rotated about its start point (x1, y1).
        /// </summary>
        internal string DrawLine(int x1, int y1, int x2, int y2)
        {
            double dx = x2 - x1, dy = y2 - y1;
            return string.Format(CultureInfo.InvariantCulture,
                "<div style=\"position:absolute;left:{0}px;top:{1}px;width:{2:0.#}px;height:{3}px;" +
                "margin-top:{4}px;background:#{5:X2}{6:X2}{7:X2};transform-origin:0 50%;" +
                "transform:rotate({8:0.##}deg)\"></div>",
                x1, y1, Math.Sqrt(dx * dx + dy * dy), m_width, -m_width / 2,
                m_color.R, m_color.G, m_color.B, Math.Atan2(dy, dx) * 180 / Math.PI);
        }
    }
}
