using System;
using System.Text;
using System.Data;
using System.Data.Common;

namespace AspMap.Data
{
	/// <summary>
	/// Represents a spatial database that stores spatial data as MySQL geometry type.
	/// </summary>
	public class MySqlLayer : SpatialDatabaseLayer
	{
        /// <summary>
        /// Initializes a new instance of the MySqlLayer class.
        /// </summary>
        /// <param name="providerName">*The name of the data provider as described in the configuration file.</param>
        /// <param name="connectionString">*The connection string for database access.</param>
        /// <param name="tableName">*The database table name.</param>
        /// <param name="spatialDataField">*The name of the database field or SQL expression that contains the spatial information.</param>
        public MySqlLayer(string providerName, string connectionString, string tableName, string spatialDataField)
        {
            // A null provider name is rejected before any factory lookup; an empty one reaches
            // DbProviderFactories.GetFactory and fails there.
            if (providerName != null)
            {
                m_providerFactory = DbProviderFactories.GetFactory(providerName);

                // The connection string is checked only after the factory is resolved, so an
                // unknown provider name throws first even when the connection string is also
                // missing.
                if (!String.IsNullOrEmpty(connectionString))
                {
                    m_connString = connectionString;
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
                // Once the layer is initialised the header columns are fixed, so later assignments
                // are silently ignored rather than changing the schema.
                if (!this.IsInited)
                {
                    m_optColumns = value;
                }
            }
        }

        internal override void Init()
        {
            if (!m_isInited)
            {
                string geoType;

                // Reads one row only to learn the geometry type, the SRID and the layout of the
                // extra columns; the row's values are not kept as data.
                StringBuilder strSQLBld = new StringBuilder();
                strSQLBld.Append("SELECT GeometryType(");
                strSQLBld.Append(m_spatialDataField);
                strSQLBld.Append(") AS _GTYPE,SRID(");
                strSQLBld.Append(m_spatialDataField);
                strSQLBld.Append(") AS _SRID ");
                if (!String.IsNullOrEmpty(m_optColumns))
                {
                    strSQLBld.Append(",");
                    strSQLBld.Append(m_optColumns);
                }
                // The table name is wrapped in backticks, so it must be a bare name and not a
                // schema-qualified or quoted expression.
                strSQLBld.Append(" FROM `");
                strSQLBld.Append(m_tableName);
                strSQLBld.Append("` LIMIT 1");

                DataTable dt = ExecuteQuery(strSQLBld.ToString());
                // On an empty table the shape type and coordinate system keep their defaults, but
                // the column layout is still taken from the result.
                if (dt.Rows.Count > 0)
                {
                    DataRow drHdr = dt.Rows[0];

                    // Set SRID from the first record.
                    //     0 has been assigned for unknown value by MySql
                    if (drHdr.IsNull(1) == false)
                    {
                        int srid = Convert.ToInt32(dt.Rows[0][1]);
                        // Only positive SRIDs are applied; 0 and negative values leave the
                        // coordinate system unset.
                        if (srid > 0)
                        {
                            m_cs = new CoordSystem((CoordSystemCode)srid);
                        }
                    }

                    // Set spatial type
                    if (drHdr.IsNull(0) == false)
                    {
                        // Set spatial data type based on the geometry type
                        geoType = Convert.ToString(dt.Rows[0][0]);
                        // Lower-casing makes the match independent of the case the server reports,
                        // e.g. "POINT" and "Point" both map to Point.
                        geoType = geoType.ToLower();
                        if (geoType.CompareTo("point") == 0)
                        {
                            m_shapeType = ShapeType.Point;
                        }
                        else if (geoType.CompareTo("linestring") == 0)
                        {
                            m_shapeType = ShapeType.Line;
                        }
                        // MySQL doesn't support CircularString at this time
                        else if (geoType.CompareTo("circularstring") == 0)
                        {
                            m_shapeType = ShapeType.Line;
                        }
                        // MySQL doesn't support Compoundcurve at this time
                        else if (geoType.CompareTo("compoundcurve") == 0)
                        {
                            m_shapeType = ShapeType.Line;
                        }
                        else if (geoType.CompareTo("polygon") == 0)
                        {
                            m_shapeType = ShapeType.Polygon;
                        }
                        // MySQL doesn't support CurvePolygon at this time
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
                // The first two columns are always _GTYPE and _SRID from the query above; removing
                // index 0 twice drops both and leaves only the extra fields. This must stay in
                // step with the SELECT order.
                dt.Columns.RemoveAt(0);
                dt.Columns.RemoveAt(0);

                SetHeaderColumns(dt, -1, -1, -1, EShapeFieldType.Binary);
                m_isInited = true;
            }
        }

        internal override string GetSpatialFieldCode()
        {
            StringBuilder strSQLBld = new StringBuilder();
            // The geometry is fetched as well-known binary under the fixed alias WKBDATA, matching
            // the Binary shape field type set during Init.
            strSQLBld.Append("AsBinary(");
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
            // The id query is appended as a second statement in the same command, so the provider
            // must allow multiple statements per command.
            sb.Append(";");
            sb.Append("SELECT LAST_INSERT_ID() AS ");
            sb.Append(autoIncCol.ColumnName);
            sb.Append(";");
        }
	}
}
