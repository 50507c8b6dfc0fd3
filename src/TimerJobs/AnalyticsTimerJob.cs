/*
 * Runs analytics activity processing as a SharePoint timer job, but only for Enterprise or
 * Enterprise trial licenses. The service constructor registers the job under a fixed name with a
 * job-level lock. SubmitJob can set a daily 03:00 schedule before saving the job, and DeleteJob
 * finds the job by that name and removes it.
 */
using System;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

using ZentaRel.RenmeTo.Data;
using ZentaRel.RenmeTo.Utilities;

namespace ZentaRel.RenmeTo.TimerJobs
{
    public class AnalyticsTimerJob : SPJobDefinition
    {
        public const string JOB_NAME = "job-renmeto-analytics";

        /// <summary>
        /// SharePoint needs a parameterless constructor to rebuild the persisted job definition.
        /// </summary>
        public AnalyticsTimerJob() : base() { }

        /// <summary>
        /// The Job lock type lets only one server in the farm run this job at a time.
        /// </summary>
        public AnalyticsTimerJob(SPService service) : base(JOB_NAME, service, null, SPJobLockType.Job)
        {
            this.Title = "RenmeTo Analytics Data Job";
        }

        public override void Execute(Guid targetInstanceId)
        {
            LoggingService.LogMessage(LoggingCategories.AnalyticsJob, string.Format("Starting {0} timer job.", this.Name));
            try
            {
                using (new SPMonitoredScope(String.Format("RenmeTo Analytics TimerJob - {0}: Execute()", JOB_NAME)))
                {
                    var licenseData = LicenseManagement.GetCachedLicense();
                    
                    // Any other license type ends the run quietly, and the success message below
                    // is still logged.
                    if ((licenseData.LicenseType != LicenseType.EnterpriseTrial) && (licenseData.LicenseType != LicenseType.Enterprise))
                    {
                        return;
                    }

                    AnalyticsManagement.ProcessActivities();
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError(LoggingCategories.AnalyticsJob, ex);
                // Returning here skips the success message, so the log shows either the error or
                // completion, never both.
                return;
            }
            LoggingService.LogMessage(LoggingCategories.AnalyticsJob, string.Format("Time job {0} completed successfully.", this.Name));
        }

        public void SubmitJob(bool resetSchedule)
        {
            if (resetSchedule)
            {
                this.Schedule = SPSchedule.FromString("daily at 03:00:00");
            }
            // Update saves the job, along with any new schedule, to the configuration database;
            // when resetSchedule is false, the existing schedule is kept.
            this.Update();
        }

        public static void DeleteJob(SPService service)
        {
            var job = service.JobDefinitions.GetValue<AnalyticsTimerJob>(AnalyticsTimerJob.JOB_NAME);

            if (null != job)
            {
                job.Delete();
            }
        }
    }
}
