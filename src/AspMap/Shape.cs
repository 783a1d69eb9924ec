using System;
using System.Collections.Generic;

namespace AspMap
{
    /// <summary>
    /// A geometry made of parts (Points), all of the shape's ShapeType.
    /// </summary>
    public class Shape : IDisposable
    {
        internal List<Points> m_parts = new List<Points>();
        private ShapeType m_type = ShapeType.Polygon;

        /// <summary>
        /// An empty polygon; set ShapeType before adding parts for another kind.
        /// </summary>
        public Shape() { }

        /// <summary>
        /// The engine keeps shapes in managed fields, so a native handle gives an empty shape.
        /// </summary>
        internal unsafe Shape(ICShape* p) { }

        public ShapeType ShapeType
        {
            get { return m_type; }
            set
            {
                m_type = value;
                foreach (Points part in m_parts)
                    part.ShapeType = value;
            }
        }

        /// <summary>
        /// The number of parts.
        /// </summary>
        public int Count
        {
            get { return m_parts.Count; }
        }

        /// <summary>
        /// The part at index.
        /// </summary>
        public Points this[int index]
        {
            get { return m_parts[index]; }
        }

        /// <summary>
        /// Adds a copy of the part, typed as this shape.
        /// </summary>
        public void Add(Points part)
        {
            if (part == null)
                throw new ArgumentNullException("part");
            m_parts.Add(part.Clone(m_type));
        }

        /// <summary>
        /// The bounding rectangle (empty for a shape without points).
        /// </summary>
        public Rectangle Extent
        {
            get
            {
                Rectangle r = new Rectangle();
                foreach (Points part in m_parts)
                    for (int i = 0; i < part.Count; i++)
                        r.Union(part[i]);
                return r;
            }
        }

        /// <summary>
        /// The length of a line, the perimeter of a polygon (rings are closed), 0 for points.
        /// </summary>
        public double Length
        {
            get
            {
                if (m_type == ShapeType.Point || m_type == ShapeType.MultiPoint)
                    return 0;
                double len = 0;
                foreach (Points part in m_parts)
                {
                    int n = part.Count;
                    for (int i = 1; i < n; i++)
                        len += Dist(part[i - 1], part[i]);
                    if (m_type == ShapeType.Polygon && n > 2)
                        len += Dist(part[n - 1], part[0]);
                }
                return len;
            }
        }

        /// <summary>
        /// Makes this shape a circle polygon (one closed ring of 72 sides) of the radius about x, y.
        /// </summary>
        public void MakeCircle(double x, double y, double radius)
        {
            if (radius < 0)
                throw new ArgumentOutOfRangeException("radius");
            const int n = 72;
            Points ring = new Points(ShapeType.Polygon);
            for (int i = 0; i <= n; i++)
            {
                double a = 2 * Math.PI * (i % n) / n;
                ring.Add(x + radius * Math.Cos(a), y + radius * Math.Sin(a));
            }
            m_type = ShapeType.Polygon;
            m_parts.Clear();
            m_parts.Add(ring);
        }

        /// <summary>
        /// Distance from p to the shape (0 inside a polygon).
        /// </summary>
        internal double DistanceTo(Point p)
        {
            double best = double.MaxValue;
            bool pointLike = m_type == ShapeType.Point || m_type == ShapeType.MultiPoint;
            foreach (Points part in m_parts)
            {
                int n = part.Count;
                if (pointLike || n == 1)
                {
                    for (int i = 0; i < n; i++)
                        best = Math.Min(best, Dist(p, part[i]));
                    continue;
                }
                for (int i = 1; i < n; i++)
                    best = Math.Min(best, SegmentDist(p, part[i - 1], part[i]));
                if (m_type == ShapeType.Polygon)
                    best = Math.Min(best, SegmentDist(p, part[n - 1], part[0]));
            }
            if (m_type == ShapeType.Polygon && Contains(p.X, p.Y))
                return 0;
            return best;
        }

        /// <summary>
        /// Even-odd test over all rings of a polygon.
        /// </summary>
        internal bool Contains(double x, double y)
        {
            bool inside = false;
            foreach (Points ring in m_parts)
            {
                int n = ring.Count;
                for (int i = 0, j = n - 1; i < n; j = i++)
                {
                    Point a = ring[i], b = ring[j];
                    if ((a.Y > y) != (b.Y > y) && x < (b.X - a.X) * (y - a.Y) / (b.Y - a.Y) + a.X)
                        inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// True when the shape and the rectangle have a point in common.
        /// </summary>
        internal bool Intersects(Rectangle r)
        {
            if (!Extent.Intersects(r))
                return false;
            bool pointLike = m_type == ShapeType.Point || m_type == ShapeType.MultiPoint;
            foreach (Points part in m_parts)
            {
                int n = part.Count;
                for (int i = 0; i < n; i++)
                {
                    if (r.IsPointIn(part[i]))
                        return true;
                    if (!pointLike && i > 0 && SegmentMeetsRect(part[i - 1], part[i], r))
                        return true;
                }
                if (m_type == ShapeType.Polygon && n > 2 && SegmentMeetsRect(part[n - 1], part[0], r))
                    return true;
            }
            return m_type == ShapeType.Polygon && Contains(r.Left, r.Top);
        }

        private static double SegmentDist(Point p, Point a, Point b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double len2 = dx * dx + dy * dy;
            double t = len2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2));
            return Dist(p, new Point(a.X + t * dx, a.Y + t * dy));
        }

        /// <summary>
        /// Liang-Barsky clipping of segment ab to r.
        /// </summary>
        private static bool SegmentMeetsRect(Point a, Point b, Rectangle r)
        {
            double t0 = 0, t1 = 1, dx = b.X - a.X, dy = b.Y - a.Y;
            double[] p = { -dx, dx, -dy, dy };
            double[] q = { a.X - r.Left, r.Right - a.X, a.Y - r.Bottom, r.Top - a.Y };
            for (int i = 0; i < 4; i++)
            {
                if (p[i] == 0)
                {
                    if (q[i] < 0)
                        return false;
                    continue;
                }
                double t = q[i] / p[i];
                if (p[i] < 0) t0 = Math.Max(t0, t);
                else t1 = Math.Min(t1, t);
                if (t0 > t1)
                    return false;
            }
            return true;
        }

        internal static double Dist(Point a, Point b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        internal Shape Clone()
        {
            Shape s = new Shape();
            s.m_type = m_type;
            foreach (Points p in m_parts)
                s.m_parts.Add(p.Clone(m_type));
            return s;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                m_parts.Clear();
        }

        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
