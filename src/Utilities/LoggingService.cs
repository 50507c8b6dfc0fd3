/*
 * Defines a farm-level SharePoint diagnostics service with one area whose categories are the names
 * of the LoggingCategories enum, and writes trace entries through it. The static Log methods get
 * the service from Local, look up the category by the enum value's name inside that area, and
 * write a trace at Verbose or Unexpected severity. Local tries GetLocal with the current web's
 * AllowUnsafeUpdates set to true. If that fails, it retries under elevated privileges and finally
 * falls back to a newly constructed instance. RegisterService and UnregisterService create and
 * provision, or delete, the farm's instance under elevated privileges.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace ZentaRel.RenmeTo.Utilities
{
    public class LoggingService : SPDiagnosticsServiceBase
    {
        /// <summary>
        /// ProvideAreas registers the area under this name and every Log method looks the area up
        /// by it, so both sides must use the same value.
        /// </summary>
        public static string RenmeToDiagnosticAreaName = "RenmeTo";
        private const string DefaultName = "RenmeTo Logging Service";

        /// <summary>
        /// The local logging service; a new instance is used when the current account may not read it.
        /// </summary>
        public static LoggingService Local
        {
            get
            {
                // Holds the web's original setting so the finally block can put it back whichever
                // path returns.
                bool allowUnsafeUpdates = false;
                try
                {
                    // SPContext.Current is null outside a SharePoint request, such as in a console
                    // or timer process, and then the web setting is not touched.
                    if (SPContext.Current != null)
                    {
                        allowUnsafeUpdates = SPContext.Current.Web.AllowUnsafeUpdates;
                        SPContext.Current.Web.AllowUnsafeUpdates = true;
                    }
                    return GetLocal<LoggingService>();
                }
                catch (System.Security.SecurityException)
                {
                    // Set inside the delegate and returned after it, because the delegate itself
                    // cannot return a value.
                    LoggingService loggingService = null;
                    SPSecurity.RunWithElevatedPrivileges(() =>
                    {
                        try
                        {
                            loggingService = GetLocal<LoggingService>();
                        }
                        catch (System.Security.SecurityException)
                        {
                            // This last fallback is never persisted with Update, so callers still
                            // get an instance when every lookup is refused.
                            loggingService = new LoggingService();
                        }

                    });

                    return loggingService;
                }
                finally
                {
                    // Runs after either return statement has computed its value, so the web's flag
                    // is restored on success, on fallback and on an unhandled exception.
                    if (SPContext.Current != null)
                    {
                        SPContext.Current.Web.AllowUnsafeUpdates = allowUnsafeUpdates;
                    }
                }
            }
        }

        public static void RegisterService()
        {
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                var farm = SPFarm.Local;
                if (farm != null)
                {
                    // Get the service for this farm and add it if it's not
                    // there.
                    LoggingService service = null;
                    try
                    {
                        service = GetLocal<LoggingService>();
                    }
                    catch (System.Security.SecurityException)
                    {
                        WriteDebugMessage(LoggingCategories.General, "Unable to register logging service. The current account does not have the necessary permissions.");
                        return;
                    }

                    // Update stores the new service in the farm configuration before Provision is
                    // called, and Provision runs only when the stored status is not Online.
                    if (service == null)
                    {
                        service = new LoggingService();
                        service.Update();
                        if (service.Status != SPObjectStatus.Online)
                        {
                            service.Provision();
                        }
                    }
                }
            }
            );
        }

        public static void UnregisterService()
        {
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                var farm = SPFarm.Local;
                if (farm != null)
                {
                    // Get the service for this farm and remove it if it's there.
                    LoggingService service = null;
                    try
                    {
                        service = GetLocal<LoggingService>();
                        // Deleting only an existing instance makes unregistering a second time a
                        // no-op.
                        if (service != null)
                        {
                            service.Delete();
                        }
                    }
                    catch (System.Security.SecurityException)
                    {
                        WriteDebugMessage(LoggingCategories.General, "Unable to unregister logging service. The current account does not have the necessary permissions.");
                        return;
                    }
                }
            }
            );
        }

        public override string TypeName
        {
            get
            {
                return DefaultName;
            }
        }

        /// <summary>
        /// Binds to the local farm under the display name that TypeName also reports.
        /// </summary>
        public LoggingService()
            : base(DefaultName, SPFarm.Local)
        {
        }

        public LoggingService(string name, SPFarm farm)
            : base(name, farm)
        {
        }

        protected override IEnumerable<SPDiagnosticsArea> ProvideAreas()
        {
            // Each enum member becomes a category with default trace severity Medium and event
            // severity Information. For example, the member General yields a category named
            // "General", which the Log methods find through loggingCategory.ToString().
            var categories = Enum.GetNames(typeof(LoggingCategories))
                .Select(name => new SPDiagnosticsCategory(name, TraceSeverity.Medium, EventSeverity.Information))
                .ToList();


            var areas = new List<SPDiagnosticsArea>()
            {
                new SPDiagnosticsArea(RenmeToDiagnosticAreaName, categories)
            };

            return areas;
        }

        public static void WriteDebugMessage(LoggingCategories loggingCategory, string message)
        {

        }

        public static void LogMessage(LoggingCategories loggingCategory, string message)
        {
            // Local is read twice here, and each read repeats the lookup and the
            // AllowUnsafeUpdates toggle.
            var category = LoggingService.Local.Areas[RenmeToDiagnosticAreaName].Categories[loggingCategory.ToString()];
            // Verbose is a more detailed level than the Medium default that ProvideAreas gives
            // each category.
            LoggingService.Local.WriteTrace(0U, category, TraceSeverity.Verbose, message, new object[0]);

            WriteDebugMessage(loggingCategory, message);
        }

        public static void LogError(LoggingCategories loggingCategory, string errorMessage)
        {
            var category = LoggingService.Local.Areas[RenmeToDiagnosticAreaName].Categories[loggingCategory.ToString()];
            LoggingService.Local.WriteTrace(0U, category, TraceSeverity.Unexpected, errorMessage, new object[0]);

            WriteDebugMessage(loggingCategory, errorMessage);

        }

        public static void LogError(LoggingCategories loggingCategory, string message, Exception error)
        {
            var category = LoggingService.Local.Areas[RenmeToDiagnosticAreaName].Categories[loggingCategory.ToString()];
            // The caller's text comes first, then a CRLF, then the full recursive exception text.
            LoggingService.Local.WriteTrace(0U, category, TraceSeverity.Unexpected, message + "\r\n" + FormatException(error), new object[0]);

            WriteDebugMessage(loggingCategory, message + "\r\n" + FormatException(error));
        }

        public static void LogError(LoggingCategories loggingCategory, Exception error)
        {
            var category = LoggingService.Local.Areas[RenmeToDiagnosticAreaName].Categories[loggingCategory.ToString()];
            LoggingService.Local.WriteTrace(0U, category, TraceSeverity.Unexpected, FormatException(error), new object[0]);
            WriteDebugMessage(loggingCategory, FormatException(error));

        }

        /// <summary>
        /// Recurses down the InnerException chain. An exception with one inner exception yields its
        /// message, its stack trace, the inner message and the inner stack trace, joined by CRLFs.
        /// A null StackTrace on a never-thrown exception concatenates as an empty string.
        /// </summary>
        internal static string FormatException(Exception ex)
        {
            var errorMessage = ex.Message + "\r\n" + ex.StackTrace;
            if (ex.InnerException != null)
            {
                errorMessage = errorMessage + "\r\n" + FormatException(ex.InnerException);
            }

            return errorMessage;
        }
    }
}
