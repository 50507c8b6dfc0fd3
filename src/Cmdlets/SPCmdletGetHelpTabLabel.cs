/*
 * A cmdlet that reads help tab label overrides from XML stored in a farm property and writes the
 * Locale, Label and Description of each TabOverride element to the pipeline. It requires a valid
 * license that is neither Express nor ExpressTrial. With LCID left at its default of 0, every
 * override that has a Locale attribute is returned; otherwise only those whose Locale text equals
 * the number. Nothing is written when the property is missing, null or empty.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;
using ZentaRel.RenmeTo.Data;
using ZentaRel.RenmeTo.Utilities;
using System;
using System.Linq;
using System.Management.Automation;
using System.Xml.Linq;

namespace ZentaRel.RenmeTo.Cmdlets
{
    /// <summary>
    /// Returns the RenmeTo help tab label overrides.
    /// </summary>
    /// <remarks>
    /// Example returns the RenmeTo help tab label overrides
    ///     PS C:\>Get-RenmeToHelpTabLabel
    /// 
    /// </remarks>
    [Cmdlet(VerbsCommon.Get, "RenmeToHelpTabLabel", SupportsShouldProcess = false), SPCmdlet(RequireLocalFarmExist = true, RequireUserMachineAdmin = false, RequireUserFarmAdmin = true)]
    public class SPCmdletGetHelpTabLabel : SPCmdlet
    {
        /// <summary>
        /// Gets or sets 4-digit locale ID for the label.
        /// </summary>
        [Parameter(Mandatory = false, Position = 0, ValueFromPipeline = false, ValueFromPipelineByPropertyName = false, HelpMessage = "The 4-digit locale ID for the label.")]
        public uint LCID { get; set; }

        /// <summary>
        /// Returns the help tab label overrides for the given locale, or all of them.
        /// </summary>
        protected override void InternalProcessRecord()
        {
            // Unlike the settings page, this reads the license through GetLicense rather than the
            // cached license.
            License license = LicenseManagement.GetLicense();

            if (!LicenseManagement.IsLicenseValid(license))
            {
                throw new SPCmdletException(GeneralUtilities.GetResourceString("License_GenericInvalid"));
            }

            if (license.LicenseType == LicenseType.Express || license.LicenseType == LicenseType.ExpressTrial)
            {
                throw new SPCmdletException("The Get-RenmeToHelpTabLabel cmdlet is not valid with the RenmeTo Express edition.");
            }

            var farm = SPFarm.Local;

            // Absent, null and empty values each skip output without an error.
            if (farm.Properties.ContainsKey("RenmeTo::HelpTabLabelDescXml"))
            {
                if (farm.Properties["RenmeTo::HelpTabLabelDescXml"] != null)
                {
                    string xml = farm.Properties["RenmeTo::HelpTabLabelDescXml"].ToString();

                    if (!string.IsNullOrEmpty(xml))
                    {
                        // Parse throws on malformed XML, and the exception isn't caught here.
                        XDocument doc = XDocument.Parse(xml);

                        // Matching compares text, so LCID 1033 matches Locale "1033" but not
                        // "01033". Elements without a Locale attribute are skipped even when LCID
                        // is 0. Missing Label or Description attributes come out as empty strings.
                        var tabOverrides =
                            doc.Descendants("TabOverride").
                            Where(element =>
                                  element.Attribute("Locale") != null && (element.Attribute("Locale").Value == LCID.ToString() || LCID == 0)).
                            Select(element => new
                            {
                                Locale = element.Attribute("Locale") == null ? "" : element.Attribute("Locale").Value,
                                Label = element.Attribute("Label") == null ? "" : element.Attribute("Label").Value,
                                Description = element.Attribute("Description") == null ? "" : element.Attribute("Description").Value,
                            });

                        // The true flag enumerates the query, so each override is written as a
                        // separate object.
                        this.WriteObject(tabOverrides, true);
                    }
                }
            }
        }
    }
}
