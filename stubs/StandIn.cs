// Test stand-in, not a product feature: the ADO.NET wrappers the SQL Server and Oracle stand-in
// providers share. Those servers can't be had on this machine, so each stand-in hands the layer's
// own SQL on to PostgreSQL/PostGIS through Npgsql after its Translate step.
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using Npgsql;

namespace AspMap.Stubs
{
    /// <summary>A factory whose commands run Translate(sql) on PostgreSQL.</summary>
    public abstract class StandInFactory : DbProviderFactory
    {
        internal abstract string Translate(string sql);
        public override DbConnection CreateConnection() { return new StandInConnection(this); }
        public override DbCommand CreateCommand() { return new StandInCommand(this); }
        /// <summary>
        /// Parameters are NpgsqlParameter objects, not SqlParameter or OracleParameter, so those
        /// classes' provider-specific type properties are not there.
        /// </summary>
        public override DbParameter CreateParameter() { return new NpgsqlParameter(); }
        public override DbDataAdapter CreateDataAdapter() { return new StandInAdapter(); }
    }

    sealed class StandInAdapter : DbDataAdapter { }

    sealed class StandInConnection : DbConnection
    {
        internal readonly NpgsqlConnection Inner = new NpgsqlConnection();
        readonly StandInFactory m_factory;
        internal StandInConnection(StandInFactory factory) { m_factory = factory; }
        public override string ConnectionString
        {
            get { return Inner.ConnectionString; }
            set { Inner.ConnectionString = value; }
        }
        public override string Database { get { return Inner.Database; } }
        public override string DataSource { get { return Inner.DataSource; } }
        public override string ServerVersion { get { return Inner.ServerVersion; } }
        public override ConnectionState State { get { return Inner.State; } }
        public override void ChangeDatabase(string databaseName) { Inner.ChangeDatabase(databaseName); }
        public override void Open() { Inner.Open(); }
        public override void Close() { Inner.Close(); }
        protected override DbTransaction BeginDbTransaction(IsolationLevel level) { return Inner.BeginTransaction(level); }
        protected override DbCommand CreateDbCommand() { return new StandInCommand(m_factory) { Connection = this }; }
        protected override void Dispose(bool disposing) { if (disposing) Inner.Dispose(); base.Dispose(disposing); }
    }

    sealed class StandInCommand : DbCommand
    {
        readonly NpgsqlCommand m_inner = new NpgsqlCommand();
        readonly StandInFactory m_factory;
        StandInConnection m_conn;
        internal StandInCommand(StandInFactory factory) { m_factory = factory; }
        public override string CommandText { get; set; }
        public override int CommandTimeout { get { return m_inner.CommandTimeout; } set { m_inner.CommandTimeout = value; } }
        public override CommandType CommandType { get { return m_inner.CommandType; } set { m_inner.CommandType = value; } }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get { return m_inner.UpdatedRowSource; } set { m_inner.UpdatedRowSource = value; } }
        protected override DbConnection DbConnection { get { return m_conn; } set { m_conn = (StandInConnection)value; } }
        protected override DbParameterCollection DbParameterCollection { get { return m_inner.Parameters; } }
        protected override DbTransaction DbTransaction { get { return m_inner.Transaction; } set { m_inner.Transaction = (NpgsqlTransaction)value; } }
        public override void Cancel() { m_inner.Cancel(); }
        /// <summary>
        /// Prepare does nothing here, unlike the SqlClient and Oracle commands, which prepare the
        /// statement on the server.
        /// </summary>
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() { return m_inner.CreateParameter(); }

        /// <summary>Translates the text and strips the ":"/"@" of parameter names, then binds the inner command.</summary>
        NpgsqlCommand Bind()
        {
            m_inner.CommandText = m_factory.Translate(CommandText);
            m_inner.Connection = m_conn != null ? m_conn.Inner : null;
            foreach (NpgsqlParameter p in m_inner.Parameters)
            {
                // Names lose their ":" or "@" prefix, which the real providers keep as written.
                if (p.ParameterName.StartsWith(":") || p.ParameterName.StartsWith("@"))
                    p.ParameterName = p.ParameterName.Substring(1);
            }
            return m_inner;
        }
        public override int ExecuteNonQuery() { return Bind().ExecuteNonQuery(); }
        public override object ExecuteScalar() { return Bind().ExecuteScalar(); }

        /// <summary>
        /// Oracle's "... RETURNING cols INTO :vars" runs here as RETURNING cols; Npgsql fills the
        /// output parameters from the returned row. A name in INTO that is no parameter throws.
        /// </summary>
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            NpgsqlCommand cmd = Bind();
            Match into = Regex.Match(cmd.CommandText, @"\s+INTO\s+(@\w+(?:\s*,\s*@\w+)*)\s*$");
            if (into.Success)
            {
                foreach (string name in into.Groups[1].Value.Split(','))
                    if (!cmd.Parameters.Any(p => p.ParameterName == name.Trim().Substring(1)))
                        throw new ArgumentException("No parameter " + name.Trim());
                cmd.CommandText = cmd.CommandText.Substring(0, into.Index);
                behavior &= ~CommandBehavior.SequentialAccess; // the row is read twice
            }
            return cmd.ExecuteReader(behavior);
        }
    }
}
