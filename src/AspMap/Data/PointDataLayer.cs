/*
 * Exposes a plain database table with numeric X and Y columns as a point layer, reached through an
 * ADO.NET provider factory. The constructor validates its arguments and records which kind of
 * provider it has. Init reads only the table's schema to find the two coordinate columns, and
 * Select builds a query with an optional extent filter and where expression. CreateInsert,
 * CreateUpdate and CreateDelete write parameterized SQL over the columns that are not output
 * columns. The provider flags set in the constructor choose the placeholder style and the query
 * that reads back an auto-increment key.
 */
using System;
using System.Text;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace AspMap.Data
{
    /// <summary>
    /// Represents a spatial database layer that stores point features in a database
    /// as X, Y fields and does not need connecting to specific spatial database.
    /// </summary>
    public class PointDataLayer : SpatialDatabaseLayer
    {
        /// <summary>
        /// Each flag is set by its own independent test in the constructor, so more than one can be
        /// true. CreateInsert, CreateUpdate, CreateDelete, GetParam and GetInsertAutoIncrementCode
        /// read them to pick the SQL dialect.
        /// </summary>
        internal bool m_isOracle;
        internal bool m_isOleDb;
        internal bool m_isSqlServer;
        internal bool m_isMySql;
        internal bool m_isPostgreSql;

        /// <summary>
        /// Initializes a new instance of the PointDataLayer class.
        /// </summary>
        /// <param name="providerName">*The name of the data provider as described in the configuration file.</param>
        /// <param name="connectionString">*The connection string for database access.</param>
        /// <param name="tableName">*The database table name.</param>
        /// <param name="xField">*The name of the database field that contains X coordinate.</param>
        /// <param name="yField">*The name of the database field that contains Y coordinate.</param>
        public PointDataLayer(string providerName, string connectionString, string tableName, string xField, string yField)
        {
            // Checks run in a fixed order: providerName, connectionString, tableName, xField, then
            // yField. The first failure throws, and the fields after it stay unset.
            // DbProviderFactories.GetFactory runs before the connection string is checked, so an
            // unregistered provider name fails there first.
            if (providerName != null)
            {
                m_providerFactory = DbProviderFactories.GetFactory(providerName);

                if (!String.IsNullOrEmpty(connectionString))
                {
                    m_connString = connectionString;

                    if (!String.IsNullOrEmpty(tableName))
                    {
                        m_tableName = tableName;
                    }
                    else
                    {
                        throw new Exception("Invalid argument - tableName");
                    }

                    if (!String.IsNullOrEmpty(xField))
                    {
                        m_xField = xField;
                    }
                    else
                    {
                        throw new Exception("Invalid argument - xField");
                    }

                    if (!String.IsNullOrEmpty(yField))
                    {
                        m_yField = yField;
                    }
                    else
                    {
                        throw new Exception("Invalid argument - yField");
                    }

                    // The shape type is fixed to Point without reading any data, because every row
                    // holds exactly one coordinate pair.
                    m_shapeType = ShapeType.Point;

                    // force *
                    m_optColumns = "*";

                    // determine database type
                    if (m_providerFactory as System.Data.OleDb.OleDbFactory != null)
                    {
                        m_isOleDb = true;
                    }
                    else
                    {
                        m_isOleDb = false;
                    }

                    // Oracle, MySQL and PostgreSQL are recognized by a case-insensitive substring
                    // of the provider name; for example, any name containing "npgsql" sets
                    // m_isPostgreSql. OleDb and SQL Server are recognized by the concrete factory
                    // type instead.
                    if (providerName.ToLower().IndexOf("oracle") >= 0)
                    {
                        m_isOracle = true;
                    }
                    else
                    {
                        m_isOracle = false;
                    }

                    if (m_providerFactory as System.Data.SqlClient.SqlClientFactory != null)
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

        internal override void Init()
        {
            // The m_isInited guard makes repeated calls cost nothing after the first success; a
            // throw leaves it false, so the next call retries.
            if (!m_isInited)
            {
                // Read the table schema to locate the X and Y fields.
                StringBuilder strSQLBld = new StringBuilder("SELECT * FROM ");
                strSQLBld.Append(m_tableName);

                // FillSchema with SchemaType.Source returns the columns, their types and any key
                // information the provider reports, but no rows.
                DataTable dt = ExecuteSchemaQuery(strSQLBld.ToString());

                int xf = dt.Columns.IndexOf(m_xField);
                // DataColumnCollection.IndexOf returns -1 for an unknown name, which is turned
                // into an exception here rather than passed on as a bad index.
                if (xf < 0)
                {
                    throw new Exception("X field not found.");
                }
                // The schema may mark a column read-only; the flag is cleared so edited points can
                // assign new X and Y values.
                dt.Columns[xf].ReadOnly = false;

                int yf = dt.Columns.IndexOf(m_yField);
                if (yf < 0)
                {
                    throw new Exception("Y field not found.");
                }
                dt.Columns[yf].ReadOnly = false;

                // The X and Y ordinals go into the first two slots, and -1 leaves the third slot
                // unused.
                SetHeaderColumns(dt, xf, yf, -1, EShapeFieldType.XY);
                m_isInited = true;
            }
        }

        /// <summary>
        /// The spatial field index is reported as -1 because result rows carry separate X and Y
        /// columns, not a geometry column. The spatial filter text is built only when an extent
        /// pointer is supplied.
        /// </summary>
        internal override unsafe DataTable Select(SExtent* ext, string whereExpr, int* spatialFieldIndex)
        {
            *spatialFieldIndex = -1;

            string spFilter = null;
            if (ext != null)
            {
                spFilter = GetSpatialFilterCode(ext);
            }

            // An empty spatial field code is passed because GetSpatialFieldCode returns null for
            // this layer.
            return ExecuteQuery(BuildSelectStmt(string.Empty, spFilter, whereExpr));
        }

        internal override string GetSpatialFieldCode()
        {
            return null;
        }

        internal override DbCommand CreateInsert(DbConnection db, DataTable dt)
        {
            DbCommand result = db.CreateCommand();
            result.Connection = db;

            // Add parameters to command for each output column
            DbParameterCollection paramColl = result.Parameters;
            // Parameter names come from the column ordinal, not from a running count, so skipped
            // output columns leave gaps. For example, if column 1 is an output column, columns 0
            // and 2 bind as @p0 and @p2.
            for (int i = 0; i < dt.Columns.Count; ++i)
            {
                if (!this.IsOutputColumn(dt, i))
                {
                    DbParameter param = result.CreateParameter();
                    param.DbType = ToDbType(dt.Columns[i].DataType);
                    param.ParameterName = GetParam("p", i);
                    param.SourceColumn = dt.Columns[i].ColumnName;
                    paramColl.Add(param);
                }
            }

            // Generate insert command text
            StringBuilder sb = new StringBuilder();

            sb.Append("INSERT INTO ");
            sb.Append(m_tableName);
            sb.Append(" (");

            for (int i = 0; i < dt.Columns.Count; ++i)
            {
                if (!this.IsOutputColumn(dt, i))
                {
                    sb.Append(dt.Columns[i].ColumnName);
                    // A comma follows only when a later column is written too.
                    if (HasNextWrittenColumn(dt, i))
                    {
                        sb.Append(",");
                    }
                }
            }

            sb.Append(") VALUES (");

            for (int i = 0; i < dt.Columns.Count; ++i)
            {
                if (!this.IsOutputColumn(dt, i))
                {
                    // OleDb placeholders are positional "?". The parameters were added in the same
                    // column order that this loop walks, so the values line up with the text.
                    string param = m_isOleDb ? "?" : this.GetParam("p", i);

                    sb.Append(param);
                    if (HasNextWrittenColumn(dt, i))
                    {
                        sb.Append(",");
                    }
                }
            }

            sb.Append(")");

            // For this layer GetInsertReturningCode appends nothing, so only the auto-increment
            // snippet below can follow the INSERT.
            GetInsertReturningCode(sb, dt, result);

            // Append the snippet that returns the auto-increment column
            for (int i = 0; i < dt.Columns.Count; ++i)
            {
                // Only the first AutoIncrement column is read back. On SQL Server, a column id on
                // table t appends "SELECT id FROM t WHERE id = SCOPE_IDENTITY()".
                if (dt.Columns[i].AutoIncrement)
                {
                    GetInsertAutoIncrementCode(sb, m_tableName, dt.Columns[i]);
                    break;
                }
            }                        

            result.CommandText = sb.ToString();

            return result;
        }       

        /// <summary>
        /// True when a column after i is written too (output columns are not).
        /// </summary>
        private bool HasNextWrittenColumn(DataTable dt, int i)
        {
            // Trace: with columns a, b, c where c is an output column, a call for b finds nothing
            // written after it. The text then reads "(a,b)" with no trailing comma.
            for (int j = i + 1; j < dt.Columns.Count; ++j)
            {
                if (!this.IsOutputColumn(dt, j))
                {
                    return true;
                }
            }
            return false;
        }

        internal override DbCommand CreateDelete(DbConnection db, DataTable dt)
        {
            // Check primary key
            if (dt.PrimaryKey == null)
            {
                return null;
            }

            // With no key columns no row can be identified, so null is returned instead of a
            // command.
            DataColumn[] keys = dt.PrimaryKey;
            if (keys.Length == 0)
            {
                return null;
            }

            // Generate command
            StringBuilder sb = new StringBuilder();
            sb.Append("DELETE FROM ");
            sb.Append(m_tableName);
            sb.Append(" WHERE ");

            // Key parameters are numbered by their position in the key, not by column ordinal.
            // Keys (a, b) give "a = @p0 AND b = @p1", or "a = :p0 AND b = :p1" on Oracle.
            for (int i = 0; i < keys.Length; ++i)
            {
                sb.Append(keys[i].ColumnName);
                sb.Append(" = ");

                string param = m_isOleDb ? "?" : this.GetParam("p", i);
                sb.Append(param);

                if (i < keys.Length - 1)
                {
                    sb.Append(" AND ");
                }
            }

            DbCommand cmd = db.CreateCommand();
            cmd.CommandText = sb.ToString();
            cmd.Connection = db;            

            // Bind the keys as parameters
            DbParameterCollection paramColl = cmd.Parameters;
            for (int i = 0; i < keys.Length; ++i)
            {
                DbParameter param = cmd.CreateParameter();
                param.DbType = ToDbType(keys[i].DataType);
                param.ParameterName = this.GetParam("p", i);
                param.SourceColumn = keys[i].ColumnName;

                paramColl.Add(param);
            }

            return cmd;
        }           

        internal override DbCommand CreateUpdate(DbConnection db, DataTable dt)
        {
            // Must have primary keys to do update
            if (dt.PrimaryKey == null)
            {
                return null;
            }

            // Check primary key
            DataColumn[] keys = dt.PrimaryKey;
            if (keys.Length == 0)
            {
                return null;
            }

            // Generate string with parameters
            StringBuilder sb = new StringBuilder();
            sb.Append("UPDATE ");
            sb.Append(m_tableName);
            sb.Append(" SET ");

            for (int i = 0; i < dt.Columns.Count; ++i)
            {
                if (!this.IsOutputColumn(dt, i))
                {
                    sb.Append(dt.Columns[i].ColumnName);
                    sb.Append(" = ");

                    // SET parameters use p plus the column ordinal, and the WHERE clause uses a
                    // separate key prefix. A key column that is also updated is therefore bound
                    // twice without a name clash, as in "SET id = @p0,name = @p1 WHERE id =
                    // @key0".
                    string param = m_isOleDb ? "?" : this.GetParam("p", i);
                    sb.Append(param);

                    if (HasNextWrittenColumn(dt, i))
                    {
                        sb.Append(",");
                    }
                }
            }

            sb.Append(" WHERE ");

            for (int i = 0; i < keys.Length; ++i)
            {
                sb.Append(keys[i].ColumnName);
                sb.Append(" = ");

                string param = m_isOleDb ? "?" : this.GetParam("key", i);
                sb.AppendFormat(param);

                if (i < keys.Length - 1)
                {
                    sb.Append(" AND ");
                }
            }

            // Create command
            DbCommand cmd = db.CreateCommand();
            cmd.CommandText = sb.ToString();
            cmd.Connection = db;

            // Bind parameters
            for (int i = 0; i < dt.Columns.Count; ++i)
            {
                // All SET parameters are added before the key parameters, in the same order as the
                // command text. This keeps positional OleDb "?" placeholders matched to their
                // values.
                if (!this.IsOutputColumn(dt, i))
                {
                    DbParameter param = cmd.CreateParameter();
                    param.DbType = ToDbType(dt.Columns[i].DataType);
                    param.ParameterName = GetParam("p", i);
                    param.SourceColumn = dt.Columns[i].ColumnName;

                    cmd.Parameters.Add(param);
                }
            }

            // We need to bind key as extra one
            for (int i = 0; i < keys.Length; ++i)
            {
                DbParameter param = cmd.CreateParameter();
                param.DbType = ToDbType(keys[i].DataType);
                param.ParameterName = this.GetParam("key", i);
                param.SourceColumn = keys[i].ColumnName;

                cmd.Parameters.Add(param);
            }

            return cmd;
        }

        /// <summary>
        /// No geometry expression is written for this layer. X and Y travel as ordinary column
        /// parameters in the INSERT and UPDATE.
        /// </summary>
        internal override string GetInsertUpdateCode()
        {
            return string.Empty;
        }

        internal override void GetInsertAutoIncrementCode(StringBuilder sb, string tableName, DataColumn autoIncCol)
        {
            // The provider checks run in order, so SQL Server wins if several flags are set. Any
            // other provider gets nothing appended, and its inserts return no generated key.
            if (m_isSqlServer)
            {
                // SQL Server's read-back statement is separated from the INSERT by a line break,
                // while MySQL and PostgreSQL statements are separated by semicolons.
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

        internal override void GetInsertReturningCode(StringBuilder sb, DataTable dt, DbCommand cmd)
        {
           // do nothing here
        }

        internal DataTable ExecuteSchemaQuery(string query)
        {
            DataTable result = new DataTable();
            DbConnection dbConn = m_providerFactory.CreateConnection();
            dbConn.ConnectionString = m_connString;

            DbCommand cmd = m_providerFactory.CreateCommand();
            cmd.CommandText = query;
            cmd.Connection = dbConn;

            // DbDataAdapter.FillSchema opens a closed connection itself and closes it again when
            // done, which is why the connection is never opened explicitly here.
            using (DbDataAdapter dbAdapter = m_providerFactory.CreateDataAdapter())
            {
                dbAdapter.SelectCommand = cmd;
                dbAdapter.FillSchema(result, SchemaType.Source);
            }

            return result;
        }

        internal override string GetParam(string name, int i)
        {
            // Oracle uses : prefix, others use @
            return m_isOracle ? string.Format(":{0}{1}", name, i) : string.Format("@{0}{1}", name, i);
        }
    }
}
