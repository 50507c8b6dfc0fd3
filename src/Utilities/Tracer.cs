/*
 * Forwards trace messages to LoggingService by level name. Custom, Verbose and Info make the same
 * LogMessage call with the same arguments. Error goes to LogError with its message, and
 * TraceException sends the exception itself to LogError under the General category.
 */
using System;

namespace ZentaRel.RenmeTo.Utilities
{
    /// <summary>
    /// Trace calls of the configuration-database helpers, written to the RenmeTo logging service.
    /// </summary>
    internal static class Tracer
    {
        public static void Custom(LoggingCategories category, string message)
        {
            LoggingService.LogMessage(category, message);
        }

        public static void Verbose(LoggingCategories category, string message)
        {
            LoggingService.LogMessage(category, message);
        }

        public static void Info(LoggingCategories category, string message)
        {
            LoggingService.LogMessage(category, message);
        }

        public static void Error(LoggingCategories category, string message)
        {
            LoggingService.LogError(category, message);
        }

        public static void TraceException(Exception ex)
        {
            LoggingService.LogError(LoggingCategories.General, ex);
        }
    }
}
