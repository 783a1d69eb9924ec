using System;
using System.IO;
using System.Collections;

namespace AspMap.Web
{
    /// <summary>
    /// A clickable image shown on the map at a position; a click raises Map.MarkerClick.
    /// </summary>
    public class Marker
    {
        internal Point m_position;

        public Marker(Point position)
        {
            m_position = position;
        }

        /// <summary>Gets or sets the marker position (in Markers.CoordinateSystem when set, else map coordinates).</summary>
        public Point Position
        {
            get { return m_position; }
            set { m_position = value; }
        }

        /// <summary>The image URL; empty draws a small round dot.</summary>
        public string ImageUrl { get; set; } = string.Empty;
        public int ImageWidth { get; set; } = 16;
        public int ImageHeight { get; set; } = 16;
        /// <summary>Text shown when the mouse is over the marker.</summary>
        public string Tooltip { get; set; } = string.Empty;
    }

    /// <summary>
    /// The markers of a map, kept across postbacks in the map's state.
    /// </summary>
    public class Markers
    {
        private ArrayList m_list = new ArrayList();
        internal CoordSystem m_coordSys;

        /// <summary>Adds a marker at a position and returns it.</summary>
        public Marker Add(Point position)
        {
            Marker marker = new Marker(position);
            m_list.Add(marker);
            return marker;
        }

        public int Count { get { return m_list.Count; } }

        public Marker this[int index] { get { return (Marker)m_list[index]; } }

        /// <summary>The coordinate system of the positions; null means the map's.</summary>
        public CoordSystem CoordinateSystem
        {
            get { return m_coordSys; }
            set { m_coordSys = value; }
        }

        internal void Write(BinaryWriter writer)
        {
            writer.Write(m_coordSys != null);
            if (m_coordSys != null)
            {
                writer.Write((int)m_coordSys.Code);
            }
            writer.Write(m_list.Count);
            foreach (Marker marker in m_list)
            {
                writer.Write(marker.m_position.X);
                writer.Write(marker.m_position.Y);
                writer.Write(marker.ImageUrl ?? string.Empty);
                writer.Write(marker.ImageWidth);
                writer.Write(marker.ImageHeight);
                writer.Write(marker.Tooltip ?? string.Empty);
            }
        }

        internal void Read(BinaryReader reader, int version)
        {
            m_coordSys = reader.ReadBoolean() ? new CoordSystem((CoordSystemCode)reader.ReadInt32()) : null;
            m_list.Clear();
            for (int n = reader.ReadInt32(); n > 0; n--)
            {
                Point position = new Point();
                position.X = reader.ReadDouble();
                position.Y = reader.ReadDouble();
                Marker marker = Add(position);
                marker.ImageUrl = reader.ReadString();
                marker.ImageWidth = reader.ReadInt32();
                marker.ImageHeight = reader.ReadInt32();
                marker.Tooltip = reader.ReadString();
            }
        }
    }
}
