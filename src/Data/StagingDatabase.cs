/*
 * Gives SharePoint code access to the staging SQL database. It keeps one lazily created shared
 * instance built from the staging connection string, opens connections under elevated privileges,
 * creates or refreshes the database from scripts, and caches the database version for five
 * minutes. OpenConnection, IsDatabaseSetup and DatabaseVersion all read the instance that
 * GetDatabase supplies, and DatabaseVersionNumeric takes its number from the DatabaseVersion
 * refresh. One lock object guards all static state. Provisioning and ensuring run the same ordered
 * series of scripts and differ only in the first script and the connection they use.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Data.SqlClient;

namespace ZentaRel.RenmeTo.Data
{
    public class StagingDatabase : Database
    {
        /// <summary>
        /// Guards _current and the cached version fields. C# locks are re-entrant, so
        /// DatabaseVersionNumeric can read DatabaseVersion while it already holds this lock.
        /// </summary>
        static object _lock;
        /// <summary>
        /// Time after which the cached version is read again; starting at DateTime.MinValue makes
        /// the first read query the database.
        /// </summary>
        static DateTime _expires;
        static Version _dbVersion;
        /// <summary>
        /// -1 means no number has been computed yet, and 0 is set after a failed version lookup.
        /// </summary>
        static int _dbVersionNumber;
        static StagingDatabase _current;
        public static Version ExpectedVersion;

        static StagingDatabase()
        {
            _current = null;
            ExpectedVersion = new Version(1, 1, 0, 0);
            _lock = new object();
            _expires = DateTime.MinValue;
            _dbVersion = new Version(0, 0, 0, 0);
            _dbVersionNumber = -1;
        }

        public StagingDatabase()
            : base()
        {
            // The connection string comes from the base class lookup for the staging type and may
            // be empty, which GetDatabase treats as not yet configured.
            this.SqlConnectionString = new System.Data.SqlClient.SqlConnectionStringBuilder(GetConnectionString(DatabaseType.Staging));
        }

        internal override System.Data.SqlClient.SqlConnection OpenConnection()
        {
            SqlConnection cn = null;
            // The delegate runs under elevated privileges and assigns the captured cn. It uses the
            // shared instance's connection string rather than this instance's, and any failure is
            // rethrown wrapped with a staging-specific message.
            Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                try
                {
                    cn = OpenConnectionInternal(GetDatabase().SqlConnectionString.ConnectionString);
                }
                catch (Exception ex)
                {
                    throw new Exception("An error occurred opening the staging database.", ex);
                }
            });
            return cn;
        }

        /// <summary>
        /// Obtains a reference to the current staging database.
        /// </summary>
        /// <returns>A reference to the staging database.</returns>
        public static Database GetDatabase()
        {
            lock (_lock)
            {
                // A new instance is built when none exists or when the cached one has an empty
                // connection string, so a connection string configured later is picked up on the
                // next call.
                if (_current == null || String.IsNullOrEmpty(_current.SqlConnectionString.ConnectionString))
                {
                    _current = new StagingDatabase();
                }
            }
            return _current;
        }


        /// <summary>
        /// Create the staging database or upgrade an existing one.
        /// </summary>
        /// <param name="connectionString">Connection for the new database.</param>
        public static void ProvisionAnalyticsStagingDatabase(string connectionString)
        {
            SPDatabaseParameters dbp = SPDatabaseParameters.FromConnectionString(connectionString, SPDatabaseParameterOptions.None);
            SqlConnectionStringBuilder csb = new System.Data.SqlClient.SqlConnectionStringBuilder(connectionString);
            // Scripts run against master with no failover partner because the target database may
            // not exist yet; the target name from dbp.Database is passed separately.
            csb.InitialCatalog = "master";
            csb.FailoverPartner = string.Empty;
            Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate ()
            {

                ExecuteDbScript(csb.ConnectionString, dbp.Database, GetScriptResource("create_db"), false); // New databases need to be created
                ExecuteDbScript(csb.ConnectionString, dbp.Database, GetScriptResource("staging_schema"), true);
                ExecuteDbScript(csb.ConnectionString, dbp.Database, GetScriptResource("staging_procs"), true);
                ExecuteDbScript(csb.ConnectionString, dbp.Database, GetScriptResource("staging_grant_access"), true);
                ExecuteDbScript(csb.ConnectionString, dbp.Database, GetScriptResource("staging_populate_data"), true);
                ExecuteDbScript(csb.ConnectionString, dbp.Database, GetScriptResource("staging_upgrade_1_1_0_0"), true);

            });

        }

        /// <summary>
        /// Ensures the schema, procedures, access and data of an existing staging database.
        /// </summary>
        /// <param name="connectionString">Connection for the database.</param>
        public static void EnsureAnalyticsStagingDatabases(string connectionString)
        {
            SPDatabaseParameters dbp = SPDatabaseParameters.FromConnectionString(connectionString, SPDatabaseParameterOptions.None);
            Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate ()
            {

                // Unlike provisioning, this uses the given connection string unchanged and starts
                // with create_pool_group instead of create_db; the remaining scripts follow in the
                // same order.
                ExecuteDbScript(connectionString, dbp.Database, GetScriptResource("create_pool_group"), false);
                ExecuteDbScript(connectionString, dbp.Database, GetScriptResource("staging_schema"), true);
                ExecuteDbScript(connectionString, dbp.Database, GetScriptResource("staging_procs"), true);
                ExecuteDbScript(connectionString, dbp.Database, GetScriptResource("staging_grant_access"), true);
                ExecuteDbScript(connectionString, dbp.Database, GetScriptResource("staging_populate_data"), true);
                ExecuteDbScript(connectionString, dbp.Database, GetScriptResource("staging_upgrade_1_1_0_0"), true);

            });
        }




        /// <summary>
        /// Is the database provisioned with a connection.
        /// </summary>
        public static bool IsDatabaseSetup
        {
            get
            {
                // True once the shared instance's connection string names a server in DataSource;
                // no connection is attempted.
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
                    // Refreshes when nothing is cached, when the cached major version is 0 (the
                    // initial value or a failed lookup), or after the five-minute expiry, so after
                    // a failed lookup every read retries.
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
        /// This is a numeric version of the database, all version parts smooshed into a number, e.g. 1100 for version 1.1.0.0
        /// </summary>
        internal static int DatabaseVersionNumeric
        {
            get
            {
                lock (_lock)
                {
                    // The value is -1 only before the first refresh. After that the number is
                    // reused until the shared expiry passes, and then reading DatabaseVersion
                    // refreshes both values together.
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
