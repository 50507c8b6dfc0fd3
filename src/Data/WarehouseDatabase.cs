/*
 * Gives SharePoint code access to the warehouse SQL database. A single shared instance is created
 * lazily from the warehouse connection string, connections are opened under elevated privileges,
 * the database is built or refreshed by running embedded scripts in order, and its version is
 * cached for five minutes. GetDatabase is the common source for OpenConnection, IsDatabaseSetup
 * and DatabaseVersion, and DatabaseVersionNumeric relies on the DatabaseVersion refresh to fill
 * its number. All static fields share one lock.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Data.SqlClient;

namespace ZentaRel.RenmeTo.Data
{
    public class WarehouseDatabase : Database
    {
        /// <summary>
        /// One lock protects the shared instance and both cached version values. Because the lock
        /// is re-entrant, DatabaseVersionNumeric may call into DatabaseVersion while holding it.
        /// </summary>
        static object _lock;
        /// <summary>
        /// Expiry of the cached version; DateTime.MinValue forces a database query on the first
        /// read.
        /// </summary>
        static DateTime _expires;
        static Version _dbVersion;
        /// <summary>
        /// Sentinel -1 marks that no number has been derived yet; a failed lookup sets 0.
        /// </summary>
        static int _dbVersionNumber;
        static WarehouseDatabase _current;
        public static Version ExpectedVersion;

        static WarehouseDatabase()
        {
            _current = null;
            ExpectedVersion = new Version(1, 2, 0, 0);
            _lock = new object();
            _expires = DateTime.MinValue;
            _dbVersion = new Version(0, 0, 0, 0);
            _dbVersionNumber = -1;
        }

        public WarehouseDatabase()
            : base()
        {
            // Takes the warehouse connection string from the base class lookup. An empty result is
            // treated by GetDatabase as unconfigured and causes a rebuild on the next call.
            this.SqlConnectionString = new System.Data.SqlClient.SqlConnectionStringBuilder(GetConnectionString(DatabaseType.Warehouse));
        }

        internal override System.Data.SqlClient.SqlConnection OpenConnection()
        {
            SqlConnection cn = null;
            // The captured cn is filled inside the elevated delegate from the shared instance's
            // connection string, not from this object's. Open failures surface as an exception
            // carrying a warehouse-specific message with the original as inner exception.
            Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                try
                {
                    cn = OpenConnectionInternal(GetDatabase().SqlConnectionString.ConnectionString);
                }
                catch (Exception ex)
                {
                    throw new Exception("An error occurred opening the warehouse database.", ex);
                }
            });
            return cn;
        }

        /// <summary>
        /// Obtains a reference to the current warehouse database.
        /// </summary>
        /// <returns>A reference to the warehouse database.</returns>
        public static Database GetDatabase()
        {
            lock (_lock)
            {
                // Rebuilds when nothing is cached or when the cached connection string is empty,
                // so a connection string that becomes available later replaces an unconfigured
                // instance.
                if (_current == null || String.IsNullOrEmpty(_current.SqlConnectionString.ConnectionString))
                {
                    _current = new WarehouseDatabase();
                }
            }
            return _current;
        }


        /// <summary>
        /// Create the warehouse database or upgrade an existing one.
        /// </summary>
        /// <param name="connectionString">Connection for the new database.</param>
        public static void ProvisionAnalyticsWarehouseDatabase(string connectionString)
        {
            SPDatabaseParameters dbp = SPDatabaseParameters.FromConnectionString(connectionString, SPDatabaseParameterOptions.None);
            SqlConnectionStringBuilder csb = new System.Data.SqlClient.SqlConnectionStringBuilder(connectionString);
            // Connects to master with the failover partner cleared because the target database may
            // not exist yet; dbp.Database carries the target name to each script.
            csb.InitialCatalog = "master";
            csb.FailoverPartner = string.Empty;
            Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate ()
            {

                ExecuteDbScript(csb.ConnectionString, dbp.Database, GetScriptResource("create_db"), false); // New databases need to be created
                ExecuteDbScript(csb.ConnectionString, dbp.Database, GetScriptResource("warehouse_schema"), true);
                ExecuteDbScript(csb.ConnectionString, dbp.Database, GetScriptResource("warehouse_procs"), true);
                ExecuteDbScript(csb.ConnectionString, dbp.Database, GetScriptResource("warehouse_grant_access"), true);
                ExecuteDbScript(csb.ConnectionString, dbp.Database, GetScriptResource("warehouse_populate_data"), true);
                ExecuteDbScript(csb.ConnectionString, dbp.Database, GetScriptResource("warehouse_upgrade_1_1_0_0"), true);
                ExecuteDbScript(csb.ConnectionString, dbp.Database, GetScriptResource("warehouse_upgrade_1_2_0_0"), true);

            });

        }

        /// <summary>
        /// Ensures the schema, procedures, access and data of an existing warehouse database.
        /// </summary>
        /// <param name="connectionString">Connection for the database.</param>
        public static void EnsureAnalyticsWarehouseDatabases(string connectionString)
        {
            SPDatabaseParameters dbp = SPDatabaseParameters.FromConnectionString(connectionString, SPDatabaseParameterOptions.None);
            Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate ()
            {

                // Keeps the caller's connection string as it is and starts with create_pool_group
                // rather than create_db, then applies the same scripts in the same order,
                // including both upgrades.
                ExecuteDbScript(connectionString, dbp.Database, GetScriptResource("create_pool_group"), false);
                ExecuteDbScript(connectionString, dbp.Database, GetScriptResource("warehouse_schema"), true);
                ExecuteDbScript(connectionString, dbp.Database, GetScriptResource("warehouse_procs"), true);
                ExecuteDbScript(connectionString, dbp.Database, GetScriptResource("warehouse_grant_access"), true);
                ExecuteDbScript(connectionString, dbp.Database, GetScriptResource("warehouse_populate_data"), true);
                ExecuteDbScript(connectionString, dbp.Database, GetScriptResource("warehouse_upgrade_1_1_0_0"), true);
                ExecuteDbScript(connectionString, dbp.Database, GetScriptResource("warehouse_upgrade_1_2_0_0"), true);

            });
        }




        /// <summary>
        /// Is the database provisioned with a connection.
        /// </summary>
        public static bool IsDatabaseSetup
        {
            get
            {
                // Only checks that the shared connection string has a non-empty DataSource; the
                // server itself is not contacted.
                return !String.IsNullOrEmpty(GetDatabase().SqlConnectionString.DataSource);
            }
        }

        /// <summary>
        /// Checks the version of the database
        /// </summary>
        public static Version DatabaseVersion
        {
            get
            {
                lock (_lock)
                {
                    // Queries again if the cache is empty, if the major version is 0 (the starting
                    // value or the result of a failed lookup) or if five minutes have passed. A
                    // failing database therefore gets queried on every read.
                    if (_dbVersion == null || _dbVersion.Major == 0 || _expires < DateTime.UtcNow)
                    {
                        Database db = GetDatabase();
                        _dbVersion = new Version(0, 0, 0, 0);
                        try { _dbVersion = GetDatabaseVersion(db); } catch { _dbVersionNumber = 0; }
                        try { _dbVersionNumber = Int32.Parse(_dbVersion.ToString().Replace(".", string.Empty)); } catch { }
                        _expires = DateTime.UtcNow.AddMinutes(5);
                    }
                    return _dbVersion;
                }
            }
        }

        /// <summary>
        /// This is a numeric version of the database, all version parts smooshed into a number, e.g. 1200 for version 1.2.0.0
        /// </summary>
        internal static int DatabaseVersionNumeric
        {
            get
            {
                lock (_lock)
                {
                    // Triggers a refresh through DatabaseVersion before the first computation or
                    // once the shared expiry has passed; otherwise the cached number is returned
                    // as is.
                    if (_dbVersionNumber == -1 || _expires < DateTime.UtcNow)
                    {
                        _ = DatabaseVersion;
                    }
                    return _dbVersionNumber;

                }
            }
        }
    }
}
