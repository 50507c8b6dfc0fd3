// Stand-in for PowerShell's System.Management.Automation Cmdlet, PSCmdlet and ICommandRuntime (the members the
// product's cmdlets call, plus what a host uses to run one); not Microsoft's code.
using System.Collections;
using System.Collections.Generic;

namespace System.Management.Automation
{
    // What the host gives a cmdlet to write to (PowerShell's own interface, reduced to the streams used).
    public interface ICommandRuntime
    {
        void WriteObject(object sendToPipeline);
        void WriteError(ErrorRecord errorRecord);
        void WriteWarning(string text);
        void WriteVerbose(string text);
    }

    public abstract class Cmdlet
    {
        private List<object> output;

        public ICommandRuntime CommandRuntime { get; set; }

        protected virtual void BeginProcessing() { }
        protected virtual void ProcessRecord() { }
        protected virtual void EndProcessing() { }

        // Runs the cmdlet once (Begin, Process, End) and returns what it wrote with WriteObject. With no
        // CommandRuntime set, WriteError throws the error's exception and warnings/verbose text are dropped,
        // as PowerShell's default runtime does.
        public IEnumerable Invoke()
        {
            var written = output = new List<object>();
            try
            {
                BeginProcessing();
                ProcessRecord();
                EndProcessing();
                return written;
            }
            finally
            {
                output = null;
            }
        }

        public void WriteObject(object sendToPipeline)
        {
            output?.Add(sendToPipeline);
            CommandRuntime?.WriteObject(sendToPipeline);
        }

        // With enumerateCollection, a collection goes to the pipeline one element at a time, as PowerShell does.
        public void WriteObject(object sendToPipeline, bool enumerateCollection)
        {
            if (enumerateCollection && sendToPipeline is IEnumerable items && !(sendToPipeline is string))
            {
                foreach (object item in items)
                {
                    WriteObject(item);
                }
                return;
            }
            WriteObject(sendToPipeline);
        }

        public void WriteError(ErrorRecord errorRecord)
        {
            if (CommandRuntime == null)
            {
                throw errorRecord.Exception;
            }
            CommandRuntime.WriteError(errorRecord);
        }

        public void WriteWarning(string text) => CommandRuntime?.WriteWarning(text);

        public void WriteVerbose(string text) => CommandRuntime?.WriteVerbose(text);
    }

    public abstract class PSCmdlet : Cmdlet
    {
        // Stand-in: the setter is public so a host in another assembly can give the parameter set it bound
        // (PowerShell sets it internally while binding).
        public string ParameterSetName { get; set; } = ParameterAttribute.AllParameterSets;
    }
}
