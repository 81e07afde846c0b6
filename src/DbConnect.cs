/*
 * Runs SQL Server commands over a fresh connection per call and returns a scalar, nothing, a
 * filled DataSet or an open reader, with sync and async variants of each. Every public method
 * builds its command through PrepareCommand, which creates the connection from the given string,
 * applies the instance timeout and attaches normalized parameters. Connection-owning methods open,
 * execute and dispose in one call. The reader methods instead hand the open connection to the
 * returned reader. Any failure logs the command text through DirectSql.SqlCommandToString and then
 * rethrows the original exception.
 */
using Mirinex.Log;
using Microsoft.Data.SqlClient;
using System.Collections.Immutable;
using Microsoft.Data.SqlClient.Server;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace Mirinex
{
    public class DbConnect : IDisposable
    {
        /// <summary>
        /// Seconds, as SqlCommand.CommandTimeout uses them, so 120 allows two minutes per command.
        /// </summary>
        public const int DefaultCommandTimeout = 120;
        /// <summary>
        /// Read by PrepareCommand when each command is built, so a change affects only commands
        /// created afterwards.
        /// </summary>
        public int CommandTimeout { get; set; } = DefaultCommandTimeout;

        /// <summary>
        /// The name argument goes straight to PrepareCommand, which uses it as the connection
        /// string itself.
        /// </summary>
        public Task<SqlDataReader> ExecuteReaderAsync(string connName, CommandType typ, string text, params SqlParameter[]? pars)
        {
            return ExecuteReaderOpenAsync(connName, typ, text, pars);
        }


        public SqlDataReader ExecuteReader(string connName, CommandType typ, string text, params SqlParameter[]? pars)
        {
            return ExecuteReaderOpen(connName, typ, text, pars);
        }

        public object ExecuteScalar(string connName, CommandType typ, string text, params SqlParameter[] pars)
        {
            // The using declarations enclose the try, so the catch still logs from a live command
            // before disposal, and the connection is disposed before the command.
            using var comm = PrepareCommand(connName, typ, text, pars);
            using var conn = comm.Connection;
            try
            {
                conn.Open();
                return comm.ExecuteScalar();
            }
            catch (Exception exc)
            {
                Logger.Root.Error(DirectSql.SqlCommandToString(comm), exc);
                throw;
            }
        }

        public async Task<object> ExecuteScalarAsync(string connName, CommandType typ, string text, params SqlParameter[] pars)
        {
            using var comm = PrepareCommand(connName, typ, text, pars);
            await using var conn = comm.Connection;
            try
            {
                await conn.OpenAsync();
                return await comm.ExecuteScalarAsync();
            }
            catch (Exception exc)
            {
                Logger.Root.Error(DirectSql.SqlCommandToString(comm), exc);
                throw;
            }
        }

        public void ExecuteNonQuery(string connName, CommandType typ, string text, params SqlParameter[] pars)
        {
            using var comm = PrepareCommand(connName, typ, text, pars);
            using var conn = comm.Connection;
            try
            {
                conn.Open();
                comm.ExecuteNonQuery();
            }
            catch (Exception exc)
            {
                Logger.Root.Error(DirectSql.SqlCommandToString(comm), exc);
                throw;
            }
        }

        public async Task ExecuteNonQueryAsync(string connName, CommandType typ, string text, params SqlParameter[] pars)
        {
            using var comm = PrepareCommand(connName, typ, text, pars);
            await using var conn = comm.Connection;
            try
            {
                await conn.OpenAsync();
                await comm.ExecuteNonQueryAsync();
            }
            catch (Exception exc)
            {
                Logger.Root.Error(DirectSql.SqlCommandToString(comm), exc);
                throw;
            }
        }

        public DataSet ExecuteDataset(string connName, CommandType typ, string text, params SqlParameter[] pars)
        {
            using var comm = PrepareCommand(connName, typ, text, pars);
            using var conn = comm.Connection;
            // Fill adds one table per result set to this set, so a batch returning two selects
            // yields two tables.
            DataSet ds = new DataSet("result");
            try
            {
                conn.Open();
                using (var sda = new SqlDataAdapter(comm))
                {
                    sda.Fill(ds);
                }
            }
            catch (Exception exc)
            {
                Logger.Root.Error(DirectSql.SqlCommandToString(comm), exc);
                throw;
            }
            return ds;
        }

        public async Task<DataSet> ExecuteDatasetAsync(string connName, CommandType typ, string text, params SqlParameter[] pars)
        {
            using var comm = PrepareCommand(connName, typ, text, pars);
            await using var conn = comm.Connection;
            DataSet ds = new DataSet("result");
            try
            {
                await conn.OpenAsync();
                using (var sda = new SqlDataAdapter(comm))
                {
                    sda.Fill(ds);
                }
            }
            catch (Exception exc)
            {
                Logger.Root.Error(DirectSql.SqlCommandToString(comm), exc);
                throw;
            }
            return ds;
        }

        /// <summary>
        /// The command and connection are not disposed here, because the returned reader needs them
        /// to stay open.
        /// </summary>
        public SqlDataReader ExecuteReaderOpen(string connStr, CommandType typ, string text, params SqlParameter[] pars)
        {
            SqlCommand sqlCommand = PrepareCommand(connStr, typ, text, pars);
            try
            {
                sqlCommand.Connection.Open();
                // CloseConnection makes closing or disposing the reader close the connection too,
                // so the caller must dispose the reader.
                return sqlCommand.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (Exception exc)
            {
                Logger.Root.Error(DirectSql.SqlCommandToString(sqlCommand), exc);
                // On failure nothing else owns the connection, so it is closed here if Open or
                // ExecuteReader left it open.
                if (sqlCommand.Connection.State != ConnectionState.Closed) sqlCommand.Connection.Close();
                throw;
            }
        }

        public async Task<SqlDataReader> ExecuteReaderOpenAsync(string connStr, CommandType typ, string text, params SqlParameter[] pars)
        {
            SqlCommand sqlCommand = PrepareCommand(connStr, typ, text, pars);
            try
            {
                await sqlCommand.Connection.OpenAsync();
                return await sqlCommand.ExecuteReaderAsync(CommandBehavior.CloseConnection);
            }
            catch (Exception exc)
            {
                Logger.Root.Error(DirectSql.SqlCommandToString(sqlCommand), exc);
                if (sqlCommand.Connection.State != ConnectionState.Closed) await sqlCommand.Connection.CloseAsync();
                throw;
            }
        }

        public void Dispose()
        {

        }

        #region Private
        /// <summary>
        /// Every call gets its own SqlConnection, so no state is shared between calls apart from
        /// CommandTimeout.
        /// </summary>
        private SqlCommand PrepareCommand(string connStr, CommandType typ, string text, SqlParameter[]? pars)
        {
            SqlConnection sqlConn = new SqlConnection(connStr);
            SqlCommand sqlComm = new SqlCommand();
            sqlComm.CommandTimeout = CommandTimeout;
            sqlComm.CommandText = text;
            sqlComm.CommandType = typ;
            sqlComm.Connection = sqlConn;
            AttachParameters(sqlComm, pars);
            return sqlComm;
        }

        /// <summary>
        /// Mutates the caller's SqlParameter objects in place, so their Value changes remain
        /// visible after the call.
        /// </summary>
        private void AttachParameters(SqlCommand? comm, SqlParameter[]? pars)
        {
            if (comm == null) throw new ArgumentNullException("command");
            // A null array means no parameters, and the command is left with an empty collection.
            if (pars == null) return;
            foreach (var p in pars)
            {
                // Null becomes DBNull so the parameter is sent as SQL NULL; because this runs
                // first, the date checks below then see DBNull and skip it.
                if (p.Value == null) p.Value = DBNull.Value;
                // DateOnly values are sent as ISO-style date strings rather than typed dates.
                if (p.Value is DateOnly d) p.Value = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // DateTime is cut to milliseconds by the fff pattern, so any finer ticks are
                // dropped before the server converts the string.
                if (p.Value is DateTime time) p.Value = time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                comm.Parameters.Add(p);
            }
        }
        #endregion
        /// <summary>
        /// Describes a callback that turns what the given reader currently exposes into a single
        /// object.
        /// </summary>
        public delegate object ReadItemHandler(SqlDataReader read);
    }
}
