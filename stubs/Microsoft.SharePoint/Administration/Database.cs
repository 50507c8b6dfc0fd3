// Stand-in for SharePoint's database parameter objects (Microsoft.SharePoint.Administration, called members
// only); not Microsoft's code. They talk to SQL Server through SqlClient, as SharePoint does.
using System;
using System.Data.SqlClient;

namespace Microsoft.SharePoint.Administration
{
    public enum SPDatabaseParameterOptions { None = 0, GenerateUniqueName = 1 }

    public enum SPDatabaseValidation { All = 1, Server = 2 }

    public class SPDatabaseParameters
    {
        public string Database { get; private set; }
        public string Server { get; private set; }
        public string Username { get; private set; }
        public string Password { get; private set; }
        public string FailoverPartner { get; private set; }

        /// <summary>
        /// The options argument is ignored here, so GenerateUniqueName leaves the database name as
        /// given, unlike SharePoint, which makes the name unique by appending a GUID to it.
        /// </summary>
        public static SPDatabaseParameters CreateParameters(string database, string server, string username, string password, string failoverPartner, SPDatabaseParameterOptions options) =>
            new SPDatabaseParameters { Database = database, Server = server, Username = username, Password = password, FailoverPartner = failoverPartner };

        public static SPDatabaseParameters FromConnectionString(string connectionString, SPDatabaseParameterOptions options)
        {
            var b = new SqlConnectionStringBuilder(connectionString);
            return CreateParameters(b.InitialCatalog, b.DataSource, b.IntegratedSecurity ? null : b.UserID,
                b.IntegratedSecurity ? null : b.Password, string.IsNullOrEmpty(b.FailoverPartner) ? null : b.FailoverPartner, options);
        }

        internal string ConnectionString(string database)
        {
            var b = new SqlConnectionStringBuilder { DataSource = Server, InitialCatalog = database, ConnectTimeout = 15 };
            if (string.IsNullOrEmpty(Username)) b.IntegratedSecurity = true;
            else { b.UserID = Username; b.Password = Password; }
            if (!string.IsNullOrEmpty(FailoverPartner)) b.FailoverPartner = FailoverPartner;
            return b.ConnectionString;
        }

        // Server: the server answers; All: also the name is usable and no such database exists yet.
        public void Validate(SPDatabaseValidation validation)
        {
            if (string.IsNullOrWhiteSpace(Server)) throw new SPException("A database server name is required.");
            if (validation == SPDatabaseValidation.All && string.IsNullOrWhiteSpace(Database)) throw new SPException("A database name is required.");
            try
            {
                using (var connection = new SqlConnection(ConnectionString("master"))) connection.Open();
            }
            catch (Exception e)
            {
                throw new SPException($"Cannot connect to database server \"{Server}\": {e.Message}", e);
            }
            if (validation == SPDatabaseValidation.All && new SPDatabase(this).Exists)
            {
                throw new SPException($"The database \"{Database}\" already exists on \"{Server}\".");
            }
        }
    }

    public class SPDatabase : SPPersistedObject
    {
        readonly SPDatabaseParameters parameters;

        public SPDatabase(SPDatabaseParameters parameters) : base(parameters.Database, null)
        {
            this.parameters = parameters;
            if (!string.IsNullOrEmpty(parameters.FailoverPartner)) FailoverServer = new SPServer(parameters.FailoverPartner);
        }

        public string DatabaseConnectionString => parameters.ConnectionString(parameters.Database);
        public SPServer FailoverServer { get; }
        public string Username => parameters.Username;
        public string Password => parameters.Password;

        // Asks the server; a server that cannot be reached has no such database.
        public bool Exists
        {
            get
            {
                try
                {
                    using (var connection = new SqlConnection(parameters.ConnectionString("master")))
                    using (var command = new SqlCommand("SELECT COUNT(*) FROM sys.databases WHERE name = @name", connection))
                    {
                        command.Parameters.AddWithValue("@name", parameters.Database ?? "");
                        connection.Open();
                        return (int)command.ExecuteScalar() > 0;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
    }
}
