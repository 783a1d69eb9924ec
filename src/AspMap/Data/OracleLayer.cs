/*
 * Reads and writes a layer kept in an Oracle table whose spatial column holds SDO_GEOMETRY
 * objects, through whichever ADO.NET provider is named at construction. Init samples one row to
 * take the layer's SRID and shape type from the geometry and to set up the FieldList columns. The
 * overrides plug Oracle SQL into the base class: queries read the table under the alias t so the
 * geometry's attributes and Get_WKB() can be reached, parameters take a ':' prefix, and inserts
 * return primary-key values through RETURNING ... INTO output parameters.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;

namespace AspMap.Data
{
    public class OracleLayer : SpatialDatabaseLayer
    {
        /// <summary>
        /// The provider name is resolved to a factory before the connection string is checked, so
        /// an unregistered provider fails in DbProviderFactories.GetFactory first; InitTableField
        /// then validates the table and field names.
        /// </summary>
        public OracleLayer(string providerName, string connectionString,
            string tableName, string spatialDataField)
        {
            if (providerName != null)
            {
                m_providerFactory = DbProviderFactories.GetFactory(providerName);
                if (!string.IsNullOrEmpty(connectionString))
                {
                    m_connString = connectionString;
                    InitTableField(tableName, spatialDataField);
                }
                else
                {
                    throw new Exception("Invalid argument - connectionString");
                }
            }
            else { throw new Exception("Invalid argument - providerName"); }
        }
        public string FieldList
        {
            get { return m_optColumns; }
            // Changes are ignored once the layer is initialized, because Init has already built
            // its query and header columns from this list. The text is pasted into SELECTs as is,
            // e.g. "ID,NAME".
            set
            {
                if (!IsInited) { m_optColumns = value; }
            }
        }
        override internal void Init()
        {
            if (!m_isInited)
            {
                StringBuilder sb = new StringBuilder();
                string geometryType;
                // SDO_GTYPE and SDO_SRID come first, read through alias t, and the FieldList
                // columns follow; only the FieldList columns survive the two RemoveAt calls below.
                sb.Append("SELECT t.");
                sb.Append(m_spatialDataField);
                sb.Append(".SDO_GTYPE,t.");
                sb.Append(m_spatialDataField);
                sb.Append(".SDO_SRID");
                if (!string.IsNullOrEmpty(m_optColumns))
                {
                    sb.Append(",");
                    sb.Append(m_optColumns);
                }
                sb.Append(" FROM ");
                sb.Append(GetTableName(m_tableName));
                // ROWNUM <= 1 samples a single row, so the SRID and shape type of the whole layer
                // come from that row. An empty table leaves both at their current values, by
                // default WGS1984 and Point.
                sb.Append(" WHERE ROWNUM <= 1");
                DataTable dt = ExecuteQuery(sb.ToString());
                if (dt.Rows.Count > 0)
                {
                    DataRow dr = dt.Rows[0];
                    if (!dr.IsNull(1))
                    {
                        // A null, zero or negative SRID keeps the current coordinate system; a
                        // positive value n is cast straight to (CoordSystemCode)n.
                        int srid = Convert.ToInt32(dt.Rows[0][1]); if (srid > 0)
                        {
                            m_cs = new CoordSystem((CoordSystemCode)srid);
                        }
                    }
                    if (!dr.IsNull(0))
                    {
                        // Only the last digit of the GTYPE decides the shape: 1 gives Point, 5
                        // MultiPoint, 2 and 6 Line, and 3, 4, 7, 8 and 9 Polygon. For example,
                        // 2006 gives Line and 3003 gives Polygon, while a last digit of 0 matches
                        // no branch and keeps the current shape type.
                        geometryType = Convert.ToString(dt.Rows[0][0]);
                        if (geometryType.EndsWith("1")) { m_shapeType = ShapeType.Point; }
                        else if (geometryType.EndsWith("5"))
                        {
                            m_shapeType = ShapeType.MultiPoint;
                        }
                        else if (geometryType.EndsWith("2"))
                        {
                            m_shapeType = ShapeType.Line;
                        }
                        else if (geometryType.EndsWith("6"))
                        {
                            m_shapeType = ShapeType.Line;
                        }
                        else if (geometryType.EndsWith("3"))
                        {
                            m_shapeType = ShapeType.Polygon;
                        }
                        else if (geometryType.EndsWith("7"))
                        {
                            m_shapeType = ShapeType.Polygon;
                        }
                        else if (geometryType.EndsWith("4"))
                        {
                            m_shapeType = ShapeType.Polygon;
                        }
                        else if (geometryType.EndsWith("8"))
                        {
                            m_shapeType = ShapeType.Polygon;
                        }
                        else if (geometryType.EndsWith("9"))
                        {
                            m_shapeType = ShapeType.Polygon;
                        }
                    }
                }
                // Removing index 0 twice drops GTYPE and then SRID, even when the table was empty.
                dt.Columns.RemoveAt(0);
                dt.Columns.RemoveAt(0);
                SetHeaderColumns(dt, -1, -1, -1,
                    EShapeFieldType.ShapeFieldTypeGeometry);
                m_isInited = true;
            }
        }
        /// <summary>
        /// The geometry parameter p0 (WKB) as an SDO_GEOMETRY in the layer's SRID, for INSERT and
        /// UPDATE.
        /// </summary>
        internal override string GetInsertUpdateCode()
        {
            return GeomFromWkbCode("SDO_GEOMETRY");
        }
        /// <summary>
        /// Reads through GetTableName use alias t, which the t.-prefixed code in Init and
        /// GetSpatialFieldCode depends on. The base INSERT, UPDATE and DELETE use the bare table
        /// name.
        /// </summary>
        override internal string GetTableName(string originalTableName)
        {
            return originalTableName + " t";
        }
        override internal string GetSpatialFieldCode()
        {
            StringBuilder sb = new StringBuilder();
            // Get_WKB() returns the geometry as WKB. The alias WKBDATA is the SourceColumn of
            // parameter p0 in the base insert and update commands, so edited geometry in that
            // column flows back on Update.
            sb.Append("t.");
            sb.Append(m_spatialDataField);
            sb.Append(".Get_WKB() AS WKBDATA");
            return sb.ToString();
        }
        override internal void GetInsertReturningCode(StringBuilder sb, DataTable dt,
            DbCommand cmd)
        {
            // Covers the primary-key columns that are not auto-increment, which CreateInsert left
            // out of VALUES because IsOutputColumn treats them as output.
            if (dt.PrimaryKey != null)
            {
                DataColumn[] pkCols = dt.PrimaryKey;
                if (pkCols.Length != 0)
                {
                    string retCols = string.Empty;
                    string vars = string.Empty;
                    int i;
                    // Starting at 1 skips the WKBDATA column. Names are matched ignoring case, and
                    // each parameter is numbered by column position, e.g. keys at positions 1 and
                    // 3 give " RETURNING A,B INTO :key1,:key3".
                    for (i = 1; i < dt.Columns.Count; i++)
                    {
                        if (dt.Columns[i].AutoIncrement) { continue; }
                        DataColumn dc = dt.Columns[i];
                        for (int j = 0; j < pkCols.Length; j++)
                        {
                            if (string.Compare(dc.ColumnName, pkCols[j].ColumnName,
                                true) == 0)
                            {
                                if (retCols.Length != 0)
                                {
                                    retCols += ",";
                                    vars += ",";
                                }
                                retCols += dc.ColumnName;
                                vars += string.Format("{0}key{1}",
                                    GetParamPrefix(), i);
                                DbParameter param = cmd.CreateParameter();
                                param.DbType = ToDbType(dc.DataType);
                                param.ParameterName = string.Format("{0}key{1}",
                                    GetParamPrefix(), i);
                                param.SourceColumn = dc.ColumnName;
                                // Together with UpdatedRowSource.Both, set in Update, this writes
                                // the returned key back into the inserted DataRow through
                                // SourceColumn.
                                param.Direction = ParameterDirection.Output;
                                cmd.Parameters.Add(param);
                            }
                        }
                    }
                    // With only identity keys there is nothing to return.
                    if (retCols.Length != 0)
                    {
                        sb.Append(" RETURNING ");
                        sb.Append(retCols);
                        sb.Append(" INTO ");
                        sb.Append(vars);
                    }
                }
            }
        }
        /// <summary>
        /// Oracle bind variables take a colon, so GetParam yields names such as :p3.
        /// </summary>
        override internal string GetParamPrefix()
        {
            return ":";
        }
    }
}
