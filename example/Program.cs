// The start: RenmeTo.Example.exe [--port N] [--admin-port N] [--sql-port N] [--hive DIR] [script...]
using System;
using System.Collections.Generic;
using System.IO;

namespace RenmeTo.Example
{
    public static class Program
    {
        /// <summary>The SQL Server stand-in's administrator login.</summary>
        public const string SqlLogin = "sa", SqlPassword = "RenmeTo-sa1";

        public static int Main(string[] args)
        {
            string hive = null;
            // The admin port default matches the default Central Administration URL in CreateFarm.
            // A port of 0 means that part is not served.
            int port = 0, adminPort = 2016, sqlPort = 0; // HTTP is served when a port is given, SQL Server's stand-in with --sql-port
            var scripts = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                // An option needs a following value; a trailing option is taken as a script path.
                // int.Parse throws on text that is not a number, which ends the program.
                if (args[i] == "--port" && i + 1 < args.Length)
                {
                    port = int.Parse(args[++i]);
                }
                else if (args[i] == "--admin-port" && i + 1 < args.Length)
                {
                    adminPort = int.Parse(args[++i]);
                }
                else if (args[i] == "--sql-port" && i + 1 < args.Length)
                {
                    sqlPort = int.Parse(args[++i]);
                }
                else if (args[i] == "--hive" && i + 1 < args.Length)
                {
                    hive = args[++i];
                }
                else
                {
                    // Every other argument is a script path, and scripts run in the order given.
                    scripts.Add(args[i]);
                }
            }
            // Without --hive, the search starts from the program's own folder.
            hive = hive ?? CommandShell.FindHiveRoot(AppDomain.CurrentDomain.BaseDirectory);
            if (hive == null)
            {
                Console.Error.WriteLine("No folder holding RenmeTo.sln above the program; give --hive DIR.");
                return 2;
            }

            if (sqlPort > 0)
            {
                new SqlServer.TdsListener(sqlPort, SqlLogin, SqlPassword);
                Console.WriteLine($"SQL Server stand-in on 127.0.0.1,{sqlPort} (SQL authentication: {SqlLogin} / {SqlPassword}).");
            }

            // The farm and the command shell live in the web application's domain, so requests reach them.
            var host = WebHost.Create<WebHost>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web"));
            host.Log(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RenmeTo.log"));
            var shell = host.NewShell(Console.Out, Console.Error);
            string adminUrl = "http://localhost:" + adminPort + "/";
            // The farm exists before any listener starts. The full path stops a relative --hive
            // from depending on later changes of folder.
            shell.CreateFarm(Path.GetFullPath(hive), adminUrl);
            if (port > 0)
            {
                host.Listen(port);
                // Central Administration is served only when --port is given.
                host.Listen(adminPort);
                Console.WriteLine("Serving http://localhost:" + port + "/ and Central Administration " + adminUrl + " until standard input ends.");
            }
            bool ok = true;
            foreach (string script in scripts)
            {
                foreach (string line in File.ReadAllLines(script))
                {
                    // &= always calls Run, so later lines still run after a failure, and ok
                    // records whether any line failed.
                    ok &= shell.Run(line);
                }
            }
            // After the scripts, standard input is read line by line. End of input ends the
            // program and its background listeners.
            for (string line; (line = Console.ReadLine()) != null;)
            {
                ok &= shell.Run(line);
            }
            // The exit code is 0 when every line succeeded and 1 otherwise; 2 means no hive was
            // found.
            return ok ? 0 : 1;
        }
    }
}
