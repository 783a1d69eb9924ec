/*
 * Keeps a list of text callouts at map points, together with one font and one background colour
 * shared by all of them, and saves them to or restores them from a binary stream. Callouts can
 * only be created through Add or Read, because the Callout constructor is internal. Read must take
 * fields in the same order Write emits them: font, ARGB colour, count, then X, Y and text for each
 * callout.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AspMap
{
    /// <summary>
    /// One text box pointing at a map point.
    /// </summary>
    public class Callout
    {
        private readonly Point m_location;
        private readonly string m_text;

        internal Callout(Point location, string text)
        {
            m_location = location;
            // A null text becomes empty, so Text is never null and Write can always store it with
            // BinaryWriter.Write(string).
            m_text = text ?? string.Empty;
        }

        public Point Location
        {
            get { return m_location; }
        }

        public string Text
        {
            get { return m_text; }
        }
    }

    /// <summary>
    /// Text boxes drawn over the map image, each with a leader line to its point, in Font on
    /// BackColor.
    /// </summary>
    public class Callouts
    {
        private readonly List<Callout> m_items = new List<Callout>();
        private readonly Font m_font = new Font();
        private System.Drawing.Color m_backColor = System.Drawing.Color.LightYellow;

        internal Callouts() { }

        public int Count
        {
            get { return m_items.Count; }
        }

        public Callout this[int index]
        {
            get { return m_items[index]; }
        }

        public Font Font
        {
            get { return m_font; }
        }

        public System.Drawing.Color BackColor
        {
            get { return m_backColor; }
            set { m_backColor = value; }
        }

        public Callout Add(double x, double y, string text)
        {
            Callout c = new Callout(new Point(x, y), text);
            m_items.Add(c);
            return c;
        }

        internal void Read(BinaryReader reader, int ver)
        {
            // Clearing first makes loading replace the current callouts instead of appending to
            // them.
            m_items.Clear();
            m_font.Read(reader, ver);
            // The colour is stored as one ARGB Int32, so alpha survives the round trip along with
            // red, green and blue.
            m_backColor = System.Drawing.Color.FromArgb(reader.ReadInt32());
            int n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                double x = reader.ReadDouble();
                double y = reader.ReadDouble();
                // Text is read after X and Y, matching the order Write uses for each callout.
                m_items.Add(new Callout(new Point(x, y), reader.ReadString()));
            }
        }

        internal void Write(BinaryWriter writer)
        {
            m_font.Write(writer);
            writer.Write(m_backColor.ToArgb());
            writer.Write(m_items.Count);
            foreach (Callout c in m_items)
            {
                writer.Write(c.Location.X);
                writer.Write(c.Location.Y);
                writer.Write(c.Text);
            }
        }
    }
}
