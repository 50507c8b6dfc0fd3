/*
 * Handles a site-collection feature. On a first deployment it ensures the help provider list
 * exists and, on the farm hub site, adds authenticated users to the visitors group. From below 1.2
 * it adds the inline help selector column, and it then stamps 1.2.0.0.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using ZentaRel.RenmeTo.Utilities;

namespace ZentaRel.RenmeTo.FeatureReceivers
{
    [Guid("09ba91f2-698f-4b24-9eca-c7be03e2c5dd")]
    public class HelpProviderFeatureReceiver : FeatureReceiverBase
    {
        public HelpProviderFeatureReceiver() : base(new Version(1, 2, 0, 0)) { }

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            base.FeatureActivated(properties);

            var site = properties.Feature.Parent as SPSite;
            if (site == null)
            {
                // A parent that is not a site collection returns before UpdateVersion, so no stamp
                // is written.
                return;
            }

            if (DeployedVersion < new Version(1, 0, 0, 0))
            {
                ListUtilities.FetchOrCreateHelpProviderList(site);

                if (SettingsUtilities.IsRenmeToHelpProviderFarmHubSite(site))
                {
                    GeneralUtilities.AddAuthenticatedUsersToVisitorsGroup(site);
                }
            }

            if (DeployedVersion < new Version(1, 2, 0, 0))
            {
                // add the columns used by the Inline Help feature into the help provider list
                AddInlineHelpFields(site);
            }

            UpdateVersion(properties);
        }


        /// <summary>
        /// The list is fetched or created again because an upgrade from 1.0 skips the first block.
        /// The field check makes repeated calls add nothing.
        /// </summary>
        private void AddInlineHelpFields(SPSite site)
        {
            // ensure the column is added to the help provider list
            var helpProviderList = ListUtilities.FetchOrCreateHelpProviderList(site);
            
            if (!helpProviderList.Fields.ContainsFieldWithStaticName(Constants.RenmeToHelpProviderField_Selector))
            {
                // Adds a plain-text Note column with a fixed ID and six lines. The true argument
                // also adds it to the default view.
                helpProviderList.Fields.AddFieldAsXml("<Field Name=\"" + Constants.RenmeToHelpProviderField_Selector + "\" StaticName=\"" + Constants.RenmeToHelpProviderField_Selector + "\" Type=\"Note\" DisplayName=\"" +
                                    Constants.RenmeToHelpProviderField_Selector + "\" Required=\"FALSE\" FromBaseType=\"FALSE\" EnforceUniqueValues=\"FALSE\" Indexed=\"FALSE\" NumLines=\"6\" RichText=\"FALSE\" ID=\"{9E0E1E70-C4ED-4157-BCFC-A7342FB5953E}\"></Field>",
                                    true,
                                    SPAddFieldOptions.AddToAllContentTypes | SPAddFieldOptions.AddFieldInternalNameHint | SPAddFieldOptions.AddFieldToDefaultView);

                // Update persists the list after the new field is added.
                helpProviderList.Update();
            }
        }
    }
}
