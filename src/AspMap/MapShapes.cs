using System;
using System.Security;

namespace AspMap
{
    /// <summary>
    /// A collection of vector graphics drawn (or with the potential to be drawn) on the map.
    /// </summary>
    public class MapShapes : DynamicLayer, IDisposable
    {
        internal MapShapes()
        {
        }

        /// <summary>
        /// Adds the shape (kept, not copied) with a new default symbol and returns its MapShape.
        /// </summary>
        public MapShape Add(Shape shape)
        {
            return new MapShape(this, AddItem(shape, null).ID);
        }

        public int Count
        {
            get { return m_items.Count; }
        }

        public MapShape this[int index]
        {
            get { return new MapShape(this, GetID(index)); }
        }

        /// <summary>
        /// Use this property to control the opacity of the entire layer.
        /// </summary>
        public double Opacity
        {
            get { return m_opacity; }
            set { m_opacity = value; }
        }

        /// <summary>
        /// Use this property to turn the visibility of the layer shapes on or off. If Visible is false, shapes on the layer will not be visible on the map.
        /// </summary>
        public bool Visible
        {
            get
            {
                return m_visible;
            }
            set
            {
                m_visible = value;
            }
        }

        /// <summary>
        /// Identifies the first MapShape on the MapShapes layer within the specified distance in screen pixels of the specified point.
        /// </summary>
        /// <param name="distance">Distance in screen pixels</param>
        public MapShape Identify(Point point, int distance)
        {
            int n = IdentifyIndex(point, distance);
            if (n >= 0)
            {
                // The index from IdentifyIndex is turned into a shape ID, so the returned MapShape
                // refers to the layer by ID.
                return new MapShape(this, GetID(n));
            }
            else
            {
                // Returns null when no shape lies within the given pixel distance.
                return null;
            }
        }

        internal override void Read(System.IO.BinaryReader reader, int ver)
        {
            // Base fields come first, so Read and Write must keep the same order: base data,
            // opacity, then visibility.
            base.Read(reader, ver);

            m_opacity = reader.ReadDouble();
            m_visible = reader.ReadBoolean();
        }

        internal override void Write(System.IO.BinaryWriter writer)
        {
            base.Write(writer);

            // Written after the base layer data so that Read can restore opacity and visibility in
            // this same order.
            writer.Write(m_opacity);
            writer.Write(m_visible);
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
