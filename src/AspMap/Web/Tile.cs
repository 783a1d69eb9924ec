/*
 * A value pairing a coord point with a tile point; both are System.Drawing.Point, qualified
 * because AspMap.Point is also in scope.
 */
using System.Drawing;
using AspMap;

namespace AspMap.Web
{
  struct Tile
  {

    public System.Drawing.Point coord;
    public System.Drawing.Point tile;

    public Tile(System.Drawing.Point coord, System.Drawing.Point tile)
    {
      this.coord = coord;
      this.tile = tile;
    }

  }
}
