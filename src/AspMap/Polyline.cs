using System;

namespace AspMap
{

  public class Polyline : Shape, IDisposable
  {

    /// <summary>
    /// Builds a two-point line as a single part.
    /// </summary>
    public Polyline(Point point1, Point point2)
    {
      this.ShapeType = ShapeType.Line;
      Points pts = new Points(ShapeType.Line);
      pts.Add(point1);
      pts.Add(point2);
      Add(pts);
    }

    /// <summary>
    /// Builds a line from one part of points.
    /// </summary>
    public Polyline(Points part)
    {
      ShapeType = ShapeType.Line;
      Add(part);
    }

    public Polyline()
    {
      ShapeType = ShapeType.Line;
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
