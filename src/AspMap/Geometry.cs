using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace AspMap
{
    /// <summary>
    /// A point in map (or pixel) coordinates.
    /// </summary>
    [Serializable]
    public class Point
    {
        private double m_x;
        private double m_y;

        public Point() { }

        public Point(double x, double y)
        {
            m_x = x;
            m_y = y;
        }

        public double X
        {
            get { return m_x; }
            set { m_x = value; }
        }

        public double Y
        {
            get { return m_y; }
            set { m_y = value; }
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} {1}", m_x, m_y);
        }
    }

    /// <summary>
    /// An ordered list of points: one part of a shape.
    /// </summary>
    [Serializable]
    public class Points
    {
        private readonly List<Point> m_points = new List<Point>();
        private ShapeType m_type;

        public Points() : this(ShapeType.Point) { }

        public Points(ShapeType shapeType)
        {
            m_type = shapeType;
        }

        /// <summary>
        /// The kind of shape these points make.
        /// </summary>
        public ShapeType ShapeType
        {
            get { return m_type; }
            set { m_type = value; }
        }

        public int Count
        {
            get { return m_points.Count; }
        }

        public Point this[int index]
        {
            get { return m_points[index]; }
            set { m_points[index] = value; }
        }

        /// <summary>
        /// Adds the point object itself (not a copy).
        /// </summary>
        public void Add(Point point)
        {
            if (point == null)
                throw new ArgumentNullException("point");
            m_points.Add(point);
        }

        public void Add(double x, double y)
        {
            m_points.Add(new Point(x, y));
        }

        /// <summary>
        /// A deep copy with the given shape type.
        /// </summary>
        internal Points Clone(ShapeType type)
        {
            Points p = new Points(type);
            foreach (Point pt in m_points)
                p.m_points.Add(new Point(pt.X, pt.Y));
            return p;
        }
    }

    /// <summary>
    /// An axis-aligned rectangle in map coordinates; Top is the larger Y, Bottom the smaller.
    /// A rectangle made with the empty constructor is empty until a point is added with Union (or
    /// Read fills it).
    /// </summary>
    [Serializable]
    public class Rectangle
    {
        private double m_left, m_top, m_right, m_bottom;
        private bool m_empty;

        public Rectangle()
        {
            m_empty = true;
        }

        /// <summary>
        /// The corners may come in any order: they are sorted so that Left &lt;= Right and
        /// Bottom &lt;= Top.
        /// </summary>
        public Rectangle(double left, double top, double right, double bottom)
        {
            m_left = Math.Min(left, right);
            m_right = Math.Max(left, right);
            m_top = Math.Max(top, bottom);
            m_bottom = Math.Min(top, bottom);
        }

        public double Left
        {
            get { return m_left; }
        }

        public double Top
        {
            get { return m_top; }
        }

        public double Right
        {
            get { return m_right; }
        }

        public double Bottom
        {
            get { return m_bottom; }
        }

        public double Width
        {
            get { return m_right - m_left; }
        }

        public double Height
        {
            get { return m_top - m_bottom; }
        }

        /// <summary>
        /// A new point at the centre.
        /// </summary>
        public Point Center
        {
            get { return new Point((m_left + m_right) / 2, (m_top + m_bottom) / 2); }
        }

        internal bool IsEmpty
        {
            get { return m_empty; }
        }

        /// <summary>
        /// Moves each side outwards by dx (left and right) and dy (top and bottom).
        /// </summary>
        public void Inflate(double dx, double dy)
        {
            m_left -= dx;
            m_right += dx;
            m_top += dy;
            m_bottom -= dy;
        }

        /// <summary>
        /// True when the two rectangles share at least one point (edges included).
        /// </summary>
        public bool Intersects(Rectangle rect)
        {
            if (rect == null || m_empty || rect.m_empty)
                return false;
            return rect.m_left <= m_right && rect.m_right >= m_left &&
                rect.m_bottom <= m_top && rect.m_top >= m_bottom;
        }

        /// <summary>
        /// True when the point lies inside or on the edge.
        /// </summary>
        public bool IsPointIn(Point point)
        {
            return !m_empty && point.X >= m_left && point.X <= m_right &&
                point.Y >= m_bottom && point.Y <= m_top;
        }

        /// <summary>
        /// Grows the rectangle to hold the point (an empty rectangle becomes the point).
        /// </summary>
        public void Union(Point point)
        {
            Union(point.X, point.Y);
        }

        internal void Union(double x, double y)
        {
            if (m_empty)
            {
                m_left = m_right = x;
                m_top = m_bottom = y;
                m_empty = false;
                return;
            }
            m_left = Math.Min(m_left, x);
            m_right = Math.Max(m_right, x);
            m_bottom = Math.Min(m_bottom, y);
            m_top = Math.Max(m_top, y);
        }

        internal void Union(Rectangle rect)
        {
            if (rect == null || rect.m_empty)
                return;
            Union(rect.m_left, rect.m_top);
            Union(rect.m_right, rect.m_bottom);
        }

        internal bool Contains(Rectangle rect)
        {
            return !m_empty && rect.m_left >= m_left && rect.m_right <= m_right &&
                rect.m_bottom >= m_bottom && rect.m_top <= m_top;
        }

        internal Rectangle Clone()
        {
            Rectangle r = new Rectangle(m_left, m_top, m_right, m_bottom);
            r.m_empty = m_empty;
            return r;
        }

        public void Read(BinaryReader reader)
        {
            m_left = reader.ReadDouble();
            m_top = reader.ReadDouble();
            m_right = reader.ReadDouble();
            m_bottom = reader.ReadDouble();
            m_empty = false;
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(m_left);
            writer.Write(m_top);
            writer.Write(m_right);
            writer.Write(m_bottom);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3}", m_left, m_top, m_right, m_bottom);
        }
    }
}
