// Test stand-in, not a product feature: an Oracle ADO.NET provider for OracleLayer, registered
// under "Oracle.ManagedDataAccess.Client". No Oracle server can be had on this machine, so the
// layer's own SQL runs on PostgreSQL/PostGIS; only the vendor calls the layer emits, the ":"
// parameter prefix and RETURNING ... INTO (StandInCommand) are translated.
using System.Text.RegularExpressions;

namespace AspMap.Stubs
{
    public sealed class OracleStandInFactory : StandInFactory
    {
        public static readonly OracleStandInFactory Instance = new OracleStandInFactory();

        internal override string Translate(string sql)
        {
            // SDO_GTYPE 2001..2007: point, line, polygon, collection, multipoint, multiline, multipolygon.
            sql = Regex.Replace(sql, @"([\w.]+)\.SDO_GTYPE\b", "2000 + array_position(ARRAY['POINT','LINESTRING'," +
                "'POLYGON','GEOMETRYCOLLECTION','MULTIPOINT','MULTILINESTRING','MULTIPOLYGON'], GeometryType($1))");
            sql = Regex.Replace(sql, @"([\w.]+)\.SDO_SRID\b", "ST_SRID($1)");
            sql = Regex.Replace(sql, @"([\w.]+)\.Get_WKB\(\)", "ST_AsBinary($1)");
            sql = sql.Replace("SDO_GEOMETRY(", "ST_GeomFromWKB(");
            sql = Regex.Replace(sql, @"(?<![:\w]):(?=[A-Za-z_])", "@");
            Match rownum = Regex.Match(sql, @"\s+WHERE\s+ROWNUM\s*<=\s*(\d+)\s*$", RegexOptions.IgnoreCase);
            if (rownum.Success)
            {
                sql = sql.Substring(0, rownum.Index) + " LIMIT " + rownum.Groups[1].Value;
            }
            return sql;
        }
    }
}
