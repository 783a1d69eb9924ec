/*
 * Checks each database layer type against MariaDB and PostgreSQL/PostGIS tables. Every test first
 * issues DROP, CREATE and INSERT statements for a table of its own. It then builds the layer from
 * a provider name, connection string, table and geometry or coordinate columns, and adds it to a
 * Map. The tests assert the shape type, coordinate system, drawing and Identify results. The
 * SqlServerLayer and OracleLayer tests run their SQL on PostgreSQL connections; the SqlServerLayer
 * tests do so by replacing m_providerFactory. EditRoundTrip walks a Recordset through AddNew,
 * Update and Delete and confirms each step with SQL on the same table.
 */
using System.Collections.Generic;
using AspMap;
using AspMap.Data;
using Xunit;
using Db = AspMap.Tests.DataTestDb;

namespace AspMap.Tests
{
    /// <summary>
    /// The database layers on MariaDB and PostgreSQL/PostGIS (SQL Server and Oracle through the
    /// stand-ins of stubs/), drawn, identified and edited through the map. Each test makes its table.
    /// </summary>
    public class DataLayerTests
    {
        /// <summary>
        /// Box is left 0, top 20, right 20, bottom 0, so it holds every test geometry, all of which
        /// lie within 2..18.
        /// </summary>
        private static readonly Rectangle Box = new Rectangle(0, 20, 20, 0);
        /// <summary>
        /// These are two squares, 'a' over 2..8 and 'b' over 12..18, leaving a gap between 8 and
        /// 12. string.Format puts the SRID in place of {0}.
        /// </summary>
        private const string Squares = "(1,'a',ST_GeomFromText('POLYGON((2 2,8 2,8 8,2 8,2 2))',{0}))," +
            "(2,'b',ST_GeomFromText('POLYGON((12 12,18 12,18 18,12 18,12 12))',{0}))";

        [Fact]
        public void MySqlLayer_InitReadsSridAndType_DrawsAndIdentifies()
        {
            Db.My("DROP TABLE IF EXISTS aspmap_my_points",
                "CREATE TABLE aspmap_my_points (id INT PRIMARY KEY, name VARCHAR(20), g GEOMETRY NOT NULL)",
                "INSERT INTO aspmap_my_points VALUES (1,'a',ST_GeomFromText('POINT(5 5)',4269))," +
                "(2,'b',ST_GeomFromText('POINT(15 12)',4269))");
            // The geometries were written with SRID 4269, which the layer must report as
            // GCS_NAD83. ShapeType must also come out as Point, read from the table rather than
            // set here.
            MySqlLayer layer = new MySqlLayer(Db.MySqlProvider, Db.MySql, "aspmap_my_points", "g");
            layer.FieldList = "id,name";
            layer.FilterExpression = ""; // adds no condition
            Map map = new Map();
            map.AddLayer(layer);
            Assert.Equal(ShapeType.Point, layer.ShapeType);
            Assert.Equal(CoordSystemCode.GCS_NAD83, layer.CoordinateSystem.Code);
            Db.AssertDrawnAt(map, Box, new Point(5, 5), new Point(15, 12));
            Assert.Equal("b", Db.IdentifyField(map, new Point(15, 12), "name"));
            // Assert.Equal compares as object here, so the INT column must come back as an Int32
            // to equal 1.
            Assert.Equal(1, Db.IdentifyField(map, new Point(5, 5), "id"));
        }

        [Fact]
        public void PostgreSqlLayer_InitReadsSridAndType_DrawsAndIdentifies()
        {
            Db.Pg("DROP TABLE IF EXISTS aspmap_pg_lines",
                "CREATE TABLE aspmap_pg_lines (id int PRIMARY KEY, name text, geom geometry(LineString,4269))",
                "INSERT INTO aspmap_pg_lines VALUES (1,'low',ST_GeomFromText('LINESTRING(2 2,18 2)',4269))," +
                "(2,'high',ST_GeomFromText('LINESTRING(2 15,18 15)',4269))");
            // Both rows are horizontal lines, at y 2 and y 15.
            PostgreSqlLayer layer = new PostgreSqlLayer(Db.PgProvider, Db.PgSql, "aspmap_pg_lines", "geom");
            layer.FieldList = "id,name";
            layer.FilterExpression = ""; // adds no condition
            Map map = new Map();
            map.AddLayer(layer);
            Assert.Equal(ShapeType.Line, layer.ShapeType);
            Assert.Equal(CoordSystemCode.GCS_NAD83, layer.CoordinateSystem.Code);
            Db.AssertDrawnAt(map, Box);
            // Point (10, 15) lies on the upper line, so Identify finds 'high'.
            Assert.Equal("high", Db.IdentifyField(map, new Point(10, 15), "name"));
        }

        [Fact]
        public void FieldListAndFilterExpressionShapeTheRecords()
        {
            Db.Pg("DROP TABLE IF EXISTS aspmap_pg_filter",
                "CREATE TABLE aspmap_pg_filter (id int PRIMARY KEY, name text, geom geometry(Polygon,4326))",
                "INSERT INTO aspmap_pg_filter VALUES " + string.Format(Squares, 4326) +
                ",(3,'c',ST_GeomFromText('POLYGON((12 2,18 2,18 8,12 8,12 2))',4326))");
            PostgreSqlLayer layer = new PostgreSqlLayer(Db.PgProvider, Db.PgSql, "aspmap_pg_filter", "geom");
            // Only the name column is selected, so the recordset has one field.
            layer.FieldList = "name";
            // The filter drops square 'b', so SearchShape over Box returns 'a' and 'c'.
            layer.FilterExpression = "name <> 'b'";
            Map map = new Map();
            Layer l = map.AddLayer(layer);
            Recordset rs = l.SearchShape(Box, SearchMethod.Intersect);
            Assert.Equal(1, rs.FieldCount);
            Assert.Equal("name", rs.get_FieldName(0));
            List<object> names = new List<object>();
            for (rs.MoveFirst(); !rs.EOF; rs.MoveNext())
                names.Add(rs.get_FieldValue(0));
            // Sorting makes the check independent of the order in which the database returns rows.
            names.Sort();
            Assert.Equal(new object[] { "a", "c" }, names.ToArray());
            // The map needs a size and an extent before Identify. Point (15, 15) lies inside 'b',
            // which the filter removed, so nothing is found.
            map.Width = map.Height = 200;
            map.Extent = Box;
            Assert.True(map.Identify(new Point(15, 15), 1).EOF);
            // The server's spatial filter (left, bottom, right, top): one square, then none.
            Assert.Equal(1, ServerSelect(layer, 1, 1, 3, 3));
            // The extent from (9,9) to (11,11) lies in the gap between the squares.
            Assert.Equal(0, ServerSelect(layer, 9, 9, 11, 11));
        }

        /// <summary>
        /// The four stack doubles are passed as an SExtent, so SExtent must be four doubles in the
        /// order left, bottom, right, top. The method counts the rows of the returned table.
        /// </summary>
        private static unsafe int ServerSelect(SpatialDatabaseLayer layer, double l, double b, double r, double t)
        {
            double* ext = stackalloc double[4] { l, b, r, t };
            int index;
            return layer.Select((SExtent*)ext, null, &index).Rows.Count;
        }

        [Fact]
        public void WkbDataLayer_DrawsAndIdentifiesWkbBytes()
        {
            // The bytes come from ST_AsBinary on geometries built with SRID 0, so the bytea column
            // carries no SRID.
            Db.Pg("DROP TABLE IF EXISTS aspmap_pg_wkb",
                "CREATE TABLE aspmap_pg_wkb (id int PRIMARY KEY, name text, wkb bytea)",
                "INSERT INTO aspmap_pg_wkb SELECT id, name, ST_AsBinary(g) FROM (VALUES " +
                string.Format(Squares, 0) + ") v(id, name, g)");
            WkbDataLayer layer = new WkbDataLayer(Db.PgProvider, Db.PgSql, "aspmap_pg_wkb", "wkb");
            layer.FieldList = "id,name";
            Map map = new Map();
            map.AddLayer(layer);
            // The shape type is read from the WKB bytes.
            Assert.Equal(ShapeType.Polygon, layer.ShapeType);
            Db.AssertDrawnAt(map, Box, new Point(5, 5), new Point(15, 15));
            Assert.Equal("b", Db.IdentifyField(map, new Point(15, 15), "name"));
        }

        [Fact]
        public void ShapeDataLayer_DrawsAndIdentifiesShapeBytes()
        {
            Db.My("DROP TABLE IF EXISTS aspmap_my_shape",
                "CREATE TABLE aspmap_my_shape (id INT PRIMARY KEY, name VARCHAR(20), shp LONGBLOB)");
            // The two encoded boxes fill @a0 and @a1 in order, so row 'a' gets the 2..8 box.
            Db.Exec(Db.MySqlProvider, Db.MySql, new[] { "INSERT INTO aspmap_my_shape VALUES (1,'a',@a0),(2,'b',@a1)" },
                ShapeCodec.Write(TestShapefiles.Box(2, 2, 8, 8)), ShapeCodec.Write(TestShapefiles.Box(12, 12, 18, 18)));
            ShapeDataLayer layer = new ShapeDataLayer(Db.MySqlProvider, Db.MySql, "aspmap_my_shape", "shp");
            layer.FieldList = "id,name";
            Map map = new Map();
            map.AddLayer(layer);
            Db.AssertDrawnAt(map, Box, new Point(5, 5), new Point(15, 15));
            Assert.Equal("a", Db.IdentifyField(map, new Point(5, 5), "name"));
        }

        [Fact]
        public void PointDataLayer_DrawsAndIdentifiesXYColumns()
        {
            Db.My("DROP TABLE IF EXISTS aspmap_my_xy",
                "CREATE TABLE aspmap_my_xy (id INT PRIMARY KEY, name VARCHAR(20), x DOUBLE, y DOUBLE)",
                "INSERT INTO aspmap_my_xy VALUES (1,'a',5,5),(2,'b',15,12)");
            // No FieldList is set, so every column, including x and y, comes back.
            PointDataLayer layer = new PointDataLayer(Db.MySqlProvider, Db.MySql, "aspmap_my_xy", "x", "y");
            Map map = new Map();
            map.AddLayer(layer);
            Db.AssertDrawnAt(map, Box, new Point(5, 5), new Point(15, 12));
            Assert.Equal("b", Db.IdentifyField(map, new Point(15, 12), "name"));
            // The DOUBLE column returns a double, so the value must equal 15.0 rather than the
            // integer 15.
            Assert.Equal(15.0, Db.IdentifyField(map, new Point(15, 12), "x"));
        }

        [Fact]
        public void SqlServerLayer_RunsItsSqlOnTheStandIn()
        {
            Db.Pg("DROP TABLE IF EXISTS aspmap_sqlsrv",
                "CREATE TABLE aspmap_sqlsrv (id int PRIMARY KEY, name text, g geometry)",
                "INSERT INTO aspmap_sqlsrv VALUES " + string.Format(Squares, 4326));
            SqlServerLayer layer = new SqlServerLayer(Db.PgSql, "aspmap_sqlsrv", "g");
            // "System.Data.SqlClient" is a framework provider that configuration cannot replace.
            layer.m_providerFactory = AspMap.Stubs.SqlServerStandInFactory.Instance;
            layer.FieldList = "id,name";
            Map map = new Map();
            map.AddLayer(layer);
            Assert.Equal(ShapeType.Polygon, layer.ShapeType);
            Assert.False(layer.m_isSql2008);
            Db.AssertDrawnAt(map, Box, new Point(5, 5), new Point(15, 15));
            Assert.Equal("b", Db.IdentifyField(map, new Point(15, 15), "name"));
        }

        [Fact]
        public void OracleLayer_RunsItsSqlOnTheStandIn()
        {
            Db.Pg("DROP TABLE IF EXISTS aspmap_ora",
                "CREATE TABLE aspmap_ora (id int PRIMARY KEY, name text, g geometry)",
                "INSERT INTO aspmap_ora VALUES (1,'pair',ST_GeomFromText('MULTIPOINT((5 5),(15 12))',4269))");
            OracleLayer layer = new OracleLayer(Db.OracleProvider, Db.PgSql, "aspmap_ora", "g");
            layer.FieldList = "id,name";
            Map map = new Map();
            map.AddLayer(layer);
            Assert.Equal(ShapeType.MultiPoint, layer.ShapeType);
            Assert.Equal(CoordSystemCode.GCS_NAD83, layer.CoordinateSystem.Code);
            Db.AssertDrawnAt(map, Box, new Point(5, 5), new Point(15, 12));
            Assert.Equal("pair", Db.IdentifyField(map, new Point(15, 12), "name"));
        }

        [Fact]
        public void PostgreSqlEditRoundTrip()
        {
            // The serial key gives the first row id 1, so an inserted row must get a higher id.
            Db.Pg("DROP TABLE IF EXISTS aspmap_pg_edit",
                "CREATE TABLE aspmap_pg_edit (id serial PRIMARY KEY, name text, geom geometry(Polygon,4326))",
                "INSERT INTO aspmap_pg_edit (name, geom) VALUES ('first',ST_GeomFromText('POLYGON((2 2,8 2,8 8,2 8,2 2))',4326))");
            PostgreSqlLayer layer = new PostgreSqlLayer(Db.PgProvider, Db.PgSql, "aspmap_pg_edit", "geom");
            layer.FieldList = "id,name";
            // The box 12..16 has centroid (14, 14), which the describe query returns as WKT.
            EditRoundTrip(layer, TestShapefiles.Box(12, 12, 16, 16), Db.PgProvider, Db.PgSql,
                "SELECT name || ' ' || ST_AsText(ST_Centroid(geom)) FROM aspmap_pg_edit WHERE id = @a0",
                "SELECT count(*) FROM aspmap_pg_edit WHERE id = @a0", "POINT(14 14)");
        }

        [Fact]
        public void MariaDbEditRoundTrip_KeepsTheTableSrid()
        {
            // The stored SRID is 27700, and the describe query appends ST_SRID. An inserted row
            // must therefore carry the table's SRID, not a default one.
            Db.My("DROP TABLE IF EXISTS aspmap_my_edit",
                "CREATE TABLE aspmap_my_edit (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(20), g GEOMETRY NOT NULL, lvl TINYINT UNSIGNED)",
                "INSERT INTO aspmap_my_edit (name, g) VALUES ('first',ST_GeomFromText('POINT(5 5)',27700))");
            MySqlLayer layer = new MySqlLayer(Db.MySqlProvider, Db.MySql, "aspmap_my_edit", "g");
            layer.FieldList = "id,name,lvl"; // a TINYINT UNSIGNED column is a byte
            EditRoundTrip(layer, TestShapefiles.Pt(14, 14), Db.MySqlProvider, Db.MySql,
                "SELECT CONCAT(name, ' ', ST_AsText(g), ' ', ST_SRID(g)) FROM aspmap_my_edit WHERE id = @a0",
                "SELECT count(*) FROM aspmap_my_edit WHERE id = @a0", "POINT(14 14) 27700");
        }

        [Fact]
        public void PointDataLayerEditRoundTrip_KeyColumnLast()
        {
            Db.My("DROP TABLE IF EXISTS aspmap_my_xyedit",
                "CREATE TABLE aspmap_my_xyedit (name VARCHAR(20), x DOUBLE, y DOUBLE, id INT AUTO_INCREMENT PRIMARY KEY)",
                "INSERT INTO aspmap_my_xyedit (name, x, y) VALUES ('first',5,5)");
            // The key column comes last in this table, and no FieldList is set. The describe query
            // joins x and y, so the result is "14 14".
            PointDataLayer layer = new PointDataLayer(Db.MySqlProvider, Db.MySql, "aspmap_my_xyedit", "x", "y");
            EditRoundTrip(layer, TestShapefiles.Pt(14, 14), Db.MySqlProvider, Db.MySql,
                "SELECT CONCAT(name, ' ', x, ' ', y) FROM aspmap_my_xyedit WHERE id = @a0",
                "SELECT count(*) FROM aspmap_my_xyedit WHERE id = @a0", "14 14");
        }

        [Fact]
        public void SqlServerEditRoundTripOnTheStandIn()
        {
            Db.Pg("DROP TABLE IF EXISTS aspmap_sqlsrv_edit",
                "CREATE TABLE aspmap_sqlsrv_edit (id serial PRIMARY KEY, name text, g geometry)",
                "INSERT INTO aspmap_sqlsrv_edit (name, g) VALUES ('first',ST_GeomFromText('POLYGON((2 2,8 2,8 8,2 8,2 2))',4326))");
            SqlServerLayer layer = new SqlServerLayer(Db.PgSql, "aspmap_sqlsrv_edit", "g");
            layer.m_providerFactory = AspMap.Stubs.SqlServerStandInFactory.Instance;
            layer.FieldList = "id,name";
            StandInEditRoundTrip(layer, "aspmap_sqlsrv_edit");
        }

        /// <summary>
        /// Oracle fills keys with a sequence trigger and returns them with RETURNING ... INTO.
        /// </summary>
        [Fact]
        public void OracleEditRoundTripOnTheStandIn()
        {
            // The trigger overwrites NEW.id from the sequence on every insert. The first row takes
            // 1, and the row the test adds gets the next value.
            Db.Pg("DROP TABLE IF EXISTS aspmap_ora_edit", "DROP SEQUENCE IF EXISTS aspmap_ora_seq",
                "CREATE SEQUENCE aspmap_ora_seq",
                "CREATE TABLE aspmap_ora_edit (id int PRIMARY KEY, name text, g geometry)",
                "CREATE OR REPLACE FUNCTION aspmap_ora_key() RETURNS trigger AS $$ BEGIN " +
                "NEW.id := nextval('aspmap_ora_seq'); RETURN NEW; END $$ LANGUAGE plpgsql",
                "CREATE TRIGGER aspmap_ora_key BEFORE INSERT ON aspmap_ora_edit FOR EACH ROW EXECUTE FUNCTION aspmap_ora_key()",
                "INSERT INTO aspmap_ora_edit (name, g) VALUES ('first',ST_GeomFromText('POLYGON((2 2,8 2,8 8,2 8,2 2))',4326))");
            OracleLayer layer = new OracleLayer(Db.OracleProvider, Db.PgSql, "aspmap_ora_edit", "g");
            layer.FieldList = "id,name";
            StandInEditRoundTrip(layer, "aspmap_ora_edit");
        }

        /// <summary>
        /// Only the key columns the database does not number itself come back with RETURNING.
        /// </summary>
        [Fact]
        public void OracleInsert_KeyWithAnIdentityColumn()
        {
            Db.Pg("DROP TABLE IF EXISTS aspmap_ora_keys",
                "CREATE TABLE aspmap_ora_keys (k int DEFAULT 7, id serial, name text, g geometry, PRIMARY KEY (k, id))",
                "INSERT INTO aspmap_ora_keys (name, g) VALUES ('first',ST_GeomFromText('POINT(5 5)',4326))");
            OracleLayer layer = new OracleLayer(Db.OracleProvider, Db.PgSql, "aspmap_ora_keys", "g");
            // The key is composite: k gets its database default of 7, and id comes from serial.
            layer.FieldList = "k,id,name";
            Recordset rs = new Map().AddLayer(layer).SearchShape(Box, SearchMethod.Intersect);
            rs.AddNew();
            rs.set_FieldValue(Db.FieldIndex(rs, "name"), "added");
            rs.Shape = TestShapefiles.Pt(14, 14);
            rs.Update();
            // After Update the recordset holds the default k = 7, which must be an Int32 to equal
            // the boxed 7.
            Assert.Equal(7, rs.get_FieldValue(Db.FieldIndex(rs, "k")));
            // count(*) in PostgreSQL returns a bigint, so the expected value is 1L.
            Assert.Equal(1L, Db.Scalar(Db.PgProvider, Db.PgSql, "SELECT count(*) FROM aspmap_ora_keys WHERE name = 'added'"));
        }

        /// <summary>
        /// Both SQL Server and Oracle test tables use a g column with SRID 4326. The expected text
        /// therefore ends with the centroid (14, 14) and 4326.
        /// </summary>
        private static void StandInEditRoundTrip(SpatialDatabaseLayer layer, string table)
        {
            EditRoundTrip(layer, TestShapefiles.Box(12, 12, 16, 16), Db.PgProvider, Db.PgSql,
                "SELECT name || ' ' || ST_AsText(ST_Centroid(g)) || ' ' || ST_SRID(g) FROM " + table + " WHERE id = @a0",
                "SELECT count(*) FROM " + table + " WHERE id = @a0", "POINT(14 14) 4326");
        }

        /// <summary>
        /// AddNew + fields + shape + Update inserts (the generated key comes back), Update of a
        /// field rewrites the row, Delete removes it; each step is checked in the database.
        /// </summary>
        private static void EditRoundTrip(SpatialDatabaseLayer layer, Shape shape, string provider,
            string cs, string describe, string count, string wkt)
        {
            Map map = new Map();
            Layer l = map.AddLayer(layer);
            Recordset rs = l.SearchShape(Box, SearchMethod.Intersect);
            // Only the seeded first row lies in Box before the edit.
            Assert.Equal(1, rs.RecordCount);
            int name = Db.FieldIndex(rs, "name"), id = Db.FieldIndex(rs, "id");
            rs.AddNew();
            rs.set_FieldValue(name, "added");
            rs.Shape = shape;
            rs.Update();
            // The cast requires the key to come back as an Int32 after Update. The seeded row has
            // id 1, so a generated key is greater than 1.
            int newId = (int)rs.get_FieldValue(id);
            Assert.True(newId > 1);
            // newId is passed as @a0 of the describe query.
            Assert.Equal("added " + wkt, Db.Scalar(provider, cs, describe, newId));

            rs.set_FieldValue(name, "changed");
            // The same record is updated again, which must rewrite its row rather than insert one.
            // The search then finds 2 rows, not 3.
            rs.Update();
            Assert.Equal("changed " + wkt, Db.Scalar(provider, cs, describe, newId));
            Assert.Equal(2, l.SearchShape(Box, SearchMethod.Intersect).RecordCount);

            rs.Delete();
            // Providers return count(*) as different integer types, so ToInt64 makes the
            // comparison the same for all of them.
            Assert.Equal(0L, System.Convert.ToInt64(Db.Scalar(provider, cs, count, newId)));
            Assert.Equal(1, l.SearchShape(Box, SearchMethod.Intersect).RecordCount);
        }
    }
}
