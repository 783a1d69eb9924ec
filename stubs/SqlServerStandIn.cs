// Test stand-in, not a product feature: an SQL Server ADO.NET provider for SqlServerLayer, which
// asks for "System.Data.SqlClient". No SQL Server can be had on this machine, so the layer's own
// SQL runs on PostgreSQL/PostGIS; only the vendor calls the layer emits are translated.
using System.Text.RegularExpressions;

namespace AspMap.Stubs
{
    public sealed class SqlServerStandInFactory : StandInFactory
    {
        public static readonly SqlServerStandInFactory Instance = new SqlServerStandInFactory();

        internal override string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"([\w.]+)\.STGeometryType\(\)", "GeometryType($1)");
            sql = Regex.Replace(sql, @"([\w.]+)\.STSrid\b", "ST_SRID($1)");
            sql = Regex.Replace(sql, @"([\w.]+)\.STAsBinary\(\)", "ST_AsBinary($1)");
            sql = Regex.Replace(sql, @"\b(geometry|geography)::STGeomFromWKB\(", "ST_GeomFromWKB(");
            // The identity read-back: T-SQL needs no ";" between statements.
            sql = sql.Replace("\r\nSELECT ", "; SELECT ").Replace("SCOPE_IDENTITY()", "lastval()");
            sql = Regex.Replace(sql, @"SERVERPROPERTY\('productversion'\)", "current_setting('server_version')");
            Match top = Regex.Match(sql, @"^\s*SELECT\s+TOP\s+(\d+)\s", RegexOptions.IgnoreCase);
            if (top.Success)
            {
                sql = "SELECT " + sql.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;
            }
            return sql;
        }
    }
}
