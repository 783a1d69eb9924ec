using System;
using System.Text;
using System.Data;
using System.Data.Common;
using AspMap.Data;

namespace AspMap.Data
{
	/// <summary>
	/// Represents a spatial database that stores spatial data as either (previously) PostgreSQL postgis or
    /// (current) PostgreSQL Geometry type.
	/// </summary>
	public class PostgreSqlLayer : SpatialDatabaseLayer
	{
        internal PostgreSqlDataType m_spatialDataType;

        /// <summary>
        /// Initializes a new instance of the PostgreSqlLayer class.
        /// </summary>
        /// <param name="providerName">*The name of the data provider as described in the configuration file.</param>
        /// <param name="connectionString">*The connection string for database access.</param>
        /// <param name="tableName">*The database table name.</param>
        /// <param name="spatialDataField">*The name of the database field or SQL expression that contains the spatial information.</param>
		public PostgreSqlLayer(string providerName, string connectionString, string tableName, string spatialDataField) 
		{
            if (providerName != null)
            {
                m_providerFactory = DbProviderFactories.GetFactory(providerName);

                if (!String.IsNullOrEmpty(connectionString))
                {
                    m_connString = connectionString;
                    // Geometry is the default; it can be changed through DataType only before Init
                    // runs, because Init chooses the SRID expression from it.
                    m_spatialDataType = PostgreSqlDataType.Geometry;
                    InitTableField(tableName, spatialDataField);
                }
                else
                {
                    throw new Exception("Invalid argument - connectionString");
                }
            }
            else
            {
                throw new Exception("Invalid argument - providerName");
            }
		}

        /// <summary>
        /// Gets or sets a value that specifies the optional extra fields (non-geometry fields) to be included in a query.
        /// </summary>
        public string FieldList
        {
            get { return m_optColumns; }
            set
            {
                if (!this.IsInited)
                {
                    m_optColumns = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value that specifies the PostgreSql spatial data type.
        /// </summary>
        public PostgreSqlDataType DataType
        {
            get { return m_spatialDataType; }
            set { m_spatialDataType = value; }
        }

        internal override void Init()
        {
            if (!m_isInited)
            {
                // Determine geometry type and SRID
                // from first row of spatial data that we can get.
                StringBuilder strSQLBld = new StringBuilder("SELECT ");
                strSQLBld.Append("GeometryType(");
                strSQLBld.Append(m_spatialDataField);
                strSQLBld.Append(") AS _GTYPE,");

                // For the Geometry type the SRID is read from the data; for any other type it is
                // fixed at 4326 without looking at the data.
                if (m_spatialDataType == PostgreSqlDataType.Geometry)
                {
                    strSQLBld.Append("ST_SRID(");
                    strSQLBld.Append(m_spatialDataField);
                    strSQLBld.Append(") AS _SRID ");
                }
                else
                {
                    // SRID = 4326
                    strSQLBld.Append("4326 AS _SRID ");
                }

                if (!String.IsNullOrEmpty(m_optColumns))
                {
                    strSQLBld.Append(",");
                    strSQLBld.Append(m_optColumns);
                }

                strSQLBld.Append(" FROM ");
                strSQLBld.Append(m_tableName);
                // Unlike the MySQL layer the table name is not quoted, so the caller may pass a
                // schema-qualified or already-quoted name.
                strSQLBld.Append(" LIMIT 1");

                string geoType;
                DataTable dt = ExecuteQuery(strSQLBld.ToString());

                // Set properties from the first row of resultset
                if (dt.Rows.Count > 0)
                {
                    DataRow drHdr = dt.Rows[0];

                    // Set SRID from the first record
                    if (drHdr.IsNull(1) == false)
                    {
                        int srid = Convert.ToInt32(dt.Rows[0][1]);
                        // Only positive SRIDs are applied; 0 or a negative value leaves the
                        // coordinate system unset.
                        if (srid > 0)
                        {
                            m_cs = new CoordSystem((CoordSystemCode)srid);
                        }
                    }

                    if (drHdr.IsNull(0) == false)
                    {
                        // Set spatial data type based on the geometry type
                        geoType = Convert.ToString(dt.Rows[0][0]);
                        geoType = geoType.ToLower();
                        if (geoType.CompareTo("point") == 0)
                        {
                            m_shapeType = ShapeType.Point;
                        }
                        else if (geoType.CompareTo("linestring") == 0)
                        {
                            m_shapeType = ShapeType.Line;
                        }
                        else if (geoType.CompareTo("circularstring") == 0)
                        {
                            m_shapeType = ShapeType.Line;
                        }
                        else if (geoType.CompareTo("compoundcurve") == 0)
                        {
                            m_shapeType = ShapeType.Line;
                        }
                        else if (geoType.CompareTo("polygon") == 0)
                        {
                            m_shapeType = ShapeType.Polygon;
                        }
                        else if (geoType.CompareTo("curvepolygon") == 0)
                        {
                            m_shapeType = ShapeType.Polygon;
                        }
                        else if (geoType.CompareTo("geometrycollection") == 0)
                        {
                            // A geometry collection is treated as polygons, so collections of
                            // points or lines are typed as polygon layers.
                            m_shapeType = ShapeType.Polygon;
                        }
                        else if (geoType.CompareTo("multipoint") == 0)
                        {
                            m_shapeType = ShapeType.MultiPoint;
                        }
                        else if (geoType.CompareTo("multilinestring") == 0)
                        {
                            m_shapeType = ShapeType.Line;
                        }
                        else if (geoType.CompareTo("multipolygon") == 0)
                        {
                            m_shapeType = ShapeType.Polygon;
                        }
                    }
                }

                // Remove the spatial data column from the results
                int spidx = dt.Columns.IndexOf(m_spatialDataField);
                if (spidx >= 0)
                {
                    dt.Columns.RemoveAt(spidx);
                }

                // Columns 0 and 1 are _GTYPE and _SRID. They are removed after the spatial column
                // so that that removal cannot shift them.
                dt.Columns.RemoveAt(0);
                dt.Columns.RemoveAt(0);

                SetHeaderColumns(dt, -1, -1, -1, EShapeFieldType.Binary);
                m_isInited = true;
            }
        }

        internal override string GetSpatialFieldCode()
        {
            StringBuilder strSQLBld = new StringBuilder();

            strSQLBld.Append("ST_AsBinary(");
            strSQLBld.Append(m_spatialDataField);
            strSQLBld.Append(") AS WKBDATA");

            return strSQLBld.ToString();
        }

        /// <summary>
        /// The geometry parameter p0 (WKB) in the layer's SRID, for INSERT and UPDATE.
        /// </summary>
        internal override string GetInsertUpdateCode()
        {
            return GeomFromWkbCode();
        }

        internal override unsafe string GetSpatialFilterCode(SExtent* ext)
        {
            return GetFilterCode(ext);
        }

        internal override void GetInsertAutoIncrementCode(StringBuilder sb, string tableName, DataColumn autoIncCol)
        {
            // lastval() returns the last value drawn from any sequence in this session, so the
            // appended query relies on the insert being the last sequence use.
            sb.AppendFormat("; SELECT lastval() AS {0};", autoIncCol.ColumnName);
        }
	}
}
