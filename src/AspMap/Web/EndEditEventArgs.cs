/*
 * Event data holding one Shape, set by internal code only and exposed read-only.
 */
using System;

namespace AspMap.Web
{
  public class EndEditEventArgs : EventArgs
  {

    Shape shape;

    internal EndEditEventArgs(Shape s)
    {
      shape = s;
    }

    public Shape Shape
    {
      get { return shape; }
    }
  }
}
