/*
 * Base for map layers kept in a database table with one spatial column. A subclass constructor
 * fills in the provider-neutral DbProviderFactory, the connection string, and the table and field
 * names. Reads run Select or SelectReader, then BuildSelectStmt, then ProviderExecuteQuery or
 * ProviderExecuteReader; the geometry code is placed first as column 0, ahead of the FieldList
 * columns. Writes go through Update, whose INSERT, DELETE and UPDATE commands carry the WKBDATA
 * geometry in p0 and other columns in p{i} and key{i}. Virtual hooks such as GetSpatialFieldCode,
 * GetInsertUpdateCode, GetParamPrefix and GetTableName supply each database's SQL.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using System;
using System.ComponentModel.Design;
using System.Globalization;
using System.Drawing;

namespace AspMap.Data
{
    abstract public partial class SpatialDatabaseLayer
    {
        internal DbProviderFactory m_providerFactory;
        internal string m_connString;
        internal string m_tableName;
        internal string m_spatialDataField;
        internal string m_xField;
        internal string m_yField;
        /// <summary>
        /// Extra condition placed in the WHERE of every SELECT built by BuildSelectStmt.
        /// </summary>
        internal string m_optWhere;
        internal string m_optColumns;
        internal CoordSystem m_cs;
        internal Rectangle m_extent;
        internal ShapeType m_shapeType;
        unsafe internal DataTableAdapter* m_pColumns;
        internal bool m_isInited;
        internal abstract void Init();
        /// <summary>
        /// A subclass Init overwrites a value set here when its sample row has a positive SRID.
        /// </summary>
        public CoordSystem CoordinateSystem
        {
            get { return m_cs; }
            set { m_cs = value; }
        }
        public Rectangle Extent { set { m_extent = value; } }
        public string FilterExpression
        {
            get { return m_optWhere; }
            set { m_optWhere = value; }
        }
        /// <summary>
        /// A subclass Init overwrites a value set here when it recognizes the sampled geometry
        /// type.
        /// </summary>
        public ShapeType ShapeType
        {
            get { return m_shapeType; }
            set { m_shapeType = value; }
        }
        /// <summary>
        /// These defaults remain when Init finds no rows, no positive SRID or an unrecognized
        /// geometry type.
        /// </summary>
        unsafe internal SpatialDatabaseLayer()
        {
            m_connString = null;
            m_cs = CoordSystem.WGS1984;
            m_shapeType = AspMap.ShapeType.Point;
            m_extent = new Rectangle(-180, 90, 180, -90);
            m_pColumns = null;
        }
        /// <summary>
        /// Yields SELECT [geometry][,FieldList] FROM table [WHERE ...], with the comma only when
        /// both parts are present. With Oracle code, FieldList "ID,NAME", table ROADS,
        /// FilterExpression "POP &gt; 100" and attribute filter "ID = 5", the result is "SELECT
        /// t.GEOM.Get_WKB() AS WKBDATA,ID,NAME FROM ROADS t WHERE POP &gt; 100 AND ID = 5".
        /// </summary>
        internal string BuildSelectStmt(string spatialFieldCode,
            string spatialFilterCode, string attributeFilter)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT "); if (!string.IsNullOrEmpty(spatialFieldCode))
            {
                sb.Append(spatialFieldCode);
            }
            if (!string.IsNullOrEmpty(m_optColumns))
            {
                if (!string.IsNullOrEmpty(spatialFieldCode))
                { sb.Append(","); }
                sb.Append(m_optColumns);
            }
            sb.Append(" FROM ");
            sb.Append(GetTableName(m_tableName));
            bool hasWhere = false;
            if (!string.IsNullOrEmpty(m_optWhere) ||
                !string.IsNullOrEmpty(spatialFilterCode))
            {
                sb.Append(" WHERE ");
                hasWhere = true;
                // The spatial filter and FilterExpression are joined with AND only when both are
                // given; an empty FilterExpression adds nothing.
                if (spatialFilterCode != null) { sb.Append(spatialFilterCode); }
                if (!string.IsNullOrEmpty(m_optWhere))
                {
                    if (spatialFilterCode != null) { sb.Append(" AND "); }
                    sb.Append(m_optWhere);
                }
            }
            // Opens the WHERE itself when neither a spatial filter nor FilterExpression did;
            // otherwise it is joined with AND.
            if (!string.IsNullOrEmpty(attributeFilter))
            {
                if (hasWhere) { sb.Append(" AND "); }
                else { sb.Append(" WHERE "); }
                sb.Append(attributeFilter);
            }
            return sb.ToString();
        }
        /// <summary>
        /// Shorthand for the five-argument overload, passing -1 for its three integer arguments.
        /// </summary>
        internal void SetHeaderColumns(DataTable dt,
            EShapeFieldType type)
        {
            SetHeaderColumns(dt, -1, -1, -1, type);
        }
        /// <summary>
        /// The same, with the field type fixed to ShapeFieldTypeGeometry.
        /// </summary>
        internal void SetHeaderColumns(DataTable dt)
        {
            SetHeaderColumns(dt, -1, -1, -1, EShapeFieldType.ShapeFieldTypeGeometry);
        }
        /// <summary>
        /// IndexOf returns -1 for a missing name, and that case throws here, so a returned value is
        /// a real column index.
        /// </summary>
        internal int CheckSpatialDataField(DataTable dt, string spatialDataField)
        {
            int iSpatialField = dt.Columns.IndexOf(spatialDataField);
            if (iSpatialField < 0)
            {
                throw new Exception("Spatial data field not found.");
            }
            return iSpatialField;
        }
        internal bool IsInited { get { return m_isInited; } }
        internal void SetInited() { m_isInited = true; }
        /// <summary>
        /// Column 0 is reported as spatial because BuildSelectStmt puts the geometry code first. A
        /// null extent adds no spatial filter. Clearing ReadOnly on column 0 lets callers store new
        /// geometry there, which Update sends as p0.
        /// </summary>
        unsafe internal virtual DataTable Select(SExtent* ext, string whereExpr,
            int* spatialFieldIndex)
        {
            *spatialFieldIndex = 0;
            string spatialFilterCode = null;
            if (ext != null)
            {
                spatialFilterCode = GetSpatialFilterCode(ext);
            }
            string spatialFieldCode = GetSpatialFieldCode();
            string query = BuildSelectStmt(spatialFieldCode, spatialFilterCode, whereExpr);
            DataTable dt = ExecuteQuery(query);
            if (dt.Columns != null && dt.Columns.Count > 0)
            {
                dt.Columns[*spatialFieldIndex].ReadOnly = false;
            }
            return dt;
        }
        /// <summary>
        /// Runs the same query as Select without an attribute filter. The connection closes with
        /// the reader, so the caller must close or dispose it.
        /// </summary>
        unsafe internal virtual DbDataReader SelectReader(SExtent* ext, int* spatialFieldIndex)
        {
            *spatialFieldIndex = 0;
            string spatialFilterCode = null;
            if (ext != null)
            {
                spatialFilterCode = GetSpatialFilterCode(ext);
            }
            string spatialFieldCode = GetSpatialFieldCode();
            string query = BuildSelectStmt(spatialFieldCode, spatialFilterCode, null);
            return ExecuteReader(query);
        }
        /// <summary>
        /// record indexes dt.Rows, and the row is only marked deleted until Update issues the
        /// DELETE. Without a primary key CreateDelete returns null, and DbDataAdapter.Update then
        /// throws for the deleted row.
        /// </summary>
        internal virtual void Delete(DataTable dt, int record)
        {
            dt.Rows[record].Delete();
            Update(dt);
        }
        /// <summary>
        /// Builds fresh commands on a new connection each call. DbDataAdapter.Update opens and
        /// closes that connection itself and sends one command per changed row. Exceptions
        /// propagate after the finally block disposes the adapter.
        /// </summary>
        internal virtual bool Update(DataTable dt)
        {
            DbConnection db = null;
            DbDataAdapter adapter = null;
            bool isSuccessful = false;
            try
            {
                db = m_providerFactory.CreateConnection();
                db.ConnectionString = m_connString;
                adapter = m_providerFactory.CreateDataAdapter();
                adapter.InsertCommand = CreateInsert(db, dt);
                // Generated keys come back as the insert's first returned record (some providers,
                // MySqlConnector among them, default to None).
                adapter.InsertCommand.UpdatedRowSource = UpdateRowSource.Both;
                adapter.DeleteCommand = CreateDelete(db, dt);
                adapter.UpdateCommand = CreateUpdate(db, dt);
                adapter.Update(dt);
                isSuccessful = true;
            }
            finally
            {
                if (adapter != null) { adapter.Dispose(); }
                if (db != null && db.State == ConnectionState.Open) { db.Close(); }
            }
            return isSuccessful;
        }
        internal virtual DbCommand CreateInsert(DbConnection db, DataTable dt)
        {
            StringBuilder sb;
            DbParameter param;
            int i;
            DbCommand cmd = db.CreateCommand();
            cmd.Connection = db;
            DbParameterCollection parameters = cmd.Parameters;
            // p0 binds WKBDATA, the alias GetSpatialFieldCode gives the geometry in the Oracle and
            // SQL Server layers.
            param = cmd.CreateParameter();
            param.DbType = DbType.Binary;
            param.ParameterName = string.Format("{0}{1}",
                GetParamPrefix(), "p0");
            param.SourceColumn = "WKBDATA";
            parameters.Add(param);
            // Starting at 1 skips the geometry column. Using the same IsOutputColumn test in all
            // three loops keeps the column list and the value list aligned.
            for (i = 1; i < dt.Columns.Count; i++)
            {
                if (!IsOutputColumn(dt, i))
                {
                    param = cmd.CreateParameter();
                    param.DbType = ToDbType(dt.Columns[i].DataType);
                    param.ParameterName = GetParam("p", i);
                    param.SourceColumn = dt.Columns[i].ColumnName;
                    parameters.Add(param);
                }
            }
            sb = new StringBuilder();
            sb.Append("INSERT INTO ");
            sb.Append(m_tableName);
            sb.Append(" (");
            sb.Append(m_spatialDataField);
            for (i = 1; i < dt.Columns.Count; i++)
            {
                if (!IsOutputColumn(dt, i))
                {
                    sb.Append(",");
                    sb.Append(dt.Columns[i].ColumnName);
                }
            }
            sb.Append(") VALUES (");
            // Each provider wraps the p0 value here, in its own SQL (GetInsertUpdateCode).
            sb.Append(GetInsertUpdateCode());
            for (i = 1; i < dt.Columns.Count; i++)
            {
                if (!IsOutputColumn(dt, i))
                {
                    sb.Append(",");
                    sb.Append(GetParamInExpr("p", i));
                }
            }
            sb.Append(")");
            GetInsertReturningCode(sb, dt, cmd);
            // Because of the break, only the first auto-increment column gets follow-up code.
            for (i = 1; i < dt.Columns.Count; i++)
            {
                if (dt.Columns[i].AutoIncrement)
                {
                    GetInsertAutoIncrementCode(sb, m_tableName, dt.Columns[i]);
                    break;
                }
            }
            cmd.CommandText = sb.ToString();
            return cmd;
        }
        internal virtual DbCommand CreateDelete(DbConnection db, DataTable dt)
        {
            if (dt.PrimaryKey == null) { return null; }
            DataColumn[] pkCols = dt.PrimaryKey;
            if (pkCols.Length == 0) { return null; }
            StringBuilder sb = new StringBuilder();
            sb.Append("DELETE FROM ");
            sb.Append(m_tableName);
            sb.Append(" WHERE ");
            DbParameter param;
            for (int i = 0; i < pkCols.Length; i++)
            {
                sb.Append(pkCols[i].ColumnName);
                sb.Append(" = ");
                sb.Append(GetParamInExpr("key", i));
                if (i < pkCols.Length - 1)
                {
                    sb.Append(" AND ");
                }
            }
            DbCommand cmd = db.CreateCommand();
            cmd.CommandText = sb.ToString();
            cmd.Connection = db;
            DbParameterCollection parameters = cmd.Parameters;
            for (int i = 0; i < pkCols.Length; i++)
            {
                param = cmd.CreateParameter();
                param.DbType = ToDbType(pkCols[i].DataType);
                param.ParameterName = GetParam("key", i);
                param.SourceColumn = pkCols[i].ColumnName;
                parameters.Add(param);
            }
            return cmd;
        }
        internal virtual DbCommand CreateUpdate(DbConnection db, DataTable dt)
        {
            if (dt.PrimaryKey == null) { return null; }
            DataColumn[] pkCols = dt.PrimaryKey;
            if (pkCols.Length == 0) { return null; }
            StringBuilder sb = new StringBuilder();
            sb.Append("UPDATE ");
            sb.Append(m_tableName);
            sb.Append(" SET ");
            sb.Append(m_spatialDataField);
            sb.Append(" = ");
            sb.Append(GetInsertUpdateCode());
            for (int i = 1; i < dt.Columns.Count; i++)
            {
                if (!IsOutputColumn(dt, i))
                {
                    sb.Append(", ");
                    sb.Append(dt.Columns[i].ColumnName);
                    sb.Append(" = ");
                    sb.Append(GetParamInExpr("p", i));
                }
            }
            sb.Append(" WHERE ");
            for (int i = 0; i < pkCols.Length; i++)
            {
                sb.Append(pkCols[i].ColumnName);
                sb.Append(" = ");
                sb.Append(GetParamInExpr("key", i));
                if (i < pkCols.Length - 1)
                {
                    sb.Append(" AND ");
                }
            }
            DbCommand cmd = db.CreateCommand();
            cmd.CommandText = sb.ToString();
            cmd.Connection = db;
            DbParameterCollection parameters = cmd.Parameters;
            DbParameter param = cmd.CreateParameter();
            param.DbType = DbType.Binary;
            param.ParameterName = string.Format("{0}{1}",
                GetParamPrefix(), "p0");
            param.SourceColumn = "WKBDATA";
            parameters.Add(param);
            for (int i = 1; i < dt.Columns.Count; i++)
            {
                if (!IsOutputColumn(dt, i))
                {
                    param = cmd.CreateParameter();
                    param.DbType = ToDbType(dt.Columns[i].DataType);
                    param.ParameterName = GetParam("p", i);
                    param.SourceColumn = dt.Columns[i].ColumnName;
                    parameters.Add(param);
                }
            }
            for (int i = 0; i < pkCols.Length; i++)
            {
                param = cmd.CreateParameter();
                param.DbType = ToDbType(pkCols[i].DataType);
                param.ParameterName = GetParam("key", i);
                param.SourceColumn = pkCols[i].ColumnName;
                parameters.Add(param);
            }
            return cmd;
        }
        /// <summary>
        /// Subclasses return the expression that turns p0 into the database's geometry value; it
        /// fills both the INSERT VALUES slot and the spatial column's SET.
        /// </summary>
        internal virtual string GetInsertUpdateCode()
        {
            return string.Empty;
        }
        /// <summary>
        /// Hook run by CreateInsert for the first auto-increment column; the base adds nothing.
        /// </summary>
        internal virtual void GetInsertAutoIncrementCode(StringBuilder sb,
            string tableName, DataColumn autoIncCol)
        {
        }
        /// <summary>
        /// Hook run by CreateInsert right after the VALUES list; the base adds nothing.
        /// </summary>
        internal virtual void GetInsertReturningCode(StringBuilder sb, DataTable dt,
            DbCommand cmd)
        {
        }
        internal virtual string GetParamPrefix()
        {
            return "@";
        }
        internal virtual string GetParam(string name, int i)
        {
            return string.Format("{0}{1}{2}", GetParamPrefix(), name, i);
        }
        /// <summary>
        /// This is the placeholder written into SQL. It is kept apart from GetParam, which names
        /// the DbParameter, so a dialect can write the two differently.
        /// </summary>
        internal virtual string GetParamInExpr(string name, int i)
        {
            return GetParam(name, i);
        }
        /// <summary>
        /// Null makes BuildSelectStmt select only the FieldList columns.
        /// </summary>
        internal virtual string GetSpatialFieldCode()
        {
            return null;
        }
        /// <summary>
        /// Null adds no spatial condition to the WHERE.
        /// </summary>
        unsafe internal virtual string GetSpatialFilterCode(SExtent* ext)
        {
            return null;
        }
        internal virtual DataTable ExecuteQuery(string query)
        {
            return ProviderExecuteQuery(m_providerFactory, m_connString, query);
        }
        internal virtual DbDataReader ExecuteReader(string query)
        {
            return ProviderExecuteReader(m_providerFactory, m_connString, query);
        }
        /// <summary>
        /// The invariant culture keeps '.' as the decimal separator, so 1.5 gives "1.5" even where
        /// the current culture writes "1,5".
        /// </summary>
        internal string ConvertToString(double value)
        {
            return Convert.ToString(value, NumberFormatInfo.InvariantInfo);
        }
        /// <summary>
        /// True for auto-increment columns and for columns whose ordinal appears in PrimaryKey;
        /// such columns are left out of INSERT values and UPDATE SET. With PrimaryKey {ID} at
        /// ordinal 1, index 1 is true and index 2 is false unless it auto-increments.
        /// </summary>
        internal bool IsOutputColumn(DataTable dt, int i)
        {
            if (dt.Columns[i].AutoIncrement) { return true; }
            if (dt.PrimaryKey == null) { return false; }
            int j;
            DataColumn[] pkCols = dt.PrimaryKey;
            if (pkCols.Length == 0) { return false; }
            for (j = 0; j < pkCols.Length; j++)
            {
                if (pkCols[j].Ordinal == i) { return true; }
            }
            return false;
        }
        /// <summary>
        /// tableName is checked first, so a missing table name throws before the field name is
        /// looked at.
        /// </summary>
        internal void InitTableField(string tableName, string spatialDataField)
        {
            if (!string.IsNullOrEmpty(tableName))
            {
                m_tableName = tableName;
                if (!string.IsNullOrEmpty(spatialDataField))
                {
                    m_spatialDataField = spatialDataField;
                }
                else { throw new Exception("Invalid argument - spatialDataField"); }
            }
            else { throw new Exception("Invalid argument - tableName"); }
        }
        /// <summary>
        /// Ignores its argument and returns the stored table name.
        /// </summary>
        internal virtual string GetTableName(string originalTableName)
        {
            return m_tableName;
        }
        /// <summary>
        /// Fill opens and closes the connection itself. AddWithKey loads the PrimaryKey,
        /// AutoIncrement and ReadOnly schema that IsOutputColumn and the command builders rely on.
        /// </summary>
        internal DataTable ProviderExecuteQuery(DbProviderFactory factory,
            string connString, string query)
        {
            DbDataAdapter adapter;
            DbCommand dc;
            DbConnection db;
            DataTable dt = new DataTable();
            db = factory.CreateConnection();
            db.ConnectionString = connString;
            dc = factory.CreateCommand();
            dc.CommandText = query;
            dc.Connection = db;
            AddFilterParameter(dc);
            adapter = factory.CreateDataAdapter();
            adapter.SelectCommand = dc;
            adapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;
            try
            {
                adapter.Fill(dt);
            }
            finally
            {
                if (adapter != null) { adapter.Dispose(); }
            }
            return dt;
        }
        /// <summary>
        /// The connection is opened here and tied to the reader by CloseConnection; if setup or
        /// execution fails, it is closed before the exception is rethrown.
        /// </summary>
        internal DbDataReader ProviderExecuteReader(DbProviderFactory factory,
            string connString, string query)
        {
            DbCommand dc;
            DbDataReader dr = null;
            DbConnection db = factory.CreateConnection();

            db.ConnectionString = connString;
            db.Open();
            try
            {
                dc = factory.CreateCommand();
                dc.CommandText = query;
                dc.Connection = db;
                AddFilterParameter(dc);
                dr = dc.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
            }
            catch (Exception e)
            {
                db.Close();
                throw e;
            }
            return dr;
        }
        /// <summary>
        /// An unlisted CLR type throws ArgumentException, which stops command building in
        /// CreateInsert, CreateUpdate or CreateDelete; char[] maps to String.
        /// </summary>
        internal DbType ToDbType(Type type)
        {
            if (type == typeof(string))
                return DbType.String;
            if (type == typeof(ulong))
                return DbType.UInt64;
            if (type == typeof(long))
                return DbType.Int64;
            if (type == typeof(int))
                return DbType.Int32;
            if (type == typeof(uint))
                return DbType.UInt32;
            if (type == typeof(DateTime))
                return DbType.DateTime;
            if (type == typeof(DateTimeOffset))
                return DbType.DateTimeOffset;
            if (type == typeof(TimeSpan))
                return DbType.Time;
            if (type == typeof(ushort))
                return DbType.UInt16;
            if (type == typeof(short))
                return DbType.Int16;
            if (type == typeof(sbyte))
                return DbType.SByte;
            if (type == typeof(byte))
                return DbType.Byte;
            if (type == typeof(object))
                return DbType.Object;
            if (type == typeof(Guid))
                return DbType.Guid;
            if (type == typeof(double))
                return DbType.Double;
            if (type == typeof(float))
                return DbType.Single;
            if (type == typeof(byte[]))
                return DbType.Binary;
            if (type == typeof(char[]))
                return DbType.String;
            if (type == typeof(decimal))
                return DbType.Decimal;
            if (type == typeof(bool))
                return DbType.Boolean;
            throw new ArgumentException(string.Format("Unknown conversion for type '{0}'", type.FullName));
        }
        /// <summary>
        /// ReleaseNative runs only when disposing is false, which is the finalizer path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                ReleaseNative();
            }
        }
    }
}
