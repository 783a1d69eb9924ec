using System;
using System.IO;

namespace AspMap
{
  public class MapShapes : DynamicLayer, IDisposable
  {

    internal MapShapes() { }

    public double Opacity
    {
      set { m_opacity = value; }
      get { return m_opacity; }
    }

    public bool Visible
    {
      set { m_visible = value; }
      get { return m_visible; }
    }

    /// <summary>
    /// Returns null when no shape lies within distance of point; otherwise wraps the ID found.
    /// </summary>
    public MapShape Identify(Point point, int distance)
    {
      int index = IdentifyIndex(point, distance);
      if (index >= 0)
      {
        return new MapShape(this, GetID(index));
      }
      return null;
    }

    /// <summary>
    /// Must read fields in exactly the order Write writes them: base data, opacity, then
    /// visibility.
    /// </summary>
    internal override void Read(BinaryReader reader, int ver)
    {
      base.Read(reader, ver);
      m_opacity = reader.ReadDouble();
      m_visible = reader.ReadBoolean();
    }

    /// <summary>
    /// Field order here must match Read, or stored layers load wrong values.
    /// </summary>
    internal override void Write(BinaryWriter writer)
    {
      base.Write(writer);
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
    public sealed override void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
  }
}
