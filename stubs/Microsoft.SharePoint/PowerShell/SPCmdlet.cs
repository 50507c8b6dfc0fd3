// Stand-in for SharePoint's Microsoft.SharePoint.PowerShell SPCmdlet base, its attribute and exceptions
// (the members the product's cmdlets use); not Microsoft's code.
using System;
using System.Management.Automation;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.PowerShell
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SPCmdletAttribute : Attribute
    {
        public bool RequireLocalFarmExist { get; set; }
        public bool RequireUserFarmAdmin { get; set; }
        public bool RequireUserMachineAdmin { get; set; }
    }

    public abstract class SPCmdlet : PSCmdlet
    {
        // The stand-in's one user is farm and machine administrator, so only the farm requirement is checked.
        protected override void BeginProcessing()
        {
            var attribute = (SPCmdletAttribute)Attribute.GetCustomAttribute(GetType(), typeof(SPCmdletAttribute));
            if (attribute != null && attribute.RequireLocalFarmExist && SPFarm.Local == null)
            {
                throw new SPCmdletException("Cannot access the local farm. Verify that the local farm is properly configured, currently available, and that you have the appropriate permissions to access the database before trying again.");
            }
            InternalBeginProcessing();
        }

        protected override void ProcessRecord()
        {
            InternalValidate();
            InternalProcessRecord();
        }

        protected override void EndProcessing() => InternalEndProcessing();

        protected virtual void InternalBeginProcessing() { }
        protected virtual void InternalValidate() { }
        protected virtual void InternalProcessRecord() { }
        protected virtual void InternalEndProcessing() { }
    }

    public class SPCmdletException : Exception
    {
        public SPCmdletException(string message) : base(message) { }
    }

    public class SPCmdletPipeBindException : Exception
    {
        public SPCmdletPipeBindException(string message) : base(message) { }
    }
}
