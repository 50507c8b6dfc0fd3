using ZentaRel.RenmeTo.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;

namespace ZentaRel.RenmeTo.Utilities
{
    public class DatabaseManagement
    {
        /// <summary>
        /// Creates the RenmeTo database inside the SharePoint config database.
        /// </summary>
        /// <param name="databaseName">Database name of the config database</param>
        /// <param name="serverName">Server name where the config database is found</param>
        /// <returns>1 if database was created successfully, 2 if database already existed and 0 if error</returns>
        public static int CreateDatabase(string databaseName, string serverName)
        {
            int returnValue = 0;

            string logFileName;
            string dataFileName;

            Tracer.Custom(LoggingCategories.Database, $"Creating RenmeTo database on {databaseName} on server {serverName}");
            SqlConnection conn = new SqlConnection();

            try
            {
                // The database may not exist yet, so the connection goes to master.
                conn.ConnectionString = WebAppManager.GetDatabaseConnectionString("master", serverName);
                conn.Open();

                // Doubling "]" keeps the name inside the bracketed identifier, so a]b becomes
                // [a]]b]. A null name becomes empty.
                string safeDatabaseName = (databaseName ?? string.Empty).Replace("]", "]]");

                // Finding any one of the three tables counts as existing. A partial install
                // therefore returns 2 and is not completed.
                // The tables are looked for only in a database that exists: a three-part name of a
                // missing database fails.
                SqlCommand databaseExistsCommand = new SqlCommand("select count(*) from sys.databases where name = @name", conn);
                databaseExistsCommand.Parameters.AddWithValue("@name", databaseName ?? string.Empty);
                SqlCommand checkExistingDatabaseCommand = new SqlCommand(string.Format("select count(*) from [{0}].[sys].[tables] where name in ('Content','Configuration','Activity')", safeDatabaseName), conn);

                if (0 < int.Parse(databaseExistsCommand.ExecuteScalar().ToString()) && 0 < int.Parse(checkExistingDatabaseCommand.ExecuteScalar().ToString()))
                {
                    returnValue = 2; //Database already Created.
                }
                else
                {
                    Tracer.Verbose(LoggingCategories.Database, "CreateDatabase: Getting temp folder...");
                    // The path is taken on this machine, but SQL Server resolves FILENAME on its
                    // own host. The folder must therefore exist there.
                    string tempFolder = System.IO.Path.GetTempPath();

                    // Separate GUIDs keep the file names unique across repeated creations.
                    logFileName = $"{tempFolder}RenmeTo_log_{Guid.NewGuid()}.ldf";
                    dataFileName = $"{tempFolder}RenmeTo_data_{Guid.NewGuid()}.mdf";

                    // SIZE and FILEGROWTH without a unit are in megabytes: 100 MB initially,
                    // growing in 1 MB steps. The 90-second timeout replaces the 30-second default.
                    SqlCommand createDatabaseCommand = new SqlCommand($"CREATE DATABASE [{safeDatabaseName}] ON (NAME = [RenmeTo_Data], FILENAME = '{dataFileName.Replace("'", "''")}', SIZE = 100, MAXSIZE = UNLIMITED, FILEGROWTH = 1) LOG ON (NAME = [RenmeTo_Log], FILENAME = '{logFileName.Replace("'", "''")}', SIZE = 100, MAXSIZE = UNLIMITED, FILEGROWTH = 1)", conn)
                    {
                        CommandTimeout = 90
                    };

                    Tracer.Verbose(LoggingCategories.Database, $"CreateDatabase: Creating new database with data file: {dataFileName} and log file: {logFileName}");
                    createDatabaseCommand.ExecuteNonQuery();
                    returnValue = 1;
                }

            }
            catch (Exception ex)
            {
                Tracer.Error(LoggingCategories.Database, $"Error while trying to create database {databaseName} on {serverName}.");
                Tracer.TraceException(ex);
                returnValue = 0;
            }
            finally
            {
                // A failed close also reports 0, even if the database was created.
                try
                {
                    if (conn.State != System.Data.ConnectionState.Closed)
                    {
                        conn.Close();
                    }
                }
                catch
                {
                    returnValue = 0;
                }
            }

            // Logged for every outcome, including errors; the return value tells which outcome
            // occurred.
            Tracer.Info(LoggingCategories.Database, $"Finished! Created RenmeTo database on {databaseName} on server {serverName}");
            return returnValue;
        }

        /// <summary>
        /// Removes the RenmeTo database from the SharePoint config database
        /// </summary>
        /// <param name="databaseName">Database name of the config database</param>
        /// <param name="serverName">Server name of the config database</param>
        public static void DeleteDatabase(string databaseName, string serverName)
        {
            Tracer.Info(LoggingCategories.Database, $"Delete RenmeTo Database from {databaseName} on server {serverName}");

            // Objects are dropped one at a time. The first failure, such as an object that is
            // already gone, stops the remaining drops and is only logged, never thrown.
            try
            {
                string connectionString = WebAppManager.GetDatabaseConnectionString(databaseName, serverName);
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    new SqlCommand("drop procedure dbo.UpdateContent", conn).ExecuteNonQuery();
                    new SqlCommand("drop function dbo.GetValue", conn).ExecuteNonQuery();
                    new SqlCommand("drop table dbo.Content", conn).ExecuteNonQuery();
                    new SqlCommand("drop table dbo.Configuration", conn).ExecuteNonQuery();
                    new SqlCommand("drop table dbo.Activity", conn).ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(LoggingCategories.Database, $"Error while Deleting RenmeTo Database on server {serverName}, database {databaseName}.");
                Tracer.TraceException(ex);
            }
            Tracer.Info(LoggingCategories.Database, $"Finished! Deleted RenmeTo Database from {databaseName} on server {serverName}");
        }
    }
}
