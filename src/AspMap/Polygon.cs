/*
 * A Shape whose ShapeType is Polygon: it either wraps an existing native shape pointer or is built
 * in managed code from an optional first part. Perimeter reads the inherited Length, and disposal
 * forwards to the base.
 */
using System;
using System.Drawing.Drawing2D;

namespace AspMap
{
    public class Polygon : Shape, IDisposable
    {

        /// <summary>
        /// Wraps an already-built native shape; ShapeType is not set here, so it keeps whatever the
        /// native shape holds.
        /// </summary>
        internal unsafe Polygon(ICShape* p) : base(p) { }

        public Polygon(Points part)
        {
            // ShapeType is set before Add, so the first part goes into a shape already marked as a
            // polygon.
            this.ShapeType = ShapeType.Polygon;
            Add(part);
        }

        public Polygon()
        {
            this.ShapeType = ShapeType.Polygon;
        }

        public double Perimeter
        {
            get { return this.Length; }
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
        public sealed override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
