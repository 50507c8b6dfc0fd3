// The start: RenmeTo.Example.exe [--port N] [--hive DIR] [script...]
using System;
using System.Collections.Generic;
using System.IO;

namespace RenmeTo.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string hive = null;
            int port = 0; // for the HTTP part
            var scripts = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length)
                {
                    port = int.Parse(args[++i]);
                }
                else if (args[i] == "--hive" && i + 1 < args.Length)
                {
                    hive = args[++i];
                }
                else
                {
                    scripts.Add(args[i]);
                }
            }
            hive = hive ?? CommandShell.FindHiveRoot(AppDomain.CurrentDomain.BaseDirectory);
            if (hive == null)
            {
                Console.Error.WriteLine("No folder holding RenmeTo.sln above the program; give --hive DIR.");
                return 2;
            }

            var shell = new CommandShell(Console.Out, Console.Error);
            shell.CreateFarm(Path.GetFullPath(hive));
            bool ok = true;
            foreach (string script in scripts)
            {
                foreach (string line in File.ReadAllLines(script))
                {
                    ok &= shell.Run(line);
                }
            }
            for (string line; (line = Console.ReadLine()) != null;)
            {
                ok &= shell.Run(line);
            }
            return ok ? 0 : 1;
        }
    }
}
