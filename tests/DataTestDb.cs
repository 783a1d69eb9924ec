using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Drawing;
using AspMap;
using Xunit;

namespace System.Runtime.CompilerServices
{
    /// <summary>Marks a method the runtime calls when the assembly loads (C# 9; net48 lacks the type).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace AspMap.Tests
{
    /// <summary>
    /// The test databases of .ci/databases.sh: connection strings from ASPMAP_MYSQL / ASPMAP_PGSQL
    /// or tests/App.config, providers from App.config's DbProviderFactories.
    /// </summary>
    internal static class DataTestDb
    {
        internal const string MySqlProvider = "MySqlConnector";
        internal const string PgProvider = "Npgsql";
        internal const string OracleProvider = "Oracle.ManagedDataAccess.Client";

        internal static string MySql, PgSql;

        /// <summary>
        /// Reads App.config before any test runs: once a web test has started System.Web in this
        /// domain, configuration answers from System.Web's own system, without App.config.
        /// DbProviderFactories keeps the provider table it read first.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void ReadConfiguration()
        {
            MySql = Environment.GetEnvironmentVariable("ASPMAP_MYSQL") ?? ConfigurationManager.AppSettings["MySqlConnection"];
            PgSql = Environment.GetEnvironmentVariable("ASPMAP_PGSQL") ?? ConfigurationManager.AppSettings["PgSqlConnection"];
            DbProviderFactories.GetFactoryClasses();
        }

        internal static void My(params string[] sql) { Exec(MySqlProvider, MySql, sql); }

        internal static void Pg(params string[] sql) { Exec(PgProvider, PgSql, sql); }

        /// <summary>
        /// Runs each statement with the values as parameters @a0, @a1, ...
        /// </summary>
        internal static void Exec(string provider, string cs, string[] sql, params object[] args)
        {
            using (DbConnection c = Open(provider, cs))
                foreach (string s in sql)
                    using (DbCommand cmd = Command(c, s, args))
                        cmd.ExecuteNonQuery();
        }

        internal static object Scalar(string provider, string cs, string sql, params object[] args)
        {
            using (DbConnection c = Open(provider, cs))
            using (DbCommand cmd = Command(c, sql, args))
                return cmd.ExecuteScalar();
        }

        private static DbConnection Open(string provider, string cs)
        {
            DbConnection c = DbProviderFactories.GetFactory(provider).CreateConnection();
            c.ConnectionString = cs;
            c.Open();
            return c;
        }

        private static DbCommand Command(DbConnection c, string sql, object[] args)
        {
            DbCommand cmd = c.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < args.Length; i++)
            {
                DbParameter p = cmd.CreateParameter();
                p.ParameterName = "@a" + i;
                p.Value = args[i];
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        /// <summary>
        /// A 200x200 map of extent drawn once; the pixel at each point must differ from the back colour.
        /// </summary>
        internal static void AssertDrawnAt(Map map, Rectangle extent, params AspMap.Point[] points)
        {
            map.Width = 200;
            map.Height = 200;
            map.Extent = extent;
            using (Bitmap bmp = TestShapefiles.Decode(map.Image))
            {
                Assert.True(map.IsAnythingPainted);
                Color back = bmp.GetPixel(0, 0);
                foreach (AspMap.Point p in points)
                {
                    System.Drawing.Point px = map.GetMapPoint(p);
                    Assert.NotEqual(back.ToArgb(), bmp.GetPixel(px.X, px.Y).ToArgb());
                }
            }
        }

        /// <summary>
        /// The value of the named field of the first record identified at p.
        /// </summary>
        internal static object IdentifyField(Map map, AspMap.Point p, string field)
        {
            Recordset rs = map.Identify(p, 3);
            Assert.False(rs.EOF);
            int i = FieldIndex(rs, field);
            Assert.True(i >= 0, "no field " + field);
            return rs.get_FieldValue(i);
        }

        internal static int FieldIndex(Recordset rs, string field)
        {
            for (int i = 0; i < rs.FieldCount; i++)
                if (string.Equals(rs.get_FieldName(i), field, StringComparison.OrdinalIgnoreCase))
                    return i;
            return -1;
        }
    }
}
