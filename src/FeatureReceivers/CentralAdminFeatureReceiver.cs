using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using ZentaRel.RenmeTo.TimerJobs;
using ZentaRel.RenmeTo.Utilities;
using ZentaRel.RenmeTo.Data;

namespace ZentaRel.RenmeTo.FeatureReceivers
{
    [Guid("33995c5e-ae9a-4a11-91ba-27f69a3b7ce4")]
    public class CentralAdminFeatureReceiver : FeatureReceiverBase
    {
        /// <summary>
        /// Every DeployedVersion threshold in this class is at or below this CurrentVersion, which
        /// is the value UpdateVersion stores.
        /// </summary>
        public CentralAdminFeatureReceiver() : base(new Version(1, 3, 0, 0)) { }

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            base.FeatureActivated(properties);

            try
            {

                if (DeployedVersion < new Version(1, 0, 0, 0))
                {
                    var timerService = SPFarm.Local.TimerService;
                    if (null == timerService)
                    {
                        throw new SPException("The Farms timer service cannot be found.");
                    }

                    // An existing job is resubmitted rather than created twice; SubmitJob gets a
                    // different flag in each case.
                    var timerJob = timerService.JobDefinitions.GetValue<AnalyticsTimerJob>(AnalyticsTimerJob.JOB_NAME);
                    if (null == timerJob)
                    {
                        timerJob = new AnalyticsTimerJob(timerService);
                        timerJob.SubmitJob(true);
                    }
                    else
                    {
                        timerJob.SubmitJob(false);
                    }
                }

                if (DeployedVersion < new Version(1, 3, 0, 0))
                {
                    License license = LicenseManagement.GetCachedLicense();

                    if (LicenseManagement.IsLicenseValid(license) && LicenseManagement.IsAnalyticsSuported(license))
                    {
                        // Each database is checked on its own, and only one that is already set up
                        // and behind its expected version is upgraded.
                        if (StagingDatabase.IsDatabaseSetup && StagingDatabase.DatabaseVersion < StagingDatabase.ExpectedVersion)
                        {
                            StagingDatabase.EnsureAnalyticsStagingDatabases(Database.GetConnectionString(Database.DatabaseType.Staging));
                        }
                        
                        if (WarehouseDatabase.IsDatabaseSetup && WarehouseDatabase.DatabaseVersion < WarehouseDatabase.ExpectedVersion)
                        {
                            WarehouseDatabase.EnsureAnalyticsWarehouseDatabases(Database.GetConnectionString(Database.DatabaseType.Warehouse));
                        }
                    }
                }

                LoggingService.RegisterService();

                // This sits inside the try, so an earlier exception skips it and the old stamp
                // remains, making the same steps run again on the next activation. The exception
                // is only logged.
                UpdateVersion(properties);
            }
            catch (Exception ex)
            {
                LoggingService.LogError(LoggingCategories.FeatureActivation, ex);
            }
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            // A missing timer service throws outside the try blocks, so neither the job deletion
            // nor the logging unregistration happens.
            var timerService = SPFarm.Local.TimerService;
            if (null == timerService)
            {
                throw new SPException("The Farms timer service cannot be found.");
            }

            try
            {
                AnalyticsTimerJob.DeleteJob(timerService);
            }
            catch (Exception ex)
            {
                LoggingService.LogError(LoggingCategories.FeatureActivation, ex);
            }

            try
            {
                // Failures here are swallowed without logging.
                LoggingService.UnregisterService();
            }
            catch { }
        }
    }
}
