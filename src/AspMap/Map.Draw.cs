/*
 * Turns the map into an encoded image and queues extra drawings for it. Draw* calls only store
 * closures in m_drawings. Render fixes the extent and pixel scale in m_rExtent, m_rSx and m_rSy,
 * then paints in this order: background, layers from index 0 upward, MapShapes, the queued
 * closures, callouts, scale bar. After painting, Encode applies ImageOpacity and writes BMP, GIF,
 * JPEG or PNG bytes, using its own Adam7 PNG writer for interlaced PNGs. SetResolution then writes
 * the DPI into the header. m_painted is shared by every painting step and reports whether anything
 * besides the background was drawn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;

namespace AspMap
{
    public partial class Map
    {
        /// <summary>
        /// Any format value without a case of its own falls to PNG.
        /// </summary>
        internal static System.Drawing.Imaging.ImageFormat GdiFormat(ImageFormat format)
        {
            switch (format)
            {
                case ImageFormat.Bmp: return System.Drawing.Imaging.ImageFormat.Bmp;
                case ImageFormat.Jpeg: return System.Drawing.Imaging.ImageFormat.Jpeg;
                case ImageFormat.Gif: return System.Drawing.Imaging.ImageFormat.Gif;
                default: return System.Drawing.Imaging.ImageFormat.Png;
            }
        }

        internal static ImageCodecInfo JpegEncoder()
        {
            // Array.Find returns null when no installed encoder has the JPEG format id.
            return Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
        }

        /// <summary>
        /// The file extension of the format, without the dot ("jpg" for JPEG).
        /// </summary>
        internal static string FileExtension(ImageFormat format)
        {
            // Other formats use their lower-cased enum name, so Png gives "png" and Bmp gives
            // "bmp".
            return format == ImageFormat.Jpeg ? "jpg" : format.ToString().ToLowerInvariant();
        }

        private ImageFormat m_imageFormat = ImageFormat.Png;
        private double m_imageOpacity = 1;
        private int m_imageQuality = 75;
        private int m_imageResolution = 72;
        private bool m_interlaced = true;
        private SmoothingMode m_smoothing = SmoothingMode.Default;
        private FontQuality m_fontQuality = FontQuality.SimpleType;
        /// <summary>
        /// Cleared at the start of each Render and set by any step that draws.
        /// </summary>
        private bool m_painted;
        /// <summary>
        /// Closures queued by the Draw* calls; Render runs them against the bitmap's Graphics and
        /// then empties the list.
        /// </summary>
        private readonly List<Action<Graphics>> m_drawings = new List<Action<Graphics>>();

        public ImageFormat ImageFormat
        {
            get { return m_imageFormat; }
            set { m_imageFormat = value; }
        }

        /// <summary>
        /// The opacity (0 to 1) of the whole image; PNG and GIF keep it.
        /// </summary>
        public double ImageOpacity
        {
            get { return m_imageOpacity; }
            // Clamped, so 1.5 is stored as 1 and -0.2 as 0.
            set { m_imageOpacity = Math.Max(0, Math.Min(1, value)); }
        }

        /// <summary>
        /// The JPEG quality, 0 to 100.
        /// </summary>
        public int ImageQuality
        {
            get { return m_imageQuality; }
            set { m_imageQuality = Math.Max(0, Math.Min(100, value)); }
        }

        /// <summary>
        /// The dots per inch written in the image.
        /// </summary>
        public int ImageResolution
        {
            get { return m_imageResolution; }
            // Zero or negative values are ignored and the old resolution is kept.
            set { if (value > 0) m_imageResolution = value; }
        }

        /// <summary>
        /// Whether PNG images are written Adam7-interlaced (shown progressively while loading);
        /// GIF images are always written without interlacing.
        /// </summary>
        public bool Interlaced
        {
            get { return m_interlaced; }
            set { m_interlaced = value; }
        }

        public SmoothingMode SmoothingMode
        {
            get { return m_smoothing; }
            set { m_smoothing = value; }
        }

        public FontQuality FontQuality
        {
            get { return m_fontQuality; }
            set { m_fontQuality = value; }
        }

        /// <summary>
        /// Whether the last image drew anything besides its background.
        /// </summary>
        public bool IsAnythingPainted
        {
            get { return m_painted; }
        }

        /// <summary>
        /// Renders the map and returns the encoded image (byte[] in ImageFormat). The Draw* calls
        /// made since the last image are drawn into it, then dropped.
        /// </summary>
        public object Image
        {
            get
            {
                // Every read renders again and uses up the queued drawings. The bitmap is disposed
                // once it has been encoded.
                using (Bitmap bmp = Render())
                    return Encode(bmp);
            }
        }

        /// <summary>
        /// Writes the image to the file; false when it can't be written.
        /// </summary>
        public bool SaveImage(string filename)
        {
            try
            {
                // Only IO and access-denied failures turn into false; other exceptions, such as a
                // null or malformed filename, still propagate.
                File.WriteAllBytes(filename, (byte[])Image);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Writes the image to a new file in tempDir and returns the file's name.
        /// </summary>
        public string SaveTempImage(string tempDir)
        {
            // The "N" format gives 32 hex digits without hyphens, so each call yields a new name.
            string name = "map_" + Guid.NewGuid().ToString("N") + "." + FileExtension(m_imageFormat);
            // Creates tempDir, including missing parents, when it does not exist yet.
            Directory.CreateDirectory(tempDir);
            File.WriteAllBytes(Path.Combine(tempDir, name), (byte[])Image);
            return name;
        }

        /*
         * Draw calls (map coordinates; drawn over the layers in the next image)
         */

        public void DrawPoint(double x, double y, Symbol symbol)
        {
            // Builds a one-point Shape by hand and queues it like any other shape.
            Shape s = new Shape { ShapeType = ShapeType.Point };
            Points p = new Points(ShapeType.Point);
            p.Add(x, y);
            s.m_parts.Add(p);
            DrawShape(s, symbol);
        }

        public void DrawRectangle(double left, double top, double right, double bottom, Symbol symbol)
        {
            // The corners go top-left, top-right, bottom-right, bottom-left as one closed ring.
            Points p = new Points(ShapeType.Polygon);
            p.Add(left, top); p.Add(right, top); p.Add(right, bottom); p.Add(left, bottom);
            DrawShape(new Polygon(p), symbol);
        }

        public void DrawLine(double x1, double y1, double x2, double y2, Symbol symbol)
        {
            DrawShape(new Polyline(new Point(x1, y1), new Point(x2, y2)), symbol);
        }

        public void DrawEllipse(double left, double top, double right, double bottom, Symbol symbol)
        {
            // A null symbol falls back to a default Symbol. The clone is taken now and captured by
            // the closure.
            Symbol sym = (symbol ?? new Symbol()).Clone();
            m_drawings.Add(g =>
            {
                // Pixel positions are computed only when the closure runs, because ToPixel depends
                // on the extent that Render fixes.
                PointF a = ToPixel(left, top), b = ToPixel(right, bottom);
                // ToPixel flips y, and callers may pass the corners in any order, so the rectangle
                // is normalised with Min and Max.
                RectangleF r = RectangleF.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
                using (Brush br = new SolidBrush(sym.FillColor))
                    g.FillEllipse(br, r);
                // The fill is always drawn; the outline is drawn only for a positive symbol size.
                if (sym.Size > 0)
                    using (Pen pen = new Pen(sym.LineColor, SizePixels(sym.Size)))
                        g.DrawEllipse(pen, r);
            });
        }

        /// <summary>
        /// Draws text whose top left corner is at the map point.
        /// </summary>
        public void DrawString(double x, double y, string strText, Font font)
        {
            // A null font or text falls back to a default Font and an empty string, so the closure
            // never meets null.
            Font f = font ?? new Font();
            string text = strText ?? string.Empty;
            m_drawings.Add(g =>
            {
                // The font size goes through SizePixels, so under MapUnit drawing units text grows
                // with zoom.
                using (System.Drawing.Font gf = f.ToGdi(SizePixels(f.Size)))
                using (Brush br = new SolidBrush(f.Color))
                    g.DrawString(text, gf, br, ToPixel(x, y));
            });
        }

        /// <summary>
        /// Draws a Shape (or a Points, as its ShapeType) with the symbol.
        /// </summary>
        public void DrawShape(object shape, Symbol symbol)
        {
            // Converted and copied now, while the symbol is cloned on the next line, so the queued
            // closure keeps these two objects.
            Shape s = AsShape(shape);
            Symbol sym = (symbol ?? new Symbol()).Clone();
            // Calls the private overload with full opacity once the image is rendered.
            m_drawings.Add(g => DrawShape(g, s, sym, 1));
        }

        /// <summary>
        /// Draws text centred on the shape's label point.
        /// </summary>
        public void DrawLabel(string text, object shape, Font font)
        {
            Shape s = AsShape(shape);
            // The label position is fixed now, in map coordinates; only the pixel conversion waits
            // until Render.
            Point at = LabelPoint(s);
            Font f = font ?? new Font();
            string t = text ?? string.Empty;
            m_drawings.Add(g =>
            {
                using (System.Drawing.Font gf = f.ToGdi(SizePixels(f.Size)))
                using (Brush br = new SolidBrush(f.Color))
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(t, gf, br, ToPixel(at.X, at.Y), sf);
            });
        }

        /// <summary>
        /// A Shape is cloned. A Points is wrapped in a new Shape of its own ShapeType. Anything
        /// else, null included, throws ArgumentException.
        /// </summary>
        private static Shape AsShape(object shape)
        {
            Shape s = shape as Shape;
            if (s != null)
                return s.Clone();
            Points p = shape as Points;
            if (p != null)
            {
                s = new Shape { ShapeType = p.ShapeType };
                s.Add(p);
                return s;
            }
            throw new ArgumentException("A Shape or Points is expected.", "shape");
        }

        /// <summary>
        /// Inside a polygon near its extent's centre, the middle vertex of a line, the first point.
        /// </summary>
        private static Point LabelPoint(Shape s)
        {
            // An empty shape, or one whose first part has no points, is labelled at a default
            // Point.
            if (s.m_parts.Count == 0 || s.m_parts[0].Count == 0)
                return new Point();
            Point c = s.Extent.Center;
            // The extent centre is used only when it lies inside a polygon. For a C-shaped polygon
            // it may fall outside, and the vertex rule below applies.
            if (s.ShapeType == ShapeType.Polygon && s.Contains(c.X, c.Y))
                return c;
            Points p = s.m_parts[0];
            // Integer division picks the middle vertex of the first part; with 5 vertices that is
            // index 2, with 4 it is index 2.
            Point m = p[p.Count / 2];
            return new Point(m.X, m.Y);
        }

        /*
         * Rendering
         */

        private Rectangle m_rExtent;
        /// <summary>
        /// Pixels per map unit on each axis, valid only for the extent of the current Render.
        /// </summary>
        private double m_rSx, m_rSy;

        /// <summary>
        /// Map y grows upward and pixel y grows downward, so y is measured down from the top. For
        /// example, with extent left 0 and top 10 at 20 px per unit, the point (5, 8) maps to (100,
        /// 40).
        /// </summary>
        private PointF ToPixel(double x, double y)
        {
            return new PointF((float)((x - m_rExtent.Left) * m_rSx), (float)((m_rExtent.Top - y) * m_rSy));
        }

        /// <summary>
        /// Under MapUnit drawing units a size counts in map units and is scaled by the x factor;
        /// otherwise it is already in pixels.
        /// </summary>
        private float SizePixels(int size)
        {
            return m_drawingUnits == DrawingUnits.MapUnit ? (float)(size * m_rSx) : size;
        }

        /// <summary>
        /// The caller owns the returned bitmap and must dispose it.
        /// </summary>
        internal Bitmap Render()
        {
            Rectangle e = Extent;
            m_rExtent = e;
            // Extent is already fitted to the image aspect, so m_rSx and m_rSy normally agree.
            m_rSx = m_width / e.Width;
            m_rSy = m_height / e.Height;
            m_painted = false;
            Bitmap bmp = new Bitmap(m_width, m_height, PixelFormat.Format32bppArgb);
            bmp.SetResolution(m_imageResolution, m_imageResolution);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(m_backColor);
                // Converts by enum name, so every AspMap SmoothingMode name has to exist in the
                // GDI+ enum or Enum.Parse throws.
                g.SmoothingMode = (System.Drawing.Drawing2D.SmoothingMode)Enum.Parse(typeof(System.Drawing.Drawing2D.SmoothingMode), m_smoothing.ToString());
                // A FontQuality other than the three named ones falls to SystemDefault.
                g.TextRenderingHint = m_fontQuality == FontQuality.SimpleType ? TextRenderingHint.SingleBitPerPixelGridFit :
                    m_fontQuality == FontQuality.AntiAlias ? TextRenderingHint.AntiAliasGridFit :
                    m_fontQuality == FontQuality.ClearType ? TextRenderingHint.ClearTypeGridFit : TextRenderingHint.SystemDefault;
                // One scale for all layers decides their visibility in this image.
                double scale = ScaleOf(e);
                foreach (Layer l in m_layers)
                {
                    // Layers without a feature source, such as tile and WMS layers, are skipped
                    // here.
                    if (l.m_source == null || !l.IsVisibleAt(scale))
                        continue;
                    // The view is converted into the layer's own coordinates for the query, and
                    // each shape is converted back to map coordinates before it is drawn.
                    foreach (FeatureRecord rec in l.m_source.Select(ToLayerCoords(l, e)))
                    {
                        // A null symbol means the record is not drawn at this scale.
                        Symbol sym = l.GetSymbol(rec, scale);
                        if (sym != null && rec.Shape != null)
                            DrawShape(g, ToMapCoords(l, rec.Shape), sym, 1);
                    }
                }
                if (m_mapShapes != null && m_mapShapes.Visible)
                    foreach (DynamicLayer.Item item in m_mapShapes.m_items)
                        DrawShape(g, item.Shape, item.Symbol, m_mapShapes.Opacity);
                // Queued drawings count as painted even when they fall outside the image.
                foreach (Action<Graphics> d in m_drawings)
                {
                    d(g);
                    m_painted = true;
                }
                // Cleared after running, so each Draw* call appears in exactly one image.
                m_drawings.Clear();
                // Callouts and then the scale bar come last, so they sit above everything else.
                DrawCallouts(g);
                if (m_scaleBar != null && m_scaleBar.Visible)
                    DrawScaleBar(g, e);
            }
            return bmp;
        }

        private static Color Fade(Color c, double opacity)
        {
            // Only alpha is scaled: alpha 200 at opacity 0.5 becomes 100. Opacity at or above 1
            // returns the colour unchanged, and negative opacity gives alpha 0.
            return opacity >= 1 ? c : Color.FromArgb((int)Math.Round(c.A * Math.Max(0, opacity)), c);
        }

        private void DrawShape(Graphics g, Shape s, Symbol sym, double opacity)
        {
            if (s == null || s.m_parts.Count == 0)
                return;
            bool pointLike = s.ShapeType == ShapeType.Point || s.ShapeType == ShapeType.MultiPoint;
            // Lines and polygons are skipped when their extent misses the view. Points are culled
            // one by one below.
            if (!pointLike && !s.Extent.Intersects(m_rExtent))
                return;
            float size = SizePixels(sym.Size);
            using (SolidBrush fill = new SolidBrush(Fade(sym.FillColor, opacity)))
            using (Pen pen = new Pen(Fade(sym.LineColor, opacity), Math.Max(1f, size)))
            {
                switch (s.ShapeType)
                {
                    case ShapeType.Point:
                    case ShapeType.MultiPoint:
                        // The marker diameter is at least 1 pixel, so size 0 still draws a dot.
                        float d = Math.Max(1f, size);
                        using (Pen outline = new Pen(Fade(sym.LineColor, opacity)))
                            foreach (Points part in s.m_parts)
                                for (int i = 0; i < part.Count; i++)
                                {
                                    PointF p = ToPixel(part[i].X, part[i].Y);
                                    // A point is drawn if it lies within one diameter of the image
                                    // edges, so markers that straddle the border stay visible.
                                    if (p.X < -d || p.Y < -d || p.X > m_width + d || p.Y > m_height + d)
                                        continue;
                                    g.FillEllipse(fill, p.X - d / 2, p.Y - d / 2, d, d);
                                    // Only markers wider than 2 pixels get an outline.
                                    if (d > 2)
                                        g.DrawEllipse(outline, p.X - d / 2, p.Y - d / 2, d, d);
                                    m_painted = true;
                                }
                        break;
                    // A part needs at least two points to form a line.
                    case ShapeType.Line:
                        foreach (Points part in s.m_parts)
                            if (part.Count > 1)
                            {
                                g.DrawLines(pen, Pixels(part));
                                m_painted = true;
                            }
                        break;
                    // Every other type is filled as rings. Alternate fill makes overlapping rings,
                    // such as holes, cut out of each other.
                    default:
                        using (GraphicsPath path = new GraphicsPath(FillMode.Alternate))
                        {
                            foreach (Points part in s.m_parts)
                                if (part.Count > 2)
                                    path.AddPolygon(Pixels(part));
                            // No ring with three or more points means nothing to fill, and
                            // m_painted stays unchanged.
                            if (path.PointCount == 0)
                                break;
                            g.FillPath(fill, path);
                            // The pen is at least 1 pixel wide, but the outline is drawn only when
                            // the size is positive.
                            if (size > 0)
                                g.DrawPath(pen, path);
                            m_painted = true;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Converts a part point by point; it is valid only during Render because ToPixel is.
        /// </summary>
        private PointF[] Pixels(Points part)
        {
            PointF[] pts = new PointF[part.Count];
            for (int i = 0; i < pts.Length; i++)
                pts[i] = ToPixel(part[i].X, part[i].Y);
            return pts;
        }

        /// <summary>
        /// Each callout sits in a box 10 px right of and above its point, joined by a black leader
        /// line to the box's lower-left corner.
        /// </summary>
        private void DrawCallouts(Graphics g)
        {
            if (m_callouts.Count == 0)
                return;
            Font f = m_callouts.Font;
            using (System.Drawing.Font gf = f.ToGdi(SizePixels(f.Size)))
            using (Brush text = new SolidBrush(f.Color))
            using (Brush back = new SolidBrush(m_callouts.BackColor))
            using (Pen border = new Pen(Color.Black))
                for (int i = 0; i < m_callouts.Count; i++)
                {
                    Callout c = m_callouts[i];
                    PointF p = ToPixel(c.Location.X, c.Location.Y);
                    SizeF sz = g.MeasureString(c.Text, gf);
                    // The box is the measured text plus 4 px of width and 2 px of height; its
                    // bottom edge is 10 px above the point.
                    RectangleF box = new RectangleF(p.X + 10, p.Y - 10 - sz.Height, sz.Width + 4, sz.Height + 2);
                    g.DrawLine(border, p.X, p.Y, box.Left, box.Bottom);
                    g.FillRectangle(back, box);
                    g.DrawRectangle(border, box.X, box.Y, box.Width, box.Height);
                    g.DrawString(c.Text, gf, text, box.X + 2, box.Y + 1);
                    m_painted = true;
                }
        }

        /// <summary>
        /// A bar of a round length (1, 2 or 5 times a power of ten) of miles/feet or
        /// kilometers/meters, at most MaxWidth pixels long (a quarter of the image when 0).
        /// </summary>
        private void DrawScaleBar(Graphics g, Rectangle e)
        {
            // Uses one metres-per-pixel value from the view centre, so on Degree maps with the
            // map-centre option the bar matches the centre latitude only.
            ScaleBar sb = m_scaleBar;
            double metersPerPixel = e.Width / m_width * MetersPerUnit(e.Center.Y);
            // Without MaxWidth the bar may take a quarter of the image width, but never less than
            // 20 px.
            int maxPx = sb.MaxWidth > 0 ? sb.MaxWidth : Math.Max(20, m_width / 4);
            bool metric = sb.BarUnit == UnitSystem.Metric;
            double bigUnit = metric ? 1000 : 1609.344, smallUnit = metric ? 1 : 0.3048;
            string bigName = metric ? sb.KilometersString : sb.MilesString;
            string smallName = metric ? sb.MetersString : sb.FeetString;
            double maxMeters = maxPx * metersPerPixel;
            // Falls back to metres or feet when even one kilometre or mile would exceed the
            // maximum width.
            double unit = maxMeters >= bigUnit ? bigUnit : smallUnit;
            string unitName = unit == bigUnit ? bigName : smallName;
            // Example: 400 px wide, 0.1 degree view, equator scale gives about 27.8 m per pixel;
            // maxPx 100 allows about 2783 m, so kilometres are used, NiceNumber(2.78) gives 2, and
            // the bar is about 72 px.
            double value = NiceNumber(maxMeters / unit);
            // Zero comes from a non-positive, infinite or NaN width, and no bar is drawn.
            if (value <= 0)
                return;
            // The bar is shorter than the maximum by the rounding-down that NiceNumber applies.
            float barPx = (float)(value * unit / metersPerPixel);
            Font f = sb.Font;
            string label = value.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + unitName;
            using (System.Drawing.Font gf = f.ToGdi(f.Size))
            using (Brush text = new SolidBrush(f.Color))
            using (Brush fill = new SolidBrush(sb.Symbol.FillColor))
            using (Pen pen = new Pen(sb.Symbol.LineColor, Math.Max(1, sb.Symbol.Size)))
            {
                SizeF ts = g.MeasureString(label, gf);
                // The box takes the width of whichever is wider, the bar or its label, when it is
                // placed.
                float w = Math.Max(barPx, ts.Width), h = ts.Height + 8, margin = 10;
                float x = margin, y = margin;
                // TopLeft and any unlisted position keep the 10 px margin at the top left.
                switch (sb.Position)
                {
                    case ScaleBarPosition.TopCenter: x = (m_width - w) / 2; break;
                    case ScaleBarPosition.TopRight: x = m_width - w - margin; break;
                    case ScaleBarPosition.BottomLeft: y = m_height - h - margin; break;
                    case ScaleBarPosition.BottomCenter: x = (m_width - w) / 2; y = m_height - h - margin; break;
                    case ScaleBarPosition.BottomRight: x = m_width - w - margin; y = m_height - h - margin; break;
                }
                g.DrawString(label, gf, text, x, y);
                // The bar is 6 px tall, drawn 1 px below the label.
                RectangleF bar = new RectangleF(x, y + ts.Height + 1, barPx, 6);
                g.FillRectangle(fill, bar);
                g.DrawRectangle(pen, bar.X, bar.Y, bar.Width, bar.Height);
                m_painted = true;
            }
        }

        /// <summary>
        /// Returns the largest of 1, 2 or 5 times a power of ten that does not exceed max.
        /// </summary>
        internal static double NiceNumber(double max)
        {
            // Zero tells the caller there is no usable length.
            if (max <= 0 || double.IsInfinity(max) || double.IsNaN(max))
                return 0;
            // p is the power of ten at or below max, so for 370 it is 100.
            double p = Math.Pow(10, Math.Floor(Math.Log10(max)));
            // Tries 500, 200 and then 100 for max 370 and returns 200. The tiny tolerance keeps a
            // value like 499.9999999 from missing 500 through floating error.
            foreach (double m in new double[] { 5, 2, 1 })
                if (m * p <= max * (1 + 1e-9))
                    return m * p;
            return p;
        }

        /// <summary>
        /// Encodes the bitmap in ImageFormat with ImageOpacity (PNG/GIF) and ImageQuality (JPEG).
        /// </summary>
        private byte[] Encode(Bitmap bmp)
        {
            // Only PNG and GIF receive ImageOpacity; JPEG and BMP ignore it.
            bool alpha = m_imageFormat == ImageFormat.Png || m_imageFormat == ImageFormat.Gif;
            if (alpha && m_imageOpacity < 1)
            {
                // The opacity is applied in place to the rendered bitmap before encoding.
                BitmapData data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                byte[] px = new byte[data.Stride * data.Height];
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0, px, 0, px.Length);
                // In 32bpp ARGB memory each pixel is stored B, G, R, A, so every fourth byte from
                // index 3 is alpha. For example, 255 at opacity 0.5 becomes 128.
                for (int i = 3; i < px.Length; i += 4)
                    px[i] = (byte)Math.Round(px[i] * m_imageOpacity);
                System.Runtime.InteropServices.Marshal.Copy(px, 0, data.Scan0, px.Length);
                bmp.UnlockBits(data);
            }
            using (MemoryStream ms = new MemoryStream())
            {
                if (m_imageFormat == ImageFormat.Jpeg)
                {
                    ImageCodecInfo codec = JpegEncoder();
                    using (EncoderParameters ps = new EncoderParameters(1))
                    {
                        // The GDI+ quality parameter is given as a long.
                        ps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)m_imageQuality);
                        // JPEG has no alpha channel, so the image is first copied onto a 24-bit
                        // RGB bitmap at the same DPI.
                        using (Bitmap rgb = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Format24bppRgb))
                        {
                            rgb.SetResolution(bmp.HorizontalResolution, bmp.VerticalResolution);
                            using (Graphics g = Graphics.FromImage(rgb))
                                g.DrawImageUnscaled(bmp, 0, 0);
                            rgb.Save(ms, codec, ps);
                        }
                    }
                }
                else if (m_imageFormat == ImageFormat.Png && m_interlaced)
                    WriteInterlacedPng(bmp, ms);
                else
                    bmp.Save(ms, GdiFormat(m_imageFormat));
                // Every format passes through SetResolution, which may return a new, longer array
                // for PNG.
                return SetResolution(ms.ToArray());
            }
        }

        /// <summary>
        /// An Adam7-interlaced RGBA PNG (the GDI+ encoder writes only progressive-less PNGs).
        /// </summary>
        private static void WriteInterlacedPng(Bitmap bmp, Stream output)
        {
            // Writes a PNG with 8-bit RGBA and Adam7 interlacing. The rows of each pass are
            // collected with filter type 0, compressed as one zlib stream and stored in a single
            // IDAT chunk.
            int w = bmp.Width, h = bmp.Height;
            BitmapData data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            byte[] px = new byte[data.Stride * h];
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, px, 0, px.Length);
            int stride = data.Stride;
            bmp.UnlockBits(data);
            MemoryStream raw = new MemoryStream();
            // The Adam7 start columns, start rows and steps for each of the seven passes. For a
            // 10x10 image, pass 0 covers rows 0 and 8 and columns 0 and 8.
            int[] x0 = { 0, 4, 0, 2, 0, 1, 0 }, y0 = { 0, 0, 4, 0, 2, 0, 1 }, dx = { 8, 8, 4, 4, 2, 2, 1 }, dy = { 8, 8, 8, 4, 4, 2, 2 };
            for (int pass = 0; pass < 7; pass++)
                for (int y = y0[pass]; y < h; y += dy[pass])
                {
                    // A pass with no column in this width must write no rows at all, not even
                    // filter bytes; for example, a 1-pixel-wide image skips pass 1 (x0 4).
                    if (x0[pass] >= w)
                        break;
                    // Filter type 0 (none) starts each reduced row.
                    raw.WriteByte(0);
                    for (int x = x0[pass]; x < w; x += dx[pass])
                    {
                        int i = y * stride + x * 4;
                        // Reorders the in-memory B, G, R, A bytes to the R, G, B, A order that PNG
                        // expects.
                        raw.WriteByte(px[i + 2]); raw.WriteByte(px[i + 1]); raw.WriteByte(px[i]); raw.WriteByte(px[i + 3]);
                    }
                }
            byte[] rawBytes = raw.ToArray();
            MemoryStream z = new MemoryStream();
            // A zlib header before the raw deflate data, because IDAT must hold a zlib stream and
            // DeflateStream writes no header.
            z.WriteByte(0x78); z.WriteByte(0x9C);
            // leaveOpen is true so that disposing the deflater flushes its data but leaves z open
            // for the checksum.
            using (System.IO.Compression.DeflateStream d = new System.IO.Compression.DeflateStream(z, System.IO.Compression.CompressionMode.Compress, true))
                d.Write(rawBytes, 0, rawBytes.Length);
            // Adler-32 of the uncompressed bytes, computed modulo 65521, forms the zlib trailer.
            uint a = 1, b = 0;
            foreach (byte c in rawBytes)
            {
                a = (a + c) % 65521;
                b = (b + a) % 65521;
            }
            uint adler = (b << 16) | a;
            z.Write(BigEndian(adler), 0, 4);
            // The eight-byte PNG file signature.
            output.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            MemoryStream ihdr = new MemoryStream();
            ihdr.Write(BigEndian((uint)w), 0, 4);
            ihdr.Write(BigEndian((uint)h), 0, 4);
            // Bit depth 8, colour type 6 (RGBA), compression 0, filter 0, interlace 1 (Adam7).
            ihdr.Write(new byte[] { 8, 6, 0, 0, 1 }, 0, 5);
            WriteChunk(output, "IHDR", ihdr.ToArray());
            WriteChunk(output, "IDAT", z.ToArray());
            WriteChunk(output, "IEND", new byte[0]);
        }

        /// <summary>
        /// Most significant byte first, so 0x01020304 gives 1, 2, 3, 4.
        /// </summary>
        private static byte[] BigEndian(uint v)
        {
            return new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        }

        /// <summary>
        /// Writes length, type, body and CRC. The length counts only the body; the CRC covers the
        /// type and the body.
        /// </summary>
        private static void WriteChunk(Stream output, string type, byte[] body)
        {
            byte[] typed = new byte[body.Length + 4];
            // Copies the first four characters of type; a type shorter than four characters
            // throws.
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, typed, 0);
            Array.Copy(body, 0, typed, 4, body.Length);
            output.Write(BigEndian((uint)body.Length), 0, 4);
            output.Write(typed, 0, typed.Length);
            output.Write(BigEndian(Crc32(typed)), 0, 4);
        }

        /// <summary>
        /// Writes ImageResolution into the encoded image (a PNG pHYs chunk, the JFIF density, the
        /// BMP pixels per meter); GIF has no field for it. The GDI+ encoders leave it out.
        /// </summary>
        private byte[] SetResolution(byte[] img)
        {
            // Pixels per metre from DPI: 72 dpi gives 72 / 0.0254, about 2834.6, rounded to 2835.
            int ppm = (int)Math.Round(m_imageResolution / 0.0254);
            if (m_imageFormat == ImageFormat.Bmp && img.Length > 46)
            {
                // Bytes 38 and 42 are the horizontal and vertical pixels-per-metre fields of the
                // header that follows the 14-byte BMP file header.
                Array.Copy(BitConverter.GetBytes(ppm), 0, img, 38, 4);
                Array.Copy(BitConverter.GetBytes(ppm), 0, img, 42, 4);
            }
            else if (m_imageFormat == ImageFormat.Jpeg && img.Length > 18 && img[3] == 0xE0 && img[6] == (byte)'J')
            {
                // Only runs when bytes 2-3 are an APP0 segment whose identifier starts with 'J'.
                // Units 1 means dots per inch.
                img[13] = 1;
                // X and Y densities are big-endian 16-bit fields, so only the low 16 bits of the
                // DPI are kept.
                img[14] = img[16] = (byte)(m_imageResolution >> 8);
                img[15] = img[17] = (byte)m_imageResolution;
            }
            else if (m_imageFormat == ImageFormat.Png && img.Length > 33)
            {
                // Offset 33 is the end of the signature plus IHDR (8 + 4 + 4 + 13 + 4). pHYs must
                // come before IDAT, so it is spliced in there.
                MemoryStream res = new MemoryStream();
                res.Write(img, 0, 33);
                byte[] p = BigEndian((uint)ppm);
                // Body: X and Y pixels per unit, then unit 1, which means metre.
                WriteChunk(res, "pHYs", new byte[] { p[0], p[1], p[2], p[3], p[0], p[1], p[2], p[3], 1 });
                res.Write(img, 33, img.Length - 33);
                return res.ToArray();
            }
            return img;
        }

        /// <summary>
        /// The standard reflected CRC-32 used by PNG chunks: start at all ones, reduce one bit at a
        /// time with 0xEDB88320, and invert the result.
        /// </summary>
        private static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }
    }
}
