// Stand-in for SQL Server's engine (the in-memory databases behind TdsListener); not Microsoft's code. It runs the
// statements that RenmeTo sends: the batches of its scripts (src/Properties/Sql) as Database.ExecuteDbScript sends
// them, the statements of Database and of the SharePoint stand-in, and each stored procedure that the product's C#
// calls, done here over in-memory tables as its T-SQL in staging_procs.sql and warehouse_procs.sql does. A procedure
// can be called once a script created it (its parameters are read from the CREATE PROCEDURE text); a statement it
// does not know is answered with a SQL error, as a server would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServer
{
    /// <summary>A SQL error: the number and message that the server sends in its ERROR token.</summary>
    public class SqlError : Exception
    {
        public readonly int Number;
        public readonly byte Class;

        public SqlError(int number, string message, byte severity = 16) : base(message)
        {
            Number = number;
            Class = severity;
        }
    }

    public class Column
    {
        public string Name, Type;
        public bool Identity;
    }

    /// <summary>What one statement answers: rows under columns, or (Columns null) only a count of rows.</summary>
    public class Result
    {
        public List<Column> Columns;
        public List<object[]> Rows = new List<object[]>();
        public long? Count;
    }

    public class Table
    {
        public List<Column> Columns = new List<Column>();
        public List<object[]> Rows = new List<object[]>();
        public long NextIdentity = 1;

        public int Index(string column) => Columns.FindIndex(c => c.Name.Equals(column, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Clone copies NextIdentity, so a rollback also winds the identity counter back. SQL
        /// Server does not roll back identity values, so a rolled-back insert there leaves a gap.
        /// </summary>
        public Table Clone() => new Table { Columns = Columns, Rows = Rows.Select(r => (object[])r.Clone()).ToList(), NextIdentity = NextIdentity };
    }

    /// <summary>A procedure or function that a script created: its kind (P, TF) and declared parameters.</summary>
    public class Routine
    {
        public string Kind;
        public List<Tuple<string, string, object>> Parameters = new List<Tuple<string, string, object>>(); // name, type, default (Missing: none)
    }

    public class Db
    {
        public string Name;
        public Dictionary<string, Table> Tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, Routine> Routines = new Dictionary<string, Routine>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, List<string>> Roles = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase); // role: members
        public Dictionary<string, string> Users = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // user: login

        public Db Clone() => new Db
        {
            Name = Name, Routines = new Dictionary<string, Routine>(Routines, StringComparer.OrdinalIgnoreCase),
            Tables = Tables.ToDictionary(t => t.Key, t => t.Value.Clone(), StringComparer.OrdinalIgnoreCase),
            Roles = Roles.ToDictionary(r => r.Key, r => r.Value.ToList(), StringComparer.OrdinalIgnoreCase),
            Users = new Dictionary<string, string>(Users, StringComparer.OrdinalIgnoreCase),
        };

        public Table Table(string name) =>
            Tables.TryGetValue(name, out var table) ? table : throw new SqlError(208, $"Invalid object name 'dbo.{name}'.");
    }

    /// <summary>One connection's state: its database and, inside a transaction, the databases as they were at its start.</summary>
    public class Session
    {
        public string Database, LoginDatabase;
        public Dictionary<string, Db> Saved;
    }

    public class Engine
    {
        public static readonly object Missing = new object();
        private const string Name = @"(?:\[(?:[^\]]|\]\])+\]|\w+)", Text = @"N'(?:[^']|'')*'";
        private const string Parens = @"\((?>[^()]+|\((?<d>)|\)(?<-d>))*(?(d)(?!))\)";

        private Dictionary<string, Db> databases = new Dictionary<string, Db>(StringComparer.OrdinalIgnoreCase) { ["master"] = new Db { Name = "master" } };
        private readonly Dictionary<string, string> logins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // SQL logins: password
        private readonly HashSet<string> windowsLogins = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private long transactions;

        /// <summary>The server with one SQL authentication login, its administrator.</summary>
        public Engine(string login, string password) => logins[login] = password;

        public string ServerName => "RENMETO-SQL";

        public Session Login(string login, string password, string database)
        {
            lock (this)
            {
                // Only SQL logins are checked, so a login made by CREATE LOGIN ... FROM WINDOWS
                // cannot connect. With no database named, the session starts in master rather than
                // in the login's default database, as SQL Server would.
                if (!logins.TryGetValue(login ?? "", out var expected) || expected != password)
                    throw new SqlError(18456, $"Login failed for user '{login}'.", 14);
                database = string.IsNullOrEmpty(database) ? "master" : database;
                if (!databases.ContainsKey(database))
                    throw new SqlError(4060, $"Cannot open database \"{database}\" requested by the login. The login failed.", 11);
                return new Session { Database = database, LoginDatabase = database };
            }
        }

        public long Begin(Session session)
        {
            lock (this)
            {
                // A second Begin on the same session replaces the saved copy, so a rollback
                // returns only to that second start. SQL Server nests the transaction and rolls
                // back to the outermost one.
                session.Saved = databases.ToDictionary(d => d.Key, d => d.Value.Clone(), StringComparer.OrdinalIgnoreCase);
                return ++transactions;
            }
        }

        public void End(Session session, bool commit)
        {
            lock (this)
            {
                // A rollback puts back the whole server as it was at Begin, so work that other
                // sessions did in between is undone too. SQL Server undoes only this transaction's
                // own changes.
                if (!commit && session.Saved != null)
                    databases = session.Saved;
                session.Saved = null;
            }
        }

        private Db Current(Session session) => databases[session.Database];

        private static string Unquote(string name) =>
            name.StartsWith("[") ? name.Substring(1, name.Length - 2).Replace("]]", "]") : name.StartsWith("N'") ? name.Substring(2, name.Length - 3).Replace("''", "'") : name;

        /// <summary>Runs a batch (SQL text), with its parameters when it came through sp_executesql.</summary>
        public List<Result> Execute(Session session, string batch, Dictionary<string, object> parameters = null)
        {
            lock (this)
            {
                var results = new List<Result>();
                string text = StripComments(batch);
                int position = 0;
                bool skip = false;
                while (true)
                {
                    var blank = new Regex(@"\G[\s;]*").Match(text, position);
                    position = blank.Index + blank.Length;
                    if (position >= text.Length)
                        return results;
                    var condition = new Regex(@"\GIF\s+(NOT\s+EXISTS\s*\(\s*SELECT\s+\*\s+FROM\s+dbo\.(?<t>\w+)\s*\)|(?<f>DB_ID|DATABASE_PRINCIPAL_ID|OBJECT_ID)\((?<a>" + Text + @")(?:,\s*(?<k>" + Text + @"))?\)\s+IS\s+(?<not>NOT\s+)?NULL)", RegexOptions.IgnoreCase).Match(text, position);
                    if (condition.Success)
                    {
                        skip = !Test(session, condition);
                        position += condition.Length;
                        continue;
                    }
                    var statement = statements.Select(s => Tuple.Create(s.Item1.Match(text, position), s.Item2)).FirstOrDefault(s => s.Item1.Success);
                    if (statement == null)
                        throw new SqlError(102, $"Incorrect syntax near '{new Regex(@"\S+").Match(text, position).Value}'.", 15);
                    if (!skip)
                    {
                        var result = statement.Item2(this, session, statement.Item1, parameters);
                        if (result != null)
                            results.Add(result);
                    }
                    skip = false;
                    position += statement.Item1.Length;
                }
            }
        }

        // Drops -- comments outside string literals.
        private static string StripComments(string text)
        {
            var output = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\'')
                    quoted = !quoted;
                else if (!quoted && text[i] == '-' && i + 1 < text.Length && text[i + 1] == '-')
                {
                    while (i < text.Length && text[i] != '\n')
                        i++;
                }
                if (i < text.Length)
                    output.Append(text[i]);
            }
            return output.ToString();
        }

        private bool Test(Session session, Match condition)
        {
            var db = Current(session);
            if (condition.Groups["t"].Success)
                return db.Table(condition.Groups["t"].Value).Rows.Count == 0;
            string argument = Unquote(condition.Groups["a"].Value);
            bool exists;
            switch (condition.Groups["f"].Value.ToUpperInvariant())
            {
                case "DB_ID": exists = databases.ContainsKey(argument); break;
                case "DATABASE_PRINCIPAL_ID": exists = db.Roles.ContainsKey(argument) || db.Users.ContainsKey(argument); break;
                default:
                    string name = argument.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase) ? argument.Substring(4) : argument;
                    string kind = condition.Groups["k"].Success ? Unquote(condition.Groups["k"].Value) : null;
                    exists = kind == "U" ? db.Tables.ContainsKey(name) : db.Routines.TryGetValue(name, out var routine) && (kind == null || routine.Kind == kind);
                    break;
            }
            return exists == condition.Groups["not"].Success;
        }

        private delegate Result Statement(Engine engine, Session session, Match match, Dictionary<string, object> parameters);

        private static Tuple<Regex, Statement> S(string pattern, Statement run) =>
            Tuple.Create(new Regex(@"\G" + pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline), run);

        private static readonly List<Tuple<Regex, Statement>> statements = new List<Tuple<Regex, Statement>>
        {
            S(@"USE\s+(?<n>" + Name + ")", (e, s, m, p) =>
            {
                string name = Unquote(m.Groups["n"].Value);
                if (!e.databases.ContainsKey(name))
                    throw new SqlError(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
                s.Database = name;
                return null;
            }),
            S(@"CREATE\s+DATABASE\s+(?<n>" + Name + ")", (e, s, m, p) =>
            {
                string name = Unquote(m.Groups["n"].Value);
                if (e.databases.ContainsKey(name))
                    throw new SqlError(1801, $"Database '{name}' already exists. Choose a different database name.");
                e.databases[name] = new Db { Name = name };
                return null;
            }),
            S(@"CREATE\s+ROLE\s+(?<n>" + Name + @")\s+AUTHORIZATION\s+" + Name, (e, s, m, p) =>
            {
                // An existing role of the same name is replaced by an empty one without error,
                // where SQL Server refuses with error 15023.
                e.Current(s).Roles[Unquote(m.Groups["n"].Value)] = new List<string>();
                return null;
            }),
            S(@"GRANT\s+EXECUTE\s+ON\s+SCHEMA::dbo\s+TO\s+(?<n>" + Name + ")", (e, s, m, p) =>
            {
                string name = Unquote(m.Groups["n"].Value);
                // The grant is only checked here, not recorded, so no permission is kept or
                // enforced afterwards.
                if (!e.Current(s).Roles.ContainsKey(name) && !e.Current(s).Users.ContainsKey(name))
                    throw new SqlError(15151, $"Cannot find the user '{name}', because it does not exist or you do not have permission.");
                return null;
            }),
            S(@"CREATE\s+TABLE\s+dbo\.(?<n>\w+)\s*(?<c>" + Parens + ")", (e, s, m, p) =>
            {
                var db = e.Current(s);
                string name = m.Groups["n"].Value;
                if (db.Tables.ContainsKey(name))
                    throw new SqlError(2714, $"There is already an object named '{name}' in the database.");
                var table = new Table();
                string body = m.Groups["c"].Value;
                foreach (Match column in new Regex(@"(?:^\(|,)\s*(?<n>" + Name + @")\s+(?<t>\w+)(?<r>(?:" + Parens + "|[^,()])*)").Matches(body))
                {
                    // Only each column's name, type and whether it has IDENTITY are kept.
                    // Constraints, defaults, NULL rules, indexes and the IDENTITY seed and
                    // increment have no effect here.
                    if (!Regex.IsMatch(column.Groups["n"].Value, "^(CONSTRAINT|INDEX)$", RegexOptions.IgnoreCase))
                        table.Columns.Add(new Column { Name = Unquote(column.Groups["n"].Value), Type = column.Groups["t"].Value.ToLowerInvariant(), Identity = column.Groups["r"].Value.ToUpperInvariant().Contains("IDENTITY") });
                }
                db.Tables[name] = table;
                return null;
            }),
            S(@"INSERT\s+(?:INTO\s+)?dbo\.(?<n>\w+)\s*\((?<c>[^)]*)\)\s*VALUES\s*\((?<v>(?:" + Text + @"|[^')])*)\)", (e, s, m, p) =>
            {
                var table = e.Current(s).Table(m.Groups["n"].Value);
                var values = Regex.Matches(m.Groups["v"].Value, Text + @"|-?\d+").Cast<Match>().Select(v => (object)Unquote(v.Value));
                Procedures.Insert(table, m.Groups["c"].Value.Split(',').Select(c => Unquote(c.Trim())).Zip(values, Tuple.Create).ToDictionary(v => v.Item1, v => v.Item2));
                return new Result { Count = 1 };
            }),
            S(@"UPDATE\s+dbo\.(?<n>\w+)\s+SET\s+(?<c>\w+)\s*=\s*(?<v>" + Text + @")\s+WHERE\s+(?<w>\w+)\s*(?:=\s*(?<x>" + Text + @")|IN\s*\((?:\s*(?<x>" + Text + @")\s*,?)+\))", (e, s, m, p) =>
            {
                var table = e.Current(s).Table(m.Groups["n"].Value);
                int set = table.Index(m.Groups["c"].Value), where = table.Index(m.Groups["w"].Value);
                var matches = m.Groups["x"].Captures.Cast<Capture>().Select(c => Unquote(c.Value)).ToList();
                var rows = table.Rows.Where(r => matches.Contains(r[where] as string)).ToList();
                rows.ForEach(r => r[set] = Unquote(m.Groups["v"].Value));
                return new Result { Count = rows.Count };
            }),
            S(@"DROP\s+(?:PROCEDURE|FUNCTION)\s+dbo\.(?<n>\w+)", (e, s, m, p) =>
            {
                if (!e.Current(s).Routines.Remove(m.Groups["n"].Value))
                    throw new SqlError(3701, $"Cannot drop the procedure 'dbo.{m.Groups["n"].Value}', because it does not exist or you do not have permission.", 11);
                return null;
            }),
            S(@"EXEC(?:UTE)?\s*\(\s*(?<t>" + Text + @")\s*\)", (e, s, m, p) =>
            {
                // The inner batch's result sets are dropped here, while SQL Server sends them to
                // the client.
                e.Execute(s, Unquote(m.Groups["t"].Value));
                return null;
            }),
            // CREATE PROCEDURE and CREATE FUNCTION take the rest of their batch; the stand-in keeps their parameters.
            S(@"CREATE\s+(?<k>PROCEDURE|FUNCTION)\s+dbo\.(?<n>\w+)(?<p>.*?)(?:\bRETURNS\b.*?)?\bAS\b.*", (e, s, m, p) =>
            {
                // Only the parameter list is kept. The body after AS is never run: Call hands the
                // procedure by name to Procedures.Run instead.
                var db = e.Current(s);
                string name = m.Groups["n"].Value;
                if (db.Routines.ContainsKey(name))
                    throw new SqlError(2714, $"There is already an object named '{name}' in the database.");
                var routine = new Routine { Kind = m.Groups["k"].Value.ToUpperInvariant() == "PROCEDURE" ? "P" : "TF" };
                foreach (Match parameter in Regex.Matches(m.Groups["p"].Value, @"@(?<n>\w+)\s+(?<t>\w+)(?:\s*\([^)]*\))?(?:\s*=\s*(?<d>NULL|-?\d+|" + Text + "))?", RegexOptions.IgnoreCase))
                {
                    string value = parameter.Groups["d"].Value;
                    routine.Parameters.Add(Tuple.Create(parameter.Groups["n"].Value, parameter.Groups["t"].Value.ToLowerInvariant(),
                        !parameter.Groups["d"].Success ? Missing : value.ToUpperInvariant() == "NULL" ? null : Unquote(value)));
                }
                db.Routines[name] = routine;
                return null;
            }),
            // The SharePoint stand-in's question whether a database exists.
            S(@"SELECT\s+COUNT\(\*\)\s+FROM\s+sys\.databases\s+WHERE\s+name\s*=\s*@(?<p>\w+)", (e, s, m, p) =>
                new Result { Columns = new List<Column> { new Column { Name = "", Type = "int" } }, Rows = { new object[] { e.databases.ContainsKey(Value(p, m.Groups["p"].Value) as string ?? "") ? 1 : 0 } }, Count = 1 }),
            // Database.AddUser's statements (Windows logins, so only reached with integrated security).
            S(@"CREATE\s+LOGIN\s+(?<n>" + Name + @")\s+FROM\s+WINDOWS", (e, s, m, p) =>
            {
                string name = Unquote(m.Groups["n"].Value);
                // The name is not looked up in Windows, so any name is accepted. SQL Server
                // refuses a name that Windows cannot resolve.
                if (!e.windowsLogins.Add(name))
                    throw new SqlError(15025, $"The server principal '{name}' already exists.");
                return null;
            }),
            S(@"CREATE\s+USER\s+(?<n>" + Name + ")", (e, s, m, p) =>
            {
                string name = Unquote(m.Groups["n"].Value);
                var db = e.Current(s);
                // The user is mapped to a login of its own name whether or not that login exists.
                // SQL Server needs such a login when none is named.
                if (db.Users.ContainsKey(name))
                    throw new SqlError(15023, $"User, group, or role '{name}' already exists in the current database.");
                db.Users[name] = name;
                return null;
            }),
        };

        private static object Value(Dictionary<string, object> parameters, string name)
        {
            if (parameters == null || !parameters.TryGetValue(name, out var value))
                throw new SqlError(137, $"Must declare the scalar variable \"@{name}\".", 15);
            return value;
        }

        /// <summary>A value in the SQL type (null for NULL): int, bigint, smallint, bit, uniqueidentifier, datetime or a string type.</summary>
        public static object Convert(object value, string type)
        {
            if (value == null || value is DBNull)
                return null;
            switch (type)
            {
                case "int": return System.Convert.ToInt32(value, CultureInfo.InvariantCulture);
                case "bigint": return System.Convert.ToInt64(value, CultureInfo.InvariantCulture);
                case "smallint": return System.Convert.ToInt16(value, CultureInfo.InvariantCulture);
                // Any string other than "0" gives true, so "false" becomes true. SQL Server reads
                // 'TRUE' and 'FALSE' as 1 and 0 and rejects other text.
                case "bit": return value is string text ? text != "0" : System.Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                case "uniqueidentifier": return value is Guid ? value : Guid.Parse(value.ToString());
                case "datetime": return System.Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                default: return System.Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Runs a stored procedure (an RPC) with its arguments, by name or in order.</summary>
        public List<Result> Call(Session session, string procedure, List<Tuple<string, object>> arguments)
        {
            lock (this)
            {
                string name = Regex.Replace(procedure, @"^(\[?dbo\]?\.)", "", RegexOptions.IgnoreCase).Trim('[', ']');
                if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                {
                    // The second argument, the parameter definitions, is skipped, so the values
                    // keep their client types. SQL Server converts them to the declared types.
                    var values = arguments.Skip(2).ToDictionary(a => a.Item1.TrimStart('@'), a => a.Item2, StringComparer.OrdinalIgnoreCase);
                    return Execute(session, (string)arguments[0].Item2, values);
                }
                var named = arguments.ToDictionary(a => a.Item1.TrimStart('@'), a => a.Item2 as string, StringComparer.OrdinalIgnoreCase);
                if (name.Equals("sp_addrolemember", StringComparison.OrdinalIgnoreCase))
                {
                    string role = named["rolename"], member = named["membername"];
                    if (member.Equals("dbo", StringComparison.OrdinalIgnoreCase))
                        throw new SqlError(15405, "Cannot use the special principal 'dbo'.", 11);
                    if (!Current(session).Roles.TryGetValue(role, out var members) || !Current(session).Users.ContainsKey(member))
                        throw new SqlError(15151, $"Cannot add the principal '{member}', because it does not exist or you do not have permission.");
                    members.Add(member);
                    return new List<Result>();
                }
                if (name.Equals("sp_helplogins", StringComparison.OrdinalIgnoreCase))
                {
                    // The logins, then each database user of a login: LoginName, DBName, UserName, UserOrAlias.
                    string pattern = named["LoginNamePattern"];
                    Func<string, Column> text = column => new Column { Name = column, Type = "nvarchar" };
                    var found = new Result { Columns = new List<Column> { text("LoginName"), text("DefDBName") } };
                    // This first result set has only LoginName and DefDBName, and every default
                    // database is given as master. SQL Server's sp_helplogins also returns SID,
                    // DefLangName, AUser and ARemote.
                    found.Rows.AddRange(logins.Keys.Concat(windowsLogins).Where(l => pattern == null || l.Equals(pattern, StringComparison.OrdinalIgnoreCase)).Select(l => new object[] { l, "master" }));
                    var users = new Result { Columns = new[] { "LoginName", "DBName", "UserName", "UserOrAlias" }.Select(text).ToList() };
                    users.Rows.AddRange(from db in databases.Values from user in db.Users where found.Rows.Any(r => user.Value.Equals((string)r[0], StringComparison.OrdinalIgnoreCase))
                                        select new object[] { user.Value, db.Name, user.Key, "User" });
                    return new List<Result> { found, users };
                }
                if (!Current(session).Routines.TryGetValue(name, out var routine) || routine.Kind != "P")
                    throw new SqlError(2812, $"Could not find stored procedure '{procedure}'.");
                var bound = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < arguments.Count; i++)
                {
                    string argument = arguments[i].Item1.TrimStart('@');
                    var parameter = argument.Length == 0 && i < routine.Parameters.Count ? routine.Parameters[i]
                        : routine.Parameters.FirstOrDefault(d => d.Item1.Equals(argument, StringComparison.OrdinalIgnoreCase));
                    if (parameter == null)
                        throw new SqlError(8145, $"@{argument} is not a parameter for procedure {name}.");
                    bound[parameter.Item1] = Convert(arguments[i].Item2, parameter.Item2);
                }
                foreach (var parameter in routine.Parameters.Where(d => !bound.ContainsKey(d.Item1)))
                {
                    if (parameter.Item3 == Missing)
                        throw new SqlError(201, $"Procedure or function '{name}' expects parameter '@{parameter.Item1}', which was not supplied.");
                    bound[parameter.Item1] = Convert(parameter.Item3, parameter.Item2);
                }
                return Procedures.Run(Current(session), name, bound);
            }
        }
    }
}
