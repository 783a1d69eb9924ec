using System;
using System.Text;
using System.Data.Common;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;

namespace AspMap.Data
{
    /// <summary>
    /// Represents a spatial database layer that stores the spatial data is a WKB data.
    /// </summary>
    public class WkbDataLayer : SpatialDatabaseLayer
    {
        internal bool m_isOracle;
        internal bool m_isOleDb;
        internal bool m_isSqlServer;
        internal bool m_isMySql;
        internal bool m_isPostgreSql;

        /// <summary>
        /// Initializes a new instance of the WkbDataLayer class.
        /// </summary>
        /// <param name="providerName">*The name of the data provider as described in the configuration file.</param>
        /// <param name="connectionString">*The connection string for database access.</param>
        /// <param name="tableName">*The database table name.</param>
        /// <param name="wkbDataField">*The name of the database field or SQL expression that contains the spatial information.</param>
        public WkbDataLayer(string providerName, string connectionString, string tableName, string wkbDataField)
        {
            if (providerName != null)
            {
                m_providerFactory = DbProviderFactories.GetFactory(providerName);

                if (!String.IsNullOrEmpty(connectionString))
                {
                    m_connString = connectionString;
                    // InitTableField runs before the provider flags are set, so it cannot depend
                    // on them.
                    InitTableField(tableName, wkbDataField);

                    // determine database type
                    if (m_providerFactory as OleDbFactory != null)
                    {
                        m_isOleDb = true;
                    }
                    else
                    {
                        m_isOleDb = false;
                    }

                    if (providerName.ToLower().IndexOf("oracle") >= 0)
                    {
                        m_isOracle = true;
                    }
                    else
                    {
                        m_isOracle = false;
                    }

                    if (m_providerFactory as SqlClientFactory != null)
                    {
                        m_isSqlServer = true;
                    }
                    else
                    {
                        m_isSqlServer = false;
                    }

                    if (providerName.ToLower().IndexOf("mysql") >= 0)
                    {
                        m_isMySql = true;
                    }
                    else
                    {
                        m_isMySql = false;
                    }

                    if (providerName.ToLower().IndexOf("npgsql") >= 0)
                    {
                        m_isPostgreSql = true;
                    }
                    else
                    {
                        m_isPostgreSql = false;
                    }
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

        internal virtual EShapeFieldType GetDataType()
        {
            return EShapeFieldType.Binary;
        }

        /// <summary>
        /// Takes the attribute columns from the layer's select and the shape type from its first
        /// row's geometry; the other rows are not read.
        /// </summary>
        internal override void Init()
        {
            if (!m_isInited)
            {
                using (DbDataReader dr = ExecuteReader(BuildSelectStmt(GetSpatialFieldCode(), null, null)))
                {
                    DataTable dt = new DataTable();
                    for (int i = 1; i < dr.FieldCount; i++)
                        dt.Columns.Add(dr.GetName(i), dr.GetFieldType(i));
                    if (dr.Read() && !dr.IsDBNull(0))
                    {
                        byte[] data = (byte[])dr.GetValue(0);
                        Shape shape = GetDataType() == EShapeFieldType.Shape ? ShapeCodec.Read(data) : Wkb.Read(data);
                        if (shape != null)
                            m_shapeType = shape.ShapeType;
                    }
                    SetHeaderColumns(dt, -1, -1, -1, GetDataType());
                }
                m_isInited = true;
            }
        }

        internal override string GetSpatialFieldCode()
        {
            StringBuilder strSQLBld = new StringBuilder();
            strSQLBld.Append(m_spatialDataField);
            // The field or expression is selected unchanged, so it must already hold WKB bytes. No
            // conversion function is applied, unlike the MySQL and PostgreSQL layers.
            strSQLBld.Append(" AS WKBDATA");

            return strSQLBld.ToString();
        }

        internal override string GetInsertUpdateCode()
        {
            if (m_isOleDb)
            {
                return "?";
            }

            // The geometry value is always bound as parameter p0, for example "@p0" or ":p0" for
            // Oracle.
            return string.Format("{0}{1}", this.GetParamPrefix(), "p0");
        }

        internal override void GetInsertAutoIncrementCode(StringBuilder sb, string tableName, DataColumn autoIncCol)
        {
            if (m_isSqlServer)
            {
                sb.Append("\r\n");
                sb.Append("SELECT ");
                sb.Append(autoIncCol.ColumnName);
                sb.Append(" FROM ");
                sb.Append(tableName);
                sb.Append(" WHERE ");
                sb.Append(autoIncCol.ColumnName);
                sb.Append(" = SCOPE_IDENTITY()");
            }
            else if (m_isMySql)
            {
                sb.Append(";");
                sb.Append("SELECT LAST_INSERT_ID() AS ");
                sb.Append(autoIncCol.ColumnName);
                sb.Append(";");
            }
            else if (m_isPostgreSql)
            {
                sb.AppendFormat("; SELECT lastval() AS {0};", autoIncCol.ColumnName);
            }
        }

        internal override string GetParamPrefix()
        {
            return m_isOracle ? ":" : "@";
        }

        internal override string GetParamInExpr(string name, int i)
        {
            return m_isOleDb ? "?" : this.GetParam(name, i);
        }
    }   

    /// <summary>
    /// Represents a spatial database layer that stores the spatial data is in a shape format as a byte array.
    /// </summary>
    public class ShapeDataLayer : WkbDataLayer
    {
        /// <summary>
        /// Initializes a new instance of the ShapeDataLayer class.
        /// </summary>
        /// <param name="providerName">*The name of the data provider as described in the configuration file.</param>
        /// <param name="connectionString">*The connection string for database access.</param>
        /// <param name="tableName">*The database table name.</param>
        /// <param name="shapeDataField">*The name of the database field or SQL expression that contains the spatial information.</param>
        public ShapeDataLayer(string providerName, string connectionString, string tableName, string shapeDataField) :
            base(providerName, connectionString, tableName, shapeDataField)
        {
        }

        /// <summary>
        /// Shape-format bytes share every query and command path with WKB and differ only in how
        /// the field is decoded.
        /// </summary>
        internal override EShapeFieldType GetDataType()
        {
            return EShapeFieldType.Shape;
        }
    }  
}
