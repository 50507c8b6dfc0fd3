/*
 * Internal enumerations for comparisons, logical joins and file time kinds. Each
 * ComparisonOperator member carries its symbol, such as ">=" or "!=", in a Description attribute
 * that reflection can read.
 */
using System.ComponentModel;

namespace ZentaRel.RenmeTo.DotNetZip
{
    internal enum ComparisonOperator
    {
        [Description(">")]
        GreaterThan = 0,
        [Description(">=")]
        GreaterThanOrEqualTo = 1,
        [Description("<")]
        LesserThan = 2,
        [Description("<=")]
        LesserThanOrEqualTo = 3,
        [Description("=")]
        EqualTo = 4,
        [Description("!=")]
        NotEqualTo = 5
    }

    internal enum LogicalConjunction
    {
        NONE = 0,
        AND = 1,
        OR = 2,
        XOR = 3
    }

    internal enum WhichTime
    {
        atime = 0,
        mtime = 1,
        ctime = 2
    }
}
