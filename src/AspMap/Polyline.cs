using System;
using System.Security;

namespace AspMap
{
    /// <summary>
    /// Line shape allows two points to be specified
    /// </summary>
    public class Polyline : Shape, IDisposable
    {
        /// <summary>
        /// Create line with two specified points.
        /// </summary>
        public Polyline(Point point1, Point point2)
        {
            this.ShapeType = ShapeType.Line;
            Points points = new Points(ShapeType.Line);
            points.Add(point1);
            // A null second point still yields a valid line holding only the first point.
            if (point2 != null)
            {
                // Adds the second point by its coordinates, not as the object itself.
                points.Add(point2.X, point2.Y);
            }
            Add(points);
        }

        /// <summary>
        /// Create line with points from Points collection.
        /// </summary>
        public Polyline(Points part)
        {
            // Sets the type before adding the part so the part is stored as a line.
            this.ShapeType = ShapeType.Line;
            Add(part);
        }

        /// <summary>
        /// Create line without any points.
        /// </summary>
        public Polyline()
        {
            this.ShapeType = ShapeType.Line;
        }
    
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                base.Dispose(true);
            }
            else
            {
                base.Dispose(false);
            }
        }
        /// <summary>
        /// Sealed so subclasses clean up through Dispose(bool); finalisation is then skipped.
        /// </summary>
        public sealed override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
