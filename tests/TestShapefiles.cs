/*
 * Writes tiny shapefile sets for the tests and builds the shapes put into them. Write encodes each
 * shape with ShapeCodec, then writes the main file with a record header before each shape's bytes,
 * the index with one offset and length per record, and the attribute table through WriteDbf. Both
 * shape-file headers come from Header, and every big-endian integer goes through BigEndian.
 * WriteSample calls Write three times to lay out the shared sample layers that other test classes
 * query and draw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;

namespace AspMap.Tests
{
    /// <summary>
    /// Writes small shapefiles (.shp, .shx, .dbf) for tests. Field types follow the values of
    /// the first row: string -> C(40), int -> N(9), double -> N(19,6), bool -> L, DateTime -> D.
    /// </summary>
    public static class TestShapefiles
    {
        /// <summary>
        /// A new empty folder under the temp folder.
        /// </summary>
        public static string NewDir()
        {
            // A GUID in "N" form, 32 hex digits without dashes, keeps each folder name unique.
            string dir = Path.Combine(Path.GetTempPath(), "aspmap_test_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>The image bytes of a map, legend or tile as a bitmap.</summary>
        public static Bitmap Decode(object image)
        {
            // The image must be a byte array of an encoded picture; any other object fails the
            // cast.
            return new Bitmap(new MemoryStream((byte[])image));
        }

        public static Shape Pt(double x, double y)
        {
            Points p = new Points(ShapeType.Point);
            p.Add(x, y);
            Shape s = new Shape { ShapeType = ShapeType.Point };
            s.Add(p);
            return s;
        }

        /// <summary>
        /// A one-part line through x0, y0, x1, y1, ...
        /// </summary>
        public static Shape Line(params double[] xy)
        {
            Points p = new Points(ShapeType.Line);
            // Values are taken in pairs; an odd last value has no partner and is skipped by the i
            // + 1 test.
            for (int i = 0; i + 1 < xy.Length; i += 2)
                p.Add(xy[i], xy[i + 1]);
            return new Polyline(p);
        }

        /// <summary>
        /// A closed rectangular polygon ring (clockwise, as shapefiles want outer rings).
        /// </summary>
        public static Shape Box(double left, double bottom, double right, double top)
        {
            Points p = new Points(ShapeType.Polygon);
            // Left-bottom, left-top, right-top, right-bottom runs clockwise with y up, and
            // repeating the first point closes the ring: five points for four corners.
            p.Add(left, bottom); p.Add(left, top); p.Add(right, top); p.Add(right, bottom); p.Add(left, bottom);
            return new Polygon(p);
        }

        /// <summary>
        /// Writes path (.shp) with its .shx and .dbf; returns the .shp path.
        /// </summary>
        public static string Write(string path, ShapeType type, IList<Shape> shapes, string[] fields, IList<object[]> rows)
        {
            // A path without the extension gets it, so "area" becomes "area.shp", and the .shx and
            // .dbf names are derived from that.
            if (!path.EndsWith(".shp", StringComparison.OrdinalIgnoreCase))
                path += ".shp";
            List<byte[]> contents = new List<byte[]>();
            // The layer extent grows by each shape's two opposite corners.
            Rectangle ext = new Rectangle();
            foreach (Shape s in shapes)
            {
                contents.Add(ShapeCodec.Write(s));
                Rectangle e = s.Extent;
                ext.Union(new Point(e.Left, e.Bottom));
                ext.Union(new Point(e.Right, e.Top));
            }
            using (BinaryWriter shp = new BinaryWriter(File.Create(path)))
            using (BinaryWriter shx = new BinaryWriter(File.Create(Path.ChangeExtension(path, ".shx"))))
            {
                // The main file holds the 100-byte header plus, per record, an 8-byte record
                // header and its content; two 20-byte contents, for example, give 100 + 2 * 28 =
                // 156 bytes. The index holds 100 bytes plus 8 per record.
                int total = 100;
                foreach (byte[] c in contents)
                    total += 8 + c.Length;
                Header(shp, total, type, ext);
                Header(shx, 100 + 8 * contents.Count, type, ext);
                // Offsets and lengths are stored in 16-bit words, hence the halving; the first
                // record starts right after the header, at byte 100, which is word 50.
                int offset = 100;
                for (int i = 0; i < contents.Count; i++)
                {
                    // Record numbers count from 1.
                    BigEndian(shp, i + 1);
                    BigEndian(shp, contents[i].Length / 2);
                    shp.Write(contents[i]);
                    BigEndian(shx, offset / 2);
                    BigEndian(shx, contents[i].Length / 2);
                    // Each index entry points at a record header, so the next offset skips 8
                    // header bytes plus this content: after a 20-byte content, 100 + 8 + 20 = 128
                    // bytes, word 64.
                    offset += 8 + contents[i].Length;
                }
            }
            // Null fields or rows become empty arrays, giving a table with no columns or no
            // records.
            WriteDbf(Path.ChangeExtension(path, ".dbf"), fields ?? new string[0], rows ?? new object[0][]);
            return path;
        }

        /// <summary>
        /// Three layers in dir over 0..100 x 5..45: polygons.shp (squares A 10..40 and B 60..90,
        /// y 10..40; NAME, AREA), lines.shp (y = 45 from x 0 to 100; NAME, LANES) and points.shp
        /// ((25,25) "p1", (75,25) "p2", (50,5) "p3"; NAME, POP, OPEN, SINCE).
        /// </summary>
        public static void WriteSample(string dir)
        {
            Write(Path.Combine(dir, "polygons.shp"), ShapeType.Polygon,
                new[] { Box(10, 10, 40, 40), Box(60, 10, 90, 40) },
                new[] { "NAME", "AREA" }, new[] { new object[] { "A", 900.0 }, new object[] { "B", 900.5 } });
            Write(Path.Combine(dir, "lines.shp"), ShapeType.Line, new[] { Line(0, 45, 100, 45) },
                new[] { "NAME", "LANES" }, new[] { new object[] { "Top road", 2 } });
            Write(Path.Combine(dir, "points.shp"), ShapeType.Point, new[] { Pt(25, 25), Pt(75, 25), Pt(50, 5) },
                new[] { "NAME", "POP", "OPEN", "SINCE" }, new[] {
                    new object[] { "p1", 10, true, new DateTime(2001, 2, 3) },
                    new object[] { "p2", 20, false, new DateTime(2010, 12, 31) },
                    new object[] { "p3", 30, true, new DateTime(1999, 1, 1) } });
        }

        /// <summary>
        /// The byte length passed in is written in 16-bit words, and everything after it is
        /// little-endian as BinaryWriter writes it. The extent goes as left, bottom, right, top,
        /// and the four zero doubles end the header at 4 + 20 + 4 + 4 + 4 + 32 + 32 = 100 bytes.
        /// </summary>
        private static void Header(BinaryWriter w, int length, ShapeType type, Rectangle ext)
        {
            BigEndian(w, 9994);
            for (int i = 0; i < 5; i++)
                BigEndian(w, 0);
            BigEndian(w, length / 2);
            w.Write(1000);
            w.Write((int)type);
            w.Write(ext.Left); w.Write(ext.Bottom); w.Write(ext.Right); w.Write(ext.Top);
            w.Write(0.0); w.Write(0.0); w.Write(0.0); w.Write(0.0);
        }

        private static void BigEndian(BinaryWriter w, int v)
        {
            // Most significant byte first, the reverse of BinaryWriter's own order.
            w.Write(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v });
        }

        private static void WriteDbf(string path, string[] fields, IList<object[]> rows)
        {
            char[] types = new char[fields.Length];
            int[] lengths = new int[fields.Length];
            int[] decimals = new int[fields.Length];
            for (int f = 0; f < fields.Length; f++)
            {
                // Column types follow the first row only; with no rows every column becomes C(40).
                object v = rows.Count > 0 ? rows[0][f] : "";
                if (v is int) { types[f] = 'N'; lengths[f] = 9; }
                else if (v is double) { types[f] = 'N'; lengths[f] = 19; decimals[f] = 6; }
                else if (v is bool) { types[f] = 'L'; lengths[f] = 1; }
                else if (v is DateTime) { types[f] = 'D'; lengths[f] = 8; }
                else { types[f] = 'C'; lengths[f] = 40; }
            }
            // Each record starts with a one-byte deletion flag, so the points table takes 1 + 40 +
            // 9 + 1 + 8 = 59 bytes a record.
            int recordLength = 1;
            foreach (int l in lengths)
                recordLength += l;
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                w.Write((byte)3);
                w.Write(new byte[] { 126, 1, 1 });
                w.Write(rows.Count);
                // The header length covers the 32-byte file header, 32 bytes per field descriptor
                // and the one-byte terminator written after them: 161 bytes for four fields.
                w.Write((short)(32 + 32 * fields.Length + 1));
                w.Write((short)recordLength);
                w.Write(new byte[20]);
                for (int f = 0; f < fields.Length; f++)
                {
                    // A name keeps at most 10 characters; the rest of its 11 bytes stay zero.
                    byte[] name = new byte[11];
                    Encoding.ASCII.GetBytes(fields[f], 0, Math.Min(10, fields[f].Length), name, 0);
                    w.Write(name);
                    w.Write((byte)types[f]);
                    // After the 11-byte name and the type byte, a 4-byte zero, the length, the
                    // decimals and 14 zero bytes fill the 32-byte descriptor.
                    w.Write(0);
                    w.Write((byte)lengths[f]);
                    w.Write((byte)decimals[f]);
                    w.Write(new byte[14]);
                }
                w.Write((byte)0x0D);
                foreach (object[] row in rows)
                {
                    // A blank flag marks the record as not deleted.
                    w.Write((byte)' ');
                    for (int f = 0; f < fields.Length; f++)
                    {
                        object v = row[f];
                        // Booleans become T or F, dates eight digits, and doubles take the
                        // column's decimals, all in the invariant culture so the output does not
                        // change with the machine's settings.
                        string s = v == null ? "" :
                            v is bool ? ((bool)v ? "T" : "F") :
                            v is DateTime ? ((DateTime)v).ToString("yyyyMMdd", CultureInfo.InvariantCulture) :
                            v is double ? ((double)v).ToString("F" + decimals[f], CultureInfo.InvariantCulture) :
                            Convert.ToString(v, CultureInfo.InvariantCulture);
                        // Text is padded on the right and numbers on the left; Substring then cuts
                        // anything longer than the field, so a 45-character name keeps 40.
                        s = types[f] == 'C' ? s.PadRight(lengths[f]) : s.PadLeft(lengths[f]);
                        w.Write(Encoding.GetEncoding(28591).GetBytes(s.Substring(0, lengths[f])));
                    }
                }
                // One end-of-file byte follows the last record.
                w.Write((byte)0x1A);
            }
        }
    }
}
