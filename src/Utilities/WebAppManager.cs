using System.Data.SqlClient;
using Microsoft.Win32;

namespace ZentaRel.RenmeTo.Utilities
{
    /// <summary>
    /// The resource files the configuration-database helpers read from; Application is the product's own.
    /// </summary>
    public enum RessourceFileName
    {
        Application
    }

    /// <summary>
    /// Connection strings and strings for the configuration-database helpers. Their tables live in the
    /// farm's configuration database, whose connection string SharePoint keeps under its ConfigDB registry key.
    /// </summary>
    internal static class WebAppManager
    {
        private const string ConfigDbKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\16.0\Secure\ConfigDB";

        public static string GetRenmeToDatabaseConnectionString()
        {
            return (string)Registry.GetValue(ConfigDbKey, "dsn", null);
        }

        public static string GetDatabaseConnectionString(string databaseName, string serverName)
        {
            return new SqlConnectionStringBuilder { DataSource = serverName, InitialCatalog = databaseName, IntegratedSecurity = true }.ConnectionString;
        }

        public static string GetResourceString(RessourceFileName file, string key)
        {
            return GeneralUtilities.GetResourceString(key);
        }
    }
}
