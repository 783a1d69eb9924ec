using System.Drawing.Drawing2D;

namespace AspMap
{
    public class Polygon : Shape
    {

        /// <summary>
        /// Wraps an existing native shape; the shape type comes from that shape, not from this
        /// class.
        /// </summary>
        internal unsafe Polygon(ICShape* p) : base(p) { }

        public Polygon(Points part)
        {
            this.ShapeType = ShapeType.Polygon;
            Add(part);
        }

        public Polygon()
        {
            this.ShapeType = ShapeType.Polygon;
        }

        /// <summary>
        /// Reports the length of the boundary, as the shape's Length gives it.
        /// </summary>
        public double Perimeter
        {
            get { return this.Length; }
        }

    }
}
