using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;

namespace AspMap
{
    /// <summary>
    /// How a shape is drawn. Points: a circle of diameter Size filled with FillColor, outlined
    /// with LineColor. Lines: LineColor, Size pixels wide. Polygons: FillColor inside, a LineColor
    /// outline Size pixels wide (none when Size is 0). A transparent colour draws nothing.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class Symbol
    {
        private int m_size = 1;
        private Color m_fillColor = Color.White;
        private Color m_lineColor = Color.Black;

        public Symbol() { }

        public Symbol(int size, Color fillColor, Color lineColor)
        {
            Size = size;
            m_fillColor = fillColor;
            m_lineColor = lineColor;
        }

        /// <summary>
        /// Point diameter or line width (DrawingUnits of the map). Negative values are ignored.
        /// </summary>
        public int Size
        {
            get { return m_size; }
            set { if (value >= 0) m_size = value; }
        }

        public Color FillColor
        {
            get { return m_fillColor; }
            set { m_fillColor = value; }
        }

        public Color LineColor
        {
            get { return m_lineColor; }
            set { m_lineColor = value; }
        }

        internal Symbol Clone()
        {
            return new Symbol(m_size, m_fillColor, m_lineColor);
        }

        internal void Read(BinaryReader br, int ver)
        {
            m_size = br.ReadInt32();
            m_fillColor = Color.FromArgb(br.ReadInt32());
            m_lineColor = Color.FromArgb(br.ReadInt32());
        }

        internal void Write(BinaryWriter bw)
        {
            bw.Write(m_size);
            bw.Write(m_fillColor.ToArgb());
            bw.Write(m_lineColor.ToArgb());
        }

        /// <summary>
        /// Draws a legend icon of the layer type in box.
        /// </summary>
        internal void Draw(Graphics g, System.Drawing.Rectangle box, LayerType type)
        {
            using (SolidBrush fill = new SolidBrush(m_fillColor))
            using (Pen pen = new Pen(m_lineColor, Math.Max(1, m_size)))
            {
                switch (type)
                {
                    case LayerType.Point:
                    case LayerType.MultiPoint:
                        int d = Math.Max(1, Math.Min(m_size, Math.Min(box.Width, box.Height)));
                        System.Drawing.Rectangle r = new System.Drawing.Rectangle(
                            box.X + (box.Width - d) / 2, box.Y + (box.Height - d) / 2, d, d);
                        g.FillEllipse(fill, r);
                        using (Pen outline = new Pen(m_lineColor))
                            g.DrawEllipse(outline, r);
                        break;
                    case LayerType.Line:
                        int y = box.Y + box.Height / 2;
                        g.DrawLine(pen, box.Left, y, box.Right, y);
                        break;
                    default:
                        g.FillRectangle(fill, box);
                        if (m_size > 0)
                            g.DrawRectangle(pen, box.X, box.Y, box.Width - 1, box.Height - 1);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// A text font: Name, Size (DrawingUnits of the map) and Color.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class Font
    {
        private string m_name = "Arial";
        private int m_size = 10;
        private Color m_color = Color.Black;

        public Font() { }

        public string Name
        {
            get { return m_name; }
            set { if (!string.IsNullOrEmpty(value)) m_name = value; }
        }

        /// <summary>
        /// Font height; values below 1 are ignored.
        /// </summary>
        public int Size
        {
            get { return m_size; }
            set { if (value >= 1) m_size = value; }
        }

        public Color Color
        {
            get { return m_color; }
            set { m_color = value; }
        }

        /// <summary>
        /// A GDI+ font of the given pixel height.
        /// </summary>
        internal System.Drawing.Font ToGdi(float pixels)
        {
            return new System.Drawing.Font(m_name, Math.Max(1f, pixels), FontStyle.Regular, GraphicsUnit.Pixel);
        }

        internal void Read(BinaryReader br, int ver)
        {
            m_name = br.ReadString();
            m_size = br.ReadInt32();
            m_color = Color.FromArgb(br.ReadInt32());
        }

        internal void Write(BinaryWriter bw)
        {
            bw.Write(m_name);
            bw.Write(m_size);
            bw.Write(m_color.ToArgb());
        }
    }
}
