/*
 * Loads a shapefile fully into memory and serves its features by bounding-box query. Open reads
 * the .shp bytes into an ordered list of shapes, then, if a .dbf sibling exists, reads the field
 * schema and one row per record. It pairs shapes and rows by position and drops the rows flagged
 * deleted. Each kept record gets its bounds stored at the same index in a parallel list, which
 * Select scans on every query.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace AspMap
{
    /// <summary>
    /// An ESRI shapefile read into memory: the .shp geometry (point, multipoint, polyline and
    /// polygon records; Z/M read as 2D) and the .dbf attributes. Records the .dbf marks deleted
    /// are skipped. The .dbf text is UTF-8 when the .cpg says so, else Latin-1.
    /// </summary>
    internal class ShapefileSource : FeatureSource
    {
        private ShapeType m_type;
        private Rectangle m_extent;
        /// <summary>
        /// Start empty, so FieldNames is never null when there is no .dbf; each record then gets a
        /// zero-length values array.
        /// </summary>
        private string[] m_names = new string[0];
        private FieldType[] m_types = new FieldType[0];
        /// <summary>
        /// m_records and m_bounds are parallel: index i of one always belongs to index i of the
        /// other.
        /// </summary>
        private readonly List<FeatureRecord> m_records = new List<FeatureRecord>();
        private readonly List<Rectangle> m_bounds = new List<Rectangle>();

        internal static ShapefileSource Open(string path)
        {
            if (!path.EndsWith(".shp", StringComparison.OrdinalIgnoreCase))
                path += ".shp";
            if (!File.Exists(path))
                throw new FileNotFoundException("Shapefile not found.", path);
            ShapefileSource src = new ShapefileSource();
            List<Shape> shapes = src.ReadShp(File.ReadAllBytes(path));
            List<object[]> rows = null;
            List<bool> deleted = null;
            string dbf = FindSibling(path, ".dbf");
            if (dbf != null)
                src.ReadDbf(File.ReadAllBytes(dbf), Encoding(path), out rows, out deleted);
            for (int i = 0; i < shapes.Count; i++)
            {
                // rows and deleted may be shorter than shapes when the .dbf is truncated; missing
                // entries count as not deleted and get all-null values.
                if (deleted != null && i < deleted.Count && deleted[i])
                    continue;
                object[] values = rows != null && i < rows.Count ? rows[i] : new object[src.m_names.Length];
                // Tag keeps the original record position, which stays correct after deleted
                // records are skipped.
                src.m_records.Add(new FeatureRecord { Shape = shapes[i], Values = values, Tag = i });
                // A null shape gets a null bound, which Select treats as never intersecting.
                src.m_bounds.Add(shapes[i] == null ? null : shapes[i].Extent);
            }
            return src;
        }

        private static string FindSibling(string shp, string ext)
        {
            // Tries the lower-case extension first, then the upper-case one, for case-sensitive
            // file systems.
            foreach (string e in new[] { ext, ext.ToUpperInvariant() })
            {
                string p = Path.ChangeExtension(shp, e);
                if (File.Exists(p))
                    return p;
            }
            return null;
        }

        private static Encoding Encoding(string shp)
        {
            string cpg = FindSibling(shp, ".cpg");
            // Trimming and dropping hyphens lets "UTF-8", "utf8" and " UTF-8\r\n" all match.
            if (cpg != null && File.ReadAllText(cpg).Trim().Replace("-", "").Equals("UTF8", StringComparison.OrdinalIgnoreCase))
                return System.Text.Encoding.UTF8;
            return System.Text.Encoding.GetEncoding(28591);
        }

        /// <summary>
        /// The shapefile stores its file code and record lengths big-endian, unlike the
        /// little-endian fields read with BitConverter.
        /// </summary>
        private static int BigEndian(byte[] b, int offset)
        {
            return (b[offset] << 24) | (b[offset + 1] << 16) | (b[offset + 2] << 8) | b[offset + 3];
        }

        private List<Shape> ReadShp(byte[] b)
        {
            if (b.Length < 100 || BigEndian(b, 0) != 9994)
                throw new InvalidDataException("Not a shapefile.");
            // Z and M variants differ from the base type by 10 or 20, so modulo 10 folds them:
            // PolyLineM (23) gives 3, a Line. Any value other than 1, 3 or 8 becomes Polygon.
            int type = BitConverter.ToInt32(b, 32) % 10;
            m_type = type == 1 ? ShapeType.Point : type == 3 ? ShapeType.Line : type == 8 ? ShapeType.MultiPoint : ShapeType.Polygon;
            // Header bytes 36, 44, 52 and 60 hold xmin, ymin, xmax and ymax; they are passed as
            // xmin, ymax, xmax, ymin.
            m_extent = new Rectangle(BitConverter.ToDouble(b, 36), BitConverter.ToDouble(b, 60), BitConverter.ToDouble(b, 52), BitConverter.ToDouble(b, 44));
            List<Shape> shapes = new List<Shape>();
            int pos = 100;
            while (pos + 8 <= b.Length)
            {
                // Each 8-byte record header gives the content length in 16-bit words at offset 4,
                // so it is doubled to get bytes.
                int len = BigEndian(b, pos + 4) * 2;
                pos += 8;
                // A length too short for the shape-type field, or one running past the end, stops
                // reading; the records before it are kept.
                if (len < 4 || pos + len > b.Length)
                    break;
                using (BinaryReader r = new BinaryReader(new MemoryStream(b, pos, len, false)))
                    shapes.Add(ShapeCodec.Read(r));
                pos += len;
            }
            return shapes;
        }

        private void ReadDbf(byte[] b, Encoding enc, out List<object[]> rows, out List<bool> deleted)
        {
            int count = BitConverter.ToInt32(b, 4);
            int headerLen = BitConverter.ToUInt16(b, 8);
            int recordLen = BitConverter.ToUInt16(b, 10);
            List<string> names = new List<string>();
            List<FieldType> types = new List<FieldType>();
            List<int> lengths = new List<int>();
            List<char> codes = new List<char>();
            // Field descriptors are 32 bytes each, from offset 32 up to the 0x0D terminator or the
            // end of the header.
            for (int p = 32; p + 32 <= headerLen && b[p] != 0x0D; p += 32)
            {
                int n = 0;
                while (n < 11 && b[p + n] != 0) n++;
                names.Add(System.Text.Encoding.ASCII.GetString(b, p, n));
                char code = char.ToUpperInvariant((char)b[p + 11]);
                int length = b[p + 16], decimals = b[p + 17];
                codes.Add(code);
                lengths.Add(length);
                // Numeric fields with no decimals and fewer than 10 digits fit an int: the
                // largest, 999999999, is below 2^31. Unknown type codes read as Char.
                types.Add(code == 'N' ? (decimals == 0 && length < 10 ? FieldType.Integer : FieldType.Double) :
                    code == 'F' ? FieldType.Double : code == 'L' ? FieldType.Boolean :
                    code == 'D' ? FieldType.Date : FieldType.Char);
            }
            m_names = names.ToArray();
            m_types = types.ToArray();
            rows = new List<object[]>(count);
            deleted = new List<bool>(count);
            for (int r = 0; r < count; r++)
            {
                // Records follow the header at fixed stride; byte 0 is the deletion flag and the
                // fields follow back to back in descriptor order.
                int p = headerLen + r * recordLen;
                // A truncated record ends the loop, so rows can hold fewer than count entries.
                if (p + recordLen > b.Length)
                    break;
                deleted.Add(b[p] == (byte)'*');
                object[] values = new object[m_names.Length];
                int q = p + 1;
                for (int f = 0; f < m_names.Length; f++)
                {
                    values[f] = Parse(enc.GetString(b, q, lengths[f]), m_types[f]);
                    q += lengths[f];
                }
                rows.Add(values);
            }
        }

        /// <summary>
        /// A dBASE value as string, int, double, bool or DateTime; null when blank or unreadable.
        /// </summary>
        internal static object Parse(string text, FieldType type)
        {
            // Char values keep their leading spaces; the other types are trimmed on both sides.
            string s = type == FieldType.Char ? text.TrimEnd(' ', '\0') : text.Trim(' ', '\0');
            if (type == FieldType.Char)
                return s;
            if (s.Length == 0)
                return null;
            switch (type)
            {
                case FieldType.Integer:
                    int i;
                    return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out i) ? (object)i : null;
                case FieldType.Double:
                    double d;
                    return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? (object)d : null;
                case FieldType.Boolean:
                    // Only the first character counts: "Y"/"T" are true, "N"/"F" false, and
                    // anything else such as "?" gives null.
                    char c = char.ToUpperInvariant(s[0]);
                    return c == 'T' || c == 'Y' ? (object)true : c == 'F' || c == 'N' ? (object)false : null;
                default:
                    DateTime dt;
                    return DateTime.TryParseExact(s, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt) ? (object)dt : null;
            }
        }

        internal override ShapeType ShapeType
        {
            get { return m_type; }
        }

        internal override Rectangle Extent
        {
            get { return m_extent; }
        }

        internal override string[] FieldNames
        {
            get { return m_names; }
        }

        internal override FieldType[] FieldTypes
        {
            get { return m_types; }
        }

        internal override IEnumerable<FeatureRecord> Select(Rectangle rect)
        {
            // A null rect returns every record, including ones without a shape. The iterator is
            // lazy and reads the live lists on each enumeration.
            for (int i = 0; i < m_records.Count; i++)
                if (rect == null || (m_bounds[i] != null && m_bounds[i].Intersects(rect)))
                    yield return m_records[i];
        }
    }
}
