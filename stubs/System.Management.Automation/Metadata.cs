// Stand-in for PowerShell's System.Management.Automation attributes, SwitchParameter, verbs and error types
// (the members the product's cmdlets use); not Microsoft's code.
namespace System.Management.Automation
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CmdletAttribute : Attribute
    {
        public CmdletAttribute(string verbName, string nounName)
        {
            VerbName = verbName;
            NounName = nounName;
        }

        public string VerbName { get; }
        public string NounName { get; }
        public string DefaultParameterSetName { get; set; }
        public bool SupportsShouldProcess { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public sealed class ParameterAttribute : Attribute
    {
        public const string AllParameterSets = "__AllParameterSets";

        public string ParameterSetName { get; set; } = AllParameterSets;
        public bool Mandatory { get; set; }
        public int Position { get; set; } = int.MinValue;
        public bool ValueFromPipeline { get; set; }
        public bool ValueFromPipelineByPropertyName { get; set; }
        public string HelpMessage { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class AliasAttribute : Attribute
    {
        public AliasAttribute(params string[] aliasNames)
        {
            AliasNames = aliasNames;
        }

        public string[] AliasNames { get; }
    }

    public struct SwitchParameter
    {
        public SwitchParameter(bool isPresent)
        {
            IsPresent = isPresent;
        }

        public bool IsPresent { get; }

        public static implicit operator bool(SwitchParameter switchParameter) => switchParameter.IsPresent;
        public static implicit operator SwitchParameter(bool value) => new SwitchParameter(value);
        public override string ToString() => IsPresent.ToString();
    }

    public static class VerbsCommon
    {
        public const string Get = "Get";
        public const string Set = "Set";
        public const string Reset = "Reset";
    }

    public static class VerbsData
    {
        public const string Import = "Import";
    }

    /// <summary>
    /// Only NotSpecified is defined, whereas PowerShell's ErrorCategory has many more values.
    /// </summary>
    public enum ErrorCategory
    {
        NotSpecified = 0
    }

    public class ErrorRecord
    {
        /// <summary>
        /// errorId and errorCategory are dropped here, whereas PowerShell's ErrorRecord keeps them
        /// as FullyQualifiedErrorId and CategoryInfo.
        /// </summary>
        public ErrorRecord(Exception exception, string errorId, ErrorCategory errorCategory, object targetObject)
        {
            Exception = exception;
            TargetObject = targetObject;
        }

        public Exception Exception { get; }
        public object TargetObject { get; }
        public override string ToString() => Exception.Message;
    }

    public class PSArgumentException : ArgumentException
    {
        public PSArgumentException(string message) : base(message) { }
    }
}
