/*
 * Keeps an ordered list of shapes, each with a symbol, drawn over the map, and gives each shape a
 * number from a counter that only ever goes up. IdentifyIndex finds a shape under a pixel
 * tolerance, and Read and Write save and restore the list together with that counter. MapShape
 * holds only a layer and an ID, and looks up its item on every access, so it sees whatever the
 * layer holds at that moment.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AspMap
{
    /// <summary>
    /// Shapes drawn over the map layers, each with its own symbol and an ID that stays the same
    /// while the shape is in the layer.
    /// </summary>
    public class DynamicLayer : IDisposable
    {
        /// <summary>
        /// One entry of the layer; its ID is the key that MapShape and FindItem use to find it.
        /// </summary>
        internal class Item
        {
            internal int ID;
            internal Shape Shape;
            internal Symbol Symbol;
        }

        internal double m_opacity = 1;
        internal bool m_visible = true;
        internal Map m_map;
        internal List<Item> m_items = new List<Item>();
        /// <summary>
        /// The next ID to hand out; it is saved with the items so that IDs keep rising after a
        /// reload.
        /// </summary>
        private int m_nextId = 1;

        internal DynamicLayer() { }

        internal Item AddItem(Shape shape, Symbol symbol)
        {
            if (shape == null)
                throw new ArgumentNullException("shape");
            // A null symbol becomes a default Symbol, so later drawing and Write can rely on
            // Symbol being set.
            Item item = new Item { ID = m_nextId++, Shape = shape, Symbol = symbol ?? new Symbol() };
            m_items.Add(item);
            return item;
        }

        internal Item FindItem(int id)
        {
            // Linear search; returns null when no item has the ID.
            return m_items.Find(i => i.ID == id);
        }

        /// <summary>
        /// The index of the topmost (last added) shape within distance screen pixels of the map
        /// point, or -1.
        /// </summary>
        internal int IdentifyIndex(Point point, int distance)
        {
            // With no map the distance is used as map units as it stands; otherwise it is
            // converted from pixels.
            double tol = m_map == null ? distance : m_map.ToMapDistance(distance);
            // Scanning from the end returns the most recently added match, so the shape drawn on
            // top wins.
            for (int i = m_items.Count - 1; i >= 0; i--)
                if (m_items[i].Shape.DistanceTo(point) <= tol)
                    return i;
            return -1;
        }

        internal int GetID(int index)
        {
            return m_items[index].ID;
        }

        /// <summary>
        /// Expects the exact layout Write produces: next ID, item count, then for each item its ID,
        /// a length-prefixed shape blob and the symbol.
        /// </summary>
        internal virtual void Read(BinaryReader reader, int ver)
        {
            m_items.Clear();
            m_nextId = reader.ReadInt32();
            int n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                Item item = new Item { ID = reader.ReadInt32() };
                // An empty shape blob (type 0) decodes to null and is replaced by an empty Shape,
                // so Item.Shape is never null.
                item.Shape = ShapeCodec.Read(reader.ReadBytes(reader.ReadInt32())) ?? new Shape();
                item.Symbol = new Symbol();
                item.Symbol.Read(reader, ver);
                m_items.Add(item);
            }
        }

        internal virtual void Write(BinaryWriter writer)
        {
            // Written first, so a reloaded layer does not reuse the IDs of shapes that were
            // removed.
            writer.Write(m_nextId);
            writer.Write(m_items.Count);
            foreach (Item item in m_items)
            {
                writer.Write(item.ID);
                byte[] b = ShapeCodec.Write(item.Shape);
                writer.Write(b.Length);
                writer.Write(b);
                item.Symbol.Write(writer);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                m_items.Clear();
        }

        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// One shape of a MapShapes layer, found by its ID.
    /// </summary>
    public class MapShape
    {
        /// <summary>
        /// The layer given to the constructor; every property looks the ID up in it again.
        /// </summary>
        private readonly DynamicLayer m_layer;
        private readonly int m_id;

        internal MapShape(MapShapes layer, int id)
        {
            m_layer = layer;
            m_id = id;
        }

        public int ID
        {
            get { return m_id; }
        }

        /// <summary>
        /// The shape (null once it has left the layer).
        /// </summary>
        public Shape Shape
        {
            get { DynamicLayer.Item i = m_layer.FindItem(m_id); return i == null ? null : i.Shape; }
        }

        public Symbol Symbol
        {
            get { DynamicLayer.Item i = m_layer.FindItem(m_id); return i == null ? null : i.Symbol; }
            // A null value is ignored; setting a symbol on a shape that has left the layer throws
            // through Get.
            set { if (value != null) Get().Symbol = value; }
        }

        private DynamicLayer.Item Get()
        {
            DynamicLayer.Item i = m_layer.FindItem(m_id);
            if (i == null)
                throw new InvalidOperationException("The shape is no longer in the layer.");
            return i;
        }
    }
}
