/*
 * Reads and writes a layer kept in a SQL Server table with a geometry or geography column, through
 * the System.Data.SqlClient provider. Init samples one row for the geometry type, SRID and server
 * version. The overrides then select the shape as WKB, rebuild it from p0 as the type chosen in
 * DataType, and fetch each new identity value after an insert so Update can copy it into the row.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;

namespace AspMap.Data
{
    public class SqlServerLayer : SpatialDatabaseLayer
    {
        internal SqlServerDataType m_spatialDataType;
        internal bool m_isSql2008;
        /// <summary>
        /// The connection string is checked before the factory is resolved and the names validated.
        /// GetFactory throws if System.Data.SqlClient is not registered.
        /// </summary>
        public SqlServerLayer(string connectionString, string tableName,
            string spatialDataField)
        {
            if (!string.IsNullOrEmpty(connectionString))
            {
                m_connString = connectionString;
                m_providerFactory = DbProviderFactories.GetFactory
                   ("System.Data.SqlClient");
                InitTableField(tableName, spatialDataField);
                m_spatialDataType = SqlServerDataType.Geometry;
                m_isSql2008 = false;
            }
            else
            {
                throw new Exception("Invalid argument - connectionString");
            }
        }
        public string FieldList
        {
            get { return m_optColumns; }
            set
            {
                if (!IsInited) { m_optColumns = value; }
            }
        }
        /// <summary>
        /// Chooses between the geography:: and geometry:: constructors in GetInsertUpdateCode;
        /// Init's query works for both types.
        /// </summary>
        public SqlServerDataType DataType
        {
            get { return m_spatialDataType; }
            set { m_spatialDataType = value; }
        }
        override internal void Init()
        {
            if (!m_isInited)
            {
                string geoType;
                StringBuilder sb = new StringBuilder();
                // TOP 1 samples one row and places _geotype, _srid and _version ahead of the
                // FieldList columns; the three RemoveAt calls below strip them.
                sb.Append("SELECT TOP 1 ");
                sb.Append(m_spatialDataField);
                sb.Append(".STGeometryType() AS _geotype, ");
                sb.Append(m_spatialDataField);
                sb.Append(".STSrid AS _srid, ");
                sb.Append("SERVERPROPERTY('productversion') AS _version");
                if (!string.IsNullOrEmpty(m_optColumns))
                {
                    sb.Append(",");
                    sb.Append(m_optColumns);
                }
                sb.Append(" FROM ");
                sb.Append(m_tableName);

                DataTable dt = ExecuteQuery(sb.ToString());
                if (dt.Rows.Count > 0)
                {
                    DataRow dr = dt.Rows[0];
                    if (!dr.IsNull(1))
                    {
                        int srid = Convert.ToInt32(dt.Rows[0][1]); if (srid > 0)
                        {
                            m_cs = new CoordSystem((CoordSystemCode)srid);
                        }
                    }
                    if (!dr.IsNull(0))
                    {
                        geoType = Convert.ToString(dt.Rows[0][0]);
                        // Names are lower-cased before matching, so "MultiLineString" gives Line.
                        // geometrycollection counts as Polygon, and an unlisted name keeps the
                        // current shape type.
                        geoType = geoType.ToLower();
                        if (geoType.CompareTo("point") == 0)
                        { m_shapeType = ShapeType.Point; }
                        else if (geoType.CompareTo("linestring") == 0)
                        { m_shapeType = ShapeType.Line; }
                        else if (geoType.CompareTo("circularstring") == 0)
                        { m_shapeType = ShapeType.Line; }
                        else if (geoType.CompareTo("compoundcurve") == 0)
                        { m_shapeType = ShapeType.Line; }
                        else if (geoType.CompareTo("polygon") == 0)
                        { m_shapeType = ShapeType.Polygon; }
                        else if (geoType.CompareTo("curvepolygon") == 0)
                        { m_shapeType = ShapeType.Polygon; }
                        else if (geoType.CompareTo("geometrycollection") == 0)
                        { m_shapeType = ShapeType.Polygon; }
                        else if (geoType.CompareTo("multipoint") == 0)
                        { m_shapeType = ShapeType.MultiPoint; }
                        else if (geoType.CompareTo("multilinestring") == 0)
                        { m_shapeType = ShapeType.Line; }
                        else if (geoType.CompareTo("multipolygon") == 0)
                        { m_shapeType = ShapeType.Polygon; }
                    }
                    if (!dr.IsNull(2))
                    {
                        // productversion begins with the major version, so a value beginning "10."
                        // sets m_isSql2008 true and one beginning "11." leaves it false; a blank
                        // value also leaves it false.
                        string version = Convert.ToString(dt.Rows[0][2]);
                        if (!string.IsNullOrEmpty(version.Trim()))
                        {
                            m_isSql2008 = version.StartsWith("10");
                        }
                    }
                }
                dt.Columns.RemoveAt(0);
                dt.Columns.RemoveAt(0);
                dt.Columns.RemoveAt(0);
                SetHeaderColumns(dt, -1, -1, -1,
                    EShapeFieldType.ShapeFieldTypeGeometry);
                m_isInited = true;
            }
        }
        override internal string GetSpatialFieldCode()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(m_spatialDataField);
            sb.Append(".STAsBinary() AS WKBDATA");
            return sb.ToString();
        }
        /// <summary>
        /// The geometry parameter p0 (WKB) as the layer's DataType in its SRID, for INSERT and
        /// UPDATE.
        /// </summary>
        internal override string GetInsertUpdateCode()
        {
            return GeomFromWkbCode(m_spatialDataType == SqlServerDataType.Geography ?
                "geography::STGeomFromWKB" : "geometry::STGeomFromWKB");
        }
        override internal void GetInsertAutoIncrementCode(StringBuilder sb,
            string tableName, DataColumn autoIncCol)
        {
            // Adds a second statement, e.g. INSERT ... VALUES (...) followed by SELECT ID FROM
            // ROADS WHERE ID = SCOPE_IDENTITY(). Because Update sets UpdatedRowSource.Both, the
            // returned row is copied back into the DataRow's ID.
            sb.Append("\r\n");
            sb.Append("SELECT "); sb.Append(autoIncCol.ColumnName);
            sb.Append(" FROM ");
            sb.Append(tableName);
            sb.Append(" WHERE ");
            sb.Append(autoIncCol.ColumnName);
            sb.Append(" = SCOPE_IDENTITY()");
        }
    }
}
