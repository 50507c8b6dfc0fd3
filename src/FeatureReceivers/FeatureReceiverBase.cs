/*
 * Keeps a per-feature version stamp so that derived receivers can run each upgrade step once.
 * Activation reads the stamp into DeployedVersion, and UpdateVersion writes CurrentVersion back.
 * The stamp is stored in the root web's property bag when the parent is a site collection, in the
 * web's own bag when it is a web, and in the farm's properties when it is a web service. Derived
 * classes call base.FeatureActivated before comparing DeployedVersion and call UpdateVersion last.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;
using ZentaRel.RenmeTo.TimerJobs;
using ZentaRel.RenmeTo.Utilities;
using ZentaRel.RenmeTo.Data;

namespace ZentaRel.RenmeTo.FeatureReceivers
{
    public abstract class FeatureReceiverBase : SPFeatureReceiver
    {
        public Version CurrentVersion { get; private set; }

        public Version DeployedVersion { get; private set; }

        public FeatureReceiverBase(Version version)
        {
            CurrentVersion = version;
            DeployedVersion = new Version(0, 0, 0, 0);
        }

        /// <summary>
        /// Determine latest deployed version
        /// </summary>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            base.FeatureActivated(properties);

            SPSite site;
            SPWeb web;

            // The key is built from the display name, so a renamed feature finds no stamp and is
            // treated as never deployed.
            string versionKey = properties.Definition.DisplayName + "_FeatureVersion";
            var parent = properties.Feature.Parent;
            if (parent is SPSite)
            {
                site = (parent as SPSite);
                web = site.RootWeb;
                if (web.AllProperties[versionKey] != null)
                {
                    // new Version throws if the stored text is not a version string; for example,
                    // "1.3" parses and "abc" throws.
                    DeployedVersion = new Version(web.AllProperties[versionKey].ToString());
                }
            }
            else if (parent is SPWeb)
            {
                web = (parent as SPWeb);
                {
                    if (web.AllProperties[versionKey] != null)
                    {
                        DeployedVersion = new Version(web.AllProperties[versionKey].ToString());
                    }
                }
            }
            else if (parent is SPWebService)
            {
                // Farm properties are read with elevated privileges. Unlike the web branches, an
                // empty string here also counts as no stamp.
                SPSecurity.RunWithElevatedPrivileges(delegate ()
                {

                    SPFarm farm = SPFarm.Local;
                    if (((farm.Properties[versionKey]) != null) && (farm.Properties[versionKey].ToString() != string.Empty))
                    {
                        DeployedVersion = new Version(farm.Properties[versionKey].ToString());
                    }
                });
            }
        }

        /// <summary>
        /// Overwrites the stamp with CurrentVersion unconditionally, even if the stored value is
        /// higher. Other parent types write nothing.
        /// </summary>
        public void UpdateVersion(SPFeatureReceiverProperties properties)
        {
            SPSite site;
            SPWeb web;

            string versionKey = properties.Definition.DisplayName + "_FeatureVersion";
            var parent = properties.Feature.Parent;

            if (parent is SPSite)
            {
                site = parent as SPSite;
                web = site.RootWeb;
                web.AllProperties[versionKey] = CurrentVersion.ToString();
                web.Update();
                return;
            }

            if (parent is SPWeb)
            {
                web = properties.Feature.Parent as SPWeb;
                web.AllProperties[versionKey] = CurrentVersion.ToString();
                web.Update();
                return;
            }

            if (parent is SPWebService)
            {
                // farm.Update runs inside the elevated delegate so that the farm property is
                // persisted with elevated rights.
                SPSecurity.RunWithElevatedPrivileges(delegate ()
                {
                    SPFarm farm = SPFarm.Local;
                    farm.Properties[versionKey] = CurrentVersion.ToString();
                    farm.Update();
                });
                return;
            }
        }
    }
}
