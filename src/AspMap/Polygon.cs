using System;

namespace AspMap
{
  public class Polygon : Shape, IDisposable
  {

    internal unsafe Polygon(ICShape* p) : base(p) { }

    /// <summary>
    /// Starts the polygon with one ring taken from the given points.
    /// </summary>
    public Polygon(Points part)
    {
      ShapeType = ShapeType.Polygon;
      Add(part);
    }

    public Polygon()
    {
      ShapeType = ShapeType.Polygon;
    }

    /// <summary>
    /// A polygon's perimeter is its outline length, so it reuses Length.
    /// </summary>
    public double Perimeter { get { return Length; } }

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
