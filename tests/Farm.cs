using System;
using System.IO;
using Microsoft.SharePoint;
using RenmeTo.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZentaRel.RenmeTo.Tests
{
    /// <summary>A new stand-in farm with the solution deployed, made and driven by the start's command shell.</summary>
    public sealed class Farm
    {
        /// <summary>The folder playing the hive root (src/).</summary>
        public static readonly string Hive = CommandShell.FindHiveRoot(AppDomain.CurrentDomain.BaseDirectory);

        public readonly StringWriter Out = new StringWriter(), Err = new StringWriter();
        private readonly CommandShell shell;

        public Farm()
        {
            SPContext.Current = null;
            shell = new CommandShell(Out, Err);
            shell.CreateFarm(Hive);
        }

        /// <summary>Runs each line as the start does; true when none failed.</summary>
        public bool Run(params string[] lines)
        {
            bool ok = true;
            foreach (string line in lines)
            {
                ok &= shell.Run(line);
            }
            return ok;
        }
    }
}
