using System;

namespace AspMap
{
    /// <summary>
    /// The geometry kind of a shape or a layer; the values are the shapefile type codes.
    /// </summary>
    public enum ShapeType { Point = 1, Line = 3, Polygon = 5, MultiPoint = 8 }

    /// <summary>
    /// The kind of a layer (also the icon a legend draws for it).
    /// </summary>
    public enum LayerType { Point, Line, Polygon, MultiPoint, Image }

    /// <summary>
    /// The type of a record field.
    /// </summary>
    public enum FieldType { Char, Integer, Double, Boolean, Date }

    /// <summary>
    /// Units of map coordinates and distances.
    /// </summary>
    public enum MeasureUnit { Degree, Meter, Kilometer, Centimeter, Millimeter, Foot, Inch, Yard, Mile, NauticalMile }

    /// <summary>
    /// The encoding of the map image.
    /// </summary>
    public enum ImageFormat { Bmp, Jpeg, Png, Gif }

    /// <summary>
    /// The line rendering quality.
    /// </summary>
    public enum SmoothingMode { Default, HighSpeed, HighQuality, AntiAlias, None }

    /// <summary>
    /// The text rendering quality.
    /// </summary>
    public enum FontQuality { Default, SimpleType, AntiAlias, ClearType }

    /// <summary>
    /// The units of symbol and font sizes: screen pixels or map units.
    /// </summary>
    public enum DrawingUnits { Pixel, MapUnit }

    /// <summary>
    /// The unit system of the scale bar.
    /// </summary>
    public enum UnitSystem { Imperial, Metric }

    /// <summary>
    /// Where the scale bar is drawn.
    /// </summary>
    public enum ScaleBarPosition { TopLeft, TopCenter, TopRight, BottomLeft, BottomCenter, BottomRight }

    /// <summary>
    /// The direction of a pan.
    /// </summary>
    public enum CompassDirection { North, NorthEast, East, SouthEast, South, SouthWest, West, NorthWest }

    /// <summary>
    /// How a search shape selects records: Intersect (any common part) or Inside (wholly within).
    /// </summary>
    public enum SearchMethod { Intersect, Inside }

    /// <summary>
    /// How a data layer stores its geometry: WKB, shapefile record bytes, X/Y columns or a native
    /// geometry column read as WKB.
    /// </summary>
    public enum EShapeFieldType { Binary, Shape, XY, ShapeFieldTypeGeometry }

    /// <summary>
    /// Raised when a ZoomLevels collection changes.
    /// </summary>
    public delegate void ZoomLevelsChanged();
}
