/*
 * Wraps ADO.NET command execution against SQL Server with retries, logging and connection cleanup,
 * plus static helpers for connection strings kept in farm properties, batched SQL scripts and
 * Windows login provisioning. Subclasses supply OpenConnection, and each instance Execute method
 * takes connections from it. Each one tries the command at most three times, reopening the
 * connection after every SqlException, then logs and rethrows the final failure. Overloads without
 * a connection argument close what they open, except ExecuteReader, whose reader does it. Ref
 * overloads reuse an open caller connection and hand back the one they end with. Connection
 * strings are read through a 15-minute ASP.NET cache, which SaveConnectionString evicts after
 * writing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Web;
using ZentaRel.RenmeTo.Utilities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace ZentaRel.RenmeTo.Data
{
    public abstract class Database
    {
        /// <summary>
        /// Backs SqlConnectionString, which nothing in this class assigns. GetDatabaseVersion
        /// builds a connection from it and AddUser reads its IntegratedSecurity flag, so it has to
        /// be set before either of them runs.
        /// </summary>
        private SqlConnectionStringBuilder _connectionString;

        /// <summary>
        /// Supplies an open connection. Each instance Execute method calls it once up front (the
        /// ref overloads only when the caller's connection is not open) and again after each
        /// SqlException. AddUser disposes whatever it returns.
        /// </summary>
        internal abstract SqlConnection OpenConnection();

        public SqlConnectionStringBuilder SqlConnectionString
        {
            get { return _connectionString; }
            set { _connectionString = value; }
        }

        /// <summary>
        /// Opens a connection and retries once on any exception, then logs a message when
        /// DataSource differs before and after Open.
        /// </summary>
        protected static SqlConnection OpenConnectionInternal(string connectionString)
        {
            var conn = new SqlConnection(connectionString);
            // Read before Open, so it reflects the connection string; the comparison below treats
            // a different value after Open as a failover.
            var dataSource = conn.DataSource;

            try
            {
                conn.Open();
            }
            catch
            {
                // A second failure is not caught here and reaches the caller.
                conn.Open(); // retry
            }

            // Case-insensitive, so "SQL01" and "sql01" count as the same server and nothing is
            // logged.
            if (!string.Equals(dataSource, conn.DataSource, StringComparison.OrdinalIgnoreCase))
            {
                LoggingService.LogMessage(LoggingCategories.Database,
                    string.Format(
                        "A SQL Server failover connection was detected. SQL Server \"{0}\" has failed over to SQL server \"{1}\".",
                        dataSource, conn.DataSource));
            }

            return conn;
        }

        /// <summary>
        /// Checks that the failover partner named in the connection string accepts a connection by
        /// opening and disposing one. Any failure surfaces as an Exception that wraps the original
        /// error.
        /// </summary>
        public static void VerifyFailoverPartner(SqlConnectionStringBuilder connectionString)
        {
            // Only the partner server and the credentials are carried over, and the catalog is
            // master. The check therefore tests reaching the server and logging in, not the
            // application database.
            var fixedConnectionString = new SqlConnectionStringBuilder
            {
                InitialCatalog = "master",
                DataSource = connectionString.FailoverPartner,
                IntegratedSecurity = connectionString.IntegratedSecurity,
                UserID = connectionString.UserID,
                Password = connectionString.Password
            };

            // Runs under SharePoint elevated privileges, so with integrated security the login
            // tried is the elevated process identity, not the current user.
            SPSecurity.RunWithElevatedPrivileges(delegate
            {
                try
                {
                    using (var connection = new SqlConnection { ConnectionString = fixedConnectionString.ConnectionString })
                    {
                        connection.Open();
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("The failover partner could not be verified.", ex);
                }
            });
        }

        /// <summary>
        /// Runs without a transaction on a connection it opens and closes itself.
        /// </summary>
        public int ExecuteNonQuery(SqlCommand command)
        {
            return ExecuteNonQuery(command, false);
        }

        /// <summary>
        /// Runs without a transaction on the caller's connection, which may be replaced; see the
        /// three-argument ref overload.
        /// </summary>
        public int ExecuteNonQuery(ref SqlConnection connection, SqlCommand command)
        {
            return ExecuteNonQuery(ref connection, command, false);
        }

        /// <summary>
        /// Executes the command on a connection it opens itself, optionally inside a transaction,
        /// retrying after SqlExceptions. It returns the count from SqlCommand.ExecuteNonQuery, and
        /// the connection is detached and closed whether the call succeeds or fails.
        /// </summary>
        public int ExecuteNonQuery(SqlCommand command, bool useTransaction)
        {
            if (command == null) throw new ArgumentNullException("command");

            var returnValue = -1;
            var retry = true;
            var retryCount = 0;
            SqlTransaction transaction = null;
            SqlConnection connection = null;

            try
            {
                connection = OpenConnection();

                if (useTransaction)
                {
                    // The command must be enlisted, because SqlCommand refuses to run on a
                    // connection that has a pending local transaction it is not part of.
                    transaction = connection.BeginTransaction();
                    command.Transaction = transaction;
                }

                // The counters work like this: attempts one and two set retryCount to 1 and 2 and
                // retry on a SqlException, and the third sets it to 3 and rethrows. At most three
                // attempts run, and the <= 3 test never ends the loop by itself. Any exception
                // other than SqlException leaves the loop at once.
                while (retry && retryCount <= 3)
                {
                    retry = false;
                    retryCount = retryCount + 1;

                    try
                    {
                        command.Connection = connection;
                        returnValue = command.ExecuteNonQuery();

                        // Commit sits inside the attempt, so a SqlException from Commit is retried
                        // the same way as one from the command.
                        if (transaction != null)
                            transaction.Commit();
                    }
                    catch (SqlException)
                    {
                        // On the third failure this rethrow skips the rollback below, and the
                        // outer catch performs it instead.
                        if (retryCount > 2) throw;

                        // The transaction was bound to the old connection, which is closed and
                        // replaced here; the retry runs in a new transaction on the new connection.
                        // A transaction the server already ended has no connection left to roll back.
                        if (transaction != null && transaction.Connection != null)
                            transaction.Rollback();

                        retry = true;
                        connection.Close();
                        // If reopening throws, that exception leaves the loop and goes to the
                        // outer catch, which logs and rethrows it.
                        connection = OpenConnection();

                        if (transaction != null)
                        {
                            transaction = connection.BeginTransaction();
                            command.Transaction = transaction;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached by the third SqlException and by any other exception type. A transaction
                // that still has a connection is rolled back here.
                if (transaction != null && transaction.Connection != null)
                    transaction.Rollback();

                // SqlExceptions are logged with their server error number, other exceptions with
                // their message only.
                var sqlException = ex as SqlException;
                if (sqlException != null)
                {
                    LoggingService.LogError(LoggingCategories.Database,
                        string.Format("An error occurred executing the query: {0} - {1}.", sqlException.Number, sqlException.Message), ex);
                }
                else
                {
                    LoggingService.LogError(LoggingCategories.Database, string.Format("An error occurred executing the query: {0}.", ex.Message), ex);
                }

                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
            finally
            {
                // Runs on success and on failure alike, so the command no longer refers to the
                // closed connection.
                command.Connection = null;
                if (connection != null) connection.Close();
            }

            return returnValue;
        }

        /// <summary>
        /// Works like the transactional overload above but on the caller's connection, which is
        /// reused when open and otherwise replaced. After a retry, the ref parameter holds the
        /// reconnected connection. The connection it ends with is never closed here, and it stays
        /// attached to the command, so the caller owns both.
        /// </summary>
        public int ExecuteNonQuery(ref SqlConnection connection, SqlCommand command, bool useTransaction)
        {
            if (command == null) throw new ArgumentNullException("command");

            var returnValue = -1;
            var retry = true;
            var retryCount = 0;
            SqlTransaction transaction = null;

            try
            {
                // A closed, broken or still-connecting connection counts as not open. A closed
                // connection passed in is therefore replaced rather than reopened, and the
                // caller's variable is overwritten.
                if (connection == null || connection.State != ConnectionState.Open)
                    connection = OpenConnection();

                if (useTransaction)
                {
                    transaction = connection.BeginTransaction();
                    command.Transaction = transaction;
                }

                while (retry && retryCount <= 3)
                {
                    retry = false;
                    retryCount = retryCount + 1;

                    try
                    {
                        command.Connection = connection;
                        returnValue = command.ExecuteNonQuery();

                        if (transaction != null)
                            transaction.Commit();
                    }
                    catch (SqlException)
                    {
                        if (retryCount > 2) throw;

                        if (transaction != null && transaction.Connection != null)
                            transaction.Rollback();

                        retry = true;
                        // This also closes the connection the caller passed in, since the ref
                        // parameter still points to it until the next line.
                        connection.Close();
                        connection = OpenConnection();

                        if (transaction != null)
                        {
                            transaction = connection.BeginTransaction();
                            command.Transaction = transaction;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Rolls back and logs the same way as the other overload, but the caller's
                // connection is left open.
                if (transaction != null && transaction.Connection != null)
                    transaction.Rollback();

                var sqlException = ex as SqlException;
                if (sqlException != null)
                {
                    LoggingService.LogError(LoggingCategories.Database,
                        string.Format("An error occurred executing the query: {0} - {1}.", sqlException.Number, sqlException.Message), ex);
                }
                else
                {
                    LoggingService.LogError(LoggingCategories.Database, string.Format("An error occurred executing the query: {0}.", ex.Message), ex);
                }

                throw;
            }

            return returnValue;
        }

        /// <summary>
        /// Adjusts the reader behavior before either ExecuteReader overload opens or checks its
        /// connection. The base version adds CloseConnection; an override that does not call it
        /// leaves closing the connection to the caller.
        /// </summary>
        protected virtual void OnExecuteReader(ref CommandBehavior behavior)
        {
            behavior |= CommandBehavior.CloseConnection; // The connection should be closed after the reader has been closed
        }

        /// <summary>
        /// Default behavior becomes CloseConnection once OnExecuteReader runs, so disposing the
        /// reader closes the connection this overload opened.
        /// </summary>
        public SqlDataReader ExecuteReader(SqlCommand command)
        {
            return ExecuteReader(command, CommandBehavior.Default);
        }

        /// <summary>
        /// Uses the caller's connection; with the base hook, disposing the reader closes that
        /// connection too.
        /// </summary>
        public SqlDataReader ExecuteReader(ref SqlConnection connection, SqlCommand command)
        {
            return ExecuteReader(ref connection, command, CommandBehavior.Default);
        }

        /// <summary>
        /// The connection is not closed here; it stays open until the caller disposes the returned
        /// reader. When no reader is returned, the connection is closed before the error is rethrown.
        /// </summary>
        public SqlDataReader ExecuteReader(SqlCommand command, CommandBehavior behavior)
        {
            if (command == null) throw new ArgumentNullException("command");

            var retry = true;
            var retryCount = 0;
            SqlDataReader returnValue = null;
            SqlConnection connection = null;

            try
            {
                // Called before any connection is opened, so if an override throws, there is
                // nothing yet to close.
                OnExecuteReader(ref behavior);
                
                connection = OpenConnection();

                while (retry && retryCount <= 3)
                {
                    retry = false;
                    retryCount = retryCount + 1;

                    try
                    {
                        command.Connection = connection;
                        // A successful call ends the loop, and the reader keeps the connection
                        // open until it is disposed.
                        returnValue = command.ExecuteReader(behavior);
                    }
                    catch (SqlException)
                    {
                        // As in ExecuteNonQuery, the third SqlException is rethrown, which limits
                        // the work to three attempts; earlier failures close the connection and
                        // open a new one.
                        if (retryCount > 2) throw;

                        retry = true;
                        connection.Close();
                        connection = OpenConnection();
                    }
                }
            }
            catch (Exception ex)
            {
                // No reader exists to close the connection opened here, so it is closed now.
                if (connection != null) connection.Close();

                var sqlException = ex as SqlException;
                if (sqlException != null)
                {
                    LoggingService.LogError(LoggingCategories.Database,
                        string.Format("An error occurred executing the query: {0} - {1}.", sqlException.Number, sqlException.Message), ex);
                }
                else
                {
                    LoggingService.LogError(LoggingCategories.Database, string.Format("An error occurred executing the query: {0}.", ex.Message), ex);
                }

                throw;
            }

            return returnValue;
        }

        /// <summary>
        /// Reuses the caller's connection when it is open; otherwise it opens one and assigns it
        /// back, and after a retry the ref parameter holds the new connection. With the base hook,
        /// the reader closes that connection when disposed. On failure the connection is left as it
        /// stands.
        /// </summary>
        public SqlDataReader ExecuteReader(ref SqlConnection connection, SqlCommand command, CommandBehavior behavior)
        {
            if (command == null) throw new ArgumentNullException("command");

            var retry = true;
            var retryCount = 0;
            SqlDataReader returnValue = null;

            try
            {
                OnExecuteReader(ref behavior);

                if (connection == null || connection.State != ConnectionState.Open)
                    connection = OpenConnection();

                while (retry && retryCount <= 3)
                {
                    retry = false;
                    retryCount = retryCount + 1;

                    try
                    {
                        command.Connection = connection;
                        returnValue = command.ExecuteReader(behavior);
                    }
                    catch (SqlException)
                    {
                        if (retryCount > 2) throw;

                        retry = true;
                        // Closes the connection the caller passed in before replacing it.
                        connection.Close();
                        connection = OpenConnection();
                    }
                }
            }
            catch (Exception ex)
            {
                var sqlException = ex as SqlException;
                if (sqlException != null)
                {
                    LoggingService.LogError(LoggingCategories.Database,
                        string.Format("An error occurred executing the query: {0} - {1}.", sqlException.Number, sqlException.Message), ex);
                }
                else
                {
                    LoggingService.LogError(LoggingCategories.Database, string.Format("An error occurred executing the query: {0}.", ex.Message), ex);
                }

                throw;
            }

            return returnValue;
        }

        /// <summary>
        /// Returns the first column of the first row, using a connection it opens and closes
        /// itself. SqlCommand.ExecuteScalar gives null when there are no rows and DBNull.Value for
        /// a SQL NULL, and both pass through unchanged.
        /// </summary>
        public object ExecuteScalar(SqlCommand command)
        {
            if (command == null) throw new ArgumentNullException("command");

            object returnValue = null;
            var retry = true;
            var retryCount = 0;
            SqlConnection connection = null;

            try
            {
                connection = OpenConnection();

                while (retry && retryCount <= 3)
                {
                    retry = false;
                    retryCount = retryCount + 1;

                    try
                    {
                        command.Connection = connection;
                        returnValue = command.ExecuteScalar();
                    }
                    catch (SqlException)
                    {
                        // The third SqlException is rethrown; earlier ones reconnect and try
                        // again.
                        if (retryCount > 2) throw;

                        retry = true;
                        connection.Close();
                        connection = OpenConnection();
                    }
                }
            }
            catch (Exception ex)
            {
                var sqlException = ex as SqlException;
                if (sqlException != null)
                {
                    LoggingService.LogError(LoggingCategories.Database,
                        string.Format("An error occurred executing the query: {0} - {1}.", sqlException.Number, sqlException.Message), ex);
                }
                else
                {
                    LoggingService.LogError(LoggingCategories.Database, string.Format("An error occurred executing the query: {0}.", ex.Message), ex);
                }

                throw;
            }
            finally
            {
                // Detaches and closes on success and on failure alike.
                command.Connection = null;
                if (connection != null) connection.Close();
            }

            return returnValue;
        }

        /// <summary>
        /// Turns a SqlException into a message that names only the given server and database and
        /// leaves out the server's own error text. Each listed number maps to a fixed message; for
        /// example, 4060 with database "Stats" yields "Cannot open the specified SQL Server
        /// database: Stats".
        /// </summary>
        public static string GetSanitizedSqlError(SqlException sqlEx, string serverName, string databaseName)
        {
            if (sqlEx == null) throw new ArgumentNullException("sqlEx");

            switch (sqlEx.Number)
            {
                case 53: return string.Format("Cannot connect to the specified SQL Server: {0}", serverName);
                case 262: return "Cannot perform the requested action.";
                case 1801: return string.Format("The specified database, {0}, already exists on server {1}.", databaseName, serverName);
                case 4060: return string.Format("Cannot open the specified SQL Server database: {0}", databaseName);
                case 15247: return "Cannot perform the requested action.";
                case 18456: return string.Format("Cannot login to the SQL Server database {0} on SQL Server {1}.", databaseName, serverName);
            }

            // Every other number gets this generic text.
            return string.Format("An unknown error occurred connecting to the SQL Server database {0} on SQL Server {1}.", databaseName, serverName);
        }

        /// <summary>
        /// Runs a multi-batch SQL script. It replaces the database-name placeholder, splits the
        /// text at lines that read GO, prefixes each batch with USE [databaseName] unless the batch
        /// has its own USE line, and runs the batches in order on one connection. With
        /// transactional set, all batches share one transaction, which is committed after the last
        /// batch and rolled back on any failure.
        /// </summary>
        public static void ExecuteDbScript(string connectionString, string databaseName, string script, bool transactional)
        {
            using (var conn = new SqlConnection(connectionString))
            {
                SqlTransaction transaction = null;

                try
                {
                    // perform any needed placeholder replacements
                    if (!string.IsNullOrEmpty(databaseName))
                    {
                        // Skipped when databaseName is null or empty; the placeholder then stays
                        // in the script text.
                        script = script.Replace("%RENMETO_DBNAME%", databaseName);
                    }

                    // Doubles each closing bracket so the name stays inside the [ ] delimiters, so
                    // "my]db" becomes [my]]db].
                    var quotedDatabaseName = databaseName == null ? null : databaseName.Replace("]", "]]");

                    // parse the SQL script in chunks delimited by the Go statement, add the chunks to a list
                    var stringBuilder = new StringBuilder();
                    var chunks = new List<string>();
                    var useDatabase = true;

                    // Both CRLF and LF endings split lines, and zero-length lines are dropped.
                    // Batches are rebuilt with AppendLine's line ending, and lines containing only
                    // spaces are kept.
                    foreach (var line in script.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Check to see if the script is "using" a specific database
                        if (line.Trim().ToLower().StartsWith("use ") || line.Trim().ToLower().StartsWith("use\t"))
                        {
                            useDatabase = false;
                        }

                        // The separator must be GO alone on its line, in any case and with any
                        // surrounding whitespace; "GO 5" or "go;" stays in the batch as ordinary
                        // SQL.
                        if (line.Trim().ToLower() == "go")
                        {
                            // For example, with databaseName "Stats" the lines "CREATE TABLE T (A
                            // int)", "GO", "USE master", "SELECT 1", "GO", "SELECT 2" give three
                            // batches. The first is USE [Stats] plus the CREATE TABLE, the second
                            // is "USE master" plus SELECT 1 with no prefix, and the third is USE
                            // [Stats] plus SELECT 2, built from the tail after the loop.
                            if (useDatabase && !string.IsNullOrEmpty(databaseName))
                            {
                                stringBuilder.Insert(0, "USE [" + quotedDatabaseName + "]\r\n");
                            }
                            else
                            {
                                // Turns the prefix back on for the next batch after a batch that
                                // had its own USE line.
                                useDatabase = true;
                            }

                            chunks.Add(stringBuilder.ToString());
                            stringBuilder.Length = 0;
                            // Empties the builder for the next batch; setting capacity to 0 also
                            // releases its buffer.
                            stringBuilder.Capacity = 0;
                        }
                        else
                        {
                            stringBuilder.AppendLine(line);
                        }
                    }

                    // Text after the last GO, or the whole script when it has no GO, forms a final
                    // batch under the same prefix rule. A script that ends with GO adds nothing
                    // here.
                    if (stringBuilder.Length > 0)
                    {
                        if (useDatabase && !string.IsNullOrEmpty(databaseName))
                        {
                            // Make sure it executes in the context of the database we just created.
                            stringBuilder.Insert(0, "USE [" + quotedDatabaseName + "]\r\n");
                        }
                        else
                        {
                            useDatabase = true;
                        }

                        chunks.Add(stringBuilder.ToString());
                    }

                    // execute each of the of the chunks separately
                    foreach (var chunk in chunks)
                    {
                        var command = new SqlCommand();
                        try
                        {
                            command.Connection = conn;
                            command.CommandText = chunk;
                            // Allows 600 seconds per batch, replacing the 30-second SqlCommand
                            // default.
                            command.CommandTimeout = 600;

                            // The first batch opens the connection, and it stays open for the
                            // rest.
                            if (conn.State != ConnectionState.Open)
                            {
                                conn.Open();
                            }

                            // The transaction is created with the first batch and reused for every
                            // later one, so a failure in any batch also rolls back the earlier
                            // ones.
                            if (transactional && transaction == null)
                            {
                                transaction = conn.BeginTransaction();
                            }

                            if (transactional)
                            {
                                command.Transaction = transaction;
                            }

                            command.ExecuteNonQuery();
                        }
                        finally
                        {
                            if (command != null) command.Dispose();
                        }
                    }

                    // commit transaction if using one
                    if (transactional)
                    {
                        transaction.Commit();
                    }
                }
                catch
                {
                    // rollback transaction if using one
                    if (transactional && transaction != null)
                    {
                        transaction.Rollback();
                    }

                    // throw
                    throw;
                }
                finally
                {
                    conn.Close(); // save the connection back to the pool
                }
            }
        }

        /// <summary>
        /// Writes the connection string for one database type into a farm-wide property under
        /// elevated privileges, then drops the cached copy so the next GetConnectionString reads
        /// the new value. A null or empty string only removes the property, which is what
        /// ClearConnectionString relies on.
        /// </summary>
        public static void SaveConnectionString(string connectionString, DatabaseType dbType)
        {
            if (SPContext.Current != null && SPContext.Current.Web != null)
            {
                SPContext.Current.Web.AllowUnsafeUpdates = true;
            }

            // These key strings must match those in GetConnectionString, since the same key names
            // both the farm property and the cache entry.
            var cacheKey = "RenmeTo::StagingDatabaseConnectionString";
            if (dbType == DatabaseType.Warehouse)
            {
                cacheKey = "RenmeTo::WarehouseDatabaseConnectionString";
            }

            SPSecurity.RunWithElevatedPrivileges(
                delegate
                {
                    var farm = SPFarm.Local;

                    // Remove the existing conneciton string.
                    if (farm.Properties.ContainsKey(cacheKey))
                    {
                        // Removing first lets the Add below act as a replace, because adding an
                        // existing key to the property table throws.
                        farm.Properties.Remove(cacheKey);
                    }

                    if (!string.IsNullOrEmpty(connectionString))
                    {
                        farm.Properties.Add(cacheKey, connectionString);
                    }

                    // Persists the property changes to the farm configuration; before this call
                    // they exist only on this object.
                    farm.Update();
                });

            // Only this application domain's cache is cleared, so other processes can keep
            // returning the old string until their 15-minute entry expires.
            if (HttpContext.Current != null)
            {
                var cache = HttpContext.Current.Cache;
                if (cache[cacheKey] != null)
                {
                    cache.Remove(cacheKey);
                }
            }
        }

        /// <summary>
        /// Removes both the farm property and the cached copy by saving a null string.
        /// </summary>
        public static void ClearConnectionString(DatabaseType dbType)
        {
            SaveConnectionString(null, dbType);
        }

        /// <summary>
        /// Returns the connection string for the database type, reading the ASP.NET cache first and
        /// falling back to the farm property under elevated privileges. When the property is
        /// missing or null, it returns an empty string.
        /// </summary>
        public static string GetConnectionString(DatabaseType dbType)
        {
            var cacheKey = "RenmeTo::StagingDatabaseConnectionString";
            if (dbType == DatabaseType.Warehouse)
            {
                cacheKey = "RenmeTo::WarehouseDatabaseConnectionString";
            }

            var connectionString = string.Empty;

            // Check if the value is in the cache.
            if (HttpContext.Current != null)
            {
                var cache = HttpContext.Current.Cache;
                // An empty string is cached as well, so a missing setting keeps returning "" from
                // the cache until the entry expires.
                if (cache[cacheKey] != null)
                {
                    return cache[cacheKey].ToString();
                }
            }

            SPSecurity.RunWithElevatedPrivileges(
                delegate
                {
                    // Grab it from the farm.
                    var farm = SPFarm.Local;
                    if (farm.Properties.ContainsKey(cacheKey) && farm.Properties[cacheKey] != null)
                    {
                        connectionString = farm.Properties[cacheKey].ToString();
                    }

                    // Save it in the cache.
                    if (HttpContext.Current != null)
                    {
                        var cache = HttpContext.Current.Cache;
                        // The entry expires 15 minutes after this read, with no sliding renewal.
                        // Cache.Add leaves an existing entry untouched if another request stored
                        // one first.
                        cache.Add(cacheKey, connectionString, null, DateTime.Now.AddMinutes(15), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
                    }
                });

            return connectionString;
        }

        /// <summary>
        /// Reads the version from the GetVersionInfo stored procedure under elevated privileges and
        /// parses the first row's Version column with the Version constructor; for example,
        /// "10.2.0" gives Build 0 and Revision -1. With no row it returns null; any exception is
        /// logged and gives 0.0.0.0.
        /// </summary>
        public static Version GetDatabaseVersion(Database database)
        {
            try
            {
                Version version = null;

                SPSecurity.RunWithElevatedPrivileges(delegate
                {
                    using (var conn = new SqlConnection(database.SqlConnectionString.ConnectionString))
                    {
                        using (var cmd = new SqlCommand())
                        {
                            conn.Open();
                            cmd.CommandText = "GetVersionInfo";
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.Connection = conn;

                            // ExecuteReader gives cmd a connection from OpenConnection, and with
                            // the base hook the reader closes that connection when this using
                            // block disposes it.
                            using (var versionInfo = database.ExecuteReader(cmd))
                            {
                                if (versionInfo.Read())
                                {
                                    version = new Version(DatabaseUtilities.GetDatabaseString(versionInfo["Version"], false));
                                }
                            }
                        }
                    }
                });

                return version;
            }
            catch (Exception ex)
            {
                LoggingService.LogError(LoggingCategories.Database, "An error occurred trying to query version of database.", ex);
            }

            return new Version(0, 0, 0, 0);
        }

        /// <summary>
        /// Looks up the named script in the assembly's string resources and throws when it is
        /// missing or empty, so callers never receive an empty script.
        /// </summary>
        internal static string GetScriptResource(string scriptName)
        {
            var script = RenmeTo.Properties.Resources.ResourceManager.GetString(scriptName);
            if (string.IsNullOrEmpty(script))
            {
                throw new Exception("Unable to locate " + scriptName);
            }
            return script;
        }

        /// <summary>
        /// Under elevated privileges, passes each content application pool account with a non-empty
        /// user name to AddUser, which grants it access to both databases.
        /// </summary>
        public static void GrantAccessToWebApplications()
        {
            SPSecurity.RunWithElevatedPrivileges(delegate
            {
                foreach (var appPool in SPWebService.ContentService.ApplicationPools)
                {
                    if (!string.IsNullOrEmpty(appPool.Username))
                    {
                        AddUser(appPool.Username);
                    }
                }
            });
        }

        /// <summary>
        /// Grants a Windows login access to the staging database and then the warehouse database. A
        /// database is skipped unless its connection string uses integrated security, and each
        /// connection is disposed after use. A failure on staging stops the method before
        /// warehouse.
        /// </summary>
        public static void AddUser(string loginName)
        {
            // Add the user to the staging database.
            var stagingDb = new Data.StagingDatabase();
            if (stagingDb.SqlConnectionString.IntegratedSecurity)
            {
                using (var conn = stagingDb.OpenConnection())
                {
                    AddUser(conn, loginName);
                }
            }

            // Add the user to the warehouse database.
            var warehouseDb = new Data.WarehouseDatabase();
            if (warehouseDb.SqlConnectionString.IntegratedSecurity)
            {
                using (var conn = warehouseDb.OpenConnection())
                {
                    AddUser(conn, loginName);
                }
            }
        }

        /// <summary>
        /// Makes sure the Windows login exists on the server, creates a database user for it and
        /// adds that user to WSS_Content_Application_Pools. One SqlCommand is shared by every step,
        /// which is why each helper clears its parameters first.
        /// </summary>
        private static void AddUser(SqlConnection connection, string loginName)
        {

            if (string.IsNullOrEmpty(loginName))
                throw new ArgumentNullException("loginName");

            if (connection == null)
                throw new ArgumentNullException("connection");

            using (var sqlcmd = new SqlCommand())
            {
                sqlcmd.Connection = connection;

                // PRE SQL 2012 (This will create the user)
                CreateLoginFromWindows(sqlcmd, loginName);

                // POST SQL 2012 (This will create the user, but more importantly it's safe to call twice)
                CreateLoginFromWindows(sqlcmd, loginName);

                // Create a user in the database with the app pool account as the login
                try
                {
                    CreateUser(sqlcmd, loginName);

                    // Grant the user access to the database
                    AddUserToRole(sqlcmd, loginName, "WSS_Content_Application_Pools");
                }
                catch (SqlException sqlEx)
                {
                    if (sqlEx.Number == 15063)
                    {
                        // OK - User exists with a different name, get the name and grant access
                        sqlcmd.Parameters.Clear();
                        // Finds the user name already mapped to this login in the connection's
                        // database, or an empty string if there is none.
                        var existingName = GetExistingLogin(sqlcmd, loginName, connection.Database);
                        // The comparison is case-insensitive, so "DBO" is skipped too. An empty
                        // name passes this test and makes AddUserToRole throw
                        // ArgumentNullException, which the SqlException handlers do not catch.
                        if (string.Compare(existingName, "dbo", true) != 0)
                        {
                            try
                            {
                                // Grant the user access to the database
                                AddUserToRole(sqlcmd, existingName, "WSS_Content_Application_Pools");
                            }
                            catch (SqlException roleEx)
                            {
                                // Only error 15405 is tolerated; it is logged and the method
                                // returns without the role grant.
                                if (roleEx.Number != 15405)
                                {
                                    // An exception has occurred which we cannot handle here, re-throw
                                    throw;
                                }

                                LoggingService.LogError(LoggingCategories.Database, "Error assigning account to WSS_Content_Application_Pools group.", roleEx);
                            }
                        }

                        // Else, this is the dbo account, just continue (we don't want to try and add dbo)...
                    }
                    else if (sqlEx.Number == 15023)
                    {
                        // OK, user already exists; grant the user access to the database
                        AddUserToRole(sqlcmd, loginName, "WSS_Content_Application_Pools");
                    }
                    else
                    {
                        // An exception has occured which we cannot handle here, re-throw
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Runs CREATE LOGIN ... FROM WINDOWS for the name and ignores only SqlException 15025;
        /// every other error propagates.
        /// </summary>
        private static void CreateLoginFromWindows(SqlCommand command, string loginName)
        {
            if (string.IsNullOrEmpty(loginName))
                throw new ArgumentNullException("loginName");

            if (command == null)
                throw new ArgumentNullException("command");

            try
            {
                command.Parameters.Clear();
                // The name is bracket-quoted with ] doubled, so DOMAIN\pool]x becomes
                // [DOMAIN\pool]]x]. It is not passed as a parameter because CREATE LOGIN takes an
                // identifier.
                command.CommandText = string.Format("CREATE LOGIN [{0}] FROM WINDOWS", loginName.Replace("]", "]]"));
                command.CommandType = CommandType.Text;
                command.ExecuteNonQuery();
            }
            catch (SqlException sqlEx)
            {
                if (sqlEx.Number != 15025)
                {
                    // Unhandled exception
                    throw;
                }
            }
        }

        /// <summary>
        /// Creates a database user with the same bracket quoting; with no FOR LOGIN clause, SQL
        /// Server maps it to the login of the same name. Errors are left to AddUser, which sorts
        /// them by number.
        /// </summary>
        private static void CreateUser(SqlCommand command, string loginName)
        {
            if (string.IsNullOrEmpty(loginName))
                throw new ArgumentNullException("loginName");

            if (command == null)
                throw new ArgumentNullException("command");

            command.Parameters.Clear();
            command.CommandText = string.Format("CREATE USER [{0}]", loginName.Replace("]", "]]"));
            command.CommandType = CommandType.Text;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Calls sp_addrolemember with named parameters, so the order they are added in does not
        /// matter. Any SqlException propagates to AddUser.
        /// </summary>
        private static void AddUserToRole(SqlCommand command, string loginName, string roleName)
        {
            if (string.IsNullOrEmpty(roleName))
                throw new ArgumentNullException("roleName");

            if (string.IsNullOrEmpty(loginName))
                throw new ArgumentNullException("loginName");

            if (command == null)
                throw new ArgumentNullException("command");

            command.Parameters.Clear();
            command.CommandType = CommandType.StoredProcedure;
            var sqlMemberName = new SqlParameter("@membername", loginName);
            var sqlRoleName = new SqlParameter("@rolename", roleName);

            command.Parameters.Add(sqlRoleName);
            command.Parameters.Add(sqlMemberName);
            command.CommandText = "sp_addrolemember";

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Asks sp_helplogins about the login and scans its second result set for the first row
        /// marked User whose database matches, case-insensitively after trimming. It returns that
        /// row's UserName, or an empty string when no row matches, and logs the result either way.
        /// </summary>
        private static string GetExistingLogin(SqlCommand command, string loginName, string databaseName)
        {
            if (command == null)
                throw new ArgumentNullException("command");

            if (string.IsNullOrEmpty(loginName))
                throw new ArgumentNullException("loginName");

            if (string.IsNullOrEmpty(databaseName))
                throw new ArgumentNullException("databaseName");

            command.Parameters.Clear();
            var sqlParam = new SqlParameter("LoginNamePattern", loginName);
            command.Parameters.Add(sqlParam);
            command.CommandText = "sp_helplogins";
            command.CommandType = CommandType.StoredProcedure;
            var result = string.Empty;

            using (var reader = command.ExecuteReader())
            {
                reader.NextResult(); // first row just tells us that this is a SQL Server login
                while (reader.Read())
                {
                    var userOrAlias = reader["UserOrAlias"].ToString().Trim();
                    var databaseMapping = reader["DBName"].ToString().Trim();

                    if (userOrAlias == "User" && databaseMapping.Equals(databaseName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // UserName is returned untrimmed, unlike the two columns used for
                        // matching.
                        result = reader["UserName"].ToString();
                        break;
                    }
                }
            }

            LoggingService.LogMessage(LoggingCategories.Database, string.Format("Returning database username '{0}' for windows login '{1}' in database '{2}'.", result, loginName, databaseName));
            return result;
        }

        /// <summary>
        /// Chooses which farm property and cache key SaveConnectionString and GetConnectionString
        /// use.
        /// </summary>
        public enum DatabaseType
        {
            Staging,
            Warehouse
        }
    }
}
