/*
 * Groups markers around a fixed center, keeping the first marker and its index, a count and the
 * extent of the points added. ShouldCluster is a Euclidean distance test against that center.
 */
using System;

namespace AspMap.Web
{
  class MarkerCluster
  {
    public Point center;
    public Rectangle extent;
    public int count;
    public Marker firstMarker;
    public int markerIndex;

    public MarkerCluster(Point center, Marker firstMarker, int markerIndex)
    {
      extent = new Rectangle();
      // Count starts at 0, so the first marker counts only if AddPoint is also called with its
      // point.
      count = 0;
      this.firstMarker = firstMarker;
      this.center = center;
      this.markerIndex = markerIndex;
    }

    public void AddPoint(Point p)
    {
      count++;
      extent.Union(p);
    }

    public bool ShouldCluster(Point xy, int maxDist)
    {
      // Center (0,0) and xy (3,4) are 5 apart, which clusters when maxDist is 5 or more.
      return Math.Sqrt(Math.Pow(center.X - xy.X, 2) +
          Math.Pow(center.Y - xy.Y, 2)) <= maxDist;
    }
  }
}
